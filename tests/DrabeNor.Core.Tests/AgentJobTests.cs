using System.Text.Json.Nodes;
using DrabeNor.Core;

namespace DrabeNor.Core.Tests;

/// <summary>
/// The agent jobs through AgentService and the stand-ins, each checked by what it leaves on disk.
/// </summary>
public class AgentJobTests
{
    /// <summary>
    /// The agent comes from the alice token through the same query-then-add order the page uses.
    /// </summary>
    private static async Task<(Installation Installation, string Id)> AddAliceAsync()
    {
        var installation = new Installation();
        await installation.StartAsync();
        // As TokenPage: the token is queried and confirmed first, then added.
        var identity = await installation.Service.QueryIdentityAsync("token-alice");
        await installation.Service.AddAsync("token-alice", identity);
        // The id is derived from the tenant and username, so tests can find the account, agent and
        // workspace by it.
        return (installation, InternalId.Create(identity));
    }

    private static JsonObject Account(Installation installation, string id) => installation.ReadConfig()["channels"]!["rscomchat"]!["accounts"]![id]!.AsObject();
    private static string Env(Installation installation, string id) => File.ReadAllText(Path.Combine(installation.StateDir, "workspace-mirabex-" + id, ".env"));

    [Fact]
    public async Task AddWritesAccountAgentBindingWorkspaceAndRecord()
    {
        var (installation, id) = await AddAliceAsync();
        using var _ = installation;
        var config = installation.ReadConfig();
        // The token is stored as the account password. Tenant and username come from the identity,
        // and the server comes from ManagerConfig.
        Assert.Equal(("token-alice", "t1", "alice", "chat.test"), ((string?)Account(installation, id)["password"], (string?)Account(installation, id)["tenantGuid"], (string?)Account(installation, id)["username"], (string?)Account(installation, id)["server"]));
        Assert.Equal(("starttls", false), ((string?)Account(installation, id)["tlsMode"], (bool?)Account(installation, id)["allowSelfSignedTls"]));
        var agent = Assert.Single(config["agents"]!["list"]!.AsArray())!;
        Assert.Equal((id, "小爱", "alice"), ((string?)agent["id"], (string?)agent["name"], (string?)agent["identity"]!["name"]));
        var binding = Assert.Single(config["bindings"]!.AsArray())!;
        Assert.Equal((id, "rscomchat", id), ((string?)binding["agentId"], (string?)binding["match"]!["channel"], (string?)binding["match"]!["accountId"]));
        var workspace = Path.Combine(installation.StateDir, "workspace-mirabex-" + id);
        // The workspace documents are filled from Alice's identity: her name, her username and her
        // owner.
        Assert.Contains("**小爱**", File.ReadAllText(Path.Combine(workspace, "AGENTS.md")));
        Assert.Contains("账号：alice", File.ReadAllText(Path.Combine(workspace, "IDENTITY.md")));
        Assert.Contains("姓名：王五", File.ReadAllText(Path.Combine(workspace, "USER.md")));
        Assert.Equal("AGENT_TOKEN=token-alice\n", Env(installation, id));
        Assert.Equal(workspace, installation.Service.GetManaged(id).Workspace);
        var row = Assert.Single(await installation.Service.ListAsync());
        Assert.True(row.Managed);
        Assert.Contains("AGENTS.md 与模板一致", row.Documents);
    }

    [Fact]
    public async Task AddRefusesAChangedIdentityAndTheSameIdentityTwice()
    {
        var (installation, _) = await AddAliceAsync();
        using var _installation = installation;
        var before = installation.Snapshot();
        // Bob is confirmed first and changed on the server afterwards. Adding with the stale
        // confirmation must be refused.
        var confirmed = await installation.Service.QueryIdentityAsync("token-bob");
        installation.SetIdentities(("token-alice", Installation.Alice), ("token-bob", Installation.Bob with { Position = "新职位" }));
        var changed = await Assert.ThrowsAsync<ManagerException>(() => installation.Service.AddAsync("token-bob", confirmed));
        Assert.StartsWith("资料已变化", changed.Message);
        // A second add of an identity already managed is refused as well.
        await Assert.ThrowsAsync<ManagerException>(() => installation.Service.AddAsync("token-alice", Installation.Alice));
        // Neither refusal may leave any file under the state folder changed.
        Assert.Equal(before, installation.Snapshot());
        Assert.Single(installation.Service.ReadRegistry().Agents);
    }

