/*
 * Drives a patch update end to end, in one of two paths. The constructor reads the patch folder,
 * the install path and the version settings. The server path asks the remote service for versions
 * and downloads the first entry's zip into the patch folder. The client path instead has the
 * database handler write a patch zip into that same folder. Both paths then call ExecutePatch,
 * which stops the updater process, extracts the zip beside itself, copies the extracted tree over
 * the install path and records the patch name in config. The two download flags are shared between
 * DownloadFile and its completion callback.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Kingdee.Beldelix.Plugins.Logs;
using System.Net;
using System.IO;
using System.Threading;

namespace Kingdee.Beldelix.CheckAutoUpdate
{
    /// <summary>
    /// 检测更新服务器端
    /// </summary>
    public class CheckAutoUpdateHandler
    {
        /// <summary>
        /// 文件下载状态
        /// </summary>
        private bool isDownloadComplete;

        /// <summary>
        /// 文件下载是否成功
        /// </summary>
        private bool isDownloadSuccess;

        /// <summary>
        /// 补丁默认文件夹路径（32位）
        /// </summary>
        private const string patchsPath32 = @"C:\Program Files\Common Files\Kingdee\K3\KDPatchs\";

        /// <summary>
        /// 补丁默认文件夹路径（64位）
        /// </summary>
        private const string patchsPath64 = @"C:\Program Files (x86)\Common Files\Kingdee\K3\KDPatchs\";

        /// <summary>
        /// 补丁存放文件夹路径
        /// </summary>
        public string PatchsPath
        {
            get
            {
                // A 64-bit OS gets the "Program Files (x86)" folder and a 32-bit OS gets plain
                // "Program Files"; both paths end with a backslash.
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
        /// 当前查询补丁版本
        /// </summary>
        private string currentCheckVersion = string.Empty;

        /// <summary>
        /// Read once from the ServicePack config key and passed only to the database handler on the
        /// client path. It is an empty string when the key or the config file is missing.
        /// </summary>
        private string ServicePack = string.Empty;

        /// <summary>
        /// 补丁保存文件夹
        /// </summary>
        private string patchSavePath = string.Empty;

        /// <summary>
        /// 组件安装路径
        /// </summary>
        private string installPath = string.Empty;

        /// <summary>
        /// 获取到最新补丁信息
        /// </summary>
        private List<VersionInfo> versionList = new List<VersionInfo>();

        /// <summary>
        /// 补丁文件名
        /// </summary>
        private string patchFileName = string.Empty;

        public CheckAutoUpdateHandler()
        {
            // The patch folder ends with a separator, so later code builds file paths by plain
            // concatenation rather than Path.Combine.
            this.patchSavePath = PatchsPath;
            // ExecutePatch copies the extracted files into this install path. It is empty when the
            // registry key is absent.
            this.installPath = ConfigHandler.RegistryGetValue();
            // This version is sent to both the update service and the database handler. It is read
            // only here, so config changes made after construction are not seen by this instance.
            this.currentCheckVersion = ConfigHandler.ConfigGetValue("CurrentClientVersion");
            this.ServicePack = ConfigHandler.ConfigGetValue("ServicePack");
        }

        /// <summary>
        /// 提取云平台数据包列表
        /// </summary>
        /// <returns>多个数据包的集合</returns>
        public List<VersionInfo> GetUpdateInfo()
        {
            // A new HTTP handler is built per call, and its constructor rereads the service URL
            // from config.
            HttpCallHandler httpCallHandler = new HttpCallHandler(this.currentCheckVersion);
            return httpCallHandler.CheckUpdate();
        }

        /// <summary>
        /// 文件下载完成触发函数
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void client_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                LogHandler.Log(e.Error.ToString());
            }
            // A download counts as successful only when it was neither cancelled nor ended in
            // error; any error is logged first.
            this.isDownloadSuccess = !e.Cancelled && e.Error == null;
            // Set after the success flag, so the polling loop in DownloadFile stops only once the
            // result has been recorded.
            this.isDownloadComplete = true;
        }

        /// <summary>
        /// 指定下载文件路径、文件保存路径
        /// </summary>
        /// <param name="downloadURL">文件下载路径</param>
        /// <param name="savePath">文件保存路径</param>
        /// <returns>是否下载成功</returns>
        public bool DownloadFile(string downloadURL, string savePath)
        {
            // The parent folder of the target file is created first so the download has somewhere
            // to write.
            DirectoryInfo dInfo = Directory.GetParent(savePath);
            if (!dInfo.Exists)
            {
                dInfo.Create();
            }

            WebClient webclient = new WebClient();
            webclient.DownloadFileCompleted += new AsyncCompletedEventHandler(this.client_DownloadFileCompleted);

            // Completion is reported only through the event wired above, so the handler has to be
            // attached before this call.
            webclient.DownloadFileAsync(new Uri(downloadURL), savePath);

            // Polls every 200 ms until the callback sets the flag, which turns the async download
            // into a blocking call. There is no timeout, so a download that never completes keeps
            // the caller here.
            while (!this.isDownloadComplete)
            {
                Thread.Sleep(200);
            }

            webclient.Dispose();

            // Returns the result that the completion callback recorded.
            return this.isDownloadSuccess;
        }

        /// <summary>
        /// 服务端更新
        /// </summary>
        /// <returns>-1:异常，0：无更新，1：更新成功</returns>
        public int CheckAutoUpdateServer()
        {
            bool isSuccess = false;

            try
            {
                this.versionList = GetUpdateInfo();
                // A null or empty list falls through to return 0, meaning no update.
                if (versionList != null && versionList.Count > 0)
                {
                    //获取包下载路径
                    string downloadURL = versionList[0].furl;
                    //获取到的包名
                    patchFileName = versionList[0].fver;
                    //包名只作文件名，补丁路径不出补丁文件夹
                    if (patchFileName.Trim('.').Length == 0 || patchFileName.IndexOfAny(new char[] { '\\', '/', ':' }) >= 0)
                    {
                        // A name like ".." trims to empty, and a name like "a\b" contains a
                        // separator. Either is logged and returns -1, not 0.
                        LogHandler.Log(string.Format("补丁包名无效：{0}", patchFileName));
                        return -1;
                    }
                    // For example, a patch folder "...\KDPatchs\" and a name "P1" give
                    // "...\KDPatchs\P1.zip".
                    string saveFile = string.Format(@"{0}{1}{2}", patchSavePath, patchFileName, ".zip");
                    // A failed download leaves isSuccess false, so the method returns 0 here
                    // rather than -1.
                    if (DownloadFile(downloadURL, saveFile))
                    {
                        isSuccess = ExecutePatch(patchFileName, saveFile, "server");
                    }
                }
            }
            catch (Exception ex)
            {
                LogHandler.Log(ex.ToString());
                // Any exception, whether from the service call, the download or patching, is
                // logged and reported as -1.
                return -1;
            }

            return isSuccess ? 1 : 0;
        }

        /// <summary>
        /// 客户端更新
        /// </summary>
        /// <param name="connString">账套链接字符串</param>
        /// <returns>-1:异常，0：无更新，1：更新成功</returns>
        public int CheckAutoUpdateClient(string connString)
        {
            bool isSuccess = false;
            try
            {
                PatchDataBaseHandler patchDataBaseHandler = new PatchDataBaseHandler();
                // Cleared first because SavePatchFile supplies the patch name through its out
                // parameter.
                patchFileName = string.Empty;
                // Here the zip comes from the database rather than the network. SavePatchFile is
                // given the patch folder to write into, and a false result gives 0.
                if (patchDataBaseHandler.SavePatchFile(this.currentCheckVersion, patchSavePath, connString, out patchFileName, this.ServicePack))
                {
                    // Uses the same folder + name + ".zip" pattern as the server path, so the zip
                    // is expected at exactly this location.
                    string savePath = string.Format(@"{0}{1}{2}", patchSavePath, patchFileName, ".zip");
                    isSuccess = ExecutePatch(patchFileName, savePath, "client");
                }
            }
            catch (Exception ex)
            {
                LogHandler.Log(ex.ToString());
                return -1;
            }
            return isSuccess ? 1 : 0;
        }

        /// <summary>
        /// 执行补丁包
        /// </summary>
        /// <param name="patchFileName"> 补丁包名</param>
        /// <param name="patchFilePath">补丁包路径</param>
        /// <param name="command"> 执行方：client/server</param>
        /// <returns>补丁包是否执行成功</returns>
        bool ExecutePatch(string patchFileName, string patchFilePath, string command)
        {
            // The running updater process is stopped before any file in the install path is
            // replaced.
            HelperHandler.KillProcess();

            // For ".../P1.zip" this gives the folder ".../P1" beside the zip.
            string folderPath = patchFilePath.Replace(".zip", "");
            // Any earlier extraction of the same patch is removed so its leftover files are not
            // copied over the install path.
            if (Directory.Exists(folderPath)) Directory.Delete(folderPath, true);
            bool isSuccess = CompressHandler.UnCompressZip(patchFilePath, folderPath);
            if (!isSuccess)
            {
                LogHandler.Log("解压缩文件失败！");
                return false;
            }

            //替换最新文件
            isSuccess = HelperHandler.CopyFolderTo(folderPath, this.installPath);
            // CopyFolderTo returns true or throws, and a throw reaches the caller's catch, which
            // returns -1.
            if (!isSuccess)
            {
                LogHandler.Log("替换组件文件失败！");
                return false;
            }

            // Only the server run records the patch in the database; the client run took its zip
            // from there.
            if (command.Equals("server"))
            {
                //更新补丁包集合表前先删除已经更新的补丁包
                Tuple<string, string> fileTuple = new Tuple<string, string>(patchFileName, patchFilePath);
                PatchDataBaseHandler dbHandler = new PatchDataBaseHandler();
                dbHandler.DeletePatchFile(patchFileName);
                dbHandler.InsertPatchFile(fileTuple);
            }

            // The applied patch name is stored under "CheckVersion", a different key from the
            // "CurrentClientVersion" read in the constructor.
            ConfigHandler.ConfigSetValue("CheckVersion", patchFileName);
            // Only reached when both steps succeeded, so this returns true.
            return isSuccess;
        }
    }
}
