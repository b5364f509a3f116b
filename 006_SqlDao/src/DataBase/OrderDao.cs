/*
 * Returns the next order id for the database at datas_index: the highest order_id in db_order plus
 * one, or 1 when db_order is empty.
 */
using CyriFen;
using System;
using System.Net.Security;

namespace SqlDao
{
    /// <summary>
    /// 订单
    /// </summary>
    public class OrderDao
    {

        /// <summary>
        /// 获取OrderID
        /// </summary>
        /// <returns></returns>
        public static int CreateOrderID(int datas_index)
        {
            return Convert.ToInt32(DBHelper.DBNList[datas_index].ExecuteScalar("select isnull(max(order_id),0)+1 from db_order"));
        }

    }
}
