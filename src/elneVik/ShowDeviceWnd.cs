/*
 * A WPF window that lists the connected devices in a tree and shows the details of the one
 * selected, along with its installed applications, its file system and a screenshot. On load the
 * aggregator is scanned once, each device becomes a tree item, and the first device is selected in
 * code. Selecting a device fills the info panels and stores it in SelectedDevice. Tab switches
 * then use that device to reload the application list, browse the file system from CurrentPath, or
 * set up the screenshot frame. The two collections are cleared and refilled in place rather than
 * replaced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Collections.ObjectModel;
using System.Windows.Interop;

namespace elneVik
{
    /// <summary>
    /// Interaction logic for ShowDeviceWnd.xaml
    /// </summary>
    public partial class ShowDeviceWnd : Window
    {
        /// <summary>
        /// Display row for one installed application; Version already carries the "v. " prefix
        /// added in UpdateApplicationsList.
        /// </summary>
        public class ApplicationVis
        {
            public BitmapImage Image    { get; set; }
            public string      Name     { get; set; }
            public string      Version  { get; set; }
            public string      AppId    { get; set; }
        }

        /// <summary>
        /// Display row for one file-list entry; Size is preformatted text, and Tag keeps the
        /// FileInfo that the double-click and right-click handlers cast back to read IsDirectory,
        /// Path and Size.
        /// </summary>
        public class FileVis
        {
            public BitmapImage  Icon    { get; set; }
            public string       Name    { get; set; }
            public string       Size    { get; set; }
            public string       Type    { get; set; }
            public object       Tag;
        }

        /// <summary>
        /// Created in the constructor and scanned only once, in Window_Loaded, so devices connected
        /// later do not appear in the tree.
        /// </summary>
        private DevicesAggregator                   Aggregator;
        /// <summary>
        /// Null until a device tree item is selected; the tab handler checks it, but the delete and
        /// screenshot handlers read it directly.
        /// </summary>
        private iDeviceInfo                         SelectedDevice;
        private ObservableCollection<ApplicationVis> _AppsCollection = new ObservableCollection<ApplicationVis>();
        private ObservableCollection<FileVis>       _FilesList = new ObservableCollection<FileVis>();
        /// <summary>
        /// Starts at the root and is reused when the file tab is shown again, so the browser keeps
        /// its folder across tab switches; selecting another device does not reset it.
        /// </summary>
        private string                              CurrentPath = "/";

        public ShowDeviceWnd()
        {
            InitializeComponent();
            Aggregator = new DevicesAggregator();
		}

        /// <summary>
        /// Callers get the same instances for the window's lifetime, since the lists are only ever
        /// cleared and refilled, so ObservableCollection change notifications reach anyone holding
        /// them.
        /// </summary>
        public ObservableCollection<ApplicationVis>  AppsCollection { get { return _AppsCollection; } }
        public ObservableCollection<FileVis>         FilesList      { get { return _FilesList; } }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Aggregator.SearchForChanges();
			// The count check guards the GetItemAt(1) calls below: with the XAML root item at
			// index 0, index 1 is the first device added, and setting IsSelected raises
			// treeDevices_SelectedItemChanged, which fills the panels.
			if(0 < Aggregator.Devices.Count)
			{
				//first item is ROOT item - wrong one
				foreach(var dev in Aggregator.Devices)
				{
					var devItem = new TreeViewItem();
					devItem.Header = dev.Name;
					devItem.Tag = dev;
	                treeDevices.Items.Add(devItem);
				}

                ((TreeViewItem)treeDevices.Items.GetItemAt(1)).IsExpanded = true;
				((TreeViewItem)treeDevices.Items.GetItemAt(1)).IsSelected = true;
			}
        }

        private void treeDevices_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            var tvi = e.NewValue as TreeViewItem;
            // The XAML root item carries no device in its Tag and leaves the panels as they are.
            if(tvi != null && tvi.Tag is iDeviceInfo)
            {
                var di = (iDeviceInfo)tvi.Tag;

                FillDeviceInfo(di);
                FillDeviceAdvancedInfo(di);
                FillDeviceSpaceBar(di);

                // The description found by HWString supplies both the family text shown and the
                // family enum stored on the device, which InitScreenTab and btnScreenshot_Click
                // later branch on.
                var desc = DevDescriptions.Instance.GetDescByHWStr(di.HWString);
                txtDevFamily.Text = desc.Family;
                di.Family = DeviceRecognizer.RecognizeDeviceFamily(desc.Family);
                // A colour that the descriptions do not name, or none, shows the black picture.
                string color = (di.HWColorStr != null && desc.Images.ContainsKey(di.HWColorStr)) ? di.HWColorStr : "black";
                // The description's Images table maps a colour name to the key that FilesCache
                // resolves to a picture.
                imgDevice.Source = FilesCache.Instance.GetDeviceImage(desc.Images[color]);
            }
        }

        private void FillDeviceInfo(iDeviceInfo di)
        {
            // The only place SelectedDevice is set, so every later tab action works on the device
            // last picked in the tree.
            this.SelectedDevice     = di;
            txtDevName.Text         = di.Name;
            // Megabytes divided by 1024 with two decimals, e.g. 15258 gives "14.90 GB".
            txtDevCapacity.Text     = string.Format("{0:0.00} GB", di.TotalCapacity / 1024.0);
            txtDevFWV.Text          = di.Firmware;
            txtDevSN.Text           = di.SerialNumber;
            txtDevPN.Text           = di.PhoneNumber;
        }

        private void FillDeviceAdvancedInfo(iDeviceInfo di)
        {
            txtDevBaseband.Text     = di.Baseband;
            txtDevBootloader.Text   = di.Bootloader;
            txtDevHWModel.Text      = di.HardwareModel;
            txtDevUDID.Text         = di.UDID;
            txtDevColor.Text        = di.HWColorStr;
            txtDevHWString.Text     = di.HWString;
            txtDevCPUArch.Text      = di.CPUArchitecture;
            txtDevHWPlatform.Text   = di.HardwarePlatform;
            txtDevBluetoothAddr.Text = di.BluetoothAddress;
            txtDevWifiAddr.Text     = di.WifiAddress;
        }

        private void FillDeviceSpaceBar(iDeviceInfo di)
        {
            // Used space in the same megabyte units as TotalCapacity and FreeSpace.
            var Filled          = di.TotalCapacity - di.FreeSpace;
            // Percentage used, e.g. 16384 total and 4096 free gives 75; 0 where the capacity could
            // not be read, since the bar refuses NaN.
            pbrDevCapacity.Value    = di.TotalCapacity == 0 ? 0 : (double)Filled / (double)di.TotalCapacity * 100.0;
            // All three labels use the same megabyte-to-gigabyte division as txtDevCapacity.
            txtBarCapacity.Text     = string.Format("Capacity: {0:0.00} GB", di.TotalCapacity / 1024.0);
            txtBarFilled.Text       = string.Format("Filled: {0:0.00} GB", Filled / 1024.0);
            txtBarFree.Text         = string.Format("Free: {0:0.00} GB", di.FreeSpace / 1024.0);
        }

        /// <summary>
        /// Shared right-click handler for the info text blocks; it builds a new one-item menu on
        /// each click, and the item's Tag carries the clicked TextBlock to MenuItem_Click.
        /// </summary>
        private void txtTextBlock_Common_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            ContextMenu ctxMenu = new ContextMenu();
            MenuItem mi = new MenuItem();
            mi.Header = "Copy to clipboard";
            mi.Tag = sender;
            mi.Click += new RoutedEventHandler(MenuItem_Click);
            ctxMenu.Items.Add(mi);
            ctxMenu.PlacementTarget = (TextBlock)sender;
            ctxMenu.IsOpen = true;
        }

        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            var item = (TextBlock)((MenuItem)sender).Tag;
            // Any exception from the clipboard, for example when another process holds it open, is
            // swallowed, so a failed copy does nothing visible.
            try
            {
                Clipboard.SetText(item.Text);
            }
            catch(Exception)
            {
            }
        }

        private void tabControl1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles up from selectors inside the tabs, such as the file list,
            // so the Source check keeps a row selection from reloading the tab.
            if(e.Source == tabControl1 && SelectedDevice != null)
            {
                if(tabControl1.SelectedItem == tabApps)
                {
                    // Each visit to the tab reloads the list from the device.
                    UpdateApplicationsList();
                }
                else if(tabControl1.SelectedItem == tabFileSystem)
                {
                    ChangePathAndUpdateList(CurrentPath);
                }
                else if(tabControl1.SelectedItem == tabScreenshot)
                {
                    InitScreenTab();
                }
            }
        }

        private void UpdateApplicationsList()
        {
            // Cleared first so repeated visits do not duplicate rows.
            _AppsCollection.Clear();
            var ipa = new libimobiledevice.InstallationProxy(SelectedDevice.Device);
            ipa.CollectApplications();
            foreach(var app in ipa.Applications)
            {
                _AppsCollection.Add(new ApplicationVis
                {
                    Image       = app.Image,
                    Name        = app.Name,
                    Version     = "v. " + app.Version,
                    AppId       = app.AppID,
                });
            }
        }

        private void ChangePathAndUpdateList(string path)
        {
            CurrentPath = path;
            // Both icons are created once per listing and shared by every row.
            BitmapImage folderIcon = new BitmapImage(new Uri("/ipswDownloader;component/resources/FolderOpen_24x24_72.png", UriKind.RelativeOrAbsolute));
            BitmapImage fileIcon = new BitmapImage(new Uri("/ipswDownloader;component/resources/Generic_Document.png", UriKind.RelativeOrAbsolute));

            //Update stuff
            txtPath.Text = CurrentPath;
            _FilesList.Clear();

            var fcl = new libimobiledevice.FileSystemClient(this.SelectedDevice.Device, null);
            List<libimobiledevice.FileSystemClient.FileInfo> li;
            // The last argument is true for every path except the root; li is filled with the
            // entries to show.
            fcl.CollectFilesInfo(CurrentPath, out li, CurrentPath != "/");
            foreach(var i in li)
            {
                _FilesList.Add(new FileVis()
                {
                    Icon = i.IsDirectory ? folderIcon : fileIcon,
                    Name = i.Name,
                    Size = String.Format("{0}", i.Size),
                    Type = i.IsDirectory ? "DIR" : "FILE",
                    Tag = i,
                });
            }
        }

        private void lstFiles_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Reacts only to a left double-click while a row is selected.
            if(e.ChangedButton == MouseButton.Left && 0 <= lstFiles.SelectedIndex)
            {
                var Chosen = lstFiles.SelectedItem as FileVis;
                var Info = (libimobiledevice.FileSystemClient.FileInfo)Chosen.Tag;
                if(Info.IsDirectory)
                {
                    // For a ".." entry the path is cut at its last '/' twice; for example, a Path
                    // of "/var/mobile/.." becomes "/var/mobile" and then "/var", opening the
                    // parent folder.
                    string Path = Info.Path;
                    if(Chosen.Name == "..")
                    {
                        Path = Path.Substring(0, Path.LastIndexOf('/'));
                        Path = Path.Substring(0, Path.LastIndexOf('/'));
                        // Cutting from a first-level folder, as with "/var/..", leaves an empty
                        // string, which is mapped to the root.
                        if(Path == "")
                            Path = "/";
                    }
                    ChangePathAndUpdateList(Path);
                }
            }
        }

        private void lstFiles_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            if(0 <= lstFiles.SelectedIndex)
            {
                var Chosen = lstFiles.SelectedItem as FileVis;
                var Info = (libimobiledevice.FileSystemClient.FileInfo)Chosen.Tag;
                // Only files get a context menu; right-clicking a directory does nothing.
                if(!Info.IsDirectory)
                {
                    ContextMenu ctxMenu = new ContextMenu();
                    MenuItem mi = new MenuItem();
                    mi.Header = "Save file as...";
                    mi.Tag = Info;
                    mi.Click += new RoutedEventHandler(lstFilesMenuItem_Click);
                    // Files reported with size 0 get the item, but it is disabled.
                    mi.IsEnabled = (0 < Info.Size);
                    mi.Icon = new Image{Source = new BitmapImage(new Uri("/ipswDownloader;component/resources/Download.png", UriKind.RelativeOrAbsolute)), Width = 16, Height = 16};
                    ctxMenu.Items.Add(mi);
                    ctxMenu.PlacementTarget = (ListView)sender;
                    ctxMenu.IsOpen = true;
                }
            }
        }

        private void lstFilesMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var Info = (libimobiledevice.FileSystemClient.FileInfo)((MenuItem)sender).Tag;
            // A WinForms save dialog whose suggested name is the device file's own name.
            System.Windows.Forms.SaveFileDialog FSD = new System.Windows.Forms.SaveFileDialog();
            FSD.Title = "Where to save file ?";
            FSD.ValidateNames = true;
            FSD.Filter = "All files|*.*";
            FSD.FileName = Info.Name;
            if(FSD.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                var Client = new libimobiledevice.FileSystemClient(this.SelectedDevice.Device, null);
                // A new client is opened for the copy, and the window handle is passed to SaveFile
                // together with the device path and the chosen local file.
                Client.SaveFile(new WindowInteropHelper(this).Handle, Info.Path, FSD.FileName);
            }
        }

        private void ButtonDelApp_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is removed unless the user answers Yes.
            if(System.Windows.Forms.DialogResult.Yes == System.Windows.Forms.MessageBox.Show("Are you sure you want to delete this application?", "ipswDownloader_v2", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question))
            {
                // The clicked button's Tag is expected to hold the application id string.
                string appId = (string)((Button)sender).Tag;
                var ipa = new libimobiledevice.InstallationProxy(SelectedDevice.Device);
                // On failure only an error box is shown; on success the list is reloaded from the
                // device before the confirmation appears.
                if (!ipa.UninstallApplication(appId, null))
                {
                    System.Windows.Forms.MessageBox.Show("Error occured while deleting application!", "ipswDownloader_v2", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                }
                else
                {
                    UpdateApplicationsList();
                    System.Windows.Forms.MessageBox.Show("Application successfully deleted!", "ipswDownloader_v2", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
                }
            }
        }

        // Screenshot Tab

        private void InitScreenTab()
        {
            // Enabled up front and turned off again only in the unrecognised-family branch below.
            btnScreenshot.IsEnabled = true;
            if (this.SelectedDevice.Family == iDeviceInfo.DeviceFamily.iPad)
            {
                brdriPad.Visibility = Visibility.Visible;
                brdriPhone.Visibility = Visibility.Collapsed;
            }
            else if (this.SelectedDevice.Family == iDeviceInfo.DeviceFamily.iPhone || this.SelectedDevice.Family == iDeviceInfo.DeviceFamily.iPodTouch)
            {
                brdriPad.Visibility = Visibility.Collapsed;
                brdriPhone.Visibility = Visibility.Visible;
            }
            else
            {
                // A family that is neither iPad nor iPhone or iPod touch still shows the phone
                // frame but leaves the screenshot button disabled.
                brdriPad.Visibility = Visibility.Collapsed;
                brdriPhone.Visibility = Visibility.Visible;
                btnScreenshot.IsEnabled = false;
            }
        }

        private void btnScreenshot_Click(object sender, RoutedEventArgs e)
        {
            var scrshot = new libimobiledevice.Screenshoter(SelectedDevice.Device);
            var image = scrshot.TakeScreenshot();
            // The picture goes to the frame that InitScreenTab made visible: the iPad image for
            // iPads, the phone image for every other family.
            if (SelectedDevice.Family == iDeviceInfo.DeviceFamily.iPad)
            {
                imgScreeniPad.Source = image;
            }
            else
            {
                imgScreeniPhone.Source = image;
            }
       }
	}
}
