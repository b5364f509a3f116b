/*
 * Business-layer routines for finance records. Two insert methods fill default values for any
 * absent columns and write one row, either directly by database index or through a supplied
 * TSHelper. Two pairs of query methods read detail rows from db_moneyd and transfer rows from
 * db_out. Each pair shares a where builder that turns a filter dictionary into a parameterised
 * condition string plus a parameter list. A paged variant (PageHelp, with column totals) and an
 * unpaged export variant then use the same joins and field lists. A non-empty sessionid triggers a
 * BLLBase authorization check before any query runs, and the transfer queries also require a
 * permission bit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Data.SqlClient;
using System.Data;
using CyriFen;

namespace BLL
{
    /// <summary>
    /// 财务
    /// </summary>
    public class MoneyBLL
    {
        /// <summary>
        /// 添加财务记录
        /// </summary>
        /// <param name="datas_index">数据库索引</param>
        /// <param name="moneyInfo">记录</param>
        /// <returns></returns>
        public static ReturnModel MoneyInsert(int datas_index, Dictionary<string, object> moneyInfo, TSHelper ts)
        {
            // Every column listed below that the caller did not supply is written into the
            // caller's own dictionary as 0 or an empty string, so the insert always carries this
            // full column set. Keys already present are left as they are, even when their value is
            // null.
            ReturnModel ret = new ReturnModel();
            if (!moneyInfo.ContainsKey("money_gys"))
            {
                moneyInfo["money_gys"] = 0;
            }
            if (!moneyInfo.ContainsKey("money_member"))
            {
                moneyInfo["money_member"] = 0;
            }
            if (!moneyInfo.ContainsKey("money_feiyong"))
            {
                moneyInfo["money_feiyong"] = 0;
            }
            if (!moneyInfo.ContainsKey("money_sms"))
            {
                moneyInfo["money_sms"] = 0;
            }
            if (!moneyInfo.ContainsKey("money_smsy"))
            {
                moneyInfo["money_smsy"] = 0;
            }
            if (!moneyInfo.ContainsKey("money_money"))
            {
                moneyInfo["money_money"] = 0;
            }
            if (!moneyInfo.ContainsKey("money_moneyy"))
            {
                moneyInfo["money_moneyy"] = 0;
            }
            if (!moneyInfo.ContainsKey("money_moneysong"))
            {
                moneyInfo["money_moneysong"] = 0;
            }
            if (!moneyInfo.ContainsKey("money_moneysongy"))
            {
                moneyInfo["money_moneysongy"] = 0;
            }
            if (!moneyInfo.ContainsKey("money_point"))
            {
                moneyInfo["money_point"] = 0;
            }
            if (!moneyInfo.ContainsKey("money_pointy"))
            {
                moneyInfo["money_pointy"] = 0;
            }
            if (!moneyInfo.ContainsKey("money_fapiao"))
            {
                moneyInfo["money_fapiao"] = 0;
            }
            if (!moneyInfo.ContainsKey("money_orderbianhao"))
            {
                moneyInfo["money_orderbianhao"] = "";
            }
            if (!moneyInfo.ContainsKey("money_bianhaothree"))
            {
                moneyInfo["money_bianhaothree"] = "";
            }
            if (!moneyInfo.ContainsKey("money_usetime"))
            {
                moneyInfo["money_usetime"] = 0;
            }
            if (!moneyInfo.ContainsKey("money_usetimey"))
            {
                moneyInfo["money_usetimey"] = 0;
            }
            if (!moneyInfo.ContainsKey("money_login"))
            {
                moneyInfo["money_login"] = 0;
            }
            if (!moneyInfo.ContainsKey("money_logind"))
            {
                moneyInfo["money_logind"] = 0;
            }
            if (!moneyInfo.ContainsKey("money_memo"))
            {
                moneyInfo["money_memo"] = "";
            }
            // With no TSHelper the row is written through DALHelp using datas_index. When ts is
            // passed, datas_index is not used and the insert goes through that helper instead.
            if (ts == null)
            {
                DALHelp.Insert(datas_index, moneyInfo, "db_money");
            }
            else
            {
                ts.Insert(moneyInfo, "db_money");
            }
            // Success is set without inspecting anything the insert call produced, so a failed
            // insert reaches the caller only if that call throws.
            ret.code = 0;
            ret.msg = "操作成功";
            return ret;
        }

        /// <summary>
        /// 财务详情
        /// </summary>
        /// <param name="datas_index">数据库索引</param>
        /// <param name="moneydInfo">记录</param>
        /// <returns></returns>
        public static ReturnModel MoneydInsert(int datas_index, Dictionary<string, object> moneydInfo, TSHelper ts)
        {
            // Fills defaults the same way as MoneyInsert, including the same rule that
            // caller-supplied keys are kept.
            ReturnModel ret = new ReturnModel();
            if (!moneydInfo.ContainsKey("moneyd_yuding"))
            {
                moneydInfo["moneyd_yuding"] = 0;
            }
            if (!moneydInfo.ContainsKey("moneyd_member"))
            {
                moneydInfo["moneyd_member"] = 0;
            }
            if (!moneydInfo.ContainsKey("moneyd_login"))
            {
                moneydInfo["moneyd_login"] = 0;
            }
            if (!moneydInfo.ContainsKey("moneyd_adddate"))
            {
                // The default timestamp is the local time at insert, stored in the dictionary as a
                // string in yyyy-MM-dd HH:mm:ss form rather than as a DateTime.
                moneydInfo["moneyd_adddate"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            }
            if (!moneydInfo.ContainsKey("moneyd_money"))
            {
                moneydInfo["moneyd_money"] = 0;
            }
            if (!moneydInfo.ContainsKey("moneyd_moneyy"))
            {
                moneydInfo["moneyd_moneyy"] = 0;
            }
            if (!moneydInfo.ContainsKey("moneyd_money2"))
            {
                moneydInfo["moneyd_money2"] = 0;
            }
            if (!moneydInfo.ContainsKey("moneyd_memo"))
            {
                moneydInfo["moneyd_memo"] = "";
            }
            if (!moneydInfo.ContainsKey("moneyd_bianhao"))
            {
                moneydInfo["moneyd_bianhao"] = "";
            }
            // Same routing as MoneyInsert: DALHelp by datas_index when ts is null, otherwise
            // through ts.
            if (ts == null)
            {
                DALHelp.Insert(datas_index, moneydInfo, "db_moneyd");
            }
            else
            {
                ts.Insert(moneydInfo, "db_moneyd");
            }
            ret.code = 0;
            ret.msg = "操作成功";
            return ret;
        }

        /// <summary>
        /// 字段名是否只含字母、数字、下划线和点
        /// </summary>
        private static bool IsSafeField(string field)
        {
            // A null name returns false. The name must start with a letter or underscore and may
            // then contain only letters, digits, underscores and dots, so db_login.login_name
            // passes while 1abc, a b and a;b fail.
            return field != null && Regex.IsMatch(field, @"^[A-Za-z_][A-Za-z0-9_\.]*$");
        }

        /// <summary>
        /// 财务详情where
        /// </summary>
        /// <param name="whereObj">where数据</param>
        public static WhereModel MoneydWhere(Dictionary<string, object> whereObj)
        {
            // Each filter applies only when its key exists and its value's text is non-empty. A
            // match appends " and <condition>" plus a typed parameter of the same name, and the
            // leading " and" is rewritten to "where" at the end.
            WhereModel ret = new WhereModel();
            StringBuilder where = new StringBuilder();
            // Only the company, store and member filters set this flag. If none of those three is
            // given, a 1=2 condition is added later and the query returns no rows, even when date
            // or login filters are present.
            bool jumpsql = false;
            // startdate and enddate are inclusive bounds on moneyd_adddate and are passed as
            // DateTime parameters.
            if (whereObj.ContainsKey("startdate") && whereObj["startdate"].ToString() != "")
            {
                where.Append(" and moneyd_adddate>=@startdate");
                ret.para.Add(DBHelper.CreateParameter("startdate", DbType.DateTime, whereObj["startdate"]));//否则参数
            }
            if (whereObj.ContainsKey("enddate") && whereObj["enddate"].ToString() != "")
            {
                where.Append(" and moneyd_adddate<=@enddate");
                ret.para.Add(DBHelper.CreateParameter("enddate", DbType.DateTime, whereObj["enddate"]));//否则参数
            }
            if (whereObj.ContainsKey("moneyd_company") && whereObj["moneyd_company"].ToString() != "")
            {
                where.Append(" and moneyd_company=@moneyd_company");
                ret.para.Add(DBHelper.CreateParameter("moneyd_company", DbType.Int32, whereObj["moneyd_company"]));//否则参数
                jumpsql = true;
            }
            // company_jt is a db_company column, so this filter only works because both callers
            // left join db_company in their table string.
            if (whereObj.ContainsKey("company_jt") && whereObj["company_jt"].ToString() != "")
            {
                where.Append(" and company_jt=@company_jt");
                ret.para.Add(DBHelper.CreateParameter("company_jt", DbType.Int32, whereObj["company_jt"]));//否则参数
            }
            if (whereObj.ContainsKey("moneyd_store") && whereObj["moneyd_store"].ToString() != "")
            {
                where.Append(" and moneyd_store=@moneyd_store");
                ret.para.Add(DBHelper.CreateParameter("moneyd_store", DbType.Int32, whereObj["moneyd_store"]));//否则参数
                jumpsql = true;
            }
            if (whereObj.ContainsKey("moneyd_member") && whereObj["moneyd_member"].ToString() != "")
            {
                where.Append(" and moneyd_member=@moneyd_member");
                ret.para.Add(DBHelper.CreateParameter("moneyd_member", DbType.Int32, whereObj["moneyd_member"]));//否则参数
                jumpsql = true;
            }
            if (whereObj.ContainsKey("moneyd_login") && whereObj["moneyd_login"].ToString() != "")
            {
                where.Append(" and moneyd_login=@moneyd_login");
                ret.para.Add(DBHelper.CreateParameter("moneyd_login", DbType.Int32, whereObj["moneyd_login"]));//否则参数
            }
            // Type "1" keeps rows with a non-zero moneyd_money and "2" keeps rows with a non-zero
            // moneyd_money2. Any other non-empty value adds no condition.
            if (whereObj.ContainsKey("moneyd_type") && whereObj["moneyd_type"].ToString() != "")
            {
                if (whereObj["moneyd_type"].ToString() == "1")
                {
                    where.Append(" and moneyd_money<>0");
                }
                else if (whereObj["moneyd_type"].ToString() == "2")
                {
                    where.Append(" and moneyd_money2<>0");
                }
            }
            if (whereObj.ContainsKey("keyword") && whereObj["keyword"].ToString() != "")
            {
                // A non-empty keyword requires a keyfield key too, or the dictionary indexer
                // throws KeyNotFoundException. The field name is concatenated into the SQL text,
                // so it is used only after passing IsSafeField. A rejected name yields 1=2, which
                // gives an empty result rather than an error.
                string keyfield = whereObj["keyfield"].ToString();
                if (IsSafeField(keyfield))
                {
                    where.Append(" and " + keyfield + "=@keyword");
                    ret.para.Add(DBHelper.CreateParameter("keyword", DbType.String, whereObj["keyword"]));//否则参数
                }
                else
                {
                    where.Append(" and 1=2");
                }
            }
            // Appended after all other filters, so it holds regardless of which other filters
            // matched.
            if (!jumpsql)
            {
                where.Append(" and 1=2");
            }

            //清除第一个and
            if (where.Length > 5)
            {
                where.Remove(0, 4);
                where.Insert(0, "where");
            }

            // Example: with only moneyd_company given, the builder holds " and
            // moneyd_company=@moneyd_company". Removing four characters and inserting "where"
            // gives "where moneyd_company=@moneyd_company". In this method the text is never
            // empty, because the 1=2 guard always leaves at least " and 1=2".
            ret.where = where.ToString();
            return ret;
        }

        /// <summary>
        /// 财务详情
        /// </summary>
        /// <param name="datas_index">数据库索引</param>
        /// <param name="page">页码</param>
        /// <param name="limit">条数</param>
        /// <param name="whereObj">where数据</param>
        /// <param name="orderStr">排序控制</param>
        /// <param name="sessionid">用户标识</param>
        /// <returns></returns>
        public static PageModel MoneydPage(int datas_index, int page, int limit, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            // An empty sessionid skips the login check entirely. Any other value must pass
            // CheckUserAuthorization, and on failure its code and msg are copied into the page
            // result with no list.
            PageModel ret = new PageModel();
            ReturnModel isAuthorization = new ReturnModel();
            //第一步，如果传了sessionid，就检测登录信息
            if (sessionid != "")
            {
                BLLBase bs = new BLLBase(datas_index);
                isAuthorization = bs.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = bs.loginInfo;
                if (isAuthorization.code != 0)
                {
                    ret.code = isAuthorization.code;
                    ret.msg = isAuthorization.msg;
                    return ret;
                }
            }
            // The same MoneydWhere rules, including the empty-result guard, apply to both this
            // paged query and the export in MoneydSelect.
            WhereModel whereModel = MoneydWhere(whereObj);
            // Left joins keep detail rows whose company, store, login or booking id has no match,
            // with the joined columns returned as null. with (nolock) reads without shared locks,
            // so rows and totals may include uncommitted changes.
            string tables = "db_moneyd with (nolock) left join db_company with (nolock) on company_id=moneyd_company left join db_store with (nolock) on store_id=moneyd_store left join db_login with (nolock) on db_login.login_id=moneyd_login left join db_yuding with (nolock) on yuding_id=moneyd_yuding";
            string fileds = "db_moneyd.*,db_login.login_name,company_pinpai,store_name,yuding_usertel,yuding_username,yuding_sex";
            string key = "moneyd_id";
            string keyorder = "";
            // The keys added here are the same ones read back from p.SumInfo after PageSelectBy,
            // so renaming one requires renaming the other.
            Dictionary<string, string> sumdic = new Dictionary<string, string>();
            sumdic.Add("moneyd_money", "moneyd_money");
            sumdic.Add("moneyd_money2", "moneyd_money2");
            // PageIndex and PageSize are set before PageSelectBy because that call runs the query.
            PageHelp p = new PageHelp(datas_index);
            p.PageIndex = page;
            p.PageSize = limit;
            p.PageSelectBy(whereModel.where, tables, fileds, orderStr, sumdic, key, keyorder, whereModel.para.ToArray());
            // Totals are turned into two-decimal strings using the current culture. For example,
            // 1234.5 becomes "1234.50" and 3 becomes "3.00".
            p.SumInfo["moneyd_money"] = Convert.ToDecimal(p.SumInfo["moneyd_money"]).ToString("F2");
            p.SumInfo["moneyd_money2"] = Convert.ToDecimal(p.SumInfo["moneyd_money2"]).ToString("F2");
            ret.code = 0;
            ret.msg = "";
            // The page number and count are read back from the helper after the query rather than
            // echoed from the arguments.
            ret.page = p.PageIndex;
            ret.count = p.RecordCount;
            ret.list = p.rows;
            ret.data = p.SumInfo;
            return ret;
        }

        /// <summary>
        /// 财务详情不分页查询-导出
        /// </summary>
        /// <param name="datas_index">数据库索引</param>
        /// <param name="whereObj">where数据</param>
        /// <param name="orderStr">排序控制</param>
        /// <param name="sessionid">自定义参数</param>
        /// <returns></returns>
        public static ReturnModel MoneydSelect(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            // On a successful check, ret still holds what CheckUserAuthorization returned. Its
            // list, code and msg are overwritten below. An empty sessionid skips the check.
            ReturnModel ret = new ReturnModel();
            //第一步，如果传了sessionid，就检测登录信息
            if (sessionid != "")
            {
                BLLBase bs = new BLLBase(datas_index);
                ret = bs.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = bs.loginInfo;
                if (ret.code != 0)
                {
                    return ret;
                }
            }
            WhereModel whereModel = MoneydWhere(whereObj);
            string tables = "db_moneyd with (nolock) left join db_company with (nolock) on company_id=moneyd_company left join db_store with (nolock) on store_id=moneyd_store left join db_login with (nolock) on db_login.login_id=moneyd_login left join db_yuding with (nolock) on yuding_id=moneyd_yuding";
            string fileds = "db_moneyd.*,db_login.login_name,company_pinpai,store_name,yuding_usertel,yuding_username,yuding_sex";
            // No paging and no totals: every matching row comes back in one list for export, in
            // orderStr order.
            ret.list = DALHelp.SelectBy(datas_index, whereModel.where, tables, fileds, orderStr, whereModel.para.ToArray());
            ret.code = 0;
            ret.msg = "";
            return ret;
        }

        /// <summary>
        /// 转账记录where
        /// </summary>
        /// <param name="whereObj">where数据</param>
        public static WhereModel OutWhere(Dictionary<string, object> whereObj)
        {
            // Uses the same scheme as MoneydWhere, applied to out_adddate and out_company, but
            // without a guard flag. When no filter applies, the where text stays empty and every
            // transfer row is selected.
            WhereModel ret = new WhereModel();
            StringBuilder where = new StringBuilder();
            if (whereObj.ContainsKey("startdate") && whereObj["startdate"].ToString() != "")
            {
                where.Append(" and out_adddate>=@startdate");
                ret.para.Add(DBHelper.CreateParameter("startdate", DbType.DateTime, whereObj["startdate"]));//否则参数
            }
            if (whereObj.ContainsKey("enddate") && whereObj["enddate"].ToString() != "")
            {
                where.Append(" and out_adddate<=@enddate");
                ret.para.Add(DBHelper.CreateParameter("enddate", DbType.DateTime, whereObj["enddate"]));//否则参数
            }
            if (whereObj.ContainsKey("out_company") && whereObj["out_company"].ToString() != "")
            {
                where.Append(" and out_company=@out_company");
                ret.para.Add(DBHelper.CreateParameter("out_company", DbType.Int32, whereObj["out_company"]));//否则参数
            }
            if (whereObj.ContainsKey("company_jt") && whereObj["company_jt"].ToString() != "")
            {
                where.Append(" and company_jt=@company_jt");
                ret.para.Add(DBHelper.CreateParameter("company_jt", DbType.Int32, whereObj["company_jt"]));//否则参数
            }
            // Same keyfield rule as in MoneydWhere: a missing keyfield key throws, and a rejected
            // name adds 1=2 and empties the result.
            if (whereObj.ContainsKey("keyword") && whereObj["keyword"].ToString() != "")
            {
                string keyfield = whereObj["keyfield"].ToString();
                if (IsSafeField(keyfield))
                {
                    where.Append(" and " + keyfield + "=@keyword");
                    ret.para.Add(DBHelper.CreateParameter("keyword", DbType.String, whereObj["keyword"]));//否则参数
                }
                else
                {
                    where.Append(" and 1=2");
                }
            }

            //清除第一个and
            if (where.Length > 5)
            {
                where.Remove(0, 4);
                where.Insert(0, "where");
            }

            // Example: with only startdate given, " and out_adddate>=@startdate" becomes "where
            // out_adddate>=@startdate". With no filters the string stays "" because its length is
            // not above 5.
            ret.where = where.ToString();
            return ret;
        }

        /// <summary>
        /// 转账记录
        /// </summary>
        /// <param name="datas_index">数据库索引</param>
        /// <param name="page">页码</param>
        /// <param name="limit">条数</param>
        /// <param name="whereObj">where数据</param>
        /// <param name="orderStr">排序控制</param>
        /// <param name="sessionid">用户标识</param>
        /// <returns></returns>
        public static PageModel OutPage(int datas_index, int page, int limit, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            // Login failure returns the authorization code and msg. A valid login that fails the
            // permission test returns -1. The permission test is skipped, like the login check,
            // when sessionid is empty.
            PageModel ret = new PageModel();
            ReturnModel isAuthorization = new ReturnModel();
            //第一步，如果传了sessionid，就检测登录信息
            if (sessionid != "")
            {
                BLLBase bs = new BLLBase(datas_index);
                isAuthorization = bs.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = bs.loginInfo;
                if (isAuthorization.code != 0)
                {
                    ret.code = isAuthorization.code;
                    ret.msg = isAuthorization.msg;
                    return ret;
                }

                //权限，这个功能是什么权限就是什么。
                if ((Convert.ToInt64(loginInfo["login_quanxian5"]) & 128) != 128 && Convert.ToInt16(loginInfo["login_adminsuper"]) == 0)
                {
                    // Reached when bit 128 of login_quanxian5 is clear and login_adminsuper is 0.
                    // For example, login_quanxian5 = 130 gives 130 & 128 = 128 and passes, while 2
                    // gives 0 and is refused unless login_adminsuper is non-zero.
                    ret.code = -1;
                    ret.msg = "没有权限";
                    return ret;
                }
            }
            WhereModel whereModel = OutWhere(whereObj);
            string tables = "db_out with (nolock) left join db_company with (nolock) on company_id=out_company";
            // summoney is computed per row in SQL as the sum of the three amount columns. If any
            // of them is NULL, SQL yields NULL for that row's summoney.
            string fileds = "out_id,out_company,out_adddate,out_membermoney,out_gysmoney,out_companymoney,out_membermoney+out_gysmoney+out_companymoney as summoney,company_pinpai";
            string key = "out_id";
            string keyorder = "";
            // Four totals are requested, including the computed summoney alias. The lines after
            // PageSelectBy read back each of these keys.
            Dictionary<string, string> sumdic = new Dictionary<string, string>();
            sumdic.Add("out_membermoney", "out_membermoney");
            sumdic.Add("out_gysmoney", "out_gysmoney");
            sumdic.Add("out_companymoney", "out_companymoney");
            sumdic.Add("summoney", "summoney");
            PageHelp p = new PageHelp(datas_index);
            p.PageIndex = page;
            p.PageSize = limit;
            p.PageSelectBy(whereModel.where, tables, fileds, orderStr, sumdic, key, keyorder, whereModel.para.ToArray());
            // Each total is turned into a two-decimal string. For example, 0 becomes "0.00".
            p.SumInfo["out_membermoney"] = Convert.ToDecimal(p.SumInfo["out_membermoney"]).ToString("F2");
            p.SumInfo["out_gysmoney"] = Convert.ToDecimal(p.SumInfo["out_gysmoney"]).ToString("F2");
            p.SumInfo["out_companymoney"] = Convert.ToDecimal(p.SumInfo["out_companymoney"]).ToString("F2");
            p.SumInfo["summoney"] = Convert.ToDecimal(p.SumInfo["summoney"]).ToString("F2");
            ret.code = 0;
            ret.msg = "";
            ret.page = p.PageIndex;
            ret.count = p.RecordCount;
            ret.list = p.rows;
            ret.data = p.SumInfo;
            return ret;
        }

        /// <summary>
        /// 转款明细不分页查询-导出
        /// </summary>
        /// <param name="datas_index">数据库索引</param>
        /// <param name="whereObj">where数据</param>
        /// <param name="orderStr">排序控制</param>
        /// <param name="sessionid">自定义参数</param>
        /// <returns></returns>
        public static ReturnModel OutSelect(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            // Applies the same login and bit-128 permission rules as OutPage, but returns the
            // authorization result directly on failure.
            ReturnModel ret = new ReturnModel();
            //第一步，如果传了sessionid，就检测登录信息
            if (sessionid != "")
            {
                BLLBase bs = new BLLBase(datas_index);
                ret = bs.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = bs.loginInfo;
                if (ret.code != 0)
                {
                    return ret;
                }

                //权限，这个功能是什么权限就是什么。
                if ((Convert.ToInt64(loginInfo["login_quanxian5"]) & 128) != 128 && Convert.ToInt16(loginInfo["login_adminsuper"]) == 0)
                {
                    // ret is the authorization result at this point. Only code and msg are changed
                    // before it is returned.
                    ret.code = -1;
                    ret.msg = "没有权限";
                    return ret;
                }
            }
            WhereModel whereModel = OutWhere(whereObj);
            string tables = "db_out with (nolock) left join db_company with (nolock) on company_id=out_company";
            string fileds = "out_id,out_company,out_adddate,out_membermoney,out_gysmoney,out_companymoney,out_membermoney+out_gysmoney+out_companymoney as summoney,company_pinpai";
            // Returns all matching transfer rows in one list for export, with the per-row summoney
            // but no totals.
            ret.list = DALHelp.SelectBy(datas_index, whereModel.where, tables, fileds, orderStr, whereModel.para.ToArray());
            ret.code = 0;
            ret.msg = "";
            return ret;
        }
    }
}
