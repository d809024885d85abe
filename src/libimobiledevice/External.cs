/*
 * Declares the native libimobiledevice and libplist entry points, all Cdecl, that the device
 * wrappers call, plus the C runtime's free. Handles come back through out IntPtr and stay open
 * until their matching *_free call. A service client is made from a device handle and the port
 * that lockdownd_start_service returns once a handshake client is open, and it is freed before the
 * device. Strings and buffers that the libraries allocate are freed with free, and plist trees
 * with plist_free. DevicesAggregator walks the list from idevice_get_device_list pointer by
 * pointer and then hands it back to idevice_device_list_free.
 */
using System;
using System.Runtime.InteropServices;

namespace libimobiledevice
{
    /// <summary>
    /// The native functions of libimobiledevice 1.1 (libimobiledevice.dll) and libplist
    /// (libplist.dll) that the wrappers call. Every *_error_t is a 16-bit int: 0 is success.
    /// </summary>
    public static class External
    {
        const string LibiMobileDevice = "libimobiledevice.dll";
        const string LibPlist = "libplist.dll";
        /// <summary>
        /// The C runtime that the two DLLs allocate with; their strings and lists are freed here.
        /// </summary>
        const string LibC = "msvcrt.dll";

        /// <summary>
        /// Node types as libplist numbers them.
        /// </summary>
        public enum plist_type
        {
            /// <summary>
            /// Only the string type is declared; the result of plist_get_node_type can be compared
            /// with it before plist_get_string_val is called.
            /// </summary>
            PLIST_STRING = 3
        }

        /// <summary>
        /// Managed form of the installation proxy's status callback; the delegate passed to
        /// instproxy_uninstall must stay referenced while native code can still call it, or the
        /// garbage collector may reclaim it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void InstProxyStatusCallback(IntPtr operation, IntPtr status, IntPtr user_data);

        #region idevice
        /// <summary>
        /// count gives how many string pointers devices holds; the array and its strings are
        /// released together by idevice_device_list_free.
        /// </summary>
        [DllImport(LibiMobileDevice, CallingConvention = CallingConvention.Cdecl)]
        public static extern short idevice_get_device_list(out IntPtr devices, out int count);
        [DllImport(LibiMobileDevice, CallingConvention = CallingConvention.Cdecl)]
        public static extern short idevice_device_list_free(IntPtr devices);
        /// <summary>
        /// Plain string parameters are sent as ANSI, the DllImport default, unlike the path
        /// parameters below that are marked LPUTF8Str.
        /// </summary>
        [DllImport(LibiMobileDevice, CallingConvention = CallingConvention.Cdecl)]
        public static extern short idevice_new(out IntPtr device, string udid);
        [DllImport(LibiMobileDevice, CallingConvention = CallingConvention.Cdecl)]
        public static extern short idevice_free(IntPtr device);
        #endregion

        #region lockdownd
        /// <summary>
        /// label names this client to the device; the handshake must succeed before get_value or
        /// start_service can be used.
        /// </summary>
        [DllImport(LibiMobileDevice, CallingConvention = CallingConvention.Cdecl)]
        public static extern short lockdownd_client_new_with_handshake(IntPtr device, out IntPtr client, string label);
        [DllImport(LibiMobileDevice, CallingConvention = CallingConvention.Cdecl)]
        public static extern short lockdownd_client_free(IntPtr client);
        /// <summary>
        /// A null domain reads the global domain; value receives a plist node that the caller frees
        /// with plist_free.
        /// </summary>
        [DllImport(LibiMobileDevice, CallingConvention = CallingConvention.Cdecl)]
        public static extern short lockdownd_get_value(IntPtr client, string domain, string key, out IntPtr value);
        /// <summary>
        /// Starts the named service on the device and returns the port that the matching
        /// *_client_new call takes.
        /// </summary>
        [DllImport(LibiMobileDevice, CallingConvention = CallingConvention.Cdecl)]
        public static extern short lockdownd_start_service(IntPtr client, string service, out ushort port);
        #endregion

        #region afc
        [DllImport(LibiMobileDevice, CallingConvention = CallingConvention.Cdecl)]
        public static extern short afc_client_new(IntPtr device, ushort port, out IntPtr client);
        [DllImport(LibiMobileDevice, CallingConvention = CallingConvention.Cdecl)]
        public static extern short afc_client_new_from_house_arrest_client(IntPtr house_arrest, out IntPtr client);
        [DllImport(LibiMobileDevice, CallingConvention = CallingConvention.Cdecl)]
        public static extern short afc_client_free(IntPtr client);
        /// <summary>
        /// Fills list with a null-terminated array of UTF-8 entry names.
        /// </summary>
        [DllImport(LibiMobileDevice, CallingConvention = CallingConvention.Cdecl)]
        public static extern short afc_read_directory(IntPtr client, [MarshalAs(UnmanagedType.LPUTF8Str)] string dir, out IntPtr list);
        /// <summary>
        /// infolist holds key and value strings in turn, ended by a null.
        /// </summary>
        [DllImport(LibiMobileDevice, CallingConvention = CallingConvention.Cdecl)]
        public static extern short afc_get_file_info(IntPtr client, [MarshalAs(UnmanagedType.LPUTF8Str)] string path, out IntPtr infolist);
        [DllImport(LibiMobileDevice, CallingConvention = CallingConvention.Cdecl)]
        public static extern short afc_get_device_info_key(IntPtr client, string key, out IntPtr value);
        [DllImport(LibiMobileDevice, CallingConvention = CallingConvention.Cdecl)]
        public static extern short afc_file_open(IntPtr client, [MarshalAs(UnmanagedType.LPUTF8Str)] string path, uint mode, out ulong handle);
        /// <summary>
        /// Reads at most length bytes into data and reports the count in bytes_read, which can be
        /// fewer; length must not exceed data.Length, since the native side writes into the array's
        /// memory.
        /// </summary>
        [DllImport(LibiMobileDevice, CallingConvention = CallingConvention.Cdecl)]
        public static extern short afc_file_read(IntPtr client, ulong handle, byte[] data, uint length, out uint bytes_read);
        [DllImport(LibiMobileDevice, CallingConvention = CallingConvention.Cdecl)]
        public static extern short afc_file_close(IntPtr client, ulong handle);
        #endregion

