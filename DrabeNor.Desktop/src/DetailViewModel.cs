/*
 * Holds an agent's prompt documents as editable drafts and switches each selected document between
 * reading, editing and comparing against its rendered template. Most commands run through
 * RunAsync, which sets Busy for the duration and turns exceptions into the Feedback text instead
 * of throwing. A comparison is computed off the UI thread, and diffSource records the exact text
 * it was built from, so a hunk merge is applied only to an unchanged draft. Load rebuilds the
 * document list and selects the first document, and the Current setter clears any diff and returns
 * to reading whenever the selection changes.
 */
using DrabeNor.Core;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace DrabeNor.Desktop;

/// <summary>
/// Wraps one DocumentDraft for binding, and adds the display strings Title and Status.
/// </summary>
public sealed class DocumentViewModel : Bindable
{
    public DocumentViewModel(DocumentDraft document)
    {
        Document = document;
    }

    public DocumentDraft Document { get; }
    /// <summary>
    /// A dirty document gets a trailing bullet, so "a.md" shows as "a.md  •".
    /// </summary>
    public string Title => Document.Name + (Document.Dirty ? "  •" : "");
    public string Text
    {
        get => Document.Draft;
        set
        {
            // Refresh follows the write because Title and Status read the draft's Dirty and Error
            // state, which the write may change.
            Document.Draft = value;
            Refresh();
        }
    }
    public string Template => Document.Template;
    /// <summary>
    /// The error is appended after a colon only when Error is non-empty, so a readable document
    /// shows its plain status.
    /// </summary>
    public string Status => Document.Status + (Document.Error.Length > 0 ? "：" + Document.Error : "");

    public void Refresh()
    {
        Changed(nameof(Text));
        Changed(nameof(Title));
        Changed(nameof(Status));
    }
}

public sealed class DetailViewModel : Bindable
{
    private readonly AgentService service;
    private readonly string id;
    private readonly MainWindow owner;
    private ManagedAgent agent;
    private bool busy;
    private DocumentMode mode;
    private DocumentViewModel? current;
    /// <summary>
    /// Initial hint shown before any command has reported a result.
    /// </summary>
    private string feedback = "可离线阅读与比较。逐处合并只修改草稿，保存后才会写入文件。";
    /// <summary>
    /// Text the current Blocks were computed from, used by merges and by DocumentChanged to detect
    /// a stale diff.
    /// </summary>
    private string diffSource = string.Empty;
    private IReadOnlyList<DiffDisplayRow> diffRows = Array.Empty<DiffDisplayRow>();

