/*
 * Reads and updates the login data of db_member rows that administer a db_gys entry, on the
 * database chosen by datas_index. The three lookups find a member by code, id or session id. Each
 * joins db_gys on gys_admin and keeps only members with member_gysadmin>0 whose entry has
 * gys_isok=1 and gys_check=1. LoginOperaNumUpdate increments member_openum or resets it to 0.
 * LoginOpera stamps member_opedate and, in one case, stores a new session id.
 */
using System;
using System.Collections.Generic;
using System.Data;
using CyriFen;

namespace SqlDao
{
    public class GysLoginDao
    {
        #region 查询
        /// <summary>
        /// 根据登录号查询
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="member_code"></param>
        /// <returns></returns>
        public static List<Dictionary<string, object>> LoginByCode(int datas_index, string member_code)
        {
            // Although db_gys is left joined, the gys_isok and gys_check conditions in the where
            // clause drop any member without a matching db_gys row. This query alone also joins
            // db_company for company_pinpai.
            string sql = "select member_id,member_sessionid,member_company,member_code,member_pass,member_isok,member_locksn,member_name,member_opedate,member_openum,member_exittime,member_pagesize,gys_id,gys_name,gys_isok,gys_check,company_pinpai from db_member with (nolock) " +
                "left join db_gys with (nolock) on gys_admin=member_id " +
                "left join db_company with (nolock) on company_id=member_company " +
                "where member_code=@member_code and member_gysadmin>0 and gys_isok=1 and gys_check=1";
            // All matching rows come back as a list rather than a single dictionary.
            return DALHelp.Selects(datas_index, sql, DBHelper.CreateParameter("member_code", DbType.String, member_code));
        }

        /// <summary>
        /// 根据编号查询
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="member_id"></param>
        /// <returns></returns>
        public static Dictionary<string, object> LoginById(int datas_index, string member_id)
        {
            // Same member and gys columns as LoginByCode, but without the db_company join or
            // company_pinpai.
            string sql = "select member_id,member_sessionid,member_company,member_code,member_pass,member_isok,member_locksn,member_name,member_opedate,member_openum,member_exittime,member_pagesize,gys_id,gys_name,gys_isok,gys_check from db_member with (nolock) " +
                "left join db_gys with (nolock) on gys_admin=member_id " +
                "where member_id=@member_id and member_gysadmin>0 and gys_isok=1 and gys_check=1";
            // member_id arrives as a string but is bound as Int32.
            return DALHelp.SelectOne(datas_index, sql, DBHelper.CreateParameter("member_id", DbType.Int32, member_id));
        }

        /// <summary>
        /// 根据SessionID查询
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="member_sessionid"></param>
        /// <returns></returns>
        public static Dictionary<string, object> LoginBySessionId(int datas_index, string member_sessionid)
        {
            // An empty session id returns an empty dictionary without querying, so a blank session
            // id never matches a member whose stored session id is blank.
            if (member_sessionid == "")
            {
                return new Dictionary<string, object>();
            }
            // The match is on member_sessionid, with the same gys filters as the other lookups.
            string sql = "select member_id,member_sessionid,member_company,member_code,member_pass,member_isok,member_locksn,member_name,member_opedate,member_openum,member_exittime,member_pagesize,gys_id,gys_name,gys_isok,gys_check from db_member with (nolock) " +
                "left join db_gys with (nolock) on gys_admin=member_id " +
                "where member_sessionid=@member_sessionid and member_gysadmin>0 and gys_isok=1 and gys_check=1";
            return DALHelp.SelectOne(datas_index, sql, DBHelper.CreateParameter("member_sessionid", DbType.String, member_sessionid));
        }

        #endregion 查询

        #region 操作
        /// <summary>
        /// 完成登录后更改错误计数
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="member_id"></param>
        /// <param name="iszero"></param>
        public static bool LoginOperaNumUpdate(int datas_index, string member_id, bool iszero)
        {
            // iszero true resets member_openum to 0 and stamps member_opedate with the server
            // time. False adds one to member_openum and leaves the date alone; for example a count
            // of 2 becomes 3.
            if (iszero)
            {
                // The result is true only when at least one row was updated, so an unknown
                // member_id gives false. Here member_id is bound without an explicit DbType,
                // unlike LoginOpera.
                return DBHelper.DBNList[datas_index].ExecuteNonQuery("update db_member set member_openum=0,member_opedate=getdate() where member_id=@member_id", DBHelper.CreateParameter("member_id", member_id)) > 0;
            }
            else
            {
                return DBHelper.DBNList[datas_index].ExecuteNonQuery("update db_member set member_openum=member_openum+1 where member_id=@member_id", DBHelper.CreateParameter("member_id", member_id)) > 0;
            }
        }

        /// <summary>
        /// 完成登录操作
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="member_id"></param>
        /// <param name="islogin"></param>
        /// <param name="issession"></param>
        /// <param name="member_sessionid"></param>
        /// <returns></returns>
        public static bool LoginOpera(int datas_index, string member_id, bool islogin, bool issession, string member_sessionid = "")
        {
            // Only islogin together with issession writes member_sessionid; the other two paths
            // run the same update of member_opedate alone.
            if (islogin)
            {
                if (issession)
                {
                    // member_sessionid defaults to an empty string, so passing issession true
                    // without a session id stores an empty value.
                    return DBHelper.DBNList[datas_index].ExecuteNonQuery("update db_member set member_opedate=getdate(),member_sessionid=@member_sessionid where member_id=@member_id",
                        DBHelper.CreateParameter("member_id", DbType.Int32, member_id),
                        DBHelper.CreateParameter("member_sessionid", member_sessionid)) > 0;
                }
                else
                {
                    return DBHelper.DBNList[datas_index].ExecuteNonQuery("update db_member set member_opedate=getdate() where member_id=@member_id",
                        DBHelper.CreateParameter("member_id", DbType.Int32, member_id)) > 0;
                }
            }
            else
            {
                // With islogin false, issession is ignored and the update matches the non-session
                // branch above.
                return DBHelper.DBNList[datas_index].ExecuteNonQuery("update db_member set member_opedate=getdate() where member_id=@member_id",
                    DBHelper.CreateParameter("member_id", DbType.Int32, member_id)) > 0;
            }
        }
        #endregion 操作
    }
}
