using System.Text.RegularExpressions;

namespace DrabeNor.Core;

/// <summary>
/// The workspace .env file that carries the agent's token as AGENT_TOKEN.
/// </summary>
public static class EnvFile
{
    private const string Key = "AGENT_TOKEN=";

    /// <summary>
    /// Replaces the AGENT_TOKEN line, or appends one; every other line stays as it was.
    /// </summary>
    public static string Update(string content, string token)
    {
        var line = new Regex("^" + Key + "[^\r\n]*", RegexOptions.Multiline);
        if (line.IsMatch(content)) return line.Replace(content, _ => Key + token);
        var newline = content.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
        return content + (content.Length == 0 || content.EndsWith('\n') ? "" : newline) + Key + token + newline;
    }

    public static void Verify(string content, string token)
    {
        var values = Files.Normalize(content).Split('\n').Where(l => l.StartsWith(Key, StringComparison.Ordinal)).ToArray();
        if (values.Length != 1 || values[0][Key.Length..] != token) throw new ManagerException("工作区 .env 令牌读回校验失败。");
    }
}
