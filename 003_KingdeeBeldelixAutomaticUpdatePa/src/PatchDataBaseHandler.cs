using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;

namespace Kingdee.Beldelix.AutomaticUpdate.Package
{
    /// <summary>
    /// 补丁数据库操作：把补丁包存入本机补丁服务器，供客户端下载
    /// </summary>
    public class PatchDataBaseHandler
    {
        private const string connString = "Data Source=.;Initial Catalog=PatchFileServer;User ID=sa";

        /// <summary>
        /// 向服务器端插入补丁文件数据
        /// </summary>
        /// <param name="para">Item1:补丁名, Item2:管理员密码, Item3:文件全名</param>
        /// <param name="servicePack">产品版本</param>
        /// <param name="patchType">0:补丁 1:升级器自身更新</param>
        public bool InsertPatchFile(Tuple<string, string, string> para, string servicePack, int patchType)
        {
            byte[] fileBytes = File.ReadAllBytes(para.Item3);
            string strSql = @"IF NOT EXISTS (SELECT * FROM PatchFile WHERE FPatchName = @FPatchName AND FPatchVersion = @FPatchVersion)
                            INSERT INTO PatchFile (FPatchName, FPatchVersion, FPatchType, FPatchFile, FCreateTime) 
                            VALUES  
                            (@FPatchName, @FPatchVersion, @FPatchType, @FPatchFile, @FCreateTime)";
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(connString);
            builder.Password = para.Item2;
            using (SqlConnection conn = new SqlConnection(builder.ConnectionString))
            {
                conn.Open();
                using (SqlCommand dbCommand = new SqlCommand(strSql, conn))
                {
                    dbCommand.Parameters.Add("@FPatchName", SqlDbType.NVarChar).Value = para.Item1;
                    dbCommand.Parameters.Add("@FPatchVersion", SqlDbType.NVarChar).Value = servicePack;
                    dbCommand.Parameters.Add("@FPatchType", SqlDbType.Int).Value = patchType;
                    dbCommand.Parameters.Add("@FPatchFile", SqlDbType.Image).Value = fileBytes;
                    dbCommand.Parameters.Add("@FCreateTime", SqlDbType.DateTime).Value = DateTime.Now;
                    return dbCommand.ExecuteNonQuery() > 0;
                }
            }
        }
    }
}
