/*
 * Mirrors the usbip_usb_device record byte for byte: Pack = 1 and fixed buffers keep fields
 * contiguous with no padding, giving 256 + 32 + 3×4 + 3×2 + 6×1 = 312 bytes.
 */
using System.Runtime.InteropServices;

namespace WindowsFormsApplication1
{
    //usbip协议的usbip_usb_device，312字节
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    unsafe struct UsbDeviceStruct
    {
        public fixed byte path[256];
        public fixed byte busid[32];
        public uint busnum;
        public uint devnum;
        public uint speed;
        public ushort idVendor;
        public ushort idProduct;
        public ushort bcdDevice;
        public byte bDeviceClass;
        public byte bDeviceSubClass;
        public byte bDeviceProtocol;
        public byte bConfigurationValue;
        public byte bNumConfigurations;
        public byte bNumInterfaces;
    }
}
