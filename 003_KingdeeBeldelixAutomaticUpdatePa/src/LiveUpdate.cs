/*
 * Runs a patch installer window: on load, a background thread reads the admin password, extracts
 * the embedded patch package, checks that the service pack matches, confirms prerequisite patches
 * against the install history log, runs each listed installer executable, and exits after a
 * countdown. Progress goes to the rich text box through WriteString, which moves calls onto the UI
 * thread. LoadConfig and LoadResourceFile fill the shared path and version fields that
 * InstallPatch, SavePatch and UpdateMyselfPatch read later, so they must run first. Server-side
 * helpers run versioned SQL folders against each account database through sqlcmd and record the
 * new version there.
 */
namespace Kingdee.Beldelix.AutomaticUpdate.Package
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Data;
    using System.Diagnostics;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Windows.Forms;

    /// <summary>
    /// The form is both the UI and the installer; its fields carry state from configuration loading
    /// through installation, so most methods depend on LoadConfig having run.
    /// </summary>
    public class LiveUpdate : Form
    {
        /// <summary>
        /// Windows-authenticated connection to the local control database; GetAccountList reads
        /// account connection strings from it. UpdateSQL and ExecuteSQLcmd take a parameter with
        /// the same name that hides this constant.
        /// </summary>
        private const string connString = "Data Source=.;Initial Catalog=AcctCtl_KEE;Integrated Security=True";
        private IContainer components = null;
        /// <summary>
        /// Names of installed patches parsed from the history log; InstallPatch refreshes it before
        /// and after running installers.
        /// </summary>
        private List<string> HistoryPTList;
        /// <summary>
        /// Stays empty unless GetKisAdminPWD finds the config file and decrypts its password.
        /// </summary>
        private string KisAdminPwd = string.Empty;
        private Label label1;
        private Label label2;
        private Label label3;
        private Label labDownload;
        /// <summary>
        /// The my* fields describe the optional second package named by the CheckPatch key; they
        /// stay empty when that key is blank.
        /// </summary>
        private string myPatchName = string.Empty;
        private string myPatchPackageName = string.Empty;
        private string myPatchPackagePath = string.Empty;
        private string myPatchPath = string.Empty;
        private long myPatchVer = 0L;
        private long myVer = 0L;
        private Panel panel1;
        /// <summary>
        /// The patch* fields describe the main package named by ZIPFileName; patchName is that file
        /// name without ".zip".
        /// </summary>
        private string patchName = string.Empty;
        private string patchPackageName = string.Empty;
        private string patchPackagePath = string.Empty;
        private string patchPath = string.Empty;
        private long patchVer = 0L;
        private RichTextBox rtbLiveUpdate;
        private long clientVer = 0L;
        private string currentClientVer = string.Empty;
        private string currentServerVer = string.Empty;
        private string currentVersion = string.Empty;
        private string exeName = string.Empty;
        private Button btnCancel;
        /// <summary>
        /// Service pack read from the embedded configuration, compared against ServicePack read
        /// from the installed configuration.
        /// </summary>
        private string PTservicePack = string.Empty;
        private string ServicePack = string.Empty;
        private long serverVer = 0L;
        private bool serverModule = false;
        /// <summary>
        /// Win32 INI reader, used only to read the encrypted password from the server config file.
        /// </summary>
        [DllImport("kernel32", EntryPoint="GetPrivateProfileString")]
        private static extern long GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);
        public LiveUpdate()
        {
            this.InitializeComponent();
        }
        /// <summary>
        /// Installation runs on a background thread so the window can keep painting. Every UI
        /// update from that thread goes through WriteString.
        /// </summary>
        private void LiveUpdate_Load(object sender, EventArgs e)
        {
            try
            {
                Thread thread = new Thread(new ThreadStart(this.InstallThread));
                // As a background thread it cannot keep the process alive once Application.Exit
                // ends the message loop.
                thread.IsBackground = true;
                thread.Start();
            }
            catch (Exception exception)
            {
                this.WriteString(exception.ToString());
            }
        }
        private void btnCancel_Click(object sender, EventArgs e)
        {
            Application.Exit();
        }
        private void LiveUpdate_FormClosed(object sender, FormClosedEventArgs e)
        {
        }
        /// <summary>
        /// Returns false when the service packs differ or any step throws. It reads the installed
        /// configuration first, because LoadResourceFile compares against ServicePack.
        /// </summary>
        private bool LoadConfig()
        {
            try
            {
                this.currentServerVer = ConfigGetValue("CurrentServerVersion");
                this.currentClientVer = ConfigGetValue("CurrentClientVersion");
                this.currentVersion = ConfigGetValue("CheckVersion");
                this.ServicePack = ConfigGetValue("ServicePack");
                // Dots are removed before parsing, so "1.2.3" becomes 123. A missing key yields an
                // empty string, long.Parse throws, and the catch returns false.
                this.myVer = long.Parse(this.currentVersion.Replace(".", ""));
                // Extracts the embedded packages and fills PTservicePack. On a mismatch it returns
                // early, and the check below reports it.
                this.LoadResourceFile();
                if (this.PTservicePack.Trim() != this.ServicePack.Trim())
                {
                    this.WriteString("产品版本不符，不支持安装！");
                    return false;
                }
                if (!string.IsNullOrEmpty(this.myPatchName))
                {
                    // myPatchName is only set by LoadResourceFile, so it has to be parsed after
                    // that call.
                    this.myPatchVer = long.Parse(this.myPatchName.Replace(".", ""));
                }
                return true;
            }
            catch (Exception exception)
            {
                this.WriteString("安装错误，终止操作！");
                this.WriteString(exception.ToString());
                return false;
            }
        }
        /// <summary>
        /// Safe to call from any thread: off the UI thread it re-invokes itself through Invoke,
        /// which blocks until the text is appended.
        /// </summary>
        public void WriteString(string msg)
        {
            if (this.rtbLiveUpdate.InvokeRequired)
            {
                this.rtbLiveUpdate.Invoke(new MethodInvoker(() => this.WriteString(msg)));
            }
            else
            {
                this.rtbLiveUpdate.AppendText(msg + Environment.NewLine);
            }
        }
        /// <summary>
        /// Counts the machine as a server only when both executables exist under the install path.
        /// Otherwise it logs the client message.
        /// </summary>
        private bool CheckIsKisServer()
        {
            this.WriteString("安装环境检测中...");
            bool isServer = false;
            string actMgrPath = Helper.GetInstallPath + "KDSYSTEM\\KDCOM\\KDActMGr.exe";
            string checkOrdersPath = Helper.GetInstallPath + "KDSYSTEM\\KDCOM\\Reference\\KIS.AutoCheckOrders.Server.exe";
            if (File.Exists(actMgrPath) && File.Exists(checkOrdersPath))
            {
                isServer = true;
                this.WriteString("当前环境为KIS旗舰服务端(Server)...");
            }
            else
            {
                this.WriteString("当前环境为KIS旗舰服务端(Client)...");
            }
            return isServer;
        }
        /// <summary>
        /// Returns true at the first running process whose name matches either of two security-tool
        /// names, ignoring case.
        /// </summary>
        private bool Check360Process()
        {
            Process[] processes = Process.GetProcesses();
            foreach (Process process in processes)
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
        /// <summary>
        /// Retry runs the check again by recursion until the processes are gone or the user
        /// cancels. Cancel requests exit and returns true, so InstallPatch stops before changing
        /// anything.
        /// </summary>
        private bool Check360Exists()
        {
            if (this.Check360Process())
            {
                DialogResult result = MessageBox.Show(this, "检测到当前计算机开启着360安全卫士，为避免在补丁升级过程中被360拦截而造成升级错误，建议关闭360后继续安装！", "提示信息", MessageBoxButtons.RetryCancel, MessageBoxIcon.Exclamation);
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
        /// Copies an embedded resource to disk, first creating the parent directory and deleting
        /// any existing file. The resource is read in one Read call into a buffer the size of the
        /// stream.
        /// </summary>
        private void GetResourceFile(string resourceName, string resourcePath)
        {
            Assembly assembly = GetType().Assembly;
            if (!Directory.GetParent(resourcePath).Exists)
            {
                Directory.CreateDirectory(Directory.GetParent(resourcePath).FullName);
            }
            if (File.Exists(resourcePath))
            {
                File.Delete(resourcePath);
            }
            Stream stream = assembly.GetManifestResourceStream(resourceName);
            byte[] buffer = new byte[stream.Length];
            stream.Read(buffer, 0, buffer.Length);
            FileStream fileStream = new FileStream(resourcePath, FileMode.OpenOrCreate, FileAccess.Write);
            fileStream.Write(buffer, 0, buffer.Length);
            fileStream.Flush();
            fileStream.Close();
        }
        /// <summary>
        /// Exceptions are logged here and not rethrown. LoadConfig therefore still returns true
        /// after a failed extraction, and the later unzip in InstallPatch reports the missing file.
        /// </summary>
        public void LoadResourceFile()
        {
            try
            {
                Assembly assembly = GetType().Assembly;
                // Each key is read from its own newly opened resource stream rather than one
                // shared stream.
                Stream stream = assembly.GetManifestResourceStream("AutoUpdateConfig.xml");
                this.PTservicePack = Helper.ConfigGetValue("ServicePack", stream);
                // Returning here leaves the patch paths empty; LoadConfig sees the same mismatch
                // and stops the install.
                if (this.PTservicePack.Trim() != this.ServicePack.Trim())
                {
                    return;
                }
                stream = assembly.GetManifestResourceStream("AutoUpdateConfig.xml");
                this.patchPackageName = Helper.ConfigGetValue("ZIPFileName", stream);
                this.patchName = this.patchPackageName.Replace(".zip", "");
                // The package goes into its own folder under the patches path: patchName "PT001"
                // gives <patches>\PT001\PT001.zip, with patchPath <patches>\PT001 as the
                // extraction target.
                this.patchPackagePath = Path.Combine(Helper.GetPatchsPath, Path.Combine(this.patchName, this.patchPackageName));
                this.patchPath = Path.Combine(Helper.GetPatchsPath, this.patchName);
                this.GetResourceFile(this.patchPackageName, this.patchPackagePath);
                stream = assembly.GetManifestResourceStream("AutoUpdateConfig.xml");
                this.myPatchPackageName = Helper.ConfigGetValue("CheckPatch", stream);
                // CheckPatch is optional; a blank value skips extracting the second package, and
                // UpdateMyselfPatch then does nothing.
                if (this.myPatchPackageName.Trim().Length > 0)
                {
                    this.myPatchName = this.myPatchPackageName.Replace(".zip", "");
                    this.myPatchPackagePath = Path.Combine(Helper.GetPatchsPath, this.myPatchPackageName);
                    this.GetResourceFile(this.myPatchPackageName, this.myPatchPackagePath);
                }
                stream = assembly.GetManifestResourceStream("AutoUpdateConfig.xml");
                this.exeName = Helper.ConfigGetValue("ExeName", stream);
                // The archiver executable is extracted only when the install path does not already
                // have one.
                string winRarPath = Helper.GetInstallPath + "WinRAR.exe";
                if (!File.Exists(winRarPath))
                {
                    this.GetResourceFile("WinRAR.exe", winRarPath);
                }
            }
            catch (Exception exception)
            {
                this.WriteString(exception.ToString());
            }
        }
        /// <summary>
        /// Extracts the DLL if absent, then registers it silently with regsvr32 (/s) through cmd
        /// /C. The wait blocks until registration finishes.
        /// </summary>
        private void LoadKdSvrmgrUpdate()
        {
            string dllPath = Helper.GetInstallPath + "KdSvrmgrUpdate.dll";
            if (!File.Exists(dllPath))
            {
                this.GetResourceFile("KdSvrmgrUpdate.dll", dllPath);
            }
            string regsvr32Path = Helper.GetRegsvr32Path;
            Process process = new Process();
            ProcessStartInfo info = new ProcessStartInfo();
            info.FileName = "cmd.exe";
            info.Arguments = "/C " + string.Format("{0} \"{1}\" /s", regsvr32Path, dllPath);
            info.UseShellExecute = false;
            info.RedirectStandardInput = false;
            info.CreateNoWindow = true;
            process.StartInfo = info;
            process.Start();
            process.WaitForExit();
            process.Close();
        }
        /// <summary>
        /// Each early return still leads to the countdown and exit in InstallThread. Order matters:
        /// the config must load before unzipping, and the history must be read after target
        /// processes are closed.
        /// </summary>
        public void InstallPatch()
        {
            this.WriteString("准备安装补丁...");
            if (this.Check360Exists())
            {
                return;
            }
            if (!this.LoadConfig())
            {
                return;
            }
            // Extracts into patchPath; a false result means the package is not usable and nothing
            // is installed.
            if (!Helper.UnCompressZip(this.patchPackagePath, this.patchPath))
            {
                this.WriteString("找不到资源文件...");
                return;
            }
            Helper.CloseProcess(new string[] { "KdMain", "KDHRServices" });
            this.HistoryPTList = this.GetPatchHistoryList();
            // ExeName is a comma list of installer names without ".exe"; empty entries, such as
            // from a trailing comma, are skipped.
            string[] exeNames = this.exeName.Split(new char[] { ',' });
            string prePatch = string.Empty;
            for (int i = 0; i < exeNames.Length; i++)
            {
                if (exeNames[i] != "")
                {
                    // Only entries containing "PT" get a prerequisite check. It reads the readme
                    // in patchPath and requires every listed patch to be in the history.
                    if (exeNames[i].IndexOf("PT") >= 0)
                    {
                        prePatch = this.GetPrePatch(this.patchPath);
                        if (prePatch != "")
                        {
                            string[] prePatches = prePatch.Split(new char[] { ',' });
                            string missingPatches = string.Empty;
                            for (int j = 0; j < prePatches.Length; j++)
                            {
                                string required = prePatches[j];
                                if (this.HistoryPTList.Find(o => o.Equals(required)) == null)
                                {
                                    // Builds a string with a leading comma, e.g. ",PT1,PT2";
                                    // Substring(1, ...) below drops that comma for the message.
                                    missingPatches = missingPatches + "," + required;
                                }
                            }
                            if (missingPatches.Trim() != "")
                            {
                                MessageBox.Show(this, "请先安装前置补丁" + missingPatches.Substring(1, missingPatches.Length - 1) + "！");
                                return;
                            }
                        }
                    }
                    this.WriteString("正在安装" + exeNames[i] + ".exe...");
                    Helper.ExecutePTFile(this.patchPath + "\\" + exeNames[i] + ".exe");
                    this.WriteString("结束安装" + exeNames[i] + ".exe");
                }
            }
            // The history is read again so the check sees the entry for this patch that its
            // installer added.
            this.HistoryPTList = this.GetPatchHistoryList();
            // Version info is recorded only when the log confirms this patch installed. On server
            // machines, the secondary package and the main package are also stored.
            if (this.HistoryPTList.Find(o => o.Equals(this.patchName)) != null)
            {
                this.WriteString("更新版本号");
                this.UpdateCurrentServerVerToConfig(this.patchName);
                this.serverModule = this.CheckIsKisServer();
                if (this.serverModule)
                {
                    this.WriteString("上传补丁");
                    this.UpdateMyselfPatch();
                    this.SavePatch();
                    File.Delete(this.patchPath + "\\" + this.patchName + ".zip");
                }
            }
            this.WriteString("安装结束，退出安装程序！");
        }
        /// <summary>
        /// Scans the history log for lines containing "End installation" and takes the text from
        /// the first "PT" after it to the line end. For "... End installation PT123" that is
        /// "PT123". Duplicates are ignored.
        /// </summary>
        private List<string> GetPatchHistoryList()
        {
            List<string> list = new List<string>();
            string logPath = Path.Combine(Helper.GetPatchsPath, "Backup\\KDPatchHistory.log");
            if (File.Exists(logPath))
            {
                FileStream stream = File.Open(logPath, FileMode.Open);
                using (StreamReader reader = new StreamReader(stream))
                {
                    while (!reader.EndOfStream)
                    {
                        string line = reader.ReadLine();
                        if (line.IndexOf("End installation") >= 0)
                        {
                            int start = line.IndexOf("PT", line.IndexOf("End installation"));
                            if (start >= 0)
                            {
                                string installed = line.Substring(start, line.Length - start).Trim();
                                if (string.IsNullOrEmpty(list.Find(o => o.Equals(installed))))
                                {
                                    list.Add(installed);
                                    string installedExe = Path.Combine(Helper.GetPatchsPath, Path.Combine(installed, installed + ".exe"));
                                    // Side effect: for every other logged patch, its installer exe
                                    // under the patches folder is deleted. The current patch's
                                    // installer is kept.
                                    if (this.patchName != installed && File.Exists(installedExe))
                                    {
                                        File.Delete(installedExe);
                                    }
                                }
                            }
                        }
                    }
                }
                stream.Close();
            }
            return list;
        }
        /// <summary>
        /// Extracts the secondary package next to itself (the path minus ".zip") and copies it over
        /// the install path. The zip is stored with type flag 1, and CheckVersion is updated only
        /// when extraction succeeds.
        /// </summary>
        private void UpdateMyselfPatch()
        {
            if (this.myPatchPackagePath.Trim().Length > 0)
            {
                string extractPath = this.myPatchPackagePath.Replace(".zip", "");
                if (!Helper.UnCompressZip(this.myPatchPackagePath, extractPath))
                {
                    this.WriteString(string.Format("找不到资源文件{0}...", this.myPatchPackagePath));
                }
                else
                {
                    Helper.CopyFolderTo(extractPath, Helper.GetInstallPath);
                    if (File.Exists(this.myPatchPackagePath))
                    {
                        Tuple<string, string, string> patchInfo = new Tuple<string, string, string>(this.myPatchName, this.KisAdminPwd, this.myPatchPackagePath);
                        PatchDataBaseHandler handler = new PatchDataBaseHandler();
                        handler.InsertPatchFile(patchInfo, this.ServicePack, 1);
                    }
                    this.UpdateMyVerToConfig(this.myPatchName);
                }
            }
        }
        /// <summary>
        /// An empty version is ignored, so CheckVersion is never blanked.
        /// </summary>
        private void UpdateMyVerToConfig(string myVer)
        {
            if (!string.IsNullOrEmpty(myVer))
            {
                Helper.ConfigSetValue("CheckVersion", myVer);
            }
        }
        /// <summary>
        /// Helper.DeleteFileByDirectory runs on the install path before the ServerComponent folder
        /// is copied in; the order decides which files remain.
        /// </summary>
        private void CopyServerComponent(string goalPath)
        {
            Helper.DeleteFileByDirectory(new DirectoryInfo(Helper.GetInstallPath));
            Helper.CopyFolderTo(Path.Combine(goalPath, "ServerComponent"), Helper.GetInstallPath);
        }
        /// <summary>
        /// Applies server components, then for each account runs SQL folders newer than that
        /// database's version and stamps patchName into it. With no accounts, nothing is logged as
        /// complete.
        /// </summary>
        private void InstallServerPatch(string goalPath)
        {
            this.WriteString("开始安装服务端（Server）补丁...");
            this.CopyServerComponent(goalPath);
            string path = Path.Combine(goalPath, "SQL");
            // Takes the last dotted segment of the configured server version and strips
            // non-digits: "x.y.PT15" gives ".PT15", which becomes 15. This value is passed on, but
            // UpdateSQL compares against the database version instead.
            long currentServerVerNo = long.Parse(Regex.Replace(Path.GetExtension(this.currentServerVer), @"\D", "", RegexOptions.IgnoreCase));
            List<string> accountList = this.GetAccountList();
            List<string> sqlPatchs = Directory.GetDirectories(path).ToList();
            // Sorting is ordinal by path string, so "SQL_10" comes before "SQL_9" unless the names
            // are padded to equal width.
            sqlPatchs.Sort();
            if (accountList != null && accountList.Count > 0)
            {
                foreach (string account in accountList)
                {
                    this.UpdateSQL(account, currentServerVerNo, sqlPatchs);
                    this.UpdateVerToDBConfig(account, this.patchName);
                }
                this.WriteString("服务器端安装补丁完成!");
            }
        }
        /// <summary>
        /// Reading the password first lets later database inserts in InstallPatch use it. Any
        /// exception re-enables the exit button, since no countdown happens on that path.
        /// </summary>
        private void InstallThread()
        {
            try
            {
                this.GetKisAdminPWD();
                this.InstallPatch();
                this.WriteString("3秒后关闭...");
                // The three one-second sleeps make the three-second countdown.
                Thread.Sleep(1000);
                this.WriteString("3");
                Thread.Sleep(1000);
                this.WriteString("2");
                Thread.Sleep(1000);
                this.WriteString("1");
                Application.Exit();
            }
            catch (Exception exception)
            {
                this.WriteString("安装错误，终止操作！");
                this.WriteString(exception.ToString());
                this.btnCancel.Invoke(new MethodInvoker(() => this.btnCancel.Enabled = true));
            }
        }
        /// <summary>
        /// Reads from the installed Utility\AutoUpdateConfig.xml; returns an empty string when that
        /// file is absent.
        /// </summary>
        public static string ConfigGetValue(string appKey)
        {
            string path = Helper.GetInstallPath;
            string filename = path + "Utility\\AutoUpdateConfig.xml";
            if (File.Exists(filename))
            {
                return Helper.ConfigGetValue(appKey, filename);
            }
            return string.Empty;
        }
        private int UpdateVerToDBConfig(string conn, string currentVer)
        {
            // Single quotes in the version are doubled so the value stays inside the SQL string
            // literal; null becomes an empty string.
            string cmdText = string.Format("UPDATE t_SystemProfile set FValue='{0}' where FCategory='Base' and FKey='KIS3.0_Current_Version'", (currentVer ?? string.Empty).Replace("'", "''"));
            using (DataBaseHelper helper = new DataBaseHelper(conn, this))
            {
                return helper.ExecuteCommand(cmdText);
            }
        }
        /// <summary>
        /// For each folder, digits in its name give the patch number, e.g. "V105" gives 105. The
        /// database version is queried again for each folder, and only folders with a higher number
        /// run, each one's .sql files sorted by path.
        /// </summary>
        private void UpdateSQL(string connString, long iCurrentVerNo, List<string> sqlPatchs)
        {
            if (sqlPatchs == null)
            {
                return;
            }
            foreach (string sqlPatch in sqlPatchs)
            {
                long patchVerNo = long.Parse(Regex.Replace(Path.GetFileName(sqlPatch), @"\D", "", RegexOptions.IgnoreCase));
                long dbVerNo = this.GetDBCurrentVersion(connString);
                if (patchVerNo > dbVerNo)
                {
                    string files = Helper.GetFiles(new DirectoryInfo(sqlPatch), "*.sql", string.Empty);
                    if (!string.IsNullOrEmpty(files))
                    {
                        // Helper.GetFiles returns one ';'-separated string; the trailing ';' is
                        // trimmed so splitting yields no empty last entry.
                        string[] array = files.TrimEnd(new char[] { ';' }).Split(new char[] { ';' });
                        List<string> sqlFiles = array.ToList();
                        sqlFiles.Sort();
                        this.ExecuteSQLcmd(sqlFiles, connString);
                    }
                }
            }
        }
        /// <summary>
        /// Returns the digits after the last dot of the stored version: "3.0.20" gives 20. A null
        /// connection, a missing row, a value with no dot, or a non-numeric tail all give 0.
        /// </summary>
        public long GetDBCurrentVersion(string conn)
        {
            long result = 0L;
            string versionNo = string.Empty;
            if (!string.IsNullOrEmpty(conn))
            {
                string cmdText = "SELECT FValue FROM t_SystemProfile WHERE FCategory='Base' AND FKey='KIS3.0_Current_Version'";
                using (DataBaseHelper helper = new DataBaseHelper(conn, this))
                {
                    versionNo = helper.ExecuteCommandGetValue(cmdText);
                }
            }
            string lastSegment = Path.GetExtension(versionNo).Replace(".", "");
            long.TryParse(lastSegment, out result);
            return result;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// Requires the connection string's ';' parts to be in the order provider-less prefix, User
        /// ID, Password, Data Source, Initial Catalog. Those are indexes 1 to 4, and fewer than
        /// five parts throws. Scripts run one at a time, each waiting for sqlcmd to exit.
        /// </summary>
        private void ExecuteSQLcmd(List<string> sqlFiles, string connString)
        {
            if (!string.IsNullOrEmpty(connString))
            {
                List<string> source = connString.Split(new char[] { ';' }).ToList();
                string userId = source[1].Replace("User ID=", "");
                string password = source[2].Replace("Password=", "");
                string server = source[3].Replace("Data Source=", "");
                string database = source[4].Replace("Initial Catalog=", "");
                foreach (string sqlFile in sqlFiles)
                {
                    // The logged format skips index {1}, so the password never reaches the log. It
                    // stays in the arguments so the other indexes line up.
                    this.WriteString(string.Format("sqlcmd -U {0} -P **** -S {2} -d {3} -i \"{4}\"", userId, password, server, database, sqlFile));
                    // Every argument is quoted by QuoteArgument, so spaces or quotes in the
                    // password or path stay inside a single argument.
                    ProcessStartInfo info = new ProcessStartInfo("sqlcmd", string.Format(" -U {0} -P {1} -S {2} -d {3} -i {4}", QuoteArgument(userId), QuoteArgument(password), QuoteArgument(server), QuoteArgument(database), QuoteArgument(sqlFile)));
                    info.UseShellExecute = false;
                    info.CreateNoWindow = true;
                    info.WindowStyle = ProcessWindowStyle.Hidden;
                    Process process = new Process();
                    process.StartInfo = info;
                    process.Start();
                    process.WaitForExit();
                    process.Close();
                }
            }
        }
        /// <summary>
        /// Quotes a value by the Windows command-line parsing rules. Backslashes before a quote are
        /// doubled and the quote is escaped, so a"b becomes "a\"b". Trailing backslashes are
        /// doubled, so c:\d\ becomes "c:\d\\". Null becomes "".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            StringBuilder builder = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char ch in value ?? string.Empty)
            {
                if (ch == '\\')
                {
                    backslashes++;
                    continue;
                }
                builder.Append('\\', (ch == '"') ? ((backslashes * 2) + 1) : backslashes);
                builder.Append(ch);
                backslashes = 0;
            }
            builder.Append('\\', backslashes * 2);
            builder.Append('"');
            return builder.ToString();
        }
        /// <summary>
        /// Reads the encrypted Pwd value from the ServerInfo section, then decrypts it through a
        /// COM object created late-bound by ProgID. Without the file, KisAdminPwd stays empty.
        /// </summary>
        public void GetKisAdminPWD()
        {
            if (File.Exists(Path.Combine(Helper.GetInstallPath + @"KDSYSTEM\KDCOM\DBFILE", "DBConfig.kis")))
            {
                StringBuilder retVal = new StringBuilder(255);
                GetPrivateProfileString("ServerInfo", "Pwd", "", retVal, 1024, Path.Combine(Helper.GetInstallPath + @"KDSYSTEM\KDCOM\DBFILE", "DBConfig.kis"));
                Type type = Type.GetTypeFromProgID("KISOnlineUpdateLib.clsOnlineUpdate");
                Object obj = Activator.CreateInstance(type);
                Object result = type.InvokeMember("CRDecryptData", BindingFlags.InvokeMethod, null, obj, new Object[] { retVal.ToString() });
                KisAdminPwd = result.ToString();
            }
        }
        /// <summary>
        /// Each stored connection string is decoded and has its OLE DB provider prefix removed. The
        /// result can then be used by DataBaseHelper and split by ExecuteSQLcmd.
        /// </summary>
        public List<string> GetAccountList()
        {
            string cmdText = "SELECT FConnectString FROM t_ad_kdAccount_gl";
            List<string> list = new List<string>();
            using (DataBaseHelper helper = new DataBaseHelper(connString, this))
            {
                DataSet set = helper.ExecuteCommandReturn(cmdText, null, "AccountDS");
                if (set != null && set.Tables.Count > 0 && set.Tables["AccountDS"] != null && set.Tables["AccountDS"].Rows.Count > 0)
                {
                    foreach (DataRow row in set.Tables["AccountDS"].Rows)
                    {
                        string item = AccountHelper.DecodeConnStr(row["FConnectString"].ToString());
                        item = item.Replace("Provider=SQLOLEDB.1;", "");
                        list.Add(item);
                    }
                }
            }
            return list;
        }
        /// <summary>
        /// Despite both keys being set, CurrentClientVersion receives the current timestamp while
        /// CurrentServerVersion receives the patch name.
        /// </summary>
        private void UpdateCurrentServerVerToConfig(string currentStartVer)
        {
            if (!string.IsNullOrEmpty(currentStartVer))
            {
                Helper.ConfigSetValue("CurrentClientVersion", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                Helper.ConfigSetValue("CurrentServerVersion", currentStartVer);
            }
        }
        /// <summary>
        /// Stores the main package with type flag 0. It looks first under the patch folder and then
        /// next to the running application; if neither exists, nothing is stored, but the version
        /// config is still updated.
        /// </summary>
        private void SavePatch()
        {
            this.WriteString("正在保存信息，请稍等...");
            string packagePath = Path.Combine(Path.Combine(Helper.GetPatchsPath, this.patchPath), this.patchPackageName);
            if (File.Exists(packagePath))
            {
                Tuple<string, string, string> patchInfo = new Tuple<string, string, string>(this.patchName, this.KisAdminPwd, packagePath);
                PatchDataBaseHandler handler = new PatchDataBaseHandler();
                handler.InsertPatchFile(patchInfo, this.ServicePack, 0);
            }
            else
            {
                string basePath = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
                packagePath = Path.Combine(basePath, this.patchPackageName);
                if (File.Exists(packagePath))
                {
                    Tuple<string, string, string> patchInfo = new Tuple<string, string, string>(this.patchName, this.KisAdminPwd, packagePath);
                    PatchDataBaseHandler handler = new PatchDataBaseHandler();
                    handler.InsertPatchFile(patchInfo, this.ServicePack, 0);
                }
            }
            this.UpdateCurrentServerVerToConfig(this.patchName);
        }
        /// <summary>
        /// On failure it asks the user to close the product. Retry waits two seconds and calls
        /// itself again, so repeated retries nest; Cancel requests exit.
        /// </summary>
        private void InstallClientPatch(string goalPath)
        {
            try
            {
                Helper.ExecutePTFile(goalPath);
            }
            catch (Exception)
            {
                DialogResult result = MessageBox.Show(this, "安装过程中检测到组件被占用，请关闭KIS产品点击重试来完成客户端升级！", "提示信息", MessageBoxButtons.RetryCancel, MessageBoxIcon.Exclamation);
                if (result == DialogResult.Retry)
                {
                    Thread.Sleep(2000);
                    this.WriteString("重试安装客户端！");
                    this.InstallClientPatch(goalPath);
                }
                else if (result == DialogResult.Cancel)
                {
                    Application.Exit();
                }
            }
        }
        /// <summary>
        /// Ignores empty input so the stored client version is never blanked.
        /// </summary>
        private void UpdateCurrentClientVerToConfig(string currentStartVer)
        {
            if (!string.IsNullOrEmpty(currentStartVer))
            {
                Helper.ConfigSetValue("CurrentClientVersion", currentStartVer);
            }
        }
        /// <summary>
        /// currentPatch is the last path segment. The first readme line holding the prerequisite
        /// label, with "PT" after its start, gives the text from five characters past the label:
        /// the four-character label plus one separator. That text is returned unless it names the
        /// current patch; "" means no prerequisite.
        /// </summary>
        private string GetPrePatch(string path)
        {
            foreach (string readmeFile in Directory.GetFiles(path, "补丁自述说明_*.txt"))
            {
                using (StreamReader reader = new StreamReader(readmeFile, Encoding.Default))
                {
                    int position = 0;
                    int length = 0;
                    string line = string.Empty;
                    string prePatch = string.Empty;
                    string currentPatch = string.Empty;
                    currentPatch = path.Substring(path.LastIndexOf(@"\") + 1, path.Length - path.LastIndexOf(@"\") - 1).Trim();
                    while (!reader.EndOfStream)
                    {
                        line = reader.ReadLine();
                        position = line.IndexOf("前置补丁");
                        if (position >= 0 && line.IndexOf("PT") > 0)
                        {
                            length = line.Length - position - 5;
                            prePatch = line.Substring(position + 5, length).Trim();
                            if (prePatch.CompareTo(currentPatch) != 0)
                            {
                                return prePatch;
                            }
                        }
                    }
                }
            }
            return "";
        }
        /// <summary>
        /// The exit button starts disabled and is enabled only by the exception path in
        /// InstallThread. Load is wired here, which starts installation as soon as the form is
        /// shown.
        /// </summary>
        private void InitializeComponent()
        {
            this.panel1 = new Panel();
            this.label3 = new Label();
            this.btnCancel = new Button();
            this.labDownload = new Label();
            this.rtbLiveUpdate = new RichTextBox();
            this.label2 = new Label();
            this.label1 = new Label();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.label3);
            this.panel1.Controls.Add(this.btnCancel);
            this.panel1.Dock = DockStyle.Bottom;
            this.panel1.Location = new Point(0, 360);
            this.panel1.Name = "panel1";
            this.panel1.Size = new Size(563, 42);
            this.panel1.TabIndex = 11;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.ForeColor = Color.Red;
            this.label3.Location = new Point(25, 14);
            this.label3.Name = "label3";
            this.label3.Size = new Size(323, 12);
            this.label3.TabIndex = 17;
            this.label3.Text = "注：更新过程中，为避免组件冲突，请勿操作KIS旗舰产品！";
            // 
            // btnCancel
            // 
            this.btnCancel.Enabled = false;
            this.btnCancel.Location = new Point(462, 9);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(75, 23);
            this.btnCancel.TabIndex = 0;
            this.btnCancel.Text = "退 出";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new EventHandler(this.btnCancel_Click);
            // 
            // labDownload
            // 
            this.labDownload.AutoSize = true;
            this.labDownload.Location = new Point(25, 349);
            this.labDownload.Name = "labDownload";
            this.labDownload.Size = new Size(0, 12);
            this.labDownload.TabIndex = 16;
            // 
            // rtbLiveUpdate
            // 
            this.rtbLiveUpdate.HideSelection = false;
            this.rtbLiveUpdate.Location = new Point(25, 65);
            this.rtbLiveUpdate.Name = "rtbLiveUpdate";
            this.rtbLiveUpdate.Size = new Size(512, 281);
            this.rtbLiveUpdate.TabIndex = 14;
            this.rtbLiveUpdate.Text = "";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new Point(23, 38);
            this.label2.Name = "label2";
            this.label2.Size = new Size(263, 12);
            this.label2.TabIndex = 13;
            this.label2.Text = "下面列出了当前“KIS旗舰版补丁”安装会话状态";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new Font("宋体", 9F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(134)));
            this.label1.Location = new Point(23, 14);
            this.label1.Name = "label1";
            this.label1.Size = new Size(143, 12);
            this.label1.TabIndex = 12;
            this.label1.Text = "KIS旗舰版补丁安装状态";
            // 
            // LiveUpdate
            // 
            this.AutoScaleDimensions = new SizeF(6F, 12F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.AutoSize = true;
            this.ClientSize = new Size(563, 402);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.labDownload);
            this.Controls.Add(this.rtbLiveUpdate);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "LiveUpdate";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "KIS旗舰版补丁包";
            this.FormClosed += new FormClosedEventHandler(this.LiveUpdate_FormClosed);
            this.Load += new EventHandler(this.LiveUpdate_Load);
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
