/*
 * Entry point of the update program. It allows only one running instance through a named mutex,
 * then parses the command line into key-value pairs and asks CheckCommon for available versions.
 * LiveUpdateForm is shown only when that list is non-empty. The exit code is CheckCommon's
 * ReturnFlag, or -1 when another instance holds the mutex, no arguments are given, or an exception
 * is logged before the flag is read.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using System.Reflection;
using Kingdee.Beldelix.AutomaticUpdates.Utility;
using Kingdee.Beldelix.Plugins.Logs;

namespace Kingdee.Beldelix.AutomaticUpdates.MainForm
{
    public class MainProgram
    {
        /// <summary>
        /// 主程序入口点
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            bool createdNew = false;
            // -1 is returned whenever the flow below never reaches ReturnFlag.
            int flag = -1;
            try
            {
                // The mutex is named after the assembly's full name, so a second launch of the
                // same build sees createdNew as false and exits with -1 without checking.
                Mutex mutex = new Mutex(false, Assembly.GetExecutingAssembly().FullName, out createdNew);
                if (createdNew)
                {
                    Dictionary<string, string> dicArgs = GetAppParam(args);
                    if (dicArgs != null && dicArgs.Count > 0)
                    {
                        // The c argument is only logged; when it is absent, an empty string is
                        // logged.
                        string logInfo = dicArgs.ContainsKey("c") ? dicArgs["c"] : string.Empty;
                        LogHandler.Log(string.Format("Kingdee.Beldelix.AutomaticUpdates.MainForm： {0}", logInfo));
                        CheckCommon common = new CheckCommon(dicArgs);
                        List<VersionInfo> list = common.CheckVersion();
                        if (list != null && list.Count > 0)
                        {
                            Application.EnableVisualStyles();
                            Application.SetCompatibleTextRenderingDefault(false);
                            Application.Run(new LiveUpdateForm(common));
                        }
                        // The flag is read even when no versions were found and no form was shown.
                        flag = common.ReturnFlag;
                    }
                }
                // Held until here, so the collector does not release the mutex while the window is open.
                GC.KeepAlive(mutex);
            }
            catch (Exception ex)
            {
                LogHandler.Log(ex.ToString());
                return flag;
            }
            return flag;
        }

        /// <summary>
        /// 获取应用程序启动参数
        /// </summary>
        static Dictionary<string, string> GetAppParam(string[] args)
        {
            // Main skips the version check when the pairs returned here are null or empty.
            CommandArgs commandArgs = CommandLine.Parse(args);
            return commandArgs.ArgPairs;
        }

    }
}
