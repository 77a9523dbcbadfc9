/*
 * Wraps one SQL Server connection for running text commands and stored procedures, filling
 * DataSets and building parameters. Each public execute method opens the shared connection lazily
 * through Open, builds its command or adapter with one of the private Create methods, and closes
 * the connection in a finally block. The same instance can therefore run many calls one after
 * another, and Dispose ends it for good. Failures are not thrown to the caller: the exception text
 * goes to WriteLog, and the caller gets -1, an empty string or the DataSet as far as it was
 * filled.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Windows.Forms;

namespace Kingdee.Beldelix.AutomaticUpdate.Package
{
    public class DataBaseHelper : IDisposable
    {

        /// <summary>
        /// 数据库连接对象
        /// </summary>
        private SqlConnection connection;

        /// <summary>
        /// 数据库连接字符串
        /// </summary>
        private string connectionstring;

        /// <summary>
        /// Optional log target; when it is null, WriteLog shows each error in a message box
        /// instead.
        /// </summary>
        private LiveUpdate liveUpdate;


        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="strConnection">连接字符串</param>
        public DataBaseHelper(string strConnection)
        {
            // Without a LiveUpdate, every error logged by this instance appears as a message box.
            this.connectionstring = strConnection;
        }

        /// <summary>
        /// Gives WriteLog a LiveUpdate, so errors go to its WriteString rather than to a dialog.
        /// </summary>
        public DataBaseHelper(string strConnection, LiveUpdate liveUpdate)
        {
            this.connectionstring = strConnection;
            this.liveUpdate = liveUpdate;
        }

        /// <summary>
        /// 打开数据库连接
        /// </summary>
        private void Open()
        {
            // The connection is built once from the constructor's string; later calls reuse it and
            // reopen it only when Close has left it Closed, while any other state is left as it
            // is.
            if (this.connection == null)
            {
                this.connection = new SqlConnection(this.connectionstring);
                this.connection.Open();
            }
            else if (this.connection.State == ConnectionState.Closed)
            {
                this.connection.Open();
            }
        }

        /// <summary>
        /// 关闭数据库连接
        /// </summary>
        public void Close()
        {
            // Close keeps the object so Open can reopen it; each execute method calls this in its
            // finally block.
            if (this.connection != null)
                this.connection.Close();
        }

        /// <summary>
        /// 销毁数据库对象
        /// </summary>
        public void Dispose()
        {
            // Setting the field to null after Dispose makes a later Open build a fresh connection
            // instead of reusing a disposed one.
            if (this.connection != null)
            {
                this.connection.Dispose();
                this.connection = null;
            }
        }

        #region 创建SQLParameter

        /// <summary>
        /// 创建输入参数
        /// </summary>
        /// <param name="ParamName">参数名称</param>
        /// <param name="DbType">参数类型</param>
        /// <param name="Size">参数大小</param>
        /// <param name="Value">参数值</param>
        /// <returns>SqlParameter参数</returns>
        public SqlParameter MakeInParam(string ParamName, SqlDbType DbType, int Size, object Value)
        {
            // Size follows MakeParam's rule, so 0 or less gives an unsized parameter.
            return MakeParam(ParamName, DbType, Size, ParameterDirection.Input, Value);
        }

        /// <summary>
        /// 创建参数
        /// </summary>
        /// <param name="ParamName">参数名称</param>
        /// <param name="DbType">参数类型</param>
        /// <param name="Size">参数大小</param>
        /// <param name="Direction">方向</param>
        /// <param name="Value">参数值</param>
        /// <returns>SqlParameter参数</returns>
        public SqlParameter MakeParam(string ParamName, SqlDbType DbType, Int32 Size, ParameterDirection Direction, object Value)
        {
            SqlParameter param;

            // Size is used only when positive: Size 50 on NVarChar gives a 50-character parameter,
            // and Size 0 leaves the size to the provider.
            if (Size > 0)
                param = new SqlParameter(ParamName, DbType, Size);
            else
                param = new SqlParameter(ParamName, DbType);

            param.Direction = Direction;
            // An output parameter with a null value gets no Value at all; every other combination
            // keeps the value it was given, null included.
            if (!(Direction == ParameterDirection.Output && Value == null))
                param.Value = Value;

            return param;
        }

        #endregion

        #region 执行查询

        /// <summary>
        /// 根据参数执行查询(直接执行SQL)
        /// </summary>
        /// <param name="procName">查询语句</param>
        /// <param name="prams">参数</param>
        /// <returns>返回是否成功</returns>
        public int ExecuteCommand(string procName, SqlParameter[] prams)
        {
            // The result is the ReturnValue parameter that CreateCommand adds. If the batch leaves
            // no int in it, the unboxing throws, and the catch logs that and returns -1 like any
            // other failure.
            try
            {
                //创建command对象
                SqlCommand cmd = CreateCommand(procName, prams);
                cmd.ExecuteNonQuery();
                return (int)cmd.Parameters["ReturnValue"].Value;

            }
            catch (Exception ex)
            {
                WriteLog(ex.ToString());
                return -1;
            }
            finally
            {
                // This runs on success and on failure, so the next call always finds a closed
                // connection and Open reopens it.
                this.Close();
            }
        }

        /// <summary>
        /// 根据参数执行查询(直接执行SQL)
        /// </summary>
        /// <param name="procName">查询语句</param>
        /// <returns>返回是否成功</returns>
        public int ExecuteCommand(string procName)
        {
            try
            {
                // Unlike the overload that takes parameters, this builds the command inline, adds
                // no ReturnValue parameter and reports 1 for any run that completes, whatever the
                // row count.
                Open();
                //创建command对象
                SqlCommand cmd = new SqlCommand(procName, this.connection);
                cmd.ExecuteNonQuery();
                return 1;

            }
            catch (Exception ex)
            {
                WriteLog(ex.ToString());
                return -1;
            }
            finally
            {
                this.Close();
            }
        }

        /// <summary>
        /// 根据参数执行查询(直接执行SQL)
        /// </summary>
        /// <param name="procName">查询语句</param>
        /// <returns>返回是否成功</returns>
        public string ExecuteCommandGetValue(string procName)
        {
            try
            {
                Open();
                //创建command对象
                SqlCommand cmd = new SqlCommand(procName, this.connection);
                SqlDataReader myReader = cmd.ExecuteReader();
                // The first column of the first row. Convert.ToString yields an empty string for a
                // DBNull value, and no row gives one too, so an empty result and a failure look the
                // same to the caller.
                string value = myReader.Read() ? Convert.ToString(myReader.GetValue(0)) : string.Empty;
                myReader.Close();
                return value;

            }
            catch (Exception ex)
            {
                WriteLog(ex.ToString());
                return string.Empty;
            }
            finally
            {
                this.Close();
            }
        }

        /// <summary>
        /// 根据参数执行查询 (直接执行SQL)
        /// </summary>
        /// <param name="procName">查询语句</param>
        /// <param name="prams">参数</param>
        /// <param name="tbName">表名</param>
        /// <returns>返回值</returns>
        public DataSet ExecuteCommandReturn(string procName, SqlParameter[] prams,
            string tbName)
        {
            // Created before the try so that the catch can return it; after an error the caller
            // gets a DataSet holding whatever Fill added, possibly nothing, rather than null.
            DataSet dsresult = new DataSet();
            try
            {
                //创建dataadapter类
                SqlDataAdapter dataadapter = CreateDataAdapter(procName, prams);
                // Fill names the first result table tbName, and further result sets become
                // tbName1, tbName2 and so on; for example "T" and two result sets give tables T
                // and T1.
                dataadapter.Fill(dsresult, tbName);
                return dsresult;
            }
            catch (Exception ex)
            {
                WriteLog(ex.ToString());
                return dsresult;
            }
            finally
            {
                this.Close();
            }
        }

        /// <summary>
        /// 根据参数执行存储过程，不返回任何内容.
        /// </summary>
        /// <param name="procName">存储过程名称</param>
        /// <param name="prams">参数</param>
        /// <returns>返回是否成功</returns>
        public int ExecuteProc(string procName, SqlParameter[] prams)
        {
            try
            {
                //创建command对象
                SqlCommand cmd = this.CreateCommandProc(procName, prams);
                cmd.ExecuteNonQuery();
                return (int)cmd.Parameters["ReturnValue"].Value;
            }
            catch (Exception ex)
            {
                WriteLog(ex.ToString());
                return -1;
            }
            finally
            {
                this.Close();
            }
        }

        /// <summary>
        /// 根据参数执行存储过程，并返回指定的表.
        /// </summary>
        /// <param name="procName">存储过程名称</param>
        /// <param name="prams">参数</param>
        /// <param name="tbName">返回的表名</param>
        /// <returns>结果表</returns>
        public DataSet ExecuteProcReturn(string procName, SqlParameter[] prams, string tbName)
        {
            // The same failure rule applies as in ExecuteCommandReturn: after an error the DataSet
            // is still returned, empty or partly filled.
            DataSet dsresult = new DataSet();
            try
            {
                //创建dataadapter类
                SqlDataAdapter dataadapter = this.CreateDataAdapterProc(procName, prams);
                dataadapter.Fill(dsresult, tbName);
                return dsresult;
            }
            catch (Exception ex)
            {
                WriteLog(ex.ToString());
                return dsresult;
            }
            finally
            {
                this.Close();
            }
        }

        #endregion

        #region 创建指定类型对象

        /// <summary>
        /// 创建DataAdapter对象
        /// </summary>
        /// <param name="procName">命令（语句或存储过程名称）</param>
        /// <param name="prams">参数</param>
        /// <returns>SqlDataAdapter类型</returns>
        private SqlDataAdapter CreateDataAdapter(string procName, SqlParameter[] prams)
        {
            // The connection is opened before the adapter is built, so Fill finds it open and
            // leaves it open, and the caller's finally closes it.
            Open();
            SqlDataAdapter dataadapter = new SqlDataAdapter(procName, this.connection);
            dataadapter.SelectCommand.CommandType = CommandType.Text;
            if (prams != null)
            {
                // A SqlParameter can belong to only one parameter collection, so a parameter array
                // cannot be added to a second command while the first one still holds it.
                foreach (SqlParameter parameter in prams)
                    dataadapter.SelectCommand.Parameters.Add(parameter);
            }
            // Every command built here also gets an int parameter named ReturnValue with
            // ReturnValue direction; ExecuteCommand and ExecuteProc read it back by this exact
            // name.
            dataadapter.SelectCommand.Parameters.Add(new SqlParameter("ReturnValue",
                SqlDbType.Int, 5, ParameterDirection.ReturnValue, false, 0, 0, string.Empty,
                DataRowVersion.Default, null));
            return dataadapter;
        }

        /// <summary>
        /// 创建DataAdapter对象
        /// </summary>
        /// <param name="procName">存储过程名称</param>
        /// <param name="prams">参数</param>
        /// <returns>SqlDataAdapter类型</returns>
        private SqlDataAdapter CreateDataAdapterProc(string procName, SqlParameter[] prams)
        {
            Open();
            SqlDataAdapter dataadapter = new SqlDataAdapter(procName, this.connection);
            // This differs from CreateDataAdapter only in the command type, so procName must be a
            // procedure name, not SQL text.
            dataadapter.SelectCommand.CommandType = CommandType.StoredProcedure;
            if (prams != null)
            {
                foreach (SqlParameter parameter in prams)
                    dataadapter.SelectCommand.Parameters.Add(parameter);
            }
            dataadapter.SelectCommand.Parameters.Add(new SqlParameter("ReturnValue",
                SqlDbType.Int, 5, ParameterDirection.ReturnValue, false, 0, 0, string.Empty,
                DataRowVersion.Default, null));
            return dataadapter;
        }

        /// <summary>
        /// 创建Command对象
        /// </summary>
        /// <param name="procName">命令（语句或存储过程名称）</param>
        /// <param name="prams">参数</param>
        /// <returns>SqlCommand类型</returns>
        private SqlCommand CreateCommand(string procName, SqlParameter[] prams)
        {
            Open();
            SqlCommand cmd = new SqlCommand(procName, this.connection);
            // Text type: procName is run as SQL, and ReturnValue receives a value only if the
            // batch itself returns one.
            cmd.CommandType = CommandType.Text;
            if (prams != null)
            {
                foreach (SqlParameter parameter in prams)
                    cmd.Parameters.Add(parameter);
            }
            cmd.Parameters.Add(new SqlParameter("ReturnValue",
                SqlDbType.Int, 5, ParameterDirection.ReturnValue, false, 0, 0, string.Empty,
                DataRowVersion.Default, null));
            return cmd;
        }

        /// <summary>
        /// 创建Command对象
        /// </summary>
        /// <param name="procName">存储过程名称</param>
        /// <param name="prams">参数</param>
        /// <returns>SqlCommand类型</returns>
        private SqlCommand CreateCommandProc(string procName, SqlParameter[] prams)
        {
            Open();
            SqlCommand cmd = new SqlCommand(procName, this.connection);
            // StoredProcedure type, used by ExecuteProc, so the ReturnValue parameter gets the
            // procedure's RETURN result.
            cmd.CommandType = CommandType.StoredProcedure;
            if (prams != null)
            {
                foreach (SqlParameter parameter in prams)
                    cmd.Parameters.Add(parameter);
            }
            cmd.Parameters.Add(new SqlParameter("ReturnValue",
                SqlDbType.Int, 5, ParameterDirection.ReturnValue, false, 0, 0, string.Empty,
                DataRowVersion.Default, null));
            return cmd;
        }
        #endregion
        #region 写日志文件 私有方法
        private void WriteLog(string log)
        {
            // When a LiveUpdate was given, errors go to its WriteString; otherwise a modal message
            // box blocks the calling thread until it is dismissed.
            if (liveUpdate != null)
            {
                liveUpdate.WriteString(log);
            }
            else
            {
                MessageBox.Show(log);
            }
        }

        #endregion
    }
}
