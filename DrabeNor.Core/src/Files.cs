using System.Security.Cryptography;
using System.Text;

namespace DrabeNor.Core;

/// <summary>
/// File helpers shared by every write: UTF-8 without BOM, atomic replacement, content hashes and
/// the refusal of linked paths.
/// </summary>
public static class Files
{
    public static readonly Encoding Utf8 = new UTF8Encoding(false);

    public static string Read(string path) => File.ReadAllText(path, Utf8);

    /// <summary>
    /// Writes a temporary file beside the target and moves it over, so readers see either the old
    /// or the new text.
    /// </summary>
    public static void AtomicWrite(string path, string text)
    {
        NoLinks(path);
        var target = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        var temporary = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, text, Utf8);
            File.Move(temporary, target, true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// Lower-case hex SHA-256 of the file's bytes; a missing file hashes to "".
    /// </summary>
    public static string Hash(string path) => File.Exists(path) ? Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(path))) : "";

    public static string HashText(string text) => Convert.ToHexStringLower(SHA256.HashData(Utf8.GetBytes(text)));

    public static string Normalize(string text) => text.Replace("\r\n", "\n").Replace('\r', '\n');

    /// <summary>
    /// Expands a leading "~" and environment variables, then returns the full path.
    /// </summary>
    public static string Expand(string path)
    {
        if (path.Length == 0) return "";
        if (path == "~" || path.StartsWith("~/", StringComparison.Ordinal) || path.StartsWith("~\\", StringComparison.Ordinal))
            path = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + path[1..];
        return Path.GetFullPath(Environment.ExpandEnvironmentVariables(path));
    }

    /// <summary>
    /// Refuses a path when it, or any existing folder above it, is a link or another reparse point.
    /// </summary>
    public static void NoLinks(string path)
    {
        for (var current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
        {
            var info = new FileInfo(current);
            if ((info.Exists || Directory.Exists(current) || info.LinkTarget is not null) && info.Attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new ManagerException("路径包含符号链接或重解析点，禁止读写：" + current);
        }
    }

    public static void PrivateDirectory(string path)
    {
        NoLinks(path);
        if (OperatingSystem.IsWindows()) Directory.CreateDirectory(path);
        else Directory.CreateDirectory(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }
}
