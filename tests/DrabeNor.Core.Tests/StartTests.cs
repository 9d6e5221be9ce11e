/*
 * Checks start-up on an Installation: environment detection with an agent created outside the
 * manager, refusal when the rscomchat plugin is disabled or the config has JSON5 comments, and
 * identity lookup by token. StartAsync runs the full load, list, detect and initialize sequence,
 * while the refusal tests call the adapter steps directly.
 */
using System.Text.Json.Nodes;
using DrabeNor.Core;

namespace DrabeNor.Core.Tests;

/// <summary>
/// Start and refresh: configuration, detection, recovery and the list, over the stand-ins.
/// </summary>
public class StartTests
{
    [Fact]
    public async Task StartDetectsTheEnvironmentAndListsAnUnmanagedAgent()
    {
        using var installation = new Installation();
        // The agent is added before StartAsync, so the first listing finds it: unmanaged but
        // adoptable, with the account key equal to the agent id and the token masked.
        var id = await installation.AddUnmanagedAsync("helper", Installation.Alice, "token-alice");
        var info = await installation.StartAsync();
        Assert.Equal(("2026.12.0", "v24.24.0", "loaded", true), (info.OpenClawVersion, info.NodeVersion, info.PluginStatus, info.CanWrite));
        Assert.Equal(installation.ConfigPath, info.ConfigPath);
        Assert.True(installation.Service.CanWrite);
        var row = Assert.Single(await installation.Service.ListAsync());
        Assert.Equal((id, id, false, true, "••••••••"), (row.AgentId, row.AccountKey, row.Managed, row.CanAdopt, row.MaskedToken));
    }

    [Fact]
    public async Task DisabledPluginRefusesDetection()
    {
        using var installation = new Installation("""{"plugins":{"entries":{"rscomchat":{"enabled":false}}}}""");
        await installation.Adapter.LoadConfigurationAsync();
        // Loading succeeds; the disabled plugin is only refused by detection.
        var error = await Assert.ThrowsAsync<ManagerException>(() => installation.Adapter.DetectAsync(default, null, true));
        Assert.Contains("rscomchat 插件不可用", error.Message);
    }

    [Fact]
    public async Task Json5ConfigIsRefusedWithItsMessage()
    {
        using var installation = new Installation("{ // JSON5 comment\n \"agents\": {\"list\": []} }");
        var error = await Assert.ThrowsAsync<ManagerException>(() => installation.Adapter.LoadConfigurationAsync());
        Assert.Contains("JSON5", error.Message);
    }

    [Fact]
    public async Task TokenIsQueriedBeforeConfirmation()
    {
        using var installation = new Installation();
        await installation.StartAsync();
        // A known token returns the identity from the table; one absent from it throws.
        Assert.Equal(Installation.Alice, await installation.Service.QueryIdentityAsync("token-alice"));
        var error = await Assert.ThrowsAsync<ManagerException>(() => installation.Service.QueryIdentityAsync("token-unknown"));
        Assert.Contains("令牌无效", error.Message);
    }
}
