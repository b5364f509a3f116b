/*
 * Runs a paged SELECT against one of several indexed databases in two passes. It first wraps the
 * filtered, grouped query in a subquery to get the row count and any requested column sums. It
 * then builds the page query with TOP, ROW_NUMBER() or OFFSET/FETCH and stores the result either
 * as a DataTable or as a list of dictionaries. PageSize, PageIndex, Pagetype, IsTable and
 * IsTimeout are read when PageSelectBy runs, and it writes RecordCount, PageCount, SumInfo and
 * either Dt or rows back onto the same instance, possibly adjusting PageIndex too.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlClient;
namespace CyriFen
{
    //分页处理类
    public class PageHelp
    {
        /// <summary>
        /// 与此分页有关连的数据库
        /// </summary>
        int datas2_index = 0;
        /// <summary>
        /// 分页数据（固定字段：rows（查询结果集）,PageIndex,PageSize,RecordCount,PageCount，自定义字段：所有SumList指定的键名的总和）
        /// </summary>
        private List<Dictionary<string, object>> _rows;
        /// <summary>
        /// 分页数据（固定字段：Dt（查询结果集）,PageIndex,PageSize,RecordCount,PageCount，自定义字段：所有SumList指定的键名的总和）
        /// 相关IsTable
        /// </summary>
        private DataTable _dt;
        /// <summary>
        /// 总和数据（自定义字段：RecordCount 总条数以及所有SumList指定的键名的总和）
        /// </summary>
        private Dictionary<string, object> _sumInfo;
        /// <summary>
        /// 分页处理类
        /// </summary>
        /// <param name="datas_index">数据库</param>
        public PageHelp(int datas_index)
        {
            // The index is passed to DALHelp and used to pick an entry of DBHelper.DBNList for
            // every query this instance runs.
            this.datas2_index = datas_index;
        }
        /// <summary>
        /// 是否超时关闭
        /// </summary>
        private bool _isTimeout = true;
        /// <summary>
        /// 是否超时关闭
        /// </summary>
        public bool IsTimeout
        {
            get { return _isTimeout; }
            // Read only by PageSelectBy: true uses ExecuteReader or DALHelp.Selects, false uses
            // ExecuteReader2 or DALHelp.Selects2.
            set { _isTimeout = value; }
        }
        /// <summary>
        /// 以Table返回 默认为false
        /// </summary>
        private bool _isTable = false;
        /// <summary>
        /// 当前页序号
        /// </summary>
        private int _pageIndex = 1;
        /// <summary>
        /// 以Table返回 默认为false
        /// </summary>
        public bool IsTable
        {
            get { return _isTable; }
            // When true the page is stored in Dt and rows is not assigned; when false it is stored
            // in rows and Dt is not assigned.
            set { _isTable = value; }
        }
        /// <summary>
        /// 当前页序号
        /// </summary>
        public int PageIndex
        {
            get { return _pageIndex; }
            // PageSelectBy changes this in place for paged queries: 0 or below becomes 1, and a
            // value past PageCount becomes PageCount when any records exist.
            set { _pageIndex = value; }
        }
        /// <summary>
        /// 每页条数
        /// </summary>
        private int _pageSize = -1;
        /// <summary>
        /// 记录总数
        /// </summary>
        private int _recordCount = 0;
        /// <summary>
        /// 页总数
        /// </summary>
        private int _pageCount = 0;
        /// <summary>
        /// 每页条数
        /// </summary>
        public int PageSize
        {
            get { return _pageSize; }
            // The default -1 means unpaged: PageCount becomes 1 and the query returns at most
            // 50000 rows via TOP.
            set { _pageSize = value; }
        }
        /// <summary>
        /// 记录总数
        /// </summary>
        public int RecordCount
        {
            get { return _recordCount; }
            // Set by PageSelectBy from the recordcount column of the sum query, so with a groupStr
            // it counts groups rather than source rows.
            set { _recordCount = value; }
        }
        /// <summary>
        /// 页总数
        /// </summary>
        public int PageCount
        {
            get { return _pageCount; }
            set { _pageCount = value; }
        }
        /// <summary>
        /// 分页数据（固定字段：rows（查询结果集）,PageIndex,PageSize,RecordCount,PageCount，自定义字段：所有SumList指定的键名的总和）
        /// </summary>
        public List<Dictionary<string, object>> rows
        {
            get { return _rows; }
            set { _rows = value; }
        }
        /// <summary>
        /// 分页数据（固定字段：Dt（查询结果集）,PageIndex,PageSize,RecordCount,PageCount，自定义字段：所有SumList指定的键名的总和）
        /// 相关IsTable
        /// </summary>
        public DataTable Dt
        {
            get { return _dt; }
            set { _dt = value; }
        }
        /// <summary>
        /// 总和数据（自定义字段：RecordCount 总条数以及所有SumList指定的键名的总和）
        /// </summary>
        public Dictionary<String, Object> SumInfo
        {
            get { return _sumInfo; }
            // Holds the single row of the sum query: recordcount plus one entry per sumObj key.
            set { _sumInfo = value; }
        }
        /// <summary>
        /// 分页类型 1:Row_Number()  2:OFFSET FETCH NEXT ROWS
        /// </summary>
        private int _pagetype = 2;
        /// <summary>
        /// 分页类型 1:Row_Number()  2:OFFSET FETCH NEXT ROWS
        /// </summary>
        public int Pagetype
        {
            get { return _pagetype; }
            // Only affects pages after the first; page 1 of a paged query uses TOP whatever this
            // is set to.
            set { _pagetype = value; }
        }
        #region 核心方法
        /// <summary>
        /// 获取分页数据
        /// </summary>
        /// <param name="where">带where的查询条件,如:(where 1=1 and age>10)</param>
        /// <param name="tableName">表名或视图名</param>
        /// <param name="selectStr">列名，可选带函数与别名(例:tb.ID审核,max(Date)...)。当为””表示查所有(*)</param>
        /// <param name="groupStr">分组(如:group by tb.ID)</param>
        /// <param name="orderStr">排序语句(如:ORDER BY id ASC)</param>
        /// <param name="sumObj">需要指定合计值 指定后会在datas自动添加键名对应的合计值</param>
        /// <param name="keyName">唯一键或主键,将用于排序和汇总 (计数按行)</param>
        /// <param name="para">条件匹配参数</param>
        public void PageSelectBy(string where, string tableName, string selectStr, string orderStr, Dictionary<string, string> sumObj, string keyName, string groupStr, params IDbDataParameter[] para)
        {
            if (selectStr == "")
            {
                selectStr = "*";
            }
            if (where == "")
            {
                where = "where 1=1";
            }
            StringBuilder sum = new StringBuilder();
            sum.Append("count(*) as recordcount,");
            // Each value is spliced in as a SQL expression and each key becomes a column alias,
            // e.g. {"Total":"amount"} gives isnull(sum(amount),0) as Total; ISNULL turns the sum
            // over no rows into 0 instead of NULL.
            foreach (var item in sumObj)
            {
                sum.Append("isnull(sum(" + item.Value + "),0) as " + item.Key + ",");
            }
            // Drops the trailing comma; count(*) is appended first, so there is always at least
            // one column left.
            sum.Remove(sum.Length - 1, 1);
            string sql_temp_table = string.Format("select {0} from {1} {2} {3}", selectStr, tableName, where, groupStr);
            // Counting over the grouped subquery lets count(*) and the sums see the same rows the
            // page query selects from.
            string sql2 = string.Format("select {0} from ({1}) as tmp", sum, sql_temp_table);
            SumInfo = DALHelp.SelectOne(datas2_index,sql2, para);
            RecordCount = int.Parse(SumInfo["recordcount"].ToString());
            if (PageSize == -1)
            {
                PageCount = 1;
            }
            else
            {
                // Integer ceiling division: 25 records at 10 per page gives 24/10+1 = 3; 0 records
                // gives -1/10+1 = 1 because C# division truncates toward zero.
                PageCount = (RecordCount - 1) / PageSize + 1;
            }
            if (orderStr == "")
            {
                // An ORDER BY is required by both row_number() Over and OFFSET FETCH, so keyName
                // is the fallback sort.
                orderStr = "order by " + keyName;
            }
            // The check runs after the default is applied, so a keyName-based order is validated
            // too.
            if (!DALHelp.IsSafeOrder(orderStr))
            {
                throw new Exception("参数错误,操作中止!");
            }
            string sql;
            if (PageSize == -1)
            {
                // Removing "order by" and prefixing it again yields one order by clause; the space
                // that followed the removed words keeps "by" apart from the first column.
                sql = string.Format("select top 50000 {0} from {1} {2} {3}", selectStr, tableName, where, (groupStr != "" ? groupStr + " " : "") + "order by" + orderStr.Replace("order by", ""));
            }
            else
            {
                if (PageIndex <= 0)
                {
                    PageIndex = 1;
                }
                // The RecordCount guard leaves PageIndex unchanged when nothing matched, since
                // PageCount is still 1 then.
                if (RecordCount > 0 && PageIndex > PageCount)
                {
                    PageIndex = PageCount;
                }
                if (PageIndex == 1)
                {
                    // The first page needs no offset, so TOP PageSize is enough.
                    sql = string.Format("select top {0} {1} from {2} {3} {4}", PageSize, selectStr, tableName, where, (groupStr != "" ? groupStr + " " : "") + "order by" + orderStr.Replace("order by", ""));
                }
                else
                {
                    if (Pagetype == 1)
                    {
                        // For page 3 at 10 per page this keeps rowIndex 21 to 30; the extra
                        // rowIndex column is part of each returned row.
                        sql = string.Format("select * from (select row_number() Over({1}) rowIndex,* from (select {0} from {2} {3}{6}) tmp) a where rowIndex between {4} and {5}", selectStr, "order by" + orderStr.Replace("order by", ""), tableName, where, (PageIndex - 1) * PageSize + 1, PageIndex * PageSize, groupStr != "" ? " " + groupStr : "");
                    }
                    else
                    {
                        // For page 3 at 10 per page this skips 20 rows and fetches the next 10.
                        sql = string.Format("select {0} from {2} {3} {1} offset {4} rows fetch next {5} rows only", selectStr, (groupStr != "" ? groupStr + " " : "") + "order by" + orderStr.Replace("order by", ""), tableName, where, (PageIndex - 1) * PageSize, PageSize);
                    }
                }
            }
            // The page query reuses the same para array as the sum query, so both must accept the
            // same parameters.
            if (IsTable)
            {
                if (IsTimeout)
                {
                    Dt = DBHelper.DBNList[datas2_index].ExecuteReader(sql, para);
                }
                else
                {
                    Dt = DBHelper.DBNList[datas2_index].ExecuteReader2(sql, para);
                }
            }
            else
            {
                if (IsTimeout)
                {
                    rows = DALHelp.Selects(datas2_index,sql, para);
                }
                else
                {
                    rows = DALHelp.Selects2(datas2_index, sql, para);
                }
            }
           
        }
        #endregion
    }
}
