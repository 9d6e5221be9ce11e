/*
 * Sets up a disposable OpenClaw installation for the tests: a temporary root with the state
 * folder, config file and identity table, a node process serving that table on a loopback port,
 * and an OpenClawAdapter over the openclaw command found on PATH. The static constructor puts the
 * stubs' openclaw folder first on PATH, and the constructor points OPENCLAW_STATE_DIR at the new
 * state folder; both settings are process-wide. StartAsync must run before Service is used.
 * Dispose stops the server and deletes the whole root.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using DrabeNor.Core;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DrabeNor.Core.Tests;

/// <summary>
/// A fresh OpenClaw installation over the stand-ins, joined as MainViewModel joins it: the CLI
/// stand-in found on PATH, its state in a new folder, and the identity stand-in on loopback.
/// </summary>
public sealed class Installation : IDisposable
{
    /// <summary>
    /// Field initializers run before the static constructor body, so Stubs is already set when PATH
    /// is changed; FindStubs throws if no folder holds stubs/openclaw.
    /// </summary>
    public static readonly string Stubs = FindStubs();
    public static readonly AgentIdentity Alice = new()
    {
        TenantGuid = "t1", Tenant = "睿司测试", Username = "alice", Name = "小爱", DepartmentName = "客服部", Position = "客服",
        Owner = "王五", OwnerUsername = "wangwu",
    };
    public static readonly AgentIdentity Bob = new() { TenantGuid = "t1", Tenant = "睿司测试", Username = "bob", Name = "小博" };

    /// <summary>
    /// One HttpClient per installation, disposed in Dispose after the identity server is stopped.
    /// </summary>
    private readonly HttpClient http = IdentityClient.CreateHttpClient();
    private readonly Process identityServer;
    public string Root { get; } = Directory.CreateTempSubdirectory("drabenor-").FullName;
    public string StateDir => Path.Combine(Root, "state");
    public string ConfigPath => Path.Combine(StateDir, "openclaw.json");
    public string DataDirectory => Path.Combine(Root, "data");
    public string IdentitiesPath => Path.Combine(Root, "identities.json");
    public ManagerConfig Config { get; }
    public OpenClawAdapter Adapter { get; }
    public AgentService Service { get; private set; } = null!;

    static Installation()
    {
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Stubs, "openclaw") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    public Installation(string config = """{"agents":{"list":[]},"bindings":[]}""")
    {
        Directory.CreateDirectory(StateDir);
        Environment.SetEnvironmentVariable("OPENCLAW_STATE_DIR", StateDir);
        File.WriteAllText(ConfigPath, config);
        SetIdentities(("token-alice", Alice), ("token-bob", Bob));
        // The server gets the identity file and port 0; the constructor takes the first line of
        // its standard output as the identity URL, so it blocks until the server prints its
        // address.
        identityServer = Process.Start(new ProcessStartInfo(Path.Combine(Stubs, "openclaw", "node.exe"), [Path.Combine(Stubs, "identity-server.mjs"), IdentitiesPath, "0"])
        { RedirectStandardOutput = true })!;
        Config = new ManagerConfig { IdentityUrl = identityServer.StandardOutput.ReadLine()!, ChannelServer = "chat.test", AllowTestHttp = true };
        Adapter = new OpenClawAdapter(new CommandRunner(), CommandRunner.Find("openclaw")!, DataDirectory);
    }

    private static string FindStubs()
    {
        // Walks from the test binary folder up to the filesystem root, returning the first stubs
        // folder that contains an openclaw subfolder.
        for (var directory = AppContext.BaseDirectory; directory is not null; directory = Path.GetDirectoryName(directory))
            if (Directory.Exists(Path.Combine(directory, "stubs", "openclaw"))) return Path.Combine(directory, "stubs");
        throw new DirectoryNotFoundException("stubs");
    }

    /// <summary>
    /// Each call rewrites the whole token-to-identity table, dropping tokens not passed; a
    /// duplicate token makes ToDictionary throw.
    /// </summary>
    public void SetIdentities(params (string Token, AgentIdentity Identity)[] identities)
        => File.WriteAllText(IdentitiesPath, Json.Serialize(identities.ToDictionary(i => i.Token, i => i.Identity)));

    /// <summary>
    /// The start and refresh job as MainViewModel.RefreshCoreAsync runs it.
    /// </summary>
    public async Task<EnvironmentInfo> StartAsync()
    {
        await Adapter.LoadConfigurationAsync();
        // The profile folder is named after the first 16 characters of the hash of the lower-cased
        // config path, so the same path in any letter case maps to the same profile.
        var profile = Path.Combine(DataDirectory, "profiles", Files.HashText(Adapter.ConfigPath.ToLowerInvariant())[..16]);
        Service = new AgentService(Adapter, new TemplateService(Path.Combine(AppContext.BaseDirectory, "Templates")), new IdentityClient(Config, http), Config, profile);
        // The order matters: configuration loaded, agents listed, environment detected, and only
        // then InitializeAsync with the detection result.
        await Service.ListAsync(false);
        var detection = await Adapter.DetectAsync(default, null, true);
        return await Service.InitializeAsync(default, detection);
    }

    /// <summary>
    /// An agent made as OpenClaw's own CLI makes it, with its rscomchat account, outside the manager.
    /// </summary>
    public async Task<string> AddUnmanagedAsync(string id, AgentIdentity identity, string token)
    {
        // The workspace is named "workspace-" plus the id, without the "workspace-mirabex-" prefix
        // seen for managed agents in DocumentJobTests.
        await Adapter.RunAsync("agents", "add", id, "--workspace", Path.Combine(StateDir, "workspace-" + id), "--bind", "rscomchat:" + id, "--non-interactive", "--json");
        // Replaces the whole channels object with a single rscomchat account keyed by the agent
        // id, holding the token as its password; any other channel is dropped.
        WriteConfig(c => c["channels"] = new JsonObject
        {
            ["rscomchat"] = new JsonObject { ["accounts"] = new JsonObject { [id] = new JsonObject { ["tenantGuid"] = identity.TenantGuid, ["username"] = identity.Username, ["password"] = token } } },
        });
        return id;
    }

    public JsonObject ReadConfig() => Json.Object(File.ReadAllText(ConfigPath));

    public void WriteConfig(Action<JsonObject> change)
    {
        var config = ReadConfig();
        change(config);
        File.WriteAllText(ConfigPath, config.ToJsonString());
    }

    /// <summary>
    /// Every file under the state folder with its text, to show that a refused or undone job left
    /// nothing changed.
    /// </summary>
    public Dictionary<string, string> Snapshot() => Directory.EnumerateFiles(StateDir, "*", SearchOption.AllDirectories)
        .Where(f => Path.GetFileName(f) != "gateway.json").ToDictionary(f => f, File.ReadAllText);

    /// <summary>
    /// Reads every journal.json at any depth under the service's data directory, or returns an
    /// empty list when that folder does not exist yet.
    /// </summary>
    public List<TransactionJournal> Journals() => Directory.Exists(Service.DataDirectory)
        ? Directory.GetFiles(Service.DataDirectory, "journal.json", SearchOption.AllDirectories).Select(f => Json.Read<TransactionJournal>(File.ReadAllText(f))).ToList()
        : [];

    public void Dispose()
    {
        // Service is still null if StartAsync never ran, hence the null-conditional call.
        Service?.Dispose();
        identityServer.Kill();
        identityServer.WaitForExit();
        identityServer.Dispose();
        http.Dispose();
        Directory.Delete(Root, true);
    }
}
