/*
 * Drives the agent document job end to end on a freshly started Installation: each test loads
 * drafts for one managed agent, edits them, and saves through AgentService.SaveDocumentsAsync.
 * InitializeAsync starts the installation and adds the agent by token, so every test begins with a
 * managed agent whose workspace documents came from the templates. The tests cover comparison with
 * the template, block merge, revert and adopting the template, and three refusals: a file changed
 * on disk after loading, identity data that changed on the identity server, and a document that
 * loaded as unreadable.
 */
using DrabeNor.Core;

namespace DrabeNor.Core.Tests;

/// <summary>
/// The detail page's document job through Core, on an agent added through the stand-ins.
/// </summary>
public class DocumentJobTests : IAsyncLifetime
{
    private Installation installation = null!;
    /// <summary>
    /// Derived from the identity by InternalId.Create once the agent is added; the workspace path
    /// and the GetManaged lookups in the tests rely on it.
    /// </summary>
    private string id = "";

    public async Task InitializeAsync()
    {
        installation = new Installation();
        await installation.StartAsync();
        await installation.Service.AddAsync("token-alice", Installation.Alice);
        id = InternalId.Create(Installation.Alice);
    }

    public Task DisposeAsync() { installation.Dispose(); return Task.CompletedTask; }

    /// <summary>
    /// Each call reads fresh drafts, in the order AGENTS.md, IDENTITY.md, USER.md as the first test
    /// asserts, so indexes 0, 1 and 2 elsewhere mean those files.
    /// </summary>
    private List<DocumentDraft> Load() => installation.Service.Templates.Load(installation.Service.GetManaged(id));

    [Fact]
    public async Task CompareMergeFullTemplateRevertAndSave()
    {
        var user = Path.Combine(installation.StateDir, "workspace-mirabex-" + id, "USER.md");
        // USER.md is rewritten with CRLF endings, one line differing from the template and a local
        // paragraph, so the draft reports CRLF as its newline and the first diff block has that
        // single line on its local side.
        File.WriteAllText(user, "# 主人\r\n\r\n- 姓名：旧名字\r\n\r\n我的补充\r\n");
        // Appending to IDENTITY.md makes it differ from its template while AGENTS.md still
        // matches.
        File.AppendAllText(Path.Combine(Path.GetDirectoryName(user)!, "IDENTITY.md"), "本地行\n");
        var drafts = Load();
        Assert.Equal(["AGENTS.md", "IDENTITY.md", "USER.md"], drafts.Select(d => d.Name));
        Assert.Equal(["与模板一致", "与模板不同", "与模板不同"], drafts.Select(d => d.Status));
        var draft = drafts[2];
        Assert.Equal("\r\n", draft.Newline);
        var blocks = DocumentDiff.Calculate(draft.Draft, draft.Template);
        Assert.Equal(["- 姓名：旧名字"], blocks[0].Local);
        // Merge replaces only the first block with the template lines joined by the draft's CRLF;
        // the local paragraph after it survives, as the expected text shows.
        draft.Draft = DocumentDiff.Merge(draft.Draft, blocks[0], draft.Newline);
        Assert.Equal("# 主人\r\n\r\n- 姓名：王五\r\n- 账号：wangwu\r\n- 部门：（ID：）\r\n- 职位：\r\n\r\n我的补充\r\n", draft.Draft);
        Assert.True(draft.Dirty);
        // A reverted draft is clean and not written; IDENTITY.md goes back to its full template.
        drafts[0].Draft = "本地改写";
        drafts[0].Revert();
        drafts[1].AdoptTemplate();
        Assert.Equal([false, true], drafts.Take(2).Select(d => d.Dirty));
        // The write time of AGENTS.md is taken before saving, so the test can show that a clean
        // draft is skipped instead of rewritten.
        var agents = File.GetLastWriteTimeUtc(drafts[0].Path);
        await installation.Service.SaveDocumentsAsync(id, drafts);
        Assert.Equal(agents, File.GetLastWriteTimeUtc(drafts[0].Path));
        Assert.Equal(draft.Draft, File.ReadAllText(user));
        // Saving updates the draft in place: its saved text, its original hash and its dirty flag,
        // and the managed record stores the same hash under the file name.
        Assert.Equal((draft.Draft, Files.Hash(user), false), (draft.Saved, draft.OriginalHash, draft.Dirty));
        Assert.Equal(Files.Hash(user), installation.Service.GetManaged(id).SavedHashes["USER.md"]);
        // The same drafts, not reloaded, read what a fresh load reads.
        Assert.Equal(["与模板一致", "与模板一致", "与模板不同"], drafts.Select(d => d.Status));
        Assert.Equal(drafts.Select(d => d.Status), Load().Select(d => d.Status));
    }

    [Fact]
    public async Task DocumentChangedOnDiskAfterLoadingIsRefused()
    {
        var drafts = Load();
        // The draft is edited and then the file is appended to on disk, so the file no longer
        // matches what was loaded; the save must throw and the snapshot shows no file in the state
        // folder changed.
        drafts[0].Draft += "草稿\n";
        File.AppendAllText(drafts[0].Path, "外部修改\n");
        var before = installation.Snapshot();
        var error = await Assert.ThrowsAsync<ManagerException>(() => installation.Service.SaveDocumentsAsync(id, drafts));
        Assert.Contains("已被外部修改", error.Message);
        Assert.Equal(before, installation.Snapshot());
    }

    [Fact]
    public async Task ChangedIdentityIsRefusedUntilRefreshed()
    {
        // Changing the position in the identity table after the agent was added makes saving
        // refuse until SynchronizeAsync refreshes the agent; the drafts are then loaded again
        // before the next save.
        installation.SetIdentities(("token-alice", Installation.Alice with { Position = "主管" }));
        var drafts = Load();
        drafts[1].Draft += "补充\n";
        var error = await Assert.ThrowsAsync<ManagerException>(() => installation.Service.SaveDocumentsAsync(id, drafts));
        Assert.StartsWith("接口资料已变化", error.Message);
        await installation.Service.SynchronizeAsync(id);
        drafts = Load();
        drafts[1].Draft += "补充\n";
        await installation.Service.SaveDocumentsAsync(id, drafts);
        Assert.EndsWith("补充\n", File.ReadAllText(drafts[1].Path));
    }

    [Fact]
    public async Task DraftThatCouldNotBeReadIsRefused()
    {
        var identity = Load()[1].Path;
        // IDENTITY.md is replaced by a symbolic link to the moved file, which makes Load report it
        // as unreadable; editing that draft still ends in a refusal on save.
        File.Move(identity, identity + ".real");
        File.CreateSymbolicLink(identity, identity + ".real");
        var drafts = Load();
        Assert.Equal("无法读取", drafts[1].Status);
        drafts[1].Draft = "覆盖";
        var error = await Assert.ThrowsAsync<ManagerException>(() => installation.Service.SaveDocumentsAsync(id, drafts));
        Assert.Equal("文档不可写。", error.Message);
    }
}
