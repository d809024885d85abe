using System;
using System.IO;
using System.Net;
using System.Threading;

namespace elneVik
{
    /// <summary>
    /// Downloads one URL into a file on a worker thread. Byte counts run from the start of the
    /// file, so a transfer started at a saved offset goes on where the last one stopped. Events
    /// reach the handlers on the synchronization context that called Start, or directly on the
    /// worker thread where there is none.
    /// </summary>
    public class DownloadClient
    {
        public class ProgressChangedEventArgs : EventArgs
        {
            public ProgressChangedEventArgs(long bytesReceived, long totalBytesToReceive)
            {
                BytesReceived = bytesReceived;
                TotalBytesToReceive = totalBytesToReceive;
                Progress = (totalBytesToReceive > 0) ? (int)(bytesReceived * 100 / totalBytesToReceive) : 0;
            }

            /// <summary>
            /// Whole percent of the file received.
            /// </summary>
            public int Progress { get; private set; }
            public long BytesReceived { get; private set; }
            public long TotalBytesToReceive { get; private set; }
        }

        public event EventHandler Complete;
        public event EventHandler Cancelled;
        public event EventHandler<ProgressChangedEventArgs> ProgressChanged;

        SynchronizationContext m_Context;
        HttpWebRequest m_Request;
        volatile bool m_Cancel = false;
        long m_BytesReceived = 0;

        /// <summary>
        /// Bytes of the file written so far, counted from its start.
        /// </summary>
        public long BytesReceived
        {
            get { return Interlocked.Read(ref m_BytesReceived); }
        }

        /// <summary>
        /// From a startPoint above 0 only the rest is asked for, with a Range request, and written
        /// on at that offset in the existing file.
        /// </summary>
        public void Start(string url, string path, long startPoint)
        {
            m_Context = SynchronizationContext.Current;
            m_BytesReceived = startPoint;
            m_Request = (HttpWebRequest)WebRequest.Create(new Uri(url));
            if (startPoint > 0)
                m_Request.AddRange(startPoint);

            Thread worker = new Thread(() => Download(path, startPoint));
            worker.IsBackground = true;
            worker.Start();
        }

        /// <summary>
        /// Stops the transfer; Cancelled follows once the file is closed.
        /// </summary>
        public void Cancel()
        {
            m_Cancel = true;
            m_Request.Abort();
        }

        private void Download(string path, long startPoint)
        {
            bool completed = false;
            try
            {
                using (HttpWebResponse response = (HttpWebResponse)m_Request.GetResponse())
                using (Stream responseStream = response.GetResponseStream())
                using (FileStream file = new FileStream(path, startPoint > 0 ? FileMode.OpenOrCreate : FileMode.Create, FileAccess.Write))
                {
                    file.Position = startPoint;
                    long total = startPoint + response.ContentLength;
                    byte[] buffer = new byte[64 * 1024];
                    int size;
                    while (!m_Cancel && (size = responseStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        file.Write(buffer, 0, size);
                        long received = Interlocked.Add(ref m_BytesReceived, size);
                        Raise(() => { if (ProgressChanged != null) ProgressChanged(this, new ProgressChangedEventArgs(received, total)); });
                    }
                    completed = !m_Cancel;
                }
            }
            catch (Exception)
            {
                // A failed request or read ends like a cancel; the bytes written stay in the file.
            }

            if (completed)
                Raise(() => { if (Complete != null) Complete(this, EventArgs.Empty); });
            else
                Raise(() => { if (Cancelled != null) Cancelled(this, EventArgs.Empty); });
        }

        private void Raise(Action handler)
        {
            if (m_Context != null)
                m_Context.Post(state => handler(), null);
            else
                handler();
        }
    }
}
