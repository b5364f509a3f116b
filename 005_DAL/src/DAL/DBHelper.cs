/*
 * Holds the connection setup and the low-level ADO.NET calls of the data layer, working through
 * DbProviderFactories so that the provider named in Config decides the concrete connection,
 * command and parameter types. The static constructor fills DBNList with DBNHelper objects, one
 * for each row of the db_data table when ConnStringZ is set, or else one for ConntionString;
 * DALHelp reaches the database through that list. The static Execute methods in this class connect
 * with ConntionString instead. Each call makes a new connection and command, prepares them in
 * PrepareCommand, runs the statement, then clears the parameters and closes the connection. Some
 * methods only record an error in Err.ErrString and return, while others log it or rethrow it as a
 * new exception.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace CyriFen
{
    /// <summary>
    /// 基础数据库操作类
    /// </summary>
    public class DBHelper
    {
        /// <summary>
        /// Static field initializers run in textual order before the static constructor, so config
        /// must stay declared above Provider and ConntionString, which read it.
        /// </summary>
        public static Config config = Config.Instance;

        public enum Operate
        {
            INSERT,
            UPDATE,
            DELETE
        }

        public static string Provider = config.Provider;
        /// <summary>
        /// Formatted once when the type is initialized; any {0} in Config.ConnString becomes the
        /// value of Utils.GetCurrentPhysicalPath.
        /// </summary>
        public static string ConntionString = string.Format(config.ConnString, Utils.GetCurrentPhysicalPath);




        /// <summary>
        /// Indexed by the datas_index argument of the DALHelp methods. Entries follow the row order
        /// of the db_data query, or there is a single entry at index 0 when ConnStringZ is empty.
        /// </summary>
        public static List<DBNHelper> DBNList = new List<DBNHelper>();
        /// <summary>
        /// Set only when ConnStringZ is non-empty; it is the connection used to read db_data.
        /// </summary>
        public static DBNHelper DBNH = null;

        static DBHelper()
        {
            // When ConnStringZ is non-empty, the list comes from the data_connstr column of
            // db_data and ConntionString is not added. When both strings are empty the list stays
            // empty, and every DALHelp call fails on the index.
            if (config.ConnStringZ != "")
            {
                DBNH = new DBNHelper(Provider, config.ConnStringZ);

                // This runs during type initialization, so an exception thrown here reaches
                // callers wrapped in a TypeInitializationException on first use of DBHelper.
                DataTable dt = DBNH.ExecuteReader("select * from db_data with (nolock)");
                foreach (DataRow row in dt.Rows)
                {
                    DBNList.Add(new DBNHelper(Provider, row["data_connstr"].ToString()));
                }

            }
            else
            {
                if (ConntionString != "")
                {

                    DBNList.Add(new DBNHelper(Provider, ConntionString));

                }
            }
        }



        #region 数据连接属性

        /// <summary>
        /// 得到连接
        /// </summary>
        internal static System.Data.Common.DbConnection Connection
        {
            get
            {

                // Each access builds a new, unopened connection on ConntionString. PrepareCommand
                // opens it and DBConnClose closes it, so the caller owns every instance it gets.
                System.Data.Common.DbConnection conn = DbProvier.CreateConnection();
                conn.ConnectionString = ConntionString;
                return conn;
            }
        }

        /// <summary>
        /// 得到命令
        /// </summary>
        internal static System.Data.Common.DbCommand Command
        {
            get
            {

                // A new command on each access, with no connection, text or parameters yet.
                System.Data.Common.DbCommand cmd = DbProvier.CreateCommand();

                return cmd;
            }
        }

        internal static System.Data.Common.DbCommand Command2
        {
            get
            {

                System.Data.Common.DbCommand cmd = DbProvier.CreateCommand();
                // CommandTimeout is in seconds, so queries run through ExecuteReader2 may take up
                // to ten minutes, where Command keeps the provider default.
                cmd.CommandTimeout = 600;

                return cmd;
            }
        }

        /// <summary>
        /// 得到数据库连接Provider工厂
        /// </summary>
        private static DbProviderFactory DbProvier
        {
            get
            {
                // The factory is looked up again on every access; Provider must be an invariant
                // name registered with DbProviderFactories, or GetFactory throws.
                return DbProviderFactories.GetFactory(Provider);
            }
        }

        /// <summary>
        /// 得到参数对象
        /// </summary>
        private static DbParameter Parameter
        {
            get
            {
                // Returns a new provider-specific parameter on each access.
                return DbProvier.CreateParameter();
            }
        }


        #endregion

        #region 创建新参数
        /// <summary>
        /// 数据库参数封装
        /// </summary>
        /// <param name="ParameterName">参数名</param>
        /// <param name="Value">参数值</param>
        /// <returns> 返回不同数据库连接的参数对象 </returns>
        public static IDbDataParameter CreateParameter(string ParameterName, object Value)
        {
            // The two-argument form binds every value as DbType.String with input direction, and
            // passes size -1, which the full overload reads as leaving Size unset.
            return CreateParameter(ParameterName, DbType.String, Value, -1, System.Data.ParameterDirection.Input);

        }

        /// <summary>
        /// 数据库参数封装
        /// </summary>
        /// <param name="ParameterName">参数名</param>
        /// <param name="DbType">DbType类型</param>
        /// <param name="Value">参数值</param>
        /// <returns> 返回不同数据库连接的参数对象 </returns>
        public static IDbDataParameter CreateParameter(string ParameterName, System.Data.DbType DbType, object Value)
        {
            return CreateParameter(ParameterName, DbType, Value, -1, System.Data.ParameterDirection.Input);
        }

        /// <summary>
        /// 数据库参数封装
        /// </summary>
        /// <param name="ParameterName">参数名</param>
        /// <param name="Value">参数值</param>
        /// <param name="Direction">参数类型</param>
        /// <returns> 返回不同数据库连接的参数对象 </returns>
        public static IDbDataParameter CreateParameter(string ParameterName, object Value, System.Data.ParameterDirection Direction)
        {
            return CreateParameter(ParameterName, DbType.String, Value, -1, Direction);
        }

        /// <summary>
        /// 数据库参数封装
        /// </summary>
        /// <param name="ParameterName">参数名</param>
        /// <param name="DbType">DbType类型</param>
        /// <param name="Size">大小</param>
        /// <param name="Direction">参数类型</param>
        /// <returns></returns>
        public static IDbDataParameter CreateParameter(string ParameterName, System.Data.DbType DbType, int Size, System.Data.ParameterDirection Direction)
        {
            // Value starts as null; for input or input-output direction, PrepareCommand turns that
            // null into DBNull.Value.
            return CreateParameter(ParameterName, DbType, null, Size, Direction);
        }

        /// <summary>
        /// 数据库参数封装
        /// </summary>
        /// <param name="ParameterName">参数名</param>
        /// <param name="DbType">类型</param>
        /// <param name="Value">参数值</param>
        /// <param name="Size">大小</param>
        /// <param name="Direction">参数类型</param>
        /// <returns>返回不同数据库连接的参数对象</returns>
        public static IDbDataParameter CreateParameter(string ParameterName, System.Data.DbType DbType, object Value, int Size, System.Data.ParameterDirection Direction)
        {
            IDbDataParameter param = null;
            try
            {
                // A failure while creating or filling the parameter is stored in Err.ErrString
                // instead of being thrown.
                param = Parameter;
                param.ParameterName = ParameterName;
                param.Value = Value;
                // -1 means no size; any other value is copied into Size.
                if (Size != -1)
                {
                    param.Size = Size;
                }
            }
            catch (Exception ex)
            {
                Err.ErrString = ex.ToString();
            }
            // DbType and Direction are set outside the try block, after the value.
            param.DbType = DbType;
            param.Direction = Direction;
            return param;
        }

        #endregion

        #region 创建新参数数组

        /// <summary>
        /// 创建新参数数组
        /// </summary>
        /// <param name="paraInfo"></param>
        /// <returns></returns>
        public static IDbDataParameter[] CreateParameters(Dictionary<string, object> paraInfo)
        {
            List<IDbDataParameter> list = new List<IDbDataParameter>();

            foreach (string key in paraInfo.Keys)
            {
                object value = paraInfo[key];
                // Keys starting with startdate or enddate are typed DateTime, and PrepareCommand
                // looks for the same prefixes when it decides whether to inline them. Example:
                // startdate1 becomes DateTime, name stays String.
                if (key.StartsWith("startdate") || key.StartsWith("enddate"))//起止时间参数使用datetime数据类型
                {
                    IDbDataParameter param = DBHelper.CreateParameter(key, DbType.DateTime, value);
                    list.Add(param);
                }
                else
                {
                    IDbDataParameter param = DBHelper.CreateParameter(key, value);
                    list.Add(param);
                }

            }

            return list.ToArray();
        }

        #endregion




        #region 从Reader对象获取DataTable对象

        /// <summary>
        /// 把IDataReader对象转换成DataTable对象。
        /// </summary>
        /// <param name="reader">IDataReader对象</param>
        /// <returns>DataTable返回值</returns>
        internal static DataTable DataReaderToDataTable(System.Data.IDataReader reader)
        {
            DataTable objDataTable = null;
            try
            {
                // Columns take the reader's names and .NET field types in ordinal order, so rows
                // can be indexed by either name or ordinal.
                objDataTable = new DataTable("tab");
                int intFieldCount = reader.FieldCount; ;
                //读取结构
                for (int intCounter = 0; intCounter < intFieldCount; ++intCounter)
                {
                    objDataTable.Columns.Add(reader.GetName(intCounter), reader.GetFieldType(intCounter));
                }
                // BeginLoadData turns off notifications, index maintenance and constraints until
                // EndLoadData, for the whole row loop.
                objDataTable.BeginLoadData();
                // A single buffer with FieldCount slots is reused for every row.
                object[] objValues = new Object[intFieldCount];
                while (reader.Read())
                {
                    reader.GetValues(objValues);
                    // Passing true accepts changes on each row, so loaded rows are in the
                    // Unchanged state.
                    objDataTable.LoadDataRow(objValues, true);
                }
                // The reader is closed here, before the callers' own Close and Dispose calls.
                reader.Close();
                objDataTable.EndLoadData();
            }
            catch (Exception e)
            {
                // On failure the error is recorded, and the table built so far is returned, or
                // null if creating it failed.
                Err.ErrString = e.ToString();
            }
            return objDataTable;
        }
        #endregion

        #region 本类中的特定内部方法

        /// <summary>
        /// 关闭数据库连接
        /// </summary>
        /// <param name="conn">执行Command命令对象</param>
        internal static void DBConnClose(System.Data.IDbConnection conn)
        {
            try
            {
                // Only an open connection is closed and disposed; a connection in any other state
                // is left as it is, and exceptions are recorded, not thrown.
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                    conn.Dispose();
                }
            }
            catch (Exception e)
            {
                Err.ErrString = e.ToString();
            }
        }

        #endregion

        #region 一组用事务执行的ExecuteNonQuery方法
        /// <summary>
        /// 带事务执行SQL并返回行数
        /// </summary>
        /// <param name="SqlCommondList">带执行SQL列表</param>
        /// <param name="SQLParameterList">SQL参数集合列表</param>
        /// <returns></returns>
        public static int ExecuteNonQuery(List<string> SqlCommondList, List<IDbDataParameter[]> SQLParameterList)
        {
            IDbConnection conn = null;
            IDbCommand cmd = null;
            IDbDataParameter[] sqlParameters = null;
            System.Data.IDbTransaction trans = null;

            int affectRows = 0;
            // InitialConnection runs before the try, so cmd is already set when the finally block
            // uses it.
            InitialConnection(out conn, out cmd);
            try
            {

                if (conn.State != ConnectionState.Open)
                {
                    conn.Open();
                }

                // All statements run on one connection, inside one transaction, through the same
                // reused command.
                trans = conn.BeginTransaction();
                for (int i = 0; i < SqlCommondList.Count; i++)
                {
                    string sqlCommondText = SqlCommondList[i];
                    // SQLParameterList[i] pairs with SqlCommondList[i]; a null entry runs its
                    // statement with no parameters, as plain text.
                    sqlParameters = SQLParameterList[i];
                    PrepareCommand(conn, cmd, sqlCommondText, trans, sqlParameters);
                    // Counts are summed: three statements that affect 1, 1 and 0 rows return 2.
                    affectRows += cmd.ExecuteNonQuery();
                    // Clearing the parameters lets the same command take the next statement's
                    // array.
                    cmd.Parameters.Clear();
                }
                trans.Commit();

            }
            catch (Exception e)
            {
                // trans is still null if the failure came before BeginTransaction, for example
                // while opening the connection; otherwise every statement run so far is rolled
                // back.
                if (trans != null)
                {
                    trans.Rollback();
                }
                Err.ErrString = e.ToString();
                affectRows = -1;
                // The exception is rethrown, so the -1 above is never returned; callers see a new
                // exception whose message holds the full original text.
                throw new Exception(e.ToString());
            }
            finally
            {
                //进行释放,避免屡次使用事务出现的异常
                cmd.Parameters.Clear();
                // DBConnClose runs after success and after failure alike.
                DBConnClose(conn);
            }


            return affectRows;
        }

        /// <summary>
        /// 带事务执行SQL并返回行数
        /// </summary>
        /// <param name="SqlCommondList">带执行SQL列表</param>
        /// <returns></returns>
        public static int ExecuteNonQuery(List<string> SqlCommondList)
        {
            List<string> sqlCommondTextList = new List<string>();
            List<IDbDataParameter[]> sqlParameterList = new List<IDbDataParameter[]>();

            foreach (string sqlCommondText in SqlCommondList)
            {
                sqlCommondTextList.Add(sqlCommondText);
                // A null array makes PrepareCommand skip parameters, stored procedure detection
                // and the date handling, so each string runs as plain text.
                sqlParameterList.Add(null);
            }

            return ExecuteNonQuery(sqlCommondTextList, sqlParameterList);
        }

        #endregion






        #region ExecuteNonQuery 方法 返回受影响的行数

        /// <summary>
        /// 没有事务的增、删、改调用方法(返回增、删、改受影响的行数)
        /// </summary>
        /// <param name="SqlCommandText">sql语句</param>
        /// <param name="SQLParameters">参数</param>
        /// <returns>返回增、删、改受影响的行数</returns>
        public static int ExecuteNonQuery(string SqlCommandText, params IDbDataParameter[] SQLParameters)
        {
            int result = -1;

            IDbConnection conn = null;
            IDbCommand cmd = null;

            try
            {
                InitialConnection(out conn, out cmd);
                PrepareCommand(conn, cmd, SqlCommandText, SQLParameters);
                // Returns the provider's affected-row count; the connection is opened inside
                // PrepareCommand.
                result = cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                string str = "";
                // The rethrown message appends the SQL and each parameter as ",name:value", for
                // example "...|delete from t where id=@id,id:5".
                foreach (IDbDataParameter p in SQLParameters)
                {
                    str += "," + p.ParameterName + ":" + p.Value;
                }

                Err.ErrString = ex.ToString();
                result = -1;

                throw new Exception(ex.ToString() + "|" + SqlCommandText + str);
            }
            finally
            {
                //进行Command释放,避免屡次使用Connection出现的异常
                cmd.Parameters.Clear();

                // Runs after both success and failure.
                DBConnClose(conn);

            }
            return result;
        }

        /// <summary>
        /// 没有事务的增、删、改调用方法_带返回值(返回增、删、改受影响的行数)
        /// </summary>
        /// <param name="SqlCommandText">sql语句</param>
        /// <param name="ReturnVal">返回值</param>
        /// <param name="SQLParameters">参数</param>
        /// <returns>返回增、删、改受影响的行数</returns>
        public static int ExecuteNonQuery(string SqlCommandText, out object ReturnVal, params IDbDataParameter[] SQLParameters)
        {
            int result = -1;

            IDbConnection conn = null;
            DbCommand cmd = null;
            // ReturnVal stays "" unless an output parameter is found.
            ReturnVal = "";
            try
            {
                // Built directly instead of through InitialConnection because cmd is typed
                // DbCommand here, and an out argument must match the IDbCommand type that
                // InitialConnection declares.
                conn = DBHelper.Connection;
                cmd = DBHelper.Command;

                PrepareCommand(conn, cmd, SqlCommandText, SQLParameters);
                result = cmd.ExecuteNonQuery();

                // Only ParameterDirection.Output is checked, and the first such parameter wins.
                // Its value is read back from the command's own collection by name, and the
                // finally block still runs after the early return.
                foreach (IDbDataParameter param in SQLParameters)
                {
                    if (param.Direction == ParameterDirection.Output)
                    {
                        ReturnVal = cmd.Parameters[param.ParameterName].Value;
                        return result;
                    }
                }
            }
            catch (Exception ex)
            {
                string str = "";
                foreach (IDbDataParameter p in SQLParameters)
                {
                    str += "," + p.ParameterName + ":" + p.Value;
                }

                Err.ErrString = ex.ToString();
                result = -1;

                throw new Exception(ex.ToString() + "|" + SqlCommandText + str);
            }
            finally
            {
                //进行Command释放,避免屡次使用Connection出现的异常
                cmd.Parameters.Clear();

                DBConnClose(conn);
            }
            return result;
        }
        #endregion

        #region ExecuteDataReader方法 直接返回SqlDataReader对象
        /// <summary>
        /// 返回DataReader对象
        /// </summary>
        /// <param name="SqlCommandText">SQL语句</param>
        /// <param name="SQLParameters">参数</param>
        /// <returns>返回DataReader对象</returns>
        public static IDataReader ExecuteDataReader(string SqlCommandText, params IDbDataParameter[] SQLParameters)
        {
            IDbConnection conn = null;
            IDataReader rs = null;
            IDbCommand cmd = null;
            try
            {
                InitialConnection(out conn, out cmd);
                PrepareCommand(conn, cmd, SqlCommandText, SQLParameters);
                // CloseConnection makes closing the returned reader also close the connection, so
                // the caller must close the reader; the connection stays open until then.
                rs = cmd.ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch (Exception e)
            {
                // On failure the error is only recorded, and null is returned.
                cmd.Parameters.Clear();
                DBConnClose(conn);
                Err.ErrString = e.ToString();
            }
            return rs;
        }
        #endregion

        #region ExecuteReader方法 返回DataTable对象
        /// <summary>
        /// 获取DataTable对象
        /// </summary>
        /// <param name="SqlCommandText">sql语句</param>
        /// <param name="SQLParameters">参数</param>
        /// <returns>DataTable对象</returns>
        public static DataTable ExecuteReader(string SqlCommandText, params IDbDataParameter[] SQLParameters)
        {
            DataTable dt = null;

            IDbConnection conn = null;
            IDataReader rs = null;
            IDbCommand cmd = null;

            try
            {
                InitialConnection(out conn, out cmd);
                PrepareCommand(conn, cmd, SqlCommandText, SQLParameters);

                // The whole result is copied into a DataTable, so the connection can be closed
                // before the method returns.
                using (rs = cmd.ExecuteReader())
                {
                    dt = DataReaderToDataTable(rs);
                    rs.Close();
                    rs.Dispose();
                }


                cmd.Parameters.Clear();
                DBConnClose(conn);

            }
            catch (Exception e)
            {
                string str = "";
                foreach (IDbDataParameter p in SQLParameters)
                {
                    str += "," + p.ParameterName + ":" + p.Value;
                }

                // The full details, SQL and parameter values go to the system log, while the
                // thrown exception carries only a generic message.
                Log.WriteSysLog(e.ToString() + "|" + SqlCommandText + str);

                cmd.Parameters.Clear();
                DBConnClose(conn);

                throw new Exception("系统错误!");
            }


            return dt;
        }

        public static DataTable ExecuteReader2(string SqlCommandText, params IDbDataParameter[] SQLParameters)
        {
            DataTable dt = null;

            IDbConnection conn = null;
            IDataReader rs = null;
            IDbCommand cmd = null;

            try
            {
                conn = DBHelper.Connection;
                // This command, with its 600-second timeout, is the only difference from
                // ExecuteReader.
                cmd = DBHelper.Command2;//设置长命令时间
                PrepareCommand(conn, cmd, SqlCommandText, SQLParameters);

                using (rs = cmd.ExecuteReader())
                {
                    dt = DataReaderToDataTable(rs);
                    rs.Close();
                    rs.Dispose();
                }


                cmd.Parameters.Clear();
                DBConnClose(conn);

            }
            catch (Exception e)
            {
                string str = "";
                foreach (IDbDataParameter p in SQLParameters)
                {
                    str += "," + p.ParameterName + ":" + p.Value;
                }

                Log.WriteSysLog(e.ToString() + "|" + SqlCommandText + str);

                cmd.Parameters.Clear();
                DBConnClose(conn);

                throw new Exception("系统错误!");
            }


            return dt;
        }
        #endregion

        #region ExecuteReader方法 返回DataRow对象
        /// <summary>
        /// 使用DataRow存储数据
        /// </summary>
        /// <param name="SqlCommandText">sql语句</param>
        /// <param name="IsSingleRow"></param>
        /// <param name="SQLParameters">参数</param>
        /// <returns>DataRow对象</returns>
        public static DataRow ExecuteReader(string SqlCommandText, bool IsSingleRow, params IDbDataParameter[] SQLParameters)
        {
            DataRow dr = null;
            // Returns the first row of the full table, still attached to that table, or null when
            // there are no rows.
            DataTable dt = ExecuteReader(SqlCommandText, SQLParameters);
            if (dt != null && dt.Rows.Count > 0)
            {
                dr = dt.Rows[0];
            }

            return dr;
        }

        #endregion

        #region ExecuteReader方法带分页 返回DataTable对象

        /// <summary>
        /// 带分页执行SQL完成查询并返回表格对象
        /// </summary>
        /// <param name="SqlCommandText">sql命令</param>
        /// <param name="PageCount">总页数(常用于分页显示)</param>
        /// <param name="RecordCount">总记录数(常用于分页显示)</param>
        /// <param name="SQLParameters">sql参数</param>
        /// <returns>DataTable</returns>
        public static DataTable ExecuteReader(string SqlCommandText, out int PageCount, out int RecordCount, params IDbDataParameter[] SQLParameters)
        {
            //SQLParameters中要带上@PageSize,@PageIndex
            //输出参数要带上@PageCount,@RecordCount
            DataTable dt = null;

            IDbConnection conn = null;
            IDataReader rs = null;
            DbCommand cmd = null;

            // Both counts stay -1 if anything fails, because errors in this method are recorded
            // but not thrown.
            RecordCount = -1;
            PageCount = -1;

            try
            {
                // cmd is a DbCommand so its Parameters can be looked up by name; a temporary
                // IDbCommand takes InitialConnection's output and is cast back.
                IDbCommand tmp = (IDbCommand)cmd;
                InitialConnection(out conn, out tmp);
                cmd = (DbCommand)tmp;
                PrepareCommand(conn, cmd, SqlCommandText, SQLParameters);
                using (rs = cmd.ExecuteReader())
                {
                    dt = DataReaderToDataTable(rs);
                    // The caller's parameters must be found under the names PageCount and
                    // RecordCount; if a name is missing the lookup throws and control goes to the
                    // catch.
                    PageCount = System.Convert.ToInt32(cmd.Parameters["PageCount"].Value);
                    RecordCount = System.Convert.ToInt32((cmd.Parameters["RecordCount"].Value));
                    rs.Close();
                    rs.Dispose();
                }

            }
            catch (Exception e)
            {
                Err.ErrString = e.ToString();
            }
            finally
            {
                cmd.Parameters.Clear();
                DBConnClose(conn);
            }
            return dt;
        }
        #endregion

        #region ExecuteScalar方法
        /// <summary>
        /// 执行查询,返回首行首列数据
        /// </summary>
        /// <param name="SqlCommandText">sql语句</param>
        /// <param name="SQLParameters">参数</param>
        /// <returns>字符数据</returns>
        public static string ExecuteScalar(string SqlCommandText, params IDbDataParameter[] SQLParameters)
        {
            string str = null;

            IDbConnection conn = null;
            IDbCommand cmd = null;

            try
            {
                InitialConnection(out conn, out cmd);
                PrepareCommand(conn, cmd, SqlCommandText, SQLParameters);
                // Only the first column of the first row is used. No rows (null) and DBNull both
                // give null; otherwise the result is the value's ToString, so an int key 42 gives
                // "42".
                object result = cmd.ExecuteScalar();
                if (result != null && result != DBNull.Value)
                {
                    str = result.ToString();
                }

                //4.关闭连接  
                cmd.Parameters.Clear();
                DBConnClose(conn);

            }
            catch (Exception e)
            {
                string str2 = "";
                foreach (IDbDataParameter p in SQLParameters)
                {
                    str2 += "," + p.ParameterName + ":" + p.Value;
                }

                Log.WriteSysLog(e.ToString() + "|" + SqlCommandText + str2);

                //4.关闭连接  
                cmd.Parameters.Clear();
                DBConnClose(conn);

                throw new Exception("系统错误!");
            }


            return str;
        }

        #endregion

        #region 通用操作方法


        #region 共用方法

        #region 初始化SqlConnection对象和Command命令
        /// <summary>
        /// 初始化SqlConnection对象和Command命令
        /// </summary>
        /// <param name="conn">数据库连接对象</param>
        /// <param name="cmd">数据库命令对象</param>
        private static void InitialConnection(out IDbConnection conn, out IDbCommand cmd)
        {
            //1.定义连接
            conn = DBHelper.Connection;
            //2.定义执行命令 
            cmd = DBHelper.Command;
        }
        #endregion

        #region 判断当前执行命令语句是否为存储过程语句
        /// <summary>
        /// 判断当前执行命令语句是否为存储过程语句
        /// </summary>
        /// <param name="SqlCommandText">当前执行命令语句</param>
        /// <returns>返回判断是否存储过程类型</returns>
        private static bool IsStoredProcedure(string SqlCommandText)
        {
            // The trailing spaces are trimmed off below and replaced by a whitespace check on the
            // next character, so a tab or a newline after the keyword also counts.
            string[] sqlStart = new string[] { "select ", "insert ", "delete ", "update ", "create ", "alter ", "backup ", "exec ", "declare ", "vacuum ", "truncate ", "with " };
            string sqlCommand = SqlCommandText.TrimStart().ToLower();
            foreach (string item in sqlStart)
            {
                string keyword = item.Trim();
                // Text that starts with a listed keyword followed by whitespace is plain SQL.
                // Example: "  SELECT id FROM t" is text, "usp_list" is a procedure name, and
                // "select*from t" is also treated as a procedure because no whitespace follows
                // "select".
                if (sqlCommand.StartsWith(keyword, StringComparison.CurrentCultureIgnoreCase) && sqlCommand.Length > keyword.Length && char.IsWhiteSpace(sqlCommand[keyword.Length]))
                {
                    return false;
                }
            }
            // Anything else, including a bare procedure name, runs as CommandType.StoredProcedure.
            return true;
        }

        #endregion

        #region 用普通方法执行Command命令

        /// <summary>
        ///  用普通方法执行Command命令
        /// </summary>
        /// <param name="conn">数据库连接对象</param>
        /// <param name="cmd">数据库命令对象</param>
        /// <param name="SqlCommandText">sql语句</param>
        private static void PrepareCommand(IDbConnection conn, IDbCommand cmd, string SqlCommandText)
        {
            // No parameters are passed, so the command stays plain text.
            PrepareCommand(conn, cmd, SqlCommandText, null, null);
        }
        /// <summary>
        /// 用普通方法执行Command命令
        /// </summary>
        /// <param name="conn">数据库连接对象</param>
        /// <param name="cmd">数据库命令对象</param>
        /// <param name="SqlCommandText">sql语句</param>
        /// <param name="SQLParameters">sql语句参数 </param>
        internal static void PrepareCommand(IDbConnection conn, IDbCommand cmd, string SqlCommandText, IDbDataParameter[] SQLParameters)
        {
            // No transaction is passed, so none is attached to the command.
            PrepareCommand(conn, cmd, SqlCommandText, null, SQLParameters);
        }

        #endregion

        #region 用(带事务逻辑的)方法执行Command命令
        /// <summary>
        ///  用(带事务逻辑的)方法执行Command命令
        /// </summary>
        /// <param name="conn">数据库连接对象</param>
        /// <param name="cmd">数据库命令对象</param>
        /// <param name="SqlCommandText">sql语句</param>
        /// <param name="trans">数据库事务对象</param>
        /// <param name="SqlParameters">sql语句参数</param>
        internal static void PrepareCommand(IDbConnection conn, IDbCommand cmd, string SqlCommandText, System.Data.IDbTransaction trans, IDbDataParameter[] SqlParameters)
        {
            try
            {
                // The connection is opened here if needed, so callers only have to supply an
                // unopened one.
                if (conn.State != ConnectionState.Open)
                {
                    conn.Open();
                }

                cmd.Connection = conn;
                cmd.CommandType = CommandType.Text;

                // A transaction is attached only when one is given.
                if (trans != null)
                {
                    cmd.Transaction = trans;
                }


                // Stored procedure detection and the date handling below apply only when a
                // parameter array is passed, even an empty one; with null the text always runs as
                // CommandType.Text.
                if (SqlParameters != null)
                {
                    if (IsStoredProcedure(SqlCommandText))
                    {
                        // CommandType is decided on the original text, before any declare prefixes
                        // are added below.
                        cmd.CommandType = CommandType.StoredProcedure;
                    }

                    bool isDate_start_parameter = false, isDate_end_parameter = false;
                    DateTime date_start = DateTime.Now, date_end = DateTime.Now;
                    // Parameters whose names start with startdate or enddate are converted with
                    // Convert.ToDateTime, so a value that is not a date throws here and ends in
                    // the catch. If several share a prefix, the last one wins.
                    foreach (IDbDataParameter param in SqlParameters)
                    {
                        if (param.ParameterName.StartsWith("startdate"))
                        {
                            isDate_start_parameter = true;

                            date_start = Convert.ToDateTime(param.Value);

                        }
                        else if (param.ParameterName.StartsWith("enddate"))
                        {
                            isDate_end_parameter = true;

                            date_end = Convert.ToDateTime(param.Value);

                        }
                    }

                    // Dates are inlined only when the text starts with exactly the lower-case
                    // "select ", both dates are present, and the range is longer than 25 days: a
                    // 30-day range qualifies, a range of exactly 25 days does not.
                    if
                    (
                    SqlCommandText.StartsWith("select ")//是查询操作
                    &
                    isDate_start_parameter & isDate_end_parameter//存在查询起止时间传入
                    &&
                    date_start.AddDays(25) < date_end//起止时间范围大于25天
                    )
                    {
                        foreach (IDbDataParameter param in SqlParameters)
                        {
                            if (param.Direction == ParameterDirection.Input || param.Direction == ParameterDirection.InputOutput)
                            {
                                if (param.ParameterName.StartsWith("startdate") || param.ParameterName.StartsWith("enddate"))//起止时间特殊处理
                                {
                                    // Each input date parameter becomes a declared local variable,
                                    // set from its text with single quotes doubled, and is
                                    // prepended to the SQL instead of being added to
                                    // cmd.Parameters, so each later one lands in front of the
                                    // earlier ones. Example: "declare @startdate datetime;set
                                    // @startdate='...';select ...".
                                    SqlCommandText = "declare @" + param.ParameterName + " datetime;set @" + param.ParameterName + "='" + Convert.ToString(param.Value).Replace("'", "''") + "';" + SqlCommandText;
                                    continue;
                                }

                                // Other input parameters with a null Value are sent as
                                // DBNull.Value.
                                if (param.Value == null)
                                {
                                    param.Value = DBNull.Value;
                                }

                                cmd.Parameters.Add(param);
                            }
                            else
                            {
                                // Output and return-value parameters are added unchanged.
                                cmd.Parameters.Add(param);
                            }
                        }

                    }
                    else
                    {
                        // In the normal case every parameter is added, with null input values
                        // replaced by DBNull.Value.
                        foreach (IDbDataParameter param in SqlParameters)
                        {
                            if (param.Direction == ParameterDirection.Input || param.Direction == ParameterDirection.InputOutput)
                            {
                                if (param.Value == null)
                                {
                                    param.Value = DBNull.Value;
                                }

                            }

                            cmd.Parameters.Add(param);
                        }

                    }




                }

                // Set last so that the text includes any declare prefixes added above.
                cmd.CommandText = SqlCommandText;
            }
            catch (Exception e)
            {
                // Any failure is logged, the connection is closed, and a generic exception is
                // thrown, so the callers' own catch blocks see only that message.
                Log.WriteSysLog(e.ToString());
                DBHelper.DBConnClose(conn);
                throw new Exception("系统错误!");
            }

        }



        #endregion

        #endregion

        #endregion



    }
}
