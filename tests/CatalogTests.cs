/*
 * Builds a firmware catalog as plist text and zips it. The tests then check how FWDictionary
 * parses devices, firmwares and each field from it. The catalog is either downloaded from a
 * TestServer URL or read from a stream. A second test feeds plist text straight to ReadFromPlist.
 * The tests fix the order of devices and firmwares the parser produces, and cover packed XML,
 * unknown keys and too-short input.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using elneVik;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace ipswDownloader.Tests
{
    public class CatalogTests
    {
        /// <summary>
        /// Derives every field from build, so each assertion shows which entry a value came from.
        /// jailbreak is passed as the element name true or false.
        /// </summary>
        static string Firmware(string name, string build, string hwstr, string jailbreak)
        {
            // 4294967295 is the largest unsigned 32-bit value, so size parsing is checked at the
            // top of that range.
            return "<key>" + name + "</key>\n<dict>\n" +
                "  <key>baseband</key> <string>bb-" + build + "</string>\n" +
                "  <key>build</key> <string>" + build + "</string>\n" +
                "  <key>docs</key> <string>http://docs.example/" + build + ".zip</string>\n" +
                "  <key>hwstr</key> <string>" + hwstr + "</string>\n" +
                "  <key>info</key> <string>info " + build + "</string>\n" +
                "  <key>jailbreak</key> <" + jailbreak + "/>\n" +
                "  <key>jbtools</key> <string>jb-" + build + "</string>\n" +
                "  <key>sha1</key> <string>sha-" + build + "</string>\n" +
                "  <key>size</key> <integer>4294967295</integer>\n" +
                "  <key>unlock</key> <true/>\n" +
                "  <key>url</key> <string>http://fw.example/" + build + ".ipsw</string>\n" +
                "  <key>utools</key> <string>u-" + build + "</string>\n" +
                "</dict>\n";
        }

        /// <summary>
        /// The two iPhone 4 entries have different hwstr values, and the three iPad entries share
        /// one, so the device-level hwstr shows which firmware supplied it.
        /// </summary>
        static readonly string Catalog = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<plist version=\"1.0\">\n<dict>\n" +
            "<key>iPhone 4</key>\n<dict>\n" +
            Firmware("4.3.3", "8J2", "iPhone3,1", "true") +
            Firmware("5.0", "9A334", "iPhone3,1b", "false") +
            "</dict>\n" +
            "<key>iPad</key>\n<dict>\n" +
            Firmware("4.2.1", "8C148", "iPad1,1", "true") +
            Firmware("4.3", "8F190", "iPad1,1", "false") +
            Firmware("4.3.3", "8J3", "iPad1,1", "true") +
            "</dict>\n</dict>\n</plist>\n";

        /// <summary>
        /// Writes the text as a single entry named catalog.plist. The entry is protected by the
        /// password set before the entry is added.
        /// </summary>
        static byte[] Zip(string text)
        {
            MemoryStream result = new MemoryStream();
            using (ZipOutputStream zip = new ZipOutputStream(result))
            {
                zip.Password = "CATALOG_ZIP_PASSWORD";
                zip.PutNextEntry(new ZipEntry("catalog.plist"));
                byte[] data = Encoding.UTF8.GetBytes(text);
                zip.Write(data, 0, data.Length);
            }
            // Read after the using block, because disposing the ZipOutputStream finishes the
            // archive. ToArray still works on the closed MemoryStream.
            return result.ToArray();
        }

        /// <summary>
        /// Keeps stored order, so the comparisons check order as well as content.
        /// </summary>
        static string[] Builds(iDevice device)
        {
            return device.firmwares.ConvertAll(fw => fw.build).ToArray();
        }

        [Fact]
        public void DownloadFromUrlZip_ReadsEveryDeviceFirmwareAndField()
        {
            byte[] zip = Zip(Catalog);
            FWDictionary catalog;
            using (TestServer server = new TestServer(context => TestServer.Serve(context, zip)))
            {
                // Called inside the using so the server is still listening. The parsed catalog is
                // used after the server stops.
                catalog = FWDictionary.DownloadFromUrlZip(server.Url + "catalog.zip");
            }

            Assert.Equal(2, catalog.DevicesList.Count);
            iDevice iPhone = catalog.DevicesList[0];
            Assert.Equal("iPhone 4", iPhone.deviceName);
            Assert.Equal("iPad", catalog.DevicesList[1].deviceName);
            // Firmwares come last first, and the device takes the hwstr of the first of them.
            Assert.Equal(new[] { "9A334", "8J2" }, Builds(iPhone));
            Assert.Equal(new[] { "8J3", "8F190", "8C148" }, Builds(catalog.DevicesList[1]));
            // The value is iPhone3,1b from 9A334, not iPhone3,1 from 8J2.
            Assert.Equal("iPhone3,1b", iPhone.hwstr);

            // After the reversal, index 1 is 8J2 (4.3.3), and each field is compared with what
            // Firmware derived from 8J2.
            FWInfo fw = iPhone.firmwares[1];
            Assert.Equal("4.3.3", fw.name);
            Assert.Equal("bb-8J2", fw.baseband);
            Assert.Equal("http://docs.example/8J2.zip", fw.docs);
            Assert.Equal("iPhone3,1", fw.hwstr);
            Assert.Equal("info 8J2", fw.info);
            Assert.True(fw.jailbreak);
            Assert.Equal("jb-8J2", fw.jbtools);
            Assert.Equal("sha-8J2", fw.sha1);
            Assert.Equal(4294967295u, fw.size);
            Assert.True(fw.unlock);
            Assert.Equal("http://fw.example/8J2.ipsw", fw.url);
            Assert.Equal("u-8J2", fw.utools);
            // Index 0 is the 5.0 entry, written with <false/>.
            Assert.False(iPhone.firmwares[0].jailbreak);
        }

        [Fact]
        public void ParserRules()
        {
            // Without white space between elements, the node after each closing dict is a key.
            FWDictionary packed = FWDictionary.LoadFromStream(new MemoryStream(Zip(Regex.Replace(Catalog, ">\\s+<", "><"))));
            Assert.Equal(new[] { "9A334", "8J2" }, Builds(packed.DevicesList[0]));
            Assert.Equal(new[] { "8J3", "8F190", "8C148" }, Builds(packed.DevicesList[1]));
            Assert.Equal("iPad", packed.DevicesList[1].deviceName);

            // true and false set the flags; an unknown key and its value are passed over.
            FWInfo fw = FWDictionary.ReadFromPlist("<plist><dict><key>iPod</key><dict><key>4.0</key><dict>" +
                "<key>jailbreak</key><false/><key>unlock</key><true/><key>other</key><string>text</string>" +
                "<key>size</key><integer>1234</integer></dict></dict></dict></plist>").DevicesList[0].firmwares[0];
            Assert.False(fw.jailbreak);
            Assert.True(fw.unlock);
            Assert.Equal(1234u, fw.size);
            // This entry has no build key, so build stays null.
            Assert.Null(fw.build);

            // Text of 10 characters or fewer gives null.
            Assert.Null(FWDictionary.LoadFromStream(new MemoryStream(Zip("<plist/>"))));
        }
    }
}
