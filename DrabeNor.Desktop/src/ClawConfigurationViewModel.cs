/*
 * Reads OpenClaw settings through an AgentService on a pool thread, wraps each one in a display
 * row, and writes recommended values for one setting or for all of them. The owner supplies the
 * service, the read and write permission checks, and a wrapper that runs write work. Each apply
 * sends the hash of the snapshot that enabled it, then reads the file again, so the rows show what
 * was actually saved. A failed write also reads again before it rethrows to the wrapper. Busy
 * flags gate the commands, and disposal turns later callbacks into no-ops.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Input;
using DrabeNor.Core;

namespace DrabeNor.Desktop;

/// <summary>
/// Loaded marks a row that came from a real read. Unloaded rows show placeholder text instead of
/// the setting's values and never count as matching or invalid.
/// </summary>
public sealed record ClawConfigurationRow(ClawSetting Value, bool Loaded)
{
    public string Current => Loaded ? Value.CurrentValue : "尚未读取";
    public string CurrentSummary => Compact(Current);
    /// <summary>
    /// The two reset-override settings get a fixed summary instead of their JSON. If the loaded
    /// value reports no overrides, nothing needs changing; otherwise the recommendation reads as
    /// every entry set to mode none.
    /// </summary>
    public string RecommendedSummary => Value.Id is ClawSettingId.TypeResets or ClawSettingId.ChannelResets
        ? (Loaded && Value.CurrentValue.Contains("没有覆盖项", StringComparison.Ordinal)
            ? "无覆盖项，无需修改"
            : "已有各项 mode = none")
        : Compact(Value.RecommendedValue);
    public string StateDetail => Invalid ? Value.Error : State;
    public string State => Loaded ? Value.State : "等待读取";
    public bool Matches => Loaded && Value.IsRecommended;
    public bool Invalid => Loaded && Value.Error.Length > 0;
    /// <summary>
    /// Unset and empty-object markers collapse to short labels, objects become key: value pairs,
    /// and arrays become a comma list. Text that fails to parse is shown unchanged. For example,
    /// {"a":1,"b":null} becomes a: 1；b: 未设置.
    /// </summary>
    private static string Compact(string text)
    {
        if (text.StartsWith("未设置", StringComparison.Ordinal))
            return text.Contains("没有覆盖项", StringComparison.Ordinal)
                ? "未设置（无覆盖项）"
                : "未设置";
        if (text.StartsWith("{}（", StringComparison.Ordinal)) return "无覆盖项";
        try
        {
            var node = JsonNode.Parse(text);
            return node switch
            {
                JsonObject value => string.Join("；", value.Select(v => $"{v.Key}: {v.Value?.ToString() ?? "未设置"}")),
                JsonArray value => value.Count == 0 ? "[]（空列表）" : string.Join(", ", value.Select(v => v?.ToString())),
                JsonValue value => value.ToString(),
                _ => text,
            };
        }
        catch (JsonException) { return text; }
    }
}

public sealed class ClawConfigurationViewModel : Bindable, IDisposable
{
    private readonly Func<AgentService?> getService;
    private readonly Func<bool> canWrite, canRead;
    private readonly Func<Func<Task>, Task> execute;
    private ClawConfigurationSnapshot? snapshot;
    /// <summary>
    /// Placeholder rows come from evaluating the policy against empty input, so the list shows
    /// entries before the first read.
    /// </summary>
    private IReadOnlyList<ClawConfigurationRow> items = ClawConfigurationPolicy.Read([], "").Items.Select(i => new ClawConfigurationRow(i, false)).ToArray();
    /// <summary>
    /// pendingReload records that a write changed the file since the last Gateway reload.
    /// </summary>
    private bool isReading, isWriting, disposed, pendingReload;
    private string feedback = "读取当前 OpenClaw 配置后，可逐项应用或一键应用全部推荐值。";
    /// <summary>
    /// Cancelled on disposal, which stops a queued background read from starting.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();

    public ClawConfigurationViewModel(Func<AgentService?> getService, Func<bool> canWrite, Func<bool> canRead, Func<Func<Task>, Task> execute)
    {
        this.getService = getService; this.canWrite = canWrite; this.canRead = canRead; this.execute = execute;
        RefreshCommand = new RelayCommand(async _ => await RefreshAsync(), () => !disposed && !IsReading && !isWriting && canRead());
        ApplyCommand = new RelayCommand(async p => { if (p is ClawConfigurationRow row) await ApplyAsync(row); }, null, p => Ready && p is ClawConfigurationRow row && items.Contains(row) && row.Value.CanApply);
        // Apply-all also needs every snapshot item to be free of errors and at least one item to
        // be applicable.
        ApplyAllCommand = new RelayCommand(async _ => await ApplyAsync(null), () => Ready && snapshot!.Items.All(i => i.Error.Length == 0) && snapshot.Items.Any(i => i.CanApply));
    }
    public IReadOnlyList<ClawConfigurationRow> Items => items;
    public bool IsReading { get => isReading; private set { Set(ref isReading, value); NotifyAvailability(); } }
    /// <summary>
    /// A non-null snapshot means the last read succeeded.
    /// </summary>
    private bool Ready => !disposed && snapshot is not null && !IsReading && !isWriting && canWrite();
    public string Availability => isWriting ? "正在保存并校验，请等待操作完成" : IsReading ? "正在读取当前配置" : !Ready ? "当前仅供查看；环境检查通过后可应用" : "可应用推荐配置";
    public string ConfigPath => getService()?.Adapter.ConfigPath ?? "等待定位 OpenClaw 配置文件";
    public string Feedback { get => feedback; private set => Set(ref feedback, value); }
    public ICommand RefreshCommand { get; }
    public ICommand ApplyCommand { get; }
    public ICommand ApplyAllCommand { get; }
    /// <summary>
    /// InvalidateRequerySuggested makes WPF run every command's CanExecute again after the busy
    /// state changes.
    /// </summary>
    public void NotifyAvailability()
    {
        if (disposed) return;
        Changed(nameof(Availability));
        Changed(nameof(ConfigPath));
        CommandManager.InvalidateRequerySuggested();
    }

    public async Task RefreshAsync()
    {
        // A refresh requested during a read is ignored, not queued.
        if (disposed || IsReading) return;
        var service = getService();
        if (service is null)
        {
            Feedback = "尚未读取到 OpenClaw 配置，请等待启动检查或在智能体管理中刷新。";
            return;
        }
        IsReading = true;
        Feedback = "正在读取本机 OpenClaw 配置…";
        try
        {
            var current = await Task.Run(service.ReadClawConfiguration, lifetime.Token);
            // Disposal during the read discards the result.
            if (disposed) return;
            snapshot = current;
            items = current.Items.Select(i => new ClawConfigurationRow(i, true)).ToArray();
            Changed(nameof(Items));
            Changed(nameof(ConfigPath));
            Feedback = current.Items.Any(i => i.Error.Length > 0)
                ? "部分配置格式异常，可查看各项说明；一键应用已暂停，其他有效项仍可单独应用。"
                : $"已读取当前配置，{current.Items.Count(i => i.IsRecommended)} / {current.Items.Count} 项符合推荐。";
        }
        catch (OperationCanceledException) when (disposed) { }
        catch (Exception error)
        {
            // Clearing the snapshot disables applying. Rows revert to unloaded placeholders but
            // keep their settings.
            if (disposed) return;
            snapshot = null;
            items = items.Select(i => i with { Loaded = false }).ToArray();
            Changed(nameof(Items));
            Feedback = $"读取未完成：{App.SafeError(error)}";
        }
        finally { if (!disposed) IsReading = false; }
    }

    private async Task ApplyAsync(ClawConfigurationRow? row)
    {
        // Guards are checked again because the command runs asynchronously after CanExecute was
        // evaluated.
        if (!Ready || snapshot is null) return;
        if (row is not null && (!items.Contains(row) || !row.Value.CanApply)) return;
        if (row is null && snapshot.Items.Any(i => i.Error.Length > 0)) return;
        // The hash is captured before the wrapper runs, because the read-back later replaces
        // snapshot.
        var expectedHash = snapshot.ConfigHash;
        await execute(async () =>
        {
            isWriting = true; NotifyAvailability();
            try
            {
                var service = getService() ?? throw new ManagerException("尚未连接 OpenClaw。");
                // A null Id applies every recommended value.
                var changed = await service.ApplyClawConfigurationAsync(expectedHash, row?.Value.Id);
                // The |= keeps a pending reload from an earlier change when a later apply changes
                // nothing.
                pendingReload |= changed;
                // RefreshAsync checks only IsReading, not isWriting, so this read-back runs while
                // the write flag is still set.
                await RefreshAsync();
                if (!disposed) Feedback = changed ? "已保存并读回校验。可重新加载 Gateway 以应用到运行环境。" : "当前所选配置已符合推荐，无需修改。";
            }
            catch
            {
                // Reads again so the rows match the file after the failure, then rethrows for the
                // wrapper to report.
                await RefreshAsync();
                if (!disposed) Feedback = "应用未完成，已重新读取当前配置；请查看错误提示后重试。";
                throw;
            }
            finally { isWriting = false; NotifyAvailability(); }
        });
    }
    public void GatewayReloaded()
    {
        // The notice appears only once for each change that needs a reload.
        if (!pendingReload) return;
        pendingReload = false;
        Feedback = "Gateway 已重新加载，当前配置已重新读入运行环境。";
    }
    public void Dispose()
    {
        // After disposal, refreshes, notifications and feedback updates return early.
        if (disposed) return;
        disposed = true;
        lifetime.Cancel();
        lifetime.Dispose();
    }
}
