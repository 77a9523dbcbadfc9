/*
 * Entry point of the update checker. It lets only one instance run at a time and runs a server or
 * client update check chosen by the c argument. It then starts the main update program in a hidden
 * window, forwarding the same c and p arguments. The exit code is the check's result, or -1 when
 * another instance holds the mutex, when no arguments were parsed, or when an exception is thrown
 * before the check returns.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Kingdee.Beldelix.Plugins.Logs;
using System.IO;
using System.Web;
using System.Threading;
using System.Reflection;

namespace Kingdee.Beldelix.CheckAutoUpdate
{
    class Program
    {
        [DllImport("USER32.DLL", EntryPoint = "SetForegroundWindow")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        public static int Main(string[] args)
        {
            bool createdNew;
            int resultFlag = -1;
            try
            {
                // The mutex name is the assembly's full name, so a second start of the same
                // assembly sees createdNew false and exits with -1 without doing anything.
                System.Threading.Mutex mutex = new System.Threading.Mutex(false, System.Reflection.Assembly.GetExecutingAssembly().FullName, out createdNew);

                if (createdNew)
                {
                    CheckAutoUpdateHandler handler = new CheckAutoUpdateHandler();

                    Dictionary<string, string> dicExeArg = HelperHandler.GetAppParam(args);
                    if (dicExeArg != null && dicExeArg.Count > 0)
                    {

                        // Missing keys become empty strings; any c value other than server,
                        // including an empty one, runs the client check with the p connection
                        // string.
                        string consoleToken = dicExeArg.ContainsKey("c") ? dicExeArg["c"] : string.Empty;
                        string connString = dicExeArg.ContainsKey("p") ? dicExeArg["p"] : string.Empty;

                        LogHandler.Log(string.Format("Kingdee.Beldelix.CheckAutoUpdate: {0}", consoleToken));

                        // 获取发布文件参数
                        resultFlag = consoleToken == "server" ? handler.CheckAutoUpdateServer() : handler.CheckAutoUpdateClient(connString);

                        string arg = string.Empty;
                        // The launched program is looked up in the directory string returned by
                        // ConfigHandler.RegistryGetValue.
                        string exePath = Path.Combine(ConfigHandler.RegistryGetValue(), "Kingdee.Beldelix.AutomaticUpdates.MainForm.exe");
                        // Arguments are forwarded only when c was given; p is wrapped in double
                        // quotes because connection strings can contain spaces, e.g. -c client -p
                        // "Data Source=.;Initial Catalog=X".
                        if (!string.IsNullOrEmpty(consoleToken))
                        {
                            if (!string.IsNullOrEmpty(connString))
                            {
                                arg = string.Format(@" -c {0} -p ""{1}""", consoleToken, connString);
                            }
                            else
                            {
                                arg = string.Format(@" -c {0}", consoleToken);
                            }
                        }

                        ProcessStartInfo startInfo = new ProcessStartInfo(exePath, arg);
                        startInfo.UseShellExecute = false;
                        startInfo.CreateNoWindow = true;
                        startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        Process autoUpdateProcess = new Process();
                        autoUpdateProcess.StartInfo = startInfo;
                        // The main program is started whatever the check returned, and this
                        // process does not wait for it to exit.
                        if (autoUpdateProcess.Start())
                        {
                            SetForegroundWindow(autoUpdateProcess.MainWindowHandle);
                        }
                    }
                }
                // Held until here, so the collector does not release the mutex while the check runs.
                GC.KeepAlive(mutex);
            }
            catch (Exception ex)
            {
                LogHandler.Log(ex.ToString());
                return resultFlag;
            }
            return resultFlag;

        }
    }
}
