/*
 * Shows one agent's detail view. It builds a DetailViewModel, binds it as the DataContext and
 * reacts to the model's property changes: it re-renders the Markdown preview, resets or restores
 * the comparison scroll, and reports busy changes to the host. Leaving is refused while the model
 * is busy, and unsaved drafts lead to a save, discard or stay dialog.
 */
using DrabeNor.Core;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace DrabeNor.Desktop;

public partial class DetailPage : ManagerPage
{
    private readonly MainWindow host;
    private readonly DetailViewModel model;

    public override string PageTitle => "智能体详情";
    public override bool Busy => model.Busy;
    public override bool ReloadOnReturn => true;

    public DetailPage(AgentService service, string agentId, MainWindow host)
    {
        InitializeComponent();
        this.host = host;
        model = new DetailViewModel(service, agentId, host);
        DataContext = model;
        model.PropertyChanged += OnModelChanged;
        // Renders once here, because OnModelChanged only reacts to later changes.
        ReadPreview.Document = MarkdownPreview.Render(model.CurrentText);
    }

    private void OnModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(DetailViewModel.Busy))
        {
            NotifyStateChanged();
        }
        if (e.PropertyName == nameof(DetailViewModel.CurrentName))
        {
            Comparison.ResetScroll();
        }
        // && binds tighter than ||, so this renders when the text changes while in reading mode,
        // or when reading mode is entered, which makes edits show once the page returns to
        // reading.
        if (e.PropertyName == nameof(DetailViewModel.CurrentText)
            && model.IsReading || e.PropertyName == nameof(DetailViewModel.IsReading)
            && model.IsReading)
        {
            ReadPreview.Document = MarkdownPreview.Render(model.CurrentText);
        }
        if (e.PropertyName == nameof(DetailViewModel.DiffRows))
        {
            Comparison.RestoreScroll();
        }
    }

    public override async Task<bool> TryLeaveAsync()
    {
        if (Busy)
        {
            return false;
        }
        if (!model.IsDirty)
        {
            return true;
        }
        var answer = await host.ConfirmAsync("未保存内容", "存在未保存草稿。请选择保存后离开、放弃草稿，或继续编辑。",
            MessageBoxButton.YesNoCancel, "确认", "取消");
        // No discards the drafts and leaves, Yes leaves only if SaveAsync reports success, and
        // Cancel or any other result keeps the page open.
        return answer switch
        {
            MessageBoxResult.No => true,
            MessageBoxResult.Yes => await model.SaveAsync(),
            _ => false
        };
    }

    public override void Release()
    {
        // Detaches the handler so the model stops calling into this page.
        model.PropertyChanged -= OnModelChanged;
    }
}
