/*
 * Stores patch files as binary rows in a PatchFile table and reads them back. InsertPatchFile
 * writes a local file into the table through the fixed local connection, while GetPatchFile and
 * GetCurrentTime use whatever connection string the caller passes. GetPatchFile selects rows
 * either by creation time after a version date or by an explicit list of patch names; both ways
 * are limited to one service pack and to patch type 0. SavePatchFile writes the returned bytes
 * back to disk.
 */
using System;
using System.Data;
using System.IO;
using System.Data.SqlClient;
using Kingdee.Beldelix.AutomaticUpdates.Utility;


namespace Kingdee.Beldelix.AutomaticUpdates.MainForm
{
    /// <summary>
    /// 补丁数据库操作
    /// </summary>
    public class PatchDataBaseHandler
    {
        /// <summary>
        /// Used only by InsertPatchFile: the local default instance, the PatchFileServer catalog
        /// and Windows authentication.
        /// </summary>
        private const string connString = "Data Source=.;Initial Catalog=PatchFileServer;Integrated Security=True";

        /// <summary>
        /// 将文件转化为byte[]
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        private static byte[] File2Bytes(string fileName)
        {
            using (FileStream fs = new FileStream(fileName, FileMode.OpenOrCreate, FileAccess.Read))
            {
                // The whole file is read into a single buffer sized to its length.
                byte[] _bytes = new byte[fs.Length];
                fs.Read(_bytes, 0, Convert.ToInt32(fs.Length));
                return _bytes;
            }
        }

        /// <summary>
        /// 向服务器端插入补丁文件数据
        /// </summary>
        /// <param name="para">Item1:补丁名及版本号, Item2:文件全名</param>
        public bool InsertPatchFile(Tuple<string, string> para)
        {
            string patchName = para.Item1;
            // Item1 fills both FPatchName and FPatchVersion.
            string patchVer = para.Item1;//版本号
            string patchFileName = para.Item2;//文件全名
            // Type 0 is the only type that GetPatchFile selects.
            int patchType = 0;
            byte[] fileBytes = File2Bytes(patchFileName);
            // The existence check is on FPatchVersion, so a second file with a version already
            // present inserts nothing and the method returns false.
            string strSql = @"IF NOT EXISTS (SELECT * FROM PatchFile WHERE FPatchVersion = @FPatchVersion)
                            INSERT INTO PatchFile (FPatchName, FPatchVersion, FPatchType, FPatchFile, FCreateTime) 
                            VALUES  
                            (@FPatchName, @FPatchVersion, @FPatchType, @FPatchFile, @FCreateTime)";
            using (SqlConnection conn = new SqlConnection(connString))
            {
                conn.Open();
                using (SqlCommand dbCommand = new SqlCommand())
                {
                    dbCommand.Connection = conn;
                    dbCommand.CommandText = strSql;
                    dbCommand.Parameters.Clear();
                    dbCommand.Parameters.Add(new SqlParameter("@FPatchName", SqlDbType.NVarChar));
                    dbCommand.Parameters.Add(new SqlParameter("@FPatchVersion", SqlDbType.NVarChar));
                    dbCommand.Parameters.Add(new SqlParameter("@FPatchType", SqlDbType.Int));
                    dbCommand.Parameters.Add(new SqlParameter("@FPatchFile", SqlDbType.Image));
                    dbCommand.Parameters.Add(new SqlParameter("@FCreateTime", SqlDbType.DateTime));

                    dbCommand.Parameters["@FPatchName"].Value = patchName;
                    dbCommand.Parameters["@FPatchVersion"].Value = patchVer;
                    dbCommand.Parameters["@FPatchType"].Value = patchType;
                    dbCommand.Parameters["@FPatchFile"].Value = fileBytes;
                    dbCommand.Parameters["@FCreateTime"].Value = DateTime.Now.ToString();
                    int i = dbCommand.ExecuteNonQuery();
                    return i > 0;
                }
            }
        }


        /// <summary>
        /// 取出补丁文件存成byte[]和文件名，一个文件对应一行记录
        /// </summary>
        /// <param name="patchVer">补丁版本</param>
        /// <returns></returns>
        public DataSet GetPatchFile(string patchVer, string connStr, string servicePack = "", string patchList = "")
        {
            DateTime dt;
            string strSql = string.Empty;
            SqlParameter[] prams = null;
            // A version that does not parse as a date, such as an empty string, falls back to
            // 1900-01-01, so the query returns every type-0 patch for the service pack.
            if (!DateTime.TryParse(patchVer, out dt))
            {
                patchVer = "1900-01-01";
            }
            // servicePack is compared with FPatchVersion and placed in the SQL text, which is why
            // its quotes are doubled.
            string safeServicePack = (servicePack ?? string.Empty).Replace("'", "''");
            if (patchList.Length > 0)
            {
                // The list is comma-separated with a leading comma (",PT1,PT2"); each name is a parameter.
                string[] names = patchList.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                // Example: ",PT1,PT2" gives the names PT1 and PT2, the parameters @FPatchName0 and
                // @FPatchName1, and the clause IN (@FPatchName0,@FPatchName1).
                string[] paramNames = new string[names.Length];
                prams = new SqlParameter[names.Length];
                for (int i = 0; i < names.Length; i++)
                {
                    paramNames[i] = "@FPatchName" + i;
                    prams[i] = new SqlParameter(paramNames[i], SqlDbType.NVarChar) { Value = names[i].Trim() };
                }
                strSql = String.Format(@"SELECT * FROM PatchFile with(nolock) WHERE FPatchName in ({0}) AND FPatchVersion='{1}' AND FPatchType = 0 ORDER BY FPatchVersion desc", string.Join(",", paramNames), safeServicePack);
            }
            else
            {
                // Date mode returns patches oldest first, so a caller that applies them in row
                // order goes from earliest to latest.
                strSql = String.Format(@"SELECT * FROM PatchFile with(nolock) WHERE FCreateTime > '{0}' AND FPatchVersion='{1}' AND FPatchType = 0 ORDER BY FCreateTime asc", patchVer, safeServicePack);
            }
            using (DataBaseHelper dataBaseHelper = new DataBaseHelper(connStr))
            {
                return dataBaseHelper.ExecuteCommandReturn(strSql, prams, "PatchFile");
            }
        }

        /// <summary>
        /// 取出当前补丁服务器的时间
        /// </summary>
        /// <returns></returns>
        public string GetCurrentTime(string connStr)
        {
            // Style 20 formats the server clock as yyyy-mm-dd hh:mi:ss.
            string sql = @"Select CONVERT(varchar(100), GETDATE(), 20) as Time";
            using (DataBaseHelper dataBaseHelper = new DataBaseHelper(connStr))
            {
                // The result is the first cell of the first row.
                return dataBaseHelper.ExecuteCommandReturn(sql, null, "CurrentTime").Tables[0].Rows[0][0].ToString();
            }
        }

        /// <summary>
        /// 保存补丁文件到本地(路径由调用方决定)
        /// </summary>
        /// <param name="saveFileName"></param>
        /// <param name="fileBytes"></param>
        public void SavePatchFile(string saveFileName, byte[] fileBytes)
        {
            // FileMode.Create overwrites any existing file at the path the caller gives.
            using (FileStream fs = new FileStream(saveFileName, FileMode.Create, System.IO.FileAccess.Write))
            {
                using (BinaryWriter bw = new BinaryWriter(fs))
                {
                    bw.Write(fileBytes, 0, fileBytes.Length);
                }
            }
        }
    }
}
