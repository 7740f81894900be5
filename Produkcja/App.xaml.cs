using System;
using System.Windows;
using Produkcja.Properties;

namespace Produkcja
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Checks the saved settings and upgrades them once from an earlier version before the
        /// main window (StartupUri) opens.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            UtilsFile.SprawdzKonfiguracje();
            try
            {
                if (Settings.Default.UpgradeRequired)
                {
                    Settings.Default.Upgrade();
                    Settings.Default.UpgradeRequired = false;
                    Settings.Default.Save();
                }
            }
            catch (Exception ex)
            {
                UtilsFiscal.LogInfo(ex.Message);
            }
            base.OnStartup(e);
        }
    }
}
