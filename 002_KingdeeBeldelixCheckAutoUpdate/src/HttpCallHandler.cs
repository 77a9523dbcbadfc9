/*
 * Asks the remote update service for newer versions and turns its JSON reply into a list.
 * CheckUpdate builds the request from the constructor's version, the host name and a software code
 * read through a COM object. It sends these with fixed credentials through WebUtils and
 * deserializes the reply with Json.NET. The service URL and the COM object are static and shared
 * by all instances, and every constructor call overwrites the URL.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Newtonsoft.Json;

namespace Kingdee.Beldelix.CheckAutoUpdate
{
    /// <summary>
    /// 网络请求帮助类
    /// </summary>
    public class HttpCallHandler
    {
        #region Private Members And Attribute

        /// <summary>
        /// 网络请求AppKey
        /// </summary>
        private const string appkey = "YOUR_APP_KEY";
        /// <summary>
        /// 网络请求AppSrt
        /// </summary>
        private const string appsrt = "YOUR_APP_SECRET";
        /// <summary>
        /// 网络请求token
        /// </summary>
        private const string token = "YOUR_API_TOKEN";
        /// <summary>
        /// 网络请求api
        /// </summary>
        private const string api = "kingdee.app.getappupver";
        /// <summary>
        /// 网络请求协议
        /// </summary>
        private const string protocol = "json";

        /// <summary>
        /// 网络请求url
        /// </summary>
        private static string serverUrl = string.Empty;

        /// <summary>
        /// 当前检查的版本
        /// </summary>
        private string currentCheckVersion = string.Empty;

        /// <summary>
        /// Created on first use by GetSoftWareCode and reused afterwards. Declared dynamic, so its
        /// members are resolved at run time.
        /// </summary>
        private static dynamic m_kdSvrmgr;
        #endregion

        #region Methods

        /// <summary>
        /// 构造方法
        /// </summary>
        /// <param name="version">检查版本</param>
        public HttpCallHandler(string version)
        {
            // Because this field is static, constructing any instance changes the URL for all
            // instances.
            serverUrl = ConfigHandler.ConfigGetValue("ServiceUrl");
            this.currentCheckVersion = version;
        }

        /// <summary>
        /// 获取请求参数
        /// </summary>
        /// <returns>请求参数集合</returns>
        private IDictionary<string, string> LoadRequestParam()
        {
            IDictionary<string, string> parms = new Dictionary<string, string>();

            //获取电脑名称
            string hostName = Dns.GetHostName();

            // The same software code is sent in two fields, "mid" and "softInfo".
            string softLic = GetSoftWareCode();

            parms.Add("ver", this.currentCheckVersion);
            parms.Add("mid", softLic);

            parms.Add("softInfo", softLic);
            parms.Add("hostName", hostName);

            return parms;
        }

        /// <summary>
        /// 获取软件LIC
        /// </summary>
        /// <returns>返回软件LIC</returns>
        private static string GetSoftWareCode()
        {
            string strLicMessage = string.Empty;
            try
            {
                if (m_kdSvrmgr == null)
                {
                    // Created from a ProgID. A failure to create the object or to read the code is
                    // logged, not thrown.
                    m_kdSvrmgr = Activator.CreateInstance(Type.GetTypeFromProgID("KdSvrmgrUpdate.LicenseMgr"));
                }
                strLicMessage = m_kdSvrmgr.GetLicInfo("SoftwareCode");
            }
            catch (Exception ex)
            {
                Kingdee.Beldelix.Plugins.Logs.LogHandler.Log(ex.ToString());
            }

            if (string.IsNullOrEmpty(strLicMessage))
            {
                // A fixed marker replaces an empty or failed lookup, so this field is never sent
                // empty.
                strLicMessage = "SOFTWAREISEMPTY";
            }

            return strLicMessage;
        }

        /// <summary>
        /// 检查更新
        /// </summary>
        /// <returns></returns>
        public List<VersionInfo> CheckUpdate()
        {
            // WebUtils returns the raw reply text, which is deserialized below.
            string response = WebUtils.DoAppCheckUp(this.LoadRequestParam(), token, api, serverUrl, appkey, appsrt);

            ResponseModel result = JsonConvert.DeserializeObject<ResponseModel>(response);

            if (result != null)
            {
                if (result.app_get_vers_response != null)
                {
                    // An error reply is only logged; any versions it carries are still returned.
                    if (result.app_get_vers_response.IsError)
                    {
                        Kingdee.Beldelix.Plugins.Logs.LogHandler.Log(result.app_get_vers_response.msg);
                    }

                    if (result.app_get_vers_response.Versions != null)
                    {
                        // CheckAutoUpdateServer uses only the first entry of this list.
                        return result.app_get_vers_response.Versions.VersionInfo;
                    }
                }
            }
            // Null when the reply deserializes to null or lacks the response section or its
            // versions. CheckAutoUpdateServer treats null the same as an empty list.
            return null;
        }

        #endregion
    }
}
