/*
 * Simulates a crash in the middle of a FileTransaction and checks what
 * AgentService.InitializeAsync does with it. CrashAsync starts an installation, records the config
 * text, then opens a transaction over the config file and runs one step that overwrites it without
 * committing. One test lets initialization roll the journal back and restore the file; the other
 * deletes the backup first and expects the transaction folder to be reported as a recovery issue,
 * with writing refused.
 */
using DrabeNor.Core;

namespace DrabeNor.Core.Tests;

/// <summary>
/// Unfinished operations left by a crash are rolled back when the service initialises.
/// </summary>
public class RecoveryTests
{
    /// <summary>
    /// The caller owns the returned installation and must dispose it; the transaction is left
    /// uncommitted, the state recovery looks for.
    /// </summary>
    private static async Task<(Installation Installation, FileTransaction Crashed, string Before)> CrashAsync()
    {
        var installation = new Installation();
        await installation.StartAsync();
        var before = File.ReadAllText(installation.ConfigPath);
        // A write that was under way when the program stopped: backed up, changed, never committed.
        var transaction = new FileTransaction(installation.Service.DataDirectory, "添加智能体", "a", [installation.ConfigPath], null);
        await transaction.StepAsync("写入账户与创建智能体", () => { File.WriteAllText(installation.ConfigPath, "{\"agents\":{\"list\":[{\"id\":\"a\"}]}}"); return Task.CompletedTask; });
        return (installation, transaction, before);
    }

    [Fact]
    public async Task InitializeRollsBackAnUnfinishedOperation()
    {
        var (installation, _, before) = await CrashAsync();
        using var _installation = installation;
        await installation.Service.InitializeAsync();
        Assert.Equal(before, File.ReadAllText(installation.ConfigPath));
        Assert.Empty(installation.Service.RecoveryIssues);
        Assert.Equal("rolledBack", Assert.Single(installation.Journals()).Status);
        Assert.True(installation.Service.CanWrite);
    }

    [Fact]
    public async Task OperationThatCannotBeRestoredBlocksWriting()
    {
        var (installation, crashed, _) = await CrashAsync();
        using var _installation = installation;
        // Removing the first file's backup leaves the journal nothing to restore the config from.
        File.Delete(Path.Combine(crashed.DirectoryPath, crashed.Journal.Files[0].Backup!));
        // Initialization is rerun with the EnvironmentInfo from the earlier start.
        await installation.Service.InitializeAsync(default, installation.Service.EnvironmentInfo);
        Assert.Contains(crashed.DirectoryPath, Assert.Single(installation.Service.RecoveryIssues));
        Assert.False(installation.Service.CanWrite);
        // With CanWrite false, even an add that would otherwise succeed throws.
        await Assert.ThrowsAsync<ManagerException>(() => installation.Service.AddAsync("token-alice", Installation.Alice));
    }
}
