/*
 * Looks up store and company identifier rows by one identifier each on the single DBHelper.DBNH
 * connection, so no datas_index is taken. Each lookup returns an empty dictionary for an empty
 * identifier. It returns a cached dictionary when iscache is true and one exists. Otherwise it
 * copies a fixed set of columns from the matching row into a new dictionary. Only a found row is
 * cached, so an identifier with no match is queried again on every call.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using CyriFen;

namespace SqlDao
{
    /// <summary>
    /// 获取信息
    /// </summary>
    public class DataDao
    {
        #region 获取店铺信息
        /// <summary>
        /// 获取店铺信息
        /// </summary>
        /// <param name="store_id2"></param>
        /// <returns></returns>
        public static Dictionary<string, object> StoreByID(string store_id2, bool iscache = true)
        {
            // An empty id returns a fresh empty dictionary before the cache or the database is
            // touched.
            if (store_id2 == "")
            {
                return new Dictionary<string, object>();
            }
            object member_store = null;
            // With iscache false the database is always read, and a found row then replaces
            // whatever was cached under the same key.
            if (iscache)
            {
                // The key depends only on store_id2, which is enough because the query always runs
                // on DBNH.
                member_store = Utils.GetCache("storez_id_" + store_id2);
            }
            Dictionary<string, object> regDict = new Dictionary<string, object>();
            if (member_store != null)
            {
                regDict = (Dictionary<string, object>)member_store;
            }
            else
            {
                string sql = "select store_index,store_id2,store_appid,store_appid2,store_appid3 from db_store with (nolock) " +
                    "where store_id2=@store_id2";
                // ExecuteReader here yields one DataRow, or null when no store matches; on null
                // the empty dictionary is returned and nothing is cached.
                DataRow drRow = DBHelper.DBNH.ExecuteReader(sql, true, DBHelper.CreateParameter("store_id2", DbType.String, store_id2));
                if (drRow != null)
                {
                    // Only these five columns are copied, so callers see exactly these keys and no
                    // others.
                    regDict["store_index"] = drRow["store_index"];
                    regDict["store_id2"] = drRow["store_id2"];
                    regDict["store_appid"] = drRow["store_appid"];
                    regDict["store_appid2"] = drRow["store_appid2"];
                    regDict["store_appid3"] = drRow["store_appid3"];
                    Utils.SetCache("storez_id_" + store_id2, regDict);
                }
            }
            return regDict;
        }

        /// <summary>
        /// 获取店铺信息
        /// </summary>
        /// <param name="store_appid"></param>
        /// <returns></returns>
        public static Dictionary<string, object> StoreByAppID(string store_appid, bool iscache = true)
        {
            // Same empty-input rule as StoreByID: no cache or database access for an empty appid.
            if (store_appid == "")
            {
                return new Dictionary<string, object>();
            }
            object member_store = null;
            if (iscache)
            {
                // The storez_appid_ prefix keeps these entries apart from StoreByID's storez_id_
                // ones, so one store can sit in the cache under both keys.
                member_store = Utils.GetCache("storez_appid_" + store_appid);
            }
            Dictionary<string, object> regDict = new Dictionary<string, object>();
            if (member_store != null)
            {
                regDict = (Dictionary<string, object>)member_store;
            }
            else
            {
                string sql = "select store_index,store_id2,store_appid,store_appid2,store_appid3 from db_store with (nolock) " +
                    "where store_appid=@store_appid";
                // Same five columns as StoreByID, matched on store_appid instead of store_id2.
                DataRow drRow = DBHelper.DBNH.ExecuteReader(sql, true, DBHelper.CreateParameter("store_appid", DbType.String, store_appid));
                if (drRow != null)
                {
                    regDict["store_index"] = drRow["store_index"];
                    regDict["store_id2"] = drRow["store_id2"];
                    regDict["store_appid"] = drRow["store_appid"];
                    regDict["store_appid2"] = drRow["store_appid2"];
                    regDict["store_appid3"] = drRow["store_appid3"];
                    // Caching happens only inside the found-row branch.
                    Utils.SetCache("storez_appid_" + store_appid, regDict);
                }
            }
            return regDict;
        }
        #endregion 获取店铺信息

        #region 获取公司信息
        /// <summary>
        /// 获取公司信息
        /// </summary>
        /// <param name="company_appid3"></param>
        /// <returns></returns>
        public static Dictionary<string, object> CompanyByAppID3(string company_appid3, bool iscache = true)
        {
            // An empty appid3 short-circuits to an empty dictionary.
            if (company_appid3 == "")
            {
                return new Dictionary<string, object>();
            }
            object member_company = null;
            if (iscache)
            {
                // Keyed by company_appid3 alone, with the companyz_appid3_ prefix.
                member_company = Utils.GetCache("companyz_appid3_" + company_appid3);
            }
            Dictionary<string, object> regDict = new Dictionary<string, object>();
            if (member_company != null)
            {
                regDict = (Dictionary<string, object>)member_company;
            }
            else
            {
                string sql = "select company_index,company_id2,company_appid,company_appid2,company_appid3,company_pinpai from db_company with (nolock) " +
                    "where company_appid3=@company_appid3";
                // A null row means no company matched; the empty dictionary is then returned
                // uncached.
                DataRow drRow = DBHelper.DBNH.ExecuteReader(sql, true, DBHelper.CreateParameter("company_appid3", DbType.String, company_appid3));
                if (drRow != null)
                {
                    regDict["company_index"] = drRow["company_index"];
                    regDict["company_id2"] = drRow["company_id2"];
                    regDict["company_appid"] = drRow["company_appid"];
                    regDict["company_appid2"] = drRow["company_appid2"];
                    regDict["company_appid3"] = drRow["company_appid3"];
                    // company_pinpai is the only column copied here beyond the identifier columns.
                    regDict["company_pinpai"] = drRow["company_pinpai"];
                    Utils.SetCache("companyz_appid3_" + company_appid3, regDict);
                }
            }
            return regDict;
        }
        #endregion 获取公司信息
    }
}
