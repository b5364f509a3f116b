/*
 * Builds parameterized SQL text for insert, delete, update and select from column-name/value
 * dictionaries and runs it on the DBHelper.DBNList entry chosen by datas_index. Each write method
 * walks the dictionary once, writing column names or name=@name pairs with one parameter per key,
 * then trims the trailing comma before formatting the statement. Batch variants build one
 * statement and one parameter array per row into two index-aligned lists and pass both to a single
 * ExecuteNonQuery call. Select methods turn each DataTable row into a dictionary keyed by column
 * name; SelectKey, SelectAll and SelectBy compose the text and delegate to SelectOne or Selects.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

namespace CyriFen
{
    /// <summary>
    /// All members are static and the class holds no state; every call receives its connection
    /// index explicitly, so each call can target any entry of DBNList.
    /// </summary>
    public class DALHelp
    {
        #region CRUD操作

        #region INSERT 插入

        /// <summary>
        /// 插入实体对象（新增一行到表）
        /// </summary>
        /// <param name="info">实体对象</param>
        /// <param name="tableName">表名称</param>
        /// <returns>是否操作成功</returns>
        public static bool Insert(int datas_index, Dictionary<string, object> info, string tableName)
        {

            // An empty dictionary must be rejected here, because otherwise both builders stay
            // empty and the trailing-comma Remove below would be called with a start index of -1
            // and throw ArgumentOutOfRangeException.
            if (info.Count == 0)
            {
                throw new Exception("没有任何数据可以添加,操作中止!");
            }

            // sb1 collects the column list and sb2 the matching placeholder list; filling both in
            // the same loop keeps names and placeholders in the same order, whatever order the
            // dictionary enumerates in.
            StringBuilder sb1 = new StringBuilder();
            StringBuilder sb2 = new StringBuilder();
            List<IDbDataParameter> list = new List<IDbDataParameter>();

            foreach (KeyValuePair<string, object> kv in info)
            {
                string dictKey = kv.Key;

                sb1.Append(dictKey + ",");
                sb2.Append("@" + dictKey + ",");

                // Each key also yields one parameter built from the same key, so every @key
                // placeholder in the statement has a value.
                list.Add(DBHelper.CreateParameter(dictKey, kv.Value));
            }

            // Drop the comma left after the last entry of each list.
            sb1.Remove(sb1.Length - 1, 1);
            sb2.Remove(sb2.Length - 1, 1);


            // Example: info {name:"a", age:3} with tableName "T" gives "insert into T(name,age)
            // values(@name,@age)". Table and column names go into the text directly; only the
            // values travel as parameters.
            string sql = string.Format("insert into {0}({1}) values({2})", tableName, sb1.ToString(), sb2.ToString());

            // Success means exactly one affected row.
            return DBHelper.DBNList[datas_index].ExecuteNonQuery(sql, list.ToArray()) == 1;
        }

        /// <summary>
        /// 插入实体对象（新增一行到表），并返回自增长的主键
        /// </summary>
        /// <param name="info">实体对象</param>
        /// <param name="tableName">表名称</param>
        /// <param name="keyName">主键字段的名称</param>
        /// <returns>返回自增长的主键</returns>
        public static string Insert(int datas_index, Dictionary<string, object> info, string tableName, string keyName)
        {
            // Same empty-input guard as the single-row Insert, protecting the comma trims below.
            if (info.Count == 0)
            {
                throw new Exception("没有任何数据可以添加,操作中止!");
            }

            StringBuilder sb1 = new StringBuilder();
            StringBuilder sb2 = new StringBuilder();
            List<IDbDataParameter> list = new List<IDbDataParameter>();

            foreach (KeyValuePair<string, object> kv in info)
            {
                string dictKey = kv.Key;

                sb1.Append(dictKey + ",");
                sb2.Append("@" + dictKey + ",");

                list.Add(DBHelper.CreateParameter(dictKey, kv.Value));
            }

            sb1.Remove(sb1.Length - 1, 1);
            sb2.Remove(sb2.Length - 1, 1);


            // The OUTPUT Inserted.<keyName> clause is SQL Server syntax that returns the new row's
            // key column as a result, which is why ExecuteScalar is used here. Example: keyName
            // "id" gives "insert into T(name) output Inserted.id values(@name)".
            string sql = string.Format("insert into {0}({1}) output Inserted." + keyName + " values({2})", tableName, sb1.ToString(), sb2.ToString());

            // The key comes back as a string, so callers convert it to the column's real type
            // themselves.
            return DBHelper.DBNList[datas_index].ExecuteScalar(sql, list.ToArray());
        }

        /// <summary>
        /// 插入实体对象集合（新增多行到表）
        /// </summary>
        /// <param name="listInfo">实体对象集合</param>
        /// <param name="tableName">表名称</param>
        /// <returns>受影响的行数</returns>
        public static int Inserts(int datas_index, List<Dictionary<string, object>> listInfo, string tableName)
        {
            // An empty list is rejected before any statement is built, and an empty row is
            // rejected inside the loop, so one bad row aborts the whole batch before anything is
            // sent.
            if (listInfo.Count == 0)
            {
                throw new Exception("没有任何数据可以添加,操作中止!");
            }

            List<string> listStrSql = new List<string>();
            List<IDbDataParameter[]> para = new List<IDbDataParameter[]>();

            // Each row gets its own builders and parameter list, so rows in one batch may have
            // different column sets.
            foreach (Dictionary<string, object> info in listInfo)
            {
                if (info.Count == 0)
                {
                    throw new Exception("表格中的一行没有任何数据可以添加,操作中止!");
                }

                StringBuilder sb1 = new StringBuilder();
                StringBuilder sb2 = new StringBuilder();
                List<IDbDataParameter> list = new List<IDbDataParameter>();

                foreach (KeyValuePair<string, object> kv in info)
                {

                    string dictKey = kv.Key;

                    sb1.Append(dictKey + ",");
                    sb2.Append("@" + dictKey + ",");

                    list.Add(DBHelper.CreateParameter(dictKey, kv.Value));
                }

                sb1.Remove(sb1.Length - 1, 1);
                sb2.Remove(sb2.Length - 1, 1);


                string sql = string.Format("insert into {0}({1}) values({2})", tableName, sb1.ToString(), sb2.ToString());

                // listStrSql[i] and para[i] belong to the same row; the two lists must keep the
                // same length and order for the batch call.
                listStrSql.Add(sql);
                para.Add(list.ToArray());
            }

            // The whole batch goes to the chosen DBNList entry in one call, and its integer result
            // is returned as the affected-row count.
            return DBHelper.DBNList[datas_index].ExecuteNonQuery(listStrSql, para);
        }

        #endregion

        #region DELETE 删除

        /// <summary>
        /// 根据指定的键、值删除匹配的一行
        /// </summary>
        /// <param name="keyName">键名称</param>
        /// <param name="key">键的值</param>
        /// <param name="tableName">表名称</param>
        /// <returns>是否删除成功</returns>
        public static bool Delete(int datas_index, string keyName, object key, string tableName)
        {
            // Example: keyName "id" and tableName "T" give "delete from T where id=@id".
            string sql = string.Format("delete from {0} where {1}=@{1}", tableName, keyName);

            List<IDbDataParameter> list = new List<IDbDataParameter>();
            list.Add(DBHelper.CreateParameter(keyName, key));

            // Unlike Insert and Update, any positive count is success, so a key matching several
            // rows returns true and all of those rows are removed.
            return DBHelper.DBNList[datas_index].ExecuteNonQuery(sql, list.ToArray()) > 0;
        }


        /// <summary>
        /// 批量删除
        /// </summary>
        /// <param name="keyName">键名称</param>
        /// <param name="listKey">键的值集合</param>
        /// <param name="tableName">表名称</param>
        /// <returns>受影响的行数</returns>
        public static int Deletes(int datas_index, string keyName, List<object> listKey, string tableName)
        {
            // An empty key list throws rather than returning 0.
            if (listKey.Count == 0)
            {
                throw new Exception("没有任何数据可以删除,操作中止!");
            }

            List<string> listStrSql = new List<string>();
            List<IDbDataParameter[]> para = new List<IDbDataParameter[]>();

            foreach (object key in listKey)
            {
                // The statement text is the same for every key; only the parameter array differs,
                // one per key in listKey order.
                string delete_sql = string.Format("delete from {0} where {1}=@{1}", tableName, keyName);

                List<IDbDataParameter> list = new List<IDbDataParameter>();
                list.Add(DBHelper.CreateParameter(keyName, key));

                listStrSql.Add(delete_sql);
                para.Add(list.ToArray());
            }

            // Returns the count the batch ExecuteNonQuery reports for all the deletes together.
            return DBHelper.DBNList[datas_index].ExecuteNonQuery(listStrSql, para);
        }

        #endregion

        #region UPDATE 更新

        /// <summary>
        /// 更新一个实体对象
        /// </summary>
        /// <param name="info">实体对象</param>
        /// <param name="tableName">表名称</param>
        /// <param name="keyName">主键名称</param>
        /// <returns>是否更新成功</returns>
        public static bool Update(int datas_index, Dictionary<string, object> info, string tableName, string keyName)
        {
            // The key must be present because it supplies the where clause; a row holding only the
            // key has nothing to set, and letting it through would leave the builder empty so the
            // comma trim would throw.
            if (!info.ContainsKey(keyName))
            {
                throw new Exception("主键没有赋值,操作中止!");
            }
            if (info.Count == 1)
            {
                throw new Exception("没有提供可供更新的字段,操作中止!");
            }

            StringBuilder sb = new StringBuilder();
            List<IDbDataParameter> list = new List<IDbDataParameter>();

            // The key column is skipped so it never appears in the set list; its parameter is
            // added last, after the loop.
            foreach (KeyValuePair<string, object> kv in info)
            {
                string dictKey = kv.Key;

                if (dictKey != keyName)
                {
                    sb.Append(dictKey + "=@" + dictKey + ",");
                    list.Add(DBHelper.CreateParameter(dictKey, kv.Value));
                }
            }

            sb.Remove(sb.Length - 1, 1);

            // Example: info {id:5, name:"a", age:3} with keyName "id" and tableName "T" gives
            // "update T set name=@name,age=@age where id=@id", with parameters name, age, id in
            // that order.
            string sql = string.Format("update {0} set {1} where {2}=@{2}", tableName, sb, keyName);

            list.Add(DBHelper.CreateParameter(keyName, info[keyName]));

            // Requires exactly one affected row; if the key matches no row or several rows, the
            // result is false.
            return DBHelper.DBNList[datas_index].ExecuteNonQuery(sql, list.ToArray()) == 1;
        }

        /// <summary>
        /// 更新实体对象集合
        /// </summary>
        /// <param name="listInfo">实体对象集合</param>
        /// <param name="tableName">表名称</param>
        /// <param name="keyName">主键名称</param>
        /// <returns>受影响的行数</returns>
        public static int Updates(int datas_index, List<Dictionary<string, object>> listInfo, string tableName, string keyName)
        {
            // Rows are validated one by one while building, so the first row missing its key or
            // holding only the key throws before any update is sent.
            if (listInfo.Count == 0)
            {
                throw new Exception("没有提供可供更新的行,操作中止!");
            }

            List<string> listStrSql = new List<string>();
            List<IDbDataParameter[]> para = new List<IDbDataParameter[]>();

            foreach (Dictionary<string, object> info in listInfo)
            {
                if (!info.ContainsKey(keyName))
                {
                    throw new Exception("表格中的一行主键没有赋值,操作中止!");
                }
                if (info.Count == 1)
                {
                    throw new Exception("表格中的一行没有提供可供更新的字段,操作中止!");
                }

                StringBuilder sb = new StringBuilder();
                List<IDbDataParameter> list = new List<IDbDataParameter>();

                foreach (KeyValuePair<string, object> kv in info)
                {
                    string dictKey = kv.Key;

                    if (dictKey != keyName)
                    {
                        sb.Append(dictKey + "=@" + dictKey + ",");
                        list.Add(DBHelper.CreateParameter(dictKey, kv.Value));
                    }
                }

                sb.Remove(sb.Length - 1, 1);

                // Same statement shape as Update; each row's text and parameter array sit at the
                // same index in the two lists.
                string sql = string.Format("update {0} set {1} where {2}=@{2}", tableName, sb, keyName);

                list.Add(DBHelper.CreateParameter(keyName, info[keyName]));

                listStrSql.Add(sql);
                para.Add(list.ToArray());
            }

            return DBHelper.DBNList[datas_index].ExecuteNonQuery(listStrSql, para);

        }

        #endregion

        #region SELECT 查询

        #region 根据指定的键、值匹配的一行


        /// <summary>
        /// 根据指定的键、值查询匹配的一行
        /// </summary>
        /// <param name="keyName">键名称</param>
        /// <param name="key">键的值</param>
        /// <param name="tableName">表名称</param>
        /// <param name="selectStr">要查询的字段，多个字段用逗号分割,比如"id,name"</param>
        /// <returns>符合条件的一行对象</returns>
        public static Dictionary<string, object> SelectKey(int datas_index, string keyName, object key, string tableName, string selectStr)
        {
            // selectStr goes in verbatim, for example "id,name" with keyName "id" gives "select
            // id,name from T where id=@id"; an empty selectStr is not replaced here.
            string sql = string.Format("select {0} from {1} where {2}=@{2}", selectStr, tableName, keyName);

            List<IDbDataParameter> list = new List<IDbDataParameter>();
            list.Add(DBHelper.CreateParameter(keyName, key));

            // Only the first matching row is returned; no match gives an empty dictionary.
            return SelectOne(datas_index, sql, list.ToArray());
        }
        #endregion

        #region 查询表格对象集合




        /// <summary>
        /// 排序语句只许列名、逗号、空格与 asc/desc
        /// </summary>
        public static bool IsSafeOrder(string orderStr)
        {
            // Accepts any string made only of word characters (letters, digits, underscore),
            // whitespace, commas and dots, such as "order by id desc" or "t.id asc,name"; null is
            // treated as empty and passes.
            return System.Text.RegularExpressions.Regex.IsMatch(orderStr ?? "", @"^[\w\s,\.]*$");
        }

        /// <summary>
        /// 查询整张表格
        /// </summary>
        /// <param name="tableName">表名称</param>
        /// <param name="orderStr">排序关键词</param>
        /// <param name="selectStr">要查询的字段，多个字段用逗号分割,比如"id,name"</param>
        /// <returns>符合条件的集合</returns>
        public static List<Dictionary<string, object>> SelectAll(int datas_index, string tableName, string orderStr, string selectStr)
        {
            // The order text is checked before it is spliced into the statement; parentheses,
            // quotes, semicolons or operators make it fail and throw.
            if (!IsSafeOrder(orderStr))
            {
                throw new Exception("参数错误,操作中止!");
            }

            // Removing "order by" lets callers pass either "order by id desc" or "id desc"; both
            // give "select id,name from T order by id desc". A blank result adds no order clause.
            string order = orderStr.Replace("order by", "").Trim();
            string sql = string.Format("select {0} from {1} {2}", selectStr, tableName, order == "" ? "" : "order by " + order);
            return Selects(datas_index, sql);

        }

        /// <summary>
        /// 条件查询多行
        /// </summary>
        /// <param name="where">条件关键词</param>
        /// <param name="tableName">表名称</param>
        /// <param name="orderStr">排序关键词</param>
        /// <param name="selectStr">要查询的字段，多个字段用逗号分割,比如"id,name",传入空引号为查询所有字段</param>
        /// <param name="para">sql参数</param>
        /// <returns>符合条件的集合</returns>
        public static List<Dictionary<string, object>> SelectBy(int datas_index, string where, string tableName, string selectStr, string orderStr, params IDbDataParameter[] para)
        {
            // Same order-text check and "order by" stripping as SelectAll.
            if (!IsSafeOrder(orderStr))
            {
                throw new Exception("参数错误,操作中止!");
            }
            // Here an empty selectStr means all columns.
            if (selectStr == "")
            {
                selectStr = "*";
            }

            string order = orderStr.Replace("order by", "").Trim();
            // where is inserted as is and must carry its own "where" keyword, with its
            // placeholders filled from para. Example: where "where age>@age", tableName "T",
            // selectStr "", orderStr "name" gives "select * from T where age>@age order by name".
            string sql = string.Format("select {0} from {1} {2} {3}", selectStr, tableName, where, order == "" ? "" : "order by " + order);
            return Selects(datas_index, sql, para);
        }


        /// <summary>
        /// 查询符合条件的第一行
        /// </summary>
        /// <param name="sql">SQL语句</param>
        /// <param name="list">参数</param>
        /// <returns>符合条件的第一行对象</returns>
        public static Dictionary<string, object> SelectOne(int datas_index, string sql, params IDbDataParameter[] list)
        {
            // Created up front so a query with no rows returns an empty dictionary rather than
            // null.
            Dictionary<string, object> dict = new Dictionary<string, object>();
            DataTable dt = DBHelper.DBNList[datas_index].ExecuteReader(sql, list);

            if (dt.Rows.Count > 0)
            {
                foreach (DataColumn col in dt.Columns)
                {
                    // Only row 0 is read and later rows are ignored; values are stored as the
                    // DataRow holds them, so database nulls appear as DBNull.Value.
                    dict.Add(col.ColumnName, dt.Rows[0][col.Ordinal]);
                }
            }

            return dict;

        }


        /// <summary>
        /// 查询表格对象集合
        /// </summary>
        /// <param name="sql">SQL语句</param>
        /// <param name="list">参数</param>
        /// <returns>符合条件的表格对象集合</returns>
        public static List<Dictionary<string, object>> Selects(int datas_index, string sql, params IDbDataParameter[] list)
        {
            // Each DataRow becomes a new dictionary keyed by column name; an empty result yields
            // an empty list, not null.
            List<Dictionary<string, object>> listDict = new List<Dictionary<string, object>>();
            DataTable dt = DBHelper.DBNList[datas_index].ExecuteReader(sql, list);

            foreach (DataRow row in dt.Rows)
            {
                Dictionary<string, object> dict = new Dictionary<string, object>();
                foreach (DataColumn col in dt.Columns)
                {
                    dict.Add(col.ColumnName, row[col.Ordinal]);
                }
                listDict.Add(dict);
            }

            return listDict;

        }

        /// <summary>
        /// 查询表格对象集合
        /// </summary>
        /// <param name="sql">SQL语句</param>
        /// <param name="list">参数</param>
        /// <returns>符合条件的表格对象集合</returns>
        public static List<Dictionary<string, object>> Selects2(int datas_index, string sql, params IDbDataParameter[] list)
        {
            List<Dictionary<string, object>> listDict = new List<Dictionary<string, object>>();
            // Same row-to-dictionary conversion as Selects, but the table comes from
            // ExecuteReader2 on the chosen DBNList entry.
            DataTable dt = DBHelper.DBNList[datas_index].ExecuteReader2(sql, list);

            foreach (DataRow row in dt.Rows)
            {
                Dictionary<string, object> dict = new Dictionary<string, object>();
                foreach (DataColumn col in dt.Columns)
                {
                    dict.Add(col.ColumnName, row[col.Ordinal]);
                }
                listDict.Add(dict);
            }

            return listDict;

        }
        #endregion


        #endregion

        #endregion


    }

}
