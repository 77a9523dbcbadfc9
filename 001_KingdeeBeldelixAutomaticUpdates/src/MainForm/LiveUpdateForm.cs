/*
 * Runs a patch update in a WinForms window: settings are read once from a CheckCommon object, and
 * then a background thread does the work while the UI shows progress. The worker closes the listed
 * programs and then takes the patch rows one at a time. For each row it saves or downloads the
 * zip, extracts it and installs any missing prerequisites first by calling itself. It then runs
 * the patch exe and clicks through its windows by caption, and checks the install history log for
 * success. Fields such as fileName and HistoryPTList are shared between these steps, so the order
 * of calls matters. Every path through the worker ends with Application.Exit.
 */
#region using
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Kingdee.Beldelix.AutomaticUpdates.Utility;
using Kingdee.Beldelix.Plugins.Logs;

#endregion

#region 命名空间

namespace Kingdee.Beldelix.AutomaticUpdates.MainForm
{
    /// <summary>
    /// 补丁升级器
    /// </summary>
    public class LiveUpdateForm : Form
    {
        #region 变量

        /// <summary>
        /// Kept after LoadConfig so that InstallPatchExe can later fetch the patch data set and
        /// look up prerequisite patches by name.
        /// </summary>
        private CheckCommon checkCommon;
        private const string patchsPath32 = @"C:\Program Files\Common Files\Kingdee\K3\KDPatchs\";
        private const string patchsPath64 = @"C:\Program Files (x86)\Common Files\Kingdee\K3\KDPatchs\";
        /// <summary>
        /// On a 64-bit OS this returns the Program Files (x86) folder. The result becomes
        /// downloadPath, the root that holds one folder per patch and the Backup\KDPatchHistory.log
        /// file.
        /// </summary>
        public string PatchsPath
        {
            get
            {
                if (Environment.Is64BitOperatingSystem)
                {
                    return patchsPath64;
                }
                else
                {
                    return patchsPath32;
                }
            }
        }

        /// <summary>
        /// In server mode, each row's FPatchName is matched against an entry's fver here. If the
        /// list is empty or null, the worker reports that no updates exist and installs nothing.
        /// </summary>
        private List<VersionInfo> versionList = new List<VersionInfo>();
        private List<string> accountList = new List<string>();
        private string downloadPath = string.Empty;
        private string installPath = string.Empty;
        /// <summary>
        /// Shared state: set by DownloadFileClient or DownloadFileServer for the current row.
        /// InstallPatchExe reads it to build the exe path, the progress text uses it, and
        /// GetPatchHistoryList uses it to spare the current patch's exe. A recursive prerequisite
        /// install overwrites it, so the caller restores it.
        /// </summary>
        private string fileName = string.Empty; //需要下载文件全名
        private string fileVer = string.Empty; //特定版本号
        /// <summary>
        /// Compared case-insensitively with "server" and "client" to choose the download source.
        /// Any other value makes every download return false, so no row is installed.
        /// </summary>
        private string command = string.Empty; //命令行参数
        /// <summary>
        /// PT numbers read from the history log. Set in LoadConfig and re-read after each installer
        /// run.
        /// </summary>
        List<string> HistoryPTList;

        private string currentDBVer = string.Empty;//当前数据库版本号
        private string currentClientVer = string.Empty; //当前客户端补丁版本号 
        private string currentServerVer = string.Empty; //当前服务器补丁版本号 
        /// <summary>
        /// Written as CurrentClientVersion once the row processed last is confirmed as installed.
        /// </summary>
        private string LatestDownTime = string.Empty;  //最后下载补丁时间
        private bool bFlag = true;

        #endregion

        #region WindowAPI

        #region INI

        /// <summary>
        /// Used to read and write the InstallTime key in each patch folder's Patch.ini, in a
        /// section named after the patch.
        /// </summary>
        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string section, string key,
          string val, string filePath);

        [DllImport("kernel32")]

        private static extern long GetPrivateProfileString(string section, string key, string def, StringBuilder retVal,

        int size, string filePath);

        #endregion

        #region 窗体状态

