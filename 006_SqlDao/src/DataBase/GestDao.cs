/*
 * Reads company rows from db_company on the database chosen by datas_index, the index into
 * DBHelper.DBNList. Four count queries report how many rows already hold a given company_pinpai or
 * company_appid, and the update variants leave out the caller's own company_id. The two lookups
 * return a row as a column-name dictionary and share one cache through Utils. A row found by app
 * id is also stored under its company_id key, and a row found by id is also stored under its app
 * id keys, so either lookup can later be served from what the other loaded.
 */
using CyriFen;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Net.Security;

namespace SqlDao
{
    /// <summary>
    /// 参数配置操作
    /// </summary>
    public class GestDao
    {

        /// <summary>
        /// 获取记录数
        /// </summary>
        /// <param name="company_pinpai"></param>
        /// <returns></returns>
        public static int SelectCompanyNumbeByInsert(int datas_index, string company_pinpai)
        {
            int exit = 0;
            {
                // ExecuteScalar returns the count as an object and Convert.ToInt32 turns it into
                // the int result; 0 means no company row uses this company_pinpai yet.
                exit = Convert.ToInt32(DBHelper.DBNList[datas_index].ExecuteScalar("select count(company_id) from db_company with (nolock) where company_pinpai=@company_pinpai", new IDbDataParameter[] { DBHelper.CreateParameter("company_pinpai", DbType.String, company_pinpai) }));
            }
            return exit;
        }


        /// <summary>
        /// 获取记录数
        /// </summary>
        /// <param name="company_id"></param>
        /// <param name="company_pinpai"></param>
        /// <returns></returns>
        public static int SelectCompanyNumbeByUpdate(int datas_index, int company_id, string company_pinpai)
        {
            int exit = 0;
            {
                // The company being edited is left out of the count, so keeping its own pinpai
                // gives 0: if company 5 holds pinpai X, the call (5, X) counts 0 and (6, X) counts
                // 1.
                exit = Convert.ToInt32(DBHelper.DBNList[datas_index].ExecuteScalar("select count(company_id) from db_company with (nolock) where company_pinpai=@company_pinpai and company_id<>@company_id", new IDbDataParameter[] { DBHelper.CreateParameter("company_pinpai", DbType.String, company_pinpai), DBHelper.CreateParameter("company_id", DbType.Int32, company_id) }));
            }
            return exit;
        }


        /// <summary>
        /// 获取记录数
        /// </summary>
        /// <param name="company_appid"></param>
        /// <returns></returns>
        public static int SelectCompanyNumbeByInsert2(int datas_index, string company_appid)
        {
            int exit = 0;
            {
                // Compared on company_appid alone; company_appid2 and company_appid3 are not
                // looked at.
                exit = Convert.ToInt32(DBHelper.DBNList[datas_index].ExecuteScalar("select count(company_id) from db_company with (nolock) where company_appid=@company_appid", new IDbDataParameter[] { DBHelper.CreateParameter("company_appid", DbType.String, company_appid) }));
            }
            return exit;
        }


        /// <summary>
        /// 获取记录数
        /// </summary>
        /// <param name="company_id"></param>
        /// <param name="company_appid"></param>
        /// <returns></returns>
        public static int SelectCompanyNumbeByUpdate2(int datas_index, int company_id, string company_appid)
        {
            int exit = 0;
            {
                // Update variant of the app id count: the row with this company_id is skipped, so
                // only other companies holding the same company_appid are counted.
                exit = Convert.ToInt32(DBHelper.DBNList[datas_index].ExecuteScalar("select count(company_id) from db_company with (nolock) where company_appid=@company_appid and company_id<>@company_id", new IDbDataParameter[] { DBHelper.CreateParameter("company_appid", DbType.String, company_appid), DBHelper.CreateParameter("company_id", DbType.Int32, company_id) }));
            }
            return exit;
        }


