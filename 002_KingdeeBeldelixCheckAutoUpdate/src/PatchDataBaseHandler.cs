/*
 * Stores and retrieves update packages in the SQL Server table PatchFile, whose rows hold a
 * package name, version, type, zip bytes and creation time. The lookup, insert and delete methods
 * all open connections from the static PTconnString. SavePatchFile replaces that string with one
 * derived from a caller's connection string, so those methods target the local PatchFileServer
 * database only until SavePatchFile first runs. Reading a package goes through
 * GetPatchFileServerConnString, then GetPatchFile, and then the row's blob is written to a .zip
 * file on disk.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Kingdee.Beldelix.Plugins.Logs;
using System.IO;

namespace Kingdee.Beldelix.CheckAutoUpdate
{
    public class PatchDataBaseHandler
    {
        /// <summary>
        /// Shared by every method that opens its own connection; it starts as the local default
        /// instance with Windows authentication and is overwritten by SavePatchFile.
        /// </summary>
        private static string PTconnString = "Data Source=.;Initial Catalog=PatchFileServer;Integrated Security=True";
        /// <summary>
        /// Reads the whole file into one buffer sized from the stream length, so the file must fit
        /// in a single array and its length in an Int32.
        /// </summary>
        private static byte[] File2Bytes(string fileName)
        {
            FileStream fileStream = new FileStream(fileName, FileMode.OpenOrCreate, FileAccess.Read);
            byte[] bytes = new byte[fileStream.Length];
            fileStream.Read(bytes, 0, Convert.ToInt32(fileStream.Length));
            fileStream.Close();
            return bytes;
        }

        /// <summary>
        /// 检查更新包是否已存在
        /// </summary>
        public static int CheckPatchVersion(string patchName)
        {
            // The SQL returns 0 when no row has this name and 1 when at least one does.
            int isExists = 0;
            string SQL = @"IF NOT EXISTS (SELECT * FROM PatchFile WHERE FPatchName = @FPatchName)
                               SELECT 0 AS isExists
                           ELSE
                               SELECT 1 AS isExists";
            using (SqlConnection conn = new SqlConnection(PTconnString))
            {
                conn.Open();
                using (SqlCommand cmd = new SqlCommand())
                {
                    cmd.Connection = conn;
                    cmd.CommandText = SQL;
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add(new SqlParameter("@FPatchName", SqlDbType.NVarChar));
                    cmd.Parameters["@FPatchName"].Value = patchName;
                    // Both SELECT branches yield an int literal, so the direct cast holds for
                    // either result.
                    isExists = (int)cmd.ExecuteScalar();
                }
            }
            return isExists;

        }

        /// <summary>
        /// 新增更新数据
        /// </summary>
        public void InsertPatchFile(Tuple<string,string>  para)
        {
            // Item1 supplies both the name and the version, and Item2 is the path of the package
            // file read into FPatchFile.
            string FPatchName = para.Item1;
            string FPatchVersion = para.Item1;
            string fileName=para.Item2;
            // Type 1 is the only type that GetPatchFile selects.
            int FPatchType = 1;
            byte[] FPatchFile = File2Bytes(fileName);
            // The insert is skipped without error when a row with the same version already exists,
            // so running it again for the same Item1 leaves the first row as it was.
            string SQL = @"IF NOT EXISTS (SELECT * FROM PatchFile WHERE FPatchVersion = @FPatchVersion)
                            INSERT INTO PatchFile (FPatchName, FPatchVersion, FPatchType, FPatchFile, FCreateTime) 
                            VALUES  
                            (@FPatchName, @FPatchVersion, @FPatchType, @FPatchFile, @FCreateTime)";

            using (SqlConnection conn = new SqlConnection(PTconnString))
            {
                conn.Open();
                using (SqlCommand cmd = new SqlCommand())
                {
                    cmd.Connection = conn;
                    cmd.CommandText = SQL;
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add(new SqlParameter("@FPatchName", SqlDbType.NVarChar));
                    cmd.Parameters.Add(new SqlParameter("@FPatchVersion", SqlDbType.NVarChar));
                    cmd.Parameters.Add(new SqlParameter("@FPatchType", SqlDbType.Int));
                    cmd.Parameters.Add(new SqlParameter("@FPatchFile", SqlDbType.Image));
                    cmd.Parameters.Add(new SqlParameter("@FCreateTime", SqlDbType.DateTime));
                    cmd.Parameters["@FPatchName"].Value = FPatchName;
                    cmd.Parameters["@FPatchVersion"].Value = FPatchVersion;
                    cmd.Parameters["@FPatchType"].Value = FPatchType;
                    cmd.Parameters["@FPatchFile"].Value = FPatchFile;
                    // Local time, passed as text; GetPatchFile filters and orders rows by this
                    // column.
                    cmd.Parameters["@FCreateTime"].Value = DateTime.Now.ToString();
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// 删除更新数据
        /// </summary>
        public bool DeletePatchFile(string FPatchName)
        {
            // Removes every row with this name; the method returns true when at least one row was
            // deleted and false when none matched.
            string SQL = @"DELETE PatchFile WHERE FPatchName = @FPatchName";

            using (SqlConnection conn = new SqlConnection(PTconnString))
            {
                conn.Open();
                using (SqlCommand cmd = new SqlCommand())
                {
                    cmd.Connection = conn;
                    cmd.CommandText = SQL;
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add(new SqlParameter("@FPatchName", SqlDbType.NVarChar));
                    cmd.Parameters["@FPatchName"].Value = FPatchName;
                    return cmd.ExecuteNonQuery() > 0;
                }
            }
        }

        /// <summary>
        /// GetPatchFile
        /// </summary>
        public DataSet GetPatchFile(string patchVer, string patchServerConn, string ServicePack)
        {
            string strSql = string.Empty;
            DateTime parDate ;
            // A patchVer that does not parse as a date falls back to 1900-01-01, which lets every
            // row pass the time filter; a value that does parse is used as the original string,
            // not as parDate.
            if (!DateTime.TryParse(patchVer,out parDate ))
            {
                patchVer = "1900-01-01";
            }
            // Values are inlined with single quotes doubled, e.g. a'b becomes a''b; a null
            // ServicePack becomes empty and matches only rows with an empty version. The result
            // holds at most the newest type-1 row created after patchVer.
            strSql = string.Format(@"SELECT top 1 * FROM PatchFile WHERE FCreateTime > '{0}' AND FPatchVersion ='{1}' AND FPatchType = 1 ORDER BY FCreateTime desc", patchVer.Replace("'", "''"), (ServicePack ?? string.Empty).Replace("'", "''"));

            using (DataBaseHelper dataHelper = new DataBaseHelper(patchServerConn))
            {
                return dataHelper.ExecuteCommandReturn(strSql, null, "PatchFile");
            }
        }

        /// <summary>
        /// （根据指定时间与版本）保存更新包文件到本地
        /// </summary>
        public bool SavePatchFile(string patchVer, string saveFileName, string connString, out string patchFileName,string ServicePack )
        {
            patchFileName = string.Empty;
            // Replaces the shared connection string, so later calls to CheckPatchVersion,
            // InsertPatchFile and DeletePatchFile also use the derived server.
            PTconnString = GetPatchFileServerConnString(connString);

            DataSet dsPath = GetPatchFile(patchVer, PTconnString, ServicePack);
            // When no row matches, the method returns false, patchFileName stays empty and no file
            // is written.
            if (dsPath != null && dsPath.Tables.Count > 0 && dsPath.Tables[0].Rows.Count > 0)
            {
                DataRow dr = dsPath.Tables[0].Rows[0];
                patchFileName = Convert.ToString(dr["FPatchName"]);

                // Plain concatenation, so saveFileName must end with a path separator: C:\temp\
                // plus P1 gives C:\temp\P1.zip.
                string pathfile = string.Format("{0}{1}{2}", saveFileName, patchFileName, ".zip");
                byte[] buff = null;
                object objBuff = dr["FPatchFile"];
                // A null or DBNull blob still produces a zero-length .zip file and a true result.
                if (objBuff == null || objBuff == DBNull.Value)
                {
                    buff = new byte[0];
                }
                else
                {
                    buff = (byte[])objBuff;
                }

                // FileMode.Create overwrites an existing file with the same name.
                FileStream fsWrite = new FileStream(pathfile, FileMode.Create, FileAccess.Write);
                BinaryWriter bwWrite = new BinaryWriter(fsWrite);
                bwWrite.Write(buff, 0, buff.Length);
                bwWrite.Close();
                fsWrite.Close();

                return true;
            }
            return false;
        }

        /// <summary>
        /// 获取数据库连接字符串，修改其中数据源地址
        /// </summary>
        public string GetPatchFileServerConnString(string connString)
        {
            string patchFileConnString = string.Empty;

            // All trailing semicolons are trimmed first, so the split yields no empty final entry.
            string[] strConnStrings = connString.TrimEnd(';').Split(';');

            Dictionary<string, string> dictConns = new Dictionary<string, string>();
            foreach (string strStr in strConnStrings)
            {
                string[] strs = strStr.Split('=');
                // Only segments with exactly one '=' are kept, so a value containing '=' is
                // dropped; a repeated key makes Dictionary.Add throw.
                if (strs.Length == 2)
                {
                    dictConns.Add(strs[0], strs[1]);
                }
            }

            // Key matching is exact and case-sensitive, so only a key spelled Initial Catalog is
            // redirected to PatchFileServer; a Database key, or a string with no catalog key,
            // keeps its original target.
            if (dictConns.ContainsKey("Initial Catalog"))
            {
                dictConns.Remove("Initial Catalog");
                dictConns.Add("Initial Catalog", "PatchFileServer");
            }

            foreach (var item in dictConns)
            {
                // Each pair is written back with a trailing semicolon in the dictionary's
                // enumeration order, e.g. Data Source=srv;Initial Catalog=AIS; yields Data
                // Source=srv; and Initial Catalog=PatchFileServer; pairs.
                patchFileConnString += string.Format("{0}={1};", item.Key, item.Value);
            }

            return patchFileConnString;
        }
    }
}
