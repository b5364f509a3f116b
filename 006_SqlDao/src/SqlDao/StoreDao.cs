/*
 * Looks up store rows by id or appid on the database chosen by datas_index, joined with company
 * display columns. It also reads the five store identifier columns from the DBHelper.DBNH
 * connection. StoreByID caches its result under store_id_ plus the id. StoreByAppID never reads or
 * writes the cache, so iscache has no effect there. StoreZByAppID caches only when a row is found.
 */
using System;
using System.Collections.Generic;
using System.Data;
using CyriFen;

namespace SqlDao
{
    public class StoreDao
    {
        #region 根据门店编号查询
        /// <summary>
        /// 根据门店编号查询
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="store_id"></param>
        /// <returns></returns>
        public static Dictionary<string, object> StoreByID(int datas_index, string store_id, bool iscache = true)
        {
            // An empty store_id returns an empty dictionary without any lookup.
            if (store_id == "")
            {
                return new Dictionary<string, object>();
            }
            object member_store = null;
            if (iscache)
            {
                // The key holds only store_id, not datas_index, so a cached row is returned
                // whatever database index is passed.
                member_store = Utils.GetCache("store_id_" + store_id);
            }
            Dictionary<string, object> regDict = new Dictionary<string, object>();
            if (member_store != null)
            {
                regDict = (Dictionary<string, object>)member_store;
            }
            else
            {
                // db_store.* returns every store column; the left join adds company columns, which
                // are null when store_company has no matching company.
                string sql = "select db_store.*,company_pinpai,company_logo,company_copyright,company_sharepic,company_headpic from db_store with (nolock) left join db_company with (nolock) on company_id=store_company where store_id=@store_id";
                regDict = DALHelp.SelectOne(datas_index, sql, DBHelper.CreateParameter("store_id", DbType.Int32, store_id));
                // The result is cached even if SelectOne found nothing.
                Utils.SetCache("store_id_" + store_id, regDict);
            }
            return regDict;
        }
        #endregion 根据门店编号查询

        #region 根据门店AppID查询
        /// <summary>
        /// 根据门店AppID查询
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="store_appid"></param>
        /// <returns></returns>
        public static Dictionary<string, object> StoreByAppID(int datas_index, string store_appid, bool iscache = true)
        {
            if (store_appid == "")
            {
                return new Dictionary<string, object>();
            }
            // member_store stays null because nothing is read from the cache, so the else branch
            // always runs.
            object member_store = null;
            Dictionary<string, object> regDict = new Dictionary<string, object>();
            if (member_store != null)
            {
                regDict = (Dictionary<string, object>)member_store;
            }
            else
            {
                string sql = "select db_store.*,company_pinpai,company_logo,company_copyright,company_sharepic,company_headpic from db_store with (nolock) left join db_company with (nolock) on company_id=store_company where store_appid=@store_appid";
                // store_appid is bound as a string, unlike the Int32 store_id in StoreByID.
                regDict = DALHelp.SelectOne(datas_index, sql, DBHelper.CreateParameter("store_appid", DbType.String, store_appid));
            }
            return regDict;
        }
        #endregion 根据门店AppID查询

        #region 根据统一门店AppID查询
        /// <summary>
        /// 根据统一门店AppID查询
        /// </summary>
        /// <param name="storez_appid"></param>
        /// <returns></returns>
        public static Dictionary<string, object> StoreZByAppID(string storez_appid, bool iscache = true)
        {
            if (storez_appid == "")
            {
                return new Dictionary<string, object>();
            }
            object member_store = null;
            if (iscache)
            {
                // DataDao.StoreByAppID runs the same query but caches under storez_appid_, so the
                // two entries are kept separately.
                member_store = Utils.GetCache("storez_" + storez_appid);
            }
            Dictionary<string, object> regDict = new Dictionary<string, object>();
            if (member_store != null)
            {
                regDict = (Dictionary<string, object>)member_store;
            }
            else
            {
                string sql = "select store_index,store_id2,store_appid,store_appid2,store_appid3 from db_store with (nolock) where store_appid=@store_appid";
                // This runs on DBNH, so no database index applies; a null row leaves the
                // dictionary empty and uncached.
                DataRow drRow = DBHelper.DBNH.ExecuteReader(sql, true, DBHelper.CreateParameter("store_appid", DbType.String, storez_appid));
                if (drRow != null)
                {
                    regDict["store_index"] = drRow["store_index"];
                    regDict["store_id2"] = drRow["store_id2"];
                    regDict["store_appid"] = drRow["store_appid"];
                    regDict["store_appid2"] = drRow["store_appid2"];
                    regDict["store_appid3"] = drRow["store_appid3"];
                    Utils.SetCache("storez_" + storez_appid, regDict);
                }
            }
            return regDict;
        }
        #endregion 根据统一门店AppID查询
    }
}
