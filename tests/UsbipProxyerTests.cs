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
            return Util.writenetworkint(new byte[4], 0, value);
        }

        //USBIP_CMD_SUBMIT：seqnum, devid, direction, ep, flags, length, start_frame, packets, interval, setup
        static byte[] submit(int seq, int direction, int ep, int length, byte[] setup)
        {
            return join(putint(1), putint(seq), putint(0x00010002), putint(direction), putint(ep), putint(0), putint(length), new byte[12], setup);
        }

        [Fact]
        public void listimportwriteandreadbackthroughthebox()
        {
            Box.Box.start();
            UsbipProxyer.initlisener("127.0.0.1");
            try
            {
                using (TcpClient client = new TcpClient("127.0.0.1", UsbipProxyer.port))
                {
                    NetworkStream stream = client.GetStream();
                    stream.Write(new byte[] { 1, 0x11, 0x80, 5, 0, 0, 0, 0 }, 0, 8);//OP_REQ_DEVLIST
                    byte[] devlist = read(stream, 12 + 312 + 4);
                    Assert.Equal(1, Util.decodenetworkint(devlist, 8));
                    Assert.Equal("1-1", Encoding.ASCII.GetString(devlist, 12 + 256, 3));
                    Assert.Equal(7, devlist[12 + 312]);//打印机
                }

                using (TcpClient client = new TcpClient("127.0.0.1", UsbipProxyer.port))
                {
                    client.ReceiveTimeout = 5000;
                    NetworkStream stream = client.GetStream();
                    byte[] busid = new byte[32];
                    Encoding.ASCII.GetBytes("1-1").CopyTo(busid, 0);
                    stream.Write(join(new byte[] { 1, 0x11, 0x80, 3, 0, 0, 0, 0 }, busid), 0, 40);//OP_REQ_IMPORT
                    byte[] import = read(stream, 8 + 312);
                    Assert.Equal(0, Util.decodenetworkint(import, 4));
                    Assert.Equal("1-1", Encoding.ASCII.GetString(import, 8 + 256, 3));

                    byte[] getdescriptor = submit(1, 1, 0, 18, new byte[] { 0x80, 6, 0, 1, 0, 0, 18, 0 });
                    stream.Write(getdescriptor, 0, getdescriptor.Length);
                    byte[] descriptor = read(stream, 48 + 18);
                    Assert.Equal(18, Util.decodenetworkint(descriptor, 24));
                    Assert.Equal(new byte[] { 18, 1 }, descriptor.Skip(48).Take(2));

                    byte[] data = Encoding.ASCII.GetBytes("^XA^FDSF1001^XZ");
                    byte[] write = join(submit(2, 0, 1, data.Length, new byte[8]), data);
                    stream.Write(write, 0, write.Length);
                    byte[] written = read(stream, 48);
                    Assert.Equal(2, Util.decodenetworkint(written, 4));
                    Assert.Equal(data.Length, Util.decodenetworkint(written, 24));

                    byte[] readback = submit(3, 1, 1, 64, new byte[8]);
                    stream.Write(readback, 0, readback.Length);
                    byte[] back = read(stream, 48 + data.Length);
                    Assert.Equal(data.Length, Util.decodenetworkint(back, 24));
                    Assert.Equal(data, back.Skip(48));
                }
                //读过设备描述就断开：过10多秒关闭到盒子usbip服务端连接的线程不能让程序崩掉
                Thread.Sleep(17000);
            }
            finally
            {
                UsbipProxyer.stoplisener();
            }
        }
    }
}
