using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Threading;
using Kingdee.Beldelix.Plugins.Logs;
using Newtonsoft.Json;

namespace Kingdee.Beldelix.AutomaticUpdates.Utility
{
    /// <summary>
    /// Downloads one file under receivePath and blocks the caller until it finishes. The completion
    /// flags are never reset, so each instance serves one download.
    /// </summary>
    public class DownloadHandler
    {
        private bool isDownloadComplete;

        private bool isDownloadSuccess;

        /// <summary>
        /// Must be set before DownloadFile. If it is null, building the progress handler throws,
        /// the download never starts, and DownloadFile returns false.
        /// </summary>
        public DownloadProgressChangedDelegateHandler OnDelegate;

        private string receivePath = string.Empty;

        private string downfileName;
        /// <summary>
        /// 文件下载工具类构造器
        /// </summary>
        /// <param name="receivePath">接收文件保存路径</param>
        public DownloadHandler(string receivePath)
        {
            this.receivePath = receivePath;
        }

        /// <summary>
        /// 下载文件方法
        /// <returns>返回是否下载成功；false：未成功，true：成功</returns>
        /// </summary>
        public bool DownloadFile(string downloadUri, string fileName)
        {
            bool downfile = false;
            try
            {
                downfileName = string.Format("{0}{1}",fileName,".zip");
                  
                string downloadFileName = String.Format("{0}{1}", receivePath, downfileName);

                // Always uses the asynchronous path, so progress events reach OnDelegate.
                downfile = StartDownload(downloadUri, downloadFileName, true);

                
            }
            catch (Exception ex)
            {
                LogHandler.Log(ex.Message);
            }

            return downfile;
        }

        /// <summary>
        /// 下载文件方法
        /// <returns>返回是否下载成功；false：未成功，true：成功</returns>
        /// </summary>
        private bool StartDownload(string downloadAddress, string savePath, bool async)
        {
            
            // The target folder is created first because WebClient does not create directories.
            DirectoryInfo f = Directory.GetParent(savePath);
            if (!f.Exists)
            {
                f.Create();
            }

            WebClient myClient = new WebClient();
            try
            {
                if (async)
                {
                    //Attach event handler for DownloadProgressChanged event
                    myClient.DownloadProgressChanged += new DownloadProgressChangedEventHandler(OnDelegate.Invoke);
                    //Attach event handler for DownloadFileCompleted event
                    myClient.DownloadFileCompleted += new AsyncCompletedEventHandler(client_DownloadFileCompleted);
                    //Start asynchronous file download
                    myClient.DownloadFileAsync(new Uri(downloadAddress), savePath);
                }
                else
                {
                    //Start synchronous file download
                    myClient.DownloadFile(new Uri(downloadAddress), savePath);
                }

                //Asynchronous download isStarted, so wait for completion
                while (!isDownloadComplete)
                {
                    // Polls every 100 ms until the completion handler sets the flag. There is no
                    // timeout.
                    Thread.Sleep(100);
                }
            }
            finally
            {
                //The event completion event is handled, so dispose of the WebClient object
                myClient.Dispose();
            }
            return isDownloadSuccess;
        }

        /// <summary>
        /// Event handler fires when the asynchronous download operation is completed
        /// </summary>
        /// <param name="sender">The sender method</param>
        /// <param name="e">AsyncCompletedEventArgs parameters</param>
        private void client_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                LogHandler.Log(e.Error.Message);
            }
            // A cancelled or failed download counts as a failure. isDownloadComplete is set last,
            // so the waiting loop reads the final success value.
            isDownloadSuccess = !e.Cancelled && e.Error == null;
            isDownloadComplete = true;
        }
    }
}
