/*
 * Runs an external command with no window and gathers its standard output and error lines into one
 * static string, which is returned after the process exits. Because that buffer is shared by every
 * call, lockobj lets only one runcommoand run at a time. startprogram launches a program without
 * redirection or waiting and hands the Process back to the caller.
 */
using System;
using System.Diagnostics;

namespace WindowsFormsApplication1
{
    public class RunCommond {
        static object lockobj = new object();
        static object stdoutlock = new object();//输出和错误两个回调在不同线程上拼同一个stdout
        static string stdout;
        /// <summary>
        /// Shared by both streams, so stdout and stderr lines are interleaved in arrival order.
        /// Null Data marks the end of a stream and adds nothing.
        /// </summary>
        static void p_OutputDataReceived(Object sender, DataReceivedEventArgs e)
        {
            if (e.Data != null)
            {
                lock (stdoutlock)
                    stdout = stdout + e.Data + "\n";
            }
        }
        public static string runcommoand(string cmd, string args)
        {
            return runcommoand(cmd,args,null);
        }
        public static string runcommoand(string cmd, string args,string workdir)
        {
            // Without this lock, a second call would reset the shared stdout while the first call
            // is still collecting into it.
            lock (lockobj)
            {
                stdout = "";
                System.Diagnostics.Process p = new System.Diagnostics.Process();
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.RedirectStandardInput = true;
                p.StartInfo.RedirectStandardError = true;
                p.StartInfo.FileName = cmd;
                p.StartInfo.Arguments = args;
                p.StartInfo.CreateNoWindow = true;
                // A null or empty workdir keeps the default working directory.
                if(workdir!=null&&workdir!="")
                p.StartInfo.WorkingDirectory = workdir;
                p.Start();
                
                // Attaching the handlers after Start loses nothing, because lines are only read
                // once BeginOutputReadLine and BeginErrorReadLine are called.
                p.OutputDataReceived += new DataReceivedEventHandler(p_OutputDataReceived);
                p.ErrorDataReceived += new DataReceivedEventHandler(p_OutputDataReceived);
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                // The parameterless WaitForExit also waits for the asynchronous readers to reach
                // end of stream, so stdout is complete when it is returned.
                p.WaitForExit();
                return stdout;
            }
        }
        /// <summary>
        /// Returns right away, and the caller owns the returned Process.
        /// </summary>
        public static System.Diagnostics.Process startprogram(string exefile, string args)
        {
            System.Diagnostics.Process p = new System.Diagnostics.Process();
            p.StartInfo.FileName = exefile;
            p.StartInfo.Arguments = args;
            p.Start();
            return p;//返回进程对象
        }
    }
}
