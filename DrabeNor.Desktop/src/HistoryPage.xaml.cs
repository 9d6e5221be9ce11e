/*
 * Shows a snapshot of the operation log with its record count and copies the whole text to the
 * clipboard on request.
 */
using System.Windows;
using Clipboard = System.Windows.Clipboard;

namespace DrabeNor.Desktop;

public partial class HistoryPage
{
    public HistoryPage(OperationLogSnapshot log)
    {
        InitializeComponent();
        LogText.Text = log.Text;
        RecordCount.Text = $"{log.Count} 条记录";
    }

    public override string PageTitle => "操作记录";

    void Copy_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // If the clipboard is unavailable, SetText throws ExternalException, and the hint asks
            // the user to retry instead.
            Clipboard.SetText(LogText.Text);
            Hint.Text = "已复制全部日志。";
        }
        catch (System.Runtime.InteropServices.ExternalException)
        {
            Hint.Text = "剪贴板暂时不可用，请稍后重试。";
        }
    }
}
