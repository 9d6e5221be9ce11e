/*
 * Handles navigation and scroll memory for the diff list. Each mouse press or key press saves the
 * current vertical offset, and RestoreScroll reapplies it after layout. ShowHunk cycles through
 * the heading rows, pins the chosen one to the top and stores the resulting offset. Load, resize
 * and scroll events realign the column headings with the scrollbar band.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DrabeNor.Core;

namespace DrabeNor.Desktop;

public partial class DiffViewer
{
    /// <summary>
    /// A value of -1 means no hunk is chosen yet, so Next goes to index 0 and Previous passes -1,
    /// which wraps to the last hunk.
    /// </summary>
    int hunkIndex = -1;
    double offset;

    public DiffViewer()
    {
        InitializeComponent();

        DiffLines.PreviewMouseLeftButtonDown += (_, _) => offset = FindScroll(DiffLines)?.VerticalOffset ?? 0;
        DiffLines.PreviewKeyDown += (_, _) => offset = FindScroll(DiffLines)?.VerticalOffset ?? 0;
        DiffLines.Loaded += (_, _) => AlignHeadings();
        DiffLines.SizeChanged += (_, _) => AlignHeadings();
        DiffLines.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((_, _) => AlignHeadings()));
    }

    void AlignHeadings()
    {
        var scroll = FindScroll(DiffLines);
        if (scroll is null || scroll.ViewportWidth <= 0 || ColumnHeadings.ActualWidth <= 0) return;

        // Keep headings over the text areas: inset them by the width of the
        // ListBox's dedicated vertical-scrollbar column (visible only when the
        // list actually overflows vertically).
        var band = Math.Max(0, ColumnHeadings.ActualWidth - scroll.ViewportWidth);
        // The width is reassigned only when it differs by more than 0.01, so scroll events that
        // leave the band unchanged do not set it again.
        if (Math.Abs(ScrollBarColumn.Width.Value - band) > 0.01)
            ScrollBarColumn.Width = new GridLength(band);
    }

    public void ResetScroll()
    {
        offset = 0;
        hunkIndex = -1;
    }

    public void RestoreScroll()
    {
        // Deferred to Loaded priority, so it runs after the list has laid out its new items.
        Dispatcher.BeginInvoke(() => FindScroll(DiffLines)?.ScrollToVerticalOffset(offset),
            System.Windows.Threading.DispatcherPriority.Loaded);
    }

    public void ShowHunk(int index)
    {
        var hunks = DiffLines.Items.OfType<DiffDisplayRow>().Where(r => r.IsHunk).ToArray();
        if (hunks.Length == 0) return;

        // Wraps in both directions; with 4 hunks, -1 becomes ((-1 % 4) + 4) % 4 = 3, and 4 becomes
        // 0.
        hunkIndex = ((index % hunks.Length) + hunks.Length) % hunks.Length;
        var hunk = hunks[hunkIndex];
        DiffLines.ScrollIntoView(hunk);
        // Forces layout so that ScrollIntoView has realized the hunk's container before the
        // deferred pin looks it up.
        DiffLines.UpdateLayout();
        Dispatcher.BeginInvoke(() =>
        {
            // Precise pin to the viewport top once the container is realized.
            var scroll = FindScroll(DiffLines);
            if (scroll is not null && DiffLines.ItemContainerGenerator.ContainerFromItem(hunk) is FrameworkElement item)
            {
                // Adds the row's Y position relative to the viewer to the current offset, giving
                // the offset that places the row at the viewport top.
                offset = scroll.VerticalOffset + item.TranslatePoint(new Point(0, 0), scroll).Y;
                scroll.ScrollToVerticalOffset(offset);
            }
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    void Previous_Click(object sender, RoutedEventArgs e) => ShowHunk(hunkIndex < 0 ? -1 : hunkIndex - 1);

    void Next_Click(object sender, RoutedEventArgs e) => ShowHunk(hunkIndex + 1);

    // Find ScrollViewer in the ItemsControl template's visual tree.
    static ScrollViewer? FindScroll(DependencyObject root)
    {
        // Searches depth first and returns the first ScrollViewer found, which can be the root
        // itself.
        if (root is ScrollViewer scroll) return scroll;
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
        {
            var found = FindScroll(VisualTreeHelper.GetChild(root, i));
            if (found is not null) return found;
        }
        return null;
    }
}
