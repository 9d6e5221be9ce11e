/*
 * Builds a plain-text summary of local transaction journals for display. Read finds every
 * journal.json under the directory's transactions folder, parses each one, and counts the files
 * that fail to read or parse instead of stopping. It then formats the newest entries, adds a
 * warning line if any were unreadable, and returns the text with the number of entries shown.
 */
using System.IO;
using System.Text;
using DrabeNor.Core;

namespace DrabeNor.Desktop;

public static class OperationLog
{
    public static OperationLogSnapshot Read(string directory)
    {
        var root = Path.Combine(directory, "transactions");
        if (!Directory.Exists(root))
        {
            // With no transactions folder, this returns the "no records" message and a count of
            // zero, and no warning can appear.
            return new OperationLogSnapshot("暂无本机操作记录。", 0);
        }

        var entries = new List<(string File, TransactionJournal Journal)>();
        var unreadable = 0;
        foreach (var file in Directory.EnumerateFiles(root, "journal.json", SearchOption.AllDirectories))
        {
            try
            {
                entries.Add((file, Json.Read<TransactionJournal>(Files.Read(file))));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or
                                                 System.Text.Json.JsonException or ManagerException)
            {
                unreadable++;
            }
        }
        // Sorts the entries newest first by CreatedAt and keeps at most 30; older journals are
        // left out of the text and the count.
        var recent = entries.OrderByDescending(r => r.Journal.CreatedAt).Take(30).ToArray();
        var text = new StringBuilder();
        foreach (var item in recent)
        {
            var id = item.File;
            var journal = item.Journal;
            // Any status not listed here, including null, is shown as UNKNOWN.
            var status = journal.Status switch
            {
                "committed" => "SUCCESS",
                "rolledBack" => "ROLLED_BACK",
                "prepared" => "PENDING",
                "writing" => "RUNNING",
                "recovering" => "RECOVERING",
                _ => "UNKNOWN"
            };
            text.AppendLine($"{journal.CreatedAt.ToLocalTime():yyyy-MM-dd HH:mm:ss.fff}  [{status}]  " +
                            $"{Inline(journal.Operation)}");
            text.AppendLine($"    智能体  {Inline(journal.AgentId)}");
            text.AppendLine($"    阶段    {Inline(journal.Stage)}");
            text.AppendLine($"    记录    {id}");
            text.AppendLine();
        }
        if (unreadable > 0)
        {
            text.AppendLine($"[WARN] {unreadable} 条记录无法读取，请检查本机文件权限或记录格式。");
        }
        // The text is empty only when no journal parsed and none failed.
        if (text.Length == 0)
        {
            text.AppendLine("暂无本机操作记录。");
        }
        // The count is the number of entries shown, so unreadable files and entries past the first
        // 30 are not included.
        return new OperationLogSnapshot(text.ToString().TrimEnd(), recent.Length);
    }

    /// <summary>
    /// Replaces control characters such as newlines with spaces so each field stays on its own
    /// line; null becomes an empty string.
    /// </summary>
    private static string Inline(string value) =>
        new((value ?? "").Select(c => char.IsControl(c) ? ' ' : c).ToArray());
}
