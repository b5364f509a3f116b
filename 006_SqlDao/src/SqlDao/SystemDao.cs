/*
 * Counts db_api rows on the database chosen by datas_index that share a code, company, store and
 * type, so that a count above 0 means such a row already exists.
 */
using CyriFen;
using System;
using System.Data;

namespace SqlDao
{
    public class SystemDao
    {
        #region 根据条件，查询指定公司、指定连锁店、指定API类型的指定值，在数量
        /// <summary>
        /// 根据条件，查询指定公司、指定连锁店、指定API类型的指定值，在数量
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="api_code"></param>
        /// <param name="api_company"></param>
        /// <param name="api_store"></param>
        /// <param name="api_type"></param>
        /// <returns></returns>
        public static int SelectAPINumbeByInsert(int datas_index, string api_code, string api_company, string api_store, string api_type)
        {
            int regInt = 0;
            // Company and store arrive as strings but are bound as Int32, while code and type are
            // bound as strings; the count is 0 when nothing matches.
            regInt = Convert.ToInt32(DBHelper.DBNList[datas_index].ExecuteScalar("select count(api_id) from db_api with (nolock) " +
                "where api_code=@api_code and api_company=@company and api_store=@store and api_type=@api_type",
                DBHelper.CreateParameter("api_code", DbType.String, api_code),
                DBHelper.CreateParameter("company", DbType.Int32, api_company),
                DBHelper.CreateParameter("store", DbType.Int32, api_store),
                DBHelper.CreateParameter("api_type", DbType.String, api_type)));
            return regInt;
        }

        /// <summary>
        /// 根据条件，查询指定公司、指定连锁店、指定API类型的指定值，在数量
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="api_code"></param>
        /// <param name="api_company"></param>
        /// <param name="api_store"></param>
        /// <param name="api_type"></param>
        /// <returns></returns>
        public static int SelectAPINumbeByUpdate(int datas_index, int api_id, string api_code, string api_company, string api_store, string api_type)
        {
            int regInt = 0;
            // api_id<>@api_id leaves the edited row out of the count. For example, if only row 5
            // holds code A, checking id 5 with A returns 0, while checking id 6 with A returns 1.
            regInt = Convert.ToInt32(DBHelper.DBNList[datas_index].ExecuteScalar("select count(api_id) from db_api with (nolock) " +
                "where api_code=@api_code and api_id<>@api_id and api_company=@company and api_store=@store and api_type=@api_type",
                DBHelper.CreateParameter("api_code", DbType.String, api_code),
                DBHelper.CreateParameter("api_id", DbType.Int32, api_id),
                DBHelper.CreateParameter("company", DbType.Int32, api_company),
                DBHelper.CreateParameter("store", DbType.Int32, api_store),
                DBHelper.CreateParameter("api_type", DbType.String, api_type)));
            return regInt;
        }
        #endregion 指定API类型的指定值，在数量
    }
}
