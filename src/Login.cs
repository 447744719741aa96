/*
 * A form that turns a template plus a JSON array of waybills into one print job and runs preview,
 * print, printer setup and page setup on it. The PrinterHelper is built on the first button press
 * and reused until the text-changed handler clears it, so printer and page settings persist
 * between clicks. The form also passes the trimmed box IP to UsbipProxyer.initlisener and calls
 * stoplisener when it closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace WindowsFormsApplication1
{
    public partial class Login : Form
    {
        PrinterHelper printerhelper = null;//模板和数据不变就一直用这个，打印机和页面设置才能保留

        public Login()
        {
            InitializeComponent();
        }

        //模板加数据生成打印内容，数据是JSON数组，每个对象一个运单，每个运单一页
        internal static PrinterHelper makeprinterhelper(string mb, string data)
        {
            List<Dictionary<string, string>> waybills;
            try
            {
                // Every array element must be a JSON object; any other element makes the cast
                // throw, which the catch below reports.
                waybills = JArray.Parse(data).Select(one => ((JObject)one).ToObject<Dictionary<string, string>>()).ToList();
            }
            catch (Exception ex)
            {
                Util.alertmsg("数据格式错误，应该是JSON数组，每个运单一个对象！【" + ex.Message + "】");
                return null;
            }
            List<PrintItem> items = new List<PrintItem>();
            foreach (Dictionary<string, string> waybill in waybills)
            {
                // A page break goes between waybills but not before the first, so three waybills
                // give page, break, page, break, page.
                if (items.Count > 0)
                    items.Add(PrintItem.PrintItemNextPage);
                items.AddRange(PrinterHelper.decodemb(mb, waybill));
            }
            return new PrinterHelper(items);
        }

        private PrinterHelper getprinterhelper()
        {
            // A failed build leaves the field null, so the next click tries to parse again.
            if (printerhelper == null)
                printerhelper = makeprinterhelper(textBoxmb.Text, textBoxdata.Text);
            return printerhelper;
        }

        private void textBoxmbordata_TextChanged(object sender, EventArgs e)
        {
            printerhelper = null;
        }

        private void buttonpreview_Click(object sender, EventArgs e)
        {
            // When the data failed to parse, the alert has already been shown and the button does
            // nothing.
            getprinterhelper()?.showpreview();
        }

        private void buttonprint_Click(object sender, EventArgs e)
        {
            getprinterhelper()?.realprint();
        }

        private void buttonprinterset_Click(object sender, EventArgs e)
        {
            getprinterhelper()?.showprinterset();
        }

        private void buttonpageset_Click(object sender, EventArgs e)
        {
            getprinterhelper()?.showpageset();
        }

        private void buttonconnect_Click(object sender, EventArgs e)
        {
            UsbipProxyer.initlisener(textBoxboxip.Text.Trim());
        }

        private void Login_FormClosed(object sender, FormClosedEventArgs e)
        {
            UsbipProxyer.stoplisener();
        }
    }
}
