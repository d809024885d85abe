/*
 * Shows a window that downloads a zip archive from InfoUrl when it loads, pulls out the English
 * ReadMe.rtf entry and displays it in the rich text box. Window_Loaded first calls DownloadInfo,
 * which copies the whole response into the shared m_InfoStream and rewinds it. It then scans the
 * archive's entries and copies the matching one into a new memory stream. Errors in either step
 * are shown in a message box, and if no entry was copied an empty document is loaded. InfoUrl must
 * be set before the window loads.
 */
using System;
using System.IO;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using ICSharpCode.SharpZipLib.Tar;
using ICSharpCode.SharpZipLib.Zip;

namespace elneVik
{
	/// <summary>
	/// Interaction logic for appleinfownd.xaml
	/// </summary>
	public partial class AppleInfoWnd : System.Windows.Window
	{
		/// <summary>
		/// Stays null if the request fails before a response is read, which Window_Loaded checks
		/// before unzipping.
		/// </summary>
		private System.IO.MemoryStream m_InfoStream = null;
		public AppleInfoWnd()
		{
			this.InitializeComponent();
		}

		public string InfoUrl { get; set; }

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			DownloadInfo();
			System.IO.MemoryStream infoStream = new System.IO.MemoryStream();
			if (m_InfoStream != null)
			{
				try
				{
					using (ZipInputStream infoZipStream = new ZipInputStream(m_InfoStream))
					{
						ZipEntry theEntry = null;
						while ((theEntry = infoZipStream.GetNextEntry()) != null)
						{
							// Both separator forms are accepted, and the break means only the
							// first match is copied.
							if ((theEntry.Name == "en\\ReadMe.rtf") || (theEntry.Name == "en/ReadMe.rtf" ))
							{
								if (theEntry.Version > theEntry.VersionMadeBy)
								{
									// When the version needed to extract is higher than
									// VersionMadeBy, reflection writes VersionMadeBy into the
									// entry's private versionToExtract field.
									typeof(ZipEntry).GetField("versionToExtract", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(theEntry, (UInt16)theEntry.VersionMadeBy);
								}
								byte[] fileData = new byte[4096];
								int bytesRead = 0;
								while ((bytesRead = infoZipStream.Read(fileData, 0, fileData.Length)) > 0)
								{
									infoStream.Write(fileData, 0, bytesRead);
								}
								// Rewound so UpdateRTFText reads from the start.
								infoStream.Position = 0;
								break;
							}
						}
					}
				}
				catch (System.Exception ee)
				{
					System.Windows.Forms.MessageBox.Show(ee.Message);
				}
			}

			UpdateRTFText(infoStream);
		}

		private void DownloadInfo()
		{
			try
			{
				Uri infoUri = new Uri(InfoUrl);

				HttpWebRequest infoRequest = WebRequest.Create(infoUri) as HttpWebRequest;
				infoRequest.Method = "GET";
				infoRequest.Proxy.Credentials = CredentialCache.DefaultCredentials;

				using (HttpWebResponse infoResponse = infoRequest.GetResponse() as HttpWebResponse)
				{
					using (Stream infoStream = infoResponse.GetResponseStream())
					{
						m_InfoStream = new System.IO.MemoryStream();
						int bytesRead = 0;
						byte[] buffer = new byte[2048];
						while ((bytesRead = infoStream.Read(buffer, 0, buffer.Length)) > 0)
						{
							m_InfoStream.Write(buffer, 0, bytesRead);
						}
						m_InfoStream.Position = 0;
					}
				}
			}
			catch (System.Exception se)
			{
				System.Windows.Forms.MessageBox.Show(se.Message);
			}
		}

		private void UpdateRTFText(System.IO.Stream rtfStream)
		{
			richTextBox1.SelectAll();
			// With everything selected, loading replaces the whole document, and the selection is
			// then collapsed to its start.
			richTextBox1.Selection.Load(rtfStream, DataFormats.Rtf);
			richTextBox1.Selection.Select(richTextBox1.Selection.Start, richTextBox1.Selection.Start);
		}

		private void button1_Click(object sender, RoutedEventArgs e)
		{
			this.Close();
		}
	}
}
