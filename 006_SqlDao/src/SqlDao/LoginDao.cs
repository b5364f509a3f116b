/*
 * Loads account rows from db_login on the database picked by datas_index in DBHelper.DBNList and
 * returns each row as a column-name dictionary, flattened with its permission-group flags and the
 * IP, port and type of two joined printers. Rows found by code or session id are cached under the
 * key "login_{datas_index}_{sessionid}", e.g. "login_3_abc" for database 3 and session "abc".
 * LoginByCode and LoginBySessionId write that key, and LoginBySessionId and LoginOut set it to
 * null. The session lookups also drop the row when the account's store has expired or is flagged
 * off. The remaining methods update login counters, timestamps and session ids, or count rows that
 * share a login code before an insert or update.
 */
using CyriFen;
using System;
using System.Collections.Generic;
using System.Data;

namespace SqlDao
{
    /// <summary>
    /// 通用数据层
    /// </summary>
    public class LoginDao
    {
        /// <summary>
        /// 根据SessionId、账号得到登录信息、其它程序的登录只能用此方法以保证性能
        /// </summary>
        /// <param name="login_code">账号</param>
        /// <param name="login_type">账号类型</param>
        /// <returns>返回登录信息</returns>
        public static Dictionary<string, object> LoginByCode(int datas_index, string login_code, short login_type)
        {
            Dictionary<string, object> login = new Dictionary<string, object>();
            // Type 0 acts as "any type": the query drops the login_type filter and picks from
            // every row with this code.
            if (login_type == 0)
            {
                // The left joins keep the account even when it has no permission group or printer,
                // and isnull turns each missing group flag into 0. An account with no matching
                // group therefore gets login_quanxian through login_quanxian10 all equal to 0. The
                // nolock hints read without taking shared locks, so a row that another transaction
                // is changing can be seen mid-change.
                string sql = "select login_id,login_type,login_jt,login_gys,login_sessionid,login_company,login_code,login_pass,login_isok,login_adddate,login_locksn,login_name,login_admin1,login_adminsuper,login_opedate,login_openum,login_exittime,login_pagesize,login_store1,login_print,login_print3,login_print1,login_print2,login_printset,login_stores,login_persons,login_gongxus,login_isqt,login_isht,login_isapp,login_iskds,isnull(quanxianzu_quanxian,0) as login_quanxian,isnull(quanxianzu_quanxian2,0) as login_quanxian2,isnull(quanxianzu_quanxian3,0) as login_quanxian3,isnull(quanxianzu_quanxian4,0) as login_quanxian4,isnull(quanxianzu_quanxian5,0) as login_quanxian5,isnull(quanxianzu_quanxian6,0) as login_quanxian6,isnull(quanxianzu_quanxian7,0) as login_quanxian7,isnull(quanxianzu_quanxian8,0) as login_quanxian8,isnull(quanxianzu_quanxian9,0) as login_quanxian9,isnull(quanxianzu_quanxian10,0) as login_quanxian10,login_class,login_openid,login_openid2,login_unionid,login_face,login_zhiwei,login_usetime,login_money,login_price,login_comm,login_yctz1,login_yctz2,login_yctz3,login_kdsmode,login_yudingmode,login_kdsset,login_kds,login_saletype,login_areas,login_ismubiao,login_hebingnumbe,login_hebingtime,db_print.print_ip,db_print.print_port,db_print.print_type,db_print3.print_ip as print_ip3,db_print3.print_port as print_port3,db_print3.print_type as print_type3 from db_login with (nolock) left join db_quanxianzu with (nolock) on quanxianzu_id=login_quanxianzu left join db_print with (nolock) on db_print.print_id=login_print left join db_print as db_print3 with (nolock) on db_print3.print_id=login_print3 where login_code=@login_code order by login_type";
                // Selects returns every matching row, and only the first one after ordering by
                // login_type is used.
                List<Dictionary<string, object>> logins = DALHelp.Selects(datas_index,sql,DBHelper.CreateParameter("login_code", DbType.String, login_code));
                if (logins.Count > 0)
                {
                    // With several rows for one code the lowest type wins; e.g. rows of type 1 and
                    // 2 with the same code yield the type 1 row.
                    login = logins[0];
                }
            }
            else
            {
                // Same columns and joins as above, with an extra login_type filter.
                string sql = "select login_id,login_type,login_jt,login_gys,login_sessionid,login_company,login_code,login_pass,login_isok,login_adddate,login_locksn,login_name,login_admin1,login_adminsuper,login_opedate,login_openum,login_exittime,login_pagesize,login_store1,login_print,login_print3,login_print1,login_print2,login_printset,login_stores,login_persons,login_gongxus,login_isqt,login_isht,login_isapp,login_iskds,isnull(quanxianzu_quanxian,0) as login_quanxian,isnull(quanxianzu_quanxian2,0) as login_quanxian2,isnull(quanxianzu_quanxian3,0) as login_quanxian3,isnull(quanxianzu_quanxian4,0) as login_quanxian4,isnull(quanxianzu_quanxian5,0) as login_quanxian5,isnull(quanxianzu_quanxian6,0) as login_quanxian6,isnull(quanxianzu_quanxian7,0) as login_quanxian7,isnull(quanxianzu_quanxian8,0) as login_quanxian8,isnull(quanxianzu_quanxian9,0) as login_quanxian9,isnull(quanxianzu_quanxian10,0) as login_quanxian10,login_class,login_openid,login_openid2,login_unionid,login_face,login_zhiwei,login_usetime,login_money,login_price,login_comm,login_yctz1,login_yctz2,login_yctz3,login_kdsmode,login_yudingmode,login_kdsset,login_kds,login_saletype,login_areas,login_ismubiao,login_hebingnumbe,login_hebingtime,db_print.print_ip,db_print.print_port,db_print.print_type,db_print3.print_ip as print_ip3,db_print3.print_port as print_port3,db_print3.print_type as print_type3 from db_login with (nolock) left join db_quanxianzu with (nolock) on quanxianzu_id=login_quanxianzu left join db_print with (nolock) on db_print.print_id=login_print left join db_print as db_print3 with (nolock) on db_print3.print_id=login_print3 where login_code=@login_code and login_type=@login_type";
                // Here code and type together pick the row, so a code that exists only under
                // another type gives an empty result.
                login = DALHelp.SelectOne(datas_index,sql, DBHelper.CreateParameter("login_code", DbType.String, login_code), DBHelper.CreateParameter("login_type", DbType.Int16, login_type));
            }
            // Only a found row is cached; a miss leaves the cache untouched.
            if (login.Count > 0)
            {
                 // The row is cached under the session id currently stored on it, so a later
                 // LoginBySessionId with that id can be answered from the cache without a query.
                 Utils.SetCache("login_"+datas_index.ToString()+"_" + login["login_sessionid"].ToString(), login);
            }
            return login;
        }
        /// <summary>
        /// 根据Id得到登录信息
        /// </summary>
        /// <param name="login_id"></param>
        /// <returns></returns>
        public static Dictionary<string, object> LoginById(int datas_index,string login_id)
        {
            // Same column list and joins as LoginByCode, filtered only by login_id.
            string sql = "select login_id,login_type,login_jt,login_gys,login_sessionid,login_company,login_code,login_pass,login_isok,login_adddate,login_locksn,login_name,login_admin1,login_adminsuper,login_opedate,login_openum,login_exittime,login_pagesize,login_store1,login_print,login_print3,login_print1,login_print2,login_printset,login_stores,login_persons,login_gongxus,login_isqt,login_isht,login_isapp,login_iskds,isnull(quanxianzu_quanxian,0) as login_quanxian,isnull(quanxianzu_quanxian2,0) as login_quanxian2,isnull(quanxianzu_quanxian3,0) as login_quanxian3,isnull(quanxianzu_quanxian4,0) as login_quanxian4,isnull(quanxianzu_quanxian5,0) as login_quanxian5,isnull(quanxianzu_quanxian6,0) as login_quanxian6,isnull(quanxianzu_quanxian7,0) as login_quanxian7,isnull(quanxianzu_quanxian8,0) as login_quanxian8,isnull(quanxianzu_quanxian9,0) as login_quanxian9,isnull(quanxianzu_quanxian10,0) as login_quanxian10,login_class,login_openid,login_openid2,login_unionid,login_face,login_zhiwei,login_usetime,login_money,login_price,login_comm,login_yctz1,login_yctz2,login_yctz3,login_kdsmode,login_yudingmode,login_kdsset,login_kds,login_saletype,login_areas,login_ismubiao,login_hebingnumbe,login_hebingtime,db_print.print_ip,db_print.print_port,db_print.print_type,db_print3.print_ip as print_ip3,db_print3.print_port as print_port3,db_print3.print_type as print_type3 from db_login with (nolock) left join db_quanxianzu with (nolock) on quanxianzu_id=login_quanxianzu left join db_print with (nolock) on db_print.print_id=login_print left join db_print as db_print3 with (nolock) on db_print3.print_id=login_print3 where login_id=@login_id";
            // The result is not cached, and login_id arrives as a string but is bound as a
            // DbType.Int32 parameter.
            return DALHelp.SelectOne(datas_index, sql, DBHelper.CreateParameter("login_id", DbType.Int32, login_id));
        }
        /// <summary>
        /// 根据SessionId得到登录信息
        /// </summary>
        /// <param name="login_sessionid">缓存Key</param>
        /// <returns>返回登录信息</returns>
        public static Dictionary<string, object> LoginBySessionId(int datas_index, string login_sessionid,string store_id="",bool iscache=true)
        {
            // An empty session id returns an empty dictionary before any cache or database access.
            if (login_sessionid == "")
            {
                return new Dictionary<string, object>();
            }
            // isuser records that a cached row was rejected for a store mismatch; it sends control
            // straight to the alternate query at 93 without repeating the default one.
            bool isuser = false;
            // Stays null when iscache is false, which forces the database read below.
            object first_login = null;
            if (iscache)
            {
                // With iscache false this read is skipped, but a row found at 85 is still written
                // back to the cache.
                first_login = Utils.GetCache("login_" + datas_index.ToString() + "_" + login_sessionid);
            }
            Dictionary<string, object> login = new Dictionary<string, object>();
            // A null returned from the cache is treated as a miss.
            if (first_login != null)
            {
                login = (Dictionary<string, object>)first_login;
                // When the caller names a store that differs from the account's login_store1, the
                // cached row is discarded; e.g. store_id "5" with login_store1 7 empties login and
                // sets isuser.
                if (store_id != "" && login.Count > 0 && store_id != login["login_store1"].ToString())
                {
                    login = new Dictionary<string, object>();
                    isuser = true;
                }
            }
            // Reached on a cache miss, when iscache is false, or after the store mismatch above.
            if (login.Count == 0)
            {
                string sql = "select login_id,login_type,login_jt,login_gys,login_sessionid,login_company,login_code,login_pass,login_isok,login_adddate,login_locksn,login_name,login_admin1,login_adminsuper,login_opedate,login_openum,login_exittime,login_pagesize,login_store1,login_print,login_print3,login_print1,login_print2,login_printset,login_stores,login_persons,login_gongxus,login_isqt,login_isht,login_isapp,login_iskds,isnull(quanxianzu_quanxian,0) as login_quanxian,isnull(quanxianzu_quanxian2,0) as login_quanxian2,isnull(quanxianzu_quanxian3,0) as login_quanxian3,isnull(quanxianzu_quanxian4,0) as login_quanxian4,isnull(quanxianzu_quanxian5,0) as login_quanxian5,isnull(quanxianzu_quanxian6,0) as login_quanxian6,isnull(quanxianzu_quanxian7,0) as login_quanxian7,isnull(quanxianzu_quanxian8,0) as login_quanxian8,isnull(quanxianzu_quanxian9,0) as login_quanxian9,isnull(quanxianzu_quanxian10,0) as login_quanxian10,login_class,login_openid,login_openid2,login_unionid,login_face,login_zhiwei,login_usetime,login_money,login_price,login_comm,login_yctz1,login_yctz2,login_yctz3,login_kdsmode,login_yudingmode,login_kdsset,login_kds,login_saletype,login_areas,login_ismubiao,login_hebingnumbe,login_hebingtime,db_print.print_ip,db_print.print_port,db_print.print_type,db_print3.print_ip as print_ip3,db_print3.print_port as print_port3,db_print3.print_type as print_type3 from db_login with (nolock) left join db_quanxianzu with (nolock) on quanxianzu_id=login_quanxianzu left join db_print with (nolock) on db_print.print_id=login_print left join db_print as db_print3 with (nolock) on db_print3.print_id=login_print3 where login_sessionid=@login_sessionid";
                // Skipped after a store mismatch, because the default row was already known to be
                // unsuitable.
                if (!isuser)
                {
                    // Only the row from this default query, joined on login_quanxianzu, is ever
                    // cached; the alternate row from 94 is not.
                    login = DALHelp.SelectOne(datas_index, sql, DBHelper.CreateParameter("login_sessionid", DbType.String, login_sessionid));
                    if (login.Count > 0)
                    {
                        Utils.SetCache("login_" + datas_index.ToString() + "_" + login_sessionid, login);
                    }
                }
                // The alternate query runs when the cached row was rejected or when the freshly
                // read row's login_store1 differs from a non-empty store_id; with store_id empty
                // it never runs.
                if (isuser || (store_id != "" && login.Count > 0 && store_id != login["login_store1"].ToString()))
                {
                    // Differs from the query at 82 only in joining the permission group on
                    // login_quanxianzu2 instead of login_quanxianzu, so the login_quanxian flags
                    // come from the account's second group while every other column is the same.
                    sql = "select login_id,login_type,login_jt,login_gys,login_sessionid,login_company,login_code,login_pass,login_isok,login_adddate,login_locksn,login_name,login_admin1,login_adminsuper,login_opedate,login_openum,login_exittime,login_pagesize,login_store1,login_print,login_print3,login_print1,login_print2,login_printset,login_stores,login_persons,login_gongxus,login_isqt,login_isht,login_isapp,login_iskds,isnull(quanxianzu_quanxian,0) as login_quanxian,isnull(quanxianzu_quanxian2,0) as login_quanxian2,isnull(quanxianzu_quanxian3,0) as login_quanxian3,isnull(quanxianzu_quanxian4,0) as login_quanxian4,isnull(quanxianzu_quanxian5,0) as login_quanxian5,isnull(quanxianzu_quanxian6,0) as login_quanxian6,isnull(quanxianzu_quanxian7,0) as login_quanxian7,isnull(quanxianzu_quanxian8,0) as login_quanxian8,isnull(quanxianzu_quanxian9,0) as login_quanxian9,isnull(quanxianzu_quanxian10,0) as login_quanxian10,login_class,login_openid,login_openid2,login_unionid,login_face,login_zhiwei,login_usetime,login_money,login_price,login_comm,login_yctz1,login_yctz2,login_yctz3,login_kdsmode,login_yudingmode,login_kdsset,login_kds,login_saletype,login_areas,login_ismubiao,login_hebingnumbe,login_hebingtime,db_print.print_ip,db_print.print_port,db_print.print_type,db_print3.print_ip as print_ip3,db_print3.print_port as print_port3,db_print3.print_type as print_type3 from db_login with (nolock) left join db_quanxianzu with (nolock) on quanxianzu_id=login_quanxianzu2 left join db_print with (nolock) on db_print.print_id=login_print left join db_print as db_print3 with (nolock) on db_print3.print_id=login_print3 where login_sessionid=@login_sessionid";
                    login = DALHelp.SelectOne(datas_index, sql, DBHelper.CreateParameter("login_sessionid", DbType.String, login_sessionid));
                }
            }
            // Accounts whose login_store1 is "0" skip the store check and are returned as read.
            if ((login.Count > 0)&&(login["login_store1"].ToString() != "0")) {
                Dictionary<string, object> store = StoreDao.StoreByID(datas_index, login["login_store1"].ToString(), true);
                // The account is rejected when the store's end date is before now, or when
                // store_isok or store_ischeck is 0; e.g. an end date of yesterday empties the
                // result even if both flags are 1.
                if ((store.Count > 0 && Convert.ToDateTime(store["store_enddate"]) < DateTime.Now) || (Convert.ToInt16(store["store_isok"]) == (short)0) || Convert.ToInt16(store["store_ischeck"]) == 0)
                {
                    // The caller receives an empty dictionary, the same shape as not found.
                    login = new Dictionary<string, object>();
                    // The cache entry for this session is set to null so the rejected row is no
                    // longer held under its key.
                    Utils.SetCache("login_" + datas_index.ToString() + "_" + login_sessionid, null);
                }
            }
            return login;
        }
        /// <summary>
        /// Same lookup as LoginBySessionId but always from the database: it reads no cache, writes
        /// no cache, and clears no cache entry when the store check fails.
        /// </summary>
        public static Dictionary<string, object> LoginBySessionId2(int datas_index, string login_sessionid, string store_id = "")
        {
            if (login_sessionid == "")
            {
                return new Dictionary<string, object>();
            }
            // Same columns and default permission-group join as the query at 82.
            string sql = "select login_id,login_type,login_jt,login_gys,login_sessionid,login_company,login_code,login_pass,login_isok,login_adddate,login_locksn,login_name,login_admin1,login_adminsuper,login_opedate,login_openum,login_exittime,login_pagesize,login_store1,login_print,login_print3,login_print1,login_print2,login_printset,login_stores,login_persons,login_gongxus,login_isqt,login_isht,login_isapp,login_iskds,isnull(quanxianzu_quanxian,0) as login_quanxian,isnull(quanxianzu_quanxian2,0) as login_quanxian2,isnull(quanxianzu_quanxian3,0) as login_quanxian3,isnull(quanxianzu_quanxian4,0) as login_quanxian4,isnull(quanxianzu_quanxian5,0) as login_quanxian5,isnull(quanxianzu_quanxian6,0) as login_quanxian6,isnull(quanxianzu_quanxian7,0) as login_quanxian7,isnull(quanxianzu_quanxian8,0) as login_quanxian8,isnull(quanxianzu_quanxian9,0) as login_quanxian9,isnull(quanxianzu_quanxian10,0) as login_quanxian10,login_class,login_openid,login_openid2,login_unionid,login_face,login_zhiwei,login_usetime,login_money,login_price,login_comm,login_yctz1,login_yctz2,login_yctz3,login_kdsmode,login_yudingmode,login_kdsset,login_kds,login_saletype,login_areas,login_ismubiao,login_hebingnumbe,login_hebingtime,db_print.print_ip,db_print.print_port,db_print.print_type,db_print3.print_ip as print_ip3,db_print3.print_port as print_port3,db_print3.print_type as print_type3 from db_login with (nolock) left join db_quanxianzu with (nolock) on quanxianzu_id=login_quanxianzu left join db_print with (nolock) on db_print.print_id=login_print left join db_print as db_print3 with (nolock) on db_print3.print_id=login_print3 where login_sessionid=@login_sessionid";
            Dictionary<string, object> login = DALHelp.SelectOne(datas_index, sql, DBHelper.CreateParameter("login_sessionid", DbType.String, login_sessionid));
            // When store_id is given and differs from login_store1, the row is read again with the
            // permission group taken from login_quanxianzu2, as at 93.
            if ((store_id != "" && login.Count > 0 && store_id != login["login_store1"].ToString()))
            {
                sql = "select login_id,login_type,login_jt,login_gys,login_sessionid,login_company,login_code,login_pass,login_isok,login_adddate,login_locksn,login_name,login_admin1,login_adminsuper,login_opedate,login_openum,login_exittime,login_pagesize,login_store1,login_print,login_print3,login_print1,login_print2,login_printset,login_stores,login_persons,login_gongxus,login_isqt,login_isht,login_isapp,login_iskds,isnull(quanxianzu_quanxian,0) as login_quanxian,isnull(quanxianzu_quanxian2,0) as login_quanxian2,isnull(quanxianzu_quanxian3,0) as login_quanxian3,isnull(quanxianzu_quanxian4,0) as login_quanxian4,isnull(quanxianzu_quanxian5,0) as login_quanxian5,isnull(quanxianzu_quanxian6,0) as login_quanxian6,isnull(quanxianzu_quanxian7,0) as login_quanxian7,isnull(quanxianzu_quanxian8,0) as login_quanxian8,isnull(quanxianzu_quanxian9,0) as login_quanxian9,isnull(quanxianzu_quanxian10,0) as login_quanxian10,login_class,login_openid,login_openid2,login_unionid,login_face,login_zhiwei,login_usetime,login_money,login_price,login_comm,login_yctz1,login_yctz2,login_yctz3,login_kdsmode,login_yudingmode,login_kdsset,login_kds,login_saletype,login_areas,login_ismubiao,login_hebingnumbe,login_hebingtime,db_print.print_ip,db_print.print_port,db_print.print_type,db_print3.print_ip as print_ip3,db_print3.print_port as print_port3,db_print3.print_type as print_type3 from db_login with (nolock) left join db_quanxianzu with (nolock) on quanxianzu_id=login_quanxianzu2 left join db_print with (nolock) on db_print.print_id=login_print left join db_print as db_print3 with (nolock) on db_print3.print_id=login_print3 where login_sessionid=@login_sessionid";
                login = DALHelp.SelectOne(datas_index, sql, DBHelper.CreateParameter("login_sessionid", DbType.String, login_sessionid));
            }
            // Accounts with login_store1 "0" skip the store check here too.
            if ((login.Count > 0) && (login["login_store1"].ToString() != "0"))
            {
                Dictionary<string, object> store = StoreDao.StoreByID(datas_index, login["login_store1"].ToString(), true);
                // Same three store conditions as at 99; a failing store returns an empty
                // dictionary at once.
                if ((Convert.ToDateTime(store["store_enddate"]) < DateTime.Now) || (Convert.ToInt16(store["store_isok"]) == (short)0) || Convert.ToInt16(store["store_ischeck"]) == 0)
                {
                    return new Dictionary<string, object>();
                }
            }
            return login;
        }
        /// <summary>
        /// 更新登录密码错误次数
        /// </summary>
        /// <param name="login_code">会员名</param>
        /// <param name="iszero">是否清零</param>
        /// <returns></returns>
        public static bool LoginOperaNumUpdate(int datas_index,string login_code, bool iszero)
        {
            // iszero resets the counter to 0 and stamps login_opedate with the database server's
            // time; otherwise the counter is only incremented and login_opedate stays as it was.
            if (iszero)
            {
                // Each update in this class returns true when at least one row changed, so an
                // unknown login_code gives false.
                return (DBHelper.DBNList[datas_index].ExecuteNonQuery("update db_login set login_openum=0,login_opedate=getdate() where login_code=@login_code", DBHelper.CreateParameter("login_code", DbType.String, login_code)) > 0);
            }
            // The increment happens inside the UPDATE statement, so no count is read into C# first
            // and two failures counted at once both add 1.
            return (DBHelper.DBNList[datas_index].ExecuteNonQuery("update db_login set login_openum=login_openum+1 where login_code=@login_code", DBHelper.CreateParameter("login_code", DbType.String, login_code)) > 0);
        }
        /// <summary>
        /// 更新登录最后登录时间和登录次数
        /// </summary>
        /// <param name="login_id">会员ID</param>
        /// <param name="islogin">是否登录</param>
        /// <param name="issession">是否更新Session</param>
        /// <param name="login_sessionid">Session</param>
        /// <returns></returns>
        public static bool LoginOpera(int datas_index, string login_id, bool islogin, bool issession, string login_sessionid = "")
        {
            // islogin chooses between a full login stamp and a plain activity stamp, and issession
            // adds replacing the stored session id.
            if (islogin)
            {
                if (issession)
                {
                    // Storing login_sessionid here makes the account findable by LoginBySessionId
                    // and LoginOut under the new id. The client IP is taken from Utils.GetClientIP
                    // when the call is made, and no cache entry is written or cleared.
                    return (DBHelper.DBNList[datas_index].ExecuteNonQuery("update db_login set login_opedate=getdate(),login_logindate=getdate(),login_loginip=@login_loginip,login_sessionid=@login_sessionid where login_id=@login_id",
                    DBHelper.CreateParameter("login_id", DbType.Int32, login_id),
                    DBHelper.CreateParameter("login_sessionid", DbType.String, login_sessionid),
                    DBHelper.CreateParameter("login_loginip", DbType.String, Utils.GetClientIP()))
                    > 0);
                }
                else
                {
                    // Same stamps without changing the session id, so lookups by the existing
                    // session keep finding the row.
                    return (DBHelper.DBNList[datas_index].ExecuteNonQuery("update db_login set login_opedate=getdate(),login_logindate=getdate(),login_loginip=@login_loginip where login_id=@login_id",
                    DBHelper.CreateParameter("login_id", DbType.Int32, login_id),
                    DBHelper.CreateParameter("login_loginip", DbType.String, Utils.GetClientIP()))
                    > 0);
                }
            }
            else
            {
                // Only the last-operation time changes; the login date and IP keep their values.
                return (DBHelper.DBNList[datas_index].ExecuteNonQuery("update db_login set login_opedate=getdate() where login_id=@login_id", DBHelper.CreateParameter("login_id", DbType.Int32, login_id)) > 0);
            }
        }
        /// <summary>
        /// 会员退出登录
        /// </summary>
        /// <param name="login_sessionid">登录Session</param>
        /// <returns></returns>
        public static bool LoginOut(int datas_index, string login_sessionid)
        {
            // The update blanks the session id, and its output clause returns the code and type of
            // the cleared row. login is null when no row had this session id, which also makes the
            // method return false.
            DataRow login = DBHelper.DBNList[datas_index].ExecuteReader("update db_login set login_sessionid='' output inserted.login_code,inserted.login_type where login_sessionid=@login_sessionid",true, DBHelper.CreateParameter("login_sessionid", DbType.String, login_sessionid));
            // Accounts of type 2 are also signed out on every other database in DBNList, but only
            // when DBHelper.DBNH is non-null.
            if (DBHelper.DBNH != null && login!=null && login["login_type"].ToString() == "2")
            {
                // index tracks the position in DBNList, so it matches the datas_index part of each
                // cache key.
                int index = 0;
                foreach (DBNHelper DBN in DBHelper.DBNList)
                {
                    // The originating database is skipped because its row was already cleared at
                    // 184.
                    if (datas_index != index)
                    {
                        // Matching is by login_code rather than session, since each database keeps
                        // its own session id. The Deleted.login_sessionid output returns the value
                        // from before the update, which is the session id just blanked.
                        DataRow login2 = DBN.ExecuteReader("update db_login set login_sessionid='' output Deleted.login_sessionid where login_code=@login_code", true, DBHelper.CreateParameter("login_code", DbType.String, login["login_code"]));
                        if (login2 != null)
                        {
                            // That old session id builds the other database's cache key; e.g.
                            // index 1 and old session "xyz" give "login_1_xyz".
                            Utils.SetCache("login_" + index.ToString() + "_" + login2["login_sessionid"]?.ToString(), null);
                        }
                    }
                    // Incremented for every entry, including the skipped one, so index stays
                    // aligned with DBNList.
                    index++;      
                }
            }
            // The caller's cache entry is set to null whether or not a row was found.
            Utils.SetCache("login_" + datas_index.ToString() + "_" + login_sessionid, null);
            return login != null;
        }
        /// <summary>
        /// 是否添加重复的登录账户
        /// </summary>
        /// <param name="login_code">登录账户</param>
        /// <returns>是否重复</returns>
        public static int SelectLoginNumbeByInsert(int datas_index,string login_code,string login_type)
        {
            // Counts every row with this code regardless of type; a result above 0 means the code
            // is already taken.
            return Convert.ToInt32(DBHelper.DBNList[datas_index].ExecuteScalar("select count(login_id) from db_login with (nolock) where login_code=@login_code", DBHelper.CreateParameter("login_code", DbType.String, login_code)));
        }
        /// <summary>
        /// 登录账户是否重复
        /// </summary>
        /// <param name="login_code">登录账户</param>
        /// <returns></returns>
        public static int SelectLoginNumbeByUpdate(int datas_index, string login_id, string login_code, string login_type)
        {
            // The row being edited is excluded, so keeping an account's own code counts 0; e.g.
            // giving id 5 a code already held by id 8 returns 1.
            return Convert.ToInt32(DBHelper.DBNList[datas_index].ExecuteScalar("select count(login_id) from db_login with (nolock) where login_id<>@login_id and login_code=@login_code", DBHelper.CreateParameter("login_id", DbType.Int32, login_id), DBHelper.CreateParameter("login_code", DbType.String, login_code)));
        }
    }
}
