/*
 * Holds the stored form of managed agents and their registry, display records for agent rows and
 * environment status, and a builder for internal agent ids. InternalId.Create builds an id from
 * the tenant GUID and the username.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DrabeNor.Core;

public sealed record ManagedAgent
{
    public string AgentId { get; init; } = "";
    public string AccountKey { get; init; } = "";
    public string Workspace { get; init; } = "";
    public AgentIdentity Identity { get; set; } = new();
    public DateTimeOffset QueriedAt { get; set; } = DateTimeOffset.UtcNow;
    public string Source { get; init; } = "panel";
    public string TemplateVersion { get; set; } = TemplateService.Version;
    public Dictionary<string, string> SavedHashes { get; set; } = new();
    public Dictionary<string, string> AppliedHashes { get; set; } = new();
    public string ApplyStatus { get; set; } = "已保存，待重新加载";
}

public sealed class Registry
{
    public int SchemaVersion { get; set; } = 1;
    public List<ManagedAgent> Agents { get; set; } = new();
}

public sealed record AgentRow(string AgentId, string AccountKey, string Workspace, string Name, string Tenant,
    string Username, string MaskedToken, string Documents, string ApplyStatus, bool Managed, bool CanAdopt);

public sealed record EnvironmentInfo(string ConfigPath, string StateDir, string NodeVersion, string OpenClawVersion,
    string PluginStatus, string GatewayStatus, bool CanWrite, string Detail);

public static class InternalId
{
    public static string Create(AgentIdentity identity)
    {
        var preferred = $"{identity.TenantGuid}-{identity.Username.ToLowerInvariant()}";
        // A username of only letters, digits and hyphens keeps a readable id as long as the whole
        // id fits in 64 characters: tenant G with "Bob" gives "G-bob".
        if (Regex.IsMatch(identity.Username, "^[A-Za-z0-9-]+$") && preferred.Length <= 64) return preferred;
        // Otherwise each other character becomes a hyphen: "a.b " becomes "a-b-", which trims to
        // "a-b".
        var slug = Regex.Replace(identity.Username.ToLowerInvariant(), "[^a-z0-9-]", "-").Trim('-');
        // A name made only of symbols slugs to nothing, so "agent" is used instead.
        if (slug.Length == 0) slug = "agent";
        slug = slug[..Math.Min(38, slug.Length)];
        // Names that share a slug are told apart by the first 12 characters of the raw username's
        // hash.
        return $"{identity.TenantGuid}-{slug}-{Files.HashText(identity.Username)[..12]}";
    }
}
