/*
 * Runs a local TCP proxy on the loopback interface for a USB/IP client and splits that client's
 * traffic between two back ends on the box host. initlisener starts one worker thread that accepts
 * one client at a time and reads whole USB/IP messages with readmessage. Device-list, import and
 * control requests go to the real USB/IP server. CMD_SUBMIT transfers on a non-zero endpoint with
 * an all-zero setup go to the box's own service, whose reply is rebuilt as a USB/IP return header.
 * After a device-descriptor request, a timer thread closes the real-server link once its replies
 * go quiet, and every later request then goes to the box. All state is static and shared by the
 * worker, the timer threads and callers of initlisener/stoplisener.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;


namespace WindowsFormsApplication1
{
    public class UsbipProxyer
    {
        /// <summary>
        /// Read by the worker's accept poll every 100 ms, so stoplisener can end the thread without
        /// closing the listener. initlisener clears it again before reusing the listener.
        /// </summary>
        private volatile static bool stoped = false;//定义这个是为了下次开始的时候可以复用 已经启动的监听工作线程
        /// <summary>
        /// Once true, workingcircle sends every request to the box, including control requests.
        /// Only closerealserver sets it, and each newly accepted client resets it.
        /// </summary>
        private volatile static bool realserverclosed = false;//去usbipserver上获取完过configuration描述后
        /// <summary>
        /// Set after each reply from the real server. closerealserver does nothing until it is
        /// true.
        /// </summary>
        private volatile static bool realserverreplyed = false;//去usbipserver上获取完过configuration描述后进行下一步操作自动关闭与真实server的连接，避免读卡器的操作也被真实服务器的连接打岔导致读卡器工作失败
        /// <summary>
        /// Time of the last real-server reply. closerealserver measures the idle gap from this
        /// value.
        /// </summary>
        private static DateTime realserverreplyedtime = DateTime.Now;
        /// <summary>
        /// Loopback port that the USB/IP client connects to. The box-side ports 3240 and 6666 are
        /// hard-coded in sendtorealserver and doboxio.
        /// </summary>
        public const int port = 43267;

        /// <summary>
        /// Byte sizes of the device and interface records, taken with sizeof in an unsafe context.
        /// sendtorealserver uses them to know how much of a device-list or import reply to read.
        /// </summary>
        private unsafe static int UsbDeviceStructSize = sizeof(UsbDeviceStruct);
        private unsafe static int UsbInterfaceStructSize = sizeof(UsbInterfaceStruct);


        /// <summary>
        /// Only sets the stop flag and interrupts the worker. The worker then leaves through the
        /// ThreadInterruptedException handler or the stoped check. The TcpListener stays started so
        /// initlisener can reuse it.
        /// </summary>
        public static void stoplisener()
        {
            try
            {
                stoped = true;
                if (workingthread != null)
                {
                     if(workingthread.IsAlive)
                     workingthread.Interrupt();
                }
            }
            catch (Exception e)
            {
                Util.outmsg(e.Message);
            }
        }

        static private TcpListener listener;
        static private Thread workingthread;
        static private string boxip;
        /// <summary>
        /// Can be called again after stoplisener. The box address is replaced each time, the
        /// loopback listener is created only on the first call, and a worker thread is started only
        /// if none is running.
        /// </summary>
        static public void initlisener(string boxip)
        {
            UsbipProxyer.boxip = boxip;
            stoped = false;
            
            if (listener == null)
            {
                listener = new TcpListener(IPAddress.Loopback, port);
                listener.Start();
                Util.outmsg("listen at localhost " + port);
            }
            else
            {
                Util.outmsg("use old listener, ignore start");
            }
            
            if(workingthread==null || !workingthread.IsAlive)//stoplisener后线程已经结束，结束的线程不能再Start
               workingthread = new Thread(workingcircle);
            // When the old thread is still alive (it has not yet seen the stop flag), the flag was
            // just cleared, so that thread simply keeps serving and no second worker starts.
            if(!workingthread.IsAlive)
            workingthread.Start();
        }

        /// <summary>
        /// Connection to the real USB/IP server, opened lazily by sendtorealserver. The timer
        /// thread and the worker both close it.
        /// </summary>
        private static TcpClient usbiprealclient;
        /// <summary>
        /// Persistent connection to the box service, kept across requests. doboxio replaces it
        /// through insureconnection.
        /// </summary>
        private static TcpClient boxclient;


        //后台线程 一段时间无数据则关闭real server的连接
        public static void closerealserver()
        {
            // Checks every 5 s. It fires only when a real-server reply has been seen and the
            // Seconds part of the time since the last reply exceeds 10. It then marks the server
            // closed and ends the thread.
            while (true)
            {
                Util.outmsg("sleep 5s before check");
                Thread.Sleep(5000);
                if (realserverreplyed && DateTime.Now.Subtract(realserverreplyedtime).Seconds > 10)
                {
                    Util.outmsg("close real server client");
                    realserverclosed = true;
                    usbiprealclient?.Close();
                    break;
                }
            }
        }

        public static void workingcircle()
        {

            // One buffer is reused for every message of the connection. readmessage overwrites it
            // from offset 0 each time.
            Byte[] readbuf = new Byte[1024 * 1000];
            while (true)
            {
                //等待客户的连接 这样设计 不方便中断线程，
                TcpClient usbipclient;
                // Polls Pending instead of blocking in AcceptTcpClient, so the stop flag and
                // Thread.Interrupt can take effect within about 100 ms.
                while (!listener.Pending())
                {
                    try
                    {
                        System.Threading.Thread.Sleep(100);
                        if (stoped)
                        {
                            break;
                        }
                    }
                    catch (ThreadInterruptedException e)
                    {
                        return;
                    }
                }
                if (stoped) return;
                usbipclient = listener.AcceptTcpClient();
                realserverclosed = false;//上一个连接关过真实服务器的话，新连接还要先跟真实服务器握手
                usbiprealclient = null;//关掉的连接不能再用

                Util.outmsg("收到连接" + usbipclient.Client.RemoteEndPoint.ToString());
                // Serves the accepted client until Connected turns false. Exceptions from one
                // request are only logged, and the loop moves on to the next message.
                while (true)
                {
                    if (!usbipclient.Connected)
                    {
                        Util.outmsg("连接断开" + usbipclient);
                        if (usbiprealclient != null && usbiprealclient.Connected)
                        {
                            //连接断开了，关闭与后面真实服务器的连接
                            usbiprealclient.Close();
                            usbiprealclient = null;
                        }
                        break;
                    }
                    try
                    {
                        int readsize = readmessage(usbipclient.GetStream(), readbuf);
                        // A zero-length read means the client closed its side. If the OS
                        // connection table no longer shows the connection as Established, closing
                        // the client makes Connected false, so the next pass leaves the loop.
                        if (readsize == 0)
                        {
                            if (Util.GetTcpState(usbipclient) != System.Net.NetworkInformation.TcpState.Established)
                            {
                                usbipclient.Close();
                            }
                            System.Threading.Thread.Sleep(100);
                            continue;
                        }

                        Util.outmsg("read from usbipclient");
                        Util.outbytes(readbuf, readsize);

                        // Each matching request starts its own timer thread. That thread can only
                        // close the real-server link after at least one real reply has been
                        // recorded.
                        if (isusbgetdescriptor(readbuf, readsize))
                        {
                            Util.outmsg("进行过获取配置操作,尝试5s后关闭到usbip 服务端的连接。");
                            Thread t = new Thread(UsbipProxyer.closerealserver);
                            t.Start();
                        }

                        //如果已经关闭了 后面的请求全部走mitm
                        Byte[] buftowrite;
                        // Control and setup traffic goes to the real server while it is open.
                        // Endpoint transfers go to the box at all times, and everything goes to
                        // the box after the real server is closed.
                        if (!realserverclosed && !isnoremalinout(readbuf, readsize))
                        {
                            buftowrite = sendtorealserver(readbuf, readsize);
                            realserverreplyed = true;
                            realserverreplyedtime = DateTime.Now;
                        }
                        else
                        {
                            buftowrite = sendtoboxserver(readbuf, readsize);
                        }

                        Util.outmsg("read from box");
                        Util.outbytes(buftowrite, buftowrite.Length);

                        // An empty reply array writes nothing back, so the client receives no
                        // answer to that request.
                        usbipclient.GetStream().Write(buftowrite, 0, buftowrite.Length);

                    }
                    catch (Exception e)
                    {
                        Util.outmsg(e.Message);
                    }
                }
            }


        }

        /// <summary>
        /// Turns a USB/IP CMD_SUBMIT into a box I/O call. The command is at offset 0, the direction
        /// at 12 (0 is OUT, 1 is IN), the endpoint at 16 and the transfer length at 24. For OUT,
        /// the payload starts at 48. Anything shorter than 48 bytes, and any other command, gets an
        /// empty reply.
        /// </summary>
        static private Byte[] sendtoboxserver(Byte[] readbuf, int len)
        {
            if (len < 48)
            {
                Util.outmsg("send to box server data can't parse!");
                Util.outbytes(readbuf, len);
                return new Byte[0];
            }

            int command = Util.decodenetworkint(readbuf, 0);
            int direction = Util.decodenetworkint(readbuf, 12);
            int port = Util.decodenetworkint(readbuf, 16);
            int datalen = Util.decodenetworkint(readbuf, 24);
            Byte[] data = new Byte[0];
            if (command == 1)
            {
                if (direction == 0)
                {
                    
                    Util.outmsg("write to usb port" + port + " " + datalen + " bytes");
                    Util.outbytes(readbuf.Skip(48).Take(datalen).ToArray(), datalen);
                    data = readbuf.Skip(48).Take(datalen).ToArray();
                }
                else if (direction == 1)
                {
                    Util.outmsg("read from usb port" + port + " max " + datalen + " bytes");
                }

                // The sequence number (offset 4) and device id (offset 8) are passed through, so
                // the reply header matches the request the client is waiting on.
                return doboxio(command, direction, port, datalen, Util.decodenetworkint(readbuf, 4), Util.decodenetworkint(readbuf, 8), data);
            }
            else
            {
                Util.outmsg("send to box server not normal data, don't know what to do,command is " + command);
                Util.outbytes(readbuf, len);
                return new Byte[0];
            }

        }

        /// <summary>
        /// Returns the client that the caller must keep, because the object may be a new one. A
        /// client whose connection the OS table no longer shows as Established is closed and
        /// replaced with a fresh connection.
        /// </summary>
        static private TcpClient insureconnection(TcpClient client, string boxip, int port)
        {
            if (client == null)
            {
                client = new TcpClient();
            }

            if (!client.Connected)
            {
                client.Connect(boxip, port);
                client.NoDelay = true;
            }

            if (Util.GetTcpState(client) != System.Net.NetworkInformation.TcpState.Established)
            {
                client.Close();
                client = new TcpClient();
                client.Connect(boxip, port);
                client.NoDelay = true;
            }

            return client;
        }

        /// <summary>
        /// Builds the 48-byte USB/IP reply header that doboxio sends back in place of a real server
        /// reply. Every field not written here, including the status word at offset 20, stays zero.
        /// </summary>
        static private Byte[] genfackersp(int command, int direction, int port, int datalen, int seq, int devid)
        {
            Byte[] buf = new Byte[48];
            for (int i = 0; i < buf.Length; i++)
            {
                buf[i] = 0;
            }
            Util.writenetworkint(buf, 0, command == 1 ? 3 : 0);//本来是1的，但是usbip用0判断是怎么和成功没对上，所以先匹配成功。
            Util.writenetworkint(buf, 4, seq);
            Util.writenetworkint(buf, 8, devid);
            Util.writenetworkint(buf, 12, direction == 0 ? 1 : 0);//方向反的，usbip真没用心写
            Util.writenetworkint(buf, 16, port);
            Util.writenetworkint(buf, 24, datalen);
            return buf;
        }

        //对盒子服务端做io 如果是8040a传过来的配置说明报文，则抢占和得到包装后返回
        static private Byte[] doboxio(int command, int direction, int port, int datalen, int seq, int devid, Byte[] data)
        {
            // Example request frame for an OUT transfer of 10 bytes: the length word is 30, then
            // 0x101, 4, 0x200, the endpoint, 10, 0x300, then the 10 data bytes. That fills 38
            // bytes. For IN, the flag 0x00010000 is ORed into the sequence words, the length word
            // is 24, and the last word holds the maximum read size instead of the data.
            boxclient = insureconnection(boxclient, boxip, 6666);

            int len = datalen + 20;
            int readsequence = 0x00000101;
            int writesequence = 0x00000200;
            int returnsequence = 0x00000300;
            if (direction == 1)
            {
                int readwrite = 0x00010000;
                len = 24;
                readsequence |= readwrite;
                writesequence |= readwrite;
                returnsequence = 0x00010400;
            }
            // Room for the 28 fixed header bytes, the payload and spare bytes. This always covers
            // the extra byte that is written after the frame.
            Byte[] writebuf = new Byte[datalen + 33];
            int to = 0;
            Util.writenetworkint(writebuf, to, len);
            to += 4;
            Util.writenetworkint(writebuf, to, readsequence);
            to += 4;
            Util.writenetworkint(writebuf, to, 4);
            to += 4;
            Util.writenetworkint(writebuf, to, writesequence);
            to += 4;
            Util.writenetworkint(writebuf, to, port);
            to += 4;
            if (direction == 1)
            {
                Util.writenetworkint(writebuf, to, 4);
            }
            else
            {
                Util.writenetworkint(writebuf, to, datalen);
            }
            to += 4;
            Util.writenetworkint(writebuf, to, returnsequence);
            to += 4;
            if (direction == 1)
            {
                Util.writenetworkint(writebuf, to, datalen);
                to += 4;
            }
            else
            {
                Array.Copy(data, 0, writebuf, to, datalen);
                to += datalen;
            }

            boxclient.GetStream().Write(writebuf, 0, to + 1);//+1是盒子服务端的坑，什么都不会发生的，不知道为啥

            // In the box reply, the status is at offset 16. For a successful IN transfer, the
            // number of bytes read is at offset 20 and the data starts at offset 24.
            Byte[] respbyte = readboxresponse(boxclient);

            int status = Util.decodenetworkint(respbyte, 16);
            int readlen = 0;
            if (direction == 1 && status == 0)
            {
                readlen = Util.decodenetworkint(respbyte, 20);
            }

            // The reply length is 0 on a non-zero box status, the requested length for OUT, and
            // the box-reported length for IN. Example: an IN of up to 64 bytes that returns 18
            // gives a 66-byte reply, made of the header plus 18 data bytes.
            Byte[] header = genfackersp(command, direction, port, status != 0 ? 0 : direction == 0 ? datalen : readlen, seq, devid);
            Byte[] writebacktoclient = new Byte[48 + readlen];
            Array.Copy(header, writebacktoclient, 48);
            if (direction == 1 && status == 0)
            {
                Array.Copy(respbyte, 24, writebacktoclient, 48, readlen);
            }

            return writebacktoclient;


        }


        //往盒子里塞方式由于l usbip已经拆开过了，由负责写的部分跟client对接，做接入服务器安全认证，回来由负责读的部分，一种是命令回复的，一种是主动上报连接断开的
        //如果接入服务器不跟客户端handshake,客户端可发送的命令不会有这种上报情况，所以简单解决问题

        //读取盒子服务端的数据包体
        static private Byte[] readboxresponse(TcpClient boxclient)
        {
            // The box frame starts with a 4-byte big-endian size. The buffer is that size plus 8,
            // and the code reads size+4 further bytes after the prefix. For a prefix of 20, the
            // buffer is 28 bytes and 24 more are read.
            Byte[] header = new Byte[4];
            readfull(boxclient.GetStream(), header, 0, 4);

            int totalsize = Util.decodenetworkint(header, 0);
            Byte[] data = new Byte[totalsize + 8];
            Array.Copy(header, data, 4);
            int havereaded = 4;
            readfull(boxclient.GetStream(), data, havereaded, 4 + totalsize);
            return data;
        }

        //读满count字节，一个包可能分几次到；对端关了就抛异常
        static private void readfull(System.IO.Stream stream, Byte[] buf, int offset, int count)
        {
            // Stream.Read may return fewer bytes than asked for. The loop keeps reading until
            // count is met, and a zero read stops it with EndOfStreamException.
            while (count > 0)
            {
                int readsize = stream.Read(buf, offset, count);
                if (readsize == 0) throw new System.IO.EndOfStreamException();
                offset += readsize;
                count -= readsize;
            }
        }

        //从usbip客户端读一个完整的请求：OP_REQ_DEVLIST 8字节，OP_REQ_IMPORT 40字节，USBIP_CMD 48字节头，OUT方向的CMD_SUBMIT后面跟数据
        //一个请求可能分几次到，几个请求也可能一次到
        static private int readmessage(System.IO.Stream stream, Byte[] readbuf)
        {
            // Returns 0 only when the very first read finds the stream closed. Every other short
            // read is completed with readfull, which throws if the peer goes away mid-message.
            int readsize = stream.Read(readbuf, 0, 4);
            if (readsize == 0) return 0;
            readfull(stream, readbuf, readsize, 4 - readsize);
            int len = readbuf[0] == 1 ? (readbuf[3] == 3 ? 40 : 8) : 48;//OP请求以版本0x0111开头
            readfull(stream, readbuf, 4, len - 4);
            // A CMD_SUBMIT (command 1) in the OUT direction (0) carries its payload after the
            // header, with the length taken from offset 24. For a length of 31, the returned size
            // is 79. OP requests start with 0x0111, so they never match here.
            if (Util.decodenetworkint(readbuf, 0) == 1 && Util.decodenetworkint(readbuf, 12) == 0)
            {
                readfull(stream, readbuf, 48, Util.decodenetworkint(readbuf, 24));
                len += Util.decodenetworkint(readbuf, 24);
            }
            return len;
        }


        //是不是正常读写操作
        static bool isnoremalinout(Byte[] readbuf, int len)
        {
            //8040a接的都是48字节大小的
            if (len >= 48 && Util.decodenetworkint(readbuf, 0) == 1)
            {
                // True only for CMD_SUBMIT in either direction on a non-zero endpoint (offset 16)
                // whose setup bytes at 40..47 are all zero. In practice that means data transfers
                // rather than control requests.
                int direction = Util.decodenetworkint(readbuf, 12);
                if (direction == 0 || direction == 1)
                {
                    int size = Util.decodenetworkint(readbuf, 16);
                    if (size != 0 && Util.decodenetworkint(readbuf, 40) == 0 && Util.decodenetworkint(readbuf, 44) == 0)
                        return true;
                }
            }
            return false;
        }

        //是不声明我是co8040
        static bool isusbsetconfig(Byte[] readbuf, int len)
        {
            if (len == 48)
            {
                if (Util.decodenetworkint(readbuf, 0) == 1)
                {

                }
            }
            return false;
        }

        //是不是获取配置命令
        static bool isusbgetdescriptor(Byte[] readbuf, int len)
        {
            if (len == 48)
            {
                // Matches only a 48-byte IN CMD_SUBMIT whose setup starts with a standard
                // device-to-host GET_DESCRIPTOR. wValue is stored little-endian, so bytes 00 01
                // mean descriptor type 1, index 0.
                if (Util.decodenetworkint(readbuf, 0) == 1 && Util.decodenetworkint(readbuf, 12) == 1)
                {
                    //标准的读取设备描述对应的usbipcommand的setup  bRequestType bRequest wValue wIndex wLength
                    //80 06 00 01
                    if (readbuf[40] == 0x80 && readbuf[41] == 6 && readbuf[42] == 0 && readbuf[43] == 1)
                    {
                        return true;
                    }

                }
            }
            return false;

        }

        //向真实服务器回应,方便对underdevelop的东西调试。。。。
        static private Byte[] sendtorealserver(Byte[] readbuf, int len)
        {
            // Returns null when no box address is set. The caller then fails when it logs or
            // writes the reply, and its catch only logs the message.
            if (boxip == null || "" == boxip)
            {
                Util.outmsg("boxip is empty!!!!");
                return null;
            }
            Byte[] writebackbuf = new Byte[1024 * 1000];
            // Connects lazily to port 3240 on the box host. A closed connection is discarded by
            // workingcircle when a new client arrives.
            if (usbiprealclient == null) usbiprealclient = new TcpClient();
            if (!usbiprealclient.Connected)
            {
                usbiprealclient.Connect(boxip, 3240);
                usbiprealclient.NoDelay = true;
            }

            usbiprealclient.GetStream().Write(readbuf, 0, len);
            int offset = 0;
            //已知的两种setup
            if (len == 8 || len == 40)
            {
                // Device-list reply: an 8-byte header, a 4-byte device count, and then for each
                // device one device record followed by as many interface records as its last byte
                // (bNumInterfaces) says. The total length is known only while parsing.
                if (readbuf[3] == 5 && len == 8)
                {
                    while (offset < 8)
                    {
                        offset += usbiprealclient.GetStream().Read(writebackbuf, offset, 8 - offset);
                    }

                    while (offset < 12)
                    {
                        offset += usbiprealclient.GetStream().Read(writebackbuf, offset, 12 - offset);
                    }
                    int deviceslen = Util.decodenetworkint(writebackbuf, 8);
                    Util.outmsg("has " + deviceslen + " devices to import ");
                    for (int i = 0; i < deviceslen; i++)
                    {
                        int toread = offset;
                        while (offset < toread + UsbDeviceStructSize)
                        {
                            offset += usbiprealclient.GetStream().Read(writebackbuf, offset, toread + UsbDeviceStructSize - offset);
                        }

                        int interfacelen = writebackbuf[offset - 1] & 255;//本设备的bNumInterfaces
                        Util.outmsg("device " + i + " have " + interfacelen + " interfaces");
                        for (int j = 0; j < interfacelen; j++)
                        {
                            toread = offset;
                            while (offset < toread + UsbInterfaceStructSize)
                            {
                                offset += usbiprealclient.GetStream().Read(writebackbuf, offset, toread + UsbInterfaceStructSize - offset);
                            }
                        }

                    }
                }
                else if (readbuf[3] == 3 && len == 40)
                {
                    //已知setup 且第四位为0x03表明设置选择设备是
                    int toread = offset;
                    while (offset < toread + 8 + UsbDeviceStructSize)//OP_REP_IMPORT是8字节头加设备
                    {
                        offset += usbiprealclient.GetStream().Read(writebackbuf, offset, toread + 8 + UsbDeviceStructSize - offset);
                    }
                }
            }
            else
            {
                //USBIP_RET是48字节头，IN方向的后面跟actual_length字节数据，可能分几次到
                readfull(usbiprealclient.GetStream(), writebackbuf, 0, 48);
                // For IN requests, actual_length is read from offset 24 of the reply header. OUT
                // replies are header only. Example: an IN reply reporting 8 bytes gives offset 56.
                offset = 48 + (Util.decodenetworkint(readbuf, 12) == 1 ? Util.decodenetworkint(writebackbuf, 24) : 0);
                readfull(usbiprealclient.GetStream(), writebackbuf, 48, offset - 48);
            }

            // Returns only the bytes actually received. If an 8- or 40-byte request is not one of
            // the two known OP codes, offset stays 0 and the reply is empty.
            return writebackbuf.Take(offset).ToArray();
        }

    }
}
