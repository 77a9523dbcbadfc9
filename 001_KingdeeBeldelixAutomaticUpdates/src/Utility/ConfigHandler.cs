/*
 * Reads and writes string settings kept as add elements with key and value attributes under the
 * appSettings node of an XML file below the application base directory. It also reads an install
 * path from a fixed local-machine registry key. Reads swallow every error and return "". Writes
 * let exceptions from loading or saving reach the caller.
 */
using System;
using System.IO;
using System.Xml;
using Microsoft.Win32;
using Kingdee.Beldelix.Plugins.Logs;

namespace Kingdee.Beldelix.AutomaticUpdates.Utility
{
    public class ConfigHandler
    {
        const string FILE_NAME = "Utility//AutoUpdateConfig.xml";

        /// <summary>
        /// The "//" descendant steps match appSettings anywhere below any Configuration element,
        /// and SelectSingleNode takes the first match.
        /// </summary>
        const string NODE_PATH = "//Configuration//appSettings";

        const string Registry_InstallPath = "SOFTWARE\\KINGDEE\\KDPRODUCT\\KEE";

        /// <summary>
        /// Used on a 64-bit OS, where the Wow6432Node view holds the 32-bit registry entries.
        /// </summary>
        const string Registry_InstallPath64 = "SOFTWARE\\Wow6432Node\\KINGDEE\\KDPRODUCT\\KEE";

        /// <summary>
        /// 获取文件路径
        /// </summary>
        /// <returns></returns>
        public static string GetConfigPath()
        {
            return AppDomain.CurrentDomain.BaseDirectory + FILE_NAME;
        }

        /// <summary>
        /// 设置配置
        /// </summary>
        /// <param name="AppKey"></param>
        /// <param name="AppValue"></param>
        public static void ConfigSetValue(string AppKey, string AppValue)
        {
            XmlDocument xDoc = new XmlDocument();
            string path = GetConfigPath();
            // No catch here, so a missing or malformed file throws to the caller. If appSettings
            // is absent, xNode is null and the next line throws.
            xDoc.Load(path);
            XmlNode xNode;
            XmlElement xElem1;
            XmlElement xElem2;
            xNode = xDoc.SelectSingleNode(NODE_PATH);
            // The leading "//" searches the whole document, not only below xNode. The first add
            // element with a matching key is updated, and a new one is appended under appSettings
            // only if none exists.
            xElem1 = (XmlElement)xNode.SelectSingleNode("//add[@key='" + AppKey + "']");
            if (xElem1 != null)
            {
                xElem1.SetAttribute("value", AppValue);
            }
            else
            {
                xElem2 = xDoc.CreateElement("add");
                xElem2.SetAttribute("key", AppKey);
                xElem2.SetAttribute("value", AppValue);
                xNode.AppendChild(xElem2);
            }
            // The whole document is written back to the same path.
            xDoc.Save(path);
        }

        public static string ConfigGetValue(string appKey)
        {
            string path = GetConfigPath();
            return ConfigGetValue(appKey, path);
        }

        /// <summary>
        /// Any failure, such as a missing file or a missing appSettings node, is logged and returns
        /// "". Callers therefore cannot tell an error from an absent key or an empty value.
        /// </summary>
        public static string ConfigGetValue(string appKey, string xmlPath)
        {
            try
            {
                XmlDocument xDoc = new XmlDocument();
                xDoc.Load(xmlPath);

                XmlNode xNode;
                XmlElement xElem1;
                xNode = xDoc.SelectSingleNode(NODE_PATH);
                xElem1 = (XmlElement)xNode.SelectSingleNode("//add[@key='" + appKey + "']");
                if (xElem1 != null)
                {
                    return xElem1.GetAttribute("value");
                }
                else
                {
                    return "";
                }
            }
            catch (Exception ex)
            {
                LogHandler.Log(ex.Message);
                return "";
            }
         }

        /// <summary>
        /// 获取系统安装路径
        /// </summary>
        /// <returns></returns>
        public static string RegistryGetValue()
        {
            RegistryKey hkml = Registry.LocalMachine;
            // Opens the subkey read-only and disposes it afterwards. A missing subkey falls
            // through to the empty-string return.
            using (RegistryKey software = hkml.OpenSubKey(Environment.Is64BitOperatingSystem ? Registry_InstallPath64 : Registry_InstallPath))
            {
                if (software != null)
                {
                    return software.GetValue("Path").ToString();
                }
            }
            return string.Empty;
        }
    }
}
