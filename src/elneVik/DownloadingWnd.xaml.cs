/*
 * A WPF window that downloads DownloadUrl into SaveFilePath and shows progress, speed and time
 * left, mirroring the progress on the Windows 7+ taskbar. Window_Loaded starts the transfer with
 * BeginDownload(0), which creates a DownloadClient wired to Completed, Cancelled and
 * ProgressChanged, and starts a 5-second timer that samples speed. Pause and cancel both call the
 * client's Cancel, so both end in Cancelled. There the m_Canceled flag decides between a pause,
 * which keeps the received byte count for a later BeginDownload, and a real cancel, which deletes
 * the file and closes with DialogResult false. On completion it can check the file's SHA1 against
 * FileSHA1, then closes with DialogResult true.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.IO;
using elneVik.Taskbar;

namespace elneVik
{
    /// <summary>
    /// Interaction logic for DownloadingWnd.xaml
    /// </summary>
    public partial class DownloadingWnd : Window
    {
        /// <summary>
        /// The running client, or null once Completed or Cancelled has run; several handlers use
        /// null to mean no transfer is active.
        /// </summary>
        DownloadClient m_DownloadClient;
        DispatcherTimer m_Timer;
        /// <summary>
        /// Byte count saved by Cancelled at pause time and passed to BeginDownload as the resume
        /// offset.
        /// </summary>
        long m_ReceivedBytes = 0;
        /// <summary>
        /// Byte count seen at the previous timer tick; the difference gives the bytes moved in the
        /// last interval.
        /// </summary>
        long m_LastReceivedBytes = 0;
        /// <summary>
        /// Bytes still to come, taken from the last progress event and used for the time-left
        /// estimate.
        /// </summary>
        long m_ToReceiveBytes = 0;
        /// <summary>
        /// Set by the cancel button and cleared by pause, so Cancelled can tell a real cancel from
        /// a pause.
        /// </summary>
        bool m_Canceled = false;
        bool m_IsPaused = false;
        BitmapImage m_BmpResume;
        BitmapImage m_BmpPause;
        /// <summary>
        /// Only created when RunningOnWin7, and SetTaskBarProgress and SetTaskBarStatus test the
        /// same condition before using it.
        /// </summary>
        ITaskbarList4 m_Win7TaskBar = null;


        public string DownloadUrl { get; set; }
        public string SaveFilePath { get; set; }
        public  System.Windows.Forms.NotifyIcon Notify { get; set; }
        public string FileSHA1 { get; set; }
        public bool FileVerified { get; set; }
        public bool NeedVerify { get; set; }

        /// <summary>
        /// Last formatted speed, written by timer_Tick and shown in the progress label; empty until
        /// the first tick.
        /// </summary>
        string m_SpeedString = String.Empty;

        public DownloadingWnd()
        {
            InitializeComponent();
            DownloadUrl = String.Empty;
            SaveFilePath = String.Empty;
            this.m_BmpPause = new BitmapImage();
            this.m_BmpPause.BeginInit();
            // OnLoad makes the whole bitmap load into memory at EndInit, so the image does not
            // keep its source open afterwards.
            this.m_BmpPause.CacheOption = BitmapCacheOption.OnLoad;
            this.m_BmpPause.UriSource = new Uri("/ipswDownloader;component/resources/Pause_Button.png", UriKind.RelativeOrAbsolute);
            this.m_BmpPause.EndInit();

            this.m_BmpResume = new BitmapImage();
            this.m_BmpResume.BeginInit();
            this.m_BmpResume.CacheOption = BitmapCacheOption.OnLoad;
            this.m_BmpResume.UriSource = new Uri("/ipswDownloader;component/resources/Play_Button.png", UriKind.RelativeOrAbsolute);
            this.m_BmpResume.EndInit();

            this.btnPauseResume.Content = this.m_BmpPause;
            this.btnPauseResume.Background = Brushes.Transparent;

            if (RunningOnWin7)
            {
                this.m_Win7TaskBar = (ITaskbarList4)new CTaskbarList();
                // HrInit must be called on the taskbar object before any other ITaskbarList method
                // is used.
                m_Win7TaskBar.HrInit();
                SetTaskBarStatus(TaskbarProgressBarStatus.NoProgress);
            }

            this.FileVerified = false;
        }

        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            Hyperlink link = sender as Hyperlink;
            if (link != null)
                System.Diagnostics.Process.Start(link.NavigateUri.ToString());
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Answering No leaves the download untouched.
            if (System.Windows.Forms.MessageBox.Show("Are you really want to cancel download ?", "ipswDownloader", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes)
            {
                m_Canceled = true;
                // With a running client, the cleanup is left to Cancelled, which BeginDownload
                // subscribes to the client's Cancelled event. With no client (paused, failed or
                // never started), Cancelled is called directly so the file is still deleted and
                // the window closed.
                if (m_DownloadClient != null)
                    m_DownloadClient.Cancel();
                else
                    this.Cancelled(sender, e);
            }
        }

        /// <summary>
        /// Builds a new client and a new timer on every call, including each resume; startPoint is
        /// the byte offset handed to Start.
        /// </summary>
        private void BeginDownload(long startPoint)
        {
            m_DownloadClient = new DownloadClient();
            m_DownloadClient.Complete += new EventHandler(this.Completed);
            m_DownloadClient.Cancelled += new EventHandler(this.Cancelled);
            m_DownloadClient.ProgressChanged += new System.EventHandler<DownloadClient.ProgressChangedEventArgs>(this.ProgressChanged);
            m_DownloadClient.Start(this.DownloadUrl, this.SaveFilePath, startPoint);

            m_Timer = new DispatcherTimer();
            // The 5-second interval must match the divisor in timer_Tick, or the speed figure is
            // wrong.
            m_Timer.Interval = TimeSpan.FromSeconds(5);
            m_Timer.Tick += new EventHandler(timer_Tick);
            m_Timer.Start();
            SetTaskBarStatus(TaskbarProgressBarStatus.Normal);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The length checks reject the empty defaults set in the constructor; when they fail,
            // no download starts and the window stays open with pause disabled.
            if ((DownloadUrl.Length > 5) && (SaveFilePath.Length > 5))
            {
                BeginDownload(0);
                System.Windows.Controls.Image img = new System.Windows.Controls.Image();
                img.Source = this.m_BmpPause;
                this.btnPauseResume.Content = img;
                this.btnPauseResume.ToolTip = "Pause downloading";
                this.btnPauseResume.IsEnabled = true;
            }
            else
            {
                this.btnPauseResume.IsEnabled = false;
            }
        }

        void timer_Tick(object sender, EventArgs e)
        {
            long receivedBytes = m_DownloadClient.BytesReceived;
            long delta = receivedBytes - m_LastReceivedBytes;
            m_LastReceivedBytes = receivedBytes;
            // Integer bytes per second, truncated. For example, a delta of 10,000 bytes gives
            // 2000, shown as "1.95 Kb/s".
            long speed = delta / 5; //, sample progress every ~5 seconds

            // The MB form starts at half a megabyte per second: a delta of 2,621,440 bytes gives
            // 524,288, shown as "0.50 Mb/s".
            if (speed >= 1024 * 1024 / 2)
            {
                m_SpeedString = this.GetMBString(speed) + "/s";
            }
            else if (speed >= 1000)
            {
                m_SpeedString = this.GetKBString(speed) + "/s";
            }
            else
            {
                m_SpeedString = speed.ToString() + " b/s";
            }

            // Skipped while speed is zero, which avoids dividing by zero. Example: 1,000,000 bytes
            // left at 2000 B/s gives 500 s, shown as "8 min 20 sec".
            if ((m_ToReceiveBytes > 0) && (speed > 0))
            {
                long toreceive = m_ToReceiveBytes / speed;
                long min = toreceive / 60;
                toreceive -= (min * 60);
                this.lblRemains.Content = "Time left: " + min.ToString() + " min " + toreceive.ToString() + " sec";
            }
        }
        /// <summary>
        /// Divides by 1024 and formats two decimals, then swaps a comma for a dot so cultures that
        /// use a comma separator still show "1.95 Kb".
        /// </summary>
        private string GetKBString(long bytes)
        {
            float kb = bytes / (float)1024;
            string str = kb.ToString("0.00") + " Kb";
            return str.Replace(',', '.');
        }
        private string GetMBString(long bytes)
        {
            float mb = bytes / (float)(1024 * 1024);
            string str = mb.ToString("0.00") + " Mb";
            return str.Replace(',', '.');
        }

        private void ProgressChanged(object sender, DownloadClient.ProgressChangedEventArgs e)
        {
            this.pbrProgress.Value = e.Progress;
            this.lblDownloaded.Content = "Received: " + this.GetMBString(e.BytesReceived) + " / " + this.GetMBString(e.TotalBytesToReceive) + "   (" + m_SpeedString + ")";
            // Stored for timer_Tick, which only updates the time-left label when this is positive.
            m_ToReceiveBytes = e.TotalBytesToReceive - e.BytesReceived;

            // Set taskbar progress
            SetTaskBarProgress(e.Progress);

            // Notify is optional; when it is set, its tooltip text mirrors the percentage.
            if (Notify != null)
            {
                Notify.Text = "Downloaded " + e.Progress.ToString() + "%";
            }
        }

        /// <summary>
        /// Clears the client and stops the timer before any verification, so a long hash cannot be
        /// interrupted by a timer tick reading a null client.
        /// </summary>
        private void Completed(object sender, EventArgs e)
        {
            SetTaskBarStatus(TaskbarProgressBarStatus.NoProgress);
            this.m_DownloadClient = null;
            m_Timer.Stop();
            this.btnCancel.IsEnabled = false;

            // Reset & check if needs to verify
            FileVerified = false;
            // Reads the checkbox itself rather than NeedVerify.
            if (this.chbCheckFile.IsChecked == true)
            {
                string result_sha1 = string.Empty;
                FileStream fs = new System.IO.FileStream(SaveFilePath, FileMode.Open, FileAccess.Read);
                try
                {
                    System.Security.Cryptography.SHA1 sha1 = new System.Security.Cryptography.SHA1CryptoServiceProvider();
                    byte[] hash = sha1.ComputeHash(fs);
                    // Produces lowercase hex with no dashes, and the comparison below is
                    // case-sensitive, so FileSHA1 must use the same form to match.
                    result_sha1 = BitConverter.ToString(hash).Replace("-", "").ToLower();
                    if (result_sha1 != FileSHA1)
                    {
                        System.Windows.Forms.MessageBox.Show("SHA1 verification failed. Firmware may be corrupted.\nPlease, re-download again.", "Firmware verification failed", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                    }
                    else
                    {
                        FileVerified = true;
                    }
                }
                finally
                {
                    // Closes the file even when hashing throws.
                    fs.Close();
                }
            }
            
            // Reached whether or not verification passed, so callers read FileVerified to know the
            // result.
            this.DialogResult = true;
            this.Close();
        }

        /// <summary>
        /// Runs for both pause and cancel. It saves the byte count before dropping the client,
        /// because the resume offset comes from it.
        /// </summary>
        private void Cancelled(object sender, EventArgs e)
        {
            if (m_DownloadClient != null)
                m_ReceivedBytes = m_DownloadClient.BytesReceived;
            this.m_DownloadClient = null;
            if (m_Timer != null)
                m_Timer.Stop();

            if (m_Canceled)
            {
                SetTaskBarStatus(TaskbarProgressBarStatus.NoProgress);
                try
                {
                    // A failed delete is ignored so the window still closes.
                    if (File.Exists(SaveFilePath))
                        File.Delete(SaveFilePath);
                }
                catch (Exception) { }

                this.DialogResult = false;
                this.Close();
            }
            else
                SetTaskBarStatus(TaskbarProgressBarStatus.Paused);
        }

        private void btnPauseResume_Click(object sender, RoutedEventArgs e)
        {
            // Toggles first, so the branch below acts on the new state.
            this.m_IsPaused = !this.m_IsPaused;

            if (!m_IsPaused)
            {
                SetTaskBarStatus(TaskbarProgressBarStatus.Normal);
                System.Windows.Controls.Image img = new System.Windows.Controls.Image();
                img.Source = this.m_BmpPause;
                this.btnPauseResume.Content = img;
                this.btnPauseResume.ToolTip = "Pause downloading";
                // Resumes from the offset saved by Cancelled.
                this.BeginDownload(this.m_ReceivedBytes);
            }
            else
            {
                System.Windows.Controls.Image img = new System.Windows.Controls.Image();
                img.Source = this.m_BmpResume;
                this.btnPauseResume.Content = img;
                this.btnPauseResume.ToolTip = "Resume downloading";
                // Cleared so the Cancelled handler treats this as a pause and does not delete the
                // file. A transfer that failed has no client left to stop.
                m_Canceled = false;
                if (m_DownloadClient != null)
                    m_DownloadClient.Cancel();
            }
        }

        #region Handle taskbar progress for Windows 7

        /// <summary>
        /// Windows 7 is NT version 6.1; any later NT version also compares as greater or equal.
        /// </summary>
        static bool RunningOnWin7
        {
            get
            {
                return (Environment.OSVersion.Platform == PlatformID.Win32NT) &&
                    (Environment.OSVersion.Version.CompareTo(new Version(6, 1)) >= 0);
            }
        }

        private void SetTaskBarProgress(int progress)
        {
            // Progress is reported out of 100; Convert.ToUInt32 throws if progress is negative.
            if (RunningOnWin7)
                m_Win7TaskBar.SetProgressValue(new System.Windows.Interop.WindowInteropHelper(this).Handle, Convert.ToUInt32(progress), 100);
        }

        private void SetTaskBarStatus(TaskbarProgressBarStatus status)
        {
            if (RunningOnWin7)
                m_Win7TaskBar.SetProgressState(new System.Windows.Interop.WindowInteropHelper(this).Handle, status);
        }

        private void chbCheckFile_Checked(object sender, RoutedEventArgs e)
        {
            // Mirrors the checkbox in NeedVerify for callers.
            NeedVerify = true;
        }

        private void chbCheckFile_Unchecked(object sender, RoutedEventArgs e)
        {
            NeedVerify = false;
        }

        #endregion
    }
}
