/*
 * Builds, signs and sends form-encoded HTTP POST requests and returns the reply body as text.
 * DoAppCheckUp merges the caller's fields with fixed protocol fields and signs them with
 * SignRequest. DoPost then sends them, using GetWebRequest for settings, BuildQuery for the body
 * and GetResponseAsString to read the reply. Network and HTTP errors are not caught and reach the
 * caller.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Collections.Generic;
using System.Security.Cryptography;
using Kingdee.Beldelix.Plugins.Logs;

namespace Kingdee.Beldelix.AutomaticUpdates.Utility
{
    public class WebUtils
    {
        /// <summary>
        /// Timeout in milliseconds, so 20000 is 20 seconds. It is public and static, so a change
        /// affects every later request.
        /// </summary>
        public static int _timeout = 20000;

        public static string DoPost(string url, IDictionary<string, string> parameters)
        {
            HttpWebRequest req = GetWebRequest(url, "POST");
            req.ContentType = "application/x-www-form-urlencoded;charset=utf-8";

            // The body is UTF-8 encoded, which matches the charset declared in ContentType.
            byte[] postData = Encoding.UTF8.GetBytes(BuildQuery(parameters));
            // The request stream must be closed before GetResponse, or the body is not fully sent.
            Stream reqStream = req.GetRequestStream();
            try
            {
                reqStream.Write(postData, 0, postData.Length);
            }
            finally
            {
                reqStream.Close();
            }

            // GetResponse throws a WebException for error status codes, and it is not caught here.
            HttpWebResponse rsp = (HttpWebResponse)req.GetResponse();
            Encoding encoding = Encoding.UTF8;
            // Uses the charset the server declares. An unknown name is ignored by the empty catch,
            // and UTF-8 stays in effect.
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
            HttpWebRequest req = null;
            //https
            if (url.Contains("https"))
            {
                // Both branches cast to HttpWebRequest, so a URL whose scheme is not HTTP throws.
                req = (HttpWebRequest)WebRequest.CreateDefault(new Uri(url));
            }
            else
            {
                req = (HttpWebRequest)WebRequest.Create(url);
            }
            // Sends the body at once instead of waiting for a 100-Continue reply.
            req.ServicePoint.Expect100Continue = false;
            req.Method = method;
            req.KeepAlive = false;
            req.UserAgent = "BeldelixForNet";
            req.Timeout = _timeout;
            return req;
        }

        /// <summary>
        /// Closes the reader, the stream and the response itself, so rsp cannot be read again
        /// afterwards.
        /// </summary>
        public static string GetResponseAsString(HttpWebResponse rsp, Encoding encoding)
        {
            Stream stream = null;
            StreamReader reader = null;

            try
            {
                stream = rsp.GetResponseStream();
                reader = new StreamReader(stream, encoding);

                return reader.ReadToEnd();
            }
            finally
            {
                if (reader != null) reader.Close();
                if (stream != null) stream.Close();
                if (rsp != null) rsp.Close();
            }
        }

        /// <summary>
        /// Drops pairs with an empty or null name or value. Only values are URL-encoded, and order
        /// follows the dictionary's enumeration. For example, {a:"x y", b:""} gives "a=x+y".
        /// </summary>
        public static string BuildQuery(IDictionary<string, string> parameters)
        {
            StringBuilder postData = new StringBuilder();
            bool hasParam = false;
            IEnumerator<KeyValuePair<string, string>> dem = parameters.GetEnumerator();
            while (dem.MoveNext())
            {
                string name = dem.Current.Key;
                string value = dem.Current.Value;
                if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(value))
                {
                    if (hasParam)
                    {
                        postData.Append("&");
                    }
                    postData.Append(name);
                    postData.Append("=");
                    postData.Append(System.Web.HttpUtility.UrlEncode(value, Encoding.UTF8));
                    hasParam = true;
                }
            }
            return postData.ToString();
        }

        /// <summary>
        /// The key is sorted with the default string comparer. For secret "s" and {b:"2", a:"1"},
        /// the hashed text is "sa1b2", or "sa1b2s" when qhs is true. The result is a 32-character
        /// uppercase hex MD5.
        /// </summary>
        public static string SignRequest(IDictionary<string, string> parameters, string secret, bool qhs)
        {
            // 第一步：把字典按Key的字母顺序排序
            IEnumerator<KeyValuePair<string, string>> dem = new SortedDictionary<string, string>(parameters).GetEnumerator();

            // 第二步：把所有参数名和参数值串在一起
            StringBuilder query =new StringBuilder(secret);

            while (dem.MoveNext())
            {
                string key = dem.Current.Key;
                string value = dem.Current.Value;
                // Skips the same empty names and values as BuildQuery, so the signed fields match
                // the fields actually sent.
                if (!string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(value))
                {
                    query.Append(key).Append(value);
                }
            }
            //如果QHS为True 将Secret号添加到末尾, MD5校验.
            if (qhs)
            {
                query.Append(secret);
            }
            // 第三步：使用MD5加密
            byte[] bytes = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(query.ToString()));

            StringBuilder result = new StringBuilder();
            for (int i = 0; i < bytes.Length; i++)
            {
                result.Append(bytes[i].ToString("X2"));
            }

            return result.ToString();
        }
       
        /// <summary>
        /// Copies the caller's fields first. Add throws if the caller already supplied method,
        /// app_key or another fixed field. The timestamp is local time.
        /// </summary>
        public static string DoAppCheckUp(IDictionary<string, string> dict, string token, string methodName, string serverUrl, string appKey, string appSecret)
        {
            IDictionary<string, string> parameters = new Dictionary<string, string>();

            foreach (KeyValuePair<string, string> dit in dict)
            {
                parameters.Add(dit.Key, dit.Value);
            }

            parameters.Add("method", methodName);
            parameters.Add("app_key", appKey);
            parameters.Add("from_node_id", token);
            parameters.Add("to_node_id", "1");
            parameters.Add("v", "1.0");
            parameters.Add("format",  "json");
            parameters.Add("timestamp", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            

            //添加签名参数
            parameters.Add("sign", WebUtils.SignRequest(parameters, appSecret, false));
            // The sign field is added after hashing, so it is not part of its own input, and it is
            // sent with the rest of the form body.
            return WebUtils.DoPost(serverUrl, parameters);
        }
    }
}