    [Fact]
    public async Task UpdateTokenWritesTheNewTokenAndRefusesAnotherAccountsToken()
    {
        var (installation, id) = await AddAliceAsync();
        using var _ = installation;
        // The second alice token resolves to the same account. Bob's token resolves to another
        // account in the same tenant.
        installation.SetIdentities(("token-alice-2", Installation.Alice), ("token-bob", Installation.Bob));
        await installation.Service.SynchronizeAsync(id, "token-alice-2");
        Assert.Equal("token-alice-2", (string?)Account(installation, id)["password"]);
        Assert.Equal("AGENT_TOKEN=token-alice-2\n", Env(installation, id));
        var before = installation.Snapshot();
        // Another account's token is refused and nothing is written.
        var error = await Assert.ThrowsAsync<ManagerException>(() => installation.Service.SynchronizeAsync(id, "token-bob"));
        Assert.Contains("不同租户或账号", error.Message);
        Assert.Equal(before, installation.Snapshot());
    }

    [Fact]
    public async Task AdoptTakesAnAgentMadeOutsideUnderManagement()
    {
        using var installation = new Installation();
        // The agent exists before the service starts, so the service first sees it as unmanaged.
        var id = await installation.AddUnmanagedAsync("helper", Installation.Alice, "token-alice");
        await installation.StartAsync();
        await installation.Service.SynchronizeAsync(id, adopt: true);
        var record = installation.Service.GetManaged(id);
        Assert.Equal(("adopted", Installation.Alice), (record.Source, record.Identity));
        // Adoption keeps the agent's own workspace, without the workspace-mirabex- prefix, and
        // writes the token there.
        Assert.Equal("AGENT_TOKEN=token-alice\n", File.ReadAllText(Path.Combine(installation.StateDir, "workspace-helper", ".env")));
        Assert.True(Assert.Single(await installation.Service.ListAsync()).Managed);
    }

    [Fact]
    public async Task RefreshIdentityCarriesTheServersNewName()
    {
        var (installation, id) = await AddAliceAsync();
        using var _ = installation;
        // Only the name changes on the server. Synchronising must carry it into both the record
        // and the agent list.
        installation.SetIdentities(("token-alice", Installation.Alice with { Name = "小爱二号" }));
        await installation.Service.SynchronizeAsync(id);
        Assert.Equal("小爱二号", installation.Service.GetManaged(id).Identity.Name);
        Assert.Equal("小爱二号", (string?)installation.ReadConfig()["agents"]!["list"]![0]!["name"]);
    }

    [Fact]
    public async Task DeleteRemovesAgentBindingAccountWorkspaceAndRecord()
    {
        var (installation, id) = await AddAliceAsync();
        using var _ = installation;
        await installation.Service.DeleteAsync(id);
        var config = installation.ReadConfig();
        Assert.Empty(config["agents"]!["list"]!.AsArray());
        Assert.Empty(config["bindings"]!.AsArray());
        Assert.False(config["channels"]!["rscomchat"]!["accounts"]!.AsObject().ContainsKey(id));
        Assert.False(Directory.Exists(Path.Combine(installation.StateDir, "workspace-mirabex-" + id)));
        Assert.Empty(installation.Service.ReadRegistry().Agents);
    }

    [Fact]
    public async Task RestartGatewayRunsItAndMarksTheDocumentsApplied()
    {
        var (installation, id) = await AddAliceAsync();
        using var _ = installation;
        await installation.Service.RestartGatewayAsync();
        Assert.True(OpenClawAdapter.GatewayRunning(OpenClawAdapter.ParseOutput(await installation.Adapter.RunAsync("gateway", "status", "--json"))));
        var record = installation.Service.GetManaged(id);
        Assert.Equal("Gateway 已重新加载；已有会话需另行确认", record.ApplyStatus);
        // After a restart, every saved document hash counts as applied.
        Assert.Equal(record.SavedHashes, record.AppliedHashes);
    }

    [Fact]
    public async Task FailureInsideTheTransactionRollsBack()
    {
        using var installation = new Installation();
        await installation.StartAsync();
        // The plugin fails only the check inside the transaction, after the CLI has added the agent.
        installation.WriteConfig(c => c["plugins"] = JsonNode.Parse("""{"entries":{"rscomchat":{"enabled":false}}}"""));
        var before = installation.Snapshot();
        var error = await Assert.ThrowsAsync<ManagerException>(() => installation.Service.AddAsync("token-alice", Installation.Alice));
        Assert.Equal("插件运行时校验失败。", error.Message);
        Assert.Equal(before, installation.Snapshot());
        // The state folder had no subfolders before, so none may be left behind by the add that
        // was undone.
        Assert.Empty(Directory.GetDirectories(installation.StateDir));
        Assert.Equal("rolledBack", Assert.Single(installation.Journals()).Status);
        // A successful rollback leaves no recovery issue to block later writes.
        Assert.Empty(installation.Service.RecoveryIssues);
    }
}
