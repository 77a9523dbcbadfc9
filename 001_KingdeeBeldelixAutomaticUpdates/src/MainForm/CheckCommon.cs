/*
 * Gathers version information for the update process and finds the patches that apply to a client
 * or a server install. A CheckCommon is built either empty or from a dictionary of command-line
 * style values, and both constructors read the current client version, server version and service
 * pack from configuration. CheckVersion is the main path: LoadRequestParam builds the request
 * fields for the command, then GetVersionList either asks GetUpdateList for server updates or
 * queries the PatchFileServer catalog for client patches. Both branches leave their rows in
 * patchFileDS, so getPatchFileDS has a value only after CheckVersion or GetClientPatchFilePath has
 * run. The remaining methods read and write version values in the configuration store and in the
 * t_SystemProfile table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using Kingdee.Beldelix.AutomaticUpdates.Utility;
using Kingdee.Beldelix.Plugins.Logs;

namespace Kingdee.Beldelix.AutomaticUpdates.MainForm
{
    /// <summary>
    /// 客户端与服务器端通信接口
    /// </summary>
    public class CheckCommon
    {
        /// <summary>
        /// Holds the last result of CheckVersion, replaced rather than appended on each call, and
        /// set to null when the command is not recognised.
        /// </summary>
        List<VersionInfo> versionList = new List<VersionInfo>();
        /// <summary>
        /// level, command and connString are filled only by the dictionary constructor, from keys
        /// "l", "c" and "p"; the parameterless constructor leaves them empty.
        /// </summary>
        string level = string.Empty;
        string command = string.Empty;
        string connString = string.Empty;
        string currentDBVer = string.Empty;
        string currentClientVer = string.Empty;
        string currentServerVer = string.Empty;
        string ServicePack = string.Empty;
        /// <summary>
        /// Filled by the server branch of GetVersionList or by GetClientPatchFilePath, and null
        /// until one of them runs.
        /// </summary>
        DataSet patchFileDS;
        public int ReturnFlag { get; set; }

        /// <summary>
        /// 返回版本列表
        /// </summary>
        /// <returns></returns>
        public List<VersionInfo> getVersionList()
        {
            return versionList;
        }

        public string getConnString()
        {
            return connString;
        }
        public string getCommand()
        {
            return command;
        }
        public string getCurrentDBVer()
        {
            return currentDBVer;
        }
        public string getCurrentClientVer()
        {
            return currentClientVer;
        }
        public string getCurrentServerVer()
        {
            return currentServerVer;
        }
        public string getServicePack()
        {
            return ServicePack;
        }
        public DataSet getPatchFileDS()
        {
            return patchFileDS;
        }

        public CheckCommon()
        {
            currentClientVer = GetConfigClientVersion();
            currentServerVer = GetConfigServerVersion();
            ServicePack = currentServicePack();
        }

        /// <summary>
        /// A missing key becomes an empty string instead of throwing; for example, a dictionary
        /// without "c" gives an empty command, so CheckVersion returns null.
        /// </summary>
        public CheckCommon(Dictionary<string, string> myDictionary)
        {
            level = myDictionary.ContainsKey("l") ? myDictionary["l"] : string.Empty;
            command = myDictionary.ContainsKey("c") ? myDictionary["c"] : string.Empty;
            connString = myDictionary.ContainsKey("p") ? myDictionary["p"] : string.Empty;
            currentClientVer = GetConfigClientVersion();
            currentServerVer = GetConfigServerVersion();
            ServicePack = currentServicePack();
        }

        /// <summary>
        /// 核查版本，支持客户端与服务器
        /// </summary>
        public List<VersionInfo> CheckVersion()
        {
            // The request fields are built first because the server branch hands them to
            // GetUpdateList.
            IDictionary<string, string> param = LoadRequestParam(this.command, this.level);
            this.versionList = GetVersionList(this.command, param);
            return this.versionList;
        }

        /// <summary>
        /// 请求网站数据
        /// </summary>
        /// <param name="inputParam"></param>
        /// <returns></returns>
        public IDictionary<string, string> LoadRequestParam(string inputParam,string lev)
        {
            IDictionary<string, string> dic = new Dictionary<string, string>();
            string HostName = System.Net.Dns.GetHostName();
            string SoftWareCode = Helper.GetSoftWareCode();
            // The match here ignores case, so "Server" still gets the server fields; a command
            // matching neither branch returns an empty dictionary.
            if (inputParam.Equals("server", StringComparison.OrdinalIgnoreCase))
            {
                // The server level is computed here and lev is not used: "0" during the
                // 03:00–03:59 local hour and "1" otherwise, so a check at 03:15 sends level=0.
                string level = System.DateTime.Now.Hour == 3 ? "0" : "1";
                dic.Add("ver", this.currentServerVer);
                dic.Add("mid", SoftWareCode);
                dic.Add("softInfo", SoftWareCode);
                dic.Add("hostName", HostName);
                dic.Add("level", level);
            }
            if (inputParam.Equals("client", StringComparison.OrdinalIgnoreCase))
            {
                //获取补丁
                string level = string.IsNullOrEmpty(lev) ? "0":lev;
                // A null or empty lev makes the client level "0", and mid and softInfo both carry
                // the same software code.
                dic.Add("startVer", this.currentClientVer);
                dic.Add("endVer", this.currentDBVer);
                dic.Add("mid", SoftWareCode);
                dic.Add("softInfo", SoftWareCode);
                dic.Add("hostName", HostName);
                dic.Add("level", level);
            }
            return dic;
        }

        /// <summary>
        /// 返回版本列表
        /// </summary>
        /// <param name="command"></param>
        /// <param name="param"></param>
        /// <returns></returns>
        private List<VersionInfo> GetVersionList(string command, IDictionary<string, string> param)
        {
            List<VersionInfo> versionList;
            GetUpdateList getUpdateListObj = new GetUpdateList();
            // The match is exact and case-sensitive, so any other value, including "Server",
            // returns null and leaves patchFileDS unchanged.
            switch (command)
            {
                case "server":
                    versionList = getUpdateListObj.CheckServerUpdate(param);
                    // The listed versions become the rows that LiveUpdateForm installs, in list order.
                    patchFileDS = new DataSet();
                    DataTable patchTable = patchFileDS.Tables.Add("PatchFile");
                    patchTable.Columns.Add("FPatchName");
                    patchTable.Columns.Add("FCreateTime");
                    // CheckServerUpdate may return null; the fallback then leaves the table empty,
                    // but the null is still returned to the caller.
                    foreach (VersionInfo info in versionList ?? new List<VersionInfo>())
                    {
                        patchTable.Rows.Add(info.fver, info.fverTime);
                    }
                    break;
                case "client":
                    versionList = GetClientPatchFilePath(param);
                    break;
                default:
                    versionList = null;
                    break;
            }
            return versionList;
        }

        /// <summary>
        /// 根据ver，条件去patchfile里读取补丁列表
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        public List<VersionInfo> GetClientPatchFilePath(IDictionary<string, string> param)
        {
            // Patches are chosen by the configured client version, read as a date, and by the
            // service pack; the empty patch list selects the date-based query.
            string PatchFileDBConnString = GetPatchFileServerConnString(connString);
            PatchDataBaseHandler patchDBHandler = new PatchDataBaseHandler();
            patchFileDS = patchDBHandler.GetPatchFile(currentClientVer, PatchFileDBConnString, ServicePack, "");
            List<VersionInfo> versionList = new List<VersionInfo>();
            if (patchFileDS != null && patchFileDS.Tables.Count > 0
                && patchFileDS.Tables[0].Rows.Count > 0)
            {
                foreach (DataRow dr in patchFileDS.Tables[0].Rows)
                {
                    VersionInfo versionInfo = new VersionInfo();
                    // Only the patch name is copied into the list; the full rows, including the
                    // file bytes, stay in patchFileDS for the caller.
                    versionInfo.fver = Convert.ToString(dr["FPatchName"]);
                    versionList.Add(versionInfo);
                }
            }
            return versionList;
        }

        public string GetCurrentTime()
        {
            PatchDataBaseHandler patchDBHandler = new PatchDataBaseHandler();
            // connString is used unchanged here, so the time comes from the server and catalog it
            // names rather than from PatchFileServer.
            return patchDBHandler.GetCurrentTime(connString);
        }


        /// <summary>
        /// A non-empty sPatchList switches GetPatchFile to the name-based query, and the rows must
        /// still match the configured service pack.
        /// </summary>
        public DataSet GetPatchByName(string sPatchList)
        {
            PatchDataBaseHandler patchDBHandler = new PatchDataBaseHandler();
            // The prerequisites are in the PatchFileServer catalog, as GetClientPatchFilePath reads them.
            return patchDBHandler.GetPatchFile(currentClientVer, GetPatchFileServerConnString(connString), ServicePack, sPatchList);
        }

        /// <summary>
        /// 获取补丁服务器连接字符串
        /// </summary>
        /// <param name="connString"></param>
        /// <returns></returns>
        public string GetPatchFileServerConnString(string connString)
        {
            string PatchFileDBConnString = string.Empty;
            // Example: "Data Source=srv;Initial Catalog=Acct;User ID=u;" loses its trailing ';',
            // splits into three pairs, and is rebuilt with Initial Catalog=PatchFileServer, with
            // every kept pair written as "Key=Value;".
            string[] strArray = connString.TrimEnd(new char[] { ';' }).Split(';');
            Dictionary<string, string> connDic = new Dictionary<string, string>();
            foreach (string item in strArray)
            {
                string[] tempArray = item.Split('=');
                // A piece without exactly one '=' is dropped, so a value that contains '=' is
                // lost, and a repeated key makes Dictionary.Add throw.
                if (tempArray.Length == 2)
                {
                    connDic.Add(tempArray[0], tempArray[1]);
                }
            }
            // The key match is exact, so a catalog key spelt with other casing is kept as it is;
            // when there is no catalog key, none is added.
            if (connDic.ContainsKey("Initial Catalog"))
            {
                connDic.Remove("Initial Catalog");
                connDic.Add("Initial Catalog", "PatchFileServer");
            }
            foreach (var item in connDic)
            {
                PatchFileDBConnString += String.Format("{0}={1};", item.Key, item.Value);
            }
            return PatchFileDBConnString;
        }

        public string GetConfigClientVersion()
        {
            return ConfigHandler.ConfigGetValue("CurrentClientVersion");
        }

        public string GetConfigServerVersion()
        {
            return ConfigHandler.ConfigGetValue("CurrentServerVersion");
        }
        /// <summary>
        /// 获取系统当前补丁编号
        /// </summary>
        /// <returns></returns>
        public string currentServicePack()
        {
            return ConfigHandler.ConfigGetValue("ServicePack");
        }

        /// <summary>
        /// 更新Config里CurrentServerVersion的值
        /// </summary>
        /// <param name="currentStartVer"></param>
        public void UpdateCurrentServerVerToConfig(string currentStartVer)
        {
            // A null or empty value is ignored, so the stored server version is never blanked.
            if (!string.IsNullOrEmpty(currentStartVer))
            {
                ConfigHandler.ConfigSetValue("CurrentServerVersion", currentStartVer);
            }
        }
        /// <summary>
        /// 更新Config里CurrentClientVersion的值
        /// </summary>
        /// <param name="currentStartVer"></param>
        public void UpdateCurrentClientVerToConfig(string currentStartVer)
        {
            // Same guard as for the server version: empty input leaves CurrentClientVersion
            // unchanged.
            if (!string.IsNullOrEmpty(currentStartVer))
            {
                ConfigHandler.ConfigSetValue("CurrentClientVersion", currentStartVer);
            }
        }
        /// <summary>
        /// 根据DB的连接字符串获取数据库里面的版本值
        /// </summary>
        /// <param name="conn"></param>
        /// <returns></returns>
        public string GetDBCurrentVersion(string conn)
        {
            string _currentVer = string.Empty;
            // Any failure, including a result without the expected table, is logged and gives an
            // empty string, as an empty conn does.
            try
            {
                if (!string.IsNullOrEmpty(conn))
                {
                    string strSql = @"SELECT FValue FROM t_SystemProfile WHERE FCategory='Base' AND FKey='KIS3.0_Current_Version'";
                    using (DataBaseHelper dataBaseHelper = new DataBaseHelper(conn))
                    {
                        var ds = dataBaseHelper.ExecuteCommandReturn(strSql, null, "CurrentVersionDS");
                        if (ds != null && ds.Tables["CurrentVersionDS"].Rows.Count > 0)
                        {
                            // Only the first matching row is read.
                            _currentVer = ds.Tables["CurrentVersionDS"].Rows[0]["FValue"].ToString();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogHandler.Log(ex.ToString());
            }
            return _currentVer;
        }
        /// <summary>
        /// 更新版本到数据库
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="currentVer"></param>
        /// <returns>1:成功 0:失败</returns>
        public int UpdateVerToDBConfig(string conn, string currentVer)
        {
            // Single quotes are doubled because the value goes inside a SQL string literal, and
            // null is written as an empty string; unlike GetDBCurrentVersion, exceptions here are
            // not caught.
            string safeVer = (currentVer ?? string.Empty).Replace("'", "''");
            string strSql = string.Format(@"UPDATE t_SystemProfile set FValue='{0}' where FCategory='Base' and FKey='KIS3.0_Current_Version'", safeVer);
            using (DataBaseHelper dataBaseHelper = new DataBaseHelper(conn))
            {
                return dataBaseHelper.ExecuteCommand(strSql);
            }
        }
    }
}
