/*
 * Wraps one SQL Server connection for running text commands and stored procedures. Each execute
 * method opens the connection lazily through Open and builds a command or data adapter with the
 * caller's parameters plus a trailing "ReturnValue" parameter. It then runs the command and closes
 * the connection in a finally block, so one connection object is reused but left closed between
 * calls. Errors are logged and turned into -1 or a possibly empty DataSet instead of being thrown.
 * Dispose drops the connection so the next Open creates a new one.
 */
using Kingdee.Beldelix.Plugins.Logs;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace Kingdee.Beldelix.CheckAutoUpdate
{
    /// <summary>
    /// 数据库连接相关
    /// </summary>
    public class DataBaseHelper : IDisposable
    {
        /// <summary>
        /// SQL链接
        /// </summary>
        private SqlConnection connection;
        /// <summary>
        /// 链接字符穿
        /// </summary>
        private string connectionstring;
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="strConnection">链接字符串</param>
        public DataBaseHelper(string strConnection)
        {
            // Only stores the string; no connection is made until the first command runs.
            this.connectionstring = strConnection;
        }
        /// <summary>
        /// 打开链接
        /// </summary>
        private void Open()
        {
            // First use creates and opens the connection; later calls reopen the same object after
            // Close.
            if (this.connection == null)
            {
                this.connection = new SqlConnection(this.connectionstring);
                this.connection.Open();
                // The connection was just opened, so the state check below is skipped.
                return;
            }
            // Only a Closed connection is reopened; a connection in any other state is used as it
            // is.
            if (this.connection.State == ConnectionState.Closed)
            {
                this.connection.Open();
            }
        }
        /// <summary>
        /// 关闭链接
        /// </summary>
        public void Close()
        {
            if (this.connection != null)
            {
                // Close keeps the object so Open can reopen it, while Dispose drops it.
                this.connection.Close();
            }
        }
        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            if (this.connection != null)
            {
                this.connection.Dispose();
                // Clearing the field makes a later Open build a fresh connection instead of
                // touching a disposed one.
                this.connection = null;
            }
        }
        /// <summary>
        /// 创建输入参数
        /// </summary>
        /// <param name="ParamName"></param>
        /// <param name="DbType"></param>
        /// <param name="Size"></param>
        /// <param name="Value"></param>
        /// <returns>SQL参数</returns>
        public SqlParameter MakeInParam(string ParamName, SqlDbType DbType, int Size, object Value)
        {
            // Shortcut for MakeParam with the direction fixed to Input.
            return this.MakeParam(ParamName, DbType, Size, ParameterDirection.Input, Value);
        }
        /// <summary>
        /// 创建参数
        /// </summary>
        /// <param name="ParamName"></param>
        /// <param name="DbType"></param>
        /// <param name="Size"></param>
        /// <param name="Direction"></param>
        /// <param name="Value"></param>
        /// <returns></returns>
        public SqlParameter MakeParam(string ParamName, SqlDbType DbType, int Size, ParameterDirection Direction, object Value)
        {
            SqlParameter param;
            // A Size of zero or less leaves the size unset. For example, NVarChar with 50 limits
            // the parameter to 50 characters.
            if (Size > 0)
            {
                param = new SqlParameter(ParamName, DbType, Size);
            }
            else
            {
                param = new SqlParameter(ParamName, DbType);
            }
            param.Direction = Direction;
            // The value is assigned in every case except an Output parameter whose value is null.
            if (Direction != ParameterDirection.Output || Value != null)
            {
                param.Value = Value;
            }
            return param;
        }

        /// <summary>
        /// 执行SQL语句命令
        /// </summary>
        /// <param name="procName">命令文本</param>
        /// <param name="prams">查询参数集合</param>
        /// <returns>执行状态</returns>
        public int ExecuteCommand(string procName, SqlParameter[] prams)
        {
            try
            {
                // CreateCommand opens the connection and appends the ReturnValue parameter.
                SqlCommand cmd = CreateCommand(procName, prams);
                cmd.ExecuteNonQuery();
                // Reads the status back by the exact name used in CreateCommand. If ReturnValue
                // holds no integer, the cast throws and the method returns -1.
                return (int)cmd.Parameters["ReturnValue"].Value;
            }
            catch(Exception ex)
            {
                LogHandler.Log(ex.ToString());
                return -1;
            }
            finally
            {
                // The connection is closed after every call, whether it succeeded or failed.
                this.Close();
            }
        }
        /// <summary>
        /// 执行SQL语句命令
        /// </summary>
        /// <param name="procName">命令文本</param>
        /// <returns>执行状态</returns>
        public int ExecuteCommand(string procName)
        {
            try
            {
                this.Open();
                // No parameters and no ReturnValue are used here, so any run without an exception
                // reports 1.
                new SqlCommand(procName, this.connection).ExecuteNonQuery();
                return 1;
            }
            catch (Exception ex)
            {
                LogHandler.Log(ex.ToString());
                return -1;
            }
            finally
            {
                this.Close();
            }
        }
        /// <summary>
        /// 执行SQL语句命令
        /// </summary>
        /// <param name="procName">命令文本</param>
        /// <param name="prams">查询参数集合</param>
        /// <param name="tbName">返回表名</param>
        /// <returns></returns>
        public DataSet ExecuteCommandReturn(string procName, SqlParameter[] prams, string tbName)
        {
            DataSet ds = new DataSet();
            try
            {
                // Fill loads the rows into a table named tbName inside the DataSet.
                this.CreateDataAdapter(procName, prams).Fill(ds, tbName);
                return ds;
            }
            catch (Exception ex)
            {
                LogHandler.Log(ex.ToString());
                // On failure the same DataSet is still returned, so callers have to check for the
                // table rather than expect an exception.
                return ds;
            }
            finally
            {
                this.Close();
            }
        }
        /// <summary>
        /// 调用存储过程
        /// </summary>
        /// <param name="procName">存储过程名称</param>
        /// <param name="prams">存储过程参数</param>
        /// <returns>执行状态</returns>
        public int ExecuteProc(string procName, SqlParameter[] prams)
        {
            try
            {
                SqlCommand cmd = CreateCommandProc(procName, prams);
                cmd.ExecuteNonQuery();
                // Same read-back as ExecuteCommand, but it receives the procedure's RETURN status;
                // a missing integer again yields -1.
                return (int)cmd.Parameters["ReturnValue"].Value;
            }
            catch(Exception ex)
            {
                LogHandler.Log(ex.ToString());
                return -1;
            }
            finally
            {
                this.Close();
            }
        }
        /// <summary>
        /// 调用存储过程
        /// </summary>
        /// <param name="procName">存储过程名称</param>
        /// <param name="prams">存储过程参数</param>
        /// <param name="tbName">返回表名</param>
        /// <returns></returns>
        public DataSet ExecuteProcReturn(string procName, SqlParameter[] prams, string tbName)
        {
            DataSet ds = new DataSet();
            try
            {
                // Fill runs the stored procedure and loads its result set into a table named
                // tbName.
                this.CreateDataAdapterProc(procName, prams).Fill(ds, tbName);
                return ds;
            }
            catch (Exception ex)
            {
                LogHandler.Log(ex.ToString());
                return ds;
            }
            finally
            {
                this.Close();
            }
        }
        /// <summary>
        /// 创建SQL data adapter
        /// </summary>
        /// <param name="procName">SQL命令文本</param>
        /// <param name="prams">SQL参数集合</param>
        /// <returns></returns>
        private SqlDataAdapter CreateDataAdapter(string procName, SqlParameter[] prams)
        {
            this.Open();
            SqlDataAdapter dataAdapter = new SqlDataAdapter(procName, this.connection);
            // In text mode procName is executed as SQL text, exactly as written.
            dataAdapter.SelectCommand.CommandType = CommandType.Text;
            if (prams != null)
            {
                dataAdapter.SelectCommand.Parameters.AddRange(prams);
            }
            // Added under the same name as in the command builders, although neither DataSet
            // method reads it back.
            dataAdapter.SelectCommand.Parameters.Add(new SqlParameter("ReturnValue", SqlDbType.Int, 5, ParameterDirection.ReturnValue, false, 0, 0, string.Empty, DataRowVersion.Default, null));
            return dataAdapter;
        }
        /// <summary>
        /// 创建SQL data adapter
        /// </summary>
        /// <param name="procName">SQL命令文本</param>
        /// <param name="prams">SQL参数集合</param>
        /// <returns></returns>
        private SqlDataAdapter CreateDataAdapterProc(string procName, SqlParameter[] prams)
        {
            this.Open();
            SqlDataAdapter dataAdapter = new SqlDataAdapter(procName, this.connection);
            // In stored-procedure mode procName is the procedure's name and parameters bind by
            // their names.
            dataAdapter.SelectCommand.CommandType = CommandType.StoredProcedure;
            if (prams != null)
            {
                dataAdapter.SelectCommand.Parameters.AddRange(prams);
            }
            dataAdapter.SelectCommand.Parameters.Add(new SqlParameter("ReturnValue", SqlDbType.Int, 5, ParameterDirection.ReturnValue, false, 0, 0, string.Empty, DataRowVersion.Default, null));
            return dataAdapter;
        }
        /// <summary>
        /// 创建SQL Command
        /// </summary>
        /// <param name="procName">SQL命令文本</param>
        /// <param name="prams">SQL参数集合</param>
        /// <returns></returns>
        private SqlCommand CreateCommand(string procName, SqlParameter[] prams)
        {
            this.Open();
            SqlCommand command = new SqlCommand(procName, this.connection);
            command.CommandType = CommandType.Text;
            if (prams != null)
            {
                command.Parameters.AddRange(prams);
            }
            // Appended after the caller's parameters; ExecuteCommand looks it up by the name
            // "ReturnValue".
            command.Parameters.Add(new SqlParameter("ReturnValue", SqlDbType.Int, 5, ParameterDirection.ReturnValue, false, 0, 0, string.Empty, DataRowVersion.Default, null));
            return command;
        }
        /// <summary>
        /// 创建SQL Command
        /// </summary>
        /// <param name="procName">存储过程</param>
        /// <param name="prams">存储过程参数</param>
        /// <returns></returns>
        private SqlCommand CreateCommandProc(string procName, SqlParameter[] prams)
        {
            this.Open();
            SqlCommand command = new SqlCommand(procName, this.connection);
            // Same as CreateCommand except in stored-procedure mode, so ReturnValue receives the
            // procedure's RETURN status.
            command.CommandType = CommandType.StoredProcedure;
            if (prams != null)
            {
                command.Parameters.AddRange(prams);
            }
            command.Parameters.Add(new SqlParameter("ReturnValue", SqlDbType.Int, 5, ParameterDirection.ReturnValue, false, 0, 0, string.Empty, DataRowVersion.Default, null));
            return command;
        }
    }
}
