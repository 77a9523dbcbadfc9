/*
 * Small helpers for the updater: human-readable byte sizes, a software code read from a license
 * COM component, and named command-line options as a dictionary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Kingdee.Beldelix.Plugins.Logs;

namespace Kingdee.Beldelix.AutomaticUpdates.Utility
{
    public class Helper
    {
        /// <summary>
        /// Late-bound through dynamic and cached after the first successful creation, so later
        /// calls skip COM activation.
        /// </summary>
        private static dynamic m_kdSvrmgr;
        private const string SYSTEM32 = @"C:\Windows\System32\regsvr32.exe";

        private const string SYSTEM64 = @"C:\Windows\SysWOW64\regsvr32.exe";

        public static string ConvertSize(long byteSize)
        {
            string sizeStr = "";
            float size = byteSize;
            // The tests are strictly greater than 1, so 1024 bytes prints "1024B", 1536 prints
            // "1.50KB", and 5242880 prints "5.00MB".
            if ((size / 1024) > 1)
            {
                if ((size / 1024 / 1024) > 1)
                {
                    sizeStr = (size / 1024 / 1024).ToString("##0.00", CultureInfo.InvariantCulture) + "MB";
                }
                else
                {
                    sizeStr = (size / 1024).ToString("##0.00", CultureInfo.InvariantCulture) + "KB";
                }
            }
            else
            {
                sizeStr = size.ToString(CultureInfo.InvariantCulture) + "B";
            }
            return sizeStr;
        }
        /// <summary>
        /// 获取软件代码
        /// </summary>
        /// <returns></returns>
        public static string GetSoftWareCode()
        {
            var softCode = string.Empty;
            try
            {
                if (m_kdSvrmgr == null)
                {
                    // GetTypeFromProgID returns null when the ProgID is not registered.
                    // CreateInstance then throws, and the catch logs it.
                    m_kdSvrmgr = Activator.CreateInstance(Type.GetTypeFromProgID("KdSvrmgr.LicenseMgr"));
                }
                softCode = m_kdSvrmgr.GetLicInfo("SoftwareCode");
            }
            catch (Exception ex)
            {
                LogHandler.Log(ex.ToString());
            }
            if (string.IsNullOrEmpty(softCode))
            {
                // A failed lookup or an empty result becomes this fixed sentinel, so the method
                // never returns empty.
                softCode = "SOFTWAREISEMPTY";
            }
            return softCode;
        }

       
        /// <summary>
        /// Returns only the named options. Positional params from the parse are discarded.
        /// </summary>
        public static Dictionary<string,string>GetAppParam(string[] args)
        {
            var parameters = CommandLine.Parse(args);
            return parameters.ArgPairs;
        }
    }
}
