/*
 * Walks the user through adding an agent or replacing its token in two presses of Next. The first
 * press sends the entered token to the identity service and shows the returned details for
 * confirmation. The second press adds the agent or synchronizes the existing one. Whether identity
 * is null decides which step runs, and Back clears it to return to token entry. A cancellation
 * source bound to the page's lifetime is passed to the identity query, and Release cancels it and
 * clears the token and details.
 */
using System.Windows;
using DrabeNor.Core;

namespace DrabeNor.Desktop;

public partial class TokenPage : ManagerPage
{
    private readonly AgentService service;
    private readonly MainWindow host;
    private readonly string? agentId;
    private readonly CancellationTokenSource lifetime = new();
    private AgentIdentity? identity;
    /// <summary>
    /// Blocks a second press while a call is running; the host reads it through Busy and is told of
    /// changes by SetBusy.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Set once by Release; after that, Next does nothing.
    /// </summary>
    private bool released;

    public TokenPage(AgentService service, string? agentId, MainWindow host)
    {
        InitializeComponent();
        this.service = service;
        this.agentId = agentId;
        this.host = host;
        Heading.Text = PageTitle;
        Loaded += delegate { TokenInput.Focus(); };
    }

    /// <summary>
    /// A null agentId means a new agent is being added. Otherwise the page updates the token of
    /// that existing agent.
    /// </summary>
    public override string PageTitle => agentId is null ? "添加智能体" : "更新令牌";

    public override bool Busy => busy;

    public override bool ReloadOnReturn => true;

    private async void Next_Click(object sender, RoutedEventArgs e)
    {
        if (busy || released)
        {
            return;
        }
        SetBusy(true);
        var completed = false;
        try
        {
            if (identity is null)
            {
                Feedback.Text = "正在请求身份接口…";
                identity = await service.QueryIdentityAsync(TokenInput.Password, lifetime.Token);
                if (agentId is not null)
                {
                    // When updating, the new token must resolve to the same tenant and username as
                    // the stored identity; otherwise the error is shown and the page stays on
                    // token entry.
                    var managed = service.GetManaged(agentId).Identity;
                    if (managed.TenantGuid != identity.TenantGuid || managed.Username != identity.Username)
                    {
                        // Cleared before throwing so the next press queries the identity again
                        // instead of submitting an identity that was rejected.
                        identity = null;
                        throw new ManagerException("新令牌必须属于原租户和原智能体账号。");
                    }
                }
                IdentityDetails.Text =
                    $"租户：{identity.Tenant}（{identity.TenantGuid}）\n" +
                    $"智能体：{identity.Name}\n" +
                    $"智能体账号：{identity.Username}\n" +
                    $"智能体部门：{Display(identity.DepartmentName)}\n" +
                    $"智能体职位：{Display(identity.Position)}\n\n" +
                    $"主人：{identity.Owner}\n" +
                    $"主人账号：{Display(identity.OwnerUsername)}\n" +
                    $"主人部门：{Display(identity.OwnerDepartmentName)}\n" +
                    $"主人职位：{Display(identity.OwnerPosition)}";
                InputStep.Visibility = Visibility.Collapsed;
                ConfirmStep.Visibility = Visibility.Visible;
                Back.Visibility = Visibility.Visible;
                Next.Content = agentId is null ? "确认添加" : "确认更新令牌";
                Feedback.Text = "资料来自在线接口，请核对后提交。";
                return;
            }

            Feedback.Text = "正在预检、备份与写入…";
            if (agentId is null)
            {
                await service.AddAsync(TokenInput.Password, identity);
            }
            else
            {
                await service.SynchronizeAsync(agentId, TokenInput.Password, false);
            }
            // The token is cleared only after a successful write. If the write fails, it stays so
            // the user can retry.
            TokenInput.Clear();
            completed = true;
        }
        catch (Exception exception)
        {
            Feedback.Text = App.SafeError(exception);
        }
        finally
        {
            SetBusy(false);
        }
        // Runs after finally so SetBusy(false) has already re-enabled the controls. The next line
        // disables them again so nothing can be submitted twice while the host closes the page.
        if (completed)
        {
            Next.IsEnabled = Back.IsEnabled = TokenInput.IsEnabled = false;
            Feedback.Text = "操作已完成，正在返回列表…";
            await host.CompletePageAsync(this);
        }
    }

    /// <summary>
    /// Shows the "not set" text for empty strings.
    /// </summary>
    private static string Display(string text) => text.Length == 0 ? "未设置" : text;

    private void SetBusy(bool value)
    {
        busy = value;
        Next.IsEnabled = Back.IsEnabled = TokenInput.IsEnabled = !value;
        Progress.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        NotifyStateChanged();
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        identity = null;
        InputStep.Visibility = Visibility.Visible;
        // Returns to the entry step but keeps the typed token, so the next press checks it again.
        ConfirmStep.Visibility = Back.Visibility = Visibility.Collapsed;
        Next.Content = "下一步：验证令牌";
        Feedback.Text = "";
        TokenInput.Focus();
    }

    public override void Release()
    {
        if (released)
        {
            return;
        }
        released = true;
        // Cancels a pending identity query before the source is disposed. The guard above makes
        // sure both calls run only once.
        lifetime.Cancel();
        lifetime.Dispose();
        TokenInput.Clear();
        identity = null;
        IdentityDetails.Text = "";
    }
}
