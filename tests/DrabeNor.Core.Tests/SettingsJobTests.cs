/*
 * Exercises the recommended settings job: ReadClawConfiguration returns five items, each with
 * current value, recommended value, state and error, plus a hash of the config it read;
 * ApplyClawConfigurationAsync takes that hash and one setting id, or none for all applicable
 * settings. StartAsync builds an installation whose config carries the given session and tools
 * objects. The tests cover applying one and then all, refusal when the config changed after
 * reading, type errors that block apply-all but not single items, and a false result without a
 * journal when everything already matches.
 */
using System.Text.Json.Nodes;
using DrabeNor.Core;

namespace DrabeNor.Core.Tests;

/// <summary>
/// The recommended OpenClaw settings job, joined as ClawConfigurationViewModel joins it.
/// </summary>
public class SettingsJobTests
{
    private static async Task<Installation> StartAsync(string session, string tools = "{}")
    {
        // With the double-dollar raw string, single braces stay literal JSON and only the
        // double-brace holes insert the session and tools text.
        var installation = new Installation($$"""{"agents":{"list":[]},"bindings":[],"session":{{session}},"tools":{{tools}}}""");
        await installation.StartAsync();
        return installation;
    }

    [Fact]
    public async Task ReadApplyOneAndApplyAll()
    {
        using var installation = await StartAsync("""{"reset":{"mode":"daily","atHour":4},"resetByType":{"group":{"mode":"idle"}}}""");
        var snapshot = installation.Service.ReadClawConfiguration();
        Assert.Equal(
        [
            "SessionReset|{\"mode\":\"daily\",\"atHour\":4}|{\"mode\":\"none\"}|可应用推荐值",
            "DirectScope|未设置|\"per-account-channel-peer\"|可应用推荐值",
            "TypeResets|{\"group\":{\"mode\":\"idle\"}}|{\"group\":{\"mode\":\"none\"}}|可应用推荐值",
            "ChannelResets|未设置（没有覆盖项）|{}|符合推荐",
            "DeniedTools|未设置|[\"gateway\"]|可应用推荐值",
        ], snapshot.Items.Select(i => $"{i.Id}|{i.CurrentValue}|{i.RecommendedValue}|{i.State}"));

        var before = installation.ReadConfig();
        // Applying DirectScope alone may change nothing but session.dmScope; the same change made
        // to the earlier copy must give an identical tree.
        Assert.True(await installation.Service.ApplyClawConfigurationAsync(snapshot.ConfigHash, ClawSettingId.DirectScope));
        before["session"]!["dmScope"] = "per-account-channel-peer";
        Assert.True(JsonNode.DeepEquals(before, installation.ReadConfig()));

        // A fresh hash is read because the first apply changed the file; each apply that writes
        // leaves one committed journal.
        Assert.True(await installation.Service.ApplyClawConfigurationAsync(installation.Service.ReadClawConfiguration().ConfigHash));
        Assert.All(installation.Service.ReadClawConfiguration().Items, i => Assert.True(i.IsRecommended));
        Assert.Equal("none", (string?)installation.ReadConfig()["session"]!["resetByType"]!["group"]!["mode"]);
        await installation.Adapter.ValidateAsync();
        Assert.Equal(["committed", "committed"], installation.Journals().Select(j => j.Status));
    }

    [Fact]
    public async Task StaleHashIsRefused()
    {
        using var installation = await StartAsync("{}");
        var snapshot = installation.Service.ReadClawConfiguration();
        // The config changes after the snapshot, so its hash no longer matches and no file in the
        // state folder may change.
        installation.WriteConfig(c => c["session"] = new JsonObject { ["dmScope"] = "main" });
        var before = installation.Snapshot();
        var error = await Assert.ThrowsAsync<ManagerException>(() => installation.Service.ApplyClawConfigurationAsync(snapshot.ConfigHash));
        Assert.StartsWith("配置已被其他程序修改", error.Message);
        Assert.Equal(before, installation.Snapshot());
    }

    [Fact]
    public async Task WrongTypeKeepsApplyAllOutButOthersApplyOneByOne()
    {
        // session.reset and tools.deny are plain strings; their items get errors, the last cannot
        // apply and apply-all throws, yet DirectScope still applies alone with the same hash.
        using var installation = await StartAsync("""{"reset":"daily"}""", """{"deny":"gateway"}""");
        var snapshot = installation.Service.ReadClawConfiguration();
        Assert.Equal(["session.reset 应为对象。", "", "", "", "tools.deny 应为字符串数组。"], snapshot.Items.Select(i => i.Error));
        Assert.False(snapshot.Items[^1].CanApply);
        var before = installation.Snapshot();
        await Assert.ThrowsAsync<ManagerException>(() => installation.Service.ApplyClawConfigurationAsync(snapshot.ConfigHash));
        Assert.Equal(before, installation.Snapshot());
        Assert.True(await installation.Service.ApplyClawConfigurationAsync(snapshot.ConfigHash, ClawSettingId.DirectScope));
        Assert.Equal("per-account-channel-peer", (string?)installation.ReadConfig()["session"]!["dmScope"]);
    }

    [Fact]
    public async Task NothingToApplyReturnsFalseWithoutAJournal()
    {
        // An empty resetByType is shown with a no-override note; with every item already matching,
        // apply returns false and writes no journal.
        using var installation = await StartAsync("""{"reset":{"mode":"none"},"dmScope":"per-account-channel-peer","resetByType":{},"resetByChannel":{"rscomchat":{"mode":"none"}}}""", """{"deny":["exec","gateway"]}""");
        var snapshot = installation.Service.ReadClawConfiguration();
        Assert.Equal("{}（没有覆盖项）", snapshot.Items.Single(i => i.Id == ClawSettingId.TypeResets).CurrentValue);
        Assert.False(await installation.Service.ApplyClawConfigurationAsync(snapshot.ConfigHash));
        Assert.Empty(installation.Journals());
    }
}
