/*
 * Runs DownloadClient against a TestServer that serves 300 KiB of seeded random bytes into a temp
 * file. Each test waits on one event, which either the Complete or the Cancelled handler sets. The
 * tests cover a whole download, a cancel followed by a resume from BytesReceived, and a server
 * error. xUnit makes a new instance for each test, so the event and the temp file are per test,
 * and Dispose deletes the file.
 */
using System;
using System.IO;
using System.Threading;
using elneVik;
using Xunit;

namespace ipswDownloader.Tests
{
    public class DownloadClientTests : IDisposable
    {
        readonly byte[] m_Data = new byte[300 * 1024];
        /// <summary>
        /// GetTempFileName creates an empty file, so each download writes into a file that already
        /// exists.
        /// </summary>
        readonly string m_Path = Path.GetTempFileName();
        readonly ManualResetEventSlim m_Ended = new ManualResetEventSlim();

        public DownloadClientTests()
        {
            // Seed 7 fills the buffer the same way on every run.
            new Random(7).NextBytes(m_Data);
        }

        public void Dispose()
        {
            File.Delete(m_Path);
        }

        DownloadClient Client(Action<string> ended)
        {
            // With no synchronization context the events come straight from the worker thread,
            // so a handler's Cancel stops the transfer before the next read.
            SynchronizationContext.SetSynchronizationContext(null);
            DownloadClient client = new DownloadClient();
            client.Complete += (s, e) => { ended("Complete"); m_Ended.Set(); };
            client.Cancelled += (s, e) => { ended("Cancelled"); m_Ended.Set(); };
            return client;
        }

        [Fact]
        public void WholeDownload_RaisesProgressAndComplete()
        {
            string end = null;
            int lastProgress = -1;
            DownloadClient client = Client(e => end = e);
            client.ProgressChanged += (s, e) => lastProgress = e.Progress;
            using (TestServer server = new TestServer(context => TestServer.Serve(context, m_Data)))
            {
                client.Start(server.Url + "fw.ipsw", m_Path, 0);
                // Wait gives false after 10 seconds with no end event, so the test fails instead
                // of hanging.
                Assert.True(m_Ended.Wait(10000));
            }

            Assert.Equal("Complete", end);
            Assert.Equal(100, lastProgress);
            Assert.Equal(m_Data.Length, client.BytesReceived);
            Assert.Equal(m_Data, File.ReadAllBytes(m_Path));
        }

        [Fact]
        public void CancelThenStartAtBytesReceived_GivesTheSameFile()
        {
            string end = null;
            DownloadClient first = Client(e => end = e);
            // Cancelling in the first progress event stops the transfer partway. The file length
            // must then equal BytesReceived, which is the offset the second client resumes from.
            first.ProgressChanged += (s, e) => first.Cancel();
            using (TestServer server = new TestServer(context => TestServer.Serve(context, m_Data)))
            {
                first.Start(server.Url + "fw.ipsw", m_Path, 0);
                Assert.True(m_Ended.Wait(10000));
                Assert.Equal("Cancelled", end);
                Assert.InRange(first.BytesReceived, 1, m_Data.Length - 1);
                Assert.Equal(first.BytesReceived, new FileInfo(m_Path).Length);

                // Without the reset, the wait below would return at once on the first client's
                // signal.
                m_Ended.Reset();
                long total = 0;
                DownloadClient second = Client(e => end = e);
                second.ProgressChanged += (s, e) => total = e.TotalBytesToReceive;
                // TestServer answers the Range with the rest of the data. TotalBytesToReceive is
                // still expected to be the whole 307200 bytes, not the remainder.
                second.Start(server.Url + "fw.ipsw", m_Path, first.BytesReceived);
                Assert.True(m_Ended.Wait(10000));
                Assert.Equal(m_Data.Length, total);
            }

            Assert.Equal("Complete", end);
            Assert.Equal(m_Data, File.ReadAllBytes(m_Path));
        }

        [Fact]
        public void FailingServer_EndsInCancelled()
        {
            string end = null;
            DownloadClient client = Client(e => end = e);
            // A 500 with no body is expected to end in Cancelled, not Complete.
            using (TestServer server = new TestServer(context => context.Response.StatusCode = 500))
            {
                client.Start(server.Url + "fw.ipsw", m_Path, 0);
                Assert.True(m_Ended.Wait(10000));
            }

            Assert.Equal("Cancelled", end);
        }
    }
}
