/*
 * Starts the stub box and the UsbipProxyer in the test process and drives the proxy over TCP as a
 * USB/IP client would. It lists devices, imports 1-1, and reads the device descriptor. It then
 * writes 256 KiB to the box and reads it back, checks that an idle connection can outlive the
 * proxy's upstream timeout, and checks that new connections and a stop and restart still work.
 */
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace WindowsFormsApplication1.Tests
{
    //盒子：UsbipProxyer在127.0.0.1:43267代理，后面是stubs/box里的替身盒子
    public class UsbipProxyerTests
    {
        /// <summary>
        /// A closed connection gives 0 and fails the test; with ReceiveTimeout set by the callers,
        /// a stalled proxy makes Read throw instead of hanging.
        /// </summary>
        static byte[] read(NetworkStream stream, int count)
        {
            byte[] buf = new byte[count];
            for (int got = 0; got < count;)
            {
                int n = stream.Read(buf, got, count - got);
                Assert.NotEqual(0, n);
                got += n;
            }
            return buf;
        }

        static byte[] join(params byte[][] parts)
        {
            return parts.SelectMany(part => part).ToArray();
        }

        static byte[] putint(int value)
        {
            // Built with the program's own helper, so these headers use the same byte order the
            // proxy decodes.
            return Util.writenetworkint(new byte[4], 0, value);
        }

        //USBIP_CMD_SUBMIT：seqnum, devid, direction, ep, flags, length, start_frame, packets, interval, setup
        static byte[] submit(int seq, int direction, int ep, int length, byte[] setup)
        {
            // The header is 48 bytes: seven ints, 12 zero bytes for start_frame, packets and
            // interval, then the 8-byte setup. devid 0x00010002 is bus 1, device 2, which the stub
            // reports for 1-1 ('1' - '0' + 1 = 2).
            return join(putint(1), putint(seq), putint(0x00010002), putint(direction), putint(ep), putint(0), putint(length), new byte[12], setup);
        }

        //OP_REQ_DEVLIST：盒子导出打印机（1-1，一个接口）和读卡器（1-2，两个接口）
        static void listdevices()
        {
            using (TcpClient client = new TcpClient("127.0.0.1", UsbipProxyer.port))
            {
                client.ReceiveTimeout = 5000;
                NetworkStream stream = client.GetStream();
                // Version 0x0111, code 0x8005 (OP_REQ_DEVLIST), status 0.
                stream.Write(new byte[] { 1, 0x11, 0x80, 5, 0, 0, 0, 0 }, 0, 8);
                // The reply is 8 header bytes plus a 4-byte count, then 312 bytes per device, 4
                // per interface: one for the printer and two (8 bytes) for the reader.
                byte[] devlist = read(stream, 12 + 312 + 4 + 312 + 8);
                Assert.Equal(2, Util.decodenetworkint(devlist, 8));
                Assert.Equal("1-1", Encoding.ASCII.GetString(devlist, 12 + 256, 3));
                // The byte right after the printer's 312-byte record is its first interface class.
                Assert.Equal(7, devlist[12 + 312]);//打印机
                Assert.Equal("1-2", Encoding.ASCII.GetString(devlist, 12 + 312 + 4 + 256, 3));
            }
        }

        [Fact]
        public void listimportwriteandreadbackthroughthebox()
        {
            Box.Box.start();
            UsbipProxyer.initlisener("127.0.0.1");
            try
            {
                listdevices();

                using (TcpClient client = new TcpClient("127.0.0.1", UsbipProxyer.port))
                {
                    client.ReceiveTimeout = 5000;
                    NetworkStream stream = client.GetStream();
                    byte[] busid = new byte[32];
                    Encoding.ASCII.GetBytes("1-1").CopyTo(busid, 0);
                    // 8 bytes of OP_REQ_IMPORT header plus the 32-byte busid makes 40.
                    stream.Write(join(new byte[] { 1, 0x11, 0x80, 3, 0, 0, 0, 0 }, busid), 0, 40);//OP_REQ_IMPORT
                    // The status int at offset 4 must be 0, followed by the imported device's
                    // 312-byte record.
                    byte[] import = read(stream, 8 + 312);
                    Assert.Equal(0, Util.decodenetworkint(import, 4));
                    Assert.Equal("1-1", Encoding.ASCII.GetString(import, 8 + 256, 3));

                    // Sequence 1 is an IN transfer on endpoint 0 with setup GET_DESCRIPTOR(device)
                    // and wLength 18, so the stub returns all 18 descriptor bytes.
                    byte[] getdescriptor = submit(1, 1, 0, 18, new byte[] { 0x80, 6, 0, 1, 0, 0, 18, 0 });
                    stream.Write(getdescriptor, 0, getdescriptor.Length);
                    byte[] descriptor = read(stream, 48 + 18);
                    // Offset 24 of USBIP_RET_SUBMIT is actual_length.
                    Assert.Equal(18, Util.decodenetworkint(descriptor, 24));
                    Assert.Equal(new byte[] { 18, 1 }, descriptor.Skip(48).Take(2));

                    //256K的写分两次到，第二次和读回的请求一起到；读回的256K从盒子那边也是分几次到
                    byte[] data = Enumerable.Range(0, 262144).Select(i => (byte)i).ToArray();
                    // 48 + 262144 + 48 bytes in total. Only the first 1000 bytes go out before the
                    // pause, so the proxy first sees a partial OUT URB.
                    byte[] write = join(submit(2, 0, 1, data.Length, new byte[8]), data, submit(3, 1, 1, data.Length, new byte[8]));
                    stream.Write(write, 0, 1000);
                    Thread.Sleep(100);
                    stream.Write(write, 1000, write.Length - 1000);
                    // The OUT reply for sequence 2 carries no data, only actual_length equal to
                    // the bytes written.
                    byte[] written = read(stream, 48);
                    Assert.Equal(2, Util.decodenetworkint(written, 4));
                    Assert.Equal(data.Length, Util.decodenetworkint(written, 24));
                    // The stub's loopback buffer hands back exactly the bytes written, so the IN
                    // reply for sequence 3 must match them.
                    byte[] back = read(stream, 48 + data.Length);
                    Assert.Equal(3, Util.decodenetworkint(back, 4));
                    Assert.Equal(data, back.Skip(48));

                    //读过设备描述后连着不动：过10多秒关闭到盒子usbip服务端连接的线程不能让程序崩掉
                    Thread.Sleep(17000);
                }
                //之后的新连接还要能从握手开始
                listdevices();

                //停了再开还能用
                UsbipProxyer.stoplisener();
                Thread.Sleep(500);
                UsbipProxyer.initlisener("127.0.0.1");
                listdevices();
            }
            finally
            {
                // Only the proxy is stopped; the stub box keeps listening on its background
                // threads until the test process exits.
                UsbipProxyer.stoplisener();
            }
        }
    }
}
