/*
 * Runs a set of SQL statements inside one database transaction that is opened as soon as an
 * instance is created. The constructor picks a connection entry from DBHelper.DBNList by index,
 * opens the connection and begins the transaction. Every execute, insert, update, delete and
 * select method then runs on that connection and transaction, mostly through one shared command
 * object. The caller must finish the work with TSCommit or TSRollback, which also close the
 * connection. The insert, update and delete helpers build parameterized SQL from column-to-value
 * dictionaries and send it through the ExecuteNonQuery or ExecuteScalar overloads.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;

namespace CyriFen
{
    public class TSHelper
    {
        /// <summary>
        /// 数据库连接
        /// </summary>
        public IDbConnection conn = null;

        /// <summary>
        /// sql命令
        /// </summary>
        private IDbCommand cmd = null;

        /// <summary>
        /// 数据库事物
        /// </summary>
        public IDbTransaction trans = null;

        /// <summary>
        /// The DBHelper.DBNList index this instance was built with; the output-parameter overload
        /// reads it to create its own command from the same provider.
        /// </summary>
        private int datas2_index = 0;

        /// <summary>
        /// The order matters: the connection string must be set before Open, and BeginTransaction
        /// needs an open connection. When the constructor returns, the connection is open and a
        /// transaction is pending.
        /// </summary>
        public TSHelper(int datas_index)
        {
            datas2_index = datas_index;
            conn = DBHelper.DBNList[datas_index].DbProvier.CreateConnection();
            conn.ConnectionString = DBHelper.DBNList[datas_index].Connstring;
            cmd = DBHelper.DBNList[datas_index].DbProvier.CreateCommand();
            conn.Open();
            trans = conn.BeginTransaction();
        }

        /// <summary>
        /// 释放数据库连接对象
        /// </summary>
        private void DBConnClose()
        {
            // Closing runs only if the connection is still open. A failure here is written to
            // Err.ErrString rather than thrown, so commit or rollback still return normally.
            try
            {
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                    conn.Dispose();
                }
            }
            catch (Exception ex)
            {
                Err.ErrString = ex.ToString();
            }
        }

        /// <summary>
        /// 提交数据库修改
        /// </summary>
        public void TSCommit()
        {
            // The commit happens first and the connection closes afterwards; the instance cannot
            // be reused after this.
            trans.Commit();
            DBConnClose();
        }

        /// <summary>
        /// 回滚数据库修改
        /// </summary>
        public void TSRollback()
        {
            // Undoes every statement run through this instance since the constructor, then closes
            // the connection.
            trans.Rollback();
            DBConnClose();
        }

        /// <summary>
        /// 多个sql语句，不同参数，批量处理，以事务方式执行。
        /// </summary>
        /// <param name="SqlCommondList">sql语句集</param>
        /// <param name="SQLParameterList">参数集</param>
        /// <returns>返回影响行数</returns>
        public int ExecuteNonQuery(List<string> SqlCommondList, List<IDbDataParameter[]> SQLParameterList)
        {
            // The two lists are matched by index: statement i runs with parameter array i, so
            // SQLParameterList needs at least as many entries as SqlCommondList. The returned
            // value is the sum of the affected-row counts, e.g. 1 + 1 + 0 = 2 for three
            // statements. A failure is rethrown wrapped in a new exception; nothing is rolled back
            // here, so that is left to the caller through TSRollback.
            IDbDataParameter[] curSQLParameters = null;
            int reval = 0;
            try
            {
                for (int i = 0; i < SqlCommondList.Count; ++i)
                {
                    string SqlCommandText = SqlCommondList[i];
                    curSQLParameters = SQLParameterList[i];

                    DBHelper.PrepareCommand(conn, cmd, SqlCommandText, trans, curSQLParameters);

                    reval += cmd.ExecuteNonQuery();
                    cmd.Parameters.Clear();
                }
                return reval;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.ToString());
            }
        }

        /// <summary>
        /// 多个sql语句，批量处理，以事务方式执行。
        /// </summary>
        public int ExecuteNonQuery(List<string> SqlCommondList)
        {
            // Pairs every statement with a null parameter array so the list-based overload can run
            // them in order.
            List<string> Sqllist = new List<string>();
            List<IDbDataParameter[]> SQLParametersList = new List<IDbDataParameter[]>();

            foreach (var item in SqlCommondList)
            {
                Sqllist.Add(item);
                SQLParametersList.Add(null);
            }
            return ExecuteNonQuery(Sqllist, SQLParametersList);
        }

        /// <summary>
        /// 执行单个sql语句,返回影响行数
        /// </summary>
        /// <param name="SqlCommandText">sql语句</param>
        /// <param name="SQLParameters">参数</param>
        /// <returns>返回影响行数</returns>
        public int ExecuteNonQuery(string SqlCommandText, params IDbDataParameter[] SQLParameters)
        {
            // The affected-row count comes straight from the provider's ExecuteNonQuery. On
            // failure, the rethrown message holds the original exception, the SQL text and each
            // parameter as ",name:value", with a null value shown as empty.
            int reval = -1;
            try
            {
                DBHelper.PrepareCommand(conn, cmd, SqlCommandText, trans, SQLParameters);

                reval = cmd.ExecuteNonQuery();
                cmd.Parameters.Clear();
                return reval;
            }
            catch (Exception ex)
            {
                string parameterstr = "";
                if (SQLParameters != null)
                {
                    foreach (var par in SQLParameters)
                    {
                        parameterstr += "," + par.ParameterName + ":" + (par.Value == null ? "" : par.Value.ToString());
                    }
                }
                throw new Exception(ex.ToString() + "|" + SqlCommandText + parameterstr);
            }
        }

        /// <summary>
        /// Uses a fresh command from the same provider instead of the shared one, still inside this
        /// transaction. ReturnVal receives the value of the first parameter whose direction is
        /// Output; if there is none, it keeps its initial value of an empty string.
        /// </summary>
        public int ExecuteNonQuery(string SqlCommandText, out object ReturnVal, params IDbDataParameter[] SQLParameters)
        {
            int reval = -1;
            ReturnVal = "";
            try
            {
                var newcmd = DBHelper.DBNList[datas2_index].DbProvier.CreateCommand();
                DBHelper.PrepareCommand(conn, newcmd, SqlCommandText, trans, SQLParameters);
                reval = newcmd.ExecuteNonQuery();
                newcmd.Parameters.Clear();

                ///取得output中参数的值
                foreach (IDbDataParameter p in SQLParameters)
                {
                    if (p.Direction == ParameterDirection.Output)
                    {
                        ReturnVal = p.Value;
                        return reval;
                    }
                }
                return reval;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.ToString());
            }
        }

        /// <summary>
        /// 执行sql语句--返回结果集
        /// </summary>
        /// <param name="SqlCommandText">sql语句</param>
        /// <param name="SQLParameters">参数</param>
        public IDataReader ExecuteDataReader(string SqlCommandText, params IDbDataParameter[] SQLParameters)
        {
            // The reader is returned open, and the caller owns it and must close it. On failure,
            // the full details go to Log.WriteSysLog and the caller only gets a generic "系统错误!"
            // exception.
            IDataReader reval = null;
            try
            {
                DBHelper.PrepareCommand(conn, cmd, SqlCommandText, trans, SQLParameters);

                reval = cmd.ExecuteReader();
                cmd.Parameters.Clear();
            }
            catch (Exception ex)
            {
                string parameterstr = "";
                if (SQLParameters != null)
                {
                    foreach (var par in SQLParameters)
                    {
                        parameterstr += "," + par.ParameterName + ":" + (par.Value == null ? "" : par.Value.ToString());
                    }
                }
                Log.WriteSysLog(ex.ToString() + "|" + SqlCommandText + parameterstr);
                throw new Exception("系统错误!");
            }
            return reval;
        }

        /// <summary>
        /// 执行sql语句,返回datatable
        /// </summary>
        /// <param name="SqlCommandText">sl语句</param>
        /// <param name="SQLParameters">参数</param>
        public DataTable ExecuteReader(string SqlCommandText, params IDbDataParameter[] SQLParameters)
        {
            // The rows are copied into a DataTable by DBHelper.DataReaderToDataTable, and the
            // using block disposes the reader before the parameters are cleared. Failures are
            // logged with the SQL text and parameters, and surface as the generic "系统错误!"
            // exception.
            DataTable reval = null;
            IDataReader reader = null;
            try
            {
                DBHelper.PrepareCommand(conn, cmd, SqlCommandText, trans, SQLParameters);
                using (reader = cmd.ExecuteReader())
                {
                    reval = DBHelper.DataReaderToDataTable(reader);
                    reader.Close();
                    reader.Dispose();
                }
                cmd.Parameters.Clear();
            }
            catch (Exception ex)
            {
                string parameterstr = "";
                if (SQLParameters != null)
                {
                    foreach (var par in SQLParameters)
                    {
                        parameterstr += "," + par.ParameterName + ":" + (par.Value == null ? "" : par.Value.ToString());
                    }
                }
                Log.WriteSysLog(ex.ToString() + "|" + SqlCommandText + parameterstr);
                throw new Exception("系统错误!");
            }
            return reval;
        }

        /// <summary>
        /// 执行sql语句 返回单行数据
        /// </summary>
        /// <param name="SqlCommandText">sql语言</param>
        /// <param name="SQLParameters">参数</param>
        public DataRow ExecuteReader(string SqlCommandText, bool IsSingleRow, params IDbDataParameter[] SQLParameters)
        {
            // Reuses the DataTable overload and returns its first row, or null when the query
            // returns no rows.
            DataRow reval = null;
            var dtb = ExecuteReader(SqlCommandText, SQLParameters);
            if (dtb != null && dtb.Rows.Count > 0)
            {
                reval = dtb.Rows[0];
            }
            return reval;
        }

        /// <summary>
        /// 执行sql—返回结果第一行第一列的值
        /// </summary>
        /// <param name="SqlCommandText">sql语句</param>
        /// <param name="SQLParameters">参数</param>
        public string ExecuteScalar(string SqlCommandText, params IDbDataParameter[] SQLParameters)
        {
            // Returns null when the query yields no row or a database NULL; any other value is
            // turned into a string with ToString, so a numeric 42 comes back as "42".
            string reval = null;
            try
            {
                DBHelper.PrepareCommand(conn, cmd, SqlCommandText, trans, SQLParameters);
                object objtemp = cmd.ExecuteScalar();
                if (objtemp != null && !Convert.IsDBNull(objtemp))
                {
                    reval = objtemp.ToString();
                }
                cmd.Parameters.Clear();
            }
            catch (Exception ex)
            {
                string parameterstr = "";
                if (SQLParameters != null)
                {
                    foreach (var par in SQLParameters)
                    {
                        parameterstr += "," + par.ParameterName + ":" + (par.Value == null ? "" : par.Value.ToString());
                    }
                }
                Log.WriteSysLog(ex.ToString() + "|" + SqlCommandText + parameterstr);
                throw new Exception("系统错误!");
            }
            return reval;
        }

        /// <summary>
        /// 单表插入
        /// </summary>
        public Boolean Insert(Dictionary<string, object> info, string tableName)
        {
            // An empty dictionary returns false before building anything; otherwise removing the
            // trailing comma from an empty builder would throw.
            if (info.Count == 0)
            {
                return false;
            }
            StringBuilder fieldName = new StringBuilder();
            StringBuilder fieldValue = new StringBuilder();
            List<IDbDataParameter> parList = new List<IDbDataParameter>();
            // Every key is used as both the column name and the parameter name. For example,
            // {Name:"a", Age:3} with table T becomes "insert into T(Name,Age) values(@Name,@Age)"
            // with parameters Name and Age.
            foreach (var item in info)
            {
                string key = item.Key;
                fieldName.Append(key + ",");
                fieldValue.Append("@" + key + ",");
                parList.Add(DBHelper.CreateParameter(key, item.Value));
            }
            fieldName.Remove(fieldName.Length - 1, 1);
            fieldValue.Remove(fieldValue.Length - 1, 1);
            var SQL = "insert into " + tableName + "(" + fieldName.ToString() + ") values(" + fieldValue.ToString() + ")";
            // True only when exactly one row was affected.
            return ExecuteNonQuery(SQL, parList.ToArray()) == 1;
        }

        /// <summary>
        /// 单表插入
        /// </summary>
        public String Insert(Dictionary<string, object> info, string tableName, string keyName)
        {
            // Returns null for an empty dictionary, for the same trailing-comma reason as the
            // boolean Insert.
            if (info.Count == 0)
            {
                return null;
            }
            StringBuilder fieldName = new StringBuilder();
            StringBuilder fieldValue = new StringBuilder();
            List<IDbDataParameter> parList = new List<IDbDataParameter>();
            foreach (var item in info)
            {
                string key = item.Key;
                fieldName.Append(key + ",");
                fieldValue.Append("@" + key + ",");
                parList.Add(DBHelper.CreateParameter(key, item.Value));
            }
            fieldName.Remove(fieldName.Length - 1, 1);
            fieldValue.Remove(fieldValue.Length - 1, 1);
            // The "output Inserted.<keyName>" clause goes between the column list and VALUES, so
            // the statement returns the new row's key. ExecuteScalar hands that key back as a
            // string, e.g. "17" for an identity key of 17.
            var SQL = "insert into " + tableName + "(" + fieldName.ToString() + ") output Inserted." + keyName + " values(" + fieldValue.ToString() + ")";
            return ExecuteScalar(SQL, parList.ToArray());
        }

        /// <summary>
        /// 批量单表插入
        /// </summary>
        public int Inserts(List<Dictionary<string, object>> listInfo, string tableName)
        {
            // Builds every statement first and runs them together at the end. An empty list, or
            // any empty dictionary inside it, returns 0 before anything is executed, so nothing in
            // the batch runs.
            if (listInfo.Count == 0)
            {
                return 0;
            }
            List<string> sqllist = new List<string>();
            List<IDbDataParameter[]> parlist = new List<IDbDataParameter[]>();
            foreach (var info in listInfo)
            {
                if (info.Count == 0)
                {
                    return 0;
                }
                StringBuilder fieldName = new StringBuilder();
                StringBuilder fieldValue = new StringBuilder();
                List<IDbDataParameter> parList = new List<IDbDataParameter>();
                foreach (var item in info)
                {
                    string key = item.Key;
                    fieldName.Append(key + ",");
                    fieldValue.Append("@" + key + ",");
                    parList.Add(DBHelper.CreateParameter(key, item.Value));
                }
                fieldName.Remove(fieldName.Length - 1, 1);
                fieldValue.Remove(fieldValue.Length - 1, 1);
                var SQL = "insert into " + tableName + "(" + fieldName.ToString() + ") values(" + fieldValue.ToString() + ")";
                sqllist.Add(SQL);
                parlist.Add(parList.ToArray());
            }
            // Returns the total of the rows inserted by all the statements in the batch.
            return ExecuteNonQuery(sqllist, parlist);
        }

        /// <summary>
        /// 单表删除
        /// </summary>
        public Boolean Delete(string keyName, object key, string tableName)
        {
            // For keyName "Id" and table T, the SQL is "delete from T where Id=@Id", with one
            // parameter named Id. True when at least one row was deleted, so a key that matches
            // several rows still counts as success.
            String SQL = "delete from " + tableName + " where " + keyName + "=@" + keyName + "";
            List<IDbDataParameter> parList = new List<IDbDataParameter>();
            parList.Add(DBHelper.CreateParameter(keyName, key));
            return ExecuteNonQuery(SQL, parList.ToArray()) > 0;
        }

        /// <summary>
        /// 批量单表删除
        /// </summary>
        public int Deletes(string keyName, List<object> listKey, string tableName)
        {
            // The same SQL text is repeated for every key, each with its own one-parameter array.
            // The result is the total number of rows deleted, and an empty key list returns 0
            // without touching the database.
            if (listKey.Count == 0)
            {
                return 0;
            }
            List<string> sqllist = new List<string>();
            List<IDbDataParameter[]> parlist = new List<IDbDataParameter[]>();
            foreach (var key in listKey)
            {
                string SQL = "delete from " + tableName + " where " + keyName + "=@" + keyName + "";
                List<IDbDataParameter> parList = new List<IDbDataParameter>();
                parList.Add(DBHelper.CreateParameter(keyName, key));
                sqllist.Add(SQL);
                parlist.Add(parList.ToArray());
            }

            return ExecuteNonQuery(sqllist, parlist);
        }

        /// <summary>
        /// 单表更新
        /// </summary>
        public Boolean Update(Dictionary<string, object> info, string tableName, string keyName)
        {
            // The key column must be present, and at least one other column must be present to
            // set; otherwise there would be no SET clause to build.
            if (!info.ContainsKey(keyName))
            {
                return false;
            }
            if (info.Count == 1)
            {
                return false;
            }
            StringBuilder fieldIndex = new StringBuilder();

            List<IDbDataParameter> parList = new List<IDbDataParameter>();
            // The key column is skipped in the SET clause and its parameter is added last. For
            // example, {Id:5, Name:"x"} with key Id and table T becomes "update T set Name=@Name
            // where Id=@Id".
            foreach (var item in info)
            {
                var key = item.Key;
                if (key != keyName)
                {
                    fieldIndex.Append(key + "=@" + key + ",");
                    parList.Add(DBHelper.CreateParameter(key, item.Value));
                }
            }
            fieldIndex.Remove(fieldIndex.Length - 1, 1);
            string SQL = "update " + tableName + " set " + fieldIndex + " where " + keyName + "=@" + keyName + "";
            parList.Add(DBHelper.CreateParameter(keyName, info[keyName]));
            // True only when exactly one row was updated, so zero or several matching rows both
            // give false.
            return ExecuteNonQuery(SQL, parList.ToArray()) == 1;
        }

        /// <summary>
        /// 批量单表更新
        /// </summary>
        public int Updates(List<Dictionary<string, object>> listInfo, string tableName, string keyName)
        {
            // Uses the same checks as Update, but any dictionary that fails them returns 0 for the
            // whole batch before any statement is executed.
            if (listInfo.Count == 0)
            {
                return 0;
            }
            List<string> sqllist = new List<string>();
            List<IDbDataParameter[]> parlist = new List<IDbDataParameter[]>();
            foreach (var info in listInfo)
            {
                if (!info.ContainsKey(keyName))
                {
                    return 0;
                }
                if (info.Count == 1)
                {
                    return 0;
                }
                StringBuilder fieldIndex = new StringBuilder();

                List<IDbDataParameter> parList = new List<IDbDataParameter>();
                foreach (var item in info)
                {
                    var key = item.Key;
                    if (key != keyName)
                    {
                        fieldIndex.Append(key + "=@" + key + ",");
                        parList.Add(DBHelper.CreateParameter(key, item.Value));
                    }
                }
                fieldIndex.Remove(fieldIndex.Length - 1, 1);
                string SQL = "update " + tableName + " set " + fieldIndex + " where " + keyName + "=@" + keyName + "";
                parList.Add(DBHelper.CreateParameter(keyName, info[keyName]));
                sqllist.Add(SQL);
                parlist.Add(parList.ToArray());
            }

            // Returns the sum of the affected rows over all the generated update statements.
            return ExecuteNonQuery(sqllist, parlist);
        }

        /// <summary>
        /// 查询
        /// </summary>
        public List<Dictionary<string, object>> Selects(string sql, params IDbDataParameter[] list)
        {
            // Each result row becomes a dictionary keyed by column name, with the values taken as
            // stored in the DataTable. A query with no rows gives an empty list.
            List<Dictionary<string, object>> reval = new List<Dictionary<string, object>>();
            var datatable = ExecuteReader(sql, list);
            foreach (DataRow row in datatable.Rows)
            {
                Dictionary<string, object> info = new Dictionary<string, object>();
                foreach (DataColumn col in datatable.Columns)
                {
                    info.Add(col.ColumnName, row[col.Ordinal]);
                }
                reval.Add(info);
            }
            return reval;
        }
    }
}
