/*
 * Runs SQL Server commands over one connection that is created lazily and reused. Each Execute
 * method calls a Create helper that opens the connection, runs the text or stored procedure, and
 * closes the connection in finally. So the connection is reopened for every call, while the
 * SqlConnection object lives until Dispose. Failures are logged, not thrown: scalar methods return
 * -1 and DataSet methods return whatever was filled.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Kingdee.Beldelix.Plugins.Logs;

namespace Kingdee.Beldelix.AutomaticUpdates.Utility
{
    public class DataBaseHelper : IDisposable
    {
        /// <summary>
        /// Created on the first Open and reused after Close. It is set to null by Dispose, so a
        /// later call builds a new one from connectionstring.
        /// </summary>
        private SqlConnection connection;
        private string connectionstring;

        public DataBaseHelper(string strConnection)
        {
            this.connectionstring = strConnection;
        }

        /// <summary>
        /// Creates and opens the connection when none exists, or reopens it when it is Closed. In
        /// any other state it is left as is.
        /// </summary>
        private void Open()
        {
            if (connection == null)
            {
                connection = new SqlConnection(connectionstring);
                connection.Open();
            }
            else if (connection.State == System.Data.ConnectionState.Closed)
            {
                connection.Open();
            }
        }

        /// <summary>
        /// Closes but keeps the object for the next Open. Dispose is what releases it.
        /// </summary>
        public void Close()
        {
            if (connection != null)
                connection.Close();
        }

        public void Dispose()
        {
            if (connection != null)
            {
                connection.Dispose();
                connection = null;
            }
        }

        public SqlParameter MakeInParam(string ParamName, SqlDbType DbType, int Size, object Value)
        {
            return MakeParam(ParamName, DbType, Size, ParameterDirection.Input, Value);
        }

        public SqlParameter MakeParam(string ParamName, SqlDbType DbType, int Size, ParameterDirection Direction, object Value)
        {
            SqlParameter param;

            // A Size of zero or less omits the size argument and uses the constructor without one.
            if (Size > 0)
                param = new SqlParameter(ParamName, DbType, Size);
            else
                param = new SqlParameter(ParamName, DbType);

            param.Direction = Direction;
            // An output parameter with a null Value is left unset. Any other direction gets Value
            // assigned, including null.
            if (!(Direction == ParameterDirection.Output && Value == null))
                param.Value = Value;
            return param;
        }

        /// <summary>
        /// Runs procName as command text with the given parameters plus an appended ReturnValue
        /// parameter.
        /// </summary>
        public int ExecuteCommand(string procName, SqlParameter[] prams)
        {
            try
            {
                SqlCommand cmd = CreateCommand(procName, prams);
                cmd.ExecuteNonQuery();
                // The unboxing cast throws if ReturnValue holds null or a non-int value. That
                // lands in the catch and returns -1.
                return (int)cmd.Parameters["ReturnValue"].Value;
            }
            catch (Exception e)
            {
                LogHandler.Log(e.ToString());
                return -1;
            }
            finally
            {
                Close();
            }
        }

        /// <summary>
        /// Adds no parameters and no ReturnValue, and the command type stays at its Text default. 1
        /// means the command ran without an exception, not a row count.
        /// </summary>
        public int ExecuteCommand(string procName)
        {
            try
            {
                Open();
                SqlCommand cmd = new SqlCommand(procName, connection);
                cmd.ExecuteNonQuery();
            
                return 1;
            }
            catch (Exception e)
            {
                LogHandler.Log(e.ToString());
                return -1;
            }
            finally
            {
                Close();
            }
        }

        /// <summary>
        /// 执行带有返回值存储过程/单条SQL语句
        /// </summary>
        /// <param name="procName">存储过程名/SQL语句</param>
        /// <param name="prams">存储过程参数队列【可为空】</param>
        /// <param name="tbName">返回表名</param>
        /// <returns></returns>
        public DataSet ExecuteCommandReturn(string procName, SqlParameter[] prams, string tbName)
        {
            // Created before the try so callers always get a DataSet: filled on success, and empty
            // or partly filled on failure.
            DataSet ds = new DataSet();

            try
            {
                SqlDataAdapter adapter = CreateDataAdapter(procName, prams);

                // Fill leaves an already-open connection open, which is why finally calls Close.
                // tbName becomes the name of the filled table.
                adapter.Fill(ds, tbName);
                return ds;
            }
            catch (Exception e)
            {
                LogHandler.Log(e.ToString());
                return ds;
            }
            finally
            {
                Close();
            }
        }

        /// <summary>
        /// 执行带有返回值系统存储过程
        /// </summary>
        /// <param name="procName">存储过程名</param>
        /// <param name="prams">存储过程参数队列【可为空】</param>
        /// <returns></returns>
        public int ExecuteProc(string procName, SqlParameter[] prams)
        {
            try
            {
                SqlCommand cmd = CreateCommandProc(procName, prams);
                cmd.ExecuteNonQuery();
                return (int)cmd.Parameters["ReturnValue"].Value;
            }
            catch (Exception e)
            {
                LogHandler.Log(e.ToString());
                return -1;
            }
            finally
            {
                Close();
            }
        }

        /// <summary>
        /// 执行带有返回值存储过程
        /// </summary>
        /// <param name="procName">存储过程名</param>
        /// <param name="prams">存储过程参数队列【可为空】</param>
        /// <param name="tbName">返回表名</param>
        /// <returns></returns>
        public DataSet ExecuteProcReturn(string procName, SqlParameter[] prams, string tbName)
        {
            // Same contract as ExecuteCommandReturn, except that procName is a stored procedure.
            DataSet ds = new DataSet();

            try
            {
                SqlDataAdapter adapter = CreateDataAdapterProc(procName, prams);

                adapter.Fill(ds, tbName);
                return ds;
            }
            catch (Exception ex)
            {
                LogHandler.Log(ex.ToString());
                return ds;
            }
            finally
            {
                Close();
            }
        }

        /// <summary>
        /// CreateDataAdapter
        /// </summary>
        /// <param name="procName">procName</param>
        /// <param name="prams">prams</param>
        /// <returns>SqlDataAdapter</returns>
        private SqlDataAdapter CreateDataAdapter(string procName, SqlParameter[] prams)
        {
            // Opens the connection before the adapter is built. The Create helpers differ only in
            // adapter versus command and in Text versus StoredProcedure.
            Open();
            SqlDataAdapter sda = new SqlDataAdapter(procName, connection);
            sda.SelectCommand.CommandType = CommandType.Text;
            if (prams != null)
            {
                // An SqlParameter can belong to only one parameter collection. Passing the same
                // array again to a later call, without new parameter objects, throws, and that
                // error is caught and logged.
                sda.SelectCommand.Parameters.AddRange(prams);
            }
            // Appended after the caller's parameters. The Execute methods look it up by the name
            // "ReturnValue", without '@'.
            sda.SelectCommand.Parameters.Add(new SqlParameter("ReturnValue", SqlDbType.Int, 5, ParameterDirection.ReturnValue, false, 0, 0, string.Empty, DataRowVersion.Default, null));
            return sda;
        }

        /// <summary>
        /// CreateDataAdapter
        /// </summary>
        /// <param name="procName">procName</param>
        /// <param name="prams">prams</param>
        /// <returns>SqlDataAdapter</returns>
        private SqlDataAdapter CreateDataAdapterProc(string procName, SqlParameter[] prams)
        {
            Open();
            SqlDataAdapter sda = new SqlDataAdapter(procName, connection);
            sda.SelectCommand.CommandType = CommandType.StoredProcedure;
            if (prams != null)
            {
                sda.SelectCommand.Parameters.AddRange(prams);
            }
            sda.SelectCommand.Parameters.Add(new SqlParameter("ReturnValue", SqlDbType.Int, 5, ParameterDirection.ReturnValue, false, 0, 0, string.Empty, DataRowVersion.Default, null));
            return sda;
        }

        /// <summary>
        /// CreateCommand
        /// </summary>
        /// <param name="procName">procName</param>
        /// <param name="prams">prams</param>
        /// <returns>SqlCommand</returns>
        private SqlCommand CreateCommand(string procName, SqlParameter[] prams)
        {
            Open();
            SqlCommand cmd = new SqlCommand(procName, connection);
            cmd.CommandType = CommandType.Text;
            if (prams != null)
            {
                foreach (SqlParameter parameter in prams)
                    cmd.Parameters.Add(parameter);
            }
            // Same ReturnValue parameter as in the adapter helpers. ExecuteCommand reads it after
            // ExecuteNonQuery.
            cmd.Parameters.Add(new SqlParameter("ReturnValue", SqlDbType.Int, 5, ParameterDirection.ReturnValue, false, 0, 0, string.Empty, DataRowVersion.Default, null));
            return cmd;
        }
        /// <summary>
        /// CreateCommand
        /// </summary>
        /// <param name="procName">procName</param>
        /// <param name="prams">prams</param>
        /// <returns>SqlCommand</returns>
        private SqlCommand CreateCommandProc(string procName, SqlParameter[] prams)
        {
            Open();
            SqlCommand cmd = new SqlCommand(procName, connection);
            cmd.CommandType = CommandType.StoredProcedure;
            if (prams != null)
            {
                foreach (SqlParameter parameter in prams)
                    cmd.Parameters.Add(parameter);
            }
            // For stored procedures, this parameter receives the procedure's RETURN value, which
            // ExecuteProc unboxes as int.
            cmd.Parameters.Add(new SqlParameter("ReturnValue", SqlDbType.Int, 5, ParameterDirection.ReturnValue, false, 0, 0, string.Empty, DataRowVersion.Default, null));
            return cmd;
        }
    }

}
