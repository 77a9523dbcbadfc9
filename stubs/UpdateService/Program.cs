// Stand-in for the update web service that the programs ask what to install. Not part of the
// product. Listens on 127.0.0.1:<port>; serves the packages of <folder>/<method>/<fver>.zip, each
// package's release time (fverTime) being its file's time.
// POST (a form with method and ver): the packages of that method newer than ver, oldest first
// (ver a time: compared with fverTime; else a version name: compared with fver; empty: all).
// GET /<method>/<fver>.zip: that package.
// Usage: UpdateService <port> <folder>
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;

namespace UpdateServiceStandIn
{
    public static class Program
    {
        const string TimeFormat = "yyyy-MM-dd HH:mm:ss";

        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: UpdateService <port> <folder>");
                return 2;
            }
            string prefix = "http://127.0.0.1:" + args[0] + "/";
            string folder = Path.GetFullPath(args[1]);
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("listening on " + prefix + ", packages in " + folder);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    if (context.Request.HttpMethod == "POST")
                    {
                        string form = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                        Answer(context.Response, "application/json;charset=utf-8", Encoding.UTF8.GetBytes(List(form, folder, prefix)));
                    }
                    else
                    {
                        string file = Path.GetFullPath(Path.Combine(folder, WebUtility.UrlDecode(context.Request.Url.AbsolutePath.TrimStart('/'))));
                        if (file.StartsWith(folder + Path.DirectorySeparatorChar) && File.Exists(file))
                        {
                            Answer(context.Response, "application/zip", File.ReadAllBytes(file));
                        }
                        else
                        {
                            context.Response.StatusCode = 404;
                            context.Response.Close();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex.Message);
                    context.Response.Abort();
                }
            }
        }

        private static void Answer(HttpListenerResponse response, string type, byte[] body)
        {
            response.ContentType = type;
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
            response.Close();
        }

        private static string List(string form, string folder, string prefix)
        {
            var fields = new Dictionary<string, string>();
            foreach (string pair in form.Split('&'))
            {
                int eq = pair.IndexOf('=');
                if (eq > 0) fields[pair.Substring(0, eq)] = WebUtility.UrlDecode(pair.Substring(eq + 1));
            }
            string method, ver;
            fields.TryGetValue("method", out method);
            fields.TryGetValue("ver", out ver);
            string methodFolder = Path.Combine(folder, method ?? "");
            if (string.IsNullOrEmpty(method) || method.IndexOfAny(new[] { '/', '\\' }) >= 0 || method.StartsWith(".") || !Directory.Exists(methodFolder))
            {
                return JsonSerializer.Serialize(new { app_get_vers_response = new { code = "40001", msg = "unknown method: " + method } });
            }
            DateTime since;
            bool byTime = DateTime.TryParse(ver, CultureInfo.InvariantCulture, DateTimeStyles.None, out since);
            var packages = new DirectoryInfo(methodFolder).GetFiles("*.zip")
                .Select(file => new
                {
                    fver = Path.GetFileNameWithoutExtension(file.Name),
                    time = new DateTime(file.LastWriteTime.Ticks / TimeSpan.TicksPerSecond * TimeSpan.TicksPerSecond),
                })
                .Where(p => string.IsNullOrEmpty(ver) || (byTime ? p.time > since : string.CompareOrdinal(p.fver, ver) > 0))
                .OrderBy(p => p.time).ThenBy(p => p.fver, StringComparer.Ordinal)
                .Select(p => new
                {
                    p.fver,
                    fverTime = p.time.ToString(TimeFormat, CultureInfo.InvariantCulture),
                    furl = prefix + Uri.EscapeDataString(method) + "/" + Uri.EscapeDataString(p.fver) + ".zip",
                    fmemo = "",
                })
                .ToList();
            return JsonSerializer.Serialize(new { app_get_vers_response = new { Versions = new { VersionInfo = packages } } });
        }
    }
}
