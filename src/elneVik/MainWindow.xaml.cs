/*
 * Builds the main window of the firmware browser. On load it fetches the catalog from the
 * CatalogUrl setting and lists the catalog's devices. Picking a device lists that device's
 * firmwares, and picking a firmware fills the info text and enables the download and release notes
 * buttons. Each list entry keeps its model object in Tag, and the handlers read it back from there
 * rather than from the displayed text. The tray icon made in the constructor lives until the
 * window closes and is lent to each download window.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace elneVik
{
    /// <summary>
    /// Lists the catalog's devices and their firmwares, and opens the download, release notes and
    /// About windows for them.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Tray icon shared with DownloadingWnd through its Notify property; it is created in the
        /// constructor and disposed in Window_Closed.
        /// </summary>
        System.Windows.Forms.NotifyIcon m_Notify;

        public MainWindow()
        {
            InitializeComponent();
            m_Notify = new System.Windows.Forms.NotifyIcon();
            m_Notify.Icon = System.Drawing.SystemIcons.Application;
            m_Notify.Text = "ipswDownloader";
            m_Notify.Visible = true;
        }

        /// <summary>
        /// The firmware picked in the list, or null.
        /// </summary>
        FWInfo SelectedFirmware
        {
            // The Tag holds the FWInfo that lstDevices_SelectionChanged put there, so the cast
            // holds for every item in this list.
            get { return lstFirmwares.SelectedItem == null ? null : (FWInfo)((ListBoxItem)lstFirmwares.SelectedItem).Tag; }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Null when the catalog could not be had; the error was already shown.
            FWDictionary catalog = FWDictionary.DownloadFromUrlZip(Properties.Settings.Default.CatalogUrl);
            if (catalog != null)
            {
                foreach (iDevice device in catalog.DevicesList)
                    lstDevices.Items.Add(new ListBoxItem { Content = device.deviceName, Tag = device });
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            m_Notify.Dispose();
        }

        private void lstDevices_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The list is emptied first so that firmwares of the previously picked device do not
            // stay listed; it is also emptied when the device selection goes away.
            lstFirmwares.Items.Clear();
            if (lstDevices.SelectedItem != null)
            {
                foreach (FWInfo fw in ((iDevice)((ListBoxItem)lstDevices.SelectedItem).Tag).firmwares)
                    lstFirmwares.Items.Add(new ListBoxItem { Content = fw.name + " (" + fw.build + ")", Tag = fw });
            }
        }

        private void lstFirmwares_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            FWInfo fw = SelectedFirmware;
            // Both buttons are enabled only while a firmware is picked, which is why the click
            // handlers use SelectedFirmware without checking for null.
            btnDownload.IsEnabled = btnReleaseNotes.IsEnabled = (fw != null);
            if (fw == null)
            {
                txtFirmwareInfo.Text = String.Empty;
                return;
            }

            txtFirmwareInfo.Text =
                "Baseband: " + fw.baseband + "\n" +
                "Size: " + fw.size + " bytes\n" +
                "SHA1: " + fw.sha1 + "\n" +
                "Jailbreak: " + (fw.jailbreak ? "yes (" + fw.jbtools + ")" : "no") + "\n" +
                "Unlock: " + (fw.unlock ? "yes (" + fw.utools + ")" : "no") + "\n\n" +
                fw.info;
        }

        private void btnDownload_Click(object sender, RoutedEventArgs e)
        {
            FWInfo fw = SelectedFirmware;
            System.Windows.Forms.SaveFileDialog dlg = new System.Windows.Forms.SaveFileDialog();
            dlg.Title = "Where to save firmware ?";
            dlg.Filter = "All files|*.*";
            // The suggested name is the URL's text after its last slash, e.g. "a/b/fw.bin" gives
            // "fw.bin"; with no slash, LastIndexOf gives -1, so the whole URL is used.
            dlg.FileName = fw.url.Substring(fw.url.LastIndexOf('/') + 1);
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                DownloadingWnd wnd = new DownloadingWnd();
                wnd.Owner = this;
                wnd.DownloadUrl = fw.url;
                wnd.SaveFilePath = dlg.FileName;
                wnd.FileSHA1 = fw.sha1;
                // The download window gets the main window's tray icon, which stays valid only
                // until this window closes and disposes it.
                wnd.Notify = m_Notify;
                // The window is modal, so this handler returns only after the download window
                // closes.
                wnd.ShowDialog();
            }
        }

        private void btnReleaseNotes_Click(object sender, RoutedEventArgs e)
        {
            AppleInfoWnd wnd = new AppleInfoWnd();
            wnd.Owner = this;
            wnd.InfoUrl = SelectedFirmware.docs;
            wnd.ShowDialog();
        }

        private void btnDevices_Click(object sender, RoutedEventArgs e)
        {
            ShowDeviceWnd wnd = new ShowDeviceWnd();
            wnd.Owner = this;
            wnd.ShowDialog();
        }

        private void btnAbout_Click(object sender, RoutedEventArgs e)
        {
            CreditsWnd wnd = new CreditsWnd();
            wnd.Owner = this;
            wnd.ShowDialog();
        }
    }
}
