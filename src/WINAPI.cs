/*
 * P/Invoke declarations for allocating and freeing a console, getting standard handles and reading
 * the foreground window's title, plus the console code page constant.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace WindowsFormsApplication1
{
    class WINAPI
    {
        public const int MY_CODE_PAGE = 936;//控制台代码页，中文Windows是936

        [DllImport("kernel32.dll")]
        public static extern bool FreeConsole();

        [DllImport("kernel32.dll")]
        public static extern bool AllocConsole();

        [DllImport("kernel32.dll")]
        public static extern IntPtr GetStdHandle(int nStdHandle);

        /// <summary>
        /// CharSet.Unicode binds this to GetWindowTextW; nMaxCount is the buffer size in
        /// characters, including the terminating null.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();
    }
}
