/*
 * Lists the display names of USB devices that Windows reports with a problem, by querying WMI for
 * Plug and Play entities whose ConfigManagerErrorCode is nonzero and keeping those whose DeviceID
 * starts with "USB".
 */
using System;
using System.Collections.Generic;
using System.Management;

namespace WindowsFormsApplication1
{
    class BoxUtil
    {
        //列出所有没有正常驱动的usb设备的名字
        public static List<string> getallunknownusbdevices()
        {
            List<string> devices = new List<string>();
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity WHERE ConfigManagerErrorCode <> 0");
            foreach (ManagementObject device in searcher.Get())
            {
                // Convert.ToString turns a null DeviceID into an empty string, so StartsWith
                // returns false instead of throwing.
                if (Convert.ToString(device["DeviceID"]).StartsWith("USB"))
                {
                    devices.Add(Convert.ToString(device["Name"]));
                }
            }
            return devices;
        }
    }
}
