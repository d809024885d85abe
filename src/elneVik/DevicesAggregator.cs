using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using libimobiledevice;

namespace elneVik
{
    /// <summary>
    /// Keeps one iDeviceInfo for each connected device.
    /// </summary>
    public class DevicesAggregator
    {
        List<iDeviceInfo> m_Devices = new List<iDeviceInfo>();

        public List<iDeviceInfo> Devices
        {
            get { return m_Devices; }
        }

        /// <summary>
        /// Adds the devices connected since the last search and drops those gone; a failed read of
        /// the list counts as no device connected.
        /// </summary>
        public void SearchForChanges()
        {
            List<string> udids = new List<string>();
            IntPtr list;
            int count;
            if (External.idevice_get_device_list(out list, out count) == 0)
            {
                for (int i = 0; i < count; i++)
                    udids.Add(Utils.MarshalNativeUTF8StrManaged(Marshal.ReadIntPtr(list, i * IntPtr.Size)));
                External.idevice_device_list_free(list);
            }

            m_Devices.RemoveAll(dev => !udids.Contains(dev.UDID));
            foreach (string udid in udids)
            {
                if (!m_Devices.Exists(dev => dev.UDID == udid))
                    m_Devices.Add(new iDeviceInfo(udid));
            }
        }
    }
}
