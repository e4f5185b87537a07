/*
 * Starts the launcher: the command-line arguments, joined by spaces, become the main window's
 * channel parameters, then the version-driven download check begins.
 */
using System.Windows;

namespace xyss_lanucher_54
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            //命令行参数就是渠道参数
            var window = new MainWindow(string.Join(" ", e.Args));
            window.Show();
            window.StartLaunch(VersionCheck.ZipVersion());
        }
    }
}
