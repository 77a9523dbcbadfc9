/*
 * Models for the JSON reply of the version-check service. Property names match the JSON keys
 * exactly, because Json.NET binds them by name. The XmlElement attributes affect only
 * XmlSerializer, not this JSON mapping. The reply nests as app_get_vers_response → Versions →
 * VersionInfo list.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Kingdee.Beldelix.AutomaticUpdates.Utility
{
    [Serializable]
    public class ResponseModel
    {
        /// <summary>
        /// The top-level JSON key that wraps the whole reply. It is null if the key is absent.
        /// </summary>
        public AppGetVersResponse app_get_vers_response
        {
            get;set;
        }
    }
    /// <summary>
    /// Common error fields shared by service replies. Body and ReqUrl are plain settable strings
    /// like the rest.
    /// </summary>
    [Serializable]
    public abstract class KisResponse
    {
        public string code
        {
            get;
            set;
        }

        public string msg
        {
            get;
            set;
        }

        public string sub_code
        {
            get;
            set;
        }

        public string sub_msg
        {
            get;
            set;
        }

        public string solution
        {
            get;
            set;
        }

        public string Body
        {
            get;
            set;
        }

        public string ReqUrl
        {
            get;
            set;
        }

        /// <summary>
        /// Any non-empty msg counts as an error, and code and sub_code are not checked. With no
        /// setter, it is computed rather than read from JSON.
        /// </summary>
        public bool IsError
        {
            get
            {
                return !string.IsNullOrEmpty(msg);
            }
        }
    }
    [Serializable]
    public class AppGetVersResponse : KisResponse
    {
        /// <summary>
        /// Null when the reply has no Versions object. GetUpdateList treats that as having nothing
        /// to return.
        /// </summary>
        public Versions Versions { get; set; }
    }
    [Serializable]
    public class VersionInfo
    {
        /// <summary>
        /// 版本号
        /// </summary>
        [XmlElement("fver")]
        public string fver { get; set; }

        /// <summary>
        /// 发行日期
        /// </summary>
        [XmlElement("fverTime")]
        public string fverTime { get; set; }

        /// <summary>
        /// 更新文件存放路径
        /// </summary>
        [XmlElement("furl")]
        public string furl { get; set; }

        /// <summary>
        /// 发行备注
        /// </summary>
        [XmlElement("fmemo")]
        public string fmemo { get; set; }
    }
    /// <summary>
    /// The extra level gives the JSON shape {"Versions":{"VersionInfo":[...]}}.
    /// </summary>
    [Serializable]
    public class Versions
    {
        public List<VersionInfo> VersionInfo { get; set; }
    }
}
