using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using DrabeNor.Core;
namespace DrabeNor.Desktop;
public partial class App(bool diagnosticsOnly = false) : Application
{
    private readonly bool diagnosticsOnly = diagnosticsOnly;
    public const string BuildConfiguration =
#if RS_RELEASE
        "Release";
#else
        "Debug";
#endif
    public static string ProductVersion => System.Reflection.Assembly.GetExecutingAssembly()
        .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0]
        ?? "1.6.0";

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        if (diagnosticsOnly) return;
        DispatcherUnhandledException += async (_, args) =>
        {
            args.Handled = true;
            if (MainWindow is MainWindow window) await window.ConfirmAsync("操作未完成", SafeError(args.Exception), MessageBoxButton.OK, "确认", "取消");
        };
        try
        {
            var dataRoot = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DrabeNor");
            var index = Array.IndexOf(e.Args, "--data-root");
            if (index >= 0 && index + 1 < e.Args.Length) dataRoot = System.IO.Path.GetFullPath(e.Args[index + 1]);
            Files.PrivateDirectory(dataRoot);
            var bundled = System.IO.Path.Combine(AppContext.BaseDirectory, "manager-config.json");
            var config = ManagerConfig.Load(bundled, System.IO.Path.Combine(dataRoot, $"manager-config.{(BuildConfiguration == "Debug" ? "Debug" : "Release")}.json"));
            if (e.Args.Contains("--self-test"))
            {
                var test = new MainWindow(config, dataRoot, true); var content = (FrameworkElement)test.Content; content.Measure(new Size(1280, 780)); content.Arrange(new Rect(0, 0, 1280, 780)); content.UpdateLayout();
                foreach (var name in TemplateService.Names) Files.Read(System.IO.Path.Combine(AppContext.BaseDirectory, "Templates", name));
                Files.AtomicWrite(System.IO.Path.Combine(dataRoot, "self-test.json"), Json.Serialize(new { ProductVersion, RuntimeArchitecture = RuntimeInformation.ProcessArchitecture.ToString(), ManagerUiInitialized = true, TemplateCount = TemplateService.Names.Length, BuildConfiguration, config.IdentityUrl, config.ChannelServer, config.AllowTestHttp, ClawSettingCount = ((MainViewModel)test.DataContext).ClawConfiguration.Items.Count, ClawConfigurationViewElementCreated = test.FindName("ConfigurationView") is ClawConfigurationView }));
                ((MainViewModel)test.DataContext).Dispose();
                test.Close();
                Shutdown(0);
                return;
            }
            var window = new MainWindow(config, dataRoot); MainWindow = window; window.Show();
        }
        catch (Exception ex) { MessageBox.Show(SafeError(ex), "面板启动失败"); Shutdown(1); }
    }
    public static string SafeError(Exception exception) => exception switch { ManagerException => exception.Message, UnauthorizedAccessException => "没有访问文件的权限，请使用运行 OpenClaw 的同一 Windows 用户。", OperationCanceledException => "操作已取消。", _ => "操作未完成。请检查网络、文件权限、配置格式和事务备份；原始异常不会写入日志。" };
}
