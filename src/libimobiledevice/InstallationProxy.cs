/*
 * Opens a lockdown session on a device, starts the springboard services and installation proxy
 * services through it, and keeps a native client for each. CollectApplications browses user
 * applications through the installation proxy and turns each plist entry into an iAppInfo. Icons
 * come from FilesCache, or from springboard on a cache miss, and are then cached.
 * UninstallApplication removes an app by its bundle identifier, and ret keeps the last
 * installation proxy result. Close frees the native handles; the finalizer calls it too, and
 * zeroing each field lets repeated calls do nothing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using libimobiledevice;
using elneVik;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

using System.IO;

namespace libimobiledevice
{
    /// <summary>
    /// Wraps the device's installation proxy and springboard services clients; Close frees both
    /// clients and the lockdown session.
    /// </summary>
    public class InstallationProxy
    {
        #region Managed types
        /// <summary>
        /// Short-backed so the native return codes can be cast straight into it.
        /// </summary>
        public enum instproxy_error : short
        {
            INSTPROXY_E_SUCCESS = 0,
            INSTPROXY_E_INVALID_ARG = -1,
            INSTPROXY_E_PLIST_ERROR = -2,
            INSTPROXY_E_CONN_FAILED = -3,
            INSTPROXY_E_OP_IN_PROGRESS = -4,
            INSTPROXY_E_OP_FAILED = -5,
            INSTPROXY_E_UNKNOWN_ERROR = -256
        }

        public class iAppInfo 
        {
            public string AppID { get; set; }
            public string Name { get; set; }
            public string Version { get; set; }
            public BitmapImage Image { get; set; }
            public string Path { get; set; }
            public Int64 Size { get; set; }
        }
        #endregion
        #region Class members
        /// <summary>
        /// Last installation proxy result; it stays SUCCESS (0) when the proxy service fails to
        /// start, because it is then never assigned.
        /// </summary>
        instproxy_error ret;
        lockdownd lock_service;
        /// <summary>
        /// Both handles stay IntPtr.Zero if their service fails to start; Close and the icon lookup
        /// test for that.
        /// </summary>
        IntPtr instpClient = IntPtr.Zero;
        IntPtr sbsClient = IntPtr.Zero;
        /// <summary>
        /// Filled by CollectApplications, which only appends, so calling it twice lists each app
        /// twice.
        /// </summary>
        List<iAppInfo> _Applications = new List<iAppInfo>();

        #endregion
        #region Class methods
        public InstallationProxy(device dev)
        {
            lock_service = new lockdownd(dev, "applications");

            UInt16 service_port = 0;
            // If springboard fails to start, sbsClient stays zero and icons can only come from the
            // cache.
            lockdownd.lockdown_error ret = lock_service.start_service("com.apple.springboardservices", out service_port);
            if (ret == lockdownd.lockdown_error.LOCKDOWN_E_SUCCESS)
                External.sbservices_client_new(dev.ToPointer(), service_port, out sbsClient);
            
            // The same service_port variable is reused for the second service.
            ret = lock_service.start_service("com.apple.mobile.installation_proxy", out service_port);
            if (ret == lockdownd.lockdown_error.LOCKDOWN_E_SUCCESS)
                this.ret = (instproxy_error)External.instproxy_client_new(dev.ToPointer(), service_port, out instpClient);
        }
        ~InstallationProxy()
        {
            Close();
        }
        public void Close()
        {
            if (instpClient != IntPtr.Zero)
            {
                External.instproxy_client_free(instpClient);
                instpClient = IntPtr.Zero;
            }
            if (sbsClient != IntPtr.Zero)
            {
                External.sbservices_client_free(sbsClient);
                sbsClient = IntPtr.Zero;
            }
            if (lock_service != null)
            {
                lock_service.close();
                lock_service = null;
            }
        }

        public void CollectApplications()
        {
            IntPtr client_opts = External.instproxy_client_options_new();
            // Restricts the browse to user-installed applications.
            External.instproxy_client_options_add(client_opts, "ApplicationType", "User", null);

            IntPtr native_result;
            ret = (instproxy_error)External.instproxy_browse(instpClient, client_opts, out native_result);
            // The options are only needed for the browse call and are freed right after it.
            External.instproxy_client_options_free(client_opts);

            // On failure the application list is left unchanged.
            if (ret == instproxy_error.INSTPROXY_E_SUCCESS)
            {
                uint cnt = External.plist_array_get_size(native_result);
                for (uint i = 0; i < cnt; i++) 
                {
                    IntPtr app_node = External.plist_array_get_item(native_result, i);
                    // A missing key gives a zero node, which GetPlistNodeStrVal turns into an
                    // empty string.
                    IntPtr ident_node = External.plist_dict_get_item(app_node, "CFBundleIdentifier");
                    IntPtr display_node = External.plist_dict_get_item(app_node, "CFBundleDisplayName");
                    IntPtr ver_node = External.plist_dict_get_item(app_node, "CFBundleVersion");
                    IntPtr path_node = External.plist_dict_get_item(app_node, "Path");

                    iAppInfo info = new iAppInfo();
                    info.AppID = GetPlistNodeStrVal(ident_node);
                    info.Name = GetPlistNodeStrVal(display_node);
                    info.Version = GetPlistNodeStrVal(ver_node);
                    // The cache is tried first; springboard is asked only on a miss and only when
                    // its client exists.
                    info.Image = FilesCache.Instance.GetAppIcon(info.AppID);
                    info.Path = GetPlistNodeStrVal(path_node);

                    if (info.Image == null && sbsClient != IntPtr.Zero)
                    {
                        try
                        {
                            IntPtr native_data = IntPtr.Zero;
                            UInt64 outdata_sz = 0;
                            short icon_result = External.sbservices_get_icon_pngdata(sbsClient, info.AppID, out native_data, out outdata_sz);
                            if (icon_result == 0)
                            {
                                // The PNG bytes are copied into managed memory and the native
                                // buffer freed, then stored in the cache; the image is reloaded
                                // through the cache so every icon comes from the same place.
                                byte[] managedData = new byte[outdata_sz];
                                Marshal.Copy(native_data, managedData, 0, (int)outdata_sz);
                                External.free(native_data);
                                FilesCache.Instance.CacheAppIcon(info.AppID, managedData);
                                // Repeat the request
                                info.Image = FilesCache.Instance.GetAppIcon(info.AppID);
                            }
                        }
                        catch (Exception) { }
                    }

                    this._Applications.Add(info);
                }
            }
            External.plist_free(native_result);
        }

        public List<iAppInfo> Applications
        {
            get { return _Applications; }
        }
        /// <summary>
        /// Returns an empty string for a zero node or a node that is not a string.
        /// </summary>
        string GetPlistNodeStrVal(IntPtr val_node)
        {
            IntPtr ptrVal;
            string result = String.Empty;
            if (val_node != IntPtr.Zero && External.plist_get_node_type(val_node) == External.plist_type.PLIST_STRING)
            {
                External.plist_get_string_val(val_node, out ptrVal);
                result = Utils.MarshalNativeUTF8StrManaged(ptrVal);
                // The node belongs to the browse result, freed with it; only the string copy is ours.
                External.free(ptrVal);
            }
            return result;
        }

        public bool UninstallApplication(string appId, External.InstProxyStatusCallback statusDelegate)
        {
            // statusDelegate is passed to the native uninstall call; the method returns true only
            // when the result is SUCCESS.
            ret = (instproxy_error)External.instproxy_uninstall(instpClient, appId, IntPtr.Zero, statusDelegate, IntPtr.Zero);
            return (ret == instproxy_error.INSTPROXY_E_SUCCESS);
        }
        #endregion

    }
}
