/*
 * Data shapes for the version-check reply. ResponseModel wraps an AppGetVersResponse, which adds
 * the published version list to the error fields inherited from KisResponse. Versions holds the
 * list of VersionInfo entries, each carrying a version, release time, link and memo as strings.
 * The XmlElement attributes keep the serialized element names the same as the property names.
 */
using System;
using System.Collections.Generic;

namespace Kingdee.Beldelix.CheckAutoUpdate
{
    [Serializable]
    public class ResponseModel
    {
        public AppGetVersResponse app_get_vers_response { get; set; }
    }

    [Serializable]
    public abstract class KisResponse
    {
        /// <summary>
        /// 错误码
        /// </summary>
        public string code { get; set; }

        /// <summary>
        /// 错误信息
        /// </summary>
        public string msg { get; set; }
        /// <summary>
        /// 子错误码
        /// </summary>
        public string sub_code { get; set; }

        /// <summary>
        /// 子错误信息 
        /// </summary>
        public string sub_msg { get; set; }
        /// <summary>
        /// 解决方案
        /// </summary>
        public string solution { get; set; }
        /// <summary>
        /// Http请求正文，可查看请求数据
        /// </summary>
        public String Body { get; set; }
        /// <summary>
        /// 请求的Url地址
        /// </summary>
        public String ReqUrl { get; set; }

        /// <summary>
        /// Errors are detected by msg alone: a reply that has a code but an empty msg counts as
        /// success, and any non-empty msg counts as an error.
        /// </summary>
        public bool IsError { get { return !string.IsNullOrEmpty(msg); } }
    }

    #region Version Response Model

    [Serializable]
    public class AppGetVersResponse : KisResponse
    {
        /// <summary>
        /// 发布列表
        /// </summary>
        public Versions Versions { get; set; }
    }


    [Serializable]
    public class VersionInfo
    {
        /// <summary>
        /// 版本号
        /// </summary>
        [System.Xml.Serialization.XmlElement("fver")]
        public string fver { get; set; }

        /// <summary>
        /// 发布时间
        /// </summary>
        [System.Xml.Serialization.XmlElement("fverTime")]
        public string fverTime { get; set; }
        /// <summary>
        /// 链接地址
        /// </summary>
        [System.Xml.Serialization.XmlElement("furl")]
        public string furl { get; set; }

        /// <summary>
        /// 备注说明
        /// </summary>
        [System.Xml.Serialization.XmlElement("fmemo")]
        public string fmemo { get; set; }
    }
    #endregion

    #region Version List Model

    [Serializable]
    public class Versions
    {
        /// <summary>
        /// Null unless the payload sets it, so readers must check it before iterating.
        /// </summary>
        public List<VersionInfo> VersionInfo { get; set; }
    }

    #endregion
}
