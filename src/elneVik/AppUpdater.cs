using System;
using System.Net;
using System.Reflection;
using System.Windows;

namespace elneVik
{
    /// <summary>
    /// Compares the newest version's number, served as plain text at the UpdateUrl setting, with
    /// this assembly's version.
    /// </summary>
    static class AppUpdater
    {
        const string HomePage = "http://www.ipswdownloader.example/";

        /// <summary>
        /// A newer version asks over owner whether to open the home page. silent keeps the
        /// "up to date" answer and a failed request quiet.
        /// </summary>
        public static void CheckForUpdate(Window owner, bool silent)
        {
            try
            {
                string newest;
                using (WebClient client = new WebClient())
                {
                    newest = client.DownloadString(Properties.Settings.Default.UpdateUrl).Trim();
                }

                if (new Version(newest) > Assembly.GetExecutingAssembly().GetName().Version)
                {
                    if (MessageBox.Show(owner, "Version " + newest + " is available. Open the home page to download it?", "ipswDownloader", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                        System.Diagnostics.Process.Start(HomePage);
                }
                else if (!silent)
                {
                    MessageBox.Show(owner, "You have the latest version.", "ipswDownloader", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                if (!silent)
                    MessageBox.Show(owner, ex.Message, "ipswDownloader", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
