/*
 * Drives an OpenClaw command-line tool through an ICommandRunner, pulls JSON out of its output,
 * and reads and edits the configuration file the tool reports. ConfigPath and StateDir stay empty
 * until LoadConfigurationAsync or DetectAsync sets them, and the config readers need that first.
 * DetectAsync runs its probes at most two at a time and caches the result of the capability check
 * in dataDir. Static helpers walk agents, bindings and rscomchat accounts to decide whether an
 * account may be changed or removed, and build patches that WithPreparedPatchAsync stages,
 * dry-runs and then hands to the caller to commit.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
namespace DrabeNor.Core;
public sealed class OpenClawAdapter
{
    /// <summary>
    /// When nodeExecutable is null, DetectAsync looks Node.js up with CommandRunner.Find("node").
    /// </summary>
    private ICommandRunner runner; private string executable;private string dataDir;private string? nodeExecutable;
    /// <summary>
    /// ConfigPath starts as "" so that ReadConfig rejects any use before detection has set a path.
    /// </summary>
    public OpenClawAdapter(ICommandRunner runner,string executable,string dataDir,string? nodeExecutable=null){this.runner=runner;this.executable=executable;this.dataDir=dataDir;this.nodeExecutable=nodeExecutable;ConfigPath="";StateDir="";}
    public string ConfigPath { get; private set; }
    public string StateDir { get; private set; }
    /// <summary>
    /// Passes the default token, so commands started here cannot be cancelled.
    /// </summary>
    public async Task<string> RunAsync(params string[] args) => await runner.RunAsync(executable,args,default);
    /// <summary>
    /// Checks the token before the runner is called, so a cancelled caller starts no new process.
    /// </summary>
    private async Task<string> RunAsync(CancellationToken cancellationToken,params string[] args)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return await runner.RunAsync(executable,args,cancellationToken);
    }

    /// <summary>
    /// Scans for the first '[' or '{' from which the rest of the text parses, which skips leading
    /// log lines; for example "warn: x\n{"a":1}" yields the object. Each candidate is parsed
    /// through to the end of the string, so the JSON has to be the last thing in the output.
    /// </summary>
    public static JsonNode ParseOutput(string output){
        var text=output.Trim();
        for(var i=0;i<text.Length;i++)
        {
            if(text[i]!='[' && text[i]!='{') continue;
            try{return JsonNode.Parse(text[i..])??throw new ManagerException("命令返回空 JSON。");}catch(JsonException){continue;}
        }
        throw new ManagerException("OpenClaw 没有返回可识别的 JSON。");}

    /// <summary>
    /// Uses the last non-blank line of the command output as the path, so log lines printed before
    /// it are ignored. StateDir comes from OPENCLAW_STATE_DIR, or ~/.openclaw when that variable is
    /// unset.
    /// </summary>
    private void SetConfigurationPath(string output)
    {
        var raw=output.Trim().Split('\n',StringSplitOptions.None).Last(s=>s.Trim().Length>0).Trim();
        ConfigPath=Files.Expand(raw);
        StateDir=Files.Expand(Environment.GetEnvironmentVariable("OPENCLAW_STATE_DIR")??"~/.openclaw");
        Files.NoLinks(ConfigPath);
    }
    /// <summary>
    /// Runs ReadConfig on the thread pool only to prove that the file parses. The returned object
    /// is discarded.
    /// </summary>
    public async Task LoadConfigurationAsync(CancellationToken cancellationToken=default)
    {
        SetConfigurationPath(await RunAsync(cancellationToken,"config","file"));
        await Task.Run(ReadConfig,cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
    }
    /// <summary>
    /// The linked source lets any failing probe cancel its siblings, while the caller's own token
    /// still tells caller cancellation apart from this internal cancellation.
    /// </summary>
    public async Task<EnvironmentInfo> DetectAsync(CancellationToken cancellationToken=default,IProgress<string>? progress=null,bool configurationLoaded=false){
        using var detection=CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Caps the number of CLI commands running at once at two.
        var slots=new SemaphoreSlim(2,2);
        try
        {
        var active=new List<string>();
        var token=detection.Token;
        var nodePath=nodeExecutable??CommandRunner.Find("node");
        // Holds a slot for the whole command and keeps the label in the active list for progress
        // text. Any failure cancels every other probe before it is rethrown. The finally block
        // reports the remaining labels only when some are still running.
        async Task<string> Run(string label,Func<Task<string>> command)
        {
            await slots.WaitAsync(token);
            try
            {
                lock(active){active.Add(label);progress?.Report("正在检测环境与配置："+string.Join("、",active));}
                return await command();
            }catch{detection.Cancel();throw;}
            finally
            {
                lock(active){active.Remove(label);if(active.Count>0)progress?.Report("正在检测环境与配置："+string.Join("、",active));}
                slots.Release();
            }
        }
        // Reuses the path found earlier only when the caller says the configuration is loaded and
        // a path is actually set.
        var configTask=Run("配置位置",()=>configurationLoaded && ConfigPath.Length>0 ? Task.FromResult(ConfigPath) : RunAsync(token,"config","file"));
        var versionTask=Run("OpenClaw 版本",()=>RunAsync(token,"--version"));
        // A missing Node.js becomes placeholder text that SupportedNode later rejects.
        var nodeTask=Run("Node.js 版本",()=>nodePath is null ? Task.FromResult("未检测到") : runner.RunAsync(nodePath,["--version"],token));
        async Task<string> Plugin()=>await Run("插件运行时",async()=>
        {
            var plugin=ParseOutput(await RunAsync(token,"plugins","inspect","rscomchat","--runtime","--json"));
            // Prefers a top-level status, then runtime.status, and falls back to a neutral label.
            var status=plugin["status"]?.ToString()??plugin["runtime"]?["status"]?.ToString()??"已检测";
            // Throwing here goes through Run, which cancels every other probe and fails detection.
            if(plugin["error"] is not null || plugin["enabled"]?.ToString()=="false" || status is "error" or "disabled" or "not-found") throw new ManagerException("rscomchat 插件不可用，请先使用插件安装器修复。");
            return status;
        });
        // A ManagerException, for example output with no JSON, becomes an "unknown" label, so a
        // stopped gateway does not fail detection.
        async Task<string> Gateway()=>await Run("Gateway 状态",async()=>{
            try{var gateway=ParseOutput(await RunAsync(token,"gateway","status","--json"));
            return GatewayRunning(gateway)?"运行中":"未运行";}
            catch(ManagerException){return "未运行或无法确认";}});
        var pluginTask=Plugin();
        var gatewayTask=Gateway();
        // Not wrapped in Run, so waiting for the version holds no slot. Only the three help
        // commands below use slots.
        async Task<bool> Capabilities(){
            var version=await versionTask;
            var cacheKey=CapabilityKey(version.Trim());
            var cachePath=Path.Combine(dataDir,"cli-capabilities.json");
            // A valid cache entry skips all three help commands.
            if(cacheKey is not null && ReadCapabilityCache(cachePath,cacheKey))
            {
                progress?.Report("正在检测环境与配置：命令能力已从缓存读取，等待实时检查完成");
                return true;
            }
            var add=Run("添加命令能力",()=>RunAsync(token,"agents","add","--help"));
            var config=Run("配置命令能力",()=>RunAsync(token,"config","patch","--help"));
            var identity=Run("身份命令能力",()=>RunAsync(token,"agents","set-identity","--help"));
            await Task.WhenAll(add,config,identity);
            // Passes only if all five flags appear in the help text, matched as ordinal
            // substrings.
            var supported=(await add).Contains("--non-interactive",StringComparison.Ordinal) &&
                   (await add).Contains("--bind",StringComparison.Ordinal) &&
                   (await config).Contains("--dry-run",StringComparison.Ordinal) &&
                   (await config).Contains("--file",StringComparison.Ordinal) &&
                   (await identity).Contains("--agent",StringComparison.Ordinal);
            token.ThrowIfCancellationRequested();
            // Only a supported result with a usable key is cached, for seven days. Write errors
            // are swallowed, so the cache is best-effort.
            if(supported&&cacheKey is not null) await Task.Run(()=>{try{Files.NoLinks(cachePath);Files.AtomicWrite(cachePath,Json.Serialize(new CapabilityCache(1,cacheKey,DateTimeOffset.UtcNow.AddDays(7))));}catch(Exception e) when(e is IOException or UnauthorizedAccessException or ManagerException){}},token);
            return supported;
        }
        var capabilitiesTask=Capabilities();
        try{await Task.WhenAll(configTask,versionTask,nodeTask,pluginTask,gatewayTask,capabilitiesTask);}
        catch
        {
            // Caller cancellation wins over any probe error.
            cancellationToken.ThrowIfCancellationRequested();
            // Picks the first non-cancellation error, in the listed task order. That error is the
            // root cause, because the other probes fail with cancellation once Run cancels them.
            // It is rethrown with its original stack trace.
            var failure=new Task[]{configTask,versionTask,nodeTask,pluginTask,gatewayTask,capabilitiesTask}.SelectMany(t=>t.Exception?.InnerExceptions??Enumerable.Empty<Exception>()).FirstOrDefault(e=>e is not OperationCanceledException);
            if(failure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
            throw;
        }
        // Sets the path only after every probe succeeded, so a failed detection leaves the earlier
        // values in place.
        SetConfigurationPath(await configTask);
        var version=(await versionTask).Trim();
        var node=(await nodeTask).Trim();
        // Compatibility needs Node.js to be found, its version to pass SupportedNode, and the CLI
        // flags to be present.
        var compatible=nodePath is not null && SupportedNode(node) && await capabilitiesTask;
        cancellationToken.ThrowIfCancellationRequested();
        // Called for its parse check; a config that does not parse fails detection.
        ReadConfig();
        return new(ConfigPath,StateDir,node,version,await pluginTask,await gatewayTask,compatible,compatible?"环境能力检查通过":"CLI 缺少所需能力，当前仅可查看。请升级 OpenClaw 或安装 Node.js。");
        }
        finally{slots.Dispose();}
    }
    private sealed record CapabilityCache(int Schema,string Key,DateTimeOffset ExpiresAt);
    /// <summary>
    /// Builds a fingerprint from the version plus the full path, size and write time of the
    /// executable. For a .cmd shim it also adds the resolved npm entry and
    /// node_modules/openclaw/package.json next to the shim. Any missing file returns null, which
    /// turns caching off. Paths are compared without case, so an entry equal to the executable is
    /// counted once. The lazy Select runs inside string.Join, within the try.
    /// </summary>
    private string? CapabilityKey(string version)
    {
        try
        {
            var entry=executable.EndsWith(".cmd",StringComparison.OrdinalIgnoreCase)?CommandRunner.ResolveNpmEntry(executable):executable;
            var paths=new List<string?>{executable,entry};
            if(executable.EndsWith(".cmd",StringComparison.OrdinalIgnoreCase))paths.Add(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(executable))!,"node_modules","openclaw","package.json"));
            var parts=paths.Distinct(StringComparer.OrdinalIgnoreCase).Select(path=>{var file=new FileInfo(path!);if(!file.Exists)throw new IOException();return $"{file.FullName.ToLowerInvariant()}|{file.Length}|{file.LastWriteTimeUtc.Ticks}";});
            return Files.HashText("capabilities-v1|"+version+"|"+string.Join("|",parts));
        }catch(Exception e) when(e is IOException or UnauthorizedAccessException or ManagerException or ArgumentException){return null;}
    }
    /// <summary>
    /// Accepts only schema 1, a matching key, and an expiry still in the future but no more than
    /// seven days ahead. Any read or parse failure means a miss.
    /// </summary>
    private static bool ReadCapabilityCache(string path,string key)
    {
        try{Files.NoLinks(path);var cache=Json.Read<CapabilityCache>(Files.Read(path));return cache.Schema==1 && cache.Key==key && cache.ExpiresAt>DateTimeOffset.UtcNow && cache.ExpiresAt<=DateTimeOffset.UtcNow.AddDays(7);}
        catch(Exception e) when(e is IOException or UnauthorizedAccessException or ManagerException or JsonException){return false;}
    }
    /// <summary>
    /// Takes the first x.y.z in the text. For example, "v22.22.3" passes and "v22.22.2" fails.
    /// Version 23 and any major below 22 always fail; 24 needs at least 24.15.0, 25 needs 25.9.0,
    /// and 26 or later always passes.
    /// </summary>
    public static bool SupportedNode(string text){
        var match=Regex.Match(text,@"(\d+)\.(\d+)\.(\d+)");
        if(!match.Success||!Version.TryParse(match.Value,out var version))return false;
        return version.Major>= 26 || (version.Major==25&&version>= new Version(25,9,0)) || (version.Major==24&&version>=new Version(24,15,0)) || (version.Major==22&&version>=new Version(22,22,3));
    }
    /// <summary>
    /// Any one of the three indicators is enough to count the gateway as running.
    /// </summary>
    public static bool GatewayRunning(JsonNode node)=> node["rpc"]?["ok"]?.ToString()=="true" || node["runtime"]?["status"]?.ToString()=="running" || node["service"]?["runtime"]?["status"]?.ToString()=="running";
    public JsonObject ReadConfig()
    {
        // Guards against use before detection has set a path.
        if(ConfigPath.Length==0)throw new ManagerException("请先检测 OpenClaw 环境。");
        try{return Json.Object(Files.Read(ConfigPath));}
        catch(JsonException)
        {throw new ManagerException("配置包含不支持的 JSON5 语法。请先使用 OpenClaw 将配置规范化为 JSON；面板不会覆盖无法解析的配置。");}
    }
    /// <summary>
    /// Hashes the file before and after reading. A mismatch means the file changed during the read.
    /// The earlier hash is returned with the object.
    /// </summary>
    public (JsonObject Root,string Hash) ReadSnapshot()
    {
        var before=Files.Hash(ConfigPath);
        var root=ReadConfig();
        if(Files.Hash(ConfigPath)!=before) throw new ManagerException("配置在读取期间被修改，请重新读取。");
        return (root,before);
    }
    /// <summary>
    /// Returns a new empty object when no accounts exist; changes to it do not reach root.
    /// </summary>
    public static JsonObject Accounts(JsonObject root)=>root["channels"]?["rscomchat"]?["accounts"] as JsonObject??new JsonObject();
    /// <summary>
    /// IsAccountWide means the match used only channel and accountId, or came from the string form.
    /// IsChannelFallback is such a binding whose key is "*".
    /// </summary>
    private sealed record AccountBinding(string AgentId,string Key,bool IsAccountWide)
        {public bool IsChannelFallback=>Key=="*"&&IsAccountWide;}
    public static List<(string AgentId,JsonObject Agent)> Agents(JsonObject root){
        var agents=root["agents"];
        // The two layouts together are refused because it cannot be told which one is
        // authoritative.
        if(agents?["entries"] is JsonObject && agents["list"] is JsonArray) throw new ManagerException("配置同时出现 entries 和 list，无法确认智能体布局。");
        if(agents?["entries"] is JsonObject entries)return entries.Select(p=>(p.Key,p.Value as JsonObject??throw new ManagerException("智能体配置格式错误。"))).ToList();
        // Skips items that are not objects; an entry with no id gets "".
        if(agents?["list"] is JsonArray list)return list.OfType<JsonObject>().Select(a=>(a["id"]?.ToString()??"",a)).ToList();
        return [];}
    /// <summary>
    /// Only rscomchat matches count. A missing accountId gives the key "", which later counts as a
    /// default binding.
    /// </summary>
    private static AccountBinding? ReadAccountBinding(string agentId,JsonNode? match)
        => match?["channel"]?.ToString()=="rscomchat" ? new(agentId,match["accountId"]?.ToString()??"",match.AsObject().All(p=>p.Key is "channel" or "accountId")) : null;
    /// <summary>
    /// Yields top-level bindings first, then each agent's own list, and may yield duplicates. The
    /// string form "rscomchat:sales" becomes key "sales" (value[10..] strips the ten-character
    /// prefix) and is account-wide. Object items use their match, or the object itself if there is
    /// none.
    /// </summary>
    private static IEnumerable<AccountBinding> AccountBindings(JsonObject root)
    {
        if(root["bindings"] is JsonArray bindings)foreach(var item in bindings.OfType<JsonObject>())
        {var binding=ReadAccountBinding(item["agentId"]?.ToString()??"",item["match"]);if(binding is not null)yield return binding;}
        foreach(var (id,agent) in Agents(root))
        {
            if(agent["bindings"] is JsonArray agentBindings)foreach(var item in agentBindings)
            {
                if(item is JsonValue v && v.TryGetValue<string>(out var value) && value.StartsWith("rscomchat:",StringComparison.Ordinal))yield return new(id,value[10..],true);
                else if(item is JsonObject obj)
                {var binding=ReadAccountBinding(id,obj["match"]??obj);if(binding is not null)yield return binding;}
            }
        }
    }
    public static List<(string AgentId,string AccountKey)> Bindings(JsonObject root)
        =>AccountBindings(root).Select(binding=>(binding.AgentId,binding.Key)).Distinct().ToList();
    /// <summary>
    /// Requires exactly one agent with this id, a real key that is not "", "*" or "default", an
    /// existing account object, and exactly one distinct binding for the agent, pointing at this
    /// key.
    /// </summary>
    public static (JsonObject Agent,JsonObject Credential) Locate(JsonObject root,string id,string key,bool exclusive=true)
    {
        var agents=Agents(root).Where(a=>a.AgentId==id).ToList();var bindings=Bindings(root);
        if(agents.Count!=1||key is ""or "*" or "default" ||root["channels"]?["rscomchat"]?["accounts"] is not JsonObject allAccounts||allAccounts[key] is not JsonObject account||bindings.Count(b=>b.AgentId==id)!=1||!bindings.Contains((id,key))) throw new ManagerException("智能体、binding 与账户关系不唯一，禁止修改。");
        if(exclusive)
        {
            var accountBindings=AccountBindings(root).ToArray();
            var ownsWholeAccount=accountBindings.Any(b=>b.AgentId==id && b.Key==key && b.IsAccountWide);
            // Rejects another agent on the same key, any empty-key binding, and any "*" binding
            // unless this agent owns the whole account and that "*" binding is a plain channel
            // fallback. For example, a→"k" account-wide with c→"*" is allowed, but if a's match
            // had extra fields, every "*" binding blocks.
            if(accountBindings.Any(b=>b.Key==key && b.AgentId!=id
                ||(b.Key==""||(b.Key=="*" && (!ownsWholeAccount || !b.IsChannelFallback))))) throw new ManagerException("存在共享、默认或带匹配条件的通配 binding，禁止修改账户。");
        }
        return (agents[0].Agent,account);
    }
    public static void EnsureAccountCanBeRemoved(JsonObject current,JsonObject validatedBeforeDelete,string key)
    {
        // Only agents that already had channel fallbacks in the validated snapshot may keep them.
        var approvedFallbacks=AccountBindings(validatedBeforeDelete).Where(b=>b.IsChannelFallback).Select(b=>b.AgentId).ToHashSet(StringComparer.Ordinal);
        // After deletion, nothing may still point at the key or use an empty key, and no new or
        // non-fallback "*" binding may appear.
        if(AccountBindings(current).Any(b=>b.Key==key || b.Key=="" || (b.Key=="*" && (!b.IsChannelFallback||!approvedFallbacks.Contains(b.AgentId))))) throw new ManagerException("账户仍被绑定使用，停止清理。");
    }
    /// <summary>
    /// Enables rscomchat and sets one account under key with fixed connection settings. The token
    /// is stored in the password field.
    /// </summary>
    public static JsonObject AccountPatch(string key,AgentIdentity identity,string token,string server)=>new()
        {["channels"]=new JsonObject{["rscomchat"]=new JsonObject{["enabled"]=true,["accounts"]=new JsonObject{[key]=new JsonObject
        {["dmPolicy"]="open",["tenantGuid"]=identity.TenantGuid,["username"]=identity.Username,["password"]=token,["server"]=server,["port"]=5222,
        ["tlsMode"]="starttls",["allowSelfSignedTls"]=false,["omemoEnabled"]=false,["blockStreaming"]=false,["allowFrom"]=new JsonArray("*")}}}}};
    /// <summary>
    /// Works on a clone, so root is untouched. Single throws unless the id appears exactly once.
    /// </summary>
    public static void AddIdentityPatch(JsonObject patch,JsonObject root,string id,AgentIdentity identity)
    {
        var agent=(JsonObject)Agents(root).Single(a=>a.AgentId==id).Agent.DeepClone();
        agent["name"]=identity.Name;
        if(agent["identity"] is not JsonObject) agent["identity"]=new JsonObject();
        agent["identity"]!["name"]=identity.Username;
        // In the entries layout the patch holds only this agent.
        if(root["agents"]?["entries"] is JsonObject)
        {patch["agents"]=new JsonObject{["entries"]=new JsonObject{[id]=agent}};return;}
        // In the list layout the whole list is copied with this agent replaced at its index, so
        // the patch carries the complete array.
        var list=(JsonArray)root["agents"]!["list"]!.DeepClone();
        var index=list.Select((a,i)=>(a,i)).Single(p=>p.a?["id"]?.ToString()==id).i;
        list[index]=agent;patch["agents"]=new JsonObject{["list"]=list};
    }
    /// <summary>
    /// With dryRun set, only the dry-run check runs.
    /// </summary>
    public Task PatchAsync(JsonObject patch,bool dryRun=false)
        =>WithPreparedPatchAsync(patch,async commit=>{if(!dryRun)await commit();});
    /// <summary>
    /// The patch goes to a uniquely named file in a private staging folder and is always dry-run
    /// first; a failure there throws before apply is called. The commit callback must run before
    /// apply's task finishes, because the finally block deletes the file.
    /// </summary>
    public async Task WithPreparedPatchAsync(JsonObject patch,Func<Func<Task>,Task> apply)
    {
        var directory=Path.Combine(dataDir,"staging"); Files.PrivateDirectory(directory);
        var path=Path.Combine(directory,Guid.NewGuid().ToString("N")+".json");
        try{Files.AtomicWrite(path,patch.ToJsonString(Json.Options)); await RunAsync("config","patch","--file",path,"--dry-run","--json"); await apply(()=>RunAsync("config","patch","--file",path)); }
        finally{if(File.Exists(path))File.Delete(path);}
    }
    public async Task ValidateAsync()
    {
        // Fails only on an explicit false in valid or ok.
        var validation=ParseOutput(await RunAsync("config","validate","--json"));
        if(validation["valid"]?.ToString()=="false" || validation["ok"]?.ToString()=="false")throw new ManagerException("OpenClaw 配置校验失败。");
        var plugin=ParseOutput(await RunAsync("plugins","inspect","rscomchat","--runtime","--json"));
        var status=plugin["status"]?.ToString();
        if(plugin["error"] is not null || status is "error" or "disabled") throw new ManagerException("插件运行时校验失败。");
        // Only checks that the agent and binding list comes back as JSON.
        ParseOutput(await RunAsync("agents","list","--bindings","--json"));
    }
}
