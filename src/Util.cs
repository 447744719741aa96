/*
 * Static helpers for the rest of the application. The proxy relies on the big-endian integer
 * encoding, the OS TCP-table state lookup and console logging switched by debug. The rest covers
 * UTF-8 files under a data folder beside the executable, JSON-to-DataSet conversion, text checks
 * for addresses, phone numbers and names, ZXing barcode and QR images, and WMI printer and driver
 * queries. Other helpers poll BoxUtil for newly attached unknown USB devices, send signed printer
 * reports with WebClient, and refresh a printer-driver map file at most once per 600 s.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Drawing;
using System.Security.Principal;
using System.Management;
using ZXing.QrCode;
using System.Drawing.Imaging;
using System.Text.RegularExpressions;
using System.IO;
using System.Diagnostics;
using System.Web;
using ZXing;
using ZXing.Common;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data;
namespace WindowsFormsApplication1
{
    public class Util
    {
        public static bool debug = true;
        private static string datadir = "data";


        /// <summary>
        /// Finds the entry in the system-wide active TCP table whose local and remote endpoints
        /// both equal the client's. It returns Unknown when there is none, and SingleOrDefault
        /// throws if more than one entry matches.
        /// </summary>
        public static TcpState GetTcpState(TcpClient tcpClient)
        {
            var state = IPGlobalProperties.GetIPGlobalProperties()
                .GetActiveTcpConnections()
                .SingleOrDefault(x => x.LocalEndPoint.Equals(tcpClient.Client.LocalEndPoint)
                                                     && x.RemoteEndPoint.Equals(tcpClient.Client.RemoteEndPoint)
                              );
            return state != null ? state.State : TcpState.Unknown;
        }

        public static int decodenetworkint(Byte[] buf, int start)
        {

            // Big-endian read of 4 bytes. For example, 00 01 04 00 gives 0x00010400. A first byte
            // of 0x80 or higher gives a negative int.
            return (buf[start] << 24) | (buf[start + 1] << 16) | (buf[start + 2] << 8) | (buf[start + 3]);
        }

        public static Byte[] writenetworkint(Byte[] buf, int start, int towrite)
        {
            // Each shift pair moves the wanted byte to the top and back down, and the byte cast
            // keeps only its low 8 bits. Example: 0x00010400 is written as 00 01 04 00. The same
            // buffer is returned for chaining.
            buf[start] = (byte)(towrite >> 24);
            buf[start + 1] = (byte)(towrite << 8 >> 24);
            buf[start + 2] = (byte)(towrite << 16 >> 24);
            buf[start + 3] = (byte)(towrite << 24 >> 24);
            return buf;
        }

        public static void outmsg(string msg)
        {
            if (debug)
                Console.WriteLine(msg);
        }

        /// <summary>
        /// Prints len bytes as hex, 16 per row, after a total-count line. len must not exceed
        /// bytes.Length, and a len of 0 prints nothing.
        /// </summary>
        public static void outbytes(Byte[] bytes, int len)
        {
            if (!debug)
                return;
            for (int i = 0; i < len; i++)
            {

                if (i == 0)
                {
                    outmsg(" totle bytes is " + len);
                }
                else
                {
                    if (i % 16 == 0)
                    {
                        outmsg("");
                    }
                }

                Console.Write("{0:X2} ", 0xFF & bytes[i]);
            }


            if (len % 16 != 0)
                outmsg("");
        }



        /// <summary>
        /// Falls back to the console log when a message box cannot be shown.
        /// </summary>
        public static void alertmsg(string msg)
        {
			try {
            System.Windows.Forms.MessageBox.Show(msg);
			}catch(Exception e){
			outmsg(msg);
			outmsg(e.StackTrace);
			}
        }

        /// <summary>
        /// Encodes the image as JPEG in memory, whatever its original format, and returns the bytes
        /// as Base64.
        /// </summary>
        internal static string imgbase64encode(Image image)
        {
            MemoryStream ms = new MemoryStream();
            image.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
            string base64 = Convert.ToBase64String(ms.ToArray());
            return base64;
        }


		
        //保存文件到根目录下，不考虑文件的线程安全性，因为单线程的，处理流程简单
        public static void savefile(string name, string content)
        {
            // The file lives at the executable's folder plus data plus name. name may contain
            // subfolders, and any missing folders are created first.
            string fn = getexedir() + @"\" + datadir + @"\" + name;
           
            if (!Directory.Exists(Path.GetDirectoryName(fn)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(fn));
            }
            // FileMode.Create truncates any existing file, so content must be the whole file each
            // time.
            FileStream manifest = new FileStream(fn, FileMode.Create);//每次所有的保存都必须用之前的文件完整，必须全量写入
            Byte[] contentbuf = Encoding.UTF8.GetBytes(content);
            manifest.Write(contentbuf, 0, contentbuf.Length);
            manifest.Close();

        }

        //获取文件为字符串
        public static string getfile(string name)
        {
            // Reads the same path savefile writes. It returns null for a missing file or any other
            // read error, so callers must check for null.
            string fn = getexedir() + @"\" + datadir + @"\" + name;
            try
            {
                StreamReader sr = new StreamReader(fn, Encoding.UTF8);
                string ret = sr.ReadToEnd();
                sr.Close();

                return ret;
            }
            catch (Exception e)
            {

                outmsg(e.Message);

                return null;
            }



        }



        //通用的JArray 类型转换函数为dataset
        internal static DataSet jarray2dataset(JArray jarray)
        {

            // Columns come from the properties of the first object only. Every later object may
            // only use those names, because setting an unknown column throws. An empty array gives
            // one empty table named area. Every value is stored as its string form.
            DataSet ds = new DataSet();
            DataTable dt = ds.Tables.Add("area");
            if (jarray.Count > 0)
            {
                JObject job = (JObject)jarray[0];
                foreach (JProperty ja in job.Properties())
                {
                    dt.Columns.Add(ja.Name);
                }
                for (int i = 0; i < jarray.Count; i++)
                {
                    job = (JObject)jarray[i];
                    DataRow datarow = dt.NewRow();
                    foreach (JProperty ja in job.Properties())
                    {
                        datarow[ja.Name] = ja.Value.ToString();
                    }
                    dt.Rows.Add(datarow);
                }
            }
            return ds;

        }

        /// <summary>
        /// Reports the bitness of the operating system, not of the running process.
        /// </summary>
        internal static bool isamd64()
        {
            return Environment.Is64BitOperatingSystem;
        }

        public static string getplatform()
        {

            if (Util.isamd64())
            {
                return "amd64";
            }
            else
                return "i386";
        }


        private static List<string> alladdr = null;
        /// <summary>
        /// Inputs longer than 1000 characters are rejected outright. The area list is loaded once
        /// from ExcelUtil and cached for all later calls. The input counts as an address if any
        /// area name is a substring of it, and the timing log is written only when nothing matched.
        /// </summary>
        public static bool checkisaddress(string addr)
        {
            if (addr.Length > 1000)
            {
                outmsg("ignore input longer than 6000 acture length:" + addr.Length);
                return false;
            }

            if (alladdr == null)
            {
                long loadstart = DateTime.Now.Ticks;
                alladdr = ExcelUtil.getallarea();
                long loadend = DateTime.Now.Ticks;
                outmsg("load cities used " + (loadend - loadstart) / TimeSpan.TicksPerMillisecond + "ms , total area" + alladdr.Count);
            }

            long checkstart = DateTime.Now.Ticks;
            foreach (string area in alladdr)
            {
                if (addr.IndexOf(area) >= 0)
                {
                    return true;
                }
            }
            long checkend = DateTime.Now.Ticks;
            outmsg("check cities used " + (checkend - checkstart) / TimeSpan.TicksPerMillisecond + "ms , total area" + alladdr.Count);
            return false;


        }

        /// <summary>
        /// Replaces any attached console with a new one and rebinds Console.Out to its standard
        /// output handle (-11) with the WINAPI.MY_CODE_PAGE encoding. outmsg output then shows in
        /// that window.
        /// </summary>
        internal static void alloctcmd()
        {
            WINAPI.FreeConsole();
            WINAPI.AllocConsole();
            IntPtr stdHandle = WINAPI.GetStdHandle(-11);
            Microsoft.Win32.SafeHandles.SafeFileHandle safeFileHandle = new Microsoft.Win32.SafeHandles.SafeFileHandle(stdHandle, true);
            FileStream fileStream = new FileStream(safeFileHandle, FileAccess.Write);
            Encoding encoding = System.Text.Encoding.GetEncoding(WINAPI.MY_CODE_PAGE);
            StreamWriter standardOutput = new StreamWriter(fileStream, encoding);
            standardOutput.AutoFlush = true;
            Console.SetOut(standardOutput);

            Console.WriteLine("started debugmode");
        }

        /// <summary>
        /// Matches by suffix of the process name, which has no .exe extension. A short argument can
        /// therefore match several different processes.
        /// </summary>
        public static bool hasprocess(string exe)
        {

            Process[] myproceslist = Process.GetProcesses();
            foreach (Process s in myproceslist)
            //遍历所有的进程名 
            {
                if (s.ProcessName.EndsWith(exe))
                {
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Mobile numbers: an optional +86 prefix, 1 followed by one listed digit and one more
        /// digit, then two groups of four digits with optional spaces or dashes, as in 138 1234
        /// 5678. The lookarounds stop a match inside a longer digit or dash run.
        /// </summary>
        private static string CELLPHONE_REGEX = @"(?<![\d-])(\+?86-?)?([1][3,4,5,8,7][0-9])[\s\u00A0]*[- ]?[\s\u00A0]*([0-9]{4})[- ]?([0-9]{4})(?![\d-])";
        private static Regex regcellphone = new Regex(CELLPHONE_REGEX);

        /// <summary>
        /// Landlines: an optional +86 prefix, a 0 followed by 2 or 3 digits as the area code, an
        /// optional dash, then 5 to 10 digits, as in 010-12345678.
        /// </summary>
        private static string TELPHONE_REGEX = @"(?<![\d-])(\+?86-?)?([0]\d{2,3})[\s\u00A0]*(-)?[\s\u00A0]*([0-9]{5,10})(?![\d-])";
        private static Regex regtelphone = new Regex(TELPHONE_REGEX);

        /// <summary>
        /// Service numbers in a 3-3/4-3/4 digit layout, as in 400-123-4567. The middle separator
        /// may be an ASCII dash or an em dash.
        /// </summary>
        private static string SERVICETEL = @"(?<![\w-])(\+?86-?)?([0-9]{3})[\s\u00A0]*([-—])?[\s\u00A0]*([0-9]{3,4})(-)?([0-9]{3,4})(?![\d-])";
        private static Regex regservice = new Regex(SERVICETEL);

        public static bool checkistelnumber(string addr)
        {
            // The three patterns are tried in order, and one hit is enough.
            if (addr.Length > 1000)//太长了 就不用查了
                return false;

            return regcellphone.IsMatch(addr) || regtelphone.IsMatch(addr) || regservice.IsMatch(addr);

        }

        

        public static string getexefile()
        {
            return Path.GetFileName(System.Reflection.Assembly.GetExecutingAssembly().Location);
        }

        public static string getexefile_withdir()
        {
            return System.Reflection.Assembly.GetExecutingAssembly().Location;
        }

        public static string getdocumentdir()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.Personal); 
        }

        /// <summary>
        /// Creates the fixed drivers folder under the user's Documents folder if it is missing, and
        /// returns its path.
        /// </summary>
        public static string getdriverdir()
        {
            string dir = getdocumentdir() + @"\56laile\drivers";
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            return dir;
        }

        public static string getexedir()
        {
            return Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
        }

        public static bool checkisimg(string f)
        {
            // Compares the extension case-insensitively against four image types. A name with no
            // extension gives false.
            string extension = Path.GetExtension(f).ToLower();
            if (extension == ".png" || extension == ".jpg" || extension == ".jpeg" || extension == ".bmp")
            {
                return true;
            }
            return false;
        }


        /// <summary>
        /// Accepts 1 to 5 characters from the CJK range 一..龥 after trimming. Any space, Latin
        /// letter or digit makes it fail.
        /// </summary>
        private static Regex nameregex = new Regex("^[一-龥]{1,5}$");
        internal static bool checkisname(string name)
        {
            return nameregex.IsMatch(name.Trim());
        }

        internal static string getexeversion()
        {
            // Returns the multi-line text description of the version resource, not only the
            // version number.
            return FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).ToString();
        }

        internal static string getdatetime()
        {
            return DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
        }

        public static Image getbarcode(string content)
        {
            BarcodeWriter writer = new BarcodeWriter();
            writer.Format = BarcodeFormat.CODE_128;
            // PureBarcode leaves out the human-readable text under the bars.
            writer.Options = new ZXing.Common.EncodingOptions { Width = 400, Height = 100, PureBarcode = true };
            Image retimg = writer.Write(content);

            return retimg;
        }

        public static Image getqrcode(string content)
        {
            BarcodeWriter writer = new BarcodeWriter();
            writer.Format = BarcodeFormat.QR_CODE;

            var QR_CODE_WIDTH = 100;
            var QR_CODE_HEIGHT = 100;
            writer.Options = new QrCodeEncodingOptions()
            {
                Width = QR_CODE_WIDTH,
                Height = QR_CODE_HEIGHT,
                CharacterSet = "UTF-8",
                DisableECI = true
            };
            Bitmap  onebit_img = writer.Write(content);

            // Crops a 10-pixel margin from each side of the 100x100 image, keeping the central
            // 80x80 region.
            onebit_img = onebit_img.Clone(new Rectangle(QR_CODE_WIDTH / 10, QR_CODE_HEIGHT / 10, QR_CODE_WIDTH * 8 / 10, QR_CODE_HEIGHT * 8 / 10), onebit_img.PixelFormat);
            return onebit_img;



        }

        /// <summary>
        /// Returns one dictionary per WMI Win32_Printer, with keys name, WorkOffline and Hidden. A
        /// missing Hidden value becomes the text null. If counting the results throws, an empty
        /// list is returned.
        /// </summary>
        public static List<Dictionary<string, string>> getallprinters()
        {


            List<Dictionary<string, string>> printers = new List<Dictionary<string, string>>();
            ManagementScope _Wmi = new ManagementScope(ManagementPath.DefaultPath);
            _Wmi.Connect();
            var _Query = new SelectQuery
            {
                QueryString = "SELECT * FROM Win32_Printer"
            };
            ManagementObjectSearcher _QrSearcher = new ManagementObjectSearcher(_Wmi, _Query);
            ManagementObjectCollection _QueryCollection = _QrSearcher.Get();

            try {
            if (_QueryCollection.Count == 0)
                return printers;


            }catch(Exception e){
            outmsg(e.StackTrace);
            return printers;
			}
            foreach (ManagementObject _Printer in _QueryCollection)
            {
                var dict = new Dictionary<string, string>();
                dict.Add("name", _Printer["name"].ToString());
                dict.Add("WorkOffline", _Printer["WorkOffline"].ToString());
                dict.Add("Hidden",  _Printer["Hidden"]==null ? "null" : _Printer["Hidden"].ToString());

                printers.Add(dict);
            }

           

            return printers;

        }

        //win32 esque : http://msdn.microsoft.com/en-us/library/windows/desktop/aa384012(v=vs.85).aspx
        //however there is no win32 api to define your printer's display name, so we need to use WMI
        //winmgmt esque : http://msdn.microsoft.com/en-us/library/aa393659(v=VS.85).aspx
        public static void RenamePrinter(string sPrinterName, string newName)
        {
           
            if (sPrinterName == newName)
                return;
            ManagementScope _Wmi = new ManagementScope(ManagementPath.DefaultPath);
            _Wmi.Connect();
            var _Query = new SelectQuery
            {
                QueryString = "SELECT * FROM Win32_Printer WHERE Name = '" + sPrinterName.Replace("\\", "\\\\").Replace("'", "\\'") + "'"
            };
            ManagementObjectSearcher _QrSearcher = new ManagementObjectSearcher(_Wmi, _Query);
            ManagementObjectCollection _QueryCollection = _QrSearcher.Get();

            if (_QueryCollection.Count == 0)
                return;
            // WMI status handling: 0 ends the method, 1 throws AccessViolationException, and 1801
            // throws ArgumentException. Any other code moves on to the next matching printer. A
            // result that is not a uint only has its type logged.
            foreach (ManagementObject _Printer in _QueryCollection)
            {
                //method binding info: http://msdn.microsoft.com/en-us/library/windows/desktop/aa384018(v=vs.85).aspx
                object oStat = _Printer.InvokeMethod("RenamePrinter", new object[] { newName });

                if (oStat is uint)
                {
                    uint status = (uint)oStat;
                    switch (status)
                    {
                        case 0: //success
                            return;

                        case 1://access denied
                            throw new AccessViolationException("Access Denied");

                        case 1801://alraedy exists
                            throw new ArgumentException("Invalid Printer Name");

                        default:
                            continue;
                    }
                }
                Util.outmsg("stat is a " + oStat.GetType().ToString());
            }
        }

        /// <summary>
        /// An instance method, unlike the other helpers. It logs each WMI system driver named
        /// USBIPEnum and returns true if at least one exists.
        /// </summary>
        public bool isusbipdriverinstalled()

        {
            SelectQuery q = new SelectQuery("Win32_SystemDriver");
            q.Condition = "Name = 'USBIPEnum'";
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(q);
            ManagementObjectCollection drivers = searcher.Get();
            foreach (ManagementBaseObject driver in drivers)
            {
                Console.Out.WriteLine(driver.Properties["Name"].Value);
            }

            if (drivers.Count > 0)
                return true;
            else
                return false;

        }


        public static void setviewenable(Control c, bool enable)
        {

            c.Enabled = enable;


        }

        //检查是否有admin权限
        internal static bool checkuac()
        {

            

            // Checks whether the current Windows identity is in the built-in Administrators role.
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);

        }



        public static string getwindowtitle(IntPtr handler) {
            // Titles longer than the 1024-character buffer are cut off.
            StringBuilder b = new StringBuilder(1024);
            WINAPI.GetWindowText(handler, b, 1024);
            return b.ToString();
        }

        public static string getfrontwindowtitle() {
            return getwindowtitle(WINAPI.GetForegroundWindow());
        }




    

        //检查某个东西是不是盒子新插入的设备
        public static bool check_is_real_unkonwn(string name)
        {

            // Samples the unknown-device list 15 times, one second apart. It returns false as soon
            // as the name is missing from one sample, and true only after about 15 s of continuous
            // presence.
            for (int i = 0; i < 15; i++)
            {
                List<string> currentunkonwns = BoxUtil.getallunknownusbdevices();
                bool found = false;
                foreach (string currentdevice in currentunkonwns)
                {
                    if (currentdevice == name)
                    {
                        found = true;
                    }
                }

                if (!found)
                    return false;

                Thread.Sleep(1000);
            }

            return true;

        }

        //检查新插入的不明设备
        public static List<string> found_new_unkonwn_devices(List<string> beforeallunkonwdecices)
        {

            // Returns the names in the current unknown-device list that are not in the earlier
            // list. If BoxUtil throws, the error is logged and whatever was collected so far is
            // returned.
            List<string> found = new List<string>();
            try
            {
                List<string> afterallunkonwn = BoxUtil.getallunknownusbdevices();
                foreach (string a in afterallunkonwn)
                {
                    bool isnew = true;
                    foreach (string b in beforeallunkonwdecices)
                    {
                        if (a == b)
                        {
                            isnew = false;
                            break;
                        }
                    }
                    if (isnew)
                    {
                        found.Add(a);
                    }
                }
            }
            catch (Exception e)
            {

                Util.outmsg(e.StackTrace);
            }

            return found;
        }




        

		public static string reportunknownprinterurl = "http://s3.printservice.example/uploadPrinterName";
        public static string printerdiverfileurl = "http://printservice.example/desktop/printer-driver.txt";
        /// <summary>
        /// Unix-seconds time used by updateprinterdriverfile to throttle downloads.
        /// </summary>
        public static long lastupdatedrivertime = 0;

        /// <summary>
        /// Used as the completion callback for asynchronous report requests. It only logs the
        /// response body as text, or the error message.
        /// </summary>
        public static void defaultwebclientreadhandler(object sender, OpenReadCompletedEventArgs e)
        {
            try
            {
                Util.outmsg("read finish ");
                if (e.Error == null)
                {
                    string ret = new StreamReader(e.Result).ReadToEnd();

                    outmsg(ret);
                }
                else
                {
                    Util.outmsg("failed with exception " + e.Error.Message);
                }
            }
            catch (Exception e1)
            {
                Util.outmsg(e1.StackTrace);
            }
        }

        /// <summary>
        /// Sends the printer name, a seconds timestamp and a SignUtil signature over both, as query
        /// parameters in an asynchronous GET. The method returns before the request finishes, and
        /// the outcome is only logged.
        /// </summary>
        public static void reportunknownprinter(string printername)
        {

            WebClient client = new WebClient();
            
            client.QueryString = new System.Collections.Specialized.NameValueCollection();
            
            client.QueryString.Add("name", printername);
            string time = "" + gettimestamp();
            client.QueryString.Add("time", time);
            client.QueryString.Add("sign", SignUtil.signreportprinter(printername,time));

                                   

            client.OpenReadCompleted += new OpenReadCompletedEventHandler(defaultwebclientreadhandler);
            client.OpenReadAsync(new Uri(Util.reportunknownprinterurl));
        }



        public static long gettimestamp()
        {
            // Counts seconds since the Unix epoch start, computed from the local clock
            // (DateTime.Now).
            return (DateTime.Now.Ticks - new DateTime(1970, 1, 1).Ticks) / TimeSpan.TicksPerSecond;
        }


		public static void updateprinterdriverfile(){
		long now = gettimestamp();
		long elapsed = now-Util.lastupdatedrivertime;
		// Downloads only when more than 600 s have passed since lastupdatedrivertime. Otherwise it
		// logs how many seconds remain.
		if(elapsed>600){

		
            WebClient client = new WebClient();
			try{
			string shouldreplace =
            new StreamReader(client.OpenRead(printerdiverfileurl)).ReadToEnd();
			string mapfile = decodedirverfilersp(shouldreplace);//如果返回值已经是加密过的，在解密
			// A body without the " !|! " separator is treated as malformed and not saved, so the
			// previous file is kept.
			if(mapfile.IndexOf(" !|! ")<0){
			outmsg("driver file format wrong, "+mapfile);
			}else{

			savefile("printer-driver.txt",mapfile);
			}
			
			}catch(Exception e){
				outmsg(e.Message);
				outmsg(e.StackTrace);
			}
		
		
		}else{
		outmsg("will not try to update dirver file until  "+(600-elapsed)+" latter seconds");
		}
		
		}
		
		
		/// <summary>
		/// Returns its input unchanged.
		/// </summary>
		private static string decodedirverfilersp(String driverrsp){
		return driverrsp;
		}
    }

}
