using System.Text.Json;

namespace DrabeNor.Core;

/// <summary>
/// The journal of one operation, saved as journal.json in its own folder under transactions.
/// </summary>
public sealed class TransactionJournal
{
    public string Operation { get; set; } = "";
    public string AgentId { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; }
    public string Status { get; set; } = "prepared";
    public string Stage { get; set; } = "";
    public List<JournalFile> Files { get; set; } = [];
    /// <summary>The folder the operation creates; null when it existed before.</summary>
    public string? NewDirectory { get; set; }
    public List<string> CreatedFiles { get; set; } = [];
}

/// <summary>
/// A file the operation may write: its full path, its hash before, and the name of its backup in
/// the transaction folder when it existed.
/// </summary>
public sealed record JournalFile(string Path, string BeforeHash, bool Existed, string? Backup);

/// <summary>
/// Backs up every file an operation may write before it writes, so the operation can be undone
/// now or, after a crash, by Recover at the next start.
/// </summary>
public sealed class FileTransaction
{
    public string DirectoryPath { get; }
    public TransactionJournal Journal { get; }

    public FileTransaction(string dataDirectory, string operation, string agentId, IEnumerable<string> paths, string? newDirectory)
    {
        DirectoryPath = Path.Combine(dataDirectory, "transactions", $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}");
        Files.PrivateDirectory(DirectoryPath);
        Journal = new TransactionJournal
        {
            Operation = operation, AgentId = agentId, CreatedAt = DateTimeOffset.UtcNow,
            NewDirectory = newDirectory is null || Directory.Exists(newDirectory) ? null : Path.GetFullPath(newDirectory),
        };
        foreach (var path in paths.Select(Path.GetFullPath).Distinct())
        {
            Files.NoLinks(path);
            string? backup = null;
            if (File.Exists(path))
            {
                backup = $"{Journal.Files.Count}-{Path.GetFileName(path)}";
                File.Copy(path, Path.Combine(DirectoryPath, backup));
            }
            // The hash is taken from the backup, so it describes exactly what a rollback restores.
            Journal.Files.Add(new(path, backup is null ? "" : Files.Hash(Path.Combine(DirectoryPath, backup)), backup is not null, backup));
        }
        Save();
    }

    private FileTransaction(string directoryPath, TransactionJournal journal) => (DirectoryPath, Journal) = (directoryPath, journal);

    private void Save() => Files.AtomicWrite(Path.Combine(DirectoryPath, "journal.json"), Json.Serialize(Journal));

    public async Task StepAsync(string stage, Func<Task> action)
    {
        Journal.Status = "writing";
        Journal.Stage = stage;
        Save();
        await action();
    }

    /// <summary>
    /// Records the files that now stand in the new folder and are not in the backup set, so a
    /// rollback removes them too.
    /// </summary>
    public void CaptureCreatedFiles()
    {
        if (Journal.NewDirectory is null || !Directory.Exists(Journal.NewDirectory)) return;
        foreach (var file in Directory.EnumerateFiles(Journal.NewDirectory, "*", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.None }))
            if (Journal.Files.All(f => f.Path != file) && !Journal.CreatedFiles.Contains(file)) Journal.CreatedFiles.Add(file);
        Save();
    }

    public void Commit()
    {
        Journal.Status = "committed";
        Save();
    }

    public void Rollback()
    {
        foreach (var file in Journal.Files)
        {
            Files.NoLinks(file.Path);
            if (file.Existed)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file.Path)!);
                File.Copy(Path.Combine(DirectoryPath, file.Backup!), file.Path, true);
            }
            else if (File.Exists(file.Path)) File.Delete(file.Path);
        }
        foreach (var file in Journal.CreatedFiles)
        {
            Files.NoLinks(file);
            if (File.Exists(file)) File.Delete(file);
        }
        if (Journal.NewDirectory is { } directory && Directory.Exists(directory) && !Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories).Any())
            Directory.Delete(directory, true);
        Journal.Status = "rolledBack";
        Save();
    }

    /// <summary>
    /// Rolls back, newest first, every journal an earlier run left unfinished; each one that
    /// cannot be rolled back is reported by its folder.
    /// </summary>
    public static List<string> Recover(string dataDirectory)
    {
        var issues = new List<string>();
        var root = Path.Combine(dataDirectory, "transactions");
        if (!Directory.Exists(root)) return issues;
        foreach (var directory in Directory.EnumerateDirectories(root).OrderDescending(StringComparer.Ordinal))
        {
            var file = Path.Combine(directory, "journal.json");
            if (!File.Exists(file)) continue;
            try
            {
                var transaction = new FileTransaction(directory, Json.Read<TransactionJournal>(Files.Read(file)));
                if (transaction.Journal.Status is not ("prepared" or "writing" or "recovering")) continue;
                transaction.Journal.Status = "recovering";
                transaction.Save();
                transaction.Rollback();
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or ManagerException)
            {
                issues.Add($"未完成的操作无法自动恢复，请检查 {directory}");
            }
        }
        return issues;
    }
}
