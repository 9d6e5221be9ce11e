using System.Windows.Controls;
using DrabeNor.Core;
namespace DrabeNor.Desktop;
public partial class AgentInfoPage : ManagerPage { public override string PageTitle { get; } = "智能体信息"; public AgentInfoPage(AgentRow row) { InitializeComponent(); Details.Text = $"智能体：{row.Name}\n租户：{row.Tenant}\n账号：{row.Username}\nID：{row.AgentId}\n账户：{row.AccountKey}\n工作区：{row.Workspace}"; } }
