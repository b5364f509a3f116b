/*
 * Generates the next integer key for db_juan, db_active or db_acgoods on the connection picked
 * from DBHelper.DBNList by datas_index.
 */
using CyriFen;
using System;
using System.Linq;

namespace SqlDao
{
    public class ActiveDao
    {
        public static int CreateJuanID(int datas_index)
        {
            // isnull turns the null max of an empty table into 0, so the first key is 1; a current
            // max of 41 yields 42.
            return Convert.ToInt32(DBHelper.DBNList[datas_index].ExecuteScalar("select isnull(max(juan_id),0)+1 from db_juan"));
        }

        public static int CreateActiveID(int datas_index)
        {
            return Convert.ToInt32(DBHelper.DBNList[datas_index].ExecuteScalar("select isnull(max(active_id),0)+1 from db_active"));
        }

        public static int CreateAcgoodsID(int datas_index)
        {
            return Convert.ToInt32(DBHelper.DBNList[datas_index].ExecuteScalar("select isnull(max(acgoods_id),0)+1 from db_acgoods"));
        }
    }
}
