/*
 * Reads and writes order commissions in db_commission. On the read side, CommissionWhere turns a
 * filter dictionary into a parameterised where clause. CommissionPage and CommissionSelect use
 * that clause after their session, permission and company checks, and three count methods sum one
 * member's commission_money. On the write side, CommissionInserts, CommissionGys,
 * CommissionMachine and CommissionSend work out an amount and type codes for each recipient. Each
 * share then goes to CommissionInsert, which finds any matching row, adjusts totals and balances
 * inside a transaction, and inserts, updates or deletes the row. CommissionSend also merges the
 * payout descriptors CommissionInsert returns and passes them to WeixinPayBLL.
 */
using CyriFen;
using SqlDao;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace BLL
{
    /// <summary>
    /// 佣金
    /// </summary>
    public class CommissionBLL
    {
        /// <summary>
        /// 搜索条件
        /// </summary>
        public static WhereModel CommissionWhere(Dictionary<string, object> whereObj)
        {
            // The where text and its parameter list travel together in one WhereModel. Callers
            // pass where to the query helper and para.ToArray() as its parameters, so every
            // placeholder appended below must get a matching parameter.
            WhereModel result = new WhereModel();
            // Each filter appends a clause that starts with " and ". After all filters have run,
            // the leading one is rewritten to "where".
            StringBuilder strWhere = new StringBuilder();
            // A filter applies only when its key is present and its value's text is non-empty, so
            // a key sent as "" acts as if it were absent.
            if (whereObj.ContainsKey("startdate") && whereObj["startdate"].ToString() != "")
            {
                // The date column name comes from the caller's "datefield" entry and goes into the
                // SQL text itself, so it passes through SafeField first. A startdate sent without
                // datefield throws KeyNotFoundException. The date value stays a parameter.
                strWhere.Append(" and " + SafeField(whereObj["datefield"]) + ">=@startdate");
                result.para.Add(DBHelper.CreateParameter("startdate", DbType.DateTime, whereObj["startdate"]));
            }
            // The upper bound uses the same datefield column with an inclusive <=. A date-only
            // value binds as midnight, so rows later that day fall outside it.
            if (whereObj.ContainsKey("enddate") && whereObj["enddate"].ToString() != "")
            {
                strWhere.Append(" and " + SafeField(whereObj["datefield"]) + "<=@enddate");
                result.para.Add(DBHelper.CreateParameter("enddate", DbType.DateTime, whereObj["enddate"]));
            }
            if (whereObj.ContainsKey("commission_company") && whereObj["commission_company"].ToString() != "")
            {
                // Identifier filters compare for equality and bind as Int32. The company scope
                // that CommissionPage and CommissionSelect derive from an appid arrives through
                // this key.
                strWhere.Append(" and commission_company=@commission_company");
                result.para.Add(DBHelper.CreateParameter("commission_company", DbType.Int32, whereObj["commission_company"]));
            }
            if (whereObj.ContainsKey("company_jt") && whereObj["company_jt"].ToString() != "")
            {
                strWhere.Append(" and company_jt=@company_jt");
                result.para.Add(DBHelper.CreateParameter("company_jt", DbType.Int32, whereObj["company_jt"]));
            }
            if (whereObj.ContainsKey("commission_member") && whereObj["commission_member"].ToString() != "")
            {
                strWhere.Append(" and commission_member=@commission_member");
                result.para.Add(DBHelper.CreateParameter("commission_member", DbType.Int32, whereObj["commission_member"]));
            }
            if (whereObj.ContainsKey("commission_laiyuan") && whereObj["commission_laiyuan"].ToString() != "")
            {
                strWhere.Append(" and commission_laiyuan=@commission_laiyuan");
                result.para.Add(DBHelper.CreateParameter("commission_laiyuan", DbType.Int32, whereObj["commission_laiyuan"]));
            }
            // Type and status codes bind as Int16. commission_type holds the codes
            // CommissionInsert writes: 1–7 and 11 for member shares, 97 for rows paid to a db_gys
            // record, 98 for the order's company and 99 for a group company.
            if (whereObj.ContainsKey("commission_type") && whereObj["commission_type"].ToString() != "")
            {
                strWhere.Append(" and commission_type=@commission_type");
                result.para.Add(DBHelper.CreateParameter("commission_type", DbType.Int16, whereObj["commission_type"]));
            }
            // commission_typeold keeps the share a row came from even when it was redirected. For
            // example, a share 1 with no member is written as type 98 but keeps typeold 1, so
            // filtering on typeold still finds it.
            if (whereObj.ContainsKey("commission_typeold") && whereObj["commission_typeold"].ToString() != "")
            {
                strWhere.Append(" and commission_typeold=@commission_typeold");
                result.para.Add(DBHelper.CreateParameter("commission_typeold", DbType.Int16, whereObj["commission_typeold"]));
            }
            if (whereObj.ContainsKey("commission_gys") && whereObj["commission_gys"].ToString() != "")
            {
                strWhere.Append(" and commission_gys=@commission_gys");
                result.para.Add(DBHelper.CreateParameter("commission_gys", DbType.Int16, whereObj["commission_gys"]));
            }
            // CommissionInsert stores 0 here when called with statu 0, and 1 when called with
            // statu 1 or 2.
            if (whereObj.ContainsKey("commission_statu") && whereObj["commission_statu"].ToString() != "")
            {
                strWhere.Append(" and commission_statu=@commission_statu");
                result.para.Add(DBHelper.CreateParameter("commission_statu", DbType.Int16, whereObj["commission_statu"]));
            }
            // CommissionInsert stores 1 or 3 here, derived from the order's paytype, commgoto and
            // paymode.
            if (whereObj.ContainsKey("commission_goto") && whereObj["commission_goto"].ToString() != "")
            {
                strWhere.Append(" and commission_goto=@commission_goto");
                result.para.Add(DBHelper.CreateParameter("commission_goto", DbType.Int16, whereObj["commission_goto"]));
            }
            if (whereObj.ContainsKey("keyword") && whereObj["keyword"].ToString() != "")
            {
                // Like datefield, keyfield names a column that goes into the SQL text, so it must
                // pass SafeField. The match is exact equality on a string parameter, not a partial
                // match.
                strWhere.Append(" and " + SafeField(whereObj["keyfield"]) + "=@keyword");
                result.para.Add(DBHelper.CreateParameter("keyword", DbType.String, whereObj["keyword"]));
            }
            // Every clause starts with the five characters " and ", so a length above five means
            // at least one filter applied. Removing the first four characters leaves "
            // commission_type=@commission_type", and inserting "where" gives "where
            // commission_type=@commission_type". With no filters the where text stays empty.
            if (strWhere.Length > 5)
            {
                strWhere.Remove(0, 4);
                strWhere.Insert(0, "where");
            }
            result.where = strWhere.ToString();
            return result;
        }

        /// <summary>
        /// Accepts only names that start with a letter or underscore and continue with letters,
        /// digits, underscores or dots. "commission_adddate" and "db_member.member_name" pass,
        /// while "a b" or "x;--" throw ArgumentException, which propagates out of CommissionWhere
        /// to the list methods.
        /// </summary>
        private static string SafeField(object field)
        {
            // A null entry makes ToString throw NullReferenceException before the pattern check
            // runs.
            string name = field.ToString();
            if (!Regex.IsMatch(name, @"^[A-Za-z_][A-Za-z0-9_\.]*$"))
            {
                throw new ArgumentException("field");
            }
            return name;
        }

        /// <summary>
        /// 佣金列表
        /// </summary>
        public static PageModel CommissionPage(int datas_index, int page, int limit, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            // On success the result carries code 0, the page index, the total count, the rows and
            // the two money totals. When a check fails, only code and msg are set.
            PageModel result = new PageModel();

            //用户操作验证
            if (sessionid != "")
            {
                // An empty sessionid skips the user check, leaving the appid check below as the
                // only gate. A non-empty sessionid must both authenticate and pass the permission
                // test.
                BLLBase bll = new BLLBase(datas_index);
                // CheckUserAuthorization fills bll.loginInfo as a side effect, so loginInfo is
                // read from the same BLLBase instance after the call.
                ReturnModel rt = bll.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = bll.loginInfo;
                if (rt.code != 0)
                {
                    result.code = rt.code;
                    result.msg = rt.msg;
                    return result;
                }
                // Access needs bit 32 of login_quanxian2 or a non-zero login_adminsuper. For
                // example, quanxian2 = 48 gives 48 & 32 = 32 and passes. A value of 16 gives 0 and
                // is refused with -1 unless login_adminsuper is non-zero.
                if ((Convert.ToInt64(loginInfo["login_quanxian2"]) & 32L) != 32L && Convert.ToInt16(loginInfo["login_adminsuper"]) == 0)
                {
                    result.code = -1;
                    result.msg = "没有权限";
                    return result;
                }
            }

            //企业id验证
            if (whereObj.ContainsKey("appid"))
            {
                // A second BLLBase is used here. CheckCompanyAuthorization fills its companyInfo,
                // and that record's company_id then scopes the query.
                BLLBase bll = new BLLBase(datas_index);
                ReturnModel rt = bll.CheckCompanyAuthorization(whereObj["appid"].ToString(), "");
                Dictionary<string, object> companyInfo = bll.companyInfo;
                if (rt.code != 0)
                {
                    result.code = rt.code;
                    result.msg = rt.msg;
                    return result;
                }
                // The caller's dictionary is changed in place: appid is removed and
                // commission_company may be added, and the caller sees both changes after the
                // call.
                whereObj.Remove("appid");
                // Company scoping is skipped when a member filter is given, so that filter alone
                // decides the rows. CommissionSelect scopes by company in both cases.
                if (!whereObj.ContainsKey("commission_member"))
                {
                    whereObj["commission_company"] = companyInfo["company_id"];
                }
            }

            //条件sql
            WhereModel whereModel = CommissionWhere(whereObj);

            //表名
            string table = "db_commission with (nolock) "
                + "left join db_company with (nolock) on company_id=commission_company "
                + "left join db_member with (nolock) on db_member.member_id=commission_member "
                + "left join db_member as db_memberlaiyuan with (nolock) on db_memberlaiyuan.member_id=commission_laiyuan "
                + "left join db_gys with (nolock) on gys_id=commission_gys "
                + "left join db_order with (nolock) on order_bianhao=commission_orderbianhao "
                + "left join db_machine with (nolock) on machine_id=order_machine";

            //列
            string columns = "commission_id, commission_member, commission_laiyuan, commission_company, commission_money, commission_moneyjie, commission_order, commission_orderbianhao, commission_adddate, commission_jiedate, commission_statu, commission_type, commission_goto, commission_memo,"
                + "db_member.member_name,db_member.member_code,db_memberlaiyuan.member_name as member_namelaiyuan,db_memberlaiyuan.member_code as member_codelaiyuan,company_pinpai,gys_name,machine_bianhao,machine_storename";

            //主键
            string key = "commission_id";

            //条件
            string where = "";

            //列表合计
            Dictionary<string, string> sumObj = new Dictionary<string, string>();
            // Each sum entry pairs an output key with the column to total. PageSelectBy fills
            // SumInfo under these keys, which are read back right after the query.
            sumObj.Add("commission_money", "commission_money");
            sumObj.Add("commission_moneyjie", "commission_moneyjie");

            // Paging state must be set on the helper before PageSelectBy runs. The empty where
            // argument means all filtering comes from whereModel.
            PageHelp pageHp = new PageHelp(datas_index);
            pageHp.PageIndex = page;
            pageHp.PageSize = limit;
            // After the query both totals are rewritten as two-decimal strings, e.g. 12.5 becomes
            // "12.50", so the client receives text rather than numbers.
            pageHp.PageSelectBy(whereModel.where, table, columns, orderStr, sumObj, key, where, whereModel.para.ToArray());
            ((Dictionary<string, object>)pageHp.SumInfo)["commission_money"] = Convert.ToDecimal(((Dictionary<string, object>)pageHp.SumInfo)["commission_money"]).ToString("F2");
            ((Dictionary<string, object>)pageHp.SumInfo)["commission_moneyjie"] = Convert.ToDecimal(((Dictionary<string, object>)pageHp.SumInfo)["commission_moneyjie"]).ToString("F2");

            result.code = 0;
            result.msg = "";
            // The page index, record count and rows are read from the helper after PageSelectBy
            // has filled them.
            result.page = pageHp.PageIndex;
            result.count = pageHp.RecordCount;
            result.list = pageHp.rows;
            result.data = pageHp.SumInfo;
            return result;
        }

        /// <summary>
        /// 佣金列表
        /// </summary>
        public static ReturnModel CommissionSelect(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            // Uses the same checks and joins as CommissionPage but returns every matching row in
            // result.list, without paging or totals. Its column list lacks machine_storename.
            ReturnModel result = new ReturnModel();

            //用户操作验证
            if (sessionid != "")
            {
                BLLBase bll = new BLLBase(datas_index);
                // result is replaced by the auth result, so a failed check returns that code and
                // message unchanged.
                result = bll.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = bll.loginInfo;
                if (result.code != 0)
                {
                    return result;
                }
                if ((Convert.ToInt64(loginInfo["login_quanxian2"]) & 32L) != 32L && Convert.ToInt16(loginInfo["login_adminsuper"]) == 0)
                {
                    result.code = -1;
                    result.msg = "没有权限";
                    return result;
                }
            }

            //企业id验证
            if (whereObj.ContainsKey("appid"))
            {
                BLLBase bll = new BLLBase(datas_index);
                result = bll.CheckCompanyAuthorization(whereObj["appid"].ToString(), "");
                Dictionary<string, object> companyInfo = bll.companyInfo;
                if (result.code != 0)
                {
                    return result;
                }
                whereObj.Remove("appid");
                // Unlike CommissionPage, the appid's company overrides any commission_company
                // given, even when a member filter is present.
                whereObj["commission_company"] = companyInfo["company_id"];
            }

            //条件sql
            WhereModel whereModel = CommissionWhere(whereObj);

            //表名
            string table = "db_commission with (nolock) "
                + "left join db_company with (nolock) on company_id=commission_company "
                + "left join db_member with (nolock) on db_member.member_id=commission_member "
                + "left join db_member as db_memberlaiyuan with (nolock) on db_memberlaiyuan.member_id=commission_laiyuan "
                + "left join db_gys with (nolock) on gys_id=commission_gys "
                + "left join db_order with (nolock) on order_bianhao=commission_orderbianhao "
                + "left join db_machine with (nolock) on machine_id=order_machine";

            //列
            string columns = "commission_id, commission_member, commission_laiyuan, commission_company, commission_money, commission_moneyjie, commission_order, commission_orderbianhao, commission_adddate, commission_jiedate, commission_statu, commission_type, commission_goto, commission_memo,"
                + "db_member.member_name,db_member.member_code,db_memberlaiyuan.member_name as member_namelaiyuan,db_memberlaiyuan.member_code as member_codelaiyuan,company_pinpai,gys_name,machine_bianhao";

            result.list = DALHelp.SelectBy(datas_index, whereModel.where, table, columns, orderStr, whereModel.para.ToArray());

            // code and msg are reset after the query, replacing whatever the auth check left in
            // them.
            result.code = 0;
            result.msg = "";
            return result;
        }

        /// <summary>
        /// 佣金详情
        /// </summary>
        public static ReturnModel CommissionOne(int datas_index, int commission_id, string sessionid)
        {
            // Unlike the list methods, there is no empty-session bypass here. Every call goes
            // through CheckUserAuthorization and the bit-32 or admin-super test.
            BLLBase bll = new BLLBase(datas_index);
            ReturnModel result = bll.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = bll.loginInfo;
            if (result.code != 0)
            {
                return result;
            }
            if ((Convert.ToInt64(loginInfo["login_quanxian2"]) & 32L) != 32L && Convert.ToInt16(loginInfo["login_adminsuper"]) == 0)
            {
                result.code = -1;
                result.msg = "没有权限";
                return result;
            }
            // Reads only db_commission columns, with no joins to member, company or supplier
            // tables. code and msg stay as the auth check set them.
            result.data = BLLHelp.SelectKey(datas_index, "commission_id", commission_id, "db_commission with (nolock)", "*");
            return result;
        }

        /// <summary>
        /// 未结算
        /// </summary>
        public static ReturnModel CommissionNojieCount(int datas_index, string member_id)
        {
            // Sums commission_money over the member's rows with commission_statu 0. isnull turns a
            // sum over no rows into 0. There is no session or permission check, and member_id is
            // bound as Int32 from its string form.
            ReturnModel result = new ReturnModel();

            result.code = 0;
            result.attr = DBHelper.DBNList[datas_index].ExecuteScalar("select isnull(sum(commission_money),0) from db_commission with (nolock) where commission_member=@commission_member and commission_statu=0"
                , DBHelper.CreateParameter("commission_member", DbType.Int32, member_id));

            return result;
        }

        /// <summary>
        /// 今日
        /// </summary>
        public static ReturnModel CommissionTodayCount(int datas_index, string member_id)
        {
            // Sums the member's commission_money inside a day window. By default the window is the
            // calendar day from 00:00:00 to 23:59:59. When the member's company has both
            // company_starttime and company_endtime, the window follows those hours instead.
            ReturnModel result = new ReturnModel();

            DateTime dtime = DateTime.Now;
            string today = dtime.ToString("yyyy-MM-dd");
            string startdate = today + " 00:00:00";
            string enddate = today + " 23:59:59";
            // The member record supplies member_company, which selects the company whose hours
            // apply. An empty member lookup fails on the member_company key.
            Dictionary<string, object> memberInfo = MemberDao.MemberLoginById(datas_index, member_id, true);
            Dictionary<string, object> companyInfo = GestDao.CompanyById(datas_index, memberInfo["member_company"].ToString(), true);
            string starttime = companyInfo["company_starttime"].ToString();
            string endtime = companyInfo["company_endtime"].ToString();
            if(starttime != "" && endtime != "")
            {
                // A start before the end means a same-day window: hours 09:00–18:00 give today
                // 09:00 to today 18:00. Otherwise the window spans midnight.
                if (Convert.ToDateTime(today + " " + starttime) < Convert.ToDateTime(today + " " + endtime))
                {
                    startdate = today + " " + starttime;
                    enddate = today + " " + endtime;
                }
                else
                {
                    // Take hours 22:00–06:00. At 23:00 today's 22:00 has already passed, so the
                    // window runs from today 22:00 to tomorrow 06:00. At 03:00 it has not, so the
                    // window runs from yesterday 22:00 to today 06:00.
                    if (Convert.ToDateTime(today + " " + starttime) < DateTime.Now)
                    {
                        startdate = today + " " + starttime;
                        dtime = DateTime.Now;
                        dtime = dtime.AddDays(1);
                        enddate = dtime.ToString("yyyy-MM-dd") + " " + endtime;
                    }
                    else
                    {
                        dtime = DateTime.Now;
                        dtime = dtime.AddDays(-1);
                        startdate = dtime.ToString("yyyy-MM-dd") + " " + starttime;
                        enddate = today + " " + endtime;
                    }
                }
            }

            result.code = 0;
            // Both bounds are strict, so a row added exactly at the start or end time is not
            // counted.
            result.attr = DBHelper.DBNList[datas_index].ExecuteScalar("select isnull(sum(commission_money),0) from db_commission with (nolock) where commission_adddate>@startdate and commission_adddate<@enddate and commission_member=@commission_member"
                , DBHelper.CreateParameter("commission_member", DbType.Int32, member_id)
                , DBHelper.CreateParameter("startdate", DbType.DateTime, startdate), DBHelper.CreateParameter("enddate", DbType.DateTime, enddate));

            return result;
        }

        /// <summary>
        /// 月
        /// </summary>
        public static ReturnModel CommissionMonthCount(int datas_index, string member_id)
        {
            // Sums the member's commission_money added after the start of the current month, with
            // no upper bound and no status filter.
            ReturnModel result = new ReturnModel();

            DateTime dtime = DateTime.Now;
            // Subtracting Day − 1 days lands on the first of the month with the current time kept;
            // on the 17th, for example, it subtracts 16 days. Only the date part is bound below,
            // so the bound is midnight of the 1st.
            DateTime firstDayOfMonth = dtime.AddDays((1 - dtime.Day));

            result.code = 0;
            // The strict > excludes a row stamped exactly at that midnight.
            result.attr = DBHelper.DBNList[datas_index].ExecuteScalar("select isnull(sum(commission_money),0) from db_commission with (nolock) where commission_adddate>@startdate and commission_member=@commission_member"
                , DBHelper.CreateParameter("commission_member", DbType.Int32, member_id)
                , DBHelper.CreateParameter("startdate", DbType.DateTime, firstDayOfMonth.ToString("yyyy-MM-dd")));

            return result;
        }

        /// <summary>
        /// 生成佣金
        /// </summary>
        public static ReturnModel CommissionInserts(int datas_index, string company_id, string company_tihuostr
            , string order_store, string order_store2, string order_id, string order_bianhao
            , decimal order_commissioncz, decimal order_commissionc, decimal order_commissionp, decimal order_commission, decimal order_commission2, decimal order_commission3
            , decimal order_commission4, decimal order_commission5, decimal order_commission6, decimal order_commission7
            , string order_commission_m, string order_commission_m2, string order_commission_m3, string order_commission_m4
            , string order_commission_m5, string order_commission_m6, string order_commission_m7
            , decimal order_songmoney, string member_id, short order_commgoto, object order_adddate
            , short order_paytype, short statu, int order_paymode, string order_memberpath, int order_machine)
        {
            // Creates or refreshes every share of one order in one pass. Per-item supplier and
            // profit shares come first, then group, merchant and member shares. statu is forwarded
            // to CommissionInsert: 0 records amounts only, while 1 and 2 also credit the settled
            // totals.
            ReturnModel result = new ReturnModel();
            // gsInfo is the order's company, jtInfo is the first company flagged company_iszjt =
            // 1, and zjtInfo is the company named by gsInfo's company_jt. All three are passed to
            // CommissionInsert as recipient records, so jtInfo selects exactly the columns it
            // updates.
            Dictionary<string, object> gsInfo = GestDao.CompanyById(datas_index, company_id, true);
            Dictionary<string, object> jtInfo = DALHelp.SelectOne(datas_index, "select top 1 company_id,company_money,company_commcount,company_commok from db_company with (nolock) where company_iszjt=1");
            // These lookups run before the try, so a missing company record (no company_jt key)
            // throws to the caller instead of returning -1.
            Dictionary<string, object> zjtInfo = GestDao.CompanyById(datas_index, gsInfo["company_jt"].ToString(), true);

            Dictionary<string, object> cfgInfo = GestBLL.ConfigOne(datas_index, "").data;
            // config_commstrs is a comma list whose first seven entries replace the default labels
            // used as memo text. "A,B" sets name1 and name2 and keeps the other defaults. An empty
            // value splits into one empty entry, so name1 becomes empty.
            string constrs = cfgInfo["config_commstrs"].ToString();
            string[] strnames = constrs.Split(',');
            string name1 = "福利";
            if (strnames.Length > 0)
            {
                name1 = strnames[0];
            }
            string name2 = "礼包";
            if (strnames.Length > 1)
            {
                name2 = strnames[1];
            }
            string name3 = "团长";
            if (strnames.Length > 2)
            {
                name3 = strnames[2];
            }
            string name4 = "配送";
            if (strnames.Length > 3)
            {
                name4 = strnames[3];
            }
            string name5 = "福利2";
            if (strnames.Length > 4)
            {
                name5 = strnames[4];
            }
            string name6 = "团长2";
            if (strnames.Length > 5)
            {
                name6 = strnames[5];
            }
            string name7 = "联创";
            if (strnames.Length > 6)
            {
                name7 = strnames[6];
            }

            // Device orders (order_machine > 0) use a fixed label set and ignore the configured
            // list.
            if (order_machine > 0)
            {
                name1 = "设备";
                name2 = "运营";
                name3 = "门店";
                name4 = "商品";
                name5 = "福利1";
                name6 = "福利2";
                name7 = "福利3";
            }

            // Each CommissionInsert here commits its own transaction. If a later step throws, the
            // shares written before it stay committed while the method returns -1.
            try
            {
                // Per-item shares are written only when statu is not 1.
                if (statu != 1)
                {
                    //货品供应商
                    List<Dictionary<string, object>> items = DALHelp.Selects(datas_index, "select orderitem_id,orderitem_gys,orderitem_pricec,orderitem_pricecb,orderitem_sellnumber,orderitem_afternumber,orderitem_api,orderitem_issendgys,orderitem_iszjt,orderitem_apiw,orderitem_machine from db_orderitem with (nolock) where orderitem_order=@orderitem_order"
                        , DBHelper.CreateParameter("orderitem_order", DbType.Int32, order_id));
                    for (int i = 0; i < items.Count; i++)
                    {
                        // Each item derives its own status from statu and orderitem_issendgys.
                        // issendgys 0 turns statu 2 into 0, issendgys 1 turns statu 0 into 2, and
                        // every other combination keeps statu. Status 2 makes CommissionInsert
                        // credit only the change against an existing row.
                        short statu2 = statu;
                        short issendgys = Convert.ToInt16(items[i]["orderitem_issendgys"]);
                        if (issendgys == 0)
                        {
                            if (statu == 2)
                            {
                                statu2 = 0;
                            }
                        }
                        else if (issendgys == 1)
                        {
                            if (statu == 0)
                            {
                                statu2 = 2;
                            }
                        }

                        string orderitem_id = items[i]["orderitem_id"].ToString();
                        string orderitem_gys = items[i]["orderitem_gys"].ToString();
                        string orderitem_api = items[i]["orderitem_api"].ToString();
                        string orderitem_apiw = items[i]["orderitem_apiw"].ToString();
                        decimal orderitem_pricec = Convert.ToDecimal(items[i]["orderitem_pricec"]);
                        decimal orderitem_pricecb = Convert.ToDecimal(items[i]["orderitem_pricecb"]);
                        decimal orderitem_sellnumber = Convert.ToDecimal(items[i]["orderitem_sellnumber"]);
                        decimal orderitem_afternumber = Convert.ToDecimal(items[i]["orderitem_afternumber"]);
                        short orderitem_iszjt = Convert.ToInt16(items[i]["orderitem_iszjt"]);

                        //设备订单
                        if (Convert.ToInt32(items[i]["orderitem_machine"]) > 0)
                        {
                            // A device item pays order_commission4 to the order_commission_m4
                            // member as a type 4 share with the item's status, and gets no
                            // supplier or profit share. order_commission_m4 is then set to "0", so
                            // the closing 配送 lookup and any later device item look up "0" instead
                            // of the original member.
                            Dictionary<string, object> memberInfo = MemberDao.MemberLoginById(datas_index, order_commission_m4, true);
                            if (memberInfo.Count > 0)
                            {
                                // This result is overwritten by the success values at the end, so
                                // a failure here does not change the code returned.
                                result = CommissionInsert(datas_index, company_id, member_id, name4, order_id, order_bianhao, order_paytype, order_paymode, order_memberpath, 4, 4, order_commission4, memberInfo, order_commgoto, order_adddate, "0", statu2);
                            }
                            //不给店主分佣金避免重复
                            order_commission_m4 = "0";
                        }
                        else
                        {
                            // The supplier share is orderitem_pricec × (sold − after-sale
                            // quantity), truncated to cents. For example, 2.345 × (3 − 0) = 7.035,
                            // ×100 = 703.5, floor 703, giving 7.03.
                            if (orderitem_pricec > 0)
                            {
                                decimal ncommission = Math.Floor(Convert.ToDecimal(orderitem_pricec * (orderitem_sellnumber - orderitem_afternumber)) * 100) / 100;
                                // An item with orderitem_apiw set skips supplier routing and pays
                                // the jtInfo company. That branch reads jtInfo["company_id"]
                                // without a Count check, so with no group company the
                                // KeyNotFoundException ends in the outer catch.
                                if (orderitem_apiw == "")
                                {
                                    //分给供应商
                                    if (orderitem_gys != "0")
                                    {
                                        // For api "jt" items the supplier row is filed under the
                                        // group company (iszjt 1) or the operator company (iszjt
                                        // 0). Other items stay under the order's company.
                                        string zcompanyid = company_id;
                                        if (orderitem_api == "jt")
                                        {
                                            if (orderitem_iszjt == 1 && jtInfo.Count > 0)
                                            {
                                                zcompanyid = jtInfo["company_id"].ToString();
                                            }
                                            else if (orderitem_iszjt == 0 && zjtInfo.Count > 0)
                                            {
                                                zcompanyid = zjtInfo["company_id"].ToString();
                                            }
                                        }

                                        // The supplier record is loaded with gys_id and gys_money,
                                        // the fields CommissionInsert reads and updates for type
                                        // 97. If no supplier record exists, orderitem_gys is reset
                                        // to "0" so the self-supply branch below pays the same
                                        // amount instead.
                                        Dictionary<string, object> gysInfo = DALHelp.SelectKey(datas_index, "gys_id", orderitem_gys, "db_gys with (nolock)", "gys_id,gys_money");
                                        if (gysInfo.Count > 0)
                                        {
                                            CommissionInsert(datas_index, zcompanyid, member_id, "供应商", order_id, order_bianhao, order_paytype, order_paymode, order_memberpath, 97, 97, ncommission, gysInfo, order_commgoto, order_adddate, orderitem_id, statu2);
                                        }
                                        else
                                        {
                                            orderitem_gys = "0";
                                        }
                                    }
                                    //自己供应
                                    if (orderitem_gys == "0")
                                    {
                                        //给集团
                                        if (orderitem_api == "jt")
                                        {
                                            // Self-supplied "jt" items pay the group or operator
                                            // company as type 99 with typeold 97. An iszjt other
                                            // than 0 or 1, or a missing company record, writes
                                            // nothing.
                                            if (orderitem_iszjt == 1 && jtInfo.Count > 0)
                                            {
                                                CommissionInsert(datas_index, jtInfo["company_id"].ToString(), member_id, "供应商", order_id, order_bianhao, order_paytype, order_paymode, order_memberpath, 99, 97, ncommission, jtInfo, order_commgoto, order_adddate, orderitem_id, statu2);
                                            }
                                            else if (orderitem_iszjt == 0 && zjtInfo.Count > 0)
                                            {
                                                CommissionInsert(datas_index, zjtInfo["company_id"].ToString(), member_id, "供应商", order_id, order_bianhao, order_paytype, order_paymode, order_memberpath, 99, 97, ncommission, zjtInfo, order_commgoto, order_adddate, orderitem_id, statu2);
                                            }
                                        }
                                        //给商户
                                        else
                                        {
                                            // Other self-supplied items pay the order's company as
                                            // type 98 with typeold 97.
                                            CommissionInsert(datas_index, company_id, member_id, "供应商", order_id, order_bianhao, order_paytype, order_paymode, order_memberpath, 98, 97, ncommission, gsInfo, order_commgoto, order_adddate, orderitem_id, statu2);
                                        }
                                    }
                                }
                                else
                                {
                                    //给微商的上级集团或是业务商的集团
                                    CommissionInsert(datas_index, jtInfo["company_id"].ToString(), member_id, "供应商", order_id, order_bianhao, order_paytype, order_paymode, order_memberpath, 99, 97, ncommission, jtInfo, order_commgoto, order_adddate, orderitem_id, statu2);
                                }
                            }
                            //利润
                            if (orderitem_pricecb - orderitem_pricec > 0)
                            {
                                // Profit is (orderitem_pricecb − orderitem_pricec) × (sold −
                                // after-sale), truncated to cents; for example (10 − 7.5) × 2 =
                                // 5.00. It is paid as type 99, typeold 100, to the group company
                                // (iszjt 1) or the operator company (iszjt 0).
                                decimal ncommission = Math.Floor(Convert.ToDecimal((orderitem_pricecb - orderitem_pricec) * (orderitem_sellnumber - orderitem_afternumber)) * 100) / 100;
                                //集团
                                if (orderitem_iszjt == 1 && jtInfo.Count > 0)
                                {
                                    CommissionInsert(datas_index, jtInfo["company_id"].ToString(), member_id, "利润", order_id, order_bianhao, order_paytype, order_paymode, order_memberpath, 99, 100, ncommission, jtInfo, order_commgoto, order_adddate, orderitem_id, statu2);
                                }
                                //业务商
                                else if (orderitem_iszjt == 0 && zjtInfo.Count > 0)
                                {
                                    CommissionInsert(datas_index, zjtInfo["company_id"].ToString(), member_id, "利润", order_id, order_bianhao, order_paytype, order_paymode, order_memberpath, 99, 100, ncommission, zjtInfo, order_commgoto, order_adddate, orderitem_id, statu2);
                                }
                            }
                        }
                    }
                }

                //集团
                if (jtInfo.Count > 0 && zjtInfo.Count > 0)
                {
                    //全部佣金充值或购物都在一个业务集团
                    CommissionInsert(datas_index, jtInfo["company_id"].ToString(), member_id, "集团", order_id, order_bianhao, order_paytype, order_paymode, order_memberpath, 99, 99, jtInfo["company_id"].ToString() == zjtInfo["company_id"].ToString() ? order_commissioncz + order_commissionc : order_commissioncz, jtInfo, order_commgoto, order_adddate, "0", statu);
                }
                // When jtInfo and zjtInfo are the same company, one type 99 row gets
                // order_commissioncz + order_commissionc (1 + 2 = 3). When they differ, jtInfo
                // gets order_commissioncz and zjtInfo gets order_commissionc as two rows.
                // CommissionInsert keeps those two rows apart by matching type 99 on
                // commission_company. Group and merchant shares use statu, not the per-item
                // status.
                if (jtInfo.Count > 0 && zjtInfo.Count > 0 && jtInfo["company_id"].ToString() != zjtInfo["company_id"].ToString())
                {
                    CommissionInsert(datas_index, zjtInfo["company_id"].ToString(), member_id, "集团", order_id, order_bianhao, order_paytype, order_paymode, order_memberpath, 99, 99, order_commissionc, zjtInfo, order_commgoto, order_adddate, "0", statu);
                }
                //商户
                if (gsInfo.Count > 0)
                {
                    // The merchant share goes to the order's company as type 98 with typeold 98.
                    CommissionInsert(datas_index, company_id, member_id, "商户", order_id, order_bianhao, order_paytype, order_paymode, order_memberpath, 98, 98, order_commissionp, gsInfo, order_commgoto, order_adddate, "0", statu);
                }

                //计算佣金
                Dictionary<string, object> minfo = MemberDao.MemberLoginById(datas_index, order_commission_m, true);
                // Share 1 goes to order_commission_m as type 1. With no such member it goes to the
                // order's company as type 98 but keeps typeold 1. A zero amount with no existing
                // row writes nothing.
                if (minfo.Count > 0)
                {
                    CommissionInsert(datas_index, company_id, member_id, name1, order_id, order_bianhao, order_paytype, order_paymode, order_memberpath, 1, 1, order_commission, minfo, order_commgoto, order_adddate, "0", statu);
                }
                //没有人先给商户
                else if (gsInfo.Count > 0)
                {
                    CommissionInsert(datas_index, company_id, member_id, name1, order_id, order_bianhao, order_paytype, order_paymode, order_memberpath, 98, 1, order_commission, gsInfo, order_commgoto, order_adddate, "0", statu);
                }
                Dictionary<string, object> sinfo = MemberDao.MemberLoginById(datas_index, order_commission_m2, true);
                if (sinfo.Count > 0)
                {
                    // commission_laiyuan records the buyer unless order_commission_m is set and
                    // differs from order_commission_m2. For example, m = "12" and m2 = "30"
                    // records 12. If m2 equals m, or m is "0", the buyer is recorded.
                    string member_id2 = member_id;
                    //关系是自己
                    if ("0" != order_commission_m && order_commission_m2 != order_commission_m)
                    {
                        member_id2 = order_commission_m;
                    }
                    CommissionInsert(datas_index, company_id, member_id2, name2, order_id, order_bianhao, order_paytype, order_paymode, order_memberpath, 2, 2, order_commission2, sinfo, order_commgoto, order_adddate, "0", statu);
                }
                else if (gsInfo.Count > 0)
                {
                    CommissionInsert(datas_index, company_id, member_id, name2, order_id, order_bianhao, order_paytype, order_paymode, order_memberpath, 98, 2, order_commission2, gsInfo, order_commgoto, order_adddate, "0", statu);
                }
                // Share 3 keeps the buyer as source. Shares 5, 6 and 7 below take
                // order_commission_m3 as their source, by the same rule as share 2.
                Dictionary<string, object> tzinfo = MemberDao.MemberLoginById(datas_index, order_commission_m3, true);
                if (tzinfo.Count > 0)
                {
                    CommissionInsert(datas_index, company_id, member_id, name3, order_id, order_bianhao, order_paytype, order_paymode, order_memberpath, 3, 3, order_commission3, tzinfo, order_commgoto, order_adddate, "0", statu);
                }
                else if (gsInfo.Count > 0)
                {
                    CommissionInsert(datas_index, company_id, member_id, name3, order_id, order_bianhao, order_paytype, order_paymode, order_memberpath, 98, 3, order_commission3, gsInfo, order_commgoto, order_adddate, "0", statu);
                }
                Dictionary<string, object> teminfo = MemberDao.MemberLoginById(datas_index, order_commission_m5, true);
                if (teminfo.Count > 0)
                {
                    // With m3 = "8" and m5 = "20" the source becomes 8. If m5 equals m3, or m3 is
                    // "0", the source stays the buyer.
                    string member_id2 = member_id;
                    //关系是自己
                    if ("0" != order_commission_m3 && order_commission_m5 != order_commission_m3)
                    {
                        member_id2 = order_commission_m3;
                    }
                    CommissionInsert(datas_index, company_id, member_id2, name5, order_id, order_bianhao, order_paytype, order_paymode, order_memberpath, 5, 5, order_commission5, teminfo, order_commgoto, order_adddate, "0", statu);
                }
                else if (gsInfo.Count > 0)
                {
                    // A missing share-5 member sends the amount to the order's company as type 98
                    // with typeold 5.
                    CommissionInsert(datas_index, company_id, member_id, name5, order_id, order_bianhao, order_paytype, order_paymode, order_memberpath, 98, 5, order_commission5, gsInfo, order_commgoto, order_adddate, "0", statu);
                }
                Dictionary<string, object> tinfo = MemberDao.MemberLoginById(datas_index, order_commission_m6, true);
                if (tinfo.Count > 0)
                {
                    string member_id2 = member_id;
                    //关系是自己
                    if ("0" != order_commission_m3 && order_commission_m6 != order_commission_m3)
                    {
                        member_id2 = order_commission_m3;
                    }
                    CommissionInsert(datas_index, company_id, member_id2, name6, order_id, order_bianhao, order_paytype, order_paymode, order_memberpath, 6, 6, order_commission6, tinfo, order_commgoto, order_adddate, "0", statu);
                }
                else if (gsInfo.Count > 0)
                {
                    CommissionInsert(datas_index, company_id, member_id, name6, order_id, order_bianhao, order_paytype, order_paymode, order_memberpath, 98, 6, order_commission6, gsInfo, order_commgoto, order_adddate, "0", statu);
                }
                Dictionary<string, object> jinfo = MemberDao.MemberLoginById(datas_index, order_commission_m7, true);
                if (jinfo.Count > 0)
                {
                    string member_id2 = member_id;
                    //关系是自己
                    if ("0" != order_commission_m3 && order_commission_m7 != order_commission_m3)
                    {
                        member_id2 = order_commission_m3;
                    }
                    CommissionInsert(datas_index, company_id, member_id2, name7, order_id, order_bianhao, order_paytype, order_paymode, order_memberpath, 7, 7, order_commission7, jinfo, order_commgoto, order_adddate, "0", statu);
                }
                else if (gsInfo.Count > 0)
                {
                    CommissionInsert(datas_index, company_id, member_id, name7, order_id, order_bianhao, order_paytype, order_paymode, order_memberpath, 98, 7, order_commission7, gsInfo, order_commgoto, order_adddate, "0", statu);
                }
                // The order_commission_m4 member gets both the type 4 share and order_songmoney as
                // a type 11 配送 row. Unlike the other member shares, nothing goes to the company
                // when this member is missing.
                Dictionary<string, object> m2info = MemberDao.MemberLoginById(datas_index, order_commission_m4, true);
                if (m2info.Count > 0)
                {
                    CommissionInsert(datas_index, company_id, member_id, name4, order_id, order_bianhao, order_paytype, order_paymode, order_memberpath, 4, 4, order_commission4, m2info, order_commgoto, order_adddate, "0", statu);
                    //没有采用配送上级的运费配送佣金
                    CommissionInsert(datas_index, company_id, member_id, "配送", order_id, order_bianhao, order_paytype, order_paymode, order_memberpath, 11, 11, order_songmoney, m2info, order_commgoto, order_adddate, "0", statu);
                }
                // The results of the individual CommissionInsert calls are not checked, so success
                // is reported even if one of them returned -1.
                result.code = 0;
                result.msg = "操作成功";
                return result;
            }
            catch (Exception ex)
            {
                // A failure is logged and reported as -1, but writes committed before it remain.
                Log.WriteSysLog(ex.ToString());
                result.code = -1;
                result.msg = "系统错误";
                return result;
            }
        }
        /// <summary>
        /// 根据合作类型生成佣金
        /// </summary>
        public static ReturnModel CommissionInsert(int datas_index, string company_id, string member_id, string memo
            , string order_id, string order_bianhao, int order_paytype, int order_paymode, string order_memberpath, short commission_type, short commission_typeold
            , decimal commission, Dictionary<string, object> memberInfo, short order_commgoto, object order_adddate, string orderitem_id
            , short statu = 1, TSHelper tspara = null)
        {
            // Writes one share. It compares the share with any existing row for the same order,
            // type, typeold and supplier, adjusts totals and balances by the difference, then
            // inserts, updates or deletes the row. memberInfo is the recipient record (member,
            // company or db_gys row) and is updated in place. With tspara the caller owns the
            // transaction; without it, one is opened, committed and rolled back here.
            ReturnModel result = new ReturnModel();

            // An empty recipient record returns the new ReturnModel with nothing written.
            if (memberInfo.Count == 0)
            {
                return result;
            }

            // One timestamp serves both the settle date on the row and the pay date on the money
            // record.
            string today = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            // Only supplier rows (type 97) carry a real commission_gys. All other rows use "0",
            // which is also part of the match below.
            string gys_id = "0";
            if (commission_type == 97)
            {
                gys_id = memberInfo["gys_id"].ToString();
            }

            //读取是否相同的佣金
            DataRow dr = null;
            string extrawhere = "";
            List<IDbDataParameter> paras = new List<IDbDataParameter>();
            paras.Add(DBHelper.CreateParameter("commission_order", DbType.Int32, order_id));
            paras.Add(DBHelper.CreateParameter("commission_type", DbType.Int16, commission_type));
            paras.Add(DBHelper.CreateParameter("commission_typeold", DbType.Int16, commission_typeold));
            paras.Add(DBHelper.CreateParameter("commission_gys", DbType.Int32, gys_id));
            // Per-item shares (typeold 97 supplier, 100 profit) are matched per order item, so two
            // items of one order keep separate rows. Type 99 is also matched by company, so an
            // order's group row and operator row stay separate.
            if (commission_typeold == 97 || commission_typeold == 100)
            {
                extrawhere += " and commission_orderitem=@commission_orderitem";
                paras.Add(DBHelper.CreateParameter("commission_orderitem", DbType.Int32, orderitem_id));
            }
            if (commission_type == 99)
            {
                extrawhere += " and commission_company=@commission_company";
                paras.Add(DBHelper.CreateParameter("commission_company", DbType.Int32, company_id));
            }
            // The reader call yields the matching row or null. The stored money and status drive
            // the deltas below.
            dr = DBHelper.DBNList[datas_index].ExecuteReader("select commission_id,commission_money,commission_statu from db_commission with (nolock) where commission_order=@commission_order and commission_type=@commission_type and commission_typeold=@commission_typeold and commission_gys=@commission_gys" + extrawhere, true
                , paras.ToArray());
            // am is the change applied to total commission, and am2 is the amount credited as
            // settled. With no existing row, both equal commission.
            decimal am = commission;
            decimal am2 = commission;
            // With an existing row, am becomes the difference: stored 5.00 and new 8.00 give am =
            // 3.00. am2 stays 8.00 for statu 1 but becomes 3.00 for statu 2, so statu 2 credits
            // only the change.
            if (dr != null)
            {
                //本身佣金前提下找存储过程佣金
                am = commission - Convert.ToDecimal(dr["commission_money"]);

                //已结算时存储过程给予结算
                if (statu == 2)
                {
                    am2 = am;
                }
                //重复生成则不继续,废弃
                if (statu == 1 && Convert.ToInt16(dr["commission_statu"]) == 1)
                {
                    // Settling again (statu 1) a row already stored with status 1 returns without
                    // changes, so a repeated call does not credit twice.
                    return result;
                }
            }
            else
            {
                // A zero amount with no existing row writes nothing.
                if (commission == 0)
                {
                    return result;
                }
            }


            TSHelper ts;
            // Ownership decides who finishes the transaction: only one created here is committed
            // or rolled back by this method.
            if (tspara == null)
            {
                ts = new TSHelper(datas_index);
            }
            else
            {
                ts = tspara;
            }

            try
            {
                //更新佣金
                if (statu > 0)
                {
                    // sqlwhere collects the balance-column addition. It stays empty when no money
                    // record is written, so the balance is then left untouched.
                    string sqlwhere = "";

                    //充值设置余额
                    if (!(((order_paytype == 1 || order_paytype == 2) && order_commgoto != 2) && order_paymode == 1))
                    {
                        // The money record and balance credit are skipped only when paytype is 1
                        // or 2, commgoto is not 2 and paymode is 1. So paytype 1, commgoto 1,
                        // paymode 1 skips them, while paytype 1, commgoto 2, paymode 1 or any
                        // paytype 3 writes them.
                        Dictionary<string, object> addmonery = new Dictionary<string, object>();
                        addmonery.Add("money_company", company_id);
                        addmonery.Add("money_bianhao", Utils.CreateID);
                        // Rows of types above 90 belong to a company or supplier, so the money
                        // record stores member 0.
                        addmonery.Add("money_member", commission_type > 90 ? 0 : memberInfo["member_id"]);
                        addmonery.Add("money_login", 0);
                        addmonery.Add("money_class", "佣金");
                        addmonery.Add("money_money", am2);
                        addmonery.Add("money_feiyong", 0);
                        addmonery.Add("money_moneysong", 0);
                        addmonery.Add("money_point", 0);
                        // memberInfo is credited in memory first, so money_moneyy records the
                        // balance after this credit. The same addition reaches the database
                        // through sqlwhere.
                        if (commission_type == 97)
                        {
                            sqlwhere += ",gys_money=gys_money+@commission";
                            memberInfo["gys_money"] = Convert.ToDecimal(memberInfo["gys_money"]) + am2;
                            addmonery.Add("money_moneyy", memberInfo["gys_money"]);
                            addmonery.Add("money_moneysongy", 0);
                            addmonery.Add("money_pointy", 0);
                        }
                        else if (commission_type == 98 || commission_type == 99)
                        {
                            sqlwhere += ",company_money=company_money+@commission";
                            memberInfo["company_money"] = Convert.ToDecimal(memberInfo["company_money"]) + am2;
                            addmonery.Add("money_moneyy", memberInfo["company_money"]);
                            addmonery.Add("money_moneysongy", 0);
                            addmonery.Add("money_pointy", 0);
                        }
                        else
                        {
                            sqlwhere += ",member_money=member_money+@commission";
                            memberInfo["member_money"] = Convert.ToDecimal(memberInfo["member_money"]) + am2;
                            addmonery.Add("money_moneyy", memberInfo["member_money"]);
                            addmonery.Add("money_moneysongy", memberInfo["member_moneysong"]);
                            addmonery.Add("money_pointy", memberInfo["member_point"]);
                        }
                        addmonery.Add("money_adddate", order_adddate);
                        addmonery.Add("money_paydate", today);
                        addmonery.Add("money_memo", "结算 " + memo);
                        addmonery.Add("money_statu", 1);
                        addmonery.Add("money_gys", gys_id);
                        addmonery.Add("money_orderbianhao", order_bianhao);

                        // The money record joins the same transaction, so a later failure rolls it
                        // back together with the updates when the transaction is owned here.
                        MoneyBLL.MoneyInsert(datas_index, addmonery, ts);
                    }
                    // Totals change when either delta is non-zero. In the SQL, @commission is am2
                    // (settled) and @commission2 is am (total), and sqlwhere adds am2 to the
                    // balance column.
                    if (am2 != 0 || am != 0)
                    {
                        if (commission_type == 97)
                        {
                            // Supplier totals are not mirrored into memberInfo, since no cache is
                            // refreshed for type 97.
                            ts.ExecuteNonQuery("update db_gys set gys_commission=gys_commission+@commission2,gys_commissionok=gys_commissionok+@commission" + sqlwhere + " where gys_id=@gys_id"
                                , DBHelper.CreateParameter("gys_id", DbType.Int32, gys_id), DBHelper.CreateParameter("commission", DbType.Decimal, am2), DBHelper.CreateParameter("commission2", DbType.Decimal, am));
                        }
                        else if (commission_type == 98 || commission_type == 99)
                        {
                            memberInfo["company_commcount"] = Convert.ToDecimal(memberInfo["company_commcount"]) + am;
                            memberInfo["company_commok"] = Convert.ToDecimal(memberInfo["company_commok"]) + am2;
                            // The company row updated is memberInfo's company_id, which is the
                            // recipient record. For supplier-typed rows filed under another
                            // company, this can differ from the company_id the share row is stored
                            // with.
                            ts.ExecuteNonQuery("update db_company set company_commcount=company_commcount+@commission2,company_commok=company_commok+@commission" + sqlwhere + " where company_id=@company_id"
                                , DBHelper.CreateParameter("company_id", DbType.Int32, memberInfo["company_id"]), DBHelper.CreateParameter("commission", DbType.Decimal, am2), DBHelper.CreateParameter("commission2", DbType.Decimal, am));
                        }
                        else
                        {
                            memberInfo["member_commission"] = Convert.ToDecimal(memberInfo["member_commission"]) + am;
                            memberInfo["member_commissionok"] = Convert.ToDecimal(memberInfo["member_commissionok"]) + am2;
                            ts.ExecuteNonQuery("update db_member set member_commission=member_commission+@commission2,member_commissionok=member_commissionok+@commission" + sqlwhere + " where member_id=@member_id"
                                , DBHelper.CreateParameter("member_id", DbType.Int32, memberInfo["member_id"]), DBHelper.CreateParameter("commission", DbType.Decimal, am2), DBHelper.CreateParameter("commission2", DbType.Decimal, am));
                        }                       
                    }
                }
                else
                {
                    // Unsettled shares (statu 0) only move total commission by am. For example,
                    // stored 5.00 and new 8.00 add 3.00, while the settled total and balance stay
                    // as they are.
                    if (am != 0)
                    {
                        if (commission_type == 97)
                        {
                            ts.ExecuteNonQuery("update db_gys set gys_commission=gys_commission+@commission2 where gys_id=@gys_id"
                                , DBHelper.CreateParameter("gys_id", DbType.Int32, gys_id), DBHelper.CreateParameter("commission2", DbType.Decimal, am));
                        }
                        else if (commission_type == 98 || commission_type == 99)
                        {
                            memberInfo["company_commcount"] = Convert.ToDecimal(memberInfo["company_commcount"]) + am;
                            ts.ExecuteNonQuery("update db_company set company_commcount=company_commcount+@commission2 where company_id=@company_id"
                                , DBHelper.CreateParameter("company_id", DbType.Int32, memberInfo["company_id"]), DBHelper.CreateParameter("commission2", DbType.Decimal, am));
                        }
                        else
                        {
                            memberInfo["member_commission"] = Convert.ToDecimal(memberInfo["member_commission"]) + am;
                            ts.ExecuteNonQuery("update db_member set member_commission=member_commission+@commission2 where member_id=@member_id"
                                , DBHelper.CreateParameter("member_id", DbType.Int32, memberInfo["member_id"]), DBHelper.CreateParameter("commission2", DbType.Decimal, am));
                        }
                    }
                }

                // commission_laiyuan gets the source chosen by the caller, and commission_money
                // holds the full new amount, not the delta.
                Dictionary<string, object> para = new Dictionary<string, object>();
                para.Add("commission_company", company_id);
                para.Add("commission_member", commission_type > 90 ? 0 : memberInfo["member_id"]);
                para.Add("commission_laiyuan", member_id);
                para.Add("commission_money", commission);
                para.Add("commission_moneyjie", statu > 0 ? commission : 0);
                para.Add("commission_order", order_id);
                para.Add("commission_orderbianhao", order_bianhao);
                if (statu > 0)
                {
                    para.Add("commission_jiedate", today);
                }
                // Both statu 1 and statu 2 store status 1, which lets a later statu 1 call hit the
                // early return above.
                para.Add("commission_statu", statu > 0 ? 1 : 0);
                para.Add("commission_type", commission_type);
                para.Add("commission_typeold", commission_typeold);
                // commission_goto is 1 only for paytype 1 or 2 with commgoto 1 and paymode 1. For
                // example, paytype 2, commgoto 1, paymode 0 gives 3.
                para.Add("commission_goto", ((order_paytype == 1 || order_paytype == 2) && (order_commgoto == 1 && order_paymode == 1)) ? 1 : 3);
                para.Add("commission_memo", memo);
                para.Add("commission_gys", gys_id);
                para.Add("commission_orderitem", orderitem_id);

                // A new row takes the order's date as commission_adddate. An existing row keeps
                // its id and is overwritten, or is deleted when the new amount is 0; its money was
                // already reversed through am, e.g. stored 5.00 and new 0 give am = −5.00.
                if (dr == null)
                {
                    para.Add("commission_adddate", order_adddate);
                    ts.Insert(para, "db_commission");
                }
                else
                {
                    if (commission != 0)
                    {
                        para.Add("commission_id", dr["commission_id"]);
                        ts.Update(para, "db_commission", "commission_id");
                    }
                    else
                    {
                        ts.Delete("commission_id", dr["commission_id"].ToString(), "db_commission");
                    }
                }

                // A caller-supplied transaction is left open for the caller to commit.
                if (tspara == null)
                {
                    ts.TSCommit();
                }

                // Caches refresh only after the commit. Company shares reload the company through
                // CompanyById with false, member shares store the updated memberInfo, and supplier
                // rows refresh nothing.
                if (commission_type == 98)
                {
                    GestDao.CompanyById(datas_index, memberInfo["company_id"].ToString(), false);
                }
                else if (commission_type == 99)
                {
                    GestDao.CompanyById(datas_index, memberInfo["company_id"].ToString(), false);
                }
                else if (commission_type != 97)
                {
                    // The cache key is member_ plus datas_index plus _ plus the member id, e.g.
                    // "member_0_15".
                    Utils.SetCache("member_" + datas_index.ToString() + "_" + memberInfo["member_id"].ToString(), memberInfo);
                }

                //微信自动打款
                if ((order_paytype == 1 || order_paytype == 2) && (order_commgoto == 1 && statu == 1 && commission_type < 90) && order_paymode == 1)
                {
                    // A payout descriptor is built only for member shares (type below 90) written
                    // with statu 1, on paytype 1 or 2 with commgoto 1 and paymode 1, and only when
                    // the member has an openid. member_openid is preferred over member_openid2.
                    // The amount is the full commission in cents, truncated, so 12.345 gives 1234.
                    if (memberInfo["member_openid"].ToString() != "" || memberInfo["member_openid2"].ToString() != "")
                    {
                        result.data = new Dictionary<string, object>
                        {
                            { "type", "PERSONAL_OPENID"},
                            { "account", memberInfo["member_openid"].ToString() == "" ? memberInfo["member_openid2"].ToString() : memberInfo["member_openid"].ToString() },
                            { "amount",(int)(commission * 100)},
                            { "description",memo}
                        };
                    }
                }

                // On success result.data holds either the payout descriptor or whatever the new
                // ReturnModel started with.
                result.code = 0;
                result.msg = "操作成功";
                return result;
            }
            catch (Exception ex)
            {
                // On failure only a transaction created here is rolled back; with tspara the
                // caller must roll back its own.
                Log.WriteSysLog(ex.ToString());
                if (tspara == null)
                {
                    ts.TSRollback();
                }
                result.code = -1;
                result.msg = "系统错误";
                return result;
            }
        }
        /// <summary>
        /// 生成供应商佣金
        /// </summary>
        public static ReturnModel CommissionGys(int datas_index, string company_id, string member_id
            , string order_id, string order_bianhao, int order_paytype, short order_commgoto, object order_adddate, int order_paymode, string order_memberpath, string orderitem_id, string orderitem_gys, string orderitem_api, string orderitem_apiw, decimal orderitem_pricec
            , decimal orderitem_pricecb, decimal orderitem_sellnumber, decimal orderitem_afternumber, short orderitem_iszjt
            , short statu)
        {
            // Writes the supplier and profit shares of a single order item, using statu as given,
            // without the orderitem_issendgys adjustment that CommissionInserts applies. The
            // CommissionInsert results are ignored and exceptions are only logged, so the fresh
            // model is returned either way.
            ReturnModel result = new ReturnModel();
            Dictionary<string, object> gsInfo = GestDao.CompanyById(datas_index, company_id, true);
            Dictionary<string, object> jtInfo = DALHelp.SelectOne(datas_index, "select top 1 company_id,company_money,company_commcount,company_commok from db_company with (nolock) where company_iszjt=1");
            // As in CommissionInserts, these lookups run outside the try, so a company without a
            // company_jt key throws to the caller.
            Dictionary<string, object> zjtInfo = GestDao.CompanyById(datas_index, gsInfo["company_jt"].ToString(), true);

            try
            {                
                //货品供应商
                if (orderitem_pricec > 0)
                {
                    // Uses the same truncation to cents as CommissionInserts; for example 1.999 ×
                    // 3 = 5.997 gives 5.99.
                    decimal bm = Math.Floor(Convert.ToDecimal(orderitem_pricec * (orderitem_sellnumber - orderitem_afternumber)) * 100) / 100;
                    // A non-empty orderitem_apiw sends the share straight to the jtInfo company.
                    // That branch reads jtInfo["company_id"] without a Count check, so with no
                    // group company the exception is logged and nothing is written.
                    if (orderitem_apiw == "")
                    {
                        //分给供应商
                        if (orderitem_gys != "0")
                        {
                            // For api "jt" items the supplier row is filed under the group or
                            // operator company, chosen by orderitem_iszjt. Otherwise it stays
                            // under the order's company.
                            string zcompanyid = company_id;
                            if (orderitem_api == "jt")
                            {
                                if (orderitem_iszjt == 1 && jtInfo.Count > 0)
                                {
                                    zcompanyid = jtInfo["company_id"].ToString();
                                }
                                else if (orderitem_iszjt == 0 && zjtInfo.Count > 0)
                                {
                                    zcompanyid = zjtInfo["company_id"].ToString();
                                }
                            }

                            // If no supplier record exists, orderitem_gys becomes "0" so the
                            // self-supply branch pays the amount instead.
                            Dictionary<string, object> gysInfo = DALHelp.SelectKey(datas_index, "gys_id", orderitem_gys, "db_gys with (nolock)", "gys_id,gys_money");
                            if (gysInfo.Count > 0)
                            {
                                CommissionInsert(datas_index, zcompanyid, member_id, "供应商", order_id, order_bianhao, order_paytype, order_paymode, order_memberpath, 97, 97, bm, gysInfo, order_commgoto, order_adddate, orderitem_id, statu);
                            }
                            else
                            {
                                orderitem_gys = "0";
                            }
                        }
                        //自己供应
                        if (orderitem_gys == "0")
                        {
                            //给集团
                            if (orderitem_api == "jt")
                            {
                                // Self-supplied "jt" items pay the group (iszjt 1) or operator
                                // (iszjt 0) company as type 99 with typeold 97.
                                if (orderitem_iszjt == 1 && jtInfo.Count > 0)
                                {
                                    CommissionInsert(datas_index, jtInfo["company_id"].ToString(), member_id, "供应商", order_id, order_bianhao, order_paytype, order_paymode, order_memberpath, 99, 97, bm, jtInfo, order_commgoto, order_adddate, orderitem_id, statu);
                                }
                                else if (orderitem_iszjt == 0 && zjtInfo.Count > 0)
                                {
                                    CommissionInsert(datas_index, zjtInfo["company_id"].ToString(), member_id, "供应商", order_id, order_bianhao, order_paytype, order_paymode, order_memberpath, 99, 97, bm, zjtInfo, order_commgoto, order_adddate, orderitem_id, statu);
                                }
                            }
                            //给商户
                            else
                            {
                                // Other self-supplied items pay the order's company as type 98
                                // with typeold 97.
                                CommissionInsert(datas_index, company_id, member_id, "供应商", order_id, order_bianhao, order_paytype, order_paymode, order_memberpath, 98, 97, bm, gsInfo, order_commgoto, order_adddate, orderitem_id, statu);
                            }
                        }
                    }
                    else
                    {
                        //给微商的上级集团或是业务商的集团
                        CommissionInsert(datas_index, jtInfo["company_id"].ToString(), member_id, "供应商", order_id, order_bianhao, order_paytype, order_paymode, order_memberpath, 99, 97, bm, jtInfo, order_commgoto, order_adddate, orderitem_id, statu);
                    }
                }
                // Profit goes to the group or operator company as type 99 with typeold 100. An
                // iszjt other than 0 or 1 writes nothing.
                if (orderitem_pricecb - orderitem_pricec > 0)
                {
                    decimal bm = Math.Floor(Convert.ToDecimal((orderitem_pricecb - orderitem_pricec) * (orderitem_sellnumber - orderitem_afternumber)) * 100) / 100;
                    //集团
                    if (orderitem_iszjt == 1 && jtInfo.Count > 0)
                    {
                        CommissionInsert(datas_index, jtInfo["company_id"].ToString(), member_id, "利润", order_id, order_bianhao, order_paytype, order_paymode, order_memberpath, 99, 100, bm, jtInfo, order_commgoto, order_adddate, orderitem_id, statu);
                    }
                    //业务商
                    else if (orderitem_iszjt == 0 && zjtInfo.Count > 0)
                    {
                        CommissionInsert(datas_index, zjtInfo["company_id"].ToString(), member_id, "利润", order_id, order_bianhao, order_paytype, order_paymode, order_memberpath, 99, 100, bm, zjtInfo, order_commgoto, order_adddate, orderitem_id, statu);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
            }
            return result;
        }
        /// <summary>
        /// 生成设备疏脉佣金
        /// </summary>
        public static ReturnModel CommissionMachine(int datas_index, string company_id, string member_id
            , string order_id, string order_bianhao, int order_paytype, short order_commgoto, object order_adddate, int order_paymode, string order_memberpath
            , decimal order_commission4, string order_commission_m4)
        {
            // Writes only the device 商品 share: order_commission4 goes to the order_commission_m4
            // member as type 4, with statu 1. A missing member or a zero amount writes nothing and
            // returns the fresh model.
            ReturnModel result = new ReturnModel();
            Dictionary<string, object> gsInfo = GestDao.CompanyById(datas_index, company_id, true);
            try
            {                
                Dictionary<string, object> m2info = MemberDao.MemberLoginById(datas_index, order_commission_m4, true);
                if (m2info.Count > 0)
                {
                    if (order_commission4 != 0)
                    {
                        // The share's result, including any payout descriptor, becomes the return
                        // value.
                        result = CommissionInsert(datas_index, company_id, member_id, "商品", order_id, order_bianhao, order_paytype, order_paymode, order_memberpath, 4, 4, order_commission4, m2info, order_commgoto, order_adddate, "0", 1);
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and the result is returned as it stood, without a -1 code.
                Log.WriteSysLog(ex.ToString());
            }
            return result;
        }
        /// <summary>
        /// 订单完成佣金
        /// </summary>
        /// <returns></returns>
        public static ReturnModel CommissionSend(int datas_index, string company_id, string member_id
            , string order_id, string order_bianhao, string order_wxid
            , decimal order_commissioncz, decimal order_commissionc, decimal order_commissionp, decimal order_commission, decimal order_commission2, decimal order_commission3
            , decimal order_commission4, decimal order_commission5, decimal order_commission6, decimal order_commission7
            , string order_commission_m, string order_commission_m2, string order_commission_m3, string order_commission_m4
            , string order_commission_m5, string order_commission_m6, string order_commission_m7
            , decimal order_songmoney, int order_paytype, short order_commgoto, object order_adddate, int order_paymode, string order_memberpath, int order_machine)
        {
            // Writes an order's shares with statu 1, skipping zero amounts, in this order: group,
            // merchant, m, m2, m4 with delivery money, m3, m5, m6, m7. Member payout descriptors
            // are merged per account into wxids, which then drive the WeixinPayBLL profit-sharing
            // call.
            ReturnModel result = new ReturnModel();
            try
            {
                //分账组
                List<Dictionary<string, object>> wxids = new List<Dictionary<string, object>>();

                Dictionary<string, object> gsInfo = GestDao.CompanyById(datas_index, company_id, true);

                // Labels come from config_commstrs exactly as in CommissionInserts, with the same
                // defaults and the same fixed set for device orders.
                Dictionary<string, object> cfgInfo = GestBLL.ConfigOne(datas_index, "").data;
                string constrs = cfgInfo["config_commstrs"].ToString();
                string[] strnames = constrs.Split(',');
                string name1 = "福利";
                if (strnames.Length>0)
                {
                    name1 = strnames[0];
                }
                string name2 = "礼包";
                if (strnames.Length > 1)
                {
                    name2 = strnames[1];
                }
                string name3 = "团长";
                if (strnames.Length > 2)
                {
                    name3 = strnames[2];
                }
                string name4 = "配送";
                if (strnames.Length > 3)
                {
                    name4 = strnames[3];
                }
                string name5 = "福利2";
                if (strnames.Length > 4)
                {
                    name5 = strnames[4];
                }
                string name6 = "团长2";
                if (strnames.Length > 5)
                {
                    name6 = strnames[5];
                }
                string name7 = "联创";
                if (strnames.Length > 6)
                {
                    name7 = strnames[6];
                }

                if(order_machine > 0)
                {
                    name1 = "设备";
                    name2 = "运营";
                    name3 = "门店";
                    name4 = "商品";
                    name5 = "福利1";
                    name6 = "福利2";
                    name7 = "福利3";
                }

                // gsappid identifies the company to WeixinPayBLL. It is empty when the company
                // record is missing.
                string gsappid = "";
                if (gsInfo.Count > 0)
                {
                    gsappid = gsInfo["company_appid"].ToString();
                }
                // This lookup is inside the try, so a missing company_jt key ends as code -1
                // rather than an exception.
                Dictionary<string, object> zjtInfo = GestDao.CompanyById(datas_index, gsInfo["company_jt"].ToString(), true);
                Dictionary<string, object> jtInfo = DALHelp.SelectOne(datas_index, "select top 1 company_id,company_money,company_commcount,company_commok from db_company where company_iszjt=1");
                                
                //集团
                if (jtInfo.Count > 0 && zjtInfo.Count > 0)
                {
                    //全部佣金充值或购物都在一个业务集团
                    if (jtInfo["company_id"].ToString() != zjtInfo["company_id"].ToString())
                    {
                        // Distinct group and operator companies each get their own non-zero
                        // amount. The same company gets one row with the sum, e.g. 0 + 2.5 = 2.5.
                        if (order_commissioncz != 0)
                        {
                            CommissionInsert(datas_index, jtInfo["company_id"].ToString(), member_id, "集团", order_id, order_bianhao, order_paytype, order_paymode, order_memberpath, 99, 99, order_commissioncz, jtInfo, order_commgoto, order_adddate, "0", 1);
                        }
                        if (order_commissionc != 0)
                        {
                            CommissionInsert(datas_index, zjtInfo["company_id"].ToString(), member_id, "集团", order_id, order_bianhao, order_paytype, order_paymode, order_memberpath, 99, 99, order_commissionc, zjtInfo, order_commgoto, order_adddate, "0", 1);
                        }
                    }
                    else
                    {
                        if (order_commissioncz != 0 || order_commissionc != 0)
                        {
                            CommissionInsert(datas_index, jtInfo["company_id"].ToString(), member_id, "集团", order_id, order_bianhao, order_paytype, order_paymode, order_memberpath, 99, 99, order_commissioncz + order_commissionc, jtInfo, order_commgoto, order_adddate, "0", 1);
                        }
                    }
                }
                //商户
                if (order_commissionp != 0 && gsInfo.Count > 0)
                {
                    // The merchant share is written as type 98; like the group rows, it never
                    // yields a payout descriptor because its type is above 90.
                    CommissionInsert(datas_index, company_id, member_id, "商户", order_id, order_bianhao, order_paytype, order_paymode, order_memberpath, 98, 98, order_commissionp, gsInfo, order_commgoto, order_adddate, "0", 1);
                }

                if (order_commission != 0)
                {
                    Dictionary<string, object> minfo = MemberDao.MemberLoginById(datas_index, order_commission_m, true);
                    if (minfo.Count > 0)
                    {
                        result = CommissionInsert(datas_index, company_id, member_id, name1, order_id, order_bianhao, order_paytype, order_paymode, order_memberpath, 1, 1, order_commission, minfo, order_commgoto, order_adddate, "0", 1);
                        // wxids is still empty here, so the first member's descriptor is added
                        // without the account merge the later shares do.
                        if (result.code == 0 && ((Dictionary<string, object>)result.data).Count > 0)
                        {
                            wxids.Add((Dictionary<string, object>)result.data);
                        }
                    }
                    //没有人先给商户
                    else if (gsInfo.Count > 0)
                    {
                        // A missing share-1 member sends the amount to the company as type 98 with
                        // typeold 1, which yields no descriptor.
                        CommissionInsert(datas_index, company_id, member_id, name1, order_id, order_bianhao, order_paytype, order_paymode, order_memberpath, 98, 1, order_commission, gsInfo, order_commgoto, order_adddate, "0", 1);
                    }
                }
                if (order_commission2 != 0)
                {
                    Dictionary<string, object> sinfo = MemberDao.MemberLoginById(datas_index, order_commission_m2, true);
                    if (sinfo.Count > 0)
                    {
                        string member_id2 = member_id;
                        //关系是自己
                        if ("0" != order_commission_m && order_commission_m2 != order_commission_m)
                        {
                            member_id2 = order_commission_m;
                        }
                        // Share 2 uses order_commission_m as its source when it is set and differs
                        // from order_commission_m2, as in CommissionInserts.
                        result = CommissionInsert(datas_index, company_id, member_id2, name2, order_id, order_bianhao, order_paytype, order_paymode, order_memberpath, 2, 2, order_commission2, sinfo, order_commgoto, order_adddate, "0", 1);
                        // An existing descriptor with the same openid grows by this share in cents
                        // and gets the label appended. For example, 500 for 福利 plus 2.30 gives 730
                        // and "福利+礼包". Only a new account adds a descriptor.
                        if (result.code == 0 && ((Dictionary<string, object>)result.data).Count > 0)
                        {
                            bool hasOpenid = true;
                            // The account is picked exactly as CommissionInsert picks it, so it
                            // compares equal to the accounts already in wxids.
                            string nopid = sinfo["member_openid"].ToString() == "" ? sinfo["member_openid2"].ToString() : sinfo["member_openid"].ToString();
                            foreach (Dictionary<string, object> navi in wxids)
                            {
                                if (navi["account"].ToString() == nopid)
                                {
                                    // The (int) cast truncates the sum, so 500 + 230.5 gives 730.
                                    navi["amount"] = (int)(Convert.ToDecimal(navi["amount"]) + order_commission2 * 100);
                                    navi["description"] = navi["description"].ToString() + "+" + name2;
                                    hasOpenid = false;
                                    break;
                                }
                            }
                            if (hasOpenid)
                            {
                                wxids.Add((Dictionary<string, object>)result.data);
                            }
                        }
                    }
                    else if (gsInfo.Count > 0)
                    {
                        CommissionInsert(datas_index, company_id, member_id, name2, order_id, order_bianhao, order_paytype, order_paymode, order_memberpath, 98, 2, order_commission2, gsInfo, order_commgoto, order_adddate, "0", 1);
                    }
                }
                // Share 4 and the delivery money both go to the order_commission_m4 member.
                // Nothing goes to the company when that member is missing.
                if (order_commission4 != 0 || order_songmoney != 0)
                {
                    Dictionary<string, object> tzinfo = MemberDao.MemberLoginById(datas_index, order_commission_m4, true);
                    if (tzinfo.Count > 0)
                    {
                        if (order_commission4 != 0)
                        {
                            result = CommissionInsert(datas_index, company_id, member_id, name4, order_id, order_bianhao, order_paytype, order_paymode, order_memberpath, 4, 4, order_commission4, tzinfo, order_commgoto, order_adddate, "0", 1);
                            if (result.code == 0 && ((Dictionary<string, object>)result.data).Count > 0)
                            {
                                bool hasOpenid = true;
                                string nopid = tzinfo["member_openid"].ToString() == "" ? tzinfo["member_openid2"].ToString() : tzinfo["member_openid"].ToString();
                                foreach (Dictionary<string, object> navi in wxids)
                                {
                                    if (navi["account"].ToString() == nopid)
                                    {
                                        navi["amount"] = (int)(Convert.ToDecimal(navi["amount"]) + order_commission4 * 100);
                                        navi["description"] = navi["description"].ToString() + "+" + name4;
                                        hasOpenid = false;
                                        break;
                                    }
                                }
                                if (hasOpenid)
                                {
                                    wxids.Add((Dictionary<string, object>)result.data);
                                }
                            }
                        }
                        // Delivery money is a separate type 11 row for the same member. When that
                        // member already has a descriptor, its amount is folded in with the label
                        // 配送.
                        if (order_songmoney != 0)
                        {
                            //运费和上级分内部规则
                            result = CommissionInsert(datas_index, company_id, member_id, "配送", order_id, order_bianhao, order_paytype, order_paymode, order_memberpath, 11, 11, order_songmoney, tzinfo, order_commgoto, order_adddate, "0", 1);
                            if (result.code == 0 && ((Dictionary<string, object>)result.data).Count > 0)
                            {
                                bool hasOpenid = true;
                                string nopid = tzinfo["member_openid"].ToString() == "" ? tzinfo["member_openid2"].ToString() : tzinfo["member_openid"].ToString();
                                foreach (Dictionary<string, object> navi in wxids)
                                {
                                    if (navi["account"].ToString() == nopid)
                                    {
                                        navi["amount"] = (int)(Convert.ToDecimal(navi["amount"]) + order_songmoney * 100);
                                        navi["description"] = navi["description"].ToString() + "+配送";
                                        hasOpenid = false;
                                        break;
                                    }
                                }
                                if (hasOpenid)
                                {
                                    wxids.Add((Dictionary<string, object>)result.data);
                                }
                            }
                        }
                    }
                }
                if (order_commission3 != 0)
                {
                    Dictionary<string, object> tinfo = MemberDao.MemberLoginById(datas_index, order_commission_m3, true);
                    if (tinfo.Count > 0)
                    {
                        // Share 3 keeps the buyer as source and merges its descriptor by account
                        // like the others.
                        result = CommissionInsert(datas_index, company_id, member_id, name3, order_id, order_bianhao, order_paytype, order_paymode, order_memberpath, 3, 3, order_commission3, tinfo, order_commgoto, order_adddate, "0", 1);
                        if (result.code == 0 && ((Dictionary<string, object>)result.data).Count > 0)
                        {
                            bool hasOpenid = true;
                            string nopid = tinfo["member_openid"].ToString() == "" ? tinfo["member_openid2"].ToString() : tinfo["member_openid"].ToString();
                            foreach (Dictionary<string, object> navi in wxids)
                            {
                                if (navi["account"].ToString() == nopid)
                                {
                                    navi["amount"] = (int)(Convert.ToDecimal(navi["amount"]) + order_commission3 * 100);
                                    navi["description"] = navi["description"].ToString() + "+" + name3;
                                    hasOpenid = false;
                                    break;
                                }
                            }
                            if (hasOpenid)
                            {
                                wxids.Add((Dictionary<string, object>)result.data);
                            }
                        }
                    }
                    else if (gsInfo.Count > 0)
                    {
                        CommissionInsert(datas_index, company_id, member_id, name3, order_id, order_bianhao, order_paytype, order_paymode, order_memberpath, 98, 3, order_commission3, gsInfo, order_commgoto, order_adddate, "0", 1);
                    }
                }
                if (order_commission5 != 0)
                {
                    Dictionary<string, object> teminfo = MemberDao.MemberLoginById(datas_index, order_commission_m5, true);
                    if (teminfo.Count > 0)
                    {
                        // Shares 5, 6 and 7 take order_commission_m3 as source when it is set and
                        // differs from their own member, e.g. m3 "8" and m5 "20" record 8.
                        string member_id2 = member_id;
                        //关系是自己
                        if ("0" != order_commission_m3 && order_commission_m5 != order_commission_m3)
                        {
                            member_id2 = order_commission_m3;
                        }
                        result = CommissionInsert(datas_index, company_id, member_id2, name5, order_id, order_bianhao, order_paytype, order_paymode, order_memberpath, 5, 5, order_commission5, teminfo, order_commgoto, order_adddate, "0", 1);
                        if (result.code == 0 && ((Dictionary<string, object>)result.data).Count > 0)
                        {
                            bool hasOpenid = true;
                            string nopid = teminfo["member_openid"].ToString() == "" ? teminfo["member_openid2"].ToString() : teminfo["member_openid"].ToString();
                            foreach (Dictionary<string, object> navi in wxids)
                            {
                                if (navi["account"].ToString() == nopid)
                                {
                                    navi["amount"] = (int)(Convert.ToDecimal(navi["amount"]) + order_commission5 * 100);
                                    navi["description"] = navi["description"].ToString() + "+" + name5;
                                    hasOpenid = false;
                                    break;
                                }
                            }
                            if (hasOpenid)
                            {
                                wxids.Add((Dictionary<string, object>)result.data);
                            }
                        }
                    }
                    else if (gsInfo.Count > 0)
                    {
                        // Missing members for shares 5, 6 and 7 send the amount to the company as
                        // type 98 with the share's typeold.
                        CommissionInsert(datas_index, company_id, member_id, name5, order_id, order_bianhao, order_paytype, order_paymode, order_memberpath, 98, 5, order_commission5, gsInfo, order_commgoto, order_adddate, "0", 1);
                    }
                }
                if (order_commission6 != 0)
                {
                    Dictionary<string, object> tinfo = MemberDao.MemberLoginById(datas_index, order_commission_m6, true);
                    if (tinfo.Count > 0)
                    {
                        string member_id2 = member_id;
                        //关系是自己
                        if ("0" != order_commission_m3 && order_commission_m6 != order_commission_m3)
                        {
                            member_id2 = order_commission_m3;
                        }
                        result = CommissionInsert(datas_index, company_id, member_id2, name6, order_id, order_bianhao, order_paytype, order_paymode, order_memberpath, 6, 6, order_commission6, tinfo, order_commgoto, order_adddate, "0", 1);
                        if (result.code == 0 && ((Dictionary<string, object>)result.data).Count > 0)
                        {
                            bool hasOpenid = true;
                            string nopid = tinfo["member_openid"].ToString() == "" ? tinfo["member_openid2"].ToString() : tinfo["member_openid"].ToString();
                            foreach (Dictionary<string, object> navi in wxids)
                            {
                                if (navi["account"].ToString() == nopid)
                                {
                                    navi["amount"] = (int)(Convert.ToDecimal(navi["amount"]) + order_commission6 * 100);
                                    navi["description"] = navi["description"].ToString() + "+" + name6;
                                    hasOpenid = false;
                                    break;
                                }
                            }
                            if (hasOpenid)
                            {
                                wxids.Add((Dictionary<string, object>)result.data);
                            }
                        }
                    }
                    else if (gsInfo.Count > 0)
                    {
                        CommissionInsert(datas_index, company_id, member_id, name6, order_id, order_bianhao, order_paytype, order_paymode, order_memberpath, 98, 6, order_commission6, gsInfo, order_commgoto, order_adddate, "0", 1);
                    }
                }
                if (order_commission7 != 0)
                {
                    Dictionary<string, object> jinfo = MemberDao.MemberLoginById(datas_index, order_commission_m7, true);
                    if (jinfo.Count > 0)
                    {
                        string member_id2 = member_id;
                        //关系是自己
                        if ("0" != order_commission_m3 && order_commission_m7 != order_commission_m3)
                        {
                            member_id2 = order_commission_m3;
                        }
                        result = CommissionInsert(datas_index, company_id, member_id2, name7, order_id, order_bianhao, order_paytype, order_paymode, order_memberpath, 7, 7, order_commission7, jinfo, order_commgoto, order_adddate, "0", 1);
                        if (result.code == 0 && ((Dictionary<string, object>)result.data).Count > 0)
                        {
                            bool hasOpenid = true;
                            string nopid = jinfo["member_openid"].ToString() == "" ? jinfo["member_openid2"].ToString() : jinfo["member_openid"].ToString();
                            foreach (Dictionary<string, object> navi in wxids)
                            {
                                if (navi["account"].ToString() == nopid)
                                {
                                    navi["amount"] = (int)(Convert.ToDecimal(navi["amount"]) + order_commission7 * 100);
                                    navi["description"] = navi["description"].ToString() + "+" + name7;
                                    hasOpenid = false;
                                    break;
                                }
                            }
                            if (hasOpenid)
                            {
                                wxids.Add((Dictionary<string, object>)result.data);
                            }
                        }
                    }
                    else if (gsInfo.Count > 0)
                    {
                        CommissionInsert(datas_index, company_id, member_id, name7, order_id, order_bianhao, order_paytype, order_paymode, order_memberpath, 98, 7, order_commission7, gsInfo, order_commgoto, order_adddate, "0", 1);
                    }
                }

                //微信自动分账
                if ((order_paytype == 1 || order_paytype == 2) && (order_wxid != "" && order_paymode == 1) && Convert.ToInt16(gsInfo["company_commgoto"]) == 1)
                {
                    // Profit sharing runs only for paytype 1 or 2, a non-empty order_wxid, paymode
                    // 1 and company_commgoto 1. Otherwise code 0 is returned, with the commission
                    // rows already written. When order_commissioncz is positive, the configured
                    // receiver is first added with relation SERVICE_PROVIDER.
                    if (order_commissioncz > 0)
                    {
                        WeixinPayBLL.AddReceiver(datas_index, gsappid, new Dictionary<string, string>
                        {
                            { "type", cfgInfo["config_commissiontype"].ToString() },
                            { "account", cfgInfo["config_commissionaccount"].ToString() },
                            { "name", cfgInfo["config_commissionname"].ToString() },
                            { "relation_type","SERVICE_PROVIDER"}
                        }, 1);
                    }
                    if (wxids.Count > 0)
                    {
                        // The payment call's result becomes the return value, so the caller sees
                        // the profit-sharing outcome rather than the individual share writes.
                        result = WeixinPayBLL.MallCommission(datas_index, gsappid, order_bianhao, order_wxid, wxids);                        
                    }
                    else
                    {
                        // With no member descriptors, the split is finished with the note "无需分帐".
                        result = WeixinPayBLL.MallCommissionFinish(datas_index, gsappid, order_bianhao, order_wxid, "无需分帐");                        
                    }
                }
                else
                {
                    result.code = 0;
                }
            }
            catch (Exception ex)
            {
                // Shares written before an exception stay committed, since each CommissionInsert
                // commits on its own, while the method returns -1.
                Log.WriteSysLog(ex.ToString());
                result.code = -1;
                result.msg = "系统错误";
            }
            return result;
        }
    }
}
