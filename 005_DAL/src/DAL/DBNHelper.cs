/*
 * Runs SQL against one connection string through the ADO.NET provider factory named by Provider.
 * Each call builds a fresh connection and command, prepares them with DBHelper.PrepareCommand, and
 * closes them with DBHelper.DBConnClose in finally. Batch writes share one transaction, and single
 * writes rethrow with the SQL and parameter values in the message. Reads and scalars go through
 * Run, which logs the details and throws a generic message.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace CyriFen
{
    /// <summary>
    /// 指定连接的数据库操作类 (DBHelper.DBNList 中的每个库一个)
    /// </summary>
    public class DBNHelper
    {
        public string Provider;

        public string Connstring;

        public DBNHelper(string provider, string connstring)
        {
            Provider = provider;
            Connstring = connstring;
        }

        /// <summary>
        /// 得到数据库连接Provider工厂
        /// </summary>
        public DbProviderFactory DbProvier
        {
            get
            {
                // The factory is looked up by its invariant name on every access; a name that is
                // not registered makes GetFactory throw.
                return DbProviderFactories.GetFactory(Provider);
            }
        }

        private IDbConnection Connection
        {
            get
            {
                // Each access creates a new connection object that is not yet opened, so a caller
                // must keep the returned reference in order to close that same connection.
                IDbConnection conn = DbProvier.CreateConnection();
                conn.ConnectionString = Connstring;
                return conn;
            }
        }

        private static string ParameterString(IDbDataParameter[] SQLParameters)
        {
            string str = "";
            if (SQLParameters != null)
            {
                foreach (IDbDataParameter p in SQLParameters)
                {
                    // Builds a suffix such as ",@id:5,@name:abc" for error and log text; a null
                    // array gives "".
                    str += "," + p.ParameterName + ":" + p.Value;
                }
            }
            return str;
        }

        /// <summary>
        /// 带事务执行SQL并返回行数
        /// </summary>
        public int ExecuteNonQuery(List<string> SqlCommondList, List<IDbDataParameter[]> SQLParameterList)
        {
            int affectRows = 0;
            IDbConnection conn = Connection;
            IDbCommand cmd = DbProvier.CreateCommand();
            IDbTransaction trans = null;
            try
            {
                conn.Open();
                // All statements share one transaction, so a failure in any of them rolls back the
                // earlier ones as well.
                trans = conn.BeginTransaction();
                for (int i = 0; i < SqlCommondList.Count; i++)
                {
                    // SQLParameterList is indexed in step with SqlCommondList, so it must hold at
                    // least as many entries.
                    DBHelper.PrepareCommand(conn, cmd, SqlCommondList[i], trans, SQLParameterList[i]);
                    affectRows += cmd.ExecuteNonQuery();
                    // The same command object is reused for every statement, so its parameters are
                    // cleared before the next statement is prepared.
                    cmd.Parameters.Clear();
                }
                trans.Commit();
            }
            catch (Exception e)
            {
                if (trans != null)
                {
                    trans.Rollback();
                }
                // The error text is stored in Err.ErrString, and the rethrown exception's message
                // holds the full original text, including the stack trace.
                Err.ErrString = e.ToString();
                throw new Exception(e.ToString());
            }
            finally
            {
                cmd.Parameters.Clear();
                DBHelper.DBConnClose(conn);
            }
            // This is the sum over all statements; for example, an update touching 3 rows plus one
            // insert returns 4.
            return affectRows;
        }

        /// <summary>
        /// 带事务执行SQL并返回行数
        /// </summary>
        public int ExecuteNonQuery(List<string> SqlCommondList)
        {
            List<IDbDataParameter[]> sqlParameterList = new List<IDbDataParameter[]>();
            foreach (string sqlCommondText in SqlCommondList)
            {
                // One null per statement keeps the two lists the same length, as the transactional
                // overload requires.
                sqlParameterList.Add(null);
            }
            return ExecuteNonQuery(SqlCommondList, sqlParameterList);
        }

        /// <summary>
        /// 增、删、改 (返回受影响的行数)
        /// </summary>
        public int ExecuteNonQuery(string SqlCommandText, params IDbDataParameter[] SQLParameters)
        {
            IDbConnection conn = Connection;
            IDbCommand cmd = DbProvier.CreateCommand();
            try
            {
                DBHelper.PrepareCommand(conn, cmd, SqlCommandText, SQLParameters);
                return cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                Err.ErrString = ex.ToString();
                throw new Exception(ex.ToString() + "|" + SqlCommandText + ParameterString(SQLParameters));
            }
            finally
            {
                cmd.Parameters.Clear();
                DBHelper.DBConnClose(conn);
            }
        }

        /// <summary>
        /// 查询, 返回DataTable对象
        /// </summary>
        public DataTable ExecuteReader(string SqlCommandText, params IDbDataParameter[] SQLParameters)
        {
            // Uses a 30-second command timeout; ExecuteReader2 uses 600 seconds for long queries.
            return Reader(SqlCommandText, 30, SQLParameters);
        }

        /// <summary>
        /// 查询, 返回首行 (无则 null)
        /// </summary>
        public DataRow ExecuteReader(string SqlCommandText, bool isClosedCon, params IDbDataParameter[] SQLParameters)
        {
            DataTable dt = ExecuteReader(SqlCommandText, SQLParameters);
            return dt != null && dt.Rows.Count > 0 ? dt.Rows[0] : null;
        }

        /// <summary>
        /// 查询, 返回DataTable对象 (长命令时间)
        /// </summary>
        public DataTable ExecuteReader2(string SqlCommandText, params IDbDataParameter[] SQLParameters)
        {
            return Reader(SqlCommandText, 600, SQLParameters);
        }

        private DataTable Reader(string SqlCommandText, int timeout, IDbDataParameter[] SQLParameters)
        {
            return Run(SqlCommandText, timeout, SQLParameters, cmd =>
            {
                using (IDataReader rs = cmd.ExecuteReader())
                {
                    return DBHelper.DataReaderToDataTable(rs);
                }
            });
        }

        /// <summary>
        /// 执行查询,返回首行首列数据
        /// </summary>
        public string ExecuteScalar(string SqlCommandText, params IDbDataParameter[] SQLParameters)
        {
            return Run(SqlCommandText, 30, SQLParameters, cmd =>
            {
                object result = cmd.ExecuteScalar();
                // No row (null) and a database NULL both become null; any other value is converted
                // with ToString.
                return result == null || result == DBNull.Value ? null : result.ToString();
            });
        }

        /// <summary>
        /// 打开连接执行查询; 出错时记日志并抛出 "系统错误!"
        /// </summary>
        private T Run<T>(string SqlCommandText, int timeout, IDbDataParameter[] SQLParameters, Func<IDbCommand, T> run)
        {
            IDbConnection conn = Connection;
            IDbCommand cmd = DbProvier.CreateCommand();
            cmd.CommandTimeout = timeout;
            try
            {
                DBHelper.PrepareCommand(conn, cmd, SqlCommandText, SQLParameters);
                return run(cmd);
            }
            catch (Exception e)
            {
                // The full exception, SQL and parameter values go only to the log; the caller's
                // exception carries just "系统错误!".
                Log.WriteSysLog(e.ToString() + "|" + SqlCommandText + ParameterString(SQLParameters));
                throw new Exception("系统错误!");
            }
            finally
            {
                cmd.Parameters.Clear();
                DBHelper.DBConnClose(conn);
            }
        }
    }
}