        /// <summary>
        /// 获取商家
        /// </summary>
        /// <param name="company_appid"></param>
        /// <returns></returns>
        public static Dictionary<string, object> CompanyByAppId(int datas_index, string company_appid, string type = "")
        {
            // An empty app id returns an empty dictionary before the cache or the database is
            // touched, so callers tell found from not found by Count.
            if (company_appid == "") { return new Dictionary<string, object>(); }
            Dictionary<string, object> m;
            // The key joins type, datas_index and the app id: type "" with index 0 and app id A
            // reads "company_0_A", type "2" reads "company2_0_A", the same keys CompanyById
            // writes.
            var ch = Utils.GetCache("company" + type + "_" + datas_index.ToString() + "_" + company_appid);
            if (ch != null)
            {
                m = (Dictionary<string, object>)ch;
            }
            else
            {
                // type is appended to the column name in the where clause, so type "" filters on
                // company_appid and type "2" on company_appid2, while the bound parameter is
                // always @company_appid.
                string sql = "select company_id, company_isjt, company_name, company_pinpai, company_pinyin, company_user, company_tel, company_logo, company_appid, company_secret, company_appid2, company_secret2, company_appid3, company_mchid, company_mchkey, company_cert, company_adddate, company_isok, company_login, company_admin, company_smsnumbe, company_memo, company_enablesp, company_starttime, company_endtime, company_paymode, company_money, company_joinpayid, company_checking, company_liveplugins, company_jt, company_iszjt, company_jointype, company_yt, company_showtype1, company_isapi, company_callback,company_code,company_codetype,company_userwx,company_telkefu,company_copyright,company_yudingmsg0,company_yudingmsg,company_yudingmsg2,company_yudingmsg3,company_yudingmsg5,company_sign,company_apiid,company_style,company_sharepic,company_yaoqingmsg1,company_yaoqinghan,company_logintag,company_model1,company_model2,company_model3,company_model4,company_model5,company_model6,company_mokuai,company_commcount,company_commok,company_commgoto,company_tihuostr,company_printstr from db_company with (nolock) where company_appid" + type + "=@company_appid";
                m = DALHelp.SelectOne(datas_index, sql, new IDbDataParameter[] { DBHelper.CreateParameter("company_appid", DbType.String, company_appid) });
                // Only a non-empty result is cached, so an app id with no row is queried again on
                // every call.
                if (m.Count > 0)
                {
                    Utils.SetCache("company" + type + "_" + datas_index.ToString() + "_" + company_appid, m);
                    // Also stored under "company_id_" plus its id, the key CompanyById reads; that
                    // key carries no datas_index.
                    Utils.SetCache("company_id_" + m["company_id"].ToString(), m);
                }
            }
            return m;
        }


        /// <summary>
        /// 获取商家
        /// </summary>
        /// <param name="company_id"></param>
        /// <returns></returns>
        public static Dictionary<string, object> CompanyById(int datas_index, string company_id, bool iscache = true)
        {
            if (company_id == "") { return new Dictionary<string, object>(); }
            // On any database other than index 0, id "1" is mapped to datas_index * 10000 + 1, so
            // index 2 turns "1" into "20001" while index 0 keeps "1". The mapped id is used for
            // both the cache key and the query.
            if (company_id == "1" && datas_index > 0)
            {
                company_id = ((datas_index * 10000) + 1).ToString();
            }
            object ch = null;
            // With iscache false the cache read is skipped, but a row found below is still written
            // back, so the call also refreshes the cached entry.
            if (iscache)
            {
                ch = Utils.GetCache("company_id_" + company_id);
            }
            Dictionary<string, object> m = new Dictionary<string, object>();
            if (ch != null)
            {
                m = (Dictionary<string, object>)ch;
            }
            else
            {
                string sql = "select company_id, company_isjt, company_name, company_pinpai, company_pinyin, company_user, company_tel, company_logo, company_appid, company_secret, company_appid2, company_secret2, company_appid3, company_mchid, company_mchkey, company_cert, company_adddate, company_isok, company_login, company_admin, company_smsnumbe, company_memo, company_enablesp, company_starttime, company_endtime, company_paymode, company_money, company_joinpayid, company_checking, company_liveplugins, company_jt, company_iszjt, company_jointype, company_yt, company_showtype1, company_isapi, company_callback,company_code,company_codetype,company_userwx,company_telkefu,company_copyright,company_yudingmsg0,company_yudingmsg,company_yudingmsg2,company_yudingmsg3,company_yudingmsg5,company_sign,company_apiid,company_style,company_sharepic,company_yaoqingmsg1,company_yaoqinghan,company_logintag,company_model1,company_model2,company_model3,company_model4,company_model5,company_model6,company_mokuai,company_commcount,company_commok,company_commgoto,company_tihuostr,company_printstr from db_company with (nolock) where company_id=@company_id";
                m = DALHelp.SelectOne(datas_index, sql, new IDbDataParameter[] { DBHelper.CreateParameter("company_id", DbType.Int32, company_id) });
                if (m.Count > 0)
                {
                    // The id key holds no database index, so one entry per id is kept whichever
                    // datas_index loaded it.
                    Utils.SetCache("company_id_" + company_id, m);
                    // App id keys are written only for non-empty columns, using the "company_" and
                    // "company2_" prefixes plus datas_index that CompanyByAppId builds for type ""
                    // and type "2", so later app id lookups hit this entry.
                    if (m["company_appid"].ToString() != "")
                    {
                        Utils.SetCache("company_" + datas_index.ToString() + "_" + m["company_appid"]?.ToString(), m);
                    }
                    if (m["company_appid2"].ToString() != "")
                    {
                        Utils.SetCache("company2_" + datas_index.ToString() + "_" + m["company_appid2"]?.ToString(), m);
                    }
                }
            }
            return m;
        }


    }
}
