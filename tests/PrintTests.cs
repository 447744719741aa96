/*
 * Builds a PrinterHelper from template text and a JSON array and renders pages into a bitmap
 * through printtestcontent, counting dark pixels where the QR code should be. The tests cover
 * paging across waybills, rejected data, how decodemb turns template lines into items, and how
 * saved settings change those items once a PrinterHelper is constructed.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using Xunit;

namespace WindowsFormsApplication1.Tests
{
    //打印运单：模板、数据、保存的打印机参数（读写数据目录下的sysarg.xml，所以放在一个类里顺序执行）
    public class PrintTests
    {
        //README里的模板和两个运单
        const string template = @"LINE,16,16,768,2,N
LINE,16,16,1000,2,R
TEXT_FIXED,40,40,40,宋体,顺丰速运
TEXT,40,140,30,宋体,name,收件人：,700,60
TEXT,40,220,24,宋体,province;city;address,地址：,700,120
TEXT_WIDTH,40,360,400,80,宋体,city
BC,120,520,4,120,0,0,code
BQ,560,700,8,code";
        /// <summary>
        /// Two objects, so the helper has two pages to print.
        /// </summary>
        const string data = @"[{""name"":""张三"",""province"":""广东省"",""city"":""深圳市"",""address"":""南山区科技园1号"",""code"":""SF1001""},
 {""name"":""李四"",""province"":""浙江省"",""city"":""杭州市"",""address"":""西湖区文三路2号"",""code"":""SF1002""}]";

        /// <summary>
        /// Handed straight to decodemb, bypassing the JSON path; its address is shorter than the
        /// one in the data.
        /// </summary>
        static readonly Dictionary<string, string> waybill = new Dictionary<string, string> {
            { "name", "张三" }, { "province", "广东省" }, { "city", "深圳市" }, { "address", "南山区" }, { "code", "SF1001" } };

        //画一页，返回是否还有下一页和二维码位置上的黑点数
        static bool drawpage(PrinterHelper helper, out int qrcodepixels)
        {
            using (Bitmap page = new Bitmap(800, 1200))
            using (Graphics g = Graphics.FromImage(page))
            {
                g.Clear(Color.White);
                // Both the margin and page bounds cover the whole 800x1200 bitmap, and the sender
                // is null, so printtestcontent must work from the event arguments alone.
                PrintPageEventArgs e = new PrintPageEventArgs(g, new Rectangle(0, 0, 800, 1200), new Rectangle(0, 0, 800, 1200), new PageSettings());
                helper.printtestcontent(null, e);
                qrcodepixels = 0;
                // At 96 dpi, 69 mm is about 261 px, 95.5 mm about 361 px, and 24.8 mm about 94 px.
                // The 85x85 window therefore sits a few pixels inside the code on every side.
                for (int x = 265; x < 350; x++)//BQ在(69mm,95.5mm)，边长24.8mm，96dpi
                    for (int y = 365; y < 450; y++)
                        if (page.GetPixel(x, y).R < 128)
                            qrcodepixels++;
                // Read after the page is drawn, this tells whether another waybill remains.
                return e.HasMorePages;
            }
        }

        [Fact]
        public void twowaybillsprintontwopages()
        {
            PrinterHelper helper = Login.makeprinterhelper(template, data);
            int qrcodepixels;
            Assert.True(drawpage(helper, out qrcodepixels));
            // Over 1000 of the window's 7225 pixels must be dark, showing a QR code was drawn on
            // this page.
            Assert.True(qrcodepixels > 1000);
            Assert.False(drawpage(helper, out qrcodepixels));
            Assert.True(qrcodepixels > 1000);
            //预览画完两页后，预览窗口里的打印按钮从第一页再打
            Assert.True(drawpage(helper, out qrcodepixels));
            Assert.True(qrcodepixels > 1000);
        }

        [Fact]
        public void datathatisnotanarrayofobjectsprintsnothing()
        {
            // The first string fails to parse as JSON; the second parses but holds numbers, not
            // objects. Both must give null.
            Assert.Null(Login.makeprinterhelper(template, "not json"));
            Assert.Null(Login.makeprinterhelper(template, "[1,2]"));
        }

        [Fact]
        public void decodembskipsbadlinesandfillsinthedata()
        {
            List<PrintItem> items = PrinterHelper.decodemb(template, waybill);
            // Eight template lines become nine items because BC counts twice.
            Assert.Equal(9, items.Count);//BC是条码加条码下的文字

            // The LINE with only three fields and the unknown CIRCLE are dropped without an
            // exception. The second TEXT has an empty prefix, so its fields join with no separator
            // into 广东省深圳市.
            items = PrinterHelper.decodemb("LINE,1,2,3\nCIRCLE,1,2,3\nTEXT,8,8,24,宋体,name,收件人：,400,40\nTEXT,8,8,24,宋体,province;city,,400,40", waybill);
            Assert.Equal(new[] { "收件人：张三", "广东省深圳市" }, items.Select(one => ((PrintItemText)one).text));
        }

        [Fact]
        public void savedsettingsboldthefontsandsetthelinewidths()
        {
            // The settings are JSON inside the printersetting element, with every value as a
            // string.
            Util.savefile("sysarg.xml", @"<sysarg><printersetting>{""shiftleft"":""0"",""shifttop"":""0"",""scalefactor"":""1"",""defaultprinter"":""PDF"",""boldallfonts"":""True"",""linewidthh"":""0.5"",""linewidthv"":""0.3""}</printersetting></sysarg>");
            try
            {
                List<PrintItem> items = PrinterHelper.decodemb(template, waybill);
                // The result is discarded. The test expects the constructor to change the item
                // objects in place.
                new PrinterHelper(items);
                Assert.All(items.OfType<PrintItemText>(), text => Assert.True(text.font.Bold));
                // The first LINE (N) must take linewidthh, 0.5, and the second (R) linewidthv,
                // 0.3.
                Assert.Equal(new[] { 0.5f, 0.3f }, items.OfType<PrintItemLine>().Select(line => line.pen.Width));
            }
            finally
            {
                // Deleting the file in finally keeps these settings out of later tests that read
                // sysarg.xml, even when an assertion fails.
                File.Delete(Path.Combine(Util.getexedir(), "data", "sysarg.xml"));
            }
        }
    }
}
