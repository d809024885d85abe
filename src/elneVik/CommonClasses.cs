/*
 * Downloads or reads a password-protected zip archive, unpacks its first entry as UTF-8 text and
 * parses that text as a property-list XML catalog of devices and their firmwares.
 * DownloadFromUrlZip fetches the archive over HTTP and passes the response stream to
 * LoadFromStream, which unzips into memory and hands the text to ReadFromPlist. Parsing is a chain
 * of hand-written readers that share one XmlTextReader: ReadDevicesDict, ReadFirmwares and
 * ReadFWInfo each consume nodes up to the end of the dict they were called for. The reader's
 * position is therefore the state handed down and back between them. The result is an FWDictionary
 * holding iDevice objects, each with a list of FWInfo records, and the second namespace adds two
 * small data holders for zip entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using ICSharpCode.SharpZipLib.Zip;
using System.Text;
using System.Xml;

namespace elneVik
{
    /// <summary>
    /// One firmware record. name comes from the key text read in ReadFirmwares, and the other
    /// fields come from ReadFWInfo, which matches each recognised key to its value; fields whose
    /// key never appears stay null, false or 0.
    /// </summary>
    class FWInfo
    {
        public string name;
        public string baseband;
        public string docs;
        public string info;
        /// <summary>
        /// Set only from an empty true or false element that follows the "jailbreak" key; unlock
        /// works the same way with the "unlock" key.
        /// </summary>
        public bool jailbreak;
        public string jbtools;
        public string sha1;
        /// <summary>
        /// Parsed with UInt32.Parse, so the value text must be a whole number from 0 to 4294967295
        /// or the parse throws out of the whole reader chain.
        /// </summary>
        public UInt32 size;
        public bool unlock;
        public string url;
        public string utools;

        public string build;
        /// <summary>
        /// The hwstr of the first firmware in the reversed list is copied up to the owning iDevice.
        /// </summary>
        public string hwstr;
    };

    /// <summary>
    /// One device entry: ReadDevicesDict takes the name from the key text, and ReadFirmwares
    /// appends firmwares to the list and then reverses it.
    /// </summary>
    class iDevice
    {
        public string deviceName;
        /// <summary>
        /// Copied from firmwares[0] once the firmware list has been read and reversed; stays empty
        /// when the device has no firmwares.
        /// </summary>
        public string hwstr;
        public List<FWInfo> firmwares;

        /// <summary>
        /// Starts with empty strings and an empty list so the parser can call Add and test Count
        /// without null checks.
        /// </summary>
        public iDevice()
        {
            deviceName = string.Empty;
            hwstr = string.Empty;
            firmwares = new List<FWInfo>();
        }
    };

    /// <summary>
    /// Root of the parsed catalog; instances are built by ReadFromPlist and filled through the
    /// private readers below.
    /// </summary>
    class FWDictionary
    {
        public FWDictionary()
        {
            DevicesList = new List<iDevice>();
        }

        /// <summary>
        /// Devices in document order, one per dict that follows a key inside the top-level dict.
        /// </summary>
        public List<iDevice> DevicesList { get; set; }

        /// <summary>
        /// Any exception from the request, the response, unzipping or parsing is caught here, shown
        /// in a message box, and null is returned; on success the result of LoadFromStream is
        /// returned, which can itself be null.
        /// </summary>
        public static FWDictionary DownloadFromUrlZip(string url)
        {
            try
            {
                // Create the web request  
                HttpWebRequest request = WebRequest.Create(new Uri(url)) as HttpWebRequest;

                // Set type to GET  
                request.Method = "GET";
                // Sends the current user's default credentials to the proxy the request goes
                // through.
                request.Proxy.Credentials = CredentialCache.DefaultCredentials;

                // Get response  
                using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
                {
                    // Get the response stream  
                    using (Stream responseStream = response.GetResponseStream())
                    {
                        // Returning inside both using blocks disposes the response and its stream
                        // only after LoadFromStream has read the whole archive and parsed it.
                        return LoadFromStream(responseStream);
                    }
                }
            }
            catch (System.Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Only the first zip entry is unpacked and any later entries are ignored; returns null
        /// when that entry's text is 10 characters or fewer.
        /// </summary>
        public static FWDictionary LoadFromStream(Stream stream)
        {
            string uncompressedData = string.Empty;

            // Open a zip file stream for reading.
            using (ZipInputStream zipInputStream = new ZipInputStream(stream))
            {
                // Set password
                zipInputStream.Password = "CATALOG_ZIP_PASSWORD";

                // Reads the first entry's header and leaves the stream at its data, so the Read
                // loop below returns only this entry's bytes.
                ZipEntry zipEntry = zipInputStream.GetNextEntry();
                // When the entry claims to need a newer version than the one that made it,
                // reflection overwrites the library's private versionToExtract field with
                // VersionMadeBy, lowering the version checked before decompression; this depends
                // on that private field name in the SharpZipLib build in use.
                if (zipEntry.Version > zipEntry.VersionMadeBy)
                {
                    typeof(ZipEntry).GetField("versionToExtract", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(zipEntry, (UInt16)zipEntry.VersionMadeBy);
                }

                using (MemoryStream streamWriter = new MemoryStream())
                {
                    // Uncompress file
                    int size = 0;
                    // Copies in chunks of up to 4096 bytes; for example a 10,000-byte entry might
                    // arrive as reads of 4096, 4096 and 1808 bytes, then a read of 0.
                    byte[] data = new byte[4096];
                    while (true)
                    {
                        // A return of 0 marks the end of the entry's data and is the loop's only
                        // exit.
                        size = zipInputStream.Read(data, 0, data.Length);
                        if (size > 0)
                        {
                            streamWriter.Write(data, 0, size);
                        }
                        else
                        {
                            break;
                        }
                    }

                    // reset stream position to beginning 
                    streamWriter.Position = 0;

                    // Decodes the collected bytes as UTF-8; disposing the reader also disposes the
                    // memory stream, which the outer using then disposes again without effect.
                    using (StreamReader reader = new StreamReader(streamWriter, Encoding.UTF8))
                    {
                        uncompressedData = reader.ReadToEnd();
                    }
                }

                // Closes the zip stream before the using block disposes it; with the library's
                // default stream ownership this also closes the stream passed in.
                zipInputStream.Close();
            }

            // Text of 10 characters or fewer counts as no catalog and yields null instead of an
            // empty FWDictionary.
            if (uncompressedData.Length > 10)
            {
                return ReadFromPlist(uncompressedData);
            }

            return null;
        }

        /// <summary>
        /// Never returns null: on malformed XML it logs the error and returns whatever devices were
        /// added before it; exceptions other than XmlException, such as a failed size parse, are
        /// not caught here.
        /// </summary>
        public static FWDictionary ReadFromPlist(string plistData)
        {
            FWDictionary fwDict = new FWDictionary();

            // load XML from FWDictionary data
            try
            {
                // Turns the string back into UTF-8 bytes so the XML reader works from a stream.
                using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(plistData)))
                {
                    XmlTextReader reader = new XmlTextReader(stream);
                    // With no resolver, external resources such as a DTD named in the plist's
                    // DOCTYPE are not fetched.
                    reader.XmlResolver = null;

                    // Every dict element seen at this level starts a device-level read; dicts
                    // nested inside are consumed by that call, so normally only the plist's top
                    // dict reaches this loop, while any later sibling dict would add more devices
                    // to the same result.
                    while (reader.Read())
                    {
                        string sName = reader.Name;
                        XmlNodeType nodeType = reader.NodeType;

                        if (nodeType == XmlNodeType.Element)
                        {
                            if ("dict" == sName)
                            {
                                // On return the reader stands just past the matching end of this
                                // dict.
                                ReadDevicesDict(ref reader, ref fwDict);
                            }
                        }
                    }
                }
            }
            catch (XmlException xmlEx)
            {
                Console.WriteLine("error occured: " + xmlEx.Message);
            }

            return fwDict;
        }

        /// <summary>
        /// Expects key and dict pairs: each key's text becomes a device name and the following dict
        /// holds its firmwares; it stops at the first end of a dict it sees, which is its own
        /// because nested dicts are consumed by ReadFirmwares.
        /// </summary>
        private static void ReadDevicesDict(ref XmlTextReader reader, ref FWDictionary fwDict)
        {
            iDevice device = null;
            bool readingFinished = false;

            // load XML from FWDictionary data
            try
            {
                // readingFinished is tested before Read, so once the closing dict is reached no
                // further node is consumed and the caller resumes right after it.
                while ((!readingFinished) && (reader.Read()))
                {
                    string sName = reader.Name;
                    XmlNodeType nodeType = reader.NodeType;

                    switch (nodeType)
                    {
                        case XmlNodeType.Element:
                            {
                                #region "Element"

                                // A device is created only at a key seen while none is pending, so
                                // a second key before the dict keeps the same device and its text
                                // overwrites the name.
                                if ("key" == sName)
                                {
                                    if (device == null)
                                    {
                                        // create new device
                                        device = new iDevice();
                                    }
                                }
                                else if ("dict" == sName)
                                {
                                    // A dict is expected only after a key, since that key created
                                    // the device filled here; ReadFirmwares returns with the
                                    // reader past the end of this nested dict.
                                    ReadFirmwares(ref reader, ref device);

                                    // add device in fwDictionary
                                    fwDict.DevicesList.Add(device);
                                    // After the reversal in ReadFirmwares, firmwares[0] is the
                                    // last firmware in the document: firmwares A, B, C in that
                                    // order become C, B, A, and hwstr is taken from C.
                                    if (device.firmwares.Count > 0)
                                    {
                                        device.hwstr = device.firmwares[0].hwstr;
                                    }
                                    // Cleared so the next key starts a new device.
                                    device = null;
                                }

                                #endregion
                                break;
                            }
                        case XmlNodeType.EndElement:
                            {
                                #region "EndElement"

                                if ("dict" == sName)
                                {
                                    readingFinished = true;
                                }

                                #endregion
                                break;
                            }
                        case XmlNodeType.Text:
                            {
                                #region "Text"

                                // The only text at this level sits inside key elements, since
                                // value dicts are read by ReadFirmwares, so this is the device
                                // name.
                                if (device != null)
                                {
                                    device.deviceName = reader.Value;
                                }

                                #endregion
                                break;
                            }
                        case XmlNodeType.Attribute:
                            break;
                        default:
                            break;
                    }
                }
            }
            catch (XmlException xmlEx)
            {
                // The error is logged and the method returns; the caller keeps the devices already
                // added and goes on reading from the same reader.
                Console.WriteLine("error occured: " + xmlEx.Message);
            }
        }

        /// <summary>
        /// Same key and dict scheme one level down: each key's text names a firmware and its dict
        /// is filled by ReadFWInfo; after the loop ends, including after a logged XmlException, the
        /// device's firmware list is reversed so it is in reverse document order.
        /// </summary>
        private static void ReadFirmwares(ref XmlTextReader reader, ref iDevice device)
        {
            FWInfo firmware = null;
            bool readingFinished = false;

            // read XML
            try
            {
                while ((!readingFinished) && (reader.Read()))
                {
                    string sName = reader.Name;
                    XmlNodeType nodeType = reader.NodeType;

                    switch (nodeType)
                    {
                        case XmlNodeType.Element:
                            {
                                #region "Element"

                                // A firmware is created at a key only while none is pending, so
                                // repeated keys before a dict keep updating the same record's
                                // name.
                                if ("key" == sName)
                                {
                                    if (firmware == null)
                                    {
                                        // create new firmware
                                        firmware = new FWInfo();
                                    }
                                }
                                else if ("dict" == sName)
                                {
                                    // ReadFWInfo fills the record in place and returns with the
                                    // reader past the end of this firmware's dict.
                                    ReadFWInfo(ref reader, ref firmware);

                                    // add firmware in device's firmwares list
                                    device.firmwares.Add(firmware);
                                    // Cleared so the next key starts a new firmware.
                                    firmware = null;
                                }

                                #endregion
                                break;
                            }
                        case XmlNodeType.EndElement:
                            {
                                #region "EndElement"

                                if ("dict" == sName)
                                {
                                    readingFinished = true;
                                }

                                #endregion
                                break;
                            }
                        case XmlNodeType.Text:
                            {
                                #region "Text"

                                if (firmware != null)
                                {
                                    // Only key elements carry text at this level, so this is the
                                    // firmware's name.
                                    firmware.name = reader.Value;
                                }

                                #endregion
                                break;
                            }
                        case XmlNodeType.Attribute:
                            break;
                        default:
                            break;
                    }
                }
            }
            catch (XmlException xmlEx)
            {
                Console.WriteLine("error occured: " + xmlEx.Message);
            }

            // reverse
            device.firmwares.Reverse();
        }

        /// <summary>
        /// Reads one firmware dict as a key then value state machine: iRecentKeyID is -1 while
        /// waiting for a key name and holds a field id once a known key has been read; it stops at
        /// the first end of a dict.
        /// </summary>
        private static void ReadFWInfo(ref XmlTextReader reader, ref FWInfo fwInfo)
        {
            int iRecentKeyID = -1;
            bool readingFinished = false;

            // read XML
            try
            {
                while ((!readingFinished) && (reader.Read()))
                {
                    string sName = reader.Name;
                    XmlNodeType nodeType = reader.NodeType;

                    switch (nodeType)
                    {
                        case XmlNodeType.Element:
                            {
                                #region "Element"

                                if ("key" == sName)
                                {
                                    // Each new key resets the id so the key's own text is read as
                                    // a name, not as a value.
                                    iRecentKeyID = -1;
                                }
                                else
                                {
                                    // Plist booleans are empty true and false elements with no
                                    // text, so they are handled here and not in the Text branch;
                                    // only ids 2 and 5 take booleans.
                                    if ("true" == sName)
                                    {
                                        switch (iRecentKeyID)
                                        {
                                            case 2:
                                                fwInfo.jailbreak = true;
                                                break;
                                            case 5:
                                                fwInfo.unlock = true;
                                                break;
                                        }
                                    }
                                    else if ("false" == sName)
                                    {
                                        switch (iRecentKeyID)
                                        {
                                            case 2:
                                                fwInfo.jailbreak = false;
                                                break;
                                            case 5:
                                                fwInfo.unlock = false;
                                                break;
                                        }
                                    }
                                }

                                #endregion
                                break;
                            }
                        case XmlNodeType.EndElement:
                            {
                                #region "EndElement"

                                if ("dict" == sName)
                                {
                                    readingFinished = true;
                                }

                                #endregion
                                break;
                            }
                        case XmlNodeType.Text:
                            {
                                #region "Text"

                                // Text read while the id is -1 is a key name mapped to an id; an
                                // unrecognised key leaves the id at -1, so the next value text is
                                // itself matched as a key name, for example a value of "url" there
                                // sets id 6.
                                if (-1 == iRecentKeyID)
                                {
                                    switch (reader.Value)
                                    {
                                        case "baseband":
                                            iRecentKeyID = 0;
                                            break;
                                        case "info":
                                            iRecentKeyID = 1;
                                            break;
                                        case "jailbreak":
                                            iRecentKeyID = 2;
                                            break;
                                        case "jbtools":
                                            iRecentKeyID = 3;
                                            break;
                                        case "size":
                                            iRecentKeyID = 4;
                                            break;
                                        case "unlock":
                                            iRecentKeyID = 5;
                                            break;
                                        case "url":
                                            iRecentKeyID = 6;
                                            break;
                                        case "utools":
                                            iRecentKeyID = 7;
                                            break;
                                        case "docs":
                                            iRecentKeyID = 8;
                                            break;
                                        case "sha1":
                                            iRecentKeyID = 9;
                                            break;
                                        case "build":
                                            iRecentKeyID = 10;
                                            break;
                                        case "hwstr":
                                            iRecentKeyID = 11;
                                            break;
                                    }
                                }
                                else
                                {
                                    // Value text is stored by id; ids 2 and 5 are absent because
                                    // their values arrive as elements, and the id stays set until
                                    // the next key, so more text before then overwrites the same
                                    // field.
                                    switch (iRecentKeyID)
                                    {
                                        case 0:
                                            fwInfo.baseband = reader.Value;
                                            break;
                                        case 1:
                                            fwInfo.info = reader.Value;
                                            break;
                                        case 3:
                                            fwInfo.jbtools = reader.Value;
                                            break;
                                        case 4:
                                            // A FormatException or OverflowException from this
                                            // parse is not an XmlException, so it passes through
                                            // every reader and ReadFromPlist and is caught only in
                                            // DownloadFromUrlZip.
                                            fwInfo.size = UInt32.Parse(reader.Value);
                                            break;
                                        case 6:
                                            fwInfo.url = reader.Value;
                                            break;
                                        case 7:
                                            fwInfo.utools = reader.Value;
                                            break;
                                        case 8:
                                            fwInfo.docs = reader.Value;
                                            break;
                                        case 9:
                                            fwInfo.sha1 = reader.Value;
                                            break;
                                        case 10:
                                            fwInfo.build = reader.Value;
                                            break;
                                        case 11:
                                            fwInfo.hwstr = reader.Value;
                                            break;
                                    }
                                }

                                #endregion
                                break;
                            }
                        case XmlNodeType.Attribute:
                            break;
                        default:
                            break;
                    }
                }
            }
            catch (XmlException xmlEx)
            {
                Console.WriteLine("error occured: " + xmlEx.Message);
            }
        }

        private enum DistType
        {
            None = 0,
            Devices = 1,
            Firmwares = 2,
            FWInfo = 3
        };
    }
}

namespace ICSharpCode.SharpZipLib.Zip
{
    /// <summary>  
    /// Holds data pertinent to an entry in a Zip archive.  
    /// </summary>  
    public class DescriptorData
    {
        /// <summary>
        /// Backing fields for the three properties below, which assign and return them without
        /// checks except for the CRC mask.
        /// </summary>
        private long size;
        private long compressedSize;
        private long crc;

        /// <summary>  
        /// Get/set the compressed size of data for an entry in a Zip file  
        /// </summary>  
        public long CompressedSize
        {
            get { return compressedSize; }
            set { compressedSize = value; }
        }

        /// <summary>  
        /// Get / set the uncompressed size of data for an entry in a Zip file  
        /// </summary>  
        public long Size
        {
            get { return size; }
            set { size = value; }
        }

        /// <summary>  
        /// Get/set the crc value for an entry in a Zip file.  
        /// </summary>  
        public long Crc
        {
            get { return crc; }
            // Keeps only the low 32 bits, so the stored value is never negative; for example
            // setting -1 stores 0xFFFFFFFF, which is 4294967295.
            set { crc = (value & 0xffffffffL); }
        }
    }

    /// <summary>
    /// Holds two long offsets behind plain get and set properties, with no checks on the values.
    /// </summary>
    internal class EntryPatchData
    {
        /// <summary>  
        /// Patch data.  
        /// </summary>  
        private long sizePatchOffset_;

        /// <summary>  
        /// Patch data.  
        /// </summary>  
        private long crcPatchOffset_;

        public long SizePatchOffset
        {
            get { return sizePatchOffset_; }
            set { sizePatchOffset_ = value; }
        }

        public long CrcPatchOffset
        {
            get { return crcPatchOffset_; }
            set { crcPatchOffset_ = value; }
        }
    }
}
