/*
 * Exercises Util's text checks, file storage in the data folder, JSON to DataSet conversion,
 * signing, command running, and two HTTP calls. Each HTTP call goes to a local HttpListener that
 * stands in for the print service site.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace WindowsFormsApplication1.Tests
{
    public class UtilTests
    {
        [Fact]
        public void programfindscefsharpbesideitself()
        {
            Assert.True(File.Exists(Util.getexedir() + "\\CefSharp.dll"));
        }

        [Fact]
        public void checkistelnumber()
        {
            // A mobile number embedded in other text, and landline or 400 numbers with dashes,
            // must all match.
            Assert.True(Util.checkistelnumber("电话13812345678"));
            Assert.True(Util.checkistelnumber("0755-12345678"));
            Assert.True(Util.checkistelnumber("400-123-4567"));
            Assert.False(Util.checkistelnumber("张三 南山区"));
            // The test expects a valid number followed by 1000 spaces to be rejected.
            Assert.False(Util.checkistelnumber("13812345678" + new string(' ', 1000)));
        }

        [Fact]
        public void checkisaddress()
        {
            Assert.True(Util.checkisaddress("广东省深圳市南山区科技园"));
            Assert.False(Util.checkisaddress("hello"));
        }

        [Fact]
        public void checkisname()
        {
            // Surrounding spaces are allowed. The test draws the line between five and six Chinese
            // characters, and Latin letters fail.
            Assert.True(Util.checkisname(" 张三 "));
            Assert.True(Util.checkisname("欧阳娜娜娜"));
            Assert.False(Util.checkisname("欧阳娜娜娜娜"));
            Assert.False(Util.checkisname("Tom"));
        }

        [Fact]
        public void savefilethengetfile()
        {
            Util.savefile("test-save.txt", "运单 SF1001");
            Assert.Equal("运单 SF1001", Util.getfile("test-save.txt"));
            // A missing file gives null rather than an exception.
            Assert.Null(Util.getfile("no-such-file.txt"));
        }

        [Fact]
        public void jarray2dataset()
        {
            // Columns come from the object keys: two keys give two columns, and each object gives
            // one row.
            DataTable table = Util.jarray2dataset(JArray.Parse(@"[{""name"":""张三"",""code"":""SF1001""},{""name"":""李四"",""code"":""SF1002""}]")).Tables[0];
            Assert.Equal(2, table.Columns.Count);
            Assert.Equal(2, table.Rows.Count);
            Assert.Equal("SF1002", table.Rows[1]["code"]);
        }

        [Fact]
        public void signsarebase64md5ofinputandkey()
        {
            Assert.Equal("bIkdQY7JDtyKhv3wy+nnJw==", SignUtil.mksign("data", "key"));
            Assert.Equal("3imXdVpXTh4GAyZ66pva0w==", SignUtil.signreportprinter("name", "TIME"));
        }

        [Fact]
        public void runcommoandreturnstheoutput()
        {
            // The trailing newline shows the output is returned as written, not trimmed.
            Assert.Equal("hello\n", RunCommond.runcommoand("echo", "hello"));
            //输出和错误同时写，一行也不能丢
            Assert.Equal(10000, RunCommond.runcommoand("sh", "-c \"seq 5000 & seq 5000 >&2; wait\"").Split('\n').Length - 1);
        }

        //本机上的http服务，代替打印服务的网站
        static HttpListener listen(out string url)
        {
            // Port 0 makes the system pick a free port. The port is released right away so
            // HttpListener can bind to it.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
            free.Stop();
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            return listener;
        }

        static Task<HttpListenerRequest> answer(HttpListener listener, string body)
        {
            // Serves exactly one request and hands back that request so the test can inspect its
            // URL.
            return Task.Run(() =>
            {
                HttpListenerContext context = listener.GetContext();
                byte[] buf = Encoding.UTF8.GetBytes(body);
                context.Response.OutputStream.Write(buf, 0, buf.Length);
                context.Response.Close();
                return context.Request;
            });
        }

        [Fact]
        public void updateprinterdriverfilekeepsonlyadriverlist()
        {
            string url;
            using (HttpListener listener = listen(out url))
            {
                Util.printerdiverfileurl = url + "printer-driver.txt";
                answer(listener, "PDF !|! cups-pdf\n");
                Util.updateprinterdriverfile();
                Assert.Equal("PDF !|! cups-pdf\n", Util.getfile("printer-driver.txt"));

                // An HTML page is not a driver list, so the file must keep the list saved by the
                // first call.
                answer(listener, "<html>not found</html>");
                Util.updateprinterdriverfile();
                Assert.Equal("PDF !|! cups-pdf\n", Util.getfile("printer-driver.txt"));
            }
        }

        [Fact]
        public void reportunknownprintersendsnametimeandsign()
        {
            string url;
            using (HttpListener listener = listen(out url))
            {
                Util.reportunknownprinterurl = url + "uploadPrinterName";
                Task<HttpListenerRequest> request = answer(listener, "ok");
                Util.reportunknownprinter("标签打印机");
                // Waiting with a timeout makes the test pass whether the report is sent on this
                // thread or another.
                Assert.True(request.Wait(10000));
                //sign是Base64，原样放在网址里，+和/不转义
                Dictionary<string, string> query = request.Result.RawUrl.Split('?')[1].Split('&')
                    .Select(one => one.Split(new char[] { '=' }, 2)).ToDictionary(one => one[0], one => Uri.UnescapeDataString(one[1]));
                Assert.Equal("标签打印机", query["name"]);
                // The sign is recomputed from the name and time the server received, so it must
                // match the sign sent with them.
                Assert.Equal(SignUtil.signreportprinter(query["name"], query["time"]), query["sign"]);
            }
        }
    }
}
