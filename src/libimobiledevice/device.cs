using System;

namespace libimobiledevice
{
    /// <summary>
    /// An idevice_t opened for one UDID; the finalizer frees it.
    /// </summary>
    public class device
    {
        IntPtr m_Device = IntPtr.Zero;

        public device(string udid)
        {
            External.idevice_new(out m_Device, udid);
        }

        ~device()
        {
            if (m_Device != IntPtr.Zero)
                External.idevice_free(m_Device);
        }

        public IntPtr ToPointer()
        {
            return m_Device;
        }
    }
}
