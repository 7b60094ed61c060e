/*
 * Lists the machine's sound devices from the WMI class Win32_SoundDevice, one record per device
 * holding its DeviceID, PNPDeviceID and Description strings; when nothing matches, it returns an
 * empty list.
 */
using System.Collections.Generic;
using System.Management;

namespace EvteFen
{
    public class USBDeviceInfo
    {
        public USBDeviceInfo(string deviceID, string pnpDeviceID, string description)
        {
            this.DeviceID = deviceID;
            this.PnpDeviceID = pnpDeviceID;
            this.Description = description;
        }

        public string DeviceID { get; private set; }
        public string PnpDeviceID { get; private set; }
        public string Description { get; private set; }

        public static List<USBDeviceInfo> GetUSBDevices()
        {
            List<USBDeviceInfo> devices = new List<USBDeviceInfo>();

            ManagementObjectCollection collection;
            // The searcher is disposed as soon as Get returns, and the collection is disposed
            // separately after the loop.
            using (var searcher = new ManagementObjectSearcher(@"Select * From Win32_SoundDevice"))
                collection = searcher.Get();

            foreach (var device in collection)
            {
                // Each property value is cast straight to string, so a null value stays null
                // instead of failing.
                devices.Add(new USBDeviceInfo(
                (string)device.GetPropertyValue("DeviceID"),
                (string)device.GetPropertyValue("PNPDeviceID"),
                (string)device.GetPropertyValue("Description")
                ));
            }

            collection.Dispose();

            return devices;
        }
    }
}
