/*
 * Binds the main window to the local agent list, the OpenClaw configuration page and the
 * self-update workflow. Almost every command runs through RunAsync, which sets Busy, shows any
 * failure in a dialog and blocks a second action from starting. RefreshCoreAsync loads the
 * configuration and builds or reuses an AgentService for that configuration's profile directory.
 * It then shows the rows at once and runs environment detection in the background before reloading
 * with full details. The update path goes check, then download with a time limit, then install,
 * which launches the installer and closes the window.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using DrabeNor.Core;

namespace DrabeNor.Desktop;

public sealed class MainViewModel : Bindable, IDisposable
{
    private readonly ManagerConfig config;
    private readonly string dataDirectory;
    private readonly MainWindow owner;
    private readonly OpenClawAdapter? startupAdapter;
    /// <summary>
    /// Cancelled by Dispose so that an in-flight refresh, update check or download stops; its token
    /// is linked into every download.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// A single HttpClient is shared by the updater and each IdentityClient built for a service,
    /// and is disposed with the view model.
    /// </summary>
    private readonly HttpClient http = IdentityClient.CreateHttpClient();
    private AgentService? service;
    private AgentRow? selectedAgent;
    private string status = "准备检测本机环境…";
    private string clawVersion = "待检测";
    private string pluginStatus = "待检测";
    private string gatewayStatus = "待检测";
    private string configPath = "";
    private readonly UpdateService updater;
    /// <summary>
    /// Non-null only while a download runs, which is what IsDownloading reports; cancelling it
    /// marks the cancellation as coming from the user rather than the timeout.
    /// </summary>
    private CancellationTokenSource? downloadCancellation;
    private UpdateIndex? update;
    /// <summary>
    /// Path of a downloaded installer that has passed the updater's checks; InstallCommand is
    /// enabled only while it is set.
    /// </summary>
    private string? installer;
    private string updateStatus = "点击“检查最新版本”，与当前运行的软件版本进行比较。";
    private string releaseNotes = "";
    private string downloadDescription = "";
    private double downloadPercent;
    private MainSection section = MainSection.Agents;
    private bool busy;
    /// <summary>
    /// True while the background environment check runs; it blocks modification through CanModify
    /// but lets the window close and pages switch through CanClose.
    /// </summary>
    private bool checkingEnvironment;
    private bool disposed;
    private bool isCheckingUpdate;
    private enum MainSection { Agents, Configuration, Updates }

    public MainViewModel(ManagerConfig config, string dataDirectory, MainWindow owner, OpenClawAdapter? startupAdapter = null, UpdateService? updateService = null)
    {
        this.config = config;
        this.dataDirectory = dataDirectory;
        this.owner = owner;
        this.startupAdapter = startupAdapter;
        // Keeps the count labels and the empty-list placeholder in step with every change to Rows.
        Rows.CollectionChanged += (_, _) => { Changed(nameof(Count)); Changed(nameof(ManagedCount)); Changed(nameof(EmptyVisible)); };
        // When no updater is injected, downloads go to an "updates" folder under the data
        // directory and are checked by an Authenticode verifier.
        updater = updateService ?? new UpdateService(config, http, Path.Combine(dataDirectory, "updates"), new AuthenticodeVerifier());
        // The configuration page reads the current service lazily and runs its actions through
        // RunConfigurationAsync, so they share the Busy guard and error dialog.
        ClawConfiguration = new ClawConfigurationViewModel(() => service, () => CanModify && !Busy, () => CanClose, RunConfigurationAsync);
        // Page switches use RelayCommand directly rather than Command, so they are not blocked by
        // Busy; they are blocked only when a page is open or CanClose is false.
        AgentsPageCommand = new RelayCommand(_ => SelectSection(MainSection.Agents), () => !disposed && !owner.HasPage && CanClose);
        UpdatesPageCommand = new RelayCommand(_ => SelectSection(MainSection.Updates), () => !disposed && !owner.HasPage && CanClose);
        ConfigurationPageCommand = new RelayCommand(async _ =>
        {
            SelectSection(MainSection.Configuration);
            await ClawConfiguration.RefreshAsync();
        }, () => !disposed && !owner.HasPage && CanClose);
        RefreshCommand = Command(_ => RefreshCoreAsync());
        AddCommand = Command(async _ => await owner.ShowPageAsync(new TokenPage(Service, null, owner)), () => CanModify);
        // Managed rows open the editable detail page and unmanaged rows open a read-only info
        // page; this requires environment info, not write access.
        DetailsCommand = Command(async p => { var r = Row(p); if (r.Managed) await owner.ShowPageAsync(new DetailPage(Service, r.AgentId, owner)); else await owner.ShowPageAsync(new AgentInfoPage(r)); }, () => !checkingEnvironment && service?.EnvironmentInfo is not null);
        TokenCommand = Command(async p => { var r = Row(p); if (!r.Managed) throw new ManagerException("请先纳入管理，再更新令牌。"); await owner.ShowPageAsync(new TokenPage(Service, r.AgentId, owner)); }, () => CanModify);
        AdoptCommand = Command(async p =>
        {
            var r = Row(p); if (!r.CanAdopt) throw new ManagerException("此记录不能安全纳入管理。");
            if (await owner.ConfirmAsync("纳入管理", "将在线验证现有令牌，同步身份并迁移工作区 .env。工作区 Markdown 保持原内容。") == MessageBoxResult.OK)
            { await Service.SynchronizeAsync(r.AgentId, adopt: true); await ReloadRowsAsync(); Status = "已纳入管理，待重新加载。"; }
        }, () => CanModify);
        DeleteCommand = Command(async p =>
        {
            var r = Row(p); if (!r.Managed) throw new ManagerException("仅可删除已纳入管理的智能体。");
            if (await owner.ConfirmAsync("确认本机删除范围", $"从本机删除以下智能体、binding、未共享账户及工作区。\n\n租户：{r.Tenant}\n智能体：{r.Name}\nID：{r.AgentId}\n工作区：{r.Workspace}\n\n云端智能体与后台令牌不受影响。执行前会备份工作区。") == MessageBoxResult.OK)
            { await Service.DeleteAsync(r.AgentId); await ReloadRowsAsync(); Status = "已删除本机智能体。"; }
        }, () => CanModify);
        RestartCommand = Command(async _ =>
        {
            if (await owner.ConfirmAsync("重新加载影响范围", "即将重启本机 Gateway，将影响此 Gateway 下所有智能体。已有会话是否采用新提示词需另行确认。") == MessageBoxResult.OK)
            { await Service.RestartGatewayAsync(); await ReloadRowsAsync(); ClawConfiguration.GatewayReloaded(); GatewayStatus = "运行中"; Status = "Gateway 运行状态已确认。"; }
        }, () => CanModify);
        // The log is read on a worker thread, and the page is skipped if the view model was
        // disposed while reading.
        HistoryCommand = Command(async _ => { var directory = service?.DataDirectory ?? dataDirectory; var history = await Task.Run(() => OperationLog.Read(directory)); if (!disposed) await owner.ShowPageAsync(new HistoryPage(history)); });
        CheckUpdateCommand = Command(async _ =>
        {
            // Clears results from any earlier check so that stale notes or a stale installer never
            // outlive a new check.
            UpdateStatus = "正在检查更新…"; update = null; installer = null; ReleaseNotes = ""; DownloadDescription = ""; DownloadPercent = 0;
            isCheckingUpdate = true; NotifyUpdateState();
            // If CheckAsync throws, the finally still clears the checking flag, and the exception
            // reaches RunAsync's error dialog.
            try { update = await updater.CheckAsync(lifetime.Token); }
            finally { isCheckingUpdate = false; NotifyUpdateState(); }
            ReleaseNotes = string.IsNullOrWhiteSpace(update.ReleaseNotes) ? "此版本未提供更新说明。" : update.ReleaseNotes;
            // The result is positive when the online version is newer than the running one, zero
            // when they are equal and negative when the local build is ahead; a download is
            // offered only for a positive result.
            var comparison = ProductVersion.Parse(update.Version).CompareTo(ProductVersion.Parse(App.ProductVersion));
            UpdateStatus = comparison > 0 ? $"发现新版本 {update.Version}" : comparison == 0 ? "当前管理器已是最新版本" : "当前版本高于在线版本，保持本机版本";
            Status = "版本检查完成。";
            if (comparison > 0 && await owner.ConfirmAsync("发现新版本", $"当前版本：{App.ProductVersion}\n最新版本：{update.Version}\n{PackageSizeLabel}\n\n是否下载并更新？下载完成并校验通过后，将询问是否退出管理器并安装。", MessageBoxButton.OKCancel, "下载并更新", "暂不更新") == MessageBoxResult.OK)
                await DownloadUpdateAsync();
        });
        DownloadCommand = Command(_ => DownloadUpdateAsync(), () => HasUpdate && installer is null);
        // This uses RelayCommand directly because Command would disable it while Busy, which is
        // exactly when a download runs.
        CancelDownloadCommand = new RelayCommand(_ => downloadCancellation?.Cancel(), () => Busy && downloadCancellation is not null);
        InstallCommand = Command(_ => InstallUpdateAsync(), () => installer is not null);
    }

    /// <summary>
    /// The download can be started from the check flow or from DownloadCommand; on success it goes
    /// straight to the install prompt.
    /// </summary>
    private async Task DownloadUpdateAsync()
    {
        if (!HasUpdate || update is null) throw new ManagerException("请先检查最新版本。");
        installer = null; DownloadPercent = 0; DownloadDescription = "正在连接下载服务器…";
        UpdateStatus = "正在下载更新…";
        // Any earlier source is disposed before a fresh one replaces it, so a cancelled download
        // does not leave the next one pre-cancelled.
        downloadCancellation?.Dispose();
        downloadCancellation = new CancellationTokenSource();
        NotifyUpdateState();
        // The download stops on a user cancel, on disposal or after 20 minutes, whichever comes
        // first.
        using var overall = CancellationTokenSource.CreateLinkedTokenSource(downloadCancellation.Token, lifetime.Token);
        overall.CancelAfter(TimeSpan.FromMinutes(20));
        // Progress posts back to the UI thread, and reports that arrive after the finally has
        // cleared downloadCancellation, or after disposal, are dropped.
        var progress = new Progress<DownloadProgress>(p => { if (disposed || downloadCancellation is null) return; DownloadPercent = p.Percent; DownloadDescription = p.Description; });
        try { installer = await updater.DownloadAsync(update, App.ProductVersion, progress, overall.Token); DownloadPercent = 100; DownloadDescription = "下载及校验完成。"; UpdateStatus = "更新已就绪，可以退出并安装。"; Status = UpdateStatus; }
        catch (OperationCanceledException) when (downloadCancellation.IsCancellationRequested && !disposed) { UpdateStatus = "下载已取消，可重新下载。"; DownloadDescription = UpdateStatus; Status = UpdateStatus; return; }
        catch (OperationCanceledException) when (!lifetime.IsCancellationRequested) { throw new ManagerException("下载更新超时，请重试。"); }
        finally { downloadCancellation?.Dispose(); downloadCancellation = null; NotifyUpdateState(); }
        await InstallUpdateAsync();
    }

    private async Task InstallUpdateAsync()
    {
        if (installer is null) throw new ManagerException("请先完成下载和签名校验。");
        if (await owner.ConfirmAsync("更新已就绪", "安装包已下载并通过校验。是否退出管理器并启动安装？请按安装程序的提示完成更新。", MessageBoxButton.OKCancel, "退出并安装", "稍后安装") != MessageBoxResult.OK) return;
        await updater.LaunchAsync(installer);
        // Clearing Busy first makes CanClose true before the window is asked to close.
        Busy = false;
        owner.Close();
    }

    private void NotifyUpdateState()
    {
        Changed(nameof(LatestVersionLabel));
        Changed(nameof(PackageSizeLabel));
        Changed(nameof(HasUpdate));
        Changed(nameof(HasInstaller));
        Changed(nameof(IsDownloading));
        Changed(nameof(IsCheckingUpdate));
        // Commands whose CanExecute depends on update state are not bound to properties, so WPF is
        // asked to requery them.
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Throws a user-facing error instead of returning null, so command bodies can use it without a
    /// null check.
    /// </summary>
    private AgentService Service => service ?? throw new ManagerException("未连接 OpenClaw，请先安装 OpenClaw 与 mirabex 插件，然后刷新列表。");
    /// <summary>
    /// After the configuration action finishes, its feedback becomes the main status line.
    /// </summary>
    private Task RunConfigurationAsync(Func<Task> action) => RunAsync(async () => { await action(); Status = ClawConfiguration.Feedback; });

    public ObservableCollection<AgentRow> Rows { get; } = [];
    public AgentRow? SelectedAgent { get => selectedAgent; set => Set(ref selectedAgent, value); }
    public int Count => Rows.Count;
    public string ManagedCount => $"{Rows.Count(r => r.Managed)} / {Rows.Count}";
    public bool EmptyVisible => Rows.Count == 0;
    public string WindowTitle => "睿司本地龙虾管理器 " + App.ProductVersion;
    public string VersionLabel => "软件版本 " + App.ProductVersion;
    public string TemplateVersionLabel => "模板版本 " + TemplateService.Version;
    public string LatestVersionLabel => update is null ? "最新版本：待检查" : "最新版本：" + update.Version;
    /// <summary>
    /// The size is shown in MiB with one decimal, so 52,428,800 bytes displays as 50.0 MB.
    /// </summary>
    public string PackageSizeLabel => update?.SizeBytes is { } size ? $"安装包大小：{size / 1_048_576.0:F1} MB" : "安装包大小：未提供";
    /// <summary>
    /// The versions are parsed again on every read, so HasUpdate is false after a check that found
    /// the same or an older version.
    /// </summary>
    public bool HasUpdate => update is not null && ProductVersion.Parse(update.Version) > ProductVersion.Parse(App.ProductVersion);
    public bool HasInstaller => installer is not null;
    public bool IsDownloading => downloadCancellation is not null;
    public bool IsCheckingUpdate => isCheckingUpdate;
    /// <summary>
    /// Three states are possible: a check is still running; the service has reported its details;
    /// or, with no details, the text depends on whether a configuration path is known yet.
    /// </summary>
    public string EnvironmentSummary => checkingEnvironment ? "后台检查中，暂不可修改。" : service?.EnvironmentInfo?.Detail ?? (ConfigPath.Length == 0 ? "等待连接 OpenClaw" : "环境检查未通过，当前仅供查看。");
    public bool CanModify => !checkingEnvironment && service?.CanWrite == true;
    /// <summary>
    /// Each change also refreshes the configuration page's availability and requeries every
    /// command.
    /// </summary>
    public bool Busy { get => busy; private set { Set(ref busy, value); ClawConfiguration.NotifyAvailability(); CommandManager.InvalidateRequerySuggested(); } }
    /// <summary>
    /// Closing is allowed during the background environment check even though Busy is set then.
    /// </summary>
    public bool CanClose => !Busy || checkingEnvironment;
    private void SelectSection(MainSection next)
    {
        if (section == next) return;
        section = next;
        Changed(nameof(AgentsVisible));
        Changed(nameof(ConfigurationVisible));
        Changed(nameof(UpdatesVisible));
    }
    /// <summary>
    /// Setting this to false returns to the agent list rather than to the previous section.
    /// </summary>
    public bool UpdatesVisible { get => section == MainSection.Updates; set => SelectSection(value ? MainSection.Updates : MainSection.Agents); }
    public bool AgentsVisible => section == MainSection.Agents;
    public bool ConfigurationVisible => section == MainSection.Configuration;
    public ClawConfigurationViewModel ClawConfiguration { get; }
    public string Status { get => status; private set => Set(ref status, value); }
    public string ClawVersion { get => clawVersion; private set => Set(ref clawVersion, value); }
    public string PluginStatus { get => pluginStatus; private set => Set(ref pluginStatus, value); }
    public string GatewayStatus { get => gatewayStatus; private set => Set(ref gatewayStatus, value); }
    public string ConfigPath { get => configPath; private set => Set(ref configPath, value); }
    public string UpdateStatus { get => updateStatus; private set => Set(ref updateStatus, value); }
    public string ReleaseNotes { get => releaseNotes; private set => Set(ref releaseNotes, value); }
    public string DownloadDescription { get => downloadDescription; private set => Set(ref downloadDescription, value); }
    public double DownloadPercent { get => downloadPercent; private set => Set(ref downloadPercent, value); }

    public async Task ReloadAfterNavigationAsync()
    {
        if (service is not null) await RunAsync(() => ReloadRowsAsync());
    }
    public Task RefreshAsync() => RunAsync(RefreshCoreAsync);

    /// <summary>
    /// This runs inside RunAsync, so Busy stays set for the whole refresh, including the background
    /// detection.
    /// </summary>
    private async Task RefreshCoreAsync()
    {
        var cancellationToken = lifetime.Token;
        checkingEnvironment = true;
        service?.InvalidateEnvironment();
        Changed(nameof(EnvironmentSummary));
        try
        {
            Status = "正在读取 OpenClaw 配置…";
            // An existing service's adapter is reused; otherwise the adapter passed in at startup
            // is used, and failing both, openclaw is looked up on the PATH.
            var adapter = service?.Adapter ?? startupAdapter;
            if (adapter is null)
            {
                var executable = CommandRunner.Find("openclaw") ?? throw new ManagerException("未检测到 OpenClaw。请先安装 OpenClaw 与睿司插件，使用同一 Windows 用户重新打开面板或刷新列表。");
                adapter = new OpenClawAdapter(new CommandRunner(), executable, dataDirectory);
            }
            await adapter.LoadConfigurationAsync(cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            // Each configuration file gets its own profile folder, named from the first 16
            // characters of a hash of its lower-cased path, so case-only differences map to the
            // same profile.
            var profileDirectory = Path.Combine(dataDirectory, "profiles", Files.HashText(adapter.ConfigPath.ToLowerInvariant())[..16]);
            // Switching to a different configuration file disposes the old service so that it is
            // rebuilt against the new profile.
            if (service is not null && !service.DataDirectory.Equals(profileDirectory, StringComparison.OrdinalIgnoreCase)) { service.Dispose(); service = null; }
            service ??= new AgentService(adapter, new TemplateService(Path.Combine(AppContext.BaseDirectory, "Templates")), new IdentityClient(config, http), config, profileDirectory);
            ConfigPath = adapter.ConfigPath; Changed(nameof(EnvironmentSummary));
            // The list is first shown without document details, so it appears before the slower
            // detection finishes.
            await ReloadRowsAsync(loadDocumentDetails: false);
            if (ConfigurationVisible) await ClawConfiguration.RefreshAsync();
            cancellationToken.ThrowIfCancellationRequested();
            var startedAt = Stopwatch.StartNew();
            var phase = "列表已加载，正在后台检查环境，暂不可修改…";
            Status = phase;
            ClawVersion = PluginStatus = GatewayStatus = "检测中";
            // Yielding at background priority lets the dispatcher render the loaded list before
            // detection starts.
            await Dispatcher.Yield(DispatcherPriority.Background);
            cancellationToken.ThrowIfCancellationRequested();
            // Runs once a second from the DispatcherTimer to show elapsed whole seconds next to
            // the current phase.
            void timerTick()
            {
                if (disposed) return;
                Status = $"{phase}（已用时 {startedAt.Elapsed.TotalSeconds:F0} 秒）";
            }
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            var detectionProgress = new Progress<string>(text =>
            {
                // Progress text replaces the phase and updates the status at once while the timer
                // runs, instead of waiting for the next tick.
                phase = "列表已加载；" + text.Replace("正在检测环境与配置", "后台检查", StringComparison.Ordinal);
                if (timer.IsEnabled) timerTick();
            });
            timer.Tick += (_, _) => timerTick();
            timer.Start();
            EnvironmentInfo detection;
            try
            {
                detection = await adapter.DetectAsync(cancellationToken, detectionProgress, true);
            }
            catch (Exception ex) when (!disposed && !cancellationToken.IsCancellationRequested)
            {
                ClawVersion = "未通过完整检查";
                PluginStatus = "未通过完整检查";
                GatewayStatus = "无法确认";
                Status = "列表已加载，环境检查未通过，当前仅供查看：" + App.SafeError(ex);
                return;
            }
            finally { timer.Stop(); }
            cancellationToken.ThrowIfCancellationRequested();
            // The flag is cleared only while InitializeAsync runs and is set again before the
            // detailed reload; the outer finally clears it for good.
            checkingEnvironment = false;
            Status = "正在检查并恢复未完成的操作…";
            var info = await service.InitializeAsync(cancellationToken, detection);
            checkingEnvironment = true;
            cancellationToken.ThrowIfCancellationRequested();
            ClawVersion = info.OpenClawVersion; PluginStatus = info.PluginStatus; GatewayStatus = info.GatewayStatus;
            ConfigPath = info.ConfigPath;
            Changed(nameof(EnvironmentSummary));
            Status = "正在读取智能体配置…";
            await ReloadRowsAsync();
            if (ConfigurationVisible) await ClawConfiguration.RefreshAsync();
            cancellationToken.ThrowIfCancellationRequested();
            // Recovery issues found during initialization take priority over the normal
            // environment detail, one per line.
            Status = service.RecoveryIssues.Count > 0 ? string.Join("\n", service.RecoveryIssues) : info.Detail;
        }
        finally { checkingEnvironment = false; Changed(nameof(EnvironmentSummary)); ClawConfiguration.NotifyAvailability(); CommandManager.InvalidateRequerySuggested(); }
    }

    private async Task ReloadRowsAsync(bool loadDocumentDetails = true)
    {
        // If the view model was disposed while listing, the collection is left untouched.
        var rows = await Service.ListAsync(loadDocumentDetails); if (disposed) return;
        var selectedId = SelectedAgent?.AgentId;
        Rows.Clear(); foreach (var row in rows) Rows.Add(row);
        // The selection is restored by agent ID; if that agent no longer exists, the selection
        // becomes null.
        SelectedAgent = Rows.FirstOrDefault(row => row.AgentId == selectedId);
        Changed(nameof(Count)); Changed(nameof(ManagedCount)); Changed(nameof(EmptyVisible));
    }
    private static AgentRow Row(object? parameter) => parameter as AgentRow ?? throw new ManagerException("请选择智能体。");
    /// <summary>
    /// Every command built here is disabled while Busy or while a page is open, on top of its own
    /// condition.
    /// </summary>
    private ICommand Command(Func<object?, Task> action, Func<bool>? canExecute = null) => new RelayCommand(
        async p => await RunAsync(() => action(p)),
        () => !Busy && !owner.HasPage && (canExecute?.Invoke() ?? true));
    private async Task RunAsync(Func<Task> action)
    {
        // Busy prevents a second action from starting while one is running, since all the command
        // wrappers call this.
        if (Busy || disposed) return;
        Busy = true;
        try { await action(); }
        catch when (disposed) { }
        catch (Exception ex)
        {
            Status = App.SafeError(ex);
            // On the updates page, the error also replaces the update status text there.
            if (UpdatesVisible) UpdateStatus = Status;
            await owner.ConfirmAsync("操作未完成", Status, MessageBoxButton.OK, "确认", "取消");
        }
        finally
        {
            // Busy is not reset after disposal because its setter would notify the already
            // disposed configuration view model.
            if (!disposed) Busy = false;
            downloadCancellation?.Dispose();
            downloadCancellation = null;
        }
    }

    public ICommand AgentsPageCommand { get; }
    public ICommand UpdatesPageCommand { get; }
    public ICommand ConfigurationPageCommand { get; }
    public ICommand RefreshCommand { get; }
    public ICommand AddCommand { get; }
    public ICommand DetailsCommand { get; }
    public ICommand TokenCommand { get; }
    public ICommand AdoptCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand RestartCommand { get; }
    public ICommand HistoryCommand { get; }
    public ICommand CheckUpdateCommand { get; }
    public ICommand DownloadCommand { get; }
    public ICommand CancelDownloadCommand { get; }
    public ICommand InstallCommand { get; }

    public void Dispose()
    {
        if (disposed) return;
        // The flag is set before cancelling, so callbacks and RunAsync's catch see disposal as the
        // cause of any cancellation.
        disposed = true;
        lifetime.Cancel(); downloadCancellation?.Cancel(); downloadCancellation?.Dispose(); downloadCancellation = null;
        ClawConfiguration.Dispose();
        service?.Dispose(); http.Dispose(); lifetime.Dispose();
    }
}
