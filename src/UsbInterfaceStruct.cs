/*
 * Three interface class bytes plus one explicit padding byte, packed with no gaps to the 4-byte
 * usbip_usb_interface record.
 */
using System.Runtime.InteropServices;

namespace WindowsFormsApplication1
{
    //usbip协议的usbip_usb_interface，4字节
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct UsbInterfaceStruct
    {
        public byte bInterfaceClass;
        public byte bInterfaceSubClass;
        public byte bInterfaceProtocol;
        public byte padding;
    }
}
