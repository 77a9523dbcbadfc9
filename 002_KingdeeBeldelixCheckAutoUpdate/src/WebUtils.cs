/*
 * Sends signed form-encoded POST requests and returns the reply body as text. DoAppCheckUp adds
 * fixed gateway parameters to the caller's, signs them with SignRequest and hands them to DoPost.
 * DoPost builds the body with BuildQuery, opens the request through GetWebRequest and reads the
 * reply with GetResponseAsString. Parameters with an empty name or value are left out of both the
 * signature and the body, so the two stay consistent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;

namespace Kingdee.Beldelix.CheckAutoUpdate
{
    public class WebUtils
    {
        /// <summary>
        /// Request timeout in milliseconds, read by GetWebRequest for every new request; changing
        /// it affects all later calls.
        /// </summary>
        public static int _timeout = 20000;

        public static string DoPost(string url, IDictionary<string, string> parameters)
        {
            HttpWebRequest req = GetWebRequest(url, "POST");
            req.ContentType = "application/x-www-form-urlencoded;charset=utf-8";

            // The body is built and encoded before the request stream opens, and the stream is
            // closed even when writing fails.
            byte[] postData = Encoding.UTF8.GetBytes(BuildQuery(parameters));
            Stream reqStream = req.GetRequestStream();
            try
            {
                reqStream.Write(postData, 0, postData.Length);
            }
            finally
            {
                reqStream.Close();
            }

            HttpWebResponse rsp = (HttpWebResponse)req.GetResponse();
            Encoding encoding = Encoding.UTF8;
            // The reply's declared charset replaces UTF-8 only when the platform recognizes its
            // name; an unknown name is ignored and UTF-8 is kept.
            if (!string.IsNullOrEmpty(rsp.CharacterSet))
            {
                try
                {
                    encoding = Encoding.GetEncoding(rsp.CharacterSet);
                }
                catch
                {
                }
            }
            return GetResponseAsString(rsp, encoding);
        }

        public static HttpWebRequest GetWebRequest(string url, string method)
        {
            // 安全sass设计改造，iis证书为https 类型
            HttpWebRequest req = null;
            // Any URL containing https anywhere, not only as the scheme, goes through
            // CreateDefault; all others go through Create.
            if (url.Contains("https"))
            {
                req = (HttpWebRequest)WebRequest.CreateDefault(new Uri(url));
            }
            else
            {
                req = (HttpWebRequest)WebRequest.Create(url);
            }

            // With no Expect: 100-continue handshake and no kept-alive connection, each call opens
            // and closes its own connection.
            req.ServicePoint.Expect100Continue = false;
            req.Method = method;
            req.KeepAlive = false;
            req.UserAgent = "BeldelixForNet";
            req.Timeout = WebUtils._timeout;
            return req;
        }

        public static string GetResponseAsString(HttpWebResponse rsp, Encoding encoding)
        {
            Stream stream = null;
            StreamReader reader = null;

            // Reader, stream and response are closed in finally, even when reading throws, so the
            // connection is released on every path.
            try
            {
                stream = rsp.GetResponseStream();
                reader = new StreamReader(stream, encoding);
                return reader.ReadToEnd();
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }

                if (stream != null)
                {
                    stream.Close();
                }

                if (rsp != null)
                {
                    rsp.Close();
                }
            }
        }

        public static string BuildQuery(IDictionary<string, string> parameters)
        {
            StringBuilder postData = new StringBuilder();
            bool hasParam = false;

            IEnumerator<KeyValuePair<string, string>> dem = parameters.GetEnumerator();
            while (dem.MoveNext())
            {
                string name = dem.Current.Key;
                string value = dem.Current.Value;
                // 忽略参数名或参数值为空的参数
                if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(value))
                {
                    if (hasParam)
                    {
                        postData.Append("&");
                    }

                    postData.Append(name);
                    postData.Append("=");
                    // Only values are URL-encoded as UTF-8, while names are appended as given; a
                    // value a b is sent as a+b.
                    postData.Append(HttpUtility.UrlEncode(value, Encoding.UTF8));
                    hasParam = true;
                }
            }

            return postData.ToString();
        }

        /// <summary>
        /// 签名
        /// </summary>
        /// <param name="qhs">是否前后set</param>
        public static string SignRequest(IDictionary<string, string> parameters, string secret, bool qhs)
        {
            // Keys are sorted with the default string comparer before concatenation, so the
            // signature does not depend on the caller's order.
            var parames = new SortedDictionary<string, string>(parameters);
            var dem = parames.GetEnumerator();
            // The signed string is the secret, then each key followed by its value, then the
            // secret again when qhs is true: secret S with a=1 and b=2 gives Sa1b2, or Sa1b2S.
            var query = new StringBuilder(secret);
            while (dem.MoveNext())
            {
                var key = dem.Current.Key;
                var value = dem.Current.Value;
                if (!string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(value))
                {
                    query.Append(key).Append(value);
                }
            }
            //  串接前后set字符

            if (qhs)
            {
                query.Append(secret);
            }
            var md5 = MD5.Create();
            var bytes = md5.ComputeHash(Encoding.UTF8.GetBytes(query.ToString()));
            var result = new StringBuilder();
            for (int i = 0; i < bytes.Length; i++)
            {
                // Each of the 16 MD5 bytes becomes two uppercase hex digits, giving a 32-character
                // signature.
                result.Append(bytes[i].ToString("X2"));
            }
            return result.ToString();
        }

        public static string DoAppCheckUp(IDictionary<string, string> dict, string token, string methodName, string serverUrl, string appKey, string appSecret)
        {
            IDictionary<string, string> parameters = new Dictionary<string, string>();
            foreach (var itemDict in dict)
            {
                // Add throws if dict already holds one of the keys added below, such as method or
                // sign.
                parameters.Add(itemDict.Key, itemDict.Value);
            }

            parameters.Add("method", methodName);
            parameters.Add("app_key", appKey);
            parameters.Add("from_node_id", token);
            parameters.Add("to_node_id", "1");
            parameters.Add("v", "1.0");
            parameters.Add("format", "json");
            // The timestamp is local time; the signature is computed over all parameters before
            // sign is added, so sign is not part of its own input.
            parameters.Add("timestamp", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            // 添加签名参数
            // 开放网关，不启用前后set校验
            parameters.Add("sign", SignRequest(parameters, appSecret, false));
            return DoPost(serverUrl, parameters);
        }



    }
}
