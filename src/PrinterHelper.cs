/*
 * Turns a comma-separated template plus a data dictionary into a list of print items (lines, text,
 * barcode and QR images), then renders those items onto pages through one shared PrintDocument.
 * decodemb parses the template into PrintItem objects, dividing dot coordinates by 8 to get
 * millimetres. The constructor takes that list, hooks the PrintPage handler, loads the saved
 * printer settings and then applies bold fonts and line widths to the items. showpreview and
 * realprint reload the settings, reset the page cursor and show a print dialog before previewing
 * or printing. printtestcontent draws items from nowposition until a NEXTPAGE marker ends the
 * page, so that cursor is the state carried between pages and must be zeroed before each run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing.Printing;
using System.Drawing;
using System.Management;
using System.Collections;
namespace WindowsFormsApplication1
{

    class PrinterHelper
    {
        /// <summary>
        /// Multiplier applied to the size field of TEXT and TEXT_FIXED commands to get the point
        /// size handed to setfont.
        /// </summary>
        public static float fontfactor = 0.37037036f;
        /// <summary>
        /// Widens the barcode image around its centre: a 60 mm wide code becomes 78 mm and its left
        /// edge moves 9 mm left.
        /// </summary>
        public static float barcodescalfactorh = 1.3f;//条码显示位置校正系数
        public static float barcodescalfactorv = 1.0f;//条码显示位置校正系数
        /// <summary>
        /// Multiplies the BQ side length, so a side of 20 becomes a 62 by 62 image.
        /// </summary>
        public static float qrcodescalfactor = 3.1f;//条码显示位置校正系数
        /// <summary>
        /// Fraction of a measured string height used both as the line advance when wrapping and in
        /// the fit test of the largest-font search.
        /// </summary>
        public static float lineheightfactor = 0.8f;
        /// <summary>
        /// Shared with the printer and page dialogs, so a printer or page chosen there stays on
        /// this document for later printing.
        /// </summary>
        PrintDocument printdoc = null;
        /// <summary>
        /// The caller's list is kept by reference; the bold and line-width passes below change
        /// these items in place.
        /// </summary>
        List<PrintItem> items = null;

        /// <summary>
        /// Defaults that loadprinterconfig overwrites when saved settings exist.
        /// </summary>
        public float scalefactor = 1.0f;
        public float shiftleft = 0.0f;
        public float shifttop = 0.0f;
        public bool boldallfont = false;
        public float linewidthh = 0.2f;
        public float linewidthv = 0.2f;

        /// <summary>
        /// Index of the next item to draw; it survives between PrintPage calls so each page resumes
        /// where the last one stopped.
        /// </summary>
        int nowposition = 0;
        public PrinterHelper(List<PrintItem> printitems)
        {
            printdoc = new PrintDocument();
            items = printitems;
            printdoc.PrintPage += new PrintPageEventHandler(printtestcontent);
            // Must run before the two passes below, because they read boldallfont and the line
            // widths that it sets.
            loadprinterconfig();
            if (boldallfont)
            {
                foreach (PrintItem item in items)
                {
                    if (item.type == PrintItem.PrintItemType.TEXT)
                    {
                        ((PrintItemText)item).setfontsytle(FontStyle.Bold);
                    }

                }
            }
            if (linewidthh != 0.2f || linewidthv != 0.2f)
            {
                foreach(PrintItem item in items)
                {
                    if (item.type == PrintItem.PrintItemType.LINE)
                    {
                        PrintItemLine li = (PrintItemLine)item;
                        // Lines that are mostly horizontal take linewidthh, all others linewidthv.
                        if (li.islikehorizontal())
                        {
                            li.setlinewidth(linewidthh);
                        } else
                        {
                            li.setlinewidth(linewidthv);
                        }
                    }
                }
            }
        }

        private void loadprinterconfig()
        {
            string savedparam = XMLUtil.getsysarg("printersetting");
            // With no saved setting every field keeps its default.
            if (savedparam == null || savedparam == "") return;
            // Parsing sits outside the try, so malformed JSON throws out of the method; a missing
            // key inside the try is caught, and fields assigned before that key keep their new
            // values.
            IDictionary<String, String> config =
                Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<String, String>>(savedparam);
            try
            {
                this.shiftleft = (float)decimal.ToDouble(decimal.Parse(config["shiftleft"]));
                this.shifttop = (float)decimal.ToDouble(decimal.Parse(config["shifttop"]));
                this.scalefactor = float.Parse(config["scalefactor"]);
                printdoc.PrinterSettings.PrinterName = config["defaultprinter"];
                // Only the exact string "True" turns bolding on.
                this.boldallfont = config["boldallfonts"] == "True" ? true : false;
                this.linewidthh = (float)decimal.ToDouble(decimal.Parse(config["linewidthh"]));
                this.linewidthv = (float)decimal.ToDouble(decimal.Parse(config["linewidthv"]));
                if (this.shiftleft != 0.0f || this.shifttop != 0.0f || this.scalefactor != 1.0f)
                {
                    Util.outmsg("using margin or scale! detail【"+savedparam);
                }

            } catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("读取已保存参数出错！【"+ex.Message+"】");
            }
        }

        /// <summary>
        /// Printer choices made here stick because the dialog edits the shared printdoc.
        /// </summary>
        public void showprinterset()
        {
            PrintDialog pd = new PrintDialog();
            pd.Document = this.printdoc;
            pd.ShowDialog();
        }

        public void showpageset()
        {
            PageSetupDialog pd = new PageSetupDialog();
            pd.Document = this.printdoc;
            pd.ShowDialog();
        }

        //显示预览
        public void showpreview()
        {
            // Reloading picks up settings saved since construction for offsets, scale and printer,
            // but does not repeat the constructor's bold and line-width passes.
            loadprinterconfig();
            nowposition = 0;
            PrintDialog pd = new PrintDialog();
            pd.Document = this.printdoc;
            if (pd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                PrintPreviewDialog pp = new PrintPreviewDialog();
                pp.WindowState = FormWindowState.Maximized;
                pp.Document = this.printdoc;
                try
                {
                    pp.ShowDialog();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "预览", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }
        /// <summary>
        /// PrintPage handler, called once per page until HasMorePages stays false.
        /// </summary>
        public void printtestcontent(object sender, PrintPageEventArgs e)
        {
            Util.outmsg(e.PageSettings.PaperSize.ToString());
            Util.outmsg(e.Graphics.PageScale.ToString());
            // Item coordinates are millimetres; the shift is applied as a world transform, so
            // PageScale scales it along with the items, e.g. shiftleft 2 at scale 1.5 moves
            // content 3 mm.
            e.Graphics.PageUnit = GraphicsUnit.Millimeter;
            e.Graphics.TranslateTransform(shiftleft, shifttop);
            e.Graphics.PageScale = scalefactor;
            while (nowposition < items.Count)
            {
                PrintItem pi = items[nowposition];
                // The marker is consumed before returning, so the next page starts with the item
                // after it; a NEXTPAGE at the very end of the list yields one more, empty page.
                if (pi.type == PrintItem.PrintItemType.NEXTPAGE)
                {
                    e.HasMorePages = true;
                    nowposition++;
                    return;
                }
                else
                {
                    drawitem(pi, e);
                }
                nowposition++;
            }
            nowposition = 0;//最后一页画完了，下次打印（比如预览窗口里的打印按钮）从头开始
        }
        /// <summary>
        /// Dispatches on item type; NEXTPAGE and any other type draw nothing here.
        /// </summary>
        private void drawitem(PrintItem pi, PrintPageEventArgs e)
        {
            if (pi.type == PrintItem.PrintItemType.TEXT)
            {
                PrintItemText pit = (PrintItemText)pi;
                drawitemtext(pit, e);
            }
            else if (pi.type == PrintItem.PrintItemType.IMAGE)
            {
                PrintItemImage pim = (PrintItemImage)pi;
                e.Graphics.DrawImage(pim.image, new RectangleF(pim.position.X, pim.position.Y, pim.size.Width, pim.size.Height));
            }
            else if (pi.type == PrintItem.PrintItemType.RECT)
            {
                PrintItemRect pir = (PrintItemRect)pi;
                // The int casts drop fractions, so a rectangle at x 10.9 with width 5.7 is drawn
                // at 10 with width 5.
                e.Graphics.DrawRectangle(pir.pen, new Rectangle((int)(pir.position.X), (int)(pir.position.Y), (int)(pir.size.Width), (int)(pir.size.Height)));
            }
            else if (pi.type==PrintItem.PrintItemType.LINE)
            {
                PrintItemLine pil = (PrintItemLine)pi;
                e.Graphics.DrawLine(pil.pen, pil.position, pil.end);
            }

        }
        /// <summary>
        /// Three modes: no size draws one unbounded string, laggestpossble searches for the biggest
        /// fitting font, otherwise text is wrapped character by character inside the box width.
        /// </summary>
        private void drawitemtext(PrintItemText pit, PrintPageEventArgs e)
        {
            // Empty strings are skipped, which also covers empty pieces from the wrapping branch.
            if (pit.text == "") return;
            if (pit.size.IsEmpty)
            {
                e.Graphics.DrawString(pit.text, pit.font, pit.brush, pit.position);
            }
            else
            {
                if (pit.laggestpossble)
                {
                    // Starts at 7 pt and grows by 0.5 while 0.8 of the height and the width both
                    // still fit, then steps back one size; ss1 trails ss by one step, so it holds
                    // the measurement at the final font, e.g. exit at 7.5 pt falls back to 7 pt
                    // with ss1 measured at 7 pt.
                    int minfontsize = 7;
                    // setfontsize changes this item's own font, so the item keeps the fitted size
                    // after drawing.
                    pit.setfontsize(minfontsize);
                    SizeF ss = e.Graphics.MeasureString(pit.text, pit.font);
                    SizeF ss1 = ss;
                    while (ss.Height * lineheightfactor < pit.size.Height && ss.Width < pit.size.Width)
                    {
                        pit.setfontsize(pit.font.Size + 0.5f);
                        ss1 = ss;
                        ss = e.Graphics.MeasureString(pit.text, pit.font);
                    }
                    if(pit.font.Size>minfontsize)
                        pit.setfontsize(pit.font.Size - 0.5f);
                    PointF position = pit.position;
                    if (pit.centertextinsize)
                    {
                        // Centres in the box, e.g. box width 30 and text width 20 moves x right by
                        // 5.
                        position.X += (pit.size.Width - ss1.Width) / 2;
                        position.Y += (pit.size.Height - ss1.Height) / 2;
                    }
                    // Recurses with no size, so the fitted text goes through the single DrawString
                    // path.
                    drawitemtext(new PrintItemText(pit.text, position)
                        .setfont(pit.font), e);

                }
                else
                {
                    float nowlinetop = pit.position.Y;
                    int nowcop = 0;
                    int i;
                    // Each candidate line is text from nowcop up to i; the line grows one
                    // character at a time until it no longer fits the box width.
                    for (i = 1; i <= pit.text.Length; i++)
                    {
                        if (e.Graphics.MeasureString(pit.text.Substring(nowcop, i - nowcop), pit.font).Width < pit.size.Width)//中文是要真的尝试计算的，不能看偏旁部首
                        {
                        }
                        else
                        {
                            //执行到这里一定是i取字符串太长了，超出可以显示的范围
                            String toprint;
                            // 新方式 当前一个字符串就取不了，则碎掉
                            if (i - nowcop < 2)
                            {
                                Util.outmsg("error, not event can put one charactor!!!!");
                                // Even one character overflows, so it is printed alone on its own
                                // line rather than looping forever.
                                toprint = pit.text.Substring(nowcop, i - nowcop);
                                nowcop = i;
                            }
                            else
                            {
                                // Drops the last character and backs i up so the loop measures
                                // again from it: for "ABCD" where "ABC" overflows, "AB" is
                                // printed, nowcop becomes 2 and the next test is "C".
                                toprint = pit.text.Substring(nowcop, i - 1 - nowcop);
                                nowcop = i - 1;//without this charactor
                                i--;
                            }
                           
                            drawitemtext(new PrintItemText(toprint, new PointF(pit.position.X, nowlinetop))
                                .setfont(pit.font), e);
                            SizeF ss = e.Graphics.MeasureString(toprint, pit.font);
                            // Moves down by 0.8 of the measured line height for the next line.
                            nowlinetop += ss.Height * lineheightfactor;
                        }
                    }
                    // After the loop i equals Length + 1, so the substring length i - nowcop - 1
                    // is exactly the unprinted remainder.
                    if(nowcop< pit.text.Length)
                    drawitemtext(new PrintItemText(pit.text.Substring(nowcop, i - nowcop - 1), new PointF(pit.position.X, nowlinetop))
                                .setfont(pit.font), e);//加最后一行
                }
            }
        }

        //列出所有可用的打印机
        public static List<string> listallprinters()
        {
            List<string> res = new List<string>();
            foreach (string fPrinterName in System.Drawing.Printing.PrinterSettings.InstalledPrinters)
            {
                Util.outmsg(fPrinterName);
                res.Add(fPrinterName);
            }
            return res;
        }

        /// <summary>
        /// A freshly created PrintDocument carries the system default printer in its settings.
        /// </summary>
        public static string getsystemdefaultprinter()
        {
            System.Drawing.Printing.PrintDocument print = new PrintDocument();
            return print.PrinterSettings.PrinterName;
        }

        //解析模板命令
        //只支持以逗号格分的格式，包括实心线段
        //LINE,4.3mm开始x坐标, y坐标, 线段长度, 宽度像素 0.125mm per pix （8像素是1mm）, N/R 横线纵线
        //TEXT_FIXED,基准坐标, 固定字体大小, 字体名, 值
        //TEXT,基准坐标, 字体大小, 字体名, 值, 长宽
        //TEXT_WIDTH,坐标，长宽，字体名，值
        //BC，坐标，每个条码长度6.9，宽28
        //BQ,坐标，边长20
        public static List<PrintItem> decodemb(string mb, IDictionary<string, string> data)
        {
            // Coordinates and lengths are in printer dots, divided by 8 to get millimetres; one
            // command per line, and unknown or malformed lines are logged and skipped.
            mb = mb.Replace("\r", "");
            List<PrintItem> items = new List<PrintItem>();
            string[] cmds = mb.Split('\n');
            foreach(string cmd in cmds)
            {
                string[] pars = cmd.Split(',');
                if(pars.Length<1)
                {
                    Util.outmsg("error command " + cmd);
                    continue ;
                }
                if(pars[0] == "LINE")
                {
                    if(pars.Length!=6)
                    {
                        Util.outmsg("decode error" + cmd);
                        continue;
                    }
                    // Example "LINE,80,16,400,2,N" gives a line from (10,2) to (60,2); the fifth
                    // field is not read, and an orientation other than N or R leaves start and end
                    // equal.
                    PointF Fstart = new PointF(float.Parse(pars[1])/8, float.Parse(pars[2])/8);
                    PointF Fend = Fstart;
                    if(pars[5]=="N")
                    {
                        Fend.X += float.Parse(pars[3]) / 8;
                    }
                    else if(pars[5]=="R")
                    {
                        Fend.Y += float.Parse(pars[3])/8;
                    }
                    items.Add(new PrintItemLine(Fstart, Fend));
                }
                else if (pars[0] == "TEXT_FIXED")
                {
                    if (pars.Length != 6)
                    {
                        Util.outmsg("decode error" + cmd);
                        continue;
                    }
                    PointF pos = new PointF(float.Parse(pars[1])/8, float.Parse(pars[2])/8);
                    // Fields are x, y, size, font name and literal value; the value is not looked
                    // up in data.
                    items.Add(new PrintItemText(pars[5], pos).setfont(pars[4], float.Parse(pars[3]) * fontfactor));
                }
                else if (pars[0] == "TEXT")
                {
                    if (pars.Length != 9)
                    {
                        Util.outmsg("decode error" + cmd);
                        continue;
                    }
                    PointF pos = new PointF(float.Parse(pars[1]) / 8, float.Parse(pars[2]) / 8);
                    SizeF size = new SizeF(float.Parse(pars[7]) / 8, float.Parse(pars[8]) / 8);
                    // Field 6 is a literal prefix put before the resolved field 5, and fields 7
                    // and 8 give the box, so this text is wrapped to the box width.
                    items.Add(
                        new PrintItemText(pars[6]+getrealstr(pars[5],data), pos,size)
                                .setfont(pars[4], float.Parse(pars[3]) * fontfactor));
                }
                else if (pars[0] == "TEXT_WIDTH")//长度自动
                {
                    if (pars.Length != 7)
                    {
                        Util.outmsg("decode error" + cmd);
                        continue;
                    }
                    PointF pos = new PointF(float.Parse(pars[1])/8, float.Parse(pars[2])/8);
                    SizeF size = new SizeF(float.Parse(pars[3])/8, float.Parse(pars[4])/8);
                    // The font size 9 is only a starting value; the largest-font search replaces
                    // it when drawn.
                    items.Add(
                        new PrintItemText(getrealstr(pars[6], data), pos, size)
                                .setfont(pars[5], 9.0f).setlaggestpossble(true).setcentertextinsize(false));
                }
                else if (pars[0] == "BC")//一维条码
                {
                    if (pars.Length != 8)
                    {
                        Util.outmsg("decode error" + cmd);
                        continue;
                    }
                    
                    String data1 = getrealstr(pars[7], data);
                    PointF pos = new PointF(float.Parse(pars[1])/8, float.Parse(pars[2])/8);
                    // Width is the per-character value times the data length, with no division by
                    // 8, while height is still in dots.
                    SizeF size = new SizeF(float.Parse(pars[3]) * data1.Length, float.Parse(pars[4])/8);
                    pos.X -= size.Width * (barcodescalfactorh - 1) / 2;
                    size.Width = size.Width * barcodescalfactorh;//条码左右各扩大
                    size.Height = size.Height * barcodescalfactorv;
                    items.Add(new PrintItemImage(Util.getbarcode(data1), pos, size));
                    // Caption under the barcode, the barcode's width with a height of 1.2 times
                    // the width per character, centred at the largest fitting font.
                    items.Add(new PrintItemText(data1, new PointF(pos.X, pos.Y+size.Height), new SizeF(size.Width, size.Width/data1.Length*1.2f)).setlaggestpossble(true).setcentertextinsize(true));

                }
                else if(pars[0]=="BQ")
                {
                    if (pars.Length != 5)
                    {
                        Util.outmsg("decode error" + cmd);
                        continue;
                    }
                    String data1 = getrealstr(pars[4], data);
                    PointF pos = new PointF(float.Parse(pars[1])/8, float.Parse(pars[2])/8);
                    // Side length is used as given, without dividing by 8, before the QR scale
                    // factor.
                    SizeF size = new SizeF(float.Parse(pars[3]), float.Parse(pars[3]) );
                    size.Width = size.Width * qrcodescalfactor;
                    size.Height = size.Height * qrcodescalfactor;
                    pos.Y += 8;
                    pos.X -= 1;
                    items.Add(new PrintItemImage(Util.getqrcode(data1), pos, size));
                }
                else
                {
                    Util.outmsg("not support command "+cmd);
                    continue;
                }
            }
            return items;
        }
        /// <summary>
        /// An exact key returns its value; otherwise, if the text holds ';', every segment that is
        /// a key is replaced wherever it occurs and all ';' are removed, e.g. "A;-;B" with A=1 and
        /// B=2 gives "1-2". Text that is neither a key nor contains ';' is returned unchanged.
        /// </summary>
        private static string getrealstr(string ori, IDictionary<string, string> data)
        {
            string str = ori;
            if (data.Keys.Contains(str))
            {
                str = data[ori];
            }
            else
            {
                if(str.IndexOf(";")>=0)
                {
                    string[] strs = str.Split(';');
                    foreach(string one in strs)
                    {
                        if(data.Keys.Contains(one))
                        {
                            str = str.Replace(one, data[one]);
                        }
                    }
                    str = str.Replace(";", "");
                }
            }
            
            return str;
        }

        //只是个测试用的function
        void test2()
        {
            // Queries WMI for all printers and logs every property of the one whose name matches
            // the currently selected printer.
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Printer"))
            {
                using (ManagementObjectCollection printers = searcher.Get())
                {
                    foreach (ManagementObject printer in printers)
                    {
                        if (printer.GetPropertyValue("name").ToString() == this.printdoc.PrinterSettings.PrinterName)
                        {
                            foreach (PropertyData pd in printer.Properties)
                            {
                                Util.outmsg(pd.Name + " = " + pd.Value);
                                if (pd.Value is int)
                                    if ((int)pd.Value == 4 || (int)pd.Value == 8)
                                    {
                                        Util.outmsg("?");
                                    }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same sequence as showpreview, but sends the document straight to the printer once the
        /// dialog returns OK.
        /// </summary>
        internal void realprint()
        {
            loadprinterconfig();
            nowposition = 0;
            PrintDialog pd = new PrintDialog();
            pd.Document = this.printdoc;
            if (pd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                try
                {
                    this.printdoc.Print();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "打印出错", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    // After reporting the error, tells the document's print controller that
                    // printing has ended.
                    printdoc.PrintController.OnEndPrint(printdoc, new PrintEventArgs());
                }

               
            }
            
        }
    }
}