        #region house_arrest
        [DllImport(LibiMobileDevice, CallingConvention = CallingConvention.Cdecl)]
        public static extern short house_arrest_client_new(IntPtr device, ushort port, out IntPtr client);
        /// <summary>
        /// Each sent command is answered through house_arrest_get_result;
        /// afc_client_new_from_house_arrest_client then opens the app's container over the same
        /// connection.
        /// </summary>
        [DllImport(LibiMobileDevice, CallingConvention = CallingConvention.Cdecl)]
        public static extern short house_arrest_send_command(IntPtr client, string command, string appid);
        [DllImport(LibiMobileDevice, CallingConvention = CallingConvention.Cdecl)]
        public static extern short house_arrest_get_result(IntPtr client, out IntPtr dict);
        [DllImport(LibiMobileDevice, CallingConvention = CallingConvention.Cdecl)]
        public static extern short house_arrest_client_free(IntPtr client);
        #endregion

        #region installation_proxy
        [DllImport(LibiMobileDevice, CallingConvention = CallingConvention.Cdecl)]
        public static extern short instproxy_client_new(IntPtr device, ushort port, out IntPtr client);
        [DllImport(LibiMobileDevice, CallingConvention = CallingConvention.Cdecl)]
        public static extern short instproxy_client_free(IntPtr client);
        /// <summary>
        /// result is a plist array with one dictionary per app; it is read with
        /// plist_array_get_item and plist_dict_get_item and freed once with plist_free.
        /// </summary>
        [DllImport(LibiMobileDevice, CallingConvention = CallingConvention.Cdecl)]
        public static extern short instproxy_browse(IntPtr client, IntPtr options, out IntPtr result);
        [DllImport(LibiMobileDevice, CallingConvention = CallingConvention.Cdecl)]
        public static extern short instproxy_uninstall(IntPtr client, string appid, IntPtr options, InstProxyStatusCallback status_cb, IntPtr user_data);
        [DllImport(LibiMobileDevice, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr instproxy_client_options_new();
        /// <summary>
        /// Takes key, value pairs closed by a null; this form passes one pair and the null.
        /// </summary>
        [DllImport(LibiMobileDevice, CallingConvention = CallingConvention.Cdecl)]
        public static extern void instproxy_client_options_add(IntPtr options, string key, string value, string end);
        [DllImport(LibiMobileDevice, CallingConvention = CallingConvention.Cdecl)]
        public static extern void instproxy_client_options_free(IntPtr options);
        #endregion

        #region springboard services, screenshotr
        [DllImport(LibiMobileDevice, CallingConvention = CallingConvention.Cdecl)]
        public static extern short sbservices_client_new(IntPtr device, ushort port, out IntPtr client);
        /// <summary>
        /// pngdata points to size bytes that the library allocated; they are copied into a byte[],
        /// the form FilesCache.CacheAppIcon takes, before free releases them.
        /// </summary>
        [DllImport(LibiMobileDevice, CallingConvention = CallingConvention.Cdecl)]
        public static extern short sbservices_get_icon_pngdata(IntPtr client, string bundleId, out IntPtr pngdata, out ulong size);
        [DllImport(LibiMobileDevice, CallingConvention = CallingConvention.Cdecl)]
        public static extern short sbservices_client_free(IntPtr client);
        [DllImport(LibiMobileDevice, CallingConvention = CallingConvention.Cdecl)]
        public static extern short screenshotr_client_new(IntPtr device, ushort port, out IntPtr client);
        /// <summary>
        /// imgdata and size follow the same copy-then-free pattern as the icon data above.
        /// </summary>
        [DllImport(LibiMobileDevice, CallingConvention = CallingConvention.Cdecl)]
        public static extern short screenshotr_take_screenshot(IntPtr client, out IntPtr imgdata, out ulong size);
        [DllImport(LibiMobileDevice, CallingConvention = CallingConvention.Cdecl)]
        public static extern short screenshotr_client_free(IntPtr client);
        #endregion

        #region libplist
        [DllImport(LibPlist, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint plist_array_get_size(IntPtr node);
        [DllImport(LibPlist, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr plist_array_get_item(IntPtr node, uint n);
        /// <summary>
        /// Nodes returned by the get_item calls belong to their parent, so only the root passed to
        /// plist_free is freed.
        /// </summary>
        [DllImport(LibPlist, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr plist_dict_get_item(IntPtr node, string key);
        [DllImport(LibPlist, CallingConvention = CallingConvention.Cdecl)]
        public static extern plist_type plist_get_node_type(IntPtr node);
        /// <summary>
        /// val receives a newly allocated UTF-8 string; read it as UTF-8, then release it with
        /// free.
        /// </summary>
        [DllImport(LibPlist, CallingConvention = CallingConvention.Cdecl)]
        public static extern void plist_get_string_val(IntPtr node, out IntPtr val);
        [DllImport(LibPlist, CallingConvention = CallingConvention.Cdecl)]
        public static extern void plist_free(IntPtr plist);
        #endregion

        #region C runtime
        [DllImport(LibC, CallingConvention = CallingConvention.Cdecl)]
        public static extern void free(IntPtr ptr);
        #endregion
    }
}
