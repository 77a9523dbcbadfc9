/*
 * Groups three helpers: turning command-line options into a dictionary, stopping the updater
 * process by name, and copying a folder tree recursively. KillProcess first asks each matching
 * process to close its main window. It then waits one second and kills any that are still running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Kingdee.Beldelix.CheckAutoUpdate
{
    /// <summary>
    /// 杂项操作集合
    /// </summary>
    public class HelperHandler
    {
        /// <summary>
        /// 分析命令
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public static Dictionary<string, string> GetAppParam(string[] args)
        {
            CommandArgs argsResult = CommandLine.Parse(args);
            // Only named options are returned; positional parameters are dropped.
            return argsResult.ArgPairs;
        }

        /// <summary>
        /// 杀死执行自动更新过程
        /// </summary>
        public static void KillProcess()
        {
            string processName = "Kingdee.Beldelix.AutomaticUpdates.MainForm";
            // GetProcessesByName matches the process name without the ".exe" extension.
            Process[] rprocess = System.Diagnostics.Process.GetProcessesByName(processName);
            if (rprocess != null && rprocess.Length > 0)
            {
                foreach (Process up in rprocess)
                {
                    // Refresh updates the cached process state before HasExited is read.
                    up.Refresh();
                    if (!up.HasExited)
                        up.CloseMainWindow();
                }
            }
            Thread.Sleep(1000);//防止进程未关闭就执行下一步杀进程操作
            // Queries again so processes that closed during the wait are no longer in the list.
            Process[] tprocess = System.Diagnostics.Process.GetProcessesByName(processName);
            if (tprocess != null && tprocess.Length > 0)
            {
                foreach (Process up in tprocess)
                {
                    up.Refresh();
                    if (!up.HasExited)
                        up.Kill();
                }
            }
        }

        /// <summary>
        /// 把一个文件夹的内容拷贝到另一个文件夹里
        /// </summary>
        /// <param name="directorySource"></param>
        /// <param name="directoryTarget"></param>
        /// <returns></returns>
        public static bool CopyFolderTo(string directorySource, string directoryTarget)
        {
            // The target folder is created first so the file copies below have a place to land.
            if (!Directory.Exists(directoryTarget))
            {
                Directory.CreateDirectory(directoryTarget);
            }

            DirectoryInfo source = new DirectoryInfo(directorySource);
            //拷贝文件

            foreach (FileInfo fileData in source.GetFiles())
            {
                // Overwrite is on, so existing files with the same name are replaced; files found
                // only in the target are left as they are.
                fileData.CopyTo(Path.Combine(directoryTarget, fileData.Name), true);
            }

            foreach (DirectoryInfo target in source.GetDirectories())
            {
                // Recurses once per subfolder to mirror the tree. For example, "source\bin\a.dll"
                // becomes "target\bin\a.dll".
                CopyFolderTo(Path.Combine(directorySource, target.Name), Path.Combine(directoryTarget, target.Name));
            }
            // Returns true whenever the copy finishes; errors come out as exceptions, never as
            // false.
            return true;
        }
    }
}
