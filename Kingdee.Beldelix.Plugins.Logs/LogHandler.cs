using System;
using System.IO;

namespace Kingdee.Beldelix.Plugins.Logs
{
    /// <summary>
    /// 日志记录：每条消息带时间追加到运行程序目录下的日志文件
    /// </summary>
    public class LogHandler
    {
        private static readonly object lockObj = new object();

        public static void Log(string message)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, AppDomain.CurrentDomain.FriendlyName + ".log");
            lock (lockObj)
            {
                File.AppendAllText(path, string.Format("{0:yyyy-MM-dd HH:mm:ss} {1}{2}", DateTime.Now, message, Environment.NewLine));
            }
        }
    }
}
