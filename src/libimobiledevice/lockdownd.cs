using System;

namespace libimobiledevice
{
    /// <summary>
    /// A lockdown session on a device, opened with handshake; close frees it.
    /// </summary>
    public class lockdownd
    {
        /// <summary>
        /// Native results are cast straight to this enum, so the values match the native codes.
        /// </summary>
        public enum lockdown_error : short
        {
            LOCKDOWN_E_SUCCESS = 0
        }

        IntPtr m_Client = IntPtr.Zero;

        public lockdownd(device dev, string label)
        {
            External.lockdownd_client_new_with_handshake(dev.ToPointer(), out m_Client, label);
        }

        public lockdown_error start_service(string service, out ushort port)
        {
            return (lockdown_error)External.lockdownd_start_service(m_Client, service, out port);
        }

        /// <summary>
        /// One of the main lockdown values as a string; null when it is missing or not a string.
        /// </summary>
        public string get_value(string key)
        {
            string result = null;
            IntPtr node;
            if (External.lockdownd_get_value(m_Client, null, key, out node) == 0 && node != IntPtr.Zero)
            {
                if (External.plist_get_node_type(node) == External.plist_type.PLIST_STRING)
                {
                    IntPtr val;
                    External.plist_get_string_val(node, out val);
                    result = Utils.MarshalNativeUTF8StrManaged(val);
                }
                External.plist_free(node);
            }
            return result;
        }

        /// <summary>
        /// The handle is zeroed after freeing, so a second call frees nothing.
        /// </summary>
        public void close()
        {
            if (m_Client != IntPtr.Zero)
            {
                External.lockdownd_client_free(m_Client);
                m_Client = IntPtr.Zero;
            }
        }
    }
}
