using System;
using System.IO;
using System.Net;
using System.Windows.Media.Imaging;

namespace elneVik
{
    /// <summary>
    /// Device pictures and application icons, kept in a folder under the user's local application
    /// data so each is fetched once.
    /// </summary>
    public class FilesCache
    {
        static FilesCache m_Instance;
        string m_Folder;

        public static FilesCache Instance
        {
            get
            {
                if (m_Instance == null)
                    m_Instance = new FilesCache();
                return m_Instance;
            }
        }

        FilesCache()
        {
            m_Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ipswDownloader", "Cache");
            Directory.CreateDirectory(m_Folder);
        }

        /// <summary>
        /// Downloads the picture on first use; null where it cannot be had.
        /// </summary>
        public BitmapImage GetDeviceImage(string url)
        {
            string path = Path.Combine(m_Folder, Path.GetFileName(new Uri(url).LocalPath));
            try
            {
                if (!File.Exists(path))
                {
                    using (WebClient client = new WebClient())
                    {
                        File.WriteAllBytes(path, client.DownloadData(url));
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }
            return LoadImage(path);
        }

        /// <summary>
        /// The icon cached for the app, or null.
        /// </summary>
        public BitmapImage GetAppIcon(string appId)
        {
            string path = Path.Combine(m_Folder, appId + ".png");
            return File.Exists(path) ? LoadImage(path) : null;
        }

        public void CacheAppIcon(string appId, byte[] png)
        {
            File.WriteAllBytes(Path.Combine(m_Folder, appId + ".png"), png);
        }

        /// <summary>
        /// Read at once, so the file is not held open; null where it is not an image.
        /// </summary>
        static BitmapImage LoadImage(string path)
        {
            try
            {
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.UriSource = new Uri(path);
                image.EndInit();
                return image;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
