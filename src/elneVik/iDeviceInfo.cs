/*
 * Reads one connected device's details through libimobiledevice. The constructor opens the device
 * by UDID and opens a lockdown client labelled "deviceinfo". It copies each value it needs into a
 * read-only property, then takes the storage sizes from a file system client before closing the
 * lockdown client. Family is not set here; DeviceRecognizer.RecognizeDeviceFamily maps a model
 * name to one of its values.
 */
using libimobiledevice;

namespace elneVik
{
    /// <summary>
    /// What the device window shows of one connected device, read once when it is built.
    /// </summary>
    public class iDeviceInfo
    {
        public enum DeviceFamily
        {
            iPhone,
            iPad,
            iPodTouch,
            Unknown
        }

        public iDeviceInfo(string udid)
        {
            Device = new device(udid);
            // The handshake client must exist before any value can be read, and the file system
            // client below is built from it as well.
            lockdownd lock_service = new lockdownd(Device, "deviceinfo");
            Name = lock_service.get_value("DeviceName");
            Firmware = lock_service.get_value("ProductVersion");
            SerialNumber = lock_service.get_value("SerialNumber");
            PhoneNumber = lock_service.get_value("PhoneNumber");
            Baseband = lock_service.get_value("BasebandVersion");
            Bootloader = lock_service.get_value("BasebandBootloaderVersion");
            HardwareModel = lock_service.get_value("HardwareModel");
            // DevicesAggregator matches its devices by this value against the UDIDs it lists.
            UDID = lock_service.get_value("UniqueDeviceID");
            HWColorStr = lock_service.get_value("DeviceColor");
            HWString = lock_service.get_value("ProductType");
            CPUArchitecture = lock_service.get_value("CPUArchitecture");
            HardwarePlatform = lock_service.get_value("HardwarePlatform");
            BluetoothAddress = lock_service.get_value("BluetoothAddress");
            WifiAddress = lock_service.get_value("WiFiAddress");

            // The file system client gives bytes; the window takes megabytes.
            FileSystemClient fs = new FileSystemClient(Device, lock_service);
            // Integer division drops the remainder: 16,000,000,000 bytes / 1,048,576 gives 15258,
            // not 15258.79.
            TotalCapacity = fs.TotalCapacity / (1024 * 1024);
            FreeSpace = fs.FreeSpace / (1024 * 1024);
            // Only the lockdown client is closed; the device handle stays open in Device.
            lock_service.close();
        }

        public device Device { get; private set; }
        public string Name { get; private set; }
        public string Firmware { get; private set; }
        public string SerialNumber { get; private set; }
        public string PhoneNumber { get; private set; }
        public string Baseband { get; private set; }
        public string Bootloader { get; private set; }
        public string HardwareModel { get; private set; }
        public string UDID { get; private set; }
        public string HWColorStr { get; private set; }
        public string HWString { get; private set; }
        public string CPUArchitecture { get; private set; }
        public string HardwarePlatform { get; private set; }
        public string BluetoothAddress { get; private set; }
        public string WifiAddress { get; private set; }
        /// <summary>
        /// In megabytes.
        /// </summary>
        public long TotalCapacity { get; private set; }
        public long FreeSpace { get; private set; }
        /// <summary>
        /// Holds iPhone, the enum's value 0, until a caller sets it.
        /// </summary>
        public DeviceFamily Family { get; set; }
    }
}
