namespace DrabeNor.Core;

/// <summary>
/// The agent and its owner as the identity service describes them for one token.
/// </summary>
public sealed record AgentIdentity
{
    public string TenantGuid { get; init; } = "";
    public string Tenant { get; init; } = "";
    public string Username { get; init; } = "";
    public string Name { get; init; } = "";
    public string DepartmentId { get; init; } = "";
    public string DepartmentName { get; init; } = "";
    public string Position { get; init; } = "";
    public string Owner { get; init; } = "";
    public string OwnerUsername { get; init; } = "";
    public string OwnerDepartmentId { get; init; } = "";
    public string OwnerDepartmentName { get; init; } = "";
    public string OwnerPosition { get; init; } = "";
}
