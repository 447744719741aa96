/*
 * Starts the application: on Windows Vista or later it marks the process DPI-aware, then runs the
 * Login form if CefSharp.dll sits in the folder Util.getexedir returns. If that file is absent, it
 * looks for a file named Util.getexefile inside a Release subfolder and launches that as a new
 * process. If neither file exists, it shows a message with the path it tried.
 */
using CefSharp;
using CefSharp.WinForms;
using System;
using System.Windows.Forms;

namespace WindowsFormsApplication1
{
    static class Program
    {
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main()
        {
            // SetProcessDPIAware exists only from Windows Vista (major version 6), so older
            // systems skip the call.
            if (Environment.OSVersion.Version.Major >= 6)
                SetProcessDPIAware();

            //第一部分：启动C#程序
            //启动所需参数
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            if (System.IO.File.Exists
                (Util.getexedir() + "\\CefSharp.dll")
                )
            {
                // Declared outside the try so the catch block can still close a form that was
                // created before the failure.
                Login f = null;
                try
                {
                    //运行程序并等待它结束
                    f = new Login();
                    // Blocks until the form closes, so an exception thrown while the form is
                    // running also reaches the catch below.
                    Application.Run(f);
                }
                catch (Exception e)
                {
                    MessageBox.Show("运行错误，请联系客服。[详细信息：" + e.Message + "]");
                    if (f != null)
                        f.Close();
                }
            }
            else
            {
                //第二部分：没有找到启动文件
                //例外检查：检查是不是用户在压缩包里直接看程序
                string exefile = Util.getexedir() + "\\Release\\" + Util.getexefile();
                if (System.IO.File.Exists(exefile))
                {
                    //如果发现用户没有把东西复制出来就运行了，尝试再次启动exe
                    try
                    {
                        System.Diagnostics.Process.Start(exefile);
                    }
                    catch (Exception e)
                    {
                        MessageBox.Show("运行错误，请联系客服。[详细信息：" + e.Message + "]");
                    }
                }
                else
                {
                    MessageBox.Show("缺少必要组件,请不要在压缩包内运行，如有问题，请联系客服。[启动程序位置：" + exefile + "]");
                }
            }
        }
    }
}
