/*
 * Shows either a root view or a single child ManagerPage, sliding between them horizontally, and
 * hosts an in-window confirmation overlay whose answer comes back as a task. The flags
 * transitioning, leaving and closing, plus the open dialog, are shared state that each navigation
 * path sets and that UpdateNavigation turns into enabled or disabled back button, sidebar and page
 * content. Closing the window is cancelled and retried once the model and any page agree, and the
 * page is released when it leaves, is rejected or the window closes. MarkdownPreview turns a small
 * Markdown subset into a FlowDocument, line by line.
 */
using System.ComponentModel;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using DrabeNor.Core;

namespace DrabeNor.Desktop;

public partial class MainWindow : Window
{
    private readonly MainViewModel model;
    private ManagerPage? page;
    /// <summary>
    /// Non-null only while the overlay is shown, so at most one dialog is open at a time.
    /// </summary>
    private TaskCompletionSource<MessageBoxResult>? dialog;
    private IInputElement? dialogFocus;
    /// <summary>
    /// closeApproved lets the second Close call pass straight through OnClosing after the user's
    /// leave has been confirmed.
    /// </summary>
    private bool transitioning, leaving, closing, closeApproved;

    public bool HasPage => page is not null;
    public ManagerPage? ActivePage => page;
    public bool IsTransitioning => transitioning;

    public MainWindow(ManagerConfig config, string dataDirectory, bool skipDetection = false,
        OpenClawAdapter? startupAdapter = null, UpdateService? updateService = null)
    {
        InitializeComponent();
        model = new MainViewModel(config, dataDirectory, this, startupAdapter, updateService);
        DataContext = model;
        // Detection runs once the window has loaded, unless the caller asks to skip it.
        if (!skipDetection)
            Loaded += async (_, _) => await model.RefreshAsync();
        Closing += OnClosing;
        Closed += (_, _) =>
        {
            // A dialog still pending at close is completed with Cancel so code awaiting it does
            // not wait forever; the field is cleared first.
            var activeDialog = dialog;
            dialog = null;
            _ = activeDialog?.TrySetResult(MessageBoxResult.Cancel);
            page?.Release();
            page = null;
            model.Dispose();
        };
        PreviewKeyDown += (_, e) =>
        {
            // Escape is consumed only while a dialog is open; otherwise it passes on to the
            // focused control.
            if (e.Key != Key.Escape || dialog is null) return;
            ResolveDialog(MessageBoxResult.Cancel);
            e.Handled = true;
        };
    }

    public async Task ShowPageAsync(ManagerPage next)
    {
        // A page that cannot be shown is released at once, because nothing else will hold it.
        if (HasPage || transitioning || closing || dialog is not null)
        {
            next.Release();
            return;
        }

        page = next;
        page.StateChanged += UpdateNavigation;
        PageContent.Content = next;
        PageTitle.Text = next.PageTitle;
        // The child is made visible before the slide and the root collapsed only after it, so both
        // stay on screen while they move.
        ChildPage.Visibility = Visibility.Visible;
        await SlideAsync(forward: true);
        RootPage.Visibility = Visibility.Collapsed;
    }

    public async Task ReturnToRootAsync()
    {
        if (page is null || page.Busy || transitioning || leaving || closing || dialog is not null) return;
        // Set before awaiting TryLeaveAsync, so the back button and sidebar stay disabled while
        // the page decides, for example while it asks a question.
        leaving = true;
        UpdateNavigation();
        try
        {
            // If the page refuses, the finally block still clears leaving and restores the
            // controls.
            if (!await page.TryLeaveAsync()) return;
            var previous = page;
            RootPage.Visibility = Visibility.Visible;
            await SlideAsync(forward: false);
            ChildPage.Visibility = Visibility.Collapsed;
            PageContent.Content = null;
            page = null;
            // Unsubscribed before Release, so a late state change from the released page cannot
            // touch navigation.
            previous.StateChanged -= UpdateNavigation;
            previous.Release();
            UpdateNavigation();
            // The reload runs after page is null, so HasPage is already false during it.
            if (previous.ReloadOnReturn)
                await model.ReloadAfterNavigationAsync();
            AgentGrid.Focus();
        }
        finally
        {
            leaving = false;
            UpdateNavigation();
        }
    }

