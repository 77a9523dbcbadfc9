/*
 * Static helpers for an update process. They read and write keys in an XML appSettings file, run
 * an external extractor on an archive, and find, close or kill processes by name. They also list,
 * copy and reset the attributes of files in a directory tree, and start a batch file or a patch
 * installer. The install directory comes from a registry value that is read on every access of
 * GetInstallPath and is joined to file names by plain concatenation. ExecutePTFile drives the
 * installer's windows through the user32 imports, sending messages to buttons found by caption
 * until the finish step, and it waits while a named update process is still running.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml;

namespace Kingdee.Beldelix.AutomaticUpdate.Package
{
    public class Helper
    {
        #region 公共变量

        /// <summary>
        /// This is appended directly to GetInstallPath, so the registry Path value must end with a
        /// separator.
        /// </summary>
        private const string FILE_NAME = @"Utility//AutoUpdateConfig.xml";

        private const string NODE_PATH = "//Configuration//appSettings";

        /// <summary>
        /// Relative part that GetPatchsPath appends to the common program files folder.
        /// </summary>
        private const string PATCHS_PATH = @"Kingdee\K3\KDPatchs\";

        private const string REGSVR32 = "regsvr32.exe";

        /// <summary>
        /// Read under HKEY_LOCAL_MACHINE; GetInstallPath rewrites it for the 32-bit registry view
        /// on 64-bit Windows.
        /// </summary>
        private const string Registry_InstallPath = @"SOFTWARE\KINGDEE\KDPRODUCT\KEE";

        #endregion

        #region API函数声明

        /// <summary>
        /// These user32 imports let ExecutePTFile walk top-level windows, find child controls by
        /// caption and send messages to them.
        /// </summary>
        [DllImport("USER32.DLL")]
        public static extern bool SetForegroundWindow(IntPtr hWnd); //设置此窗体为活动窗体
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);// find window by classname and/or windowtitle.
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter, string lpszClass, string lpszWindow);
        [DllImport("User32.dll")]
        private static extern int SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, string lParam);
        [DllImport("user32")]
        private static extern IntPtr GetTopWindow(IntPtr hWnd);
        [DllImport("user32.dll")]
        public static extern IntPtr GetWindow(IntPtr hWnd, int wCmd);// get window's handle from win manager

        [DllImport("User32.dll")]
        public static extern IntPtr GetForegroundWindow(); //获取当前活动的窗口句柄

        [DllImport("User32.dll", CharSet = CharSet.Auto)]
        public static extern int GetWindowThreadProcessId(IntPtr hwnd, out int ID);//通过窗口句柄获取该进程的ID

        #endregion

        #region Config配置文件

        /// <summary>
        /// 通过Key获取配置信息
        /// </summary>
        /// <param name="key">返回配置值对应的Key</param>
        /// <returns>返回Key对应的配置值</returns>
        public static string ConfigGetValue(string appKey, object xmlPath)
        {
            XmlDocument doc = new XmlDocument();
            // With no resolver, the loader does not fetch external resources that the XML refers
            // to.
            doc.XmlResolver = null;
            // xmlPath may be a file path or an open stream; any other type, null included, returns
            // an empty string without reading anything.
            if (xmlPath is string)
            {
                doc.Load((string)xmlPath);
            }
            else if (xmlPath is System.IO.Stream)
            {
                doc.Load((System.IO.Stream)xmlPath);
            }
            else
            {
                return "";
            }
            // The document must contain the appSettings node, because the result is used without a
            // null check.
            XmlNode node = doc.SelectSingleNode(NODE_PATH);
            // The leading // searches the whole document, not only the appSettings node, and the
            // first add element with a matching key attribute wins.
            XmlElement element = (XmlElement)node.SelectSingleNode("//add[@key='" + appKey + "']");
            if (element != null)
                return element.GetAttribute("value");
            return "";
        }

        /// <summary>
        /// Loads the config file from the install path and either updates the first add element
        /// with the key or appends a new one under appSettings, then saves the whole file back; for
        /// example, an unknown key Foo with value 1 adds an add element whose key is Foo and whose
        /// value is 1.
        /// </summary>
        public static void ConfigSetValue(string AppKey, string AppValue)
        {
            XmlDocument xDoc = new XmlDocument();
            xDoc.XmlResolver = null;
            string file = GetInstallPath + FILE_NAME;
            xDoc.Load(file);
            XmlNode xNode = xDoc.SelectSingleNode(NODE_PATH);
            XmlElement xElem1 = (XmlElement)xNode.SelectSingleNode("//add[@key='" + AppKey + "']");
            if (xElem1 != null)
                xElem1.SetAttribute("value", AppValue);
            else
            {
                XmlElement xElem2 = xDoc.CreateElement("add");
                xElem2.SetAttribute("key", AppKey);
                xElem2.SetAttribute("value", AppValue);
                xNode.AppendChild(xElem2);
            }
            xDoc.Save(file);
        }

        #endregion
        /// <summary>
        /// 解锁RAR包
        /// </summary>
        /// <param name="TargetFile"></param>
        /// <param name="fileDir"></param>
        /// <returns></returns>
        public static bool UnCompressZip(string TargetFile, string fileDir)
        {
            // If the archive is missing, the method returns false without starting anything.
            bool result = false;
            if (File.Exists(TargetFile))
            {
                // The extractor is expected directly in the install directory, joined by
                // concatenation.
                string UnRarPath = GetInstallPath + "WinRAR.exe";
                // The target directory is created first so extraction always has a destination;
                // the call does nothing if it already exists.
                Directory.CreateDirectory(fileDir);
                // Both paths are quoted so that spaces survive: archive C:\p\a.rar and directory
                // C:\out give x -o+ "C:\p\a.rar" "C:\out".
                string arguments = string.Format("x -o+ \"{0}\" \"{1}\"", TargetFile, fileDir);

                ProcessStartInfo startinfo = new ProcessStartInfo
                {
                    FileName = UnRarPath,
                    Arguments = arguments,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    WorkingDirectory = Path.GetDirectoryName(TargetFile)
                };

                Process prc = new Process();
                prc.StartInfo = startinfo;
                prc.Start();
                // The caller is blocked with no timeout until the extractor exits.
                prc.WaitForExit();
                // The result is true only when WinRAR ran and exited with code 0.
                if (prc.HasExited && prc.ExitCode == 0)
                {
                    result = true;
                }

                prc.Close();
            }
            return result;
        }

        /// <summary>
        /// 检查并结束进程
        /// </summary>
        /// <param name="proName">检查并结束指定进程</param>
        public static bool CheckExistProcess(string[] proNameArray)
        {
            // Takes one snapshot of all processes and returns true at the first match, compared
            // without case. Names are given without the .exe extension, as ProcessName reports
            // them; an empty array returns false.
            System.Diagnostics.Process[] pro = System.Diagnostics.Process.GetProcesses();
            foreach (string proName in proNameArray)
            {
                foreach (System.Diagnostics.Process pr in pro)
                {
                    if (pr.ProcessName.Equals(proName, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// 关闭指定进程列表
        /// </summary>
        /// <param name="proName">指定进程列表</param>
        public static void CloseProcess(string[] proNameArray)
        {
            // Two passes: the first asks each matching process to close its main window, and after
            // a fixed wait the second kills whatever is still running.
            if (proNameArray != null && proNameArray.Length > 0)
            {
                foreach (var item in proNameArray)
                {
                    var process = System.Diagnostics.Process.GetProcessesByName(item);
                    if (process != null && process.Length > 0)
                    {
                        foreach (var pr in process)
                        {
                            // Refresh discards cached process information so HasExited reflects
                            // the current state.
                            pr.Refresh();
                            if (!pr.HasExited)
                            {//关闭进程
                                // CloseMainWindow only sends a close request; a process without a
                                // main window, or one that ignores it, is left for the kill pass.
                                pr.CloseMainWindow();
                            }
                        }
                    }
                }
            }
            // The 5-second sleep also runs when the list is null or empty.
            System.Threading.Thread.Sleep(5000);
            if (proNameArray != null && proNameArray.Length > 0)
            {
                foreach (var item in proNameArray)
                {
                    var process = System.Diagnostics.Process.GetProcessesByName(item);
                    if (process != null && process.Length > 0)
                    {
                        foreach (var pr in process)
                        {
                            pr.Refresh();
                            if (!pr.HasExited)
                            {//关闭进程
                                // Kill ends the process at once, without any chance to save or
                                // clean up.
                                pr.Kill();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        ///递归获取当前目录与子目录下所有指定类型的文件
        /// </summary>
        /// <param name="directory"></param>
        /// <param name="pattern"></param>
        /// <param name="temp"></param>
        /// <returns></returns>
        public static string GetFiles(System.IO.DirectoryInfo directory, string pattern, string temp)
        {
            // Builds a semicolon-terminated list by appending to temp: the files of this directory
            // first, then each subdirectory depth first. For example, an empty temp with a.txt
            // here and b.txt in sub gives dir\a.txt;dir\sub\b.txt; and a missing directory or
            // blank pattern returns temp unchanged.
            string strtemp = temp;
            if (directory.Exists && pattern.Trim() != string.Empty)
            {
                FileInfo[] fileinfo = directory.GetFiles(pattern);
                System.IO.FileInfo tempfileinfo;
                for (int i = 0; i < fileinfo.Length; i++)
                {
                    tempfileinfo = fileinfo[i];
                    strtemp = strtemp + tempfileinfo.FullName + ";";
                }

                DirectoryInfo[] subdirectory = directory.GetDirectories();
                DirectoryInfo subdirectoryInfo;
                for (int i = 0; i < subdirectory.Length; i++)
                {
                    subdirectoryInfo = subdirectory[i];
                    strtemp = GetFiles(subdirectoryInfo, pattern, strtemp);
                }
            }
            return strtemp;
        }

        /// <summary>
        /// Works depth first: clears the attributes of each subdirectory and recurses into it, sets
        /// every file to Normal, then clears the directory's own attributes; only attributes
        /// change.
        /// </summary>
        public static void DeleteFileByDirectory(DirectoryInfo info)
        {
            foreach (DirectoryInfo d in info.GetDirectories())
            {
                d.Attributes = 0;
                DeleteFileByDirectory(d);
            }
            foreach (FileInfo f in info.GetFiles())
            {
                f.Attributes = FileAttributes.Normal;
            }
            info.Attributes = 0;
        }




        /// <summary>
        /// 复制文件(含目录)
        /// </summary>
        /// <param name="directorySource">源文件目录</param>
        /// <param name="directoryTarget">目标目录</param>
        public static void CopyFolderTo(string directorySource, string directoryTarget)
        {
            // 不存在则创建目录
            if (!Directory.Exists(directoryTarget))
            {
                // Each recursive call creates its own target level here before copying into it.
                Directory.CreateDirectory(directoryTarget);
            }

            DirectoryInfo dirInfo = new DirectoryInfo(directorySource);

            // 递归遍历所有父目录中的文件进行拷贝
            FileInfo[] fileInfoArray = dirInfo.GetFiles();
            // Files at this level are copied with overwrite before recursion, so existing target
            // files are replaced.
            foreach (FileInfo fileInfo in fileInfoArray)
            {
                // 覆盖模式拷贝文件
                fileInfo.CopyTo(Path.Combine(directoryTarget, fileInfo.Name), true);
            }

            // 递归拷贝子目录
            DirectoryInfo[] direInfoArray = dirInfo.GetDirectories();
            foreach (DirectoryInfo direInfo in direInfoArray)
            {
                // Each subdirectory becomes a directory of the same name under the target, created
                // by the recursive call.
                CopyFolderTo(Path.Combine(directorySource, direInfo.Name), Path.Combine(directoryTarget, direInfo.Name));
            }
        }

        /// <summary>
        /// 执行BAT文件
        /// </summary>
        /// <param name="batFilePath"></param>
        /// <returns></returns>
        public static string ExecuteBatFile(string batFilePath, bool bWaitForExit = true)
        {
            // The batch file gets two arguments: the regsvr32 path unquoted first, then the
            // install path in quotes, so a space in the install path does not split it.
            string StrRegServerFullPath = GetRegsvr32Path;
            string strInstallFullPath = GetInstallPath;
            string arguments = string.Format("{0} \"{1}\"", StrRegServerFullPath, strInstallFullPath);
            ProcessStartInfo startinfo = new ProcessStartInfo();
            startinfo.FileName = batFilePath;
            startinfo.Arguments = arguments;
            // CreateNoWindow only takes effect when UseShellExecute is false, so both are needed
            // to run the batch file without a console.
            startinfo.UseShellExecute = false;
            startinfo.CreateNoWindow = true;
            startinfo.WindowStyle = ProcessWindowStyle.Hidden;
            Process prc = new Process();
            prc.StartInfo = startinfo;
            // With bWaitForExit false the method returns right after the start; Close then
            // releases only the handle, not the process.
            if (prc.Start() && bWaitForExit)
                prc.WaitForExit();
            prc.Close();
            // Returns the command line it started, not an exit status.
            return string.Format("{0} {1} ", batFilePath, arguments);
        }

        /// <summary>
        /// 打开PT文件
        /// </summary>
        /// <param name="PTFilePath"></param>
        /// <returns></returns>
        public static string ExecutePTFile(string PTFilePath)
        {
            IntPtr hWnd_main = IntPtr.Zero;//主窗口，用于恢复主窗口
            IntPtr hWnd_http = IntPtr.Zero;//停使用HttpServer的进程窗口
            IntPtr hWnd_Button = IntPtr.Zero;//下一步按钮
            IntPtr hWnd_Complete = IntPtr.Zero;//完成按钮

            ProcessStartInfo startinfo = new ProcessStartInfo();
            // UseShellExecute keeps its .NET Framework default of true, so the file opens through
            // its shell association.
            startinfo.FileName = PTFilePath;

            Process pro = new Process();
            pro.StartInfo = startinfo;

            if (pro.Start())
            {
                SetForegroundWindow(pro.MainWindowHandle);

                pro.WaitForInputIdle();
                // Starts from the topmost window and searches each top-level window for child
                // controls by caption.
                hWnd_main = GetTopWindow(IntPtr.Zero);
                while (hWnd_main != IntPtr.Zero)
                {
                    // When the first caption is found, message 245 goes to that control and then
                    // to the next-step button, followed by a 2-second pause for the following
                    // page.
                    hWnd_Button = FindWindowEx(hWnd_main, new IntPtr(0), null, "修复(&E)");
                    if (hWnd_Button != IntPtr.Zero)
                    {
                        SendMessage(hWnd_Button, 245, hWnd_main, "0");
                        //单击"下一步"按钮
                        hWnd_Button = FindWindowEx(hWnd_main, new IntPtr(0), null, "下一步(&N) >");
                        SendMessage(hWnd_Button, 245, hWnd_main, "0");
                        hWnd_http = hWnd_main;
                        System.Threading.Thread.Sleep(2000);
                    }
                    hWnd_Complete = FindWindowEx(hWnd_main, new IntPtr(0), null, "完成");
                    // While the named update process is running, the finish button is left alone
                    // and the loop sleeps 10 seconds and keeps walking; once that process is gone,
                    // the finish button is sent the message and the loop ends.
                    if (hWnd_Complete != IntPtr.Zero)
                    {
                        if (Helper.GetUpgradeEXE("KDdataUpdate"))
                        {
                            System.Threading.Thread.Sleep(10000);
                        }
                        else
                        {
                            //单击"完成"按钮进行返回
                            SendMessage(hWnd_Complete, 245, hWnd_main, "0");
                            break;
                        }

                    }
                    // Steps to the handle GetWindow returns for code 2. When that is zero, the
                    // loop stops only if the started process has exited, and otherwise restarts
                    // from the top after 2 seconds, so it keeps going until a finish button is
                    // handled or the process exits.
                    hWnd_main = GetWindow(hWnd_main, 2);
                    if (hWnd_main == IntPtr.Zero)
                    {
                        if (pro.HasExited) //判断窗体是否存在
                        {
                            break;
                        }
                        hWnd_main = GetTopWindow(IntPtr.Zero);
                        System.Threading.Thread.Sleep(2000);
                    }
                }
            }
            pro.Close();
            // The empty second part is still formatted, so the result is the path followed by two
            // spaces.
            return string.Format("{0} {1} ", PTFilePath, string.Empty);
        }

        /// <summary>
        /// 判断更新程序是否在执行
        /// </summary>
        /// <returns></returns>
        public static bool GetUpgradeEXE(string strProName)
        {
            // Unlike CheckExistProcess, the match here is exact and case-sensitive, so a process
            // named kddataupdate would not count.
            Process[] pro = Process.GetProcesses();
            foreach (Process pr in pro)
            {
                if (pr.ProcessName == strProName)
                {
                    return true;
                }
            }
            return false;
        }

        #region 属性

        /// <summary>
        /// 取得安装路径
        /// </summary>
        public static string GetInstallPath
        {
            get
            {
                RegistryKey registryKey = Registry.LocalMachine;
                string subKey = Registry_InstallPath;
                // On 64-bit Windows the key is read from the 32-bit view by inserting Wow6432Node
                // after SOFTWARE\, so SOFTWARE\A\B becomes SOFTWARE\Wow6432Node\A\B; the registry
                // is read on every access.
                if (Environment.Is64BitOperatingSystem)
                {
                    subKey = Registry_InstallPath.Replace("SOFTWARE\\", "SOFTWARE\\Wow6432Node\\");
                }
                // Opened read-only; a missing key gives an empty path and file names built from it
                // become relative.
                using (RegistryKey resultKey = registryKey.OpenSubKey(subKey))
                {
                    if (resultKey != null)
                    {
                        // The Path value is returned as stored, and callers append file names to
                        // it directly.
                        return resultKey.GetValue("Path").ToString();
                    }
                    else
                        return string.Empty;
                }
            }
        }

        /// <summary>
        /// 补丁文件目录
        /// </summary>
        public static string GetPatchsPath
        {
            get
            {
                // The relative part ends in a separator, so the result can take a file name by
                // concatenation.
                return Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.CommonProgramFiles ),PATCHS_PATH);
            }
        }

        /// <summary>
        /// 注册工具程序
        /// </summary>
        public static string GetRegsvr32Path
        {
            get
            {
                // The regsvr32 path in the system folder, passed by ExecuteBatFile as the batch
                // file's first argument.
                return Path.Combine( Environment.GetFolderPath(Environment.SpecialFolder.System),  REGSVR32);
            }
        }

        #endregion

    }
}
