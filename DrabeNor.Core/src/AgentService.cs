/*
 * Holds the shared state and the guards that every write passes through. These are a
 * single-instance semaphore per config path, a SemaphoreSlim queue that serializes operations,
 * recovery issues left by unfinished transactions, and the registry file of managed agents.
 * InitializeAsync must succeed first; until then, CanWrite is false and RequireWrite rejects every
 * write. Operations enter SerialAsync, then InTransactionAsync, which journals the listed files
 * and rolls back on failure. ListAsync merges config bindings with registry records for display.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DrabeNor.Core;

public sealed partial class AgentService : IDisposable
{
    /// <summary>
    /// Partial class split across two files: this part holds state, locking, registry access and
    /// the transaction wrapper; the operations live in AgentService.Operations.cs.
    /// </summary>
    public OpenClawAdapter Adapter { get; }
    public TemplateService Templates { get; }
    public string DataDirectory { get; }
    public EnvironmentInfo? EnvironmentInfo { get; private set; }
    /// <summary>
    /// Non-null from a successful InitializeAsync until Dispose; while set, this instance holds the
    /// config.
    /// </summary>
    private Semaphore? instanceLock;
    /// <summary>
    /// Any entry blocks all writes; InTransactionAsync adds one when a rollback fails.
    /// </summary>
    public List<string> RecoveryIssues { get; private set; } = [];
    /// <summary>
    /// With a count of one, at most one SerialAsync action runs at a time.
    /// </summary>
    private readonly SemaphoreSlim queue = new(1, 1);
    private readonly ManagerConfig config;

    /// <summary>
    /// With the environment cleared, CanWrite stays false until InitializeAsync runs again.
    /// </summary>
    public void InvalidateEnvironment() => EnvironmentInfo = null;
    private readonly IIdentityClient identities;
    private string RegistryPath => Path.Combine(DataDirectory, "managed-agents.json");
    public bool CanWrite => EnvironmentInfo?.CanWrite == true && instanceLock is not null && RecoveryIssues.Count == 0;

    public AgentService(OpenClawAdapter adapter, TemplateService templates, IIdentityClient identities, ManagerConfig config, string dataDirectory)
    {
        (Adapter, Templates, this.identities, this.config, DataDirectory) = (adapter, templates, identities, config, dataDirectory);
    }

    public async Task<EnvironmentInfo> InitializeAsync(CancellationToken cancellationToken = default, EnvironmentInfo? detectedEnvironment = null)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Files.PrivateDirectory(DataDirectory);
        // Cleared first, so a cancelled or failed initialization leaves writes disabled.
        EnvironmentInfo = null;
        var environment = detectedEnvironment ?? await Adapter.DetectAsync(cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        if (instanceLock is null)
        {
            // On Windows the semaphore is named in the Local namespace from a hash of the
            // lower-cased config path, so panels using the same config share it; elsewhere it is
            // unnamed and local to this process.
            var created = new Semaphore(1, 1, OperatingSystem.IsWindows() ? "Local\\DrabeNor-" + Files.HashText(Adapter.ConfigPath.ToLowerInvariant()) : null);
            // WaitOne(0) does not block: if another holder has the semaphore, initialization fails
            // at once.
            if (!created.WaitOne(0))
            {
                created.Dispose();
                throw new ManagerException("另一个管理面板正在使用此 OpenClaw 配置，请关闭后重试。");
            }
            instanceLock = created;
        }
        // Recovery runs on each initialization, and its issues replace the previous list.
        RecoveryIssues = await Task.Run(() => FileTransaction.Recover(DataDirectory));
        EnvironmentInfo = environment;
        return EnvironmentInfo;
    }

    public Registry ReadRegistry()
    {
        var value = File.Exists(RegistryPath) ? Json.Read<Registry>(Files.Read(RegistryPath)) : new Registry();
        // Only schema version 1 is accepted; when the file is missing, the new Registry is checked
        // the same way.
        if (value.SchemaVersion != 1) throw new ManagerException("管理记录版本不受支持，已停止写入。");
        return value;
    }

    private void SaveRegistry(Registry registry) => Files.AtomicWrite(RegistryPath, Json.Serialize(registry));
    private void RequireWrite()
    {
        if (EnvironmentInfo?.CanWrite != true || instanceLock is null) throw new ManagerException("环境尚未通过能力检查，禁止写入。");
        if (RecoveryIssues.Count > 0) throw new ManagerException(string.Join("\n", RecoveryIssues));
    }

    /// <summary>
    /// Throws when the id is not registered; SingleOrDefault also throws if the id appears more
    /// than once.
    /// </summary>
    public ManagedAgent GetManaged(string id) => ReadRegistry().Agents.SingleOrDefault(a => a.AgentId == id) ?? throw new ManagerException("请先将此智能体纳入管理。");
    /// <summary>
    /// The agent's configured workspace must be non-empty and, once expanded, equal the record's
    /// full path ignoring case. No other agent's workspace may expand to the same path.
    /// </summary>
    private static void AssertWorkspace(JsonObject root, ManagedAgent record, JsonObject agent)
    {
        Files.NoLinks(record.Workspace);
        var current = agent["workspace"]?.ToString() ?? "";
        if (current.Length == 0 || !Files.Expand(current).Equals(Path.GetFullPath(record.Workspace), StringComparison.OrdinalIgnoreCase)) throw new ManagerException("工作区与管理记录不一致，禁止写入。");
        if (OpenClawAdapter.Agents(root).Any(a => a.AgentId != record.AgentId && a.Agent["workspace"] is { } w && Files.Expand(w.ToString()).Equals(record.Workspace, StringComparison.OrdinalIgnoreCase)))
            throw new ManagerException("工作区被其他智能体共用，禁止写入。");
    }
    private static void SameIdentity(AgentIdentity identity, JsonObject account)
    {
        if (identity.TenantGuid != account["tenantGuid"]?.ToString() || identity.Username != account["username"]?.ToString())
            throw new ManagerException("新令牌属于不同租户或账号，请通过单独的添加流程管理该身份。");
    }

    /// <summary>
    /// Builds one row per bound agent id that has exactly one agent entry; ids with zero or several
    /// entries are skipped. Registry records without a row are appended as stale rows.
    /// </summary>
    public async Task<List<AgentRow>> ListAsync(bool includeDocumentDetails = true)
    {
        var root = await Task.Run(Adapter.ReadConfig);
        var registry = ReadRegistry();
        var result = new List<AgentRow>();
        var bindings = OpenClawAdapter.Bindings(root);
        foreach (var binding in bindings.GroupBy(b => b.AgentId))
        {
            var agents = OpenClawAdapter.Agents(root).Where(a => a.AgentId == binding.Key).ToList();
            if (agents.Count != 1) continue;
            // With several bindings for one agent, the account is empty, so the credential lookup
            // uses the empty key.
            var account = binding.Count() == 1 ? binding.First().AccountKey : "";
            var credential = OpenClawAdapter.Accounts(root)[account] as JsonObject;
            var workspaceValue = agents[0].Agent["workspace"]?.ToString() ?? "";
            var record = registry.Agents.SingleOrDefault(a => a.AgentId == binding.Key);
            var credentialReadable = true;
            // Errors from Locate or the workspace check mark the row as not adoptable instead of
            // failing the whole list.
            try
            {
                var rowLocation = OpenClawAdapter.Locate(root, binding.Key, account);
                AssertWorkspace(root, record ?? new() { AgentId = binding.Key, Workspace = Files.Expand(workspaceValue) }, rowLocation.Agent);
                // Adoption needs an existing workspace directory and a non-empty password; the
                // row's flag is false for managed agents in any case.
                credentialReadable = Directory.Exists(Files.Expand(workspaceValue)) && credential?["password"]?.ToString().Length > 0;
            }
            catch (Exception ex) when (ex is ManagerException or ArgumentException or IOException)
            {
                credentialReadable = false;
            }
            var docs = "缺少身份资料";
            if (record is not null)
            {
                docs = includeDocumentDetails
                    ? await Task.Run(() => string.Join(" · ", Templates.Load(record).Select(d => d.Name + " " + d.Status)))
                    : "文档状态待检查";
            }
            result.Add(new(binding.Key, account, workspaceValue, record?.Identity.Name ?? agents[0].Agent["name"]?.ToString() ?? binding.Key,
                record?.Identity.Tenant ?? credential?["tenantGuid"]?.ToString() ?? "未知租户", credential?["username"]?.ToString() ?? "",
                string.IsNullOrEmpty(credential?["password"]?.ToString()) ? "未绑定" : "••••••••", docs, record?.ApplyStatus ?? "尚未纳入管理", record is not null, record is null && credentialReadable));
        }
        foreach (var stale in registry.Agents.Where(a => result.All(r => r.AgentId != a.AgentId)))
            result.Add(new(stale.AgentId, stale.AccountKey, stale.Workspace, stale.Identity.Name, stale.Identity.Tenant, stale.Identity.Username, "不可用", "配置对象缺失", "需要检查配置或恢复备份", true, false));
        return result;
    }

    public Task<AgentIdentity> QueryIdentityAsync(string token, CancellationToken cancellationToken = default) => identities.QueryAsync(token, cancellationToken);

    private async Task InTransactionAsync(string operation, string id, IEnumerable<string> paths, Func<FileTransaction, Task> action, string? newDirectory = null, string? expectedConfigHash = null)
    {
        RequireWrite();
        // Constructed on a worker thread from the data directory, the listed paths and the
        // optional new directory.
        var transaction = await Task.Run(() => new FileTransaction(DataDirectory, operation, id, paths, newDirectory));
        try
        {
            // The config's before-hash in the journal must equal the caller's snapshot hash; this
            // catches a change between the caller's checks and the journaling. Single throws if
            // the config is not among the paths.
            if (expectedConfigHash is not null && transaction.Journal.Files.Single(f => f.Path == Path.GetFullPath(Adapter.ConfigPath)).BeforeHash != expectedConfigHash)
                throw new ManagerException("配置在提交前改变，请刷新后重试。");
            await action(transaction);
            transaction.Commit();
        }
        catch
        {
            // Any exception, including the checks' own ManagerExceptions, triggers a rollback and
            // is then rethrown.
            try { await Task.Run(transaction.Rollback); }
            catch (Exception rollbackError) when (rollbackError is ManagerException or IOException or UnauthorizedAccessException)
            {
                // A failed rollback adds an issue, which blocks every later write through
                // RequireWrite until a later InitializeAsync replaces the list.
                RecoveryIssues.Add($"恢复未完成，请检查 {transaction.DirectoryPath}");
                throw new ManagerException("操作失败且存在残留。已停止写入；备份与步骤：" + transaction.DirectoryPath);
            }
            throw;
        }
    }

    private async Task SerialAsync(Func<Task> action)
    {
        await queue.WaitAsync();
        try
        {
            // Checked after acquiring the queue, so an operation that waited behind a failed one
            // sees the recovery issue it left; finally releases the queue even when this throws.
            RequireWrite();
            await action();
        }
        finally
        {
            queue.Release();
        }
    }
}