    public async Task CompletePageAsync(ManagerPage completed)
    {
        while (dialog is { } next) await next.Task;
        if (ReferenceEquals(page, completed)) await ReturnToRootAsync();
    }

    private async Task SlideAsync(bool forward)
    {
        transitioning = true;
        UpdateNavigation();
        try
        {
            NavigationViewport.UpdateLayout();
            // Max keeps the distance positive when the viewport has not been measured yet and its
            // width is 0.
            double distance = Math.Max(1, NavigationViewport.ActualWidth);
            var rootTransform = new TranslateTransform();
            var childTransform = new TranslateTransform();
            RootPage.RenderTransform = rootTransform;
            ChildPage.RenderTransform = childTransform;
            var completion = new TaskCompletionSource();
            // With client-area animation turned off the slide becomes a jump; the early return
            // still runs the finally block.
            TimeSpan duration = SystemParameters.ClientAreaAnimation ? TimeSpan.FromMilliseconds(210) : TimeSpan.Zero;
            if (duration == TimeSpan.Zero)
            {
                // For example, forward with a width of 800 leaves the root at -800 and the child
                // at 0.
                rootTransform.X = forward ? -distance : 0;
                childTransform.X = forward ? 0 : distance;
                return;
            }

            var rootMotion = new DoubleAnimation(forward ? 0 : -distance, forward ? -distance : 0, duration)
            { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
            var childMotion = new DoubleAnimation(forward ? distance : 0, forward ? 0 : distance, duration)
            { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
            childMotion.Completed += (_, _) => completion.TrySetResult();
            rootTransform.BeginAnimation(TranslateTransform.XProperty, rootMotion);
            childTransform.BeginAnimation(TranslateTransform.XProperty, childMotion);
            // The delay (210 + 150 = 360 ms) ends the wait even if Completed never fires.
            await Task.WhenAny(completion.Task, Task.Delay(duration + TimeSpan.FromMilliseconds(150)));
            // Removing the animations drops X back to its base value, so the final positions are
            // written again just below.
            rootTransform.BeginAnimation(TranslateTransform.XProperty, null);
            childTransform.BeginAnimation(TranslateTransform.XProperty, null);
            rootTransform.X = forward ? -distance : 0;
            childTransform.X = forward ? 0 : distance;
        }
        finally
        {
            transitioning = false;
            UpdateNavigation();
        }
    }

    private void UpdateNavigation()
    {
        // The back button needs an idle page; the sidebar works only on the root view; page
        // content is locked during any transition, leave, close or dialog.
        BackToRoot.IsEnabled = page is not null && !page.Busy && !transitioning && !leaving && !closing && dialog is null;
        Sidebar.IsEnabled = page is null && !transitioning && !leaving && !closing && dialog is null;
        PageContent.IsEnabled = !transitioning && !leaving && !closing && dialog is null;
        // Makes WPF re-query CanExecute for commands, since their state may depend on these flags.
        CommandManager.InvalidateRequerySuggested();
    }

    private async void BackToRoot_Click(object sender, RoutedEventArgs e) => await ReturnToRootAsync();

    public Task<MessageBoxResult> ConfirmAsync(string title, string text,
        MessageBoxButton buttons = MessageBoxButton.OKCancel,
        string confirmLabel = "确认", string cancelLabel = "取消")
    {
        // A second request while a dialog is open gets Cancel without showing anything.
        if (dialog is not null) return Task.FromResult(MessageBoxResult.Cancel);
        // Continuations run asynchronously, so code awaiting the result runs after ResolveDialog
        // has finished restoring the UI, not inside the button click.
        dialog = new TaskCompletionSource<MessageBoxResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        DialogTitle.Text = title;
        DialogText.Text = text;
        DialogButtons.Children.Clear();
        dialogFocus = Keyboard.FocusedElement;
        (string, MessageBoxResult)[] definitions = buttons switch
        {
            MessageBoxButton.YesNoCancel => [("保存后离开", MessageBoxResult.Yes), ("放弃草稿", MessageBoxResult.No), ("继续编辑", MessageBoxResult.Cancel)],
            MessageBoxButton.OK => [("知道了", MessageBoxResult.OK)],
            _ => [(confirmLabel, MessageBoxResult.OK), (cancelLabel, MessageBoxResult.Cancel)]
        };
        // YesNoCancel uses three fixed labels and ignores confirmLabel and cancelLabel; OK shows
        // one button; every other value shows the two given labels.
        foreach ((string label, MessageBoxResult result) in definitions)
        {
            Button button = new() { Content = label, MinWidth = 90 };
            // The button that accepts is styled as primary.
            if (result is MessageBoxResult.OK or MessageBoxResult.Yes) button.Style = (Style)FindResource("Primary");
            button.Click += (_, _) => ResolveDialog(result);
            DialogButtons.Children.Add(button);
        }
        DialogOverlay.Visibility = Visibility.Visible;
        RootPage.IsEnabled = false;
        UpdateNavigation();
        // The last button gets focus: Cancel for the two- and three-button forms, the only button
        // for OK.
        DialogButtons.Children[^1].Focus();
        return dialog.Task;
    }

    private void ResolveDialog(MessageBoxResult result)
    {
        TaskCompletionSource<MessageBoxResult>? active = dialog;
        if (active is null) return;
        // Cleared before UpdateNavigation so that call already sees no dialog; the result is set
        // last, after focus is restored.
        dialog = null;
        DialogOverlay.Visibility = Visibility.Collapsed;
        RootPage.IsEnabled = true;
        UpdateNavigation();
        if (dialogFocus is not null) Keyboard.Focus(dialogFocus);
        dialogFocus = null;
        active.TrySetResult(result);
    }

    /// <summary>
    /// async void: e.Cancel must be set before the first await, because the event finishes at that
    /// point.
    /// </summary>
    private async void OnClosing(object? sender, CancelEventArgs e)
    {
        if (closeApproved) return;
        // When idle, the window closes with no prompt.
        if (page is null && model.CanClose && dialog is null && !transitioning && !leaving) return;
        e.Cancel = true;
        // A close already being handled, or any transition or dialog, silently keeps the window
        // open.
        if (closing || transitioning || leaving || dialog is not null) return;
        // While the model or page is busy, the user only gets an explanation and the window stays
        // open.
        if (!model.CanClose || page?.Busy == true)
        {
            await ConfirmAsync("操作进行中", "请等待当前操作结束；下载可先点“取消下载”。", MessageBoxButton.OK);
            return;
        }
        closing = true;
        UpdateNavigation();
        try
        {
            // The page may refuse, for example when the user chooses to keep editing.
            if (page is not null && !await page.TryLeaveAsync()) return;
            // Lets work queued at higher dispatcher priority run before Close raises Closing
            // again.
            await Dispatcher.Yield(DispatcherPriority.Background);
            closeApproved = true;
            Close();
        }
        finally
        {
            closing = false;
            UpdateNavigation();
        }
    }
}

/// <summary>
/// Base for child pages; by default a page is never busy, needs no reload, and may leave whenever
/// it is not busy; derived pages call NotifyStateChanged so the window re-checks its controls.
/// </summary>
public class ManagerPage : System.Windows.Controls.UserControl
{
    public virtual string PageTitle => "";
    public virtual bool Busy => false;
    public virtual bool ReloadOnReturn => false;
    public event Action? StateChanged;

    protected void NotifyStateChanged() => StateChanged?.Invoke();

    public virtual Task<bool> TryLeaveAsync() => Task.FromResult(!Busy);

    /// <summary>
    /// Called by the window when the page is removed, rejected or the window closes.
    /// </summary>
    public virtual void Release()
    {
    }
}

public sealed record OperationLogSnapshot(string Text, int Count);

public static class MarkdownPreview
{
    public static FlowDocument Render(string text)
    {
        var green = new SolidColorBrush(Color.FromRgb(0x1D, 0x35, 0x2B));
        var tint = new SolidColorBrush(Color.FromRgb(0xF0, 0xF6, 0xF1));
        var document = new FlowDocument
        {
            FontFamily = new FontFamily("Microsoft YaHei UI"),
            FontSize = 13,
            Foreground = green,
            LineHeight = 25,
            PagePadding = new Thickness(26, 20, 26, 30),
            TextAlignment = TextAlignment.Left,
        };
        // Non-null while inside a fenced block, collecting its lines.
        StringBuilder? code = null;
        void CodeBlock()
        {
            // TrimEnd drops the trailing line end ("\r\n" on Windows) that AppendLine adds to the last code line.
            document.Blocks.Add(new Paragraph(new Run(code!.ToString().TrimEnd('\r', '\n')))
            {
                FontFamily = new FontFamily("Consolas, Microsoft YaHei UI"),
                FontSize = 12,
                Background = tint,
                Padding = new Thickness(14),
                Margin = new Thickness(0, 10, 0, 14),
                LineHeight = 22,
            });
        }

        // Files.Normalize leaves no '\r', so the text is split on '\n' alone.
        foreach (string rawLine in Files.Normalize(text).Split('\n'))
        {
            // A fence line opens or closes a block; any text after the backticks on that line is
            // dropped.
            if (rawLine.TrimStart().StartsWith("```", StringComparison.Ordinal))
            {
                if (code is null) code = new StringBuilder();
                else { CodeBlock(); code = null; }
                continue;
            }
            // Lines inside a block are kept as written, blank ones included.
            if (code is not null) { code.AppendLine(rawLine); continue; }
            if (string.IsNullOrWhiteSpace(rawLine)) continue;

            Match heading = Regex.Match(rawLine, @"^(#{1,6})\s+(.+)$");
            bool quote = rawLine.StartsWith("> ", StringComparison.Ordinal);
            Match list = Regex.Match(rawLine, @"^(\s*)([-*]|\d+\.)\s+(.+)$");
            // A heading wins over a quote, and a quote over a list. "  - item" gives "•  item";
            // "3. step" keeps "3." as its marker.
            string body = heading.Success ? heading.Groups[2].Value
                : quote ? rawLine[2..]
                : list.Success ? (char.IsDigit(list.Groups[2].Value[0]) ? list.Groups[2].Value : "•") + "  " + list.Groups[3].Value
                : rawLine;
            var paragraph = new Paragraph { Margin = new Thickness(0, 4, 0, 7) };
            if (heading.Success)
            {
                int level = heading.Groups[1].Value.Length;
                // Levels 3 to 6 share size 15.
                paragraph.FontSize = level == 1 ? 24 : level == 2 ? 18 : 15;
                paragraph.FontWeight = FontWeights.SemiBold;
                paragraph.Margin = new Thickness(0, level == 1 ? 0 : 17, 0, 11);
                if (level == 1) { paragraph.BorderBrush = tint; paragraph.BorderThickness = new Thickness(0, 0, 0, 1); paragraph.Padding = new Thickness(0, 0, 0, 12); }
            }
            if (quote) { paragraph.BorderBrush = new SolidColorBrush(Color.FromRgb(0x9F, 0xC4, 0xAE)); paragraph.BorderThickness = new Thickness(3, 0, 0, 0); paragraph.Background = tint; paragraph.Padding = new Thickness(12, 6, 10, 6); }
            // Indent grows 5 per leading whitespace character: two spaces give 12 + 2 × 5 = 22.
            if (list.Success) paragraph.Margin = new Thickness(12 + list.Groups[1].Value.Length * 5, 2, 0, 5);
            int last = 0;
            // Only `code` and **bold** spans are styled, without nesting; unpaired markers stay as
            // plain text. "run `x` **now**" gives "run ", code "x", " ", bold "now" and an empty
            // run.
            foreach (Match match in Regex.Matches(body, @"(`[^`]+`|\*\*[^*]+\*\*)"))
            {
                paragraph.Inlines.Add(new Run(body[last..match.Index]));
                if (match.Value[0] == '`') paragraph.Inlines.Add(new Run(match.Value[1..^1]) { FontFamily = new FontFamily("Consolas, Microsoft YaHei UI"), Background = tint });
                else paragraph.Inlines.Add(new Bold(new Run(match.Value[2..^2])));
                last = match.Index + match.Length;
            }
            paragraph.Inlines.Add(new Run(body[last..]));
            document.Blocks.Add(paragraph);
        }
        // A fence left open at the end is still emitted as a code block.
        if (code is not null) CodeBlock();
        // Input with no visible content gets a placeholder paragraph.
        if (document.Blocks.Count == 0) document.Blocks.Add(new Paragraph(new Run("此文档暂无内容。")));
        return document;
    }
}
