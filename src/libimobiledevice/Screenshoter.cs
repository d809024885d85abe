/*
 * Opens a lockdown session labelled "screenshot" and asks it to start the screenshotr service,
 * which returns a port. It then closes that session and connects a screenshotr client on the port.
 * The client takes the screen as TIFF bytes, which are copied into managed memory and decoded. Any
 * failed step gives null.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;

namespace libimobiledevice
{
    /// <summary>
    /// Takes the device's screen through the screenshot service.
    /// </summary>
    public class Screenshoter
    {
        device m_Device;

        public Screenshoter(device dev)
        {
            m_Device = dev;
        }

        /// <summary>
        /// The screen decoded from the service's TIFF data, or null where a step fails.
        /// </summary>
        public BitmapSource TakeScreenshot()
        {
            lockdownd lock_service = new lockdownd(m_Device, "screenshot");
            ushort port = 0;
            lockdownd.lockdown_error ret = lock_service.start_service("com.apple.mobile.screenshotr", out port);
            // The session is only needed to get the port, so it is closed before the client
            // connects, even when start_service failed.
            lock_service.close();

            IntPtr client;
            // This return comes before the try, so the finally does not run and nothing is freed
            // when no client was made.
            if (ret != lockdownd.lockdown_error.LOCKDOWN_E_SUCCESS || External.screenshotr_client_new(m_Device.ToPointer(), port, out client) != 0)
                return null;
            try
            {
                IntPtr imgData;
                ulong size;
                if (External.screenshotr_take_screenshot(client, out imgData, out size) != 0)
                    return null;
                byte[] tiff = new byte[size];
                Marshal.Copy(imgData, tiff, 0, (int)size);
                // OnLoad decodes the whole stream here, so the returned frame no longer needs the
                // MemoryStream.
                TiffBitmapDecoder decoder = new TiffBitmapDecoder(new MemoryStream(tiff), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                return decoder.Frames[0];
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                // Runs on success, on a failed capture and on a decode exception alike.
                External.screenshotr_client_free(client);
            }
        }
    }
}
