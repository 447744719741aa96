// Stand-in for the USB box, a networked device with a USB printer behind it, which can't be had here.
// It listens on 127.0.0.1 only:
// - port 3240, a USB/IP server exporting a USB printer (busid 1-1, one interface of class 7) and a card reader
//   (busid 1-2, two interfaces; it is listed only):
//   OP_REQ_DEVLIST, OP_REQ_IMPORT, and USBIP_CMD_SUBMIT, answered with the device descriptor for
//   GET_DESCRIPTOR(device) and with no data otherwise;
// - port 6666, the box's own I/O server, in the framing that UsbipProxyer.doboxio writes and readboxresponse
//   reads: a write adds its bytes to that port's buffer and a read takes them back (a loopback printer).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Box
{
    /// <summary>
    /// Answers come from fixed tables: every device reports the same vendor, product and release
    /// numbers, and every URB and box I/O request gets a zero status. Bytes written to a box I/O
    /// port never reach a printer. They are held in one buffer per port, shared by every connection
    /// under a lock, so a later read on any connection gets them back.
    /// </summary>
    public static class Box
    {
        const ushort vendor = 0x0416, product = 0x5011, bcddevice = 0x0100;
        static readonly Dictionary<int, List<byte>> portbuffers = new Dictionary<int, List<byte>>();

        static void Main()
        {
            start();
            Console.WriteLine("box stand-in: USB/IP on 127.0.0.1:3240, box I/O on 127.0.0.1:6666");
            Thread.Sleep(Timeout.Infinite);
        }

        public static void start()
        {
            serve(3240, usbipsession);
            serve(6666, boxiosession);
        }

        static void serve(int port, Action<NetworkStream> session)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() =>
                    {
                        try { using (client) session(client.GetStream()); }
                        catch (EndOfStreamException) { }
                        catch (IOException) { }
                    }) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        static void usbipsession(NetworkStream stream)
        {
            while (true)
            {
                byte[] head = read(stream, 8);
                // Linux usbipd takes one operation per connection and closes it after a device
                // list or a failed import. This loop instead keeps reading requests on the same
                // connection in any order, and accepts URB commands even before an import.
                if (getshort(head, 0) == 0x0111 && getshort(head, 2) == 0x8005)//OP_REQ_DEVLIST
                {
                    stream.Write(join(opreply(0x0005), putint(2), device("1-1", 1), new byte[] { 7, 1, 2, 0 }, device("1-2", 2), new byte[] { 0x0b, 0, 0, 0, 3, 0, 0, 0 }));
                }
                else if (getshort(head, 0) == 0x0111 && getshort(head, 2) == 0x8003)//OP_REQ_IMPORT
                {
                    string busid = Encoding.ASCII.GetString(read(stream, 32)).TrimEnd('\0');
                    stream.Write(busid == "1-1" ? join(opreply(0x0003), device("1-1", 1)) : join(opreply(0x0003, 1)));
                }
                else if (getint(head, 0) == 1)//USBIP_CMD_SUBMIT
                {
                    byte[] cmd = join(head, read(stream, 40));
                    int length = getint(cmd, 24);
                    bool isout = getint(cmd, 12) == 0;
                    if (isout)
                        read(stream, length);
                    byte[] data = new byte[0];
                    if (cmd[40] == 0x80 && cmd[41] == 6 && cmd[43] == 1)//GET_DESCRIPTOR(device)
                        data = devicedescriptor().Take(Math.Min(length, cmd[46] | cmd[47] << 8)).ToArray();
                    byte[] ret = new byte[48];
                    Array.Copy(putint(3), 0, ret, 0, 4);//USBIP_RET_SUBMIT
                    Array.Copy(cmd, 4, ret, 4, 4);//seqnum
                    Array.Copy(putint(isout ? length : data.Length), 0, ret, 24, 4);//actual_length
                    stream.Write(join(ret, data));
                }
                else
                {
                    // A USBIP_CMD_UNLINK (command 2), which a real USB/IP server answers with
                    // USBIP_RET_UNLINK, ends the session here instead.
                    return;
                }
            }
        }

        static void boxiosession(NetworkStream stream)
        {
            while (true)
            {
                byte[] head = read(stream, 4);
                byte[] request = join(head, read(stream, getint(head, 0) + 4));
                read(stream, 1);//每个请求后多出的一个字节
                int port = getint(request, 16);
                byte[] answer;
                lock (portbuffers)
                {
                    if (!portbuffers.ContainsKey(port))
                        portbuffers[port] = new List<byte>();
                    List<byte> buffer = portbuffers[port];
                    if ((getint(request, 4) & 0x00010000) != 0)//读
                    {
                        byte[] data = buffer.Take(getint(request, 28)).ToArray();
                        buffer.RemoveRange(0, data.Length);
                        answer = join(putint(16 + data.Length), request.Skip(4).Take(12).ToArray(), putint(0), putint(data.Length), data);
                    }
                    else
                    {
                        buffer.AddRange(request.Skip(28).Take(getint(request, 20)));
                        answer = join(putint(12), request.Skip(4).Take(12).ToArray(), putint(0));
                    }
                }
                stream.Write(answer);
            }
        }

        //usbip_usb_device: path, busid, busnum, devnum, speed, idVendor, idProduct, bcdDevice, class, subclass, protocol, configuration, configurations, interfaces
        static byte[] device(string name, byte interfaces)
        {
            byte[] path = new byte[256], busid = new byte[32];
            Encoding.ASCII.GetBytes("/sys/devices/platform/box/usb1/" + name).CopyTo(path, 0);
            Encoding.ASCII.GetBytes(name).CopyTo(busid, 0);
            return join(path, busid, putint(1), putint(name[2] - '0' + 1), putint(2), putshort(vendor), putshort(product), putshort(bcddevice), new byte[] { 0, 0, 0, 1, 1, interfaces });
        }

        //USB device descriptor, little-endian
        static byte[] devicedescriptor()
        {
            return new byte[] { 18, 1, 0x00, 0x02, 0, 0, 0, 64, vendor & 0xff, vendor >> 8, product & 0xff, product >> 8, bcddevice & 0xff, bcddevice >> 8, 0, 0, 0, 1 };
        }

        static byte[] opreply(int code, int status = 0)
        {
            return join(putshort(0x0111), putshort((ushort)code), putint(status));
        }

        static byte[] read(Stream stream, int count)
        {
            byte[] buf = new byte[count];
            for (int got = 0; got < count;)
            {
                int n = stream.Read(buf, got, count - got);
                if (n == 0)
                    throw new EndOfStreamException();
                got += n;
            }
            return buf;
        }

        static void Write(this Stream stream, byte[] buf)
        {
            stream.Write(buf, 0, buf.Length);
        }

        static byte[] join(params byte[][] parts)
        {
            return parts.SelectMany(part => part).ToArray();
        }

        static int getint(byte[] buf, int at)
        {
            return buf[at] << 24 | buf[at + 1] << 16 | buf[at + 2] << 8 | buf[at + 3];
        }

        static int getshort(byte[] buf, int at)
        {
            return buf[at] << 8 | buf[at + 1];
        }

        static byte[] putint(int value)
        {
            return new byte[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }

        static byte[] putshort(ushort value)
        {
            return new byte[] { (byte)(value >> 8), (byte)value };
        }
    }
}
