/*
 * Unit tests of rules in DrabeNor.Core that need no process or server: agent id generation,
 * binding lookup and account removal in OpenClawAdapter, line diff and merge, the AGENT_TOKEN line
 * of an env file, config overrides, and update index parsing. Each test builds its input inline
 * and checks the exact output or the exception.
 */
using System.Text.Json.Nodes;
using DrabeNor.Core;

namespace DrabeNor.Core.Tests;

/// <summary>
/// The rules under the jobs that need no stand-in.
/// </summary>
public class RulesTests
{
    [Fact]
    public void InternalIdIsReadableOrSlugAndHash()
    {
        // A plain ASCII username is lower-cased into the id; a dot or underscore becomes a hyphen
        // plus a suffix, so "a.b" and "a_b" still differ; a name with no usable letters falls back
        // to "agent" and 12 hex digits.
        Assert.Equal("t1-alice-2", InternalId.Create(new AgentIdentity { TenantGuid = "t1", Username = "Alice-2" }));
        var dotted = InternalId.Create(new AgentIdentity { TenantGuid = "t1", Username = "a.b" });
        var underscored = InternalId.Create(new AgentIdentity { TenantGuid = "t1", Username = "a_b" });
        Assert.StartsWith("t1-a-b-", dotted);
        Assert.NotEqual(dotted, underscored);
        Assert.Matches("^t1-agent-[0-9a-f]{12}$", InternalId.Create(new AgentIdentity { TenantGuid = "t1", Username = "张三" }));
    }

    /// <summary>
    /// Two agents and one rscomchat account k; only the bindings array varies between cases.
    /// </summary>
    private static JsonObject Config(string bindings) => Json.Object("""
        {"agents":{"list":[{"id":"a","workspace":"/w/a"},{"id":"b","workspace":"/w/b"}]},
         "channels":{"rscomchat":{"accounts":{"k":{"password":"x"}}}},"bindings":
        """ + bindings + "}");

    [Fact]
    public void LocateRefusesSharedOrDefaultBindings()
    {
        // Locate succeeds only when k is bound to the one agent alone; a second agent bound to k,
        // or a channel binding without accountId, makes it throw.
        var own = Config("""[{"agentId":"a","match":{"channel":"rscomchat","accountId":"k"}}]""");
        Assert.Equal("x", OpenClawAdapter.Locate(own, "a", "k").Credential["password"]!.ToString());
        var shared = Config("""[{"agentId":"a","match":{"channel":"rscomchat","accountId":"k"}},{"agentId":"b","match":{"channel":"rscomchat","accountId":"k"}}]""");
        Assert.Throws<ManagerException>(() => OpenClawAdapter.Locate(shared, "a", "k"));
        var fallback = Config("""[{"agentId":"a","match":{"channel":"rscomchat","accountId":"k"}},{"agentId":"b","match":{"channel":"rscomchat"}}]""");
        Assert.Throws<ManagerException>(() => OpenClawAdapter.Locate(fallback, "a", "k"));
    }

    [Fact]
    public void AccountStillBoundIsNotRemoved()
    {
        // An account may be removed only when no binding in the new config still names it; here
        // agent b still does.
        var before = Config("""[{"agentId":"a","match":{"channel":"rscomchat","accountId":"k"}},{"agentId":"b","match":{"channel":"rscomchat","accountId":"k"}}]""");
        var after = Config("""[{"agentId":"b","match":{"channel":"rscomchat","accountId":"k"}}]""");
        Assert.Throws<ManagerException>(() => OpenClawAdapter.EnsureAccountCanBeRemoved(after, before, "k"));
        OpenClawAdapter.EnsureAccountCanBeRemoved(Config("[]"), before, "k");
    }

    [Fact]
    public void DiffFindsChangedAddedAndRemovedRuns()
    {
        var blocks = DocumentDiff.Calculate("a\nb\nc\nd\ne", "a\nB\nc\nnew\nd");
        Assert.Equal(["1:b>B", "3:>new", "4:e>"], blocks.Select(b => $"{b.Start}:{string.Join(",", b.Local)}>{string.Join(",", b.Incoming)}"));
        Assert.Empty(DocumentDiff.Calculate("x\r\ny", "x\ny"));
    }

    [Fact]
    public void MergeReplacesOnlyItsBlockWithTheDocumentsNewline()
    {
        var local = "a\r\nb\r\nc\r\nd";
        // Only the first block, b to B, is applied and joined with the given CRLF; the second, d
        // to D, is left alone.
        var blocks = DocumentDiff.Calculate(local, "a\nB\nc\nD");
        Assert.Equal("a\r\nB\r\nc\r\nd", DocumentDiff.Merge(local, blocks[0], "\r\n"));
    }

    [Fact]
    public void EnvFileKeepsOtherLinesAndRefusesASecondToken()
    {
        // Update replaces an existing AGENT_TOKEN line in place or appends one with a newline;
        // Verify accepts CRLF but throws on two token lines or a different token.
        Assert.Equal("A=1\nAGENT_TOKEN=new\nB=2\n", EnvFile.Update("A=1\nAGENT_TOKEN=old\nB=2\n", "new"));
        Assert.Equal("A=1\nAGENT_TOKEN=t\n", EnvFile.Update("A=1", "t"));
        EnvFile.Verify("A=1\r\nAGENT_TOKEN=t\r\n", "t");
        Assert.Throws<ManagerException>(() => EnvFile.Verify("AGENT_TOKEN=t\nAGENT_TOKEN=t\n", "t"));
        Assert.Throws<ManagerException>(() => EnvFile.Verify("AGENT_TOKEN=t2\n", "t"));
    }

    [Fact]
    public void OverrideReplacesBundledKeys()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        var bundled = Path.Combine(directory, "manager-config.json");
        // Override keys replace bundled ones one by one and the rest stay; a missing override file
        // leaves the bundled values.
        File.WriteAllText(bundled, """{"identity_url":"https://id.example/a","channel_server":"chat","timeout_seconds":30,"allow_test_http":false}""");
        File.WriteAllText(Path.Combine(directory, "override.json"), """{"identity_url":"http://127.0.0.1:1/","allow_test_http":true}""");
        var config = ManagerConfig.Load(bundled, Path.Combine(directory, "override.json"));
        Assert.Equal(("http://127.0.0.1:1/", "chat", 30, true), (config.IdentityUrl, config.ChannelServer, config.TimeoutSeconds, config.AllowTestHttp));
        Assert.Equal("https://id.example/a", ManagerConfig.Load(bundled, Path.Combine(directory, "missing.json")).IdentityUrl);
    }

    [Fact]
    public void UpdateIndexResolvesRelativeDownloadAndRefusesBadVersion()
    {
        var source = new Uri("https://updates.example/drabenor/latest.json");
        // A relative download_url is resolved against the index address; a leading v and build
        // suffix still parse above 1.6, while a non-numeric version or missing download_url is a
        // FormatException.
        var index = UpdateIndex.Parse("""{"version":"v1.7.0+build5","download_url":"files/setup.exe","size_bytes":12}""", source);
        Assert.Equal("https://updates.example/drabenor/files/setup.exe", index.DownloadUrl);
        Assert.True(ProductVersion.Parse(index.Version) > ProductVersion.Parse("1.6"));
        Assert.Throws<FormatException>(() => UpdateIndex.Parse("""{"version":"latest","download_url":"a.exe"}""", source));
        Assert.Throws<FormatException>(() => UpdateIndex.Parse("""{"version":"1.7.0"}""", source));
    }
}
