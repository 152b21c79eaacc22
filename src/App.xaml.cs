/*
 * Picks the service address from Settings, using the local one in DevMode, before base startup
 * runs and before any GarmetiaUtil.url call.
 */
using Main.Properties;
using Sphecidae.Core.Conf;
using System.Windows;

namespace Main
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            GlobalConf.garmetiaServiceUrl = Settings.Default.DevMode ? Settings.Default.GarmetiaServiceUrlLocal : Settings.Default.GarmetiaServiceUrl;
            base.OnStartup(e);
        }
    }
}
