/*
 * Fetches a few named columns of one db_goods, db_house or db_account row by its id through
 * DALHelp.SelectKey, on the database chosen by datas_index.
 */
using System.Collections.Generic;
using CyriFen;

namespace SqlDao
{
    public class JxcBaseDao
    {
        #region 商品
        /// <summary>
        /// 商品
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="goods_id"></param>
        /// <returns></returns>
        public static Dictionary<string, object> goodsByID(int datas_index, string goods_id)
        {
            // The table argument carries the with (nolock) hint together with the table name, and
            // the last argument lists the columns returned.
            return DALHelp.SelectKey(datas_index, "goods_id", goods_id, "db_goods with (nolock)", "goods_id,goods_name");
        }
        #endregion 商品

        #region 仓库
        /// <summary>
        /// 仓库
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="house_id"></param>
        /// <returns></returns>
        public static Dictionary<string, object> houseByID(int datas_index, string house_id)
        {
            // Adds house_store2 to the id and name columns.
            return DALHelp.SelectKey(datas_index, "house_id", house_id, "db_house with (nolock)", "house_id,house_name,house_store2");
        }
        #endregion 仓库

        #region 银行账户
        /// <summary>
        /// 账户
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="account_id"></param>
        /// <returns></returns>
        public static Dictionary<string, object> accountByID(int datas_index, string account_id)
        {
            // Adds account_money to the id and name columns.
            return DALHelp.SelectKey(datas_index, "account_id", account_id, "db_account with (nolock)", "account_id,account_name,account_money");
        }
        #endregion 银行账户
    }
}