        [DllImport("USER32.DLL")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        #endregion

        #region 查找窗体/发送消息/GET

        /// <summary>
        /// These window lookups and messages let InstallPatchExe press buttons in the installer's
        /// windows.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter, string lpszClass, string lpszWindow);

        [DllImport("User32.dll")]
        static extern int SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, string lParam);

        [DllImport("user32.dll")]
        static extern IntPtr GetTopWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern IntPtr GetWindow(IntPtr hWnd, Int32 wCmd);

        #endregion

        #endregion

        #region 构造函数

        /// <summary>
        /// InitializeComponent runs first so the controls exist before any later call writes to
        /// them.
        /// </summary>
        public LiveUpdateForm(CheckCommon common)
        {
            InitializeComponent();
            LoadConfig(common);
        }

        public void LoadConfig(CheckCommon common)
        {
            // An exception is only logged. Fields after the failing call keep their defaults; for
            // example, if a call fails before getVersionList, versionList stays empty and the
            // worker exits with "no updates".
            try
            {
                checkCommon = common;
                this.command = common.getCommand();

                this.downloadPath = PatchsPath;
                this.installPath = ConfigHandler.RegistryGetValue();

                this.currentClientVer = common.getCurrentClientVer();
                this.currentServerVer = common.getCurrentServerVer();

                // Depends on downloadPath being assigned above. Otherwise Path.Combine would
                // produce a relative Backup path.
                this.HistoryPTList = GetPatchHistoryList();

                this.LatestDownTime = common.GetCurrentTime();

                this.versionList = common.getVersionList();

                this.currentDBVer = common.getCurrentDBVer();
            }
            catch (Exception ex)
            {
                LogHandler.Log(ex.Message);
            }
        }

        #endregion

        #region 事件

        private void btnCancel_Click(object sender, EventArgs e)
        {
            Application.Exit();
        }

        /// <summary>
        /// The warning check runs on the UI thread before the worker starts. If the user cancels,
        /// no update thread is created.
        /// </summary>
        private void LiveUpdateForm_Load(object sender, EventArgs e)
        {
            //检测360是否开启,若开启则建议浏览器关闭360后升级
            if (Check360Exists()) return;

            //启动线程用于升级
            Thread updateThread = new Thread(new ThreadStart(AutoUpdateThread));
            // As a background thread it does not keep the process alive if the application exits
            // first.
            updateThread.IsBackground = true;
            updateThread.Start();
        }

        #endregion

        #region 方法
        /// <summary>
        /// 自动化升级线程
        /// </summary>
        private void AutoUpdateThread()
        {
            // The finally block closes the application after success, after an error and after the
            // early "no updates" return.
            try
            {
                CallPatchExe();

            }
            catch (Exception e)
            {
                WriteString("升级错误，主动退出！");
                LogHandler.Log(e.Message);
            }
            finally
            {
                Application.Exit();
            }
        }
        /// <summary>
        /// The order of steps is: check that versions exist, close the listed programs, install
        /// every row of the patch table, then start KdMain.exe from the startup folder without
        /// waiting for it.
        /// </summary>
        private void CallPatchExe()
        {
            #region 开始下载补丁包
            if (versionList != null && versionList.Count > 0)
            {
                WriteString(string.Format("检测到当前有{0}个可用补丁包,开始下载...", versionList.Count));
            }
            else
            {
                WriteString("当前没有可用更新包！");
                return;
            }
            #endregion

            #region 炸服

            // These programs are closed before any patch runs, first politely and then by force.
            string[] processNames = new string[3] { "KdMain", "KDHRServices", "K3MobileService" };
            CloseProcess(processNames);

            #endregion

            #region 下载文件并运行补丁程序
            // Only the first table is used. InstallPatchExe empties it row by row.
            InstallPatchExe(checkCommon.getPatchFileDS().Tables[0]);


            #endregion
            // Started hidden and not awaited, so AutoUpdateThread's finally block exits right
            // after the launch.
            ExecuteEXE(Path.Combine(System.Windows.Forms.Application.StartupPath, "KdMain.exe"), false);
        }

