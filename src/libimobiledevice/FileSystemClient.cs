/*
 * Wraps a native AFC client so a connected device's files can be listed, inspected and copied to a
 * local path. A constructor makes the client in one of two ways: by starting the AFC service
 * through a lockdown session, either its own or one passed in, or through house arrest for one
 * app's container. Every other method uses that client handle, and the finalizer frees it.
 * CollectFilesInfo lists a directory and calls FillFileInfo per entry, which decodes the native
 * key/value list. SaveFile runs the copy with a progress dialog on a worker thread and waits for
 * it, and each native call overwrites a shared last-status field.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;

namespace libimobiledevice
{
    public class FileSystemClient
    {
        /// <summary>
        /// Fields the device does not report keep their defaults: Size 0, Time DateTime.MinValue
        /// and IsDirectory false.
        /// </summary>
        public struct FileInfo
        {
            public string Name;
            public string Path;
            public bool IsDirectory;
            public long Size;
            public DateTime Time;
        }
        #region AFC Commands http://www.theiphonewiki.com/wiki/index.php?title=AFC2#Constants
        /// <summary>
        /// Native AFC status codes, cast from the library's integer results; no member exists for
        /// 24 through 29, so such a code casts to an unnamed value.
        /// </summary>
        public enum afc_error : short
        {
            AFC_E_SUCCESS = 0,
            AFC_E_UNKNOWN_ERROR = 1,
            AFC_E_OP_HEADER_INVALID = 2,
            AFC_E_NO_RESOURCES = 3,
            AFC_E_READ_ERROR = 4,
            AFC_E_WRITE_ERROR = 5,
            AFC_E_UNKNOWN_PACKET_TYPE = 6,
            AFC_E_INVALID_ARG = 7,
            AFC_E_OBJECT_NOT_FOUND = 8,
            AFC_E_OBJECT_IS_DIR = 9,
            AFC_E_PERM_DENIED = 10,
            AFC_E_SERVICE_NOT_CONNECTED = 11,
            AFC_E_OP_TIMEOUT = 12,
            AFC_E_TOO_MUCH_DATA = 13,
            AFC_E_END_OF_DATA = 14,
            AFC_E_OP_NOT_SUPPORTED = 15,
            AFC_E_OBJECT_EXISTS = 16,
            AFC_E_OBJECT_BUSY = 17,
            AFC_E_NO_SPACE_LEFT = 18,
            AFC_E_OP_WOULD_BLOCK = 19,
            AFC_E_IO_ERROR = 20,
            AFC_E_OP_INTERRUPTED = 21,
            AFC_E_OP_IN_PROGRESS = 22,
            AFC_E_INTERNAL_ERROR = 23,

            AFC_E_MUX_ERROR = 30,
            AFC_E_NO_MEM = 31,
            AFC_E_NOT_ENOUGH_DATA = 32,
            AFC_E_DIR_NOT_EMPTY = 33,
        }
        /// <summary>
        /// Passed as a uint to afc_file_open; CopyFileWithProgress opens its source with the
        /// read-only mode.
        /// </summary>
        public enum afc_file_mode : uint
        {
            AFC_FOPEN_RDONLY = 1,
            AFC_FOPEN_RW = 2,
            AFC_FOPEN_WRONLY = 3,
            AFC_FOPEN_WR = 4,
            AFC_FOPEN_APPEND = 5,
            AFC_FOPEN_RDAPPEND = 6
        }
        #endregion

        /// <summary>
        /// Set only by the device-service constructor; both stay 0 with the app-container
        /// constructor or when the device's value does not parse.
        /// </summary>
        public long TotalCapacity {get;set;}
        public long FreeSpace {get;set;}

        /// <summary>
        /// Last native AFC status, overwritten by each constructor, listing and info call, so after
        /// CollectFilesInfo it holds the result of the last entry's info lookup.
        /// </summary>
        private afc_error ret;
        private lockdownd lock_service;
        /// <summary>
        /// True only when this object created the lockdown session itself, so the finalizer closes
        /// only sessions it owns.
        /// </summary>
        private bool need_close_lockdown;
        /// <summary>
        /// Stays IntPtr.Zero if any setup step fails; every method after construction passes it to
        /// the native calls.
        /// </summary>
        private IntPtr afcClient = IntPtr.Zero;
        private IntPtr houseArrest = IntPtr.Zero;

        private elneVik.ProgressDialog.ProgressDialog m_ProgressDialog;
        private ProgressParams m_ProgressParams;
        private uint m_ProgressValue;
        /// <summary>
        /// Written by the copy thread and read by SaveFile after Join, so the value is final when
        /// returned.
        /// </summary>
        private bool UserCancelledCopyFile;
        private System.Threading.Thread m_CopyThread;
        /// <summary>
        /// Hands the arguments from ShowProgressDialog to the copy thread, which cannot take them
        /// as parameters.
        /// </summary>
        struct ProgressParams
        {
            public IntPtr parent;
            public string title;
            public string line1;
            public string line2;
            public string line3;
            public uint startValue;
            public string srcFilePath;
            public string dstFilePath;
        }

        /// <summary>
        /// A slash is added only when neither side has one: ("/var", "a") gives "/var/a", ("/var/",
        /// "a") gives "/var/a", and a null base with "a" gives "/a".
        /// </summary>
        public static string ConcatFilePath(string basePart, string endPart)
        {
            string ret = (basePart == null ? "" : basePart);
            if (!ret.EndsWith("/") && !endPart.StartsWith("/"))
                ret += "/" + endPart; else
                ret += endPart;
            return ret;
        }
        /// <summary>
        /// Returns false with an empty list when the native directory read fails; otherwise each
        /// kept entry costs one more native info call through FillFileInfo.
        /// </summary>
        public bool CollectFilesInfo(string folderPath, out List<FileInfo> dirContent, bool includeOutDir = false)
        {
            bool result = false;
            IntPtr availFiles;
            ret = (afc_error)External.afc_read_directory(afcClient, folderPath, out availFiles);
            dirContent = new List<FileInfo>();
            if (ret == afc_error.AFC_E_SUCCESS)
            {
                IntPtr listStart = availFiles;
                bool found;
                do
                {
                    found = false;
                    // The native listing is an array of C string pointers ending in a null
                    // pointer, walked one IntPtr.Size step at a time; each string and then the
                    // array are freed.
                    IntPtr fileName = (IntPtr)Marshal.PtrToStructure(availFiles, typeof(IntPtr));
                    if (fileName != IntPtr.Zero)
                    {
                        string fileNameSt = Utils.MarshalNativeUTF8StrManaged(fileName);
                        External.free(fileName);
                        // "." is always dropped; ".." is kept only when includeOutDir is true.
                        if (fileNameSt != ".")
                            if (includeOutDir || fileNameSt != "..")
                            {
                                FileInfo fi = new FileInfo();
                                FillFileInfo(folderPath, fileNameSt, ref fi);
                                dirContent.Add(fi);
                            }
                        availFiles += IntPtr.Size;
                        found = true;
                    }
                } while (found);
                // The array start was saved in listStart because availFiles has been advanced past
                // the end by now.
                External.free(listStart);
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Name and Path are set even when the native lookup fails, leaving the other fields
        /// unchanged in the caller's struct.
        /// </summary>
        public void FillFileInfo(string parentFolder, string filePath, ref FileInfo fi)
        {
            fi.Name = filePath;
            fi.Path = ConcatFilePath(parentFolder, filePath);
            IntPtr allInfo;
            ret = (afc_error)External.afc_get_file_info(afcClient, fi.Path, out allInfo);
            if (ret == afc_error.AFC_E_SUCCESS)
            {
                IntPtr infoStart = allInfo;
                string propName = string.Empty;
                string propVal = string.Empty;
                int i = 0;
                bool found;
                do
                {
                    found = false;
                    // The native result is a flat array of C strings ending in a null pointer,
                    // alternating key and value: even i reads a key, odd i reads its value.
                    // Unknown keys are ignored. Each string and then the array are freed.
                    IntPtr propPtr = (IntPtr)Marshal.PtrToStructure(allInfo, typeof(IntPtr));
                    if (propPtr != IntPtr.Zero)
                    {
                        // With the list "st_size","42","st_ifmt","S_IFREG", i = 0 and 2 read names
                        // and i = 1 and 3 apply values, giving Size 42 and IsDirectory false.
                        if ((i & 1) == 0)
                            propName = Utils.MarshalNativeUTF8StrManaged(propPtr);
                        else
                        {
                            propVal = Utils.MarshalNativeUTF8StrManaged(propPtr);
                            switch (propName)
                            {
                                case "st_size":
                                    // long.Parse throws on a non-numeric value, and the exception
                                    // leaves this method.
                                    fi.Size = long.Parse(propVal);
                                    break;
                                case "st_mtime":
                                    DateTime fileDateStart = new DateTime(1970, 1, 1);
                                    // The device value is in nanoseconds: "1500000000000000000"
                                    // becomes 1500000000 seconds after the Unix epoch, treated as
                                    // UTC and converted to local time.
                                    ulong fileDateDelta = ulong.Parse(propVal)/1000000000;
                                    fi.Time = fileDateStart.AddSeconds(fileDateDelta).ToLocalTime();
                                    break;
                                case "st_ifmt":
                                    // Any type string other than "S_IFDIR", such as a regular file
                                    // or link, gives false.
                                    fi.IsDirectory = (propVal == "S_IFDIR");
                                    break;
                            }
                        }
                        External.free(propPtr);
                        allInfo += IntPtr.Size;
                        found = true;
                    }
                    i++;
                } while (found);
                External.free(infoStart);
            }
        }
        /// <summary>
        /// With no session passed, one is opened here and closed in the finalizer; a passed session
        /// stays the caller's to close.
        /// </summary>
        public FileSystemClient(device dev, lockdownd _lockdown = null)
        {
            if(_lockdown == null)
            {
                lock_service = new lockdownd(dev, "filesystem");
                need_close_lockdown = true;
            }
            else
            {
                lock_service = _lockdown;
                need_close_lockdown = false;
            }
            UInt16 port = 0;
            if (lock_service.start_service("com.apple.afc", out port) == lockdownd.lockdown_error.LOCKDOWN_E_SUCCESS)
            {
                ret = (afc_error)External.afc_client_new(dev.ToPointer(), port, out afcClient);
                if (ret == afc_error.AFC_E_SUCCESS)
                {
                    IntPtr val;
                    // Both device values are read as strings; the native status of these calls is
                    // not checked, and the guarded parses below leave a property at 0 on failure.
                    External.afc_get_device_info_key(afcClient, "FSTotalBytes", out val);
                    string strTotalBytes = Utils.MarshalNativeUTF8StrManaged(val);
                    External.afc_get_device_info_key(afcClient, "FSFreeBytes", out val);
                    string strFreeSpace = Utils.MarshalNativeUTF8StrManaged(val);
                    try
                    {
                        TotalCapacity = long.Parse(strTotalBytes);
                    }
                    catch (Exception)
                    {
                    }
                    try
                    {
                        FreeSpace = long.Parse(strFreeSpace);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// _lockdown must be non-null, since start_service is called on it directly; TotalCapacity
        /// and FreeSpace are not filled here.
        /// </summary>
        public FileSystemClient(device dev, lockdownd _lockdown, string appId)
        {
            lock_service = _lockdown;
            need_close_lockdown = false;

            ushort port = 0;
            if (lock_service.start_service("com.apple.mobile.house_arrest", out port) == lockdownd.lockdown_error.LOCKDOWN_E_SUCCESS)
            {
                // Kept until the finalizer: the afc client made from it uses its connection.
                if (External.house_arrest_client_new(dev.ToPointer(), port, out houseArrest) == 0)
                    if (External.house_arrest_send_command(houseArrest, "VendContainer", appId) == 0)
                    {
                        IntPtr err;
                        if (External.house_arrest_get_result(houseArrest, out err) == 0)
                        {
                            // A result dictionary carrying an "Error" key means the container was
                            // refused, so afcClient stays IntPtr.Zero.
                            if (IntPtr.Zero == External.plist_dict_get_item (err, "Error"))
                                External.afc_client_new_from_house_arrest_client(houseArrest, out afcClient);
                            // The result dictionary is freed whether or not the client was made.
                            External.plist_free(err);
                        }
                    }
            }
        }
        /// <summary>
        /// The AFC client is freed before the house arrest client it was built from, then only an
        /// owned lockdown session is closed.
        /// </summary>
        ~FileSystemClient()
        {
            if (afcClient != IntPtr.Zero)
                External.afc_client_free(afcClient);
            if (houseArrest != IntPtr.Zero)
                External.house_arrest_client_free(houseArrest);
            if(null != lock_service)
                if (need_close_lockdown)
                    lock_service.close();
        }

        /// <summary>
        /// Blocks the calling thread until the dialog closes, and returns true when the user
        /// cancelled, not whether the copy succeeded.
        /// </summary>
        public bool SaveFile(IntPtr ownerWnd, string srcFilePath, string dstFilePath)
        {
            UserCancelledCopyFile = false;
            ShowProgressDialog(ownerWnd, "ipswDownloader", "Copying file...", "Please wait a few seconds", srcFilePath, dstFilePath);
            // The copy's end is waited for, so the cancel state it leaves is read complete.
            m_CopyThread.Join();
            return UserCancelledCopyFile;
        }
        /// <summary>
        /// Must run before CopyFileWithProgress, since the thread reads only m_ProgressParams;
        /// progress starts at 0.
        /// </summary>
        private void ShowProgressDialog(IntPtr ownerWnd, string title, string line1, string line2, string srcFile, string dstFile)
        {
            m_ProgressParams.parent = ownerWnd;
            m_ProgressParams.title = title;
            m_ProgressParams.line1 = line1;
            m_ProgressParams.line2 = line2;
            m_ProgressParams.line3 = string.Empty;
            m_ProgressParams.srcFilePath = srcFile;
            m_ProgressParams.dstFilePath = dstFile;
            m_ProgressParams.startValue = 0;
            m_ProgressValue = 0;
            // The dialog and the copy run together on a new thread, which SaveFile waits for.
            m_CopyThread = new System.Threading.Thread(this.CopyFileWithProgress);
            m_CopyThread.Start();
        }
        private void SetProgressDialogValue(uint value)
        {
            m_ProgressValue = value;
        }
        /// <summary>
        /// The dialog is created and fed from this thread, and the copy below runs here after
        /// ShowDialog returns.
        /// </summary>
        public void CopyFileWithProgress()
        {
            m_ProgressDialog = new elneVik.ProgressDialog.ProgressDialog(m_ProgressParams.parent);
            m_ProgressDialog.Title = m_ProgressParams.title;
            m_ProgressDialog.Line1 = m_ProgressParams.line1;
            m_ProgressDialog.Line2 = m_ProgressParams.line2;
            m_ProgressDialog.Line3 = m_ProgressParams.line3;
            m_ProgressDialog.Value = m_ProgressParams.startValue;
            m_ProgressDialog.ShowDialog(new elneVik.ProgressDialog.ProgressDialog.PROGDLG[] { 
                elneVik.ProgressDialog.ProgressDialog.PROGDLG.Modal, 
				elneVik.ProgressDialog.ProgressDialog.PROGDLG.AutoTime,
				elneVik.ProgressDialog.ProgressDialog.PROGDLG.NoMinimize});

            // --- The actual operation start ---
            FileInfo srcFI = new FileInfo();
            // The empty parent makes ConcatFilePath add a leading slash to a relative path for the
            // size lookup, while afc_file_open gets the path unchanged.
            FillFileInfo("", m_ProgressParams.srcFilePath, ref srcFI);
            ulong fdSrc;
            afc_error err = (afc_error)External.afc_file_open(afcClient, m_ProgressParams.srcFilePath, (uint)afc_file_mode.AFC_FOPEN_RDONLY, out fdSrc);
            if (err == afc_error.AFC_E_SUCCESS)
            {
                // FileMode.Create truncates an existing destination file.
                FileStream stDst = new FileStream(m_ProgressParams.dstFilePath, FileMode.Create, FileAccess.Write);
                try
                {
                    long bytesToCopy = srcFI.Size;
                    // Buffer size follows the file size: 30 MB uses 1 MB chunks, 10 MB uses 512
                    // KB, and 5 MB or less uses 16 KB.
                    uint buffSize = 16 * 1024;
                    if (bytesToCopy > 20 * 1024 * 1024)
                        buffSize = 1024 * 1024; // 1 MB
                    else if (bytesToCopy > 5 * 1024 * 1024)
                        buffSize = 512 * 1024; // 512 KB
                    byte[] chunk = new byte[buffSize];
                    do
                    {
                        uint chunkCopied;
                        uint chunkToCopy = buffSize;
                        if (chunkToCopy > bytesToCopy)
                            chunkToCopy = (uint)bytesToCopy;
                        // The remaining count drops before the read, so progress below counts the
                        // bytes just requested.
                        bytesToCopy -= chunkToCopy;
                        err = (afc_error)External.afc_file_read(afcClient, fdSrc, chunk, chunkToCopy, out chunkCopied);
                        // A short read or an error stops the copy, leaving the bytes written so
                        // far in the destination.
                        if (chunkToCopy != chunkCopied || err != afc_error.AFC_E_SUCCESS)
                            break;
                        stDst.Write(chunk, 0, (int)chunkCopied);
                        // For a 1,000,000-byte file after one 16384-byte chunk, 16384 / 1000000 *
                        // 100 gives 1.6384, truncated to 1.
                        uint curProgress = (uint)(((double)(srcFI.Size - bytesToCopy) / (double)srcFI.Size) * 100);
                        if (curProgress != m_ProgressDialog.Value)
                            m_ProgressDialog.Value = curProgress;
                    } while (bytesToCopy > 0 && !m_ProgressDialog.HasUserCancelled);
                }
                finally
                {
                    // The device handle and local stream are closed even when a write throws.
                    External.afc_file_close(afcClient, fdSrc);
                    if (stDst != null)
                        stDst.Dispose();
                }
            }

            // Read even when the open failed, so SaveFile then returns false unless the user
            // cancelled the dialog.
            UserCancelledCopyFile = m_ProgressDialog.HasUserCancelled;
            m_ProgressDialog.CloseDialog();
        }
    }
}