    public ObservableCollection<DocumentViewModel> Documents { get; } = new();
    public ObservableCollection<DiffBlock> Blocks { get; } = new();
    public DetailViewModel(AgentService service, string id, MainWindow owner)
    {
        this.service = service;
        this.id = id;
        this.owner = owner;
        agent = service.GetManaged(id);
        ReadCommand = Command(() => { Mode = DocumentMode.Reading; return Task.CompletedTask; });
        EditCommand = Command(() =>
        {
            // When Current is null the lifted comparison is false, so the mode still switches to
            // editing.
            if (Current?.Document.Error.Length > 0)
            {
                throw new ManagerException("文件无法读取，禁止覆盖。");
            }
            Mode = DocumentMode.Editing;
            return Task.CompletedTask;
        });
        CompareCommand = Command(CompareAsync);
        // Uses RelayCommand directly so that Save is offered only while some draft is dirty;
        // NotifyDrafts re-queries this whenever a draft changes.
        SaveCommand = new RelayCommand(_ => SaveAsync(), () => !Busy && IsDirty);
        FullTemplateCommand = Command(async () =>
        {
            if (Current == null || Current.Document.Error.Length > 0)
            {
                throw new ManagerException("文件无法读取，禁止覆盖。");
            }
            if (await owner.ConfirmAsync("使用完整模板", "完整模板将替换当前文件草稿的所有本地补充。保存后才会写入磁盘。",
                MessageBoxButton.OKCancel, "确认", "取消") != MessageBoxResult.OK)
            {
                return;
            }
            // Refresh raises Text, which goes through DocumentChanged and leaves comparing mode if
            // the text moved, and CompareAsync then builds a fresh diff.
            Current.Document.AdoptTemplate();
            Current.Refresh();
            await CompareAsync();
        });
        RevertCommand = Command(async () =>
        {
            if (Current == null || !Current.Document.Dirty)
            {
                return;
            }
            if (await owner.ConfirmAsync("撤销当前更改", "恢复当前文件最近一次保存的内容，其他文件的草稿会保留。",
                MessageBoxButton.OKCancel, "确认", "取消") != MessageBoxResult.OK)
            {
                return;
            }
            // Captured before Revert, because the Text change raised by Refresh can switch the
            // mode to editing and IsComparing would then be false.
            var wasComparing = IsComparing;
            Current.Document.Revert();
            Current.Refresh();
            if (wasComparing)
            {
                await CompareAsync();
            }
        });
        // Built without Command() because it needs the clicked block as its parameter and is
        // offered only while comparing.
        MergeHunkCommand = new RelayCommand(p => RunAsync(async () =>
        {
            // A block left over from an earlier comparison is not in Blocks any more and is
            // rejected.
            if (Current == null || p is not DiffBlock block || !Blocks.Contains(block))
            {
                throw new ManagerException("差异块已变化，请重新比较。");
            }
            if (Current.Document.Error.Length > 0)
            {
                throw new ManagerException("文件无法读取，禁止覆盖。");
            }
            if (Current.Text != diffSource)
            {
                throw new ManagerException("草稿已变化，请重新比较后合并。");
            }
            // Setting Text clears the diff and switches to editing through DocumentChanged, and
            // the following CompareAsync returns to comparing with the rest of the differences.
            Current.Text = DocumentDiff.Merge(Current.Text, block, Current.Document.Newline);
            await CompareAsync();
            Feedback = "已合并此处模板，其余本地内容已保留。请保存全部草稿。";
        }), () => !Busy && IsComparing);
        RefreshIdentityCommand = Command(async () =>
        {
            if (!await CanReplaceDraftsAsync())
            {
                return;
            }
            // Both the identity refresh and the template update reload every document after
            // syncing, so the drafts are replaced, which is why CanReplaceDraftsAsync asks first.
            await service.SynchronizeAsync(id);
            Load();
            Feedback = "身份已同步；文档未覆盖。请检查主人变化及模板差异。";
        });
        UpdateTemplatesCommand = Command(async () =>
        {
            if (!await CanReplaceDraftsAsync())
            {
                return;
            }
            await service.SynchronizeAsync(id);
            Load();
            // After Load the first document is current, so the new comparison is against that
            // document's template.
            await CompareAsync();
            Feedback = "已按本次接口身份渲染模板。请选择差异块或完整模板，保存后生效。";
        });
        RestartCommand = Command(async () =>
        {
            // Drafts must be saved or reverted first, so a restart never runs while unsaved
            // changes exist.
            if (IsDirty)
            {
                throw new ManagerException("请先保存或撤销草稿，再重新加载。");
            }
            if (await owner.ConfirmAsync("确认重新加载", "重启 Gateway 会影响其下所有智能体。已有会话采用新提示词的行为需另行确认。",
                MessageBoxButton.OKCancel, "确认", "取消") != MessageBoxResult.OK)
            {
                return;
            }
            await service.RestartGatewayAsync();
            // Re-read so that IdentityDetails shows the status after the restart.
            agent = service.GetManaged(id);
            Changed(nameof(IdentityDetails));
            Feedback = "Gateway 运行状态已确认；已有会话需另行确认。";
        });
        Load();
    }

    private void Load()
    {
        // Unhooks the old view models before Clear so that discarded documents no longer reach
        // DocumentChanged.
        foreach (var old in Documents)
        {
            old.PropertyChanged -= DocumentChanged;
        }
        agent = service.GetManaged(id);
        Documents.Clear();
        foreach (var document in service.Templates.Load(agent))
        {
            var viewModel = new DocumentViewModel(document);
            viewModel.PropertyChanged += DocumentChanged;
            Documents.Add(viewModel);
        }
        // Expects Templates.Load to return at least one document. Each view model here is new, so
        // the Current setter always runs its reset to reading mode.
        Current = Documents[0];
        Changed(nameof(Heading));
        Changed(nameof(IdentitySummary));
        Changed(nameof(IdentityDetails));
        NotifyDrafts();
    }

