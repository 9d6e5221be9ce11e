/*
 * Adds, synchronizes, edits, deletes and reloads agents by keeping three stores in step: the
 * config file, the registry of managed agents, and each agent's workspace. Each public write runs
 * inside SerialAsync, so only one runs at a time and write permission is checked again. Each one
 * then reads a config snapshot with its hash, checks preconditions and dry-runs its patch. If the
 * config hash changed meanwhile, it aborts. Real writes happen in InTransactionAsync steps, and
 * Verify reads the config and .env back before the registry is updated last.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DrabeNor.Core;

public sealed partial class AgentService
{
    /// <summary>
    /// Adds a new agent for the token's identity only if that identity still matches what the user
    /// confirmed.
    /// </summary>
    public async Task AddAsync(string token, AgentIdentity confirmedIdentity)
    {
        // The identity is queried again and compared with the confirmed one through their JSON
        // serialization, so any field that changed since confirmation rejects the add.
        var identity = await identities.QueryAsync(token);
        if (Json.Serialize(identity) != Json.Serialize(confirmedIdentity)) throw new ManagerException("资料已变化，请重新查询并确认。");
        await SerialAsync(async () =>
        {
            var (root, hash) = Adapter.ReadSnapshot();
            // One key serves as agent id, account key and workspace suffix, which is why every
            // collision check below tests that single value.
            var key = InternalId.Create(identity);
            var workspace = Path.Combine(Adapter.StateDir, "workspace-mirabex-" + key);
            Files.NoLinks(workspace);
            // Refuses on any trace of the key already in use: a file or directory at the workspace
            // path, or an account, agent, binding or registry entry with this key. It also refuses
            // an existing account with the same tenant and username under another key.
            if (Directory.Exists(workspace) || File.Exists(workspace) || OpenClawAdapter.Accounts(root).ContainsKey(key) ||
                OpenClawAdapter.Agents(root).Any(a => a.AgentId == key) || OpenClawAdapter.Bindings(root).Any(b => b.AccountKey == key) ||
                ReadRegistry().Agents.Any(a => a.AgentId == key) ||
                OpenClawAdapter.Accounts(root).Any(p => p.Value?["tenantGuid"]?.ToString() == identity.TenantGuid && p.Value?["username"]?.ToString() == identity.Username))
                throw new ManagerException("身份、账户、binding 或工作区已存在。请刷新列表或检查冲突。");
            // Templates are rendered before the transaction starts, so a rendering error aborts
            // before anything is written.
            var rendered = Templates.Render(identity, workspace);
            var patch = OpenClawAdapter.AccountPatch(key, identity, token, config.ChannelServer);
            // The patch is dry-run first; the config hash is then compared with the start
            // snapshot, so a change by another program during the preflight aborts the add.
            await Adapter.PatchAsync(patch, dryRun: true);
            if (Files.Hash(Adapter.ConfigPath) != hash) throw new ManagerException("配置已在预检期间改变，请重试。");
            var record = new ManagedAgent { AgentId = key, AccountKey = key, Workspace = workspace, Identity = identity, TemplateVersion = TemplateService.Version };
            // Lists every file the add may write, so the transaction can journal them: config,
            // registry, the new .env and each template file.
            var paths = new[] { Adapter.ConfigPath, RegistryPath, Path.Combine(workspace, ".env") }.Concat(TemplateService.Names.Select(n => Path.Combine(workspace, n))).ToArray();
            // The workspace is passed as the new directory, and the start hash as the expected
            // config hash that InTransactionAsync compares with its journal.
            await InTransactionAsync("添加智能体", key, paths, async tx =>
            {
                await tx.StepAsync("写入账户与创建智能体", async () =>
                {
                    // The account patch is written before agents add, because the agent is created
                    // with a binding to that account key.
                    await Adapter.PatchAsync(patch);
                    await Adapter.RunAsync("agents", "add", key, "--workspace", workspace, "--bind", "rscomchat:" + key, "--non-interactive", "--json");
                    // Called right after the add command and before the following commands run.
                    tx.CaptureCreatedFiles();
                    await Adapter.RunAsync("agents", "set-identity", "--agent", key, "--name", identity.Username, "--json");
                    // The config is read again because the commands above changed it; the identity
                    // patch is built from this fresh state, not the start snapshot.
                    var config = Adapter.ReadConfig();
                    var identityPatch = new JsonObject();
                    OpenClawAdapter.AddIdentityPatch(identityPatch, config, key, identity);
                    await Adapter.PatchAsync(identityPatch, dryRun: false);
                });
                await tx.StepAsync("初始化文档与工作区令牌", () =>
                {
                    // Checked again now that the add command has created the workspace directory.
                    Files.NoLinks(workspace);
                    if (File.Exists(Path.Combine(workspace, ".env"))) throw new ManagerException("新工作区已有 .env，停止独占创建。");
                    foreach (var pair in rendered) Files.AtomicWrite(Path.Combine(workspace, pair.Key), pair.Value);
                    // FileMode.CreateNew throws if .env already exists, so the token only ever
                    // goes into a file this call creates; Flush(true) pushes the bytes to disk
                    // before the readback.
                    using var stream = new FileStream(Path.Combine(workspace, ".env"), FileMode.CreateNew, FileAccess.Write, FileShare.None);
                    stream.Write(Files.Utf8.GetBytes(EnvFile.Update("", token)));
                    stream.Flush(true);
                    return Task.CompletedTask;
                });
                // Validation and readback run inside the transaction, so a mismatch in config,
                // .env or any rendered template rolls the whole add back.
                await Adapter.ValidateAsync();
                Verify(record, token);
                if (rendered.Any(p => Files.Normalize(Files.Read(Path.Combine(workspace, p.Key))) != Files.Normalize(p.Value))) throw new ManagerException("模板读回校验失败。");
                // The registry entry is written only after every readback has passed, and it
                // stores the hash of each template as saved.
                await tx.StepAsync("登记管理记录", () => { record.SavedHashes = TemplateService.Names.ToDictionary(n => n, n => Files.Hash(Path.Combine(workspace, n))); var r = ReadRegistry(); r.Agents.Add(record); SaveRegistry(r); return Task.CompletedTask; });
            }, workspace, hash);
        });
    }

    /// <summary>
    /// Serves three flows chosen by the arguments. adopt true brings an unmanaged agent under
    /// management. A null newToken refreshes the identity with the stored password. Otherwise the
    /// token is replaced. For example, newToken null and adopt false requires an existing registry
    /// record.
    /// </summary>
    public async Task SynchronizeAsync(string id, string? newToken = null, bool adopt = false)
    {
        await SerialAsync(async () =>
        {
            var (root, hash) = Adapter.ReadSnapshot();
            var bindings = OpenClawAdapter.Bindings(root).Where(b => b.AgentId == id).ToArray();
            // Exactly one binding must point at the agent; its account key selects the credentials
            // used below.
            if (bindings.Length != 1) throw new ManagerException("binding 不唯一。");
            var account = bindings[0].AccountKey;
            var location = OpenClawAdapter.Locate(root, id, account);
            var agent = location.Agent; var creds = location.Credential;
            // Without a new token, the stored password is reused, or an empty string if there is
            // none.
            var token = newToken ?? creds["password"]?.ToString() ?? "";
            var identity = await identities.QueryAsync(token);
            // A token belonging to another tenant or username is rejected here; such an identity
            // has to go through AddAsync.
            SameIdentity(identity, creds);
            var registry = ReadRegistry(); var record = registry.Agents.SingleOrDefault(a => a.AgentId == id);
            if (record is null && !adopt) throw new ManagerException("智能体尚未纳入管理。");
            if (record is not null && adopt) throw new ManagerException("该智能体已经纳入管理。");
            // When adopting, the record is built from the workspace in config and marked as
            // adopted.
            record ??= new() { AgentId = id, AccountKey = account, Workspace = Files.Expand(agent["workspace"]?.ToString() ?? ""), Source = "adopted" };
            AssertWorkspace(root, record, agent);
            if (!Directory.Exists(record.Workspace)) throw new ManagerException("工作区不存在，无法纳入管理或更新身份。");
            if (record.AccountKey != account) throw new ManagerException("账户与管理记录不一致。");
            var patch = OpenClawAdapter.AccountPatch(account, identity, token, config.ChannelServer);
            // Identity changes are added to the same patch, so account and identity go through one
            // dry run and one write.
            OpenClawAdapter.AddIdentityPatch(patch, root, id, identity);
            await Adapter.PatchAsync(patch, dryRun: true);
            if (Files.Hash(Adapter.ConfigPath) != hash) throw new ManagerException("配置已被外部修改，请重新查询。");
            var environmentFile = Path.Combine(record.Workspace, ".env");
            // The new .env text is computed before the transaction, from the existing file or from
            // an empty string if it is absent.
            var env = EnvFile.Update(File.Exists(environmentFile) ? Files.Read(environmentFile) : "", token);
            // The record is changed in memory only; the last step persists it after Verify passes.
            record.Identity = identity; record.QueriedAt = DateTimeOffset.UtcNow; record.ApplyStatus = "已保存，待重新加载";
            // The operation is named adopt if adopting, else refresh when no new token was given,
            // else token update.
            await InTransactionAsync(adopt ? "纳入管理" : newToken is null ? "刷新身份" : "更新令牌", id, [Adapter.ConfigPath, environmentFile, RegistryPath], async tx =>
            {
                await tx.StepAsync("同步账户、身份及工作区令牌", async () => { await Adapter.PatchAsync(patch); Files.AtomicWrite(environmentFile, env); });
                await Adapter.ValidateAsync(); Verify(record, token);
                // Any existing entry for the id is removed before adding, so the registry keeps
                // one record per agent.
                await tx.StepAsync("保存完整身份快照", () => { var r = ReadRegistry(); r.Agents.RemoveAll(a => a.AgentId == id); r.Agents.Add(record); SaveRegistry(r); return Task.CompletedTask; });
            }, null, hash);
        });
    }

    /// <summary>
    /// Reads the config from disk again and checks the located credentials against the token, the
    /// record's username and its tenant. It also checks the agent's identity name against the
    /// username and its name against the identity name, then checks .env through EnvFile.Verify. A
    /// mismatch throws, which rolls back the calling transaction.
    /// </summary>
    private void Verify(ManagedAgent record, string token)
    {
        var root = Adapter.ReadConfig();
        var location = OpenClawAdapter.Locate(root, record.AgentId, record.AccountKey);
        var agent = location.Agent; var creds = location.Credential;
        AssertWorkspace(root, record, agent);
        if (creds["password"]?.ToString() != token || creds["username"]?.ToString() != record.Identity.Username || creds["tenantGuid"]?.ToString() != record.Identity.TenantGuid ||
            agent["identity"]?["name"]?.ToString() != record.Identity.Username || agent["name"]?.ToString() != record.Identity.Name)
            throw new ManagerException("配置身份或令牌读回校验失败。");
        EnvFile.Verify(Files.Read(Path.Combine(record.Workspace, ".env")), token);
    }

    /// <summary>
    /// Saves edited template documents together with a fresh account and identity patch and .env.
    /// It only proceeds if the remote identity still equals the copy in the registry; otherwise the
    /// user must refresh first.
    /// </summary>
    public async Task SaveDocumentsAsync(string id, IReadOnlyList<DocumentDraft> documents)
    {
        await SerialAsync(async () =>
        {
            var record = GetManaged(id);
            var (root, hash) = Adapter.ReadSnapshot();
            var location = OpenClawAdapter.Locate(root, id, record.AccountKey);
            AssertWorkspace(root, record, location.Agent);
            var current = await identities.QueryAsync(location.Credential["password"]?.ToString() ?? "");
            SameIdentity(current, location.Credential);
            if (Json.Serialize(current) != Json.Serialize(record.Identity)) throw new ManagerException("接口资料已变化，请先刷新资料，再重新比较并保存。");
            var changed = documents.Where(d => d.Dirty).ToList();
            // No dirty drafts means nothing to save, and no transaction is opened.
            if (changed.Count == 0) return;
            foreach (var d in changed)
            {
                // Each draft must be a known template name with no load error, and its path must
                // resolve to exactly that name inside the record's workspace.
                if (!TemplateService.Names.Contains(d.Name) || d.Error.Length > 0 || Path.GetFullPath(d.Path) != Path.GetFullPath(Path.Combine(record.Workspace, d.Name))) throw new ManagerException("文档不可写。");
                // OriginalHash is the file's hash when the draft was loaded; a different hash now
                // means the file was edited elsewhere.
                if (Files.Hash(d.Path) != d.OriginalHash) throw new ManagerException(d.Name + " 已被外部修改。请重新读取后手动合并。");
            }
            var patch = OpenClawAdapter.AccountPatch(record.AccountKey, current, location.Credential["password"]?.ToString() ?? "", config.ChannelServer);
            OpenClawAdapter.AddIdentityPatch(patch, root, id, current);
            await Adapter.PatchAsync(patch, dryRun: true);
            if (hash != Files.Hash(Adapter.ConfigPath)) throw new ManagerException("配置在预检期间改变。");
            foreach (var doc in changed)
            {
                // Document hashes are checked again after the dry run, as the config hash is
                // above.
                if (Files.Hash(doc.Path) != doc.OriginalHash) throw new ManagerException("文档在预检期间改变。");
            }
            var envPath = Path.Combine(record.Workspace, ".env");
            var env = EnvFile.Update(File.Exists(envPath) ? Files.Read(envPath) : "", location.Credential["password"]?.ToString() ?? "");
            await InTransactionAsync("保存文档与身份同步", id, changed.Select(d => d.Path).Concat([RegistryPath, Adapter.ConfigPath, envPath]), async tx =>
            {
                await tx.StepAsync("保存文档、身份及令牌", async () =>
                {
                    await Adapter.PatchAsync(patch); Files.AtomicWrite(envPath, env);
                    // After Files.Normalize, each \n is replaced with the document's Newline, so
                    // with Newline "\r\n" the text "a\nb" is written as "a\r\nb".
                    foreach (var d in changed) Files.AtomicWrite(d.Path, Files.Normalize(d.Draft).Replace("\n", d.Newline));
                }); await Adapter.ValidateAsync(); Verify(record, location.Credential["password"]?.ToString() ?? "");
                // Each document is read back and compared with its draft, both normalized.
                foreach (var d in changed) { if (Files.Normalize(Files.Read(d.Path)) != Files.Normalize(d.Draft)) throw new ManagerException("文档读回校验失败。"); }
                // Hashes for all template files are recorded, not just the changed ones, and the
                // template version is set to the current one.
                await tx.StepAsync("登记保存状态", () => { var r = ReadRegistry(); var m = r.Agents.Single(a => a.AgentId == id); m.SavedHashes = TemplateService.Names.ToDictionary(n => n, n => Files.Hash(Path.Combine(m.Workspace, n))); m.TemplateVersion = TemplateService.Version; m.ApplyStatus = "已保存，待重新加载"; SaveRegistry(r); return Task.CompletedTask; });
            }, null, hash);
            // After the commit, each draft takes the saved text and new hash, so the next save
            // compares against the file as now written.
            foreach (var d in changed) { d.Saved = Files.Read(d.Path); d.Draft = d.Saved; d.OriginalHash = Files.Hash(d.Path); }
        });
    }

    /// <summary>
    /// Deletes a managed agent with the native delete command, then removes its account, then drops
    /// its registry record, all in one transaction.
    /// </summary>
    public async Task DeleteAsync(string id)
    {
        await SerialAsync(async () =>
        {
            var record = GetManaged(id);
            var (root, configHash) = Adapter.ReadSnapshot();
            var agent = OpenClawAdapter.Locate(root, id, record.AccountKey).Agent;
            AssertWorkspace(root, record, agent);
            var workspace = Path.GetFullPath(record.Workspace);
            // Deletion is restricted to a direct child of the state directory whose name starts
            // with "workspace-mirabex-", so a bad record can never cause a recursive delete
            // elsewhere.
            if (!workspace.StartsWith(Path.GetFullPath(Adapter.StateDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar + "workspace-mirabex-", StringComparison.OrdinalIgnoreCase) || Path.GetDirectoryName(workspace) + Path.DirectorySeparatorChar != Path.GetFullPath(Adapter.StateDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar)
                throw new ManagerException("删除仅支持状态目录内的独立 workspace-mirabex-* 工作区。");
            var paths = new List<string> { Adapter.ConfigPath, RegistryPath };
            // Every file under the workspace is found recursively, skipping no attributes, and is
            // added to the transaction's paths. Each entry, file or directory, passes
            // Files.NoLinks first.
            if (Directory.Exists(workspace)) foreach (var path in Directory.EnumerateFileSystemEntries(workspace, "*", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.None })) { Files.NoLinks(path); if (File.Exists(path)) paths.Add(path); }
            await InTransactionAsync("删除智能体", id, paths, async tx =>
            {
                await tx.StepAsync("原生删除智能体与工作区", async () =>
                {
                    var value = OpenClawAdapter.ParseOutput(await Adapter.RunAsync("agents", "delete", id, "--force", "--json"));
                    // A non-empty failed or purgeFailed field in the delete output aborts the
                    // step, which restores from the backup.
                    if (HasFailures(value["failed"]) || HasFailures(value["purgeFailed"])) throw new ManagerException("原生删除报告部分失败，正在恢复备份。");
                    // The result is confirmed independently of the command's output: the agent
                    // must be gone from config, the workspace directory must be gone, and the
                    // native list must not contain the quoted id.
                    if (OpenClawAdapter.Agents(Adapter.ReadConfig()).Any(a => a.AgentId == id) || Directory.Exists(workspace)) throw new ManagerException("智能体或工作区尚未完全删除。");
                    if (OpenClawAdapter.ParseOutput(await Adapter.RunAsync("agents", "list", "--bindings", "--json")).ToJsonString().Contains($"\"{id}\"", StringComparison.Ordinal)) throw new ManagerException("原生列表仍存在该智能体。");
                });
                await tx.StepAsync("清理未共享账户", async () =>
                {
                    // Checked against both the config after the delete and the snapshot taken
                    // before it.
                    OpenClawAdapter.EnsureAccountCanBeRemoved(Adapter.ReadConfig(), root, record.AccountKey);
                    // Serializing the key as JSON quotes and escapes it inside the brackets; for
                    // example, key abc gives accounts["abc"].
                    var path = "channels.rscomchat.accounts[" + JsonSerializer.Serialize(record.AccountKey) + "]";
                    await Adapter.RunAsync("config", "unset", path);
                    if (OpenClawAdapter.Accounts(Adapter.ReadConfig()).ContainsKey(record.AccountKey)) throw new ManagerException("账户清理失败。");
                });
                await Adapter.ValidateAsync();
                await tx.StepAsync("提交删除记录", () => { var r = ReadRegistry(); r.Agents.RemoveAll(a => a.AgentId == id); SaveRegistry(r); return Task.CompletedTask; });
            }, null, configHash);
        });
    }
    /// <summary>
    /// Treats null and the JSON texts false, [], {}, 0 and null as no failure; anything else, such
    /// as true or a non-empty array, counts as a failure.
    /// </summary>
    private static bool HasFailures(JsonNode? value) => value is not null && value.ToJsonString() is not ("false" or "[]" or "{}" or "0" or "null");

    /// <summary>
    /// The returned hash is what the caller passes back to ApplyClawConfigurationAsync as
    /// expectedConfigHash.
    /// </summary>
    public ClawConfigurationSnapshot ReadClawConfiguration()
    {
        var (root, hash) = Adapter.ReadSnapshot();
        return ClawConfigurationPolicy.Read(root, hash);
    }

    /// <summary>
    /// Returns false when the hash matches but no patch is needed, and true after a committed
    /// change; a stale expectedConfigHash throws.
    /// </summary>
    public async Task<bool> ApplyClawConfigurationAsync(string expectedConfigHash, ClawSettingId? selected = null)
    {
        var changed = false;
        await SerialAsync(async () =>
        {
            var (root, hash) = Adapter.ReadSnapshot();
            if (hash != expectedConfigHash) throw new ManagerException("配置已被其他程序修改，请刷新当前值后重新应用。");
            var patch = ClawConfigurationPolicy.CreatePatch(root, selected);
            if (patch.Count == 0) return;
            // The label is all recommended items when selected is null; otherwise it is the
            // selected item's title, and Single throws if that id is not listed.
            var name = selected is null ? "全部推荐项" : ClawConfigurationPolicy.Read(root, hash).Items.Single(i => i.Id == selected).Title;
            await Adapter.WithPreparedPatchAsync(patch, async commit =>
            {
                if (Files.Hash(Adapter.ConfigPath) != hash) throw new ManagerException("配置在预检期间发生变化，请刷新当前值后重新应用。");
                await InTransactionAsync("应用龙虾配置：" + name, "openclaw", [Adapter.ConfigPath], async tx =>
                {
                    // The prepared commit callback runs as the transaction step, so the actual
                    // write happens after the config file has been journaled.
                    await tx.StepAsync("写入所选推荐配置", commit);
                    await Adapter.ValidateAsync();
                    // Reads the settings back; each affected item, or every item when selected is
                    // null, must now be recommended and free of errors.
                    if (ReadClawConfiguration().Items.Where(i => selected is null || i.Id == selected).Any(i => !i.IsRecommended || i.Error.Length > 0))
                        throw new ManagerException("龙虾配置读回校验未通过，已停止提交。");
                }, null, hash);
            });
            changed = true;
        });
        return changed;
    }

    /// <summary>
    /// Restarts the gateway and marks each managed agent's templates as applied, only if the
    /// gateway reports running and neither the config nor any template changed during the restart.
    /// </summary>
    public async Task RestartGatewayAsync()
    {
        await SerialAsync(async () =>
        {
            var registry = ReadRegistry();
            var beforeConfig = Files.Hash(Adapter.ConfigPath);
            // Snapshot per agent, mapping each template name to its current hash.
            var hashes = registry.Agents.ToDictionary(a => a.AgentId, a => TemplateService.Names.ToDictionary(n => n, n => Files.Hash(Path.Combine(a.Workspace, n))));
            await Adapter.RunAsync("gateway", "restart", "--json");
            var status = OpenClawAdapter.ParseOutput(await Adapter.RunAsync("gateway", "status", "--json"));
            if (!OpenClawAdapter.GatewayRunning(status))
                throw new ManagerException("Gateway 未确认运行，已保存的配置保持待重新加载状态。");
            if (beforeConfig != Files.Hash(Adapter.ConfigPath)) throw new ManagerException("重启期间配置改变，无法确认应用状态。");
            foreach (var agent in registry.Agents)
            {
                // Templates are read after the complete restart and compared with the pre-restart snapshot.
                if (hashes[agent.AgentId].Any(p => Files.Hash(Path.Combine(agent.Workspace, p.Key)) != p.Value))
                    throw new ManagerException("重启期间文档改变，无法确认应用状态。");
                // The pre-restart snapshot becomes the applied hashes, since the check above
                // proved it equals the files now.
                agent.AppliedHashes = hashes[agent.AgentId];
                agent.ApplyStatus = "Gateway 已重新加载；已有会话需另行确认";
            }
            SaveRegistry(registry);
        });
    }

    public void Dispose()
    {
        // Releasing the semaphore taken in InitializeAsync lets another panel open the same
        // config.
        if (instanceLock is not null) { instanceLock.Release(); instanceLock.Dispose(); instanceLock = null; }
        queue.Dispose();
    }
}
