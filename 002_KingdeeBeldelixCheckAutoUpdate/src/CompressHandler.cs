/*
 * Extracts a zip by running an external archive program as a hidden child process and waiting for
 * it to exit. The program is looked for under the registry install path first, then through the
 * App Paths registry entry. Each of the two cases uses its own argument set. Any failure is logged
 * and returned as false, never thrown.
 */
using Kingdee.Beldelix.Plugins.Logs;
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace Kingdee.Beldelix.CheckAutoUpdate
{
    /// <summary>
    /// 压缩包操作
    /// </summary>
    public class CompressHandler
    {
        /// <summary>
        /// 解压文件
        /// </summary>
        /// <param name="TargetFile">需要解压的文件名</param>
        /// <param name="fileDir">解压后的文件夹名</param>
        /// <returns>是否解压成功</returns>
        public static bool UnCompressZip(string TargetFile, string fileDir)
        {
            bool isSuccess = false;
            //WinRAR程序路径
            string RarPath = ConfigHandler.RegistryGetValue() + @"WinRAR.exe";
            String arguments = String.Empty;

            try
            {
                //创建解压目录
                Directory.CreateDirectory(fileDir);
                //指定要解压文件的路径
                if (!System.IO.File.Exists(RarPath))
                {
                    // The default value of the App Paths key holds the registered executable path.
                    // If the key is missing, RarPath keeps the install-path guess, so starting the
                    // process fails and is caught below.
                    RegistryKey rar = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\WinRAR.exe\");
                    if (rar != null)
                    {
                        RarPath = rar.GetValue("").ToString();
                        rar.Close();
                    }
                    // Both branches quote the zip path and the target path so that paths
                    // containing spaces are passed as single arguments.
                    arguments = String.Format(@"x ""{0}"" ""{1}"" -y", TargetFile, fileDir);
                }
                else
                {
                    //解压后的文件夹路径(fileDir)+文件名
                    arguments = String.Format(@"x -t -o-p ""{0}"" ""{1}""", TargetFile, fileDir);
                }
                //实例化ProcessStartInfo;ProcessStartInfo指定应使用运行的进程的一组值
                var psi = new ProcessStartInfo();
                // The working directory is set to the folder holding the zip.
                psi.FileName = RarPath;
                //传入参数
                psi.Arguments = arguments;
                //不显示窗口
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                //获取或设置要启动的进程的初始目录。
                psi.WorkingDirectory = Path.GetDirectoryName(TargetFile);
                //获取将启动的进程周围的信息和进程的系统属性。
                var process = new Process { StartInfo = psi };
                // Blocks until the extractor exits; only exit code 0 counts as success.
                process.Start();
                //设置无限期等待退出
                process.WaitForExit();
                if (process.HasExited && process.ExitCode == 0)
                {
                    isSuccess = true;
                }
                process.Close();
            }
            catch (Exception exception)
            {
                // Covers, for example, a missing executable; the result stays false.
                LogHandler.Log(exception.ToString());
            }

            return isSuccess;
        }
    }
}
