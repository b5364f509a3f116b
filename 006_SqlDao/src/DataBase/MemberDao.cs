/*
 * Reads and updates member rows in the database chosen by datas_index. Each lookup appends one
 * WHERE condition to the shared MemberSql column list and joins, binds its values as parameters
 * and passes the query to DALHelp.SelectOne, so all lookups return rows with the same keys. Only
 * the id lookup uses the cache, keyed by database index and member id. The write methods never
 * touch that cache, so a cached row keeps its old session id or login data until MemberLoginById
 * is called with iscache false. MemberOpera stores the session id that MemberLoginBySessionId
 * later matches, and MemberLoginOut blanks it.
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
    /// 用户
    /// </summary>
    public class MemberDao
    {
        /// <summary>
        /// 取会员行的语句 (按帐号、编号、会话、openid 取的列相同: 登录后缓存为按编号取的行), 后接条件
        /// </summary>
        private const string MemberSql = "select member_id,member_member,member_sessionid,member_company,member_code,member_card,member_pass,member_openid,member_openid2,member_unionid,member_isok,member_name,member_sex,member_face,member_money,member_moneysong,member_point,member_moneybegin,member_moneycount,member_moneycountday,member_xjfcount,member_sellnumbe, member_moneyfdaynumbe, member_moneyfweeknumbe, member_moneyfmonthnumbe, member_moneyfcountday, member_pointfdaynumbe, member_pointfweeknumbe, member_pointfmonthnumbe, member_xjfdaynumbe, member_xjfweeknumbe, member_xjfmonthnumbe, member_xjfcountday, member_moneydaynumbe, member_moneyweeknumbe, member_moneymonthnumbe,member_moneynumbe,member_sendpassnumbe,member_issellcountday,member_moneypiaoke,member_moneypiao,member_sdate,member_yinyang,member_juannumber,member_yudingnumber,member_yudingafternum,member_yudingmoney,member_yudingzuo,member_yudingren,member_selldate,member_store,member_adddate,member_cate,membercate_name,member_class,member_class2,member_huoyuedu,member_huoyueduold,member_abso,member_noactive,member_noxianzhi,db_memberclass.memberclass_name,db_memberclass2.memberclass_name as memberclass_name2,db_memberclass2.memberclass_abso as memberclass_abso2,db_memberclass2.memberclass_pic as memberclass_pic2,db_memberclass2.memberclass_sms as memberclass_sms2,member_tjrjl,member_laiyuan,db_memberclass.memberclass_color,member_leixintype,member_login,member_loginbefore,member_loginfp,member_xihao,member_isneibu,member_danwei,member_subnumber,member_path,member_models,store_name,member_commission,member_commissionok,member_gysadmin,member_moneylock from db_member with (nolock) left join db_store with (nolock) on store_id=member_store left join db_memberclass with (nolock) on db_memberclass.memberclass_id=member_class left join db_memberclass as db_memberclass2 with (nolock) on db_memberclass2.memberclass_id=member_class2 left join db_membercate with (nolock) on membercate_id=member_cate where ";


        /// <summary>
        /// 获取会员信息（通过编号）
        /// </summary>
        /// <param name="member_code">编号</param>
        /// <param name="member_company">商家</param>
        /// <returns></returns>
        public static Dictionary<string, object> MemberLoginByCode(int datas_index, string member_company, string member_code)
        {
            // Card number is the default match. A code starting with "1" is matched against
            // member_code instead: "13800000000" is looked up by member_code, while "800123" or
            // "A123" is looked up by member_card. A null member_code throws on StartsWith before
            // any query runs.
            string sql_where = "member_card=@member_code and ";
            if (member_code.StartsWith("1"))
            {
                sql_where = "member_code=@member_code and ";
            }
            // The company condition limits the match to one merchant, so the same card or code
            // under another company is not returned.
            string sql = MemberSql + sql_where + "member_company=@member_company";
            Dictionary<string, object> m = DALHelp.SelectOne(datas_index, sql, new IDbDataParameter[] { DBHelper.CreateParameter("member_code", DbType.String, member_code), DBHelper.CreateParameter("member_company", DbType.Int32, member_company) });
            return m;
        }

        /// <summary>
        /// 获取会员信息（通过表ID）
        /// </summary>
        /// <param name="member_id"></param>
        /// <param name="iscache"></param>
        /// <returns></returns>
        public static Dictionary<string, object> MemberLoginById(int datas_index, string member_id, bool iscache = true)
        {
            // With iscache false the read is skipped, but the fresh row is still written back
            // below, so passing false also refreshes the cached copy.
            object o = null;
            if (iscache)
            {
                // The key combines database index and id: index 0 and member_id "25" give
                // "member_0_25". This keeps members with equal ids in different databases apart.
                o = Utils.GetCache("member_" + datas_index.ToString() + "_" + member_id);
            }
            Dictionary<string, object> m = new Dictionary<string, object>();
            if (o != null)
            {
                // The cached dictionary object itself is returned, so a caller that changes it
                // changes what later cache hits return.
                m = (Dictionary<string, object>)o;
            }
            else
            {
                string sql = MemberSql + "member_id=@member_id";
                m = DALHelp.SelectOne(datas_index, sql, new IDbDataParameter[] { DBHelper.CreateParameter("member_id", DbType.Int32, member_id) });
                // Only a non-empty result is cached, so an unknown id is queried again on every
                // call instead of being remembered as missing.
                if (m.Count > 0)
                {
                    Utils.SetCache("member_" + datas_index.ToString() + "_" + member_id, m);
                }
            }
            return m;
        }

        /// <summary>
        /// 获取会员信息（通过session）
        /// </summary>
        /// <param name="member_sessionid"></param>
        /// <returns></returns>
        public static Dictionary<string, object> MemberLoginBySessionId(int datas_index, string member_sessionid)
        {
            // An empty id returns an empty dictionary without a query. MemberLoginOut sets
            // member_sessionid to '', so querying with an empty value could match a logged-out
            // member.
            if (member_sessionid == "") { return new Dictionary<string, object>(); }
            string sql = MemberSql + "member_sessionid=@member_sessionid";
            Dictionary<string, object> m = DALHelp.SelectOne(datas_index, sql, new IDbDataParameter[] { DBHelper.CreateParameter("member_sessionid", DbType.String, member_sessionid) });
            return m;
        }

        /// <summary>
        /// 获取会员信息（openId）
        /// </summary>
        /// <param name="member_openid"></param>
        /// <returns></returns>
        public static Dictionary<string, object> MemberLoginByOpenId(int datas_index, string member_company, string member_openid)
        {
            // An empty openid returns an empty dictionary without touching the database. A null
            // value is not caught here and still reaches the query.
            if (member_openid == "") { return new Dictionary<string, object>(); }
            string sql = MemberSql + "member_openid=@member_openid and member_company=@member_company";
            Dictionary<string, object> m = DALHelp.SelectOne(datas_index, sql, new IDbDataParameter[] { DBHelper.CreateParameter("member_openid", DbType.String, member_openid), DBHelper.CreateParameter("member_company", DbType.Int32, member_company) });
            return m;
        }

        public static Dictionary<string, object> MemberLoginByOpenId2(int datas_index, string member_company, string member_openid2)
        {
            // Same guard and company filter as the openid lookup, but applied to the second openid
            // column.
            if (member_openid2 == "") { return new Dictionary<string, object>(); }
            string sql = MemberSql + "member_openid2=@member_openid2 and member_company=@member_company";
            Dictionary<string, object> m = DALHelp.SelectOne(datas_index, sql, new IDbDataParameter[] { DBHelper.CreateParameter("member_openid2", DbType.String, member_openid2), DBHelper.CreateParameter("member_company", DbType.Int32, member_company) });
            return m;
        }


        /// <summary>
        /// 获取会员信息（unionId）
        /// </summary>
        /// <param name="member_unionid"></param>
        /// <returns></returns>
        public static Dictionary<string, object> MemberLoginByUnionId(int datas_index, string member_company, string member_unionid)
        {
            // Same empty-value guard as the openid lookups; the match is still limited to one
            // company.
            if (member_unionid == "") { return new Dictionary<string, object>(); }
            string sql = MemberSql + "member_unionid=@member_unionid and member_company=@member_company";
            Dictionary<string, object> m = DALHelp.SelectOne(datas_index, sql, new IDbDataParameter[] { DBHelper.CreateParameter("member_unionid", DbType.String, member_unionid), DBHelper.CreateParameter("member_company", DbType.Int32, member_company) });
            return m;
        }


        /// <summary>
        /// 登陆操作
        /// </summary>
        /// <param name="member_id"></param>
        /// <returns></returns>
        public static bool MemberOpera(int datas_index, string member_id, string member_sessionid = "")
        {
            // With no session id only login time and IP change, and the stored session id stays as
            // it was. Both branches return true only when at least one row was updated.
            if (member_sessionid == "")
            {
                // The IP comes from Utils.GetClientIP at call time, and the time comes from the
                // database clock (getdate), not the web server's.
                return DBHelper.DBNList[datas_index].ExecuteNonQuery("update db_member set member_logindate=getdate(),member_loginip=@member_loginip where member_id=@member_id", new IDbDataParameter[] { DBHelper.CreateParameter("member_id", DbType.Int32, member_id), DBHelper.CreateParameter("member_loginip", DbType.String, Utils.GetClientIP()) }) > 0;
            }
            else
            {
                return DBHelper.DBNList[datas_index].ExecuteNonQuery("update db_member set member_logindate=getdate(),member_loginip=@member_loginip,member_sessionid=@member_sessionid where member_id=@member_id", new IDbDataParameter[] { DBHelper.CreateParameter("member_id", DbType.Int32, member_id), DBHelper.CreateParameter("member_sessionid", DbType.String, member_sessionid), DBHelper.CreateParameter("member_loginip", DbType.String, Utils.GetClientIP()) }) > 0;
            }
        }

        /// <summary>
        /// 退出登陆
        /// </summary>
        /// <param name="member_id"></param>
        /// <returns></returns>
        public static bool MemberLoginOut(int datas_index, string member_id)
        {
            // Returns false when no member has this id. The cached copy from MemberLoginById still
            // shows the old session id.
            return DBHelper.DBNList[datas_index].ExecuteNonQuery("update db_member set member_sessionid='' where member_id=@member_id", new IDbDataParameter[] { DBHelper.CreateParameter("member_id", DbType.Int32, member_id) }) > 0;
        }


        /// <summary>
        /// 获取记录数
        /// </summary>
        /// <param name="member_code"></param>
        /// <param name="member_id"></param>
        /// <returns></returns>
        public static int SelectMemberNumbeByUpdate(int datas_index, int member_id, string member_code, string member_company)
        {
            // Counts other members of the same company with this code, excluding member_id itself,
            // so a member keeping its own code counts 0. A result above 0 means the code is
            // already taken. For example, if member 7 saves code "1001" and member 9 already has
            // it, the count is 1.
            return Convert.ToInt32(DBHelper.DBNList[datas_index].ExecuteScalar("select count(member_id) from db_member with (nolock) where member_code=@member_code and member_company=@company and member_id<>@member_id", new IDbDataParameter[] { DBHelper.CreateParameter("member_id", DbType.Int32, member_id), DBHelper.CreateParameter("member_code", member_code), DBHelper.CreateParameter("company", DbType.Int32, member_company) }));
        }
    }
}
