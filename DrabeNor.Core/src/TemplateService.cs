using System.Text.RegularExpressions;

namespace DrabeNor.Core;

/// <summary>
/// Renders the workspace documents from the templates folder and loads them as drafts.
/// </summary>
public sealed class TemplateService(string directory)
{
    public static string[] Names { get; } = ["AGENTS.md", "IDENTITY.md", "USER.md"];
    public const string Version = "1.0.0";

    /// <summary>
    /// Replaces {{Field}} with the identity's property of that name and {{Workspace}} with the
    /// workspace; unknown placeholders stay as written.
    /// </summary>
    public Dictionary<string, string> Render(AgentIdentity identity, string workspace)
    {
        var values = typeof(AgentIdentity).GetProperties().ToDictionary(p => p.Name, p => (string?)p.GetValue(identity) ?? "");
        values["Workspace"] = workspace;
        return Names.ToDictionary(name => name, name => Regex.Replace(Files.Read(Path.Combine(directory, name)), @"\{\{(\w+)\}\}",
            m => values.TryGetValue(m.Groups[1].Value, out var value) ? value : m.Value));
    }

    public List<DocumentDraft> Load(ManagedAgent record)
    {
        var rendered = Render(record.Identity, record.Workspace);
        return Names.Select(name =>
        {
            var draft = new DocumentDraft { Name = name, Path = Path.Combine(record.Workspace, name), Template = rendered[name] };
            try
            {
                Files.NoLinks(draft.Path);
                draft.Saved = draft.Draft = File.Exists(draft.Path) ? Files.Read(draft.Path) : "";
                draft.OriginalHash = Files.Hash(draft.Path);
                draft.Newline = draft.Saved.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ManagerException)
            {
                draft.Error = exception.Message;
            }
            return draft;
        }).ToList();
    }
}

/// <summary>
/// One workspace document as loaded: the saved text, the draft being edited and the rendered
/// template it can be compared with.
/// </summary>
public sealed class DocumentDraft
{
    public string Name { get; init; } = "";
    public string Path { get; init; } = "";
    public string Template { get; init; } = "";
    public string Saved { get; set; } = "";
    public string Draft { get; set; } = "";
    public string OriginalHash { get; set; } = "";
    public string Newline { get; internal set; } = "\n";
    public string Error { get; internal set; } = "";
    public bool Dirty => Files.Normalize(Draft) != Files.Normalize(Saved);

    public string Status => Error.Length > 0 ? "无法读取"
        : OriginalHash.Length == 0 ? "缺失"
        : Files.Normalize(Saved) == Files.Normalize(Template) ? "与模板一致"
        : "与模板不同";

    public void AdoptTemplate() => Draft = Template;

    public void Revert() => Draft = Saved;
}