        /// <summary>
        /// Two passes over the names. The first asks each running instance to close its main
        /// window; the second, five seconds later, kills any instance still running. Refresh is
        /// called before HasExited so the state is current. The five-second wait happens even when
        /// the array is null or empty.
        /// </summary>
        public static void CloseProcess(string[] proNameArray)
        {
            if ((proNameArray != null) && (proNameArray.Length > 0))
            {
                foreach (string pName in proNameArray)
                {
                    //先正常关闭。若正常关闭省则kill。
                    Process[] proArray = System.Diagnostics.Process.GetProcessesByName(pName);
                    if ((proArray != null) && (proArray.Length > 0))
                    {
                        foreach (Process p in proArray)
                        {
                            p.Refresh();
                            if (!p.HasExited)
                            {
                                p.CloseMainWindow();
                            }
                        }
                    }
                }
            }

            //等待5秒。让正在关闭的程序有时间关闭。
            System.Threading.Thread.Sleep(1000 * 5);

            // The process list is fetched again because instances that closed during the wait no
            // longer appear.
            if ((proNameArray != null) && (proNameArray.Length > 0))
            {
                foreach (string pName in proNameArray)
                {
                    //Kill掉正常关闭未正常关闭的程
                    Process[] proArray = System.Diagnostics.Process.GetProcessesByName(pName);
                    if ((proArray != null) && proArray.Length > 0)
                    {
                        foreach (Process p in proArray)
                        {
                            p.Refresh();
                            if (!p.HasExited)
                            {
                                p.Kill();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Always takes Rows[0] and removes it afterwards, so the loop ends when the table is
        /// empty. Prerequisites are installed through a nested call on their own table. After the
        /// loop, flag holds the result left by the row processed last.
        /// </summary>
        private void InstallPatchExe(DataTable dt)
        {
            bool flag = false;
            string patchName = string.Empty;//下载补丁包的名称，去掉.zip
            if (dt != null)
            {
                while (dt.Rows.Count > 0)
                {
                    DataRow dr = dt.Rows[0];
                    patchName = dr["FPatchName"].ToString();
                    if (DownloadFile(dr))
                    {
                        WriteString(string.Format("补丁包{0}下载完成，准备安装...", patchName));
                        // Example: with patchName PT123, the zip is downloadPath\PT123\PT123.zip,
                        // it extracts into downloadPath\PT123, and the exe is
                        // downloadPath\PT123\<fileName>.exe, where fileName was set by the
                        // download.
                        string zipDirName = Path.Combine(downloadPath, patchName);            ////下载文件的解压后的路径
                        string zipFileName = Path.Combine(downloadPath, patchName + "\\" + patchName + ".zip");   //下载文件的ZIP文件全名
                        string strExeFile = Path.Combine(zipDirName, fileName + ".exe");   ////需要调用的补丁程序全名

                        // The zip is deleted only after a successful extraction. A failed
                        // extraction leaves it in place, and the steps below still run.
                        if (File.Exists(zipFileName))           //文件是否存在
                        {
                            WriteString(string.Format("开始解压缩补丁 [{0}]...", fileName));
                            if (UnCompressZip(zipFileName, zipDirName))     //解压缩zip文件
                            {
                                WriteString(string.Format("结束解压缩补丁 [{0}]，开始安装...", fileName));
                                File.Delete(zipFileName);                       //删除文件
                            }
                            else
                            {
                                WriteString(string.Format("解压缩补丁 [{0}]失败！", fileName));
                            }
                        }

                        //获取最后的补丁的前置补丁
                        string strPrePatch = GetPrePatch(zipDirName);
                        if (strPrePatch != "")
                        {
                            // Each prerequisite name not found in HistoryPTList is appended with a
                            // leading comma. For example, "PT1,PT2" with PT1 already installed
                            // gives ",PT2".
                            string[] SPrePatch = strPrePatch.Split(',');
                            string sPatchName = string.Empty;
                            for (int i = 0; i < SPrePatch.Length; i++)
                            {
                                //判断是否已安装，如果没安装insert到list里面去
                                if (HistoryPTList.Find(o => o.Equals(SPrePatch[i])) == null)
                                {
                                    sPatchName = sPatchName + "," + SPrePatch[i];
                                }
                            }
                            if (sPatchName.Trim() != "")
                            {
                                // The prerequisites are installed through a nested call before
                                // this patch's own exe is run.
                                DataSet zDs = checkCommon.GetPatchByName(sPatchName);
                                InstallPatchExe(zDs.Tables[0]);
                                // The nested call overwrote fileName, so it is set back to this
                                // row's patch name before the exe check and the history lookup.
                                fileName = patchName;
                            }
                        }

                        // This is skipped when no exe exists, in which case flag keeps its earlier
                        // value.
                        if (File.Exists(strExeFile))
                        {
                            IntPtr mwhd = new IntPtr();
                            IntPtr hwd = new IntPtr();
                            IntPtr wwhd = new IntPtr();
                            ProcessStartInfo startInfo = new ProcessStartInfo();
                            startInfo.FileName = strExeFile;

                            Process p = new Process();
                            p.StartInfo = startInfo;
                            if (p.Start())
                            {
                                SetForegroundWindow(p.MainWindowHandle);
                                mwhd = GetTopWindow(IntPtr.Zero);
                                // Walks the top-level windows, looking in each for child controls
                                // with the known installer captions.
                                while (mwhd != IntPtr.Zero)
                                {
                                    flag = false;
                                    // When the first caption is found, a message 245 is sent to it
                                    // and then to the second caption's control, followed by a
                                    // 20-second wait for the installer to move on.
                                    wwhd = FindWindowEx(mwhd, new IntPtr(0), null, "修复(&E)");
                                    if (wwhd != IntPtr.Zero)
                                    {
                                        SendMessage(wwhd, 245, mwhd, "0");
                                        wwhd = FindWindowEx(mwhd, new IntPtr(0), null, "下一步(&N) >");
                                        SendMessage(wwhd, 245, mwhd, "0");
                                        System.Threading.Thread.Sleep(20000);
                                    }

                                    // When this caption appears, flag is set and polling stops
                                    // without clicking anything, which also skips WaitForInputIdle
                                    // below.
                                    wwhd = FindWindowEx(mwhd, new IntPtr(0), null, "是，立即重新启动计算机。");
                                    if (wwhd != IntPtr.Zero)
                                    {
                                        flag = true;
                                        break;
                                    }
                                    // When this caption is found, it gets message 245 and polling
                                    // ends.
                                    hwd = FindWindowEx(mwhd, new IntPtr(0), null, "完成");
                                    if (hwd != IntPtr.Zero)
                                    {
                                        SendMessage(hwd, 245, mwhd, "0");
                                        break;
                                    }

                                    if (p.HasExited)
                                        break;
                                    // GetWindow is called with command 2. When it returns zero,
                                    // the walk restarts from the top window after a 2-second
                                    // pause, so the loop ends only through one of the breaks
                                    // above.
                                    mwhd = GetWindow(mwhd, 2);
                                    if (mwhd == IntPtr.Zero)
                                    {
                                        mwhd = GetTopWindow(IntPtr.Zero);
                                        System.Threading.Thread.Sleep(2000);
                                    }
                                    continue;
                                }
                            }
                            WriteString(string.Format("结束安装补丁{0}", patchName));
                            // Waited on only while the installer still runs and no restart prompt
                            // was seen.
                            if (!p.HasExited && !flag)
                            {
                                p.WaitForInputIdle();	//标记补丁这个进程
                            }
                            p.Close();	//close掉这个进程
                            //判断进程是否正常终止，如果正常终止则记录下载日志
                            //读取补丁安装完成后生成的log文件中的补丁号
                            HistoryPTList = GetPatchHistoryList();
                            // Success is judged by re-reading the history log. When fileName is
                            // listed there, its InstallTime is stored from FCreateTime and
                            // CurrentServerVersion is set to it.
                            if (HistoryPTList.Find(o => o.Equals(fileName)) != null)
                            {
                                flag = true;
                                //写安装时间到INI中
                                WritePrivateProfileString(fileName, "InstallTime", dr["FCreateTime"].ToString(), Path.Combine(zipDirName, "Patch.ini"));
                                ConfigHandler.ConfigSetValue("CurrentServerVersion", fileName);
                            }
                            else
                            {
                                flag = false;
                            }
                        }
                    }
                    //删除
                    dt.Rows.Remove(dr);

                    //炸掉下载补丁程序
                    string[] processNames = new string[1] { "KDdataUpdate" };
                    // Runs once per row, so each row also pays CloseProcess's five-second wait.
                    CloseProcess(processNames);
                }

                // The timestamp is saved only when the last row's flag is true and LatestDownTime
                // is not empty.
                if (flag && !string.IsNullOrEmpty(this.LatestDownTime))
                {
                    //保存最后的下载补丁文件的时间（yyyy-MM-dd hh:mm:ss）
                    ConfigHandler.ConfigSetValue("CurrentClientVersion", this.LatestDownTime);
                }
            }
        }

        /// <summary>
        /// 运行指定程序
        /// </summary>
        /// <param name="FilePath"></param>
        ///<param name="bWaitForExit"></param>
        /// <returns></returns>
        /// 
        public static string ExecuteEXE(string FilePath, bool bWaitForExit = true)
        {
            // Runs without the shell and with no window. It waits only when bWaitForExit is true,
            // and returns the path it was given.
            ProcessStartInfo proc = new ProcessStartInfo();
            proc.FileName = FilePath;
            proc.UseShellExecute = false;
            proc.CreateNoWindow = true;
            proc.WindowStyle = ProcessWindowStyle.Hidden;
            Process pro = new Process();
            pro.StartInfo = proc;
            if (pro.Start() && bWaitForExit)
            {
                pro.WaitForExit();
            }

            pro.Close();
            return string.Format("{0}", FilePath);
        }

        /// <summary>
        /// 获取前置补丁，有的话给出去，然后升级
        /// </summary>
        private string GetPrePatch(string path)
        {
            // Reads each readme matching the pattern with the system default encoding. A line
            // counts when it contains the marker and has "PT" after position 0; the text from five
            // characters past the marker is taken. Example: "前置补丁：PT1,PT2" gives "PT1,PT2". The
            // first result that differs from the folder name is returned, or "" when none is
            // found.
            var fileList = Directory.GetFiles(path, "补丁自述说明_*.txt");
            foreach (var filePath in fileList)
            {
                using (StreamReader reader = new StreamReader(filePath, Encoding.Default))
                {
                    int index = 0;
                    int numLen = 0;
                    string strRow = string.Empty;
                    string PatchNameTmp = string.Empty;
                    string currName = string.Empty;
                    // The last path segment, for example PT123 from downloadPath\PT123. It is
                    // compared with the result so that a patch is not listed as its own
                    // prerequisite.
                    currName = path.Substring(path.LastIndexOf("\\") + 1, path.Length - path.LastIndexOf("\\") - 1).Trim();
                    while (!reader.EndOfStream)
                    {
                        strRow = reader.ReadLine();
                        index = strRow.IndexOf("前置补丁");
                        if (index >= 0 && strRow.IndexOf("PT") > 0)
                        {
                            numLen = strRow.Length - index - 5;
                            PatchNameTmp = strRow.Substring(index + 5, numLen).Trim();
                            if (PatchNameTmp.CompareTo(currName) != 0)
                            {
                                return PatchNameTmp;
                            }
                        }
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// 读取补丁安装时KDPatchHistory.log文件中的PT编号
        /// </summary>
        /// <returns></returns>
        private List<string> GetPatchHistoryList()
        {
            // Collects the trimmed text from the first "PT" after "End installation" to the end of
            // each such line. Example: "... End installation PT123 " gives "PT123". Duplicates are
            // dropped. When the log is missing, the list is empty.
            string filename = string.Empty;
            List<string> lstPatchNo = new List<string>();

            filename = Path.Combine(downloadPath, @"Backup\KDPatchHistory.log");
            if (File.Exists(filename))
            {
                FileStream fs = File.Open(filename, FileMode.Open);
                using (StreamReader reader = new StreamReader(fs))
                {
                    int index = 0;
                    int numLen = 0;
                    string strRow = string.Empty;
                    string sPT = string.Empty;
                    while (!reader.EndOfStream)
                    {
                        strRow = reader.ReadLine();
                        if (strRow.IndexOf("End installation") >= 0)
                        {
                            index = strRow.IndexOf("PT", strRow.IndexOf("End installation"));
                            if (index >= 0)
                            {
                                numLen = strRow.Length - index;
                                sPT = strRow.Substring(index, numLen).Trim();
                                string strExists = lstPatchNo.Find(o => o.Equals(sPT));
                                if (strExists == "" || strExists == null)
                                {
                                    lstPatchNo.Add(sPT);
                                    // Side effect: each recorded patch's exe is deleted unless it
                                    // belongs to the current fileName.
                                    if (fileName != sPT && File.Exists(Path.Combine(downloadPath, Path.Combine(sPT, sPT + ".exe"))))
                                    {
                                        File.Delete(Path.Combine(downloadPath, Path.Combine(sPT, sPT + ".exe")));
                                    }
                                }

                            }

                        }
                    }
                }
                fs.Close();
            }

            return lstPatchNo;
        }

        /// <summary>
        /// 解压缩Zip文件
        /// </summary>
        /// <param name="TargetFile">Zip文件全路径名</param>
        /// <param name="fileDir">解压缩到的路径</param>
        /// <returns></returns>
        private static bool UnCompressZip(string TargetFile, string fileDir)
        {
            // The registry value and the exe name are joined directly, so the value must end with
            // a separator.
            bool flag = false;
            string RARPath = ConfigHandler.RegistryGetValue() + @"WinRAR.exe";		//获取注册表中WinRAR_EXE的路径值
            string strArguments = string.Empty;

            try
            {
                if (!Directory.Exists(fileDir))
                    Directory.CreateDirectory(fileDir);

                // The archive and the target folder are quoted so that paths with spaces work.
                strArguments = string.Format("x -t -o-p \"{0}\" \"{1}\"", TargetFile, fileDir); //释放所有下载的文件

                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = RARPath;
                startInfo.Arguments = strArguments;
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                startInfo.WorkingDirectory = Path.GetDirectoryName(TargetFile);

                Process p = new Process();
                p.StartInfo = startInfo;
                p.Start();
                p.WaitForExit();

                // Success requires exit code 0. A missing archiver or any other exception is
                // logged and gives false.
                if (p.HasExited && p.ExitCode == 0)
                {
                    flag = true;
                }
                p.Close();
            }
            catch (Exception ex)
            {
                LogHandler.Log(ex.ToString());
            }

            return flag;
        }

        /// <summary>
        /// 文件下载进度条
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void client_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // Sizes are formatted by Helper.ConvertSize, and the percentage comes straight from
            // the event.
            string downloadInfo = string.Format(System.Globalization.CultureInfo.InvariantCulture, "当前下载中：{0}  [{1}/{2}] 已完成{3}%", fileName, Helper.ConvertSize(e.BytesReceived), Helper.ConvertSize(e.TotalBytesToReceive), e.ProgressPercentage);
            this.WriteProgressBar(e, downloadInfo);
        }

        public void WriteProgressBar(DownloadProgressChangedEventArgs e, string downloadInfo)
        {
            try
            {
                // When called from another thread, the method calls itself again through Invoke,
                // and the worker waits until the UI thread applies the update. Errors, such as a
                // disposed form, are only logged.
                if (this.progressBar1.InvokeRequired) //跨线程调用
                {
                    this.progressBar1.Invoke(new MethodInvoker(delegate { this.WriteProgressBar(e, downloadInfo); }));
                }
                else
                {
                    this.progressBar1.Value = e.ProgressPercentage;
                    this.labDownload.Text = downloadInfo;
                }
            }
            catch (Exception ex)
            {
                LogHandler.Log(ex.Message);
            }
        }

        /// <summary>
        /// 打印回显信息
        /// </summary>
        /// <param name="msg"></param>
        public void WriteString(string msg)
        {
            try
            {
                // Messages are marshalled to the UI thread in the same way as progress updates.
                if (this.rtbLiveUpdate.InvokeRequired) //跨线程调用
                {
                    this.rtbLiveUpdate.Invoke(new MethodInvoker(delegate { this.WriteString(msg); }));
                }
                else
                {
                    this.rtbLiveUpdate.AppendText(msg + Environment.NewLine);
                }
            }
            catch (Exception ex)
            {
                LogHandler.Log(ex.Message);
            }
        }

        /// <summary>
        /// 根据条件保存补丁文件
        /// </summary>
        /// <param name="dr"></param>
        /// <returns></returns>
        private bool DownloadFile(DataRow dr)
        {
            // Downloads in server mode and reads the file from the database in client mode. Any
            // other command returns false, and the row is dropped.
            if (command.Equals("server", StringComparison.OrdinalIgnoreCase))
            {
                return DownloadFileServer(dr);
            }
            else if (command.Equals("client", StringComparison.OrdinalIgnoreCase))
            {
                return DownloadFileClient(dr);
            }
            return false;
        }
        /// <summary>
        /// 从数据库中读取补丁文件并保存下载
        /// </summary>
        /// <returns></returns>
        private bool DownloadFileClient(DataRow dr)
        {
            if (dr != null)
            {
                // Sets the shared fileName used later by InstallPatchExe, so it must run before
                // the paths there are used.
                this.fileName = Convert.ToString(dr["FPatchName"]);
                this.fileVer = Convert.ToString(dr["FPatchVersion"]);

                string drDownloadPath = Path.Combine(downloadPath, fileName);
                string filePath = Path.Combine(drDownloadPath, fileName + ".zip");

                //需要下载的文件存在，删除，重新创建文件。不存在创建目录。
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
                if (!Directory.Exists(drDownloadPath))
                {
                    Directory.CreateDirectory(drDownloadPath);
                }
                else
                {
                    //根据时间检查当前补丁是否已经下载，已下载则不下载，包含就包
                    if (File.Exists(filePath + "\\Public"))
                    {
                        StringBuilder time = new StringBuilder(255);
                        GetPrivateProfileString(fileName, "InstallTime", "", time, 1024, Path.Combine(drDownloadPath, "Patch.ini"));

                        if (string.Compare(dr["FCreateTime"].ToString(), time.ToString()) == 0)
                        {
                            return false;
                        }
                    }
                }

                //创建文件
                byte[] btPatch;
                var fileStream = dr["FPatchFile"];
                // A null or DBNull column is saved as an empty file, and true is still returned.
                // Extraction of that file then fails.
                if (fileStream == null || fileStream == DBNull.Value)
                {
                    btPatch = new byte[0];
                }
                else
                {
                    btPatch = (byte[])fileStream;
                }

                PatchDataBaseHandler patchDataBaseHandler = new PatchDataBaseHandler();
                patchDataBaseHandler.SavePatchFile(filePath, btPatch);
                return true;
            }

            return false;
        }

        /// <summary>
        /// 从服务器下载补丁
        /// </summary>
        /// <returns></returns>

        private bool DownloadFileServer(DataRow dr)
        {
            try
            {
                // Returns false when no version entry's fver matches the row's patch name.
                VersionInfo info = versionList.Find(o => o.fver == Convert.ToString(dr["FPatchName"]));
                if (info == null)
                {
                    return false;
                }
                fileName = info.fver;
                //包名只作文件名，补丁路径不出补丁文件夹
                if (fileName.Trim('.').Length == 0 || fileName.IndexOfAny(new char[] { '\\', '/', ':' }) >= 0)
                {
                    LogHandler.Log(string.Format("补丁包名无效：{0}", fileName));
                    return false;
                }
                //下载到补丁自己的目录，InstallPatchExe在那里解压
                string drDownloadPath = Path.Combine(downloadPath, fileName);
                // Has no effect when the folder already exists.
                Directory.CreateDirectory(drDownloadPath);
                // The trailing backslash marks the folder path. The progress handler is attached
                // before the download so that the bar updates.
                DownloadHandler client = new DownloadHandler(drDownloadPath + "\\");
                client.OnDelegate = client_DownloadProgressChanged;
                // The position shown is counted from 1. For example, the second of three entries
                // shows [2/3].
                WriteString(string.Format("当前下载补丁包[{0}/{1}]：{2}", versionList.IndexOf(info) + 1, versionList.Count, fileName));
                return client.DownloadFile(info.furl, fileName);
            }
            catch (Exception ex)
            {
                LogHandler.Log(ex.ToString());
                return false;
            }
        }
        /// <summary>
        /// 检查360是否开启
        /// </summary>
        /// <returns></returns>
        private bool Check360Exists()
        {
            // Retry checks again through a recursive call until the processes are gone. Cancel
            // exits and returns true so that Load does not start the worker.
            if (Check360Process())
            {
                DialogResult result = MessageBox.Show(this, "检测到当前计算机开启着360安全卫士，为避免在补丁升级过程中被360拦截而造成升级错误，建议关闭360后继续安装！", "提示信息", MessageBoxButtons.RetryCancel,
                   MessageBoxIcon.Warning);
                if (result == DialogResult.Retry)
                {
                    return this.Check360Exists();
                }
                else if (result == DialogResult.Cancel)
                {
                    Application.Exit();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 检查360进程是否存在
        /// </summary>
        /// <returns></returns>
        private bool Check360Process()
        {
            // The two process names are matched case-insensitively, and a single match is enough.
            Process[] processList = Process.GetProcesses();
            foreach (Process process in processList)
            {
                if (process.ProcessName.Equals("360Safe", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
                if (process.ProcessName.Equals("360Tray", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        #endregion

        #region 窗体设计器生成的代码
        private IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }


        /// <summary>
        /// btnCancel is disabled here, so its exit handler cannot fire unless the button is enabled
        /// elsewhere.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(LiveUpdateForm));
            this.panel1 = new System.Windows.Forms.Panel();
            this.label3 = new System.Windows.Forms.Label();
            this.btnCancel = new System.Windows.Forms.Button();
            this.label2 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.rtbLiveUpdate = new System.Windows.Forms.RichTextBox();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.labDownload = new System.Windows.Forms.Label();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.label3);
            this.panel1.Controls.Add(this.btnCancel);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panel1.Location = new System.Drawing.Point(0, 379);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(564, 42);
            this.panel1.TabIndex = 3;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.ForeColor = System.Drawing.Color.Red;
            this.label3.Location = new System.Drawing.Point(27, 15);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(263, 12);
            this.label3.TabIndex = 1;
            this.label3.Text = "注:不要关闭该窗口，更新完成后将会自动关闭！";
            // 
            // btnCancel
            // 
            this.btnCancel.Enabled = false;
            this.btnCancel.Location = new System.Drawing.Point(462, 11);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 0;
            this.btnCancel.Text = "退 出";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(23, 51);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(83, 12);
            this.label2.TabIndex = 7;
            this.label2.Text = "请耐心等待...";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("宋体", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.label1.Location = new System.Drawing.Point(23, 27);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(122, 12);
            this.label1.TabIndex = 6;
            this.label1.Text = "补丁更新详情如下：";
            // 
            // rtbLiveUpdate
            // 
            this.rtbLiveUpdate.HideSelection = false;
            this.rtbLiveUpdate.Location = new System.Drawing.Point(25, 78);
            this.rtbLiveUpdate.Name = "rtbLiveUpdate";
            this.rtbLiveUpdate.Size = new System.Drawing.Size(512, 257);
            this.rtbLiveUpdate.TabIndex = 8;
            this.rtbLiveUpdate.Text = "";
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(25, 335);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(512, 20);
            this.progressBar1.TabIndex = 9;
            // 
            // labDownload
            // 
            this.labDownload.AutoSize = true;
            this.labDownload.Location = new System.Drawing.Point(25, 362);
            this.labDownload.Name = "labDownload";
            this.labDownload.Size = new System.Drawing.Size(0, 12);
            this.labDownload.TabIndex = 10;
            // 
            // LiveUpdateForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(564, 421);
            this.Controls.Add(this.labDownload);
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.rtbLiveUpdate);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.panel1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "LiveUpdateForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "补丁更新";
            this.Load += new System.EventHandler(this.LiveUpdateForm_Load);
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label1;
        /// <summary>
        /// Receives every WriteString message. progressBar1 and labDownload below show download
        /// progress.
        /// </summary>
        private System.Windows.Forms.RichTextBox rtbLiveUpdate;
        private System.Windows.Forms.ProgressBar progressBar1;
        private System.Windows.Forms.Label labDownload;
        private System.Windows.Forms.Label label3;
        #endregion
    }
}
#endregion