    /// <summary>
    /// Only Text changes matter, and every document's edit updates the dirty summary, while only
    /// the current one updates the displayed text.
    /// </summary>
    private void DocumentChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(DocumentViewModel.Text))
        {
            return;
        }
        NotifyDrafts();
        if (sender != Current)
        {
            return;
        }
        Changed(nameof(CurrentText));
        Changed(nameof(CurrentStatus));
        Changed(nameof(FileFooter));
        // A draft edited after comparing no longer matches the diff, so the rows are dropped and
        // the view moves to editing.
        if (IsComparing && Current.Text != diffSource)
        {
            DiffRows = Array.Empty<DiffDisplayRow>();
            Mode = DocumentMode.Editing;
        }
    }

    private void NotifyDrafts()
    {
        Changed(nameof(IsDirty));
        Changed(nameof(DraftSummary));
        Changed(nameof(FileFooter));
        Changed(nameof(CurrentStatus));
        // Commands such as Save depend on IsDirty, so WPF is told to re-evaluate CanExecute.
        System.Windows.Input.CommandManager.InvalidateRequerySuggested();
    }

    private async Task<bool> CanReplaceDraftsAsync()
    {
        // Continues without a dialog when nothing is dirty.
        return !IsDirty || await owner.ConfirmAsync("未保存内容", "刷新会重新读取文档并放弃未保存草稿。继续？",
            MessageBoxButton.OKCancel, "确认", "取消") == MessageBoxResult.OK;
    }

    private ICommand Command(Func<Task> action)
    {
        return new RelayCommand(_ => RunAsync(action), () => !Busy);
    }

    /// <summary>
    /// Re-entry while busy returns false without running. Otherwise the result is true only if the
    /// action finished without throwing, and Busy is always cleared in finally.
    /// </summary>
    private async Task<bool> RunAsync(Func<Task> action)
    {
        if (Busy)
        {
            return false;
        }
        Busy = true;
        try
        {
            await action();
            return true;
        }
        catch (Exception exception)
        {
            Feedback = App.SafeError(exception);
            return false;
        }
        finally
        {
            Busy = false;
        }
    }

    /// <summary>
    /// Public so the page can save before leaving, where a false result keeps the page open. Every
    /// document is passed, and dirty ones are not filtered out.
    /// </summary>
    public Task<bool> SaveAsync() => RunAsync(async () =>
    {
        await service.SaveDocumentsAsync(id, Documents.Select(d => d.Document).ToList());
        foreach (var document in Documents)
        {
            // Raises Text, Title and Status again so the displays re-read each draft's state after
            // the save.
            document.Refresh();
        }
        agent = service.GetManaged(id);
        Changed(nameof(IdentityDetails));
        Feedback = "全部草稿已保存，待重新加载。";
    });

    private async Task CompareAsync()
    {
        if (Current == null)
        {
            return;
        }
        // The selection and its text are captured before the await, so a later switch of document
        // or an edit can be detected afterwards.
        var selected = Current;
        var text = selected.Text;
        var template = selected.Template;
        var (hunks, rows) = await Task.Run(() =>
        {
            var result = DocumentDiff.Calculate(text, template);
            return (result, DiffPresentation.Build(text, template, result));
        });
        // Results for a document or text that changed during the calculation are discarded rather
        // than shown.
        if (Current != selected || Current.Text != text)
        {
            Feedback = "草稿已变化，请再次比较。";
            return;
        }
        // Recorded before the rows are published so MergeHunkCommand can check that the draft
        // still matches them.
        diffSource = text;
        Blocks.Clear();
        foreach (var block in hunks)
        {
            Blocks.Add(block);
        }
        DiffRows = rows;
        Mode = DocumentMode.Comparing;
        Changed(nameof(DiffSummary));
        Changed(nameof(AddedLines));
        Changed(nameof(RemovedLines));
        Feedback = Blocks.Count == 0 ? "当前草稿与已渲染模板一致。" : "逐处合并将保留其余本地内容，保存后才会写入文件。";
    }

    public IReadOnlyList<DiffDisplayRow> DiffRows
    {
        get => diffRows;
        private set => Set(ref diffRows, value);
    }

    public DocumentViewModel? Current
    {
        get => current;
        set
        {
            // Set returns false for the same instance, which keeps the current mode and diff.
            if (!Set(ref current, value))
            {
                return;
            }
            Blocks.Clear();
            DiffRows = Array.Empty<DiffDisplayRow>();
            Mode = DocumentMode.Reading;
            Changed(nameof(CurrentName));
            Changed(nameof(CurrentText));
            Changed(nameof(CurrentStatus));
            Changed(nameof(FileFooter));
        }
    }
    public DocumentMode Mode
    {
        get => mode;
        private set
        {
            // Dependent flags are raised even when the mode is unchanged, which is harmless
            // because bindings simply re-read them.
            Set(ref mode, value);
            Changed(nameof(IsReading));
            Changed(nameof(IsEditing));
            Changed(nameof(IsComparing));
            Changed(nameof(ModeDescription));
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }
    }
    public bool IsReading => Mode == DocumentMode.Reading;
    public bool IsEditing => Mode == DocumentMode.Editing;
    public bool IsComparing => Mode == DocumentMode.Comparing;
    /// <summary>
    /// True when any document, not only the current one, has unsaved changes.
    /// </summary>
    public bool IsDirty => Documents.Any(d => d.Document.Dirty);
    public bool Busy
    {
        get => busy;
        private set
        {
            Set(ref busy, value);
            Changed(nameof(Interactive));
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }
    }
    public bool Interactive => !Busy;
    public string CurrentName => Current?.Document.Name ?? "";
    public string CurrentText => Current?.Text ?? "";
    public string CurrentStatus => Current == null ? "" : (Current.Document.Dirty ? "● 未保存草稿 · " : "") + Current.Status;
    /// <summary>
    /// With two dirty documents this reads "2 份文档未保存".
    /// </summary>
    public string DraftSummary => IsDirty ? $"{Documents.Count(d => d.Document.Dirty)} 份文档未保存" : "所有更改已保存";
    public string FileFooter => Current?.Document.Dirty == true ? "● 当前文档有未保存的更改 · 切换文件保留草稿" : "当前文档已保存 · 保存后可选择重新加载";
    public string ModeDescription => Mode switch
    {
        DocumentMode.Editing => "编辑 Markdown 内容，切换文件会保留草稿。",
        DocumentMode.Comparing => "对比当前内容与最新模板，按需合并更新。",
        _ => "阅读当前智能体的提示词文档。"
    };
    public string DiffSummary => Blocks.Count == 0 ? "✓ 内容已与最新模板一致" : $"共 {Blocks.Count} 处差异";
    /// <summary>
    /// Adds up Local.Length over all blocks, so two blocks with lengths 2 and 3 show 5; AddedLines
    /// does the same with Incoming.
    /// </summary>
    public string RemovedLines => $"− {Blocks.Sum(b => b.Local.Length)} 行当前内容";
    public string AddedLines => $"+ {Blocks.Sum(b => b.Incoming.Length)} 行模板内容";
    public string Feedback
    {
        get => feedback;
        private set => Set(ref feedback, value);
    }
    public string Heading => agent.Identity.Name;
    public string IdentitySummary => $"{agent.Identity.Tenant}　·　{agent.Identity.Username}　·　主人：{agent.Identity.Owner}";
    public string IdentityDetails => $"智能体部门：{Display(agent.Identity.DepartmentName)}（ID：{Display(agent.Identity.DepartmentId)}）　职位：{Display(agent.Identity.Position)}\n" +
                                     $"主人账号：{Display(agent.Identity.OwnerUsername)}　部门：{Display(agent.Identity.OwnerDepartmentName)}（ID：{Display(agent.Identity.OwnerDepartmentId)}）　职位：{Display(agent.Identity.OwnerPosition)}\n" +
                                     $"身份查询：{agent.QueriedAt.ToLocalTime():yyyy-MM-dd HH:mm:ss}　模板版本：{agent.TemplateVersion}　{agent.ApplyStatus}";
    /// <summary>
    /// Empty identity fields are shown with a placeholder instead of blank text.
    /// </summary>
    private static string Display(string text) => text.Length > 0 ? text : "未设置";
    public string Workspace => "工作区：" + agent.Workspace;
    public ICommand ReadCommand { get; }
    public ICommand EditCommand { get; }
    public ICommand CompareCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand FullTemplateCommand { get; }
    public ICommand RevertCommand { get; }
    public ICommand MergeHunkCommand { get; }
    public ICommand RefreshIdentityCommand { get; }
    public ICommand UpdateTemplatesCommand { get; }
    public ICommand RestartCommand { get; }
}
