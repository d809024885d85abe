/*
 * Turns a NUL-terminated native UTF-8 string into a managed one. It scans for the terminator,
 * copies that many bytes and decodes them.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace libimobiledevice
{
    public static class Utils
    {
        /// <summary>
        /// The UTF-8 C string at nativeStr, or null for IntPtr.Zero.
        /// </summary>
        public static string MarshalNativeUTF8StrManaged(IntPtr nativeStr)
        {
            if (nativeStr == IntPtr.Zero)
                return null;
            int length = 0;
            // For the bytes 'h','i',0 the length is 2, giving "hi".
            while (Marshal.ReadByte(nativeStr, length) != 0)
                length++;
            byte[] bytes = new byte[length];
            Marshal.Copy(nativeStr, bytes, 0, length);
            return Encoding.UTF8.GetString(bytes);
        }
    }
}
