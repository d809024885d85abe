/*
 * A window that, on load, fills three rich text boxes with RTF documents embedded in the
 * ipswDownloader assembly's resources folder: help, credits and DFU text. Its buttons close the
 * window or start an update check through AppUpdater, and clicked hyperlinks are opened outside
 * the application.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace elneVik {
    public partial class CreditsWnd : Window {
        public CreditsWnd() {
            InitializeComponent();
        }

        /// <summary>
        /// Each box is filled the same way: SelectAll makes the selection span the whole document,
        /// so Selection.Load replaces all existing content with the resource's RTF stream.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e) {
            System.Uri helpFile = new System.Uri("/ipswDownloader;component/resources/Help.rtf", System.UriKind.RelativeOrAbsolute);
            System.Windows.Resources.StreamResourceInfo helpStream = System.Windows.Application.GetResourceStream(helpFile);
            this.richTextBox2.SelectAll();
            this.richTextBox2.Selection.Load(helpStream.Stream, System.Windows.DataFormats.Rtf);
            // Collapsing the selection to its own start leaves no text highlighted after the load.
            this.richTextBox2.Selection.Select(this.richTextBox2.Selection.Start, this.richTextBox2.Selection.Start);

            System.Uri creditsFile = new System.Uri("/ipswDownloader;component/resources/Credits.rtf", System.UriKind.RelativeOrAbsolute);
            System.Windows.Resources.StreamResourceInfo creditsStream = System.Windows.Application.GetResourceStream(creditsFile);
            this.richTextBox1.SelectAll();
            this.richTextBox1.Selection.Load(creditsStream.Stream, System.Windows.DataFormats.Rtf);
            this.richTextBox1.Selection.Select(this.richTextBox1.Selection.Start, this.richTextBox1.Selection.Start);

            System.Uri dfuFile = new System.Uri("/ipswDownloader;component/resources/DFU.rtf", System.UriKind.RelativeOrAbsolute);
            System.Windows.Resources.StreamResourceInfo dfuStream = System.Windows.Application.GetResourceStream(dfuFile);
            this.richTextBox3.SelectAll();
            this.richTextBox3.Selection.Load(dfuStream.Stream, System.Windows.DataFormats.Rtf);
            this.richTextBox3.Selection.Select(this.richTextBox3.Selection.Start, this.richTextBox3.Selection.Start);
        }

        private void button1_Click(object sender, RoutedEventArgs e) {
            Close();
        }

        private void btnUpdate_Click(object sender, RoutedEventArgs e) {
            AppUpdater.CheckForUpdate(this, false);
        }

        private void Hyperlink_Click(object sender, RoutedEventArgs e) {
            // The sender is checked, so a click raised by anything other than a Hyperlink does
            // nothing.
            Hyperlink l = sender as Hyperlink;
            if (l != null) {
                // The link's URI string is passed to Process.Start rather than navigated inside
                // the window.
                System.Diagnostics.Process.Start(l.NavigateUri.ToString());
            }
        }
    }
}
