/*
 * Reads and writes key/value settings stored as "add" elements with key and value attributes in an
 * XML file under the application base folder. It also reads the product install path from the
 * local machine registry. Every get or set loads the file fresh, so no state is cached, and a set
 * saves the whole document back at once.
 */
using Kingdee.Beldelix.Plugins.Logs;
using Microsoft.Win32;
using System;
using System.Xml;

namespace Kingdee.Beldelix.CheckAutoUpdate
{
    /// <summary>
    /// 读写xml配置文件操作类
    /// </summary>
    public class ConfigHandler
    {
        /// <summary>
        /// Joined to the application base directory, so the file is found relative to the
        /// executable, not the current directory.
        /// </summary>
        private const string FILE_NAME = "Utility//AutoUpdateConfig.xml";
        private const string NODE_PATH = "//Configuration//appSettings";

        /// <summary>
        /// 读取注册表键值
        /// </summary>
        private const string Registry_InstallPath = @"SOFTWARE\KINGDEE\KDPRODUCT\KEE";

        /// <summary>
        /// 获取文件路径
        /// </summary>
        /// <returns></returns>
        public static string GetConfigPath()
        {
            return AppDomain.CurrentDomain.BaseDirectory + ConfigHandler.FILE_NAME;
        }

        /// <summary>
        /// 设置配置值
        /// </summary>
        /// <param name="AppKey">节点键名称</param>
        /// <param name="AppValue">赋值</param>
        public static void ConfigSetValue(string AppKey, string AppValue)
        {
            XmlDocument xDoc = new XmlDocument();
            // With no resolver set, external resources referenced by the file are not fetched
            // while loading.
            xDoc.XmlResolver = null;
            string path = ConfigHandler.GetConfigPath();
            // Unlike ConfigGetValue, a missing or malformed file is not caught here and the
            // exception reaches the caller.
            xDoc.Load(path);
            XmlNode xNode = xDoc.SelectSingleNode(ConfigHandler.NODE_PATH);
            //看这个节点在配置文件中是否存在，不存在则创建
            XmlElement xElem = (XmlElement)xNode.SelectSingleNode("//add[@key='" + AppKey + "']");
            if (xElem != null)
            {
                xElem.SetAttribute("value", AppValue);
            }
            else
            {
                XmlElement xElem2 = xDoc.CreateElement("add");
                xElem2.SetAttribute("key", AppKey);
                xElem2.SetAttribute("value", AppValue);
                xNode.AppendChild(xElem2);
            }
            // The whole document is written back on every set.
            xDoc.Save(path);
        }

        /// <summary>
        /// 获取配置值
        /// </summary>
        /// <param name="appKey">需要获取值的键名</param>
        /// <returns></returns>
        public static string ConfigGetValue(string appKey)
        {
            XmlDocument xDoc = new XmlDocument();
            xDoc.XmlResolver = null;
            string path = ConfigHandler.GetConfigPath();
            try
            {
                xDoc.Load(path);
                XmlNode xNode = xDoc.SelectSingleNode(ConfigHandler.NODE_PATH);
                XmlElement xElem1 = (XmlElement)xNode.SelectSingleNode("//add[@key='" + appKey + "']");
                // A missing key and a load failure both return "", so callers cannot tell them
                // apart.
                if (xElem1 != null) return xElem1.GetAttribute("value");
                else return "";
            }
            catch (Exception ex)
            {
                LogHandler.Log(ex.Message);
                return "";
            }
        }

        /// <summary>
        /// 读取组件路径
        /// </summary>
        /// <returns></returns>
        public static string RegistryGetValue()
        {
            // Opens the machine hive in the view that matches the OS bitness. On 64-bit the subkey
            // is also read under Wow6432Node.
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                    Environment.Is64BitOperatingSystem ?
                    RegistryView.Registry64 : RegistryView.Registry32))
            using (RegistryKey registry = baseKey
                    .OpenSubKey(Environment.Is64BitOperatingSystem ?
                    Registry_InstallPath.Replace(@"SOFTWARE\", @"SOFTWARE\Wow6432Node\") : Registry_InstallPath))
            {
                if (registry != null)
                {
                    // Returned as stored. Callers append file names to it directly, so it is
                    // expected to end with a separator.
                    return registry.GetValue("Path").ToString();
                }
            }
            // Empty when the key is absent.
            return string.Empty;
        }

    }
}
