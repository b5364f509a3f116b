/*
 * Filters, pages, lists, fetches, issues, voids, redeems and transfers member coupon rows in
 * db_juanstock. JuanStockWhere turns a loose key/value filter into a where clause plus bound
 * parameters, and JuanStockPage and JuanStockSelect both run that clause against the same joined
 * coupon/member/store/login query. Void, redeem and transfer change the coupon row and the
 * member's member_juannumber inside one TSHelper transaction, then refresh the cached member under
 * member_{datas_index}_{member_id} after commit; insert does the same only when it owns its
 * transaction. Page, Select and Insert check authorization only for a non-empty session id, while
 * void and redeem always check it.
 */
using CyriFen;
using SqlDao;
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Text.RegularExpressions;

namespace BLL
{
    public partial class OrderBLL
    {
        /// <summary>
        /// 字段名校验，只允许字母、数字、下划线和点
        /// </summary>
        private static bool IsSafeSqlField(string field)
        {
            // The name is concatenated into SQL text rather than bound as a parameter, so only
            // identifier-shaped names pass: a letter or underscore first, then letters, digits,
            // underscores or dots. For example db_store.store_name and juanstock_adddate pass,
            // while 1col, a b or a;b fail. Null returns false instead of throwing.
            return field != null && Regex.IsMatch(field, @"^[A-Za-z_][A-Za-z0-9_\.]*$");
        }

        /// <summary>
        /// 优惠券where语句
        /// </summary>
        public static WhereModel JuanStockWhere(Dictionary<string, object> whereObj)
        {
            // Each recognised key adds one clause starting with " and " and, unless it is a
            // literal comparison, one parameter named after the key. Keys that are absent or whose
            // value prints as an empty string add nothing. The returned WhereModel carries the
            // clause text in where and the parameters in para, and callers must pass the two
            // together because the clause refers to the parameters by name.
            WhereModel config = new WhereModel();
            StringBuilder where = new StringBuilder();
            // Default column for the startdate/enddate range; a supplied datefield replaces it
            // only when it passes IsSafeSqlField, otherwise the default is kept without any error.
            string datefield = "juanstock_adddate";
            if (whereObj.ContainsKey("datefield") && whereObj["datefield"].ToString() != "" && IsSafeSqlField(whereObj["datefield"].ToString()))
            {
                datefield = whereObj["datefield"].ToString();
            }
            // Both bounds are inclusive and use the same date column, so supplying only one of
            // them gives an open-ended range.
            if (whereObj.ContainsKey("startdate") && whereObj["startdate"].ToString() != "")
            {
                where.Append(" and " + datefield + ">=@startdate");
                config.para.Add(DBHelper.CreateParameter("startdate", DbType.DateTime, whereObj["startdate"]));
            }
            if (whereObj.ContainsKey("enddate") && whereObj["enddate"].ToString() != "")
            {
                where.Append(" and " + datefield + "<=@enddate");
                config.para.Add(DBHelper.CreateParameter("enddate", DbType.DateTime, whereObj["enddate"]));
            }
            if (whereObj.ContainsKey("keyword") && whereObj["keyword"].ToString() != "")
            {
                // keyfield is read without a ContainsKey check, so a caller sending a non-empty
                // keyword must also send keyfield; a keyfield that fails the name check drops the
                // keyword filter without any error.
                string keyfield = whereObj["keyfield"].ToString();
                if (IsSafeSqlField(keyfield))
                {
                    where.Append(" and " + keyfield + "=@keyword");
                    config.para.Add(DBHelper.CreateParameter("keyword", DbType.String, whereObj["keyword"]));
                }
            }
            if (whereObj.ContainsKey("juanstock_member") && whereObj["juanstock_member"].ToString() != "")
            {
                where.Append(" and juanstock_member=@juanstock_member");
                config.para.Add(DBHelper.CreateParameter("juanstock_member", DbType.Int32, whereObj["juanstock_member"]));
            }
            if (whereObj.ContainsKey("juanstock_memberfrom") && whereObj["juanstock_memberfrom"].ToString() != "")
            {
                // The sentinel -1 selects any coupon with a positive juanstock_memberfrom and
                // binds no parameter; any other value is an exact match.
                if (whereObj["juanstock_memberfrom"].ToString() == "-1")
                {
                    where.Append(" and juanstock_memberfrom>0");
                }
                else
                {
                    where.Append(" and juanstock_memberfrom=@juanstock_memberfrom");
                    config.para.Add(DBHelper.CreateParameter("juanstock_memberfrom", DbType.Int32, whereObj["juanstock_memberfrom"]));
                }
            }
            if (whereObj.ContainsKey("juanstock_login") && whereObj["juanstock_login"].ToString() != "")
            {
                // The sentinel no0 selects rows with a positive value instead of an exact match
                // and binds no parameter; juanstock_goods and juanstock_statu below follow the
                // same convention.
                if (whereObj["juanstock_login"].ToString() == "no0")
                {
                    where.Append(" and juanstock_login>0");
                }
                else
                {
                    where.Append(" and juanstock_login=@juanstock_login");
                    config.para.Add(DBHelper.CreateParameter("juanstock_login", DbType.Int32, whereObj["juanstock_login"]));
                }
            }
            if (whereObj.ContainsKey("juanstock_company") && whereObj["juanstock_company"].ToString() != "")
            {
                where.Append(" and juanstock_company=@juanstock_company");
                config.para.Add(DBHelper.CreateParameter("juanstock_company", DbType.Int32, whereObj["juanstock_company"]));
            }
            if (whereObj.ContainsKey("company_jt") && whereObj["company_jt"].ToString() != "")
            {
                where.Append(" and company_jt=@company_jt");
                config.para.Add(DBHelper.CreateParameter("company_jt", DbType.Int32, whereObj["company_jt"]));
            }
            if (whereObj.ContainsKey("juanstock_store") && whereObj["juanstock_store"].ToString() != "")
            {
                where.Append(" and juanstock_store=@juanstock_store");
                config.para.Add(DBHelper.CreateParameter("juanstock_store", DbType.Int32, whereObj["juanstock_store"]));
            }
            if (whereObj.ContainsKey("juanstock_storesell") && whereObj["juanstock_storesell"].ToString() != "")
            {
                where.Append(" and juanstock_storesell=@juanstock_storesell");
                config.para.Add(DBHelper.CreateParameter("juanstock_storesell", DbType.Int16, whereObj["juanstock_storesell"]));
            }
            if (whereObj.ContainsKey("juanstock_storemember") && whereObj["juanstock_storemember"].ToString() != "")
            {
                where.Append(" and juanstock_storemember=@juanstock_storemember");
                config.para.Add(DBHelper.CreateParameter("juanstock_storemember", DbType.Int32, whereObj["juanstock_storemember"]));
            }
            if (whereObj.ContainsKey("juanstock_juan") && whereObj["juanstock_juan"].ToString() != "")
            {
                where.Append(" and juanstock_juan=@juanstock_juan");
                config.para.Add(DBHelper.CreateParameter("juanstock_juan", DbType.Int32, whereObj["juanstock_juan"]));
            }
            if (whereObj.ContainsKey("juanstock_goods") && whereObj["juanstock_goods"].ToString() != "")
            {
                if (whereObj["juanstock_goods"].ToString() == "no0")
                {
                    where.Append(" and juanstock_goods>0");
                }
                else
                {
                    where.Append(" and juanstock_goods=@juanstock_goods");
                    config.para.Add(DBHelper.CreateParameter("juanstock_goods", DbType.Int32, whereObj["juanstock_goods"]));
                }
            }
            if (whereObj.ContainsKey("juanstock_statu") && whereObj["juanstock_statu"].ToString() != "")
            {
                if (whereObj["juanstock_statu"].ToString() == "no0")
                {
                    where.Append(" and juanstock_statu>0");
                }
                else
                {
                    where.Append(" and juanstock_statu=@juanstock_statu");
                    config.para.Add(DBHelper.CreateParameter("juanstock_statu", DbType.Int16, whereObj["juanstock_statu"]));
                }
            }
            // Matches coupons whose store list is empty or contains the requested id. The id is
            // wrapped in commas before binding, so 12 becomes ,12, and charindex finds it only
            // where the stored list has it bounded by commas on both sides; ,12, is not found
            // inside ,112,.
            if (whereObj.ContainsKey("juanstock_stores") && whereObj["juanstock_stores"].ToString() != "")
            {
                where.Append(" and (juanstock_stores='' or charindex(@juanstock_stores,juanstock_stores)>0)");
                config.para.Add(DBHelper.CreateParameter("juanstock_stores", DbType.String, "," + whereObj["juanstock_stores"].ToString() + ","));
            }
            if (whereObj.ContainsKey("juan_isok") && whereObj["juan_isok"].ToString() != "")
            {
                where.Append(" and juan_isok=@juan_isok");
                config.para.Add(DBHelper.CreateParameter("juan_isok", DbType.Int16, whereObj["juan_isok"]));
            }
            // Every clause was appended with a leading " and ", so the first four characters are
            // replaced by "where": " and juan_isok=@juan_isok" becomes "where
            // juan_isok=@juan_isok". With no filters the builder is empty and the clause stays an
            // empty string.
            if (where.Length > 5)
            {
                where.Remove(0, 4);
                where.Insert(0, "where");
            }
            config.where = where.ToString();
            return config;
        }

        /// <summary>
        /// 优惠券分页查询
        /// </summary>
        public static PageModel JuanStockPage(int datas_index, int page, int limit, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            // When sessionid is empty the authorization check is skipped; otherwise a failed check
            // copies its code and message into the page result and returns before any query runs.
            PageModel pm = new PageModel();
            ReturnModel rm = new ReturnModel();
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                //验证权限
                BLLBase bll = new BLLBase(datas_index);
                rm = bll.CheckUserAuthorization(sessionid);
                loginInfo = bll.loginInfo;
                if (rm.code != 0)
                {
                    pm.code = rm.code;
                    pm.msg = rm.msg;
                    return pm;
                }
            }
            WhereModel config = JuanStockWhere(whereObj);
            // Every join is a left join, so a coupon still appears when its company, store,
            // member, coupon type, goods, activity or login row is missing, with those columns
            // null. db_store and db_login are each joined twice: once through
            // juanstock_store/juanstock_login and once, aliased, through the matching ...sell
            // columns.
            string tablename = @"db_juanstock with (nolock) 
                        left join db_company with (nolock) on company_id=juanstock_company
                        left join db_store with (nolock) on db_store.store_id=juanstock_store
                        left join db_store as db_storesell with (nolock) on db_storesell.store_id=juanstock_storesell
                        left join db_member with (nolock) on member_id=juanstock_member
                        left join db_juan with (nolock) on juan_id=juanstock_juan
                        left join db_goods with (nolock) on goods_id=juanstock_goods
                        left join db_active with (nolock) on active_id=juanstock_active
                        left join db_login with (nolock) on db_login.login_id=juanstock_login
                        left join db_login as db_loginsell with (nolock) on db_loginsell.login_id=juanstock_loginsell";
            // juanstock_storestr shows 所有门店 (all stores) when juanstock_stores is empty; otherwise
            // STRING_SPLIT breaks the comma list into ids, the matching store names are
            // concatenated with FOR XML PATH, each prefixed by a comma, and stuff drops the first
            // character so the result has no leading comma.
            string query = @"juanstock_id,juanstock_company,juanstock_statu,juanstock_adddate,juanstock_selldate,juanstock_startdate,juanstock_enddate,
                    juanstock_member,juanstock_memberfrom,juanstock_juan,juanstock_goods,juanstock_active,juanstock_memo,juanstock_memo2,member_name,member_code,
                    juan_id,juan_name,goods_name,juan_money,juan_moneyif,juan_starttime,juan_endtime,juan_memo,active_name,company_pinpai,db_login.login_name,db_loginsell.login_name as login_namesell,
                    db_store.store_name,db_storesell.store_name as store_namesell,
                    case when juanstock_stores='' then '所有门店' else stuff((select ','+store_name from db_store with (nolock) where store_id in (SELECT CAST(value AS INT) FROM STRING_SPLIT(juanstock_stores, ','))  for xml path('')),1,1,'') end as juanstock_storestr";
            string orderField = "juanstock_id";
            string lastQuery = "";
            // The code below reads and reformats SumInfo["juan_money"] after the paging call.
            Dictionary<string, string> exportQuery = new Dictionary<string, string>();
            exportQuery.Add("juan_money", "juan_money");
            PageHelp page_help = new PageHelp(datas_index);
            page_help.PageIndex = page;
            page_help.PageSize = limit;
            // orderField juanstock_id is passed next to the caller's orderStr and lastQuery is
            // left empty; the where text and parameter array from JuanStockWhere go in together.
            page_help.PageSelectBy(config.where, tablename, query, orderStr, exportQuery, orderField, lastQuery, config.para.ToArray());
            Dictionary<string, object> sumInfo = (Dictionary<string, object>)page_help.SumInfo;
            // The total is rewritten as a two-decimal string, so 1234.5 becomes 1234.50.
            sumInfo["juan_money"] = Convert.ToDecimal(sumInfo["juan_money"]).ToString("F2");
            pm.code = 0;
            pm.msg = "";
            // The page number is read back from the helper rather than copied from the page
            // argument, so whatever PageIndex holds after the call is what the caller sees.
            pm.page = page_help.PageIndex;
            pm.count = page_help.RecordCount;
            pm.list = page_help.rows;
            pm.data = page_help.SumInfo;
            return pm;
        }
        /// <summary>
        /// Runs the same filter, joins and column list as JuanStockPage but returns every matching
        /// row in rm.list with no paging or totals, under the same sessionid rule. The tablename
        /// and query strings are duplicated in both methods, so a column change has to be made in
        /// each.
        /// </summary>
        public static ReturnModel JuanStockSelect(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            ReturnModel rm = new ReturnModel();
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                //验证权限
                BLLBase bll = new BLLBase(datas_index);
                rm = bll.CheckUserAuthorization(sessionid);
                loginInfo = bll.loginInfo;
                if (rm.code != 0)
                {
                    return rm;
                }
            }
            WhereModel config = JuanStockWhere(whereObj);
            string tablename = @"db_juanstock with (nolock) 
                        left join db_company with (nolock) on company_id=juanstock_company
                        left join db_store with (nolock) on db_store.store_id=juanstock_store
                        left join db_store as db_storesell with (nolock) on db_storesell.store_id=juanstock_storesell
                        left join db_member with (nolock) on member_id=juanstock_member
                        left join db_juan with (nolock) on juan_id=juanstock_juan
                        left join db_goods with (nolock) on goods_id=juanstock_goods
                        left join db_active with (nolock) on active_id=juanstock_active
                        left join db_login with (nolock) on db_login.login_id=juanstock_login
                        left join db_login as db_loginsell with (nolock) on db_loginsell.login_id=juanstock_loginsell";
            string query = @"juanstock_id,juanstock_company,juanstock_statu,juanstock_adddate,juanstock_selldate,juanstock_startdate,juanstock_enddate,
                    juanstock_member,juanstock_memberfrom,juanstock_juan,juanstock_goods,juanstock_active,juanstock_memo,juanstock_memo2,member_name,member_code,
                    juan_id,juan_name,goods_name,juan_money,juan_moneyif,juan_starttime,juan_endtime,juan_memo,active_name,company_pinpai,db_login.login_name,db_loginsell.login_name as login_namesell,
                    db_store.store_name,db_storesell.store_name as store_namesell,
                    case when juanstock_stores='' then '所有门店' else stuff((select ','+store_name from db_store with (nolock) where store_id in (SELECT CAST(value AS INT) FROM STRING_SPLIT(juanstock_stores, ','))  for xml path('')),1,1,'') end as juanstock_storestr";
            rm.list = DALHelp.SelectBy(datas_index, config.where, tablename, query, orderStr, config.para.ToArray());
            rm.code = 0;
            rm.msg = "";
            return rm;
        }
        /// <summary>
        /// Reads one db_juanstock row with all columns by its key. No session is checked, and code
        /// is set to 0 whatever SelectKey returns, so a caller tells a missing coupon apart only by
        /// inspecting rm.data.
        /// </summary>
        public static ReturnModel JuanStockOne(int datas_index, int juanstock_id)
        {
            ReturnModel rm = new ReturnModel();
            rm.code = 0;
            rm.data = BLLHelp.SelectKey(datas_index, "juanstock_id", juanstock_id, "db_juanstock with (nolock)", "*");
            return rm;
        }
        /// <summary>
        /// Issues estimate identical coupon rows, with estimate taken from
        /// juanstockInfo["juanstock_number"], to one member, then optionally notifies by SMS and
        /// through WXMessageBLL. juanstockInfo is changed in place: the count key is removed and
        /// missing columns are filled with defaults. When tspara is supplied the caller owns the
        /// transaction, and this method inserts and raises the activity counter on it but does not
        /// commit, roll back, or update member_juannumber and the cache. Notifications still run
        /// after the inserts, and their failures never change the success result.
        /// </summary>
        public static ReturnModel JuanStockInsert(int datas_index, Dictionary<string, object> juanstockInfo, int issms = 0, int iswx = 0, string sessionid = "", TSHelper tspara = null)
        {
            ReturnModel rm = new ReturnModel();
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                //验证权限
                BLLBase bll = new BLLBase(datas_index);
                rm = bll.CheckUserAuthorization(sessionid);
                loginInfo = bll.loginInfo;
                if (rm.code != 0)
                {
                    return rm;
                }
            }

            // juanstockInfo must hold juanstock_member or the indexer throws before any check; the
            // member must exist and have a non-zero member_isok.
            Dictionary<string, object> memberInfo = MemberDao.MemberLoginById(datas_index, juanstockInfo["juanstock_member"].ToString(), true);
            if (memberInfo.Count == 0)
            {
                rm.code = -1;
                rm.msg = "会员不存在，操作失败";
                return rm;
            }
            if (Convert.ToInt16(memberInfo["member_isok"]) == 0)
            {
                rm.code = -1;
                rm.msg = "会员已冻结，操作失败";
                return rm;
            }
            // The count is taken out so helper.Insert does not receive it as a field. A value of
            // zero or less inserts no rows and adds nothing to the member's count.
            int estimate = Convert.ToInt32(juanstockInfo["juanstock_number"]);
            juanstockInfo.Remove("juanstock_number");
            // The defaults below fill only keys the caller left out, so an explicit value, even 0
            // or an empty string, is kept. juanstock_storemember defaults to the member's own
            // member_store, and juanstock_adddate to the local server time formatted as yyyy-MM-dd
            // HH:mm:ss.
            if (!juanstockInfo.ContainsKey("juanstock_statu"))
            {
                juanstockInfo["juanstock_statu"] = 0;
            }
            if (!juanstockInfo.ContainsKey("juanstock_storemember"))
            {
                juanstockInfo["juanstock_storemember"] = memberInfo["member_store"];
            }
            if (!juanstockInfo.ContainsKey("juanstock_storesell"))
            {
                juanstockInfo["juanstock_storesell"] = 0;
            }
            if (!juanstockInfo.ContainsKey("juanstock_loginsell"))
            {
                juanstockInfo["juanstock_loginsell"] = 0;
            }
            if (!juanstockInfo.ContainsKey("juanstock_order"))
            {
                juanstockInfo["juanstock_order"] = 0;
            }
            if (!juanstockInfo.ContainsKey("juanstock_mallitem"))
            {
                juanstockInfo["juanstock_mallitem"] = 0;
            }
            if (!juanstockInfo.ContainsKey("juanstock_adddate"))
            {
                juanstockInfo["juanstock_adddate"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            }
            if (!juanstockInfo.ContainsKey("juanstock_active"))
            {
                juanstockInfo["juanstock_active"] = 0;
            }
            if (!juanstockInfo.ContainsKey("juanstock_issend"))
            {
                juanstockInfo["juanstock_issend"] = 0;
            }
            if (!juanstockInfo.ContainsKey("juanstock_orderfrom"))
            {
                juanstockInfo["juanstock_orderfrom"] = 0;
            }
            if (!juanstockInfo.ContainsKey("juanstock_memberfrom"))
            {
                juanstockInfo["juanstock_memberfrom"] = 0;
            }
            if (!juanstockInfo.ContainsKey("juanstock_stores"))
            {
                juanstockInfo["juanstock_stores"] = "";
            }
            if (!juanstockInfo.ContainsKey("juanstock_memo"))
            {
                juanstockInfo["juanstock_memo"] = "";
            }
            if (!juanstockInfo.ContainsKey("juanstock_memo2"))
            {
                juanstockInfo["juanstock_memo2"] = "";
            }
            if (!juanstockInfo.ContainsKey("juanstock_login"))
            {
                juanstockInfo["juanstock_login"] = 0;
            }
            if (!juanstockInfo.ContainsKey("juanstock_goods"))
            {
                juanstockInfo["juanstock_goods"] = 0;
            }
            if (!juanstockInfo.ContainsKey("juanstock_acjuan"))
            {
                juanstockInfo["juanstock_acjuan"] = 0;
            }
            bool acjuanok = false;
            // The db_acjuan row is consulted only when juanstock_acjuan is non-zero. A row whose
            // acjuan_number prints as 0 skips the quantity check and leaves acjuanok false, so
            // acjuan_numbersend is not raised later either.
            if (juanstockInfo["juanstock_acjuan"].ToString() != "0")
            {
                Dictionary<string, object> acjuanInfo = DALHelp.SelectKey(datas_index, "acjuan_id", juanstockInfo["juanstock_acjuan"], "db_acjuan with (nolock)", "*");
                if (acjuanInfo["acjuan_number"].ToString() != "0")
                {
                    acjuanok = true;
                    // Remaining quantity is acjuan_number minus acjuan_numbersend. For example,
                    // 100 total with 95 sent leaves 5; a request for 10 is below that, so it fails
                    // with 数量不足 before anything is inserted. A request equal to the remaining
                    // count passes.
                    if (Convert.ToInt32(acjuanInfo["acjuan_number"]) - Convert.ToInt32(acjuanInfo["acjuan_numbersend"]) < estimate)
                    {
                        rm.code = -1;
                        rm.msg = "数量不足";
                        return rm;
                    }
                }
            }
            // Reusing tspara puts these inserts into the caller's transaction, so they commit or
            // roll back together with the caller's other work.
            TSHelper helper;
            if (tspara == null)
            {
                helper = new TSHelper(datas_index);
            }
            else
            {
                helper = tspara;
            }
            try
            {
                // Each pass inserts the same dictionary, so all estimate rows share every field
                // value.
                for (int i = 0; i < estimate; i++)
                {
                    helper.Insert(juanstockInfo, "db_juanstock");
                }
                // acjuanok is true only when the quantity check above ran and passed, so the sent
                // counter grows by exactly the number of rows inserted here.
                if (juanstockInfo["juanstock_acjuan"].ToString() != "0" && acjuanok)
                {
                    helper.ExecuteNonQuery("update db_acjuan set acjuan_numbersend=acjuan_numbersend+@juannumber where acjuan_id=@acjuan_id",
                        DBHelper.CreateParameter("acjuan_id", DbType.Int32, juanstockInfo["juanstock_acjuan"]),
                        DBHelper.CreateParameter("juannumber", DbType.Int16, estimate));
                }
                // Only a self-owned transaction adjusts member_juannumber and commits. The cached
                // member dictionary is raised by the same amount and stored only after TSCommit
                // returns, so an exception before or during commit leaves the cache unchanged.
                if (tspara == null)
                {
                    helper.ExecuteNonQuery("update db_member set member_juannumber=member_juannumber+@member_juannumber where member_id=@member_id",
                       DBHelper.CreateParameter("member_id", DbType.Int32, juanstockInfo["juanstock_member"]),
                       DBHelper.CreateParameter("member_juannumber", DbType.Int16, estimate)
                       );
                    memberInfo["member_juannumber"] = Convert.ToInt32(memberInfo["member_juannumber"]) + estimate;
                    helper.TSCommit();
                    Utils.SetCache("member_" + datas_index.ToString() + "_" + memberInfo["member_id"].ToString(), memberInfo);
                }
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                // A caller-supplied transaction is left for the caller to roll back; only a
                // self-owned one is rolled back here. Either way the method reports 系统错误 and no
                // notification is sent.
                if (tspara == null)
                {
                    helper.TSRollback();
                }
                rm.code = -1;
                rm.msg = "系统错误";
                return rm;
            }
            // Everything inside this try runs after the rows are saved; any exception is only
            // logged, and the result still becomes 操作成功.
            try
            {
                //发短信，发通知
                string membercode = memberInfo["member_code"].ToString();
                string companyid = juanstockInfo["juanstock_company"].ToString();
                Dictionary<string, object> companyInfo = GestDao.CompanyById(datas_index, companyid, true);
                string storeid = juanstockInfo["juanstock_store"].ToString();
                Dictionary<string, object> storeInfo = StoreDao.StoreByID(datas_index, storeid, true);
                // These three store values gate the template-message path below, which also needs
                // the member's member_openid2; all four must be non-empty for it to be used.
                string storeappid = storeInfo["store_appid2"].ToString();
                string storesecret = storeInfo["store_secret2"].ToString();
                string storemodel = storeInfo["store_model5"].ToString();
                string storename = storeInfo["store_name"].ToString();
                string address = storeInfo["store_address"].ToString();
                Dictionary<string, object> juanInfo = DALHelp.SelectOne(datas_index, "select top 1 juan_name,juan_moneyif from db_juan With (nolock) where juan_id=@juan_id",
                        DBHelper.CreateParameter("juan_id", DbType.Int32, juanstockInfo["juanstock_juan"]));
                // An SMS goes out only when issms is 1, the store's store_smsnumbe is positive,
                // and the member code is 11 characters long and starts with 1.
                if (issms == 1)
                {
                    //判断门店是否有短信数量
                    if (Convert.ToInt32(storeInfo["store_smsnumbe"]) > 0 && membercode.Substring(0, 1) == "1" && membercode.Length == 11)
                    {
                        // A non-empty store_sign overrides the company signature. The message text
                        // carries the coupon name, the count and the start and end dates as stored
                        // in juanstockInfo, and a null date prints as empty.
                        string sign = companyInfo["company_sign"].ToString();
                        if (storeInfo.Count > 0 && storeInfo["store_sign"].ToString() != "")
                        {
                            sign = storeInfo["store_sign"].ToString();
                        }
                        //发短信
                        bool smsok = Sms.SmsSend.SmsJuanSend(datas_index, companyid, storeid, juanstockInfo["juanstock_member"].ToString(), membercode, sign,
                                                "送您的" + juanInfo["juan_name"].ToString() + estimate.ToString() + "张已到账，有效期：" + juanstockInfo["juanstock_startdate"]?.ToString() + "到" + juanstockInfo["juanstock_enddate"]?.ToString() + "，优惠不同享，拒收请回复R", 1);
                    }
                }
                // Messages through WXMessageBLL are attempted only when iswx is 1.
                if (iswx == 1)
                {
                    string openid = memberInfo["member_openid"].ToString();
                    string openid2 = memberInfo["member_openid2"].ToString();
                    long modelV = Convert.ToInt64(memberInfo["member_models"]);
                    string juaname = juanInfo["juan_name"].ToString() + estimate.ToString() + "张";
                    // The title is capped at 20 characters: a 25-character name-plus-count string
                    // keeps its first 18 characters and gains .., giving exactly 20.
                    if (juaname.Length > 20)
                    {
                        juaname = juaname.Substring(0, 18) + "..";
                    }
                    // The store template path wins whenever all four values are present; otherwise
                    // sendJuanWX is used only when bit 32 of member_models is set, and with
                    // neither condition no message is sent.
                    if (openid2 != "" && storemodel != "" && storeappid != "" && storesecret != "")
                    {
                        //发公众号模板消息
                        WXMessageBLL.sendActive(companyid, storeid, openid2, "优惠券领取", juaname, storename, address, storeappid, storesecret, storemodel);
                    }
                    else if ((modelV & 32) == 32)
                    {
                        WXMessageBLL.sendJuanWX(companyid, storeid, openid, juaname, juanstockInfo["juanstock_enddate"].ToString(), storename);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
            }
            rm.code = 0;
            rm.msg = "操作成功";
            return rm;
        }
        /// <summary>
        /// Voids a coupon. The caller must pass authorization and either hold bit 0x100 of
        /// login_quanxian2 or have a non-zero login_adminsuper. Only status 0 may change; the row
        /// becomes status 4 and the owner's member_juannumber drops by one in the same transaction,
        /// after which the cached member and an operation log entry are updated.
        /// </summary>
        public static ReturnModel JuanStockDelete(int datas_index, int juanstock_id, string sessionid)
        {
            //验证权限
            BLLBase bll = new BLLBase(datas_index);
            ReturnModel rm = bll.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = bll.loginInfo;
            if (rm.code != 0)
            {
                return rm;
            }
            // 0x100 is tested as a single bit, so other bits of login_quanxian2 do not matter:
            // 0x1FF passes while 0x0FF fails unless login_adminsuper is non-zero.
            if ((Convert.ToInt64(loginInfo["login_quanxian2"]) & 0x100) != 0x100 && Convert.ToInt16(loginInfo["login_adminsuper"]) == 0)
            {
                rm.code = -1;
                rm.msg = "没有权限";
                return rm;
            }
            // Only the columns needed for the checks and the log text are read; the left join
            // keeps the coupon even when its db_juan row is missing.
            Dictionary<string, object> juanstockInfo = DALHelp.SelectKey(datas_index, "juanstock_id", juanstock_id, @"db_juanstock with (nolock) 
                                              left join db_juan with (nolock) on juan_id=juanstock_juan", "juanstock_company,juan_name,juanstock_member,juanstock_statu");
            if (juanstockInfo.Count == 0)
            {
                rm.code = -1;
                rm.msg = "优惠券不存在";
                return rm;
            }
            // Status 0 is the only state accepted, so a coupon already set to 4 here or to 2 by
            // JuanStockUse is refused.
            if (Convert.ToInt16(juanstockInfo["juanstock_statu"]) != 0)
            {
                rm.code = -1;
                rm.msg = "当前状态不能作废";
                return rm;
            }

            // The member is loaded before the transaction so its cached dictionary can be adjusted
            // after commit; if the lookup is empty the database update still runs but the cache
            // step is skipped.
            Dictionary<string, object> memberInfo = MemberDao.MemberLoginById(datas_index, juanstockInfo["juanstock_member"].ToString(), true);
            TSHelper helper = new TSHelper(datas_index);
            try
            {
                helper.Update(new Dictionary<string, object> {
                    { "juanstock_id", juanstock_id},
                    { "juanstock_statu",4}
                    }, "db_juanstock", "juanstock_id");
                // Runs on the same transaction as the status change, so both apply or neither
                // does.
                helper.ExecuteNonQuery("update db_member set member_juannumber=member_juannumber-1 where member_id=@member_id",
                   DBHelper.CreateParameter("member_id", DbType.Int32, juanstockInfo["juanstock_member"])
                   );
                helper.TSCommit();
                if (memberInfo.Count > 0)
                {
                    // The cached count is adjusted to match the committed decrement without
                    // re-reading the row, and Convert.ToDecimal stores the new value as a decimal.
                    memberInfo["member_juannumber"] = Convert.ToDecimal(memberInfo["member_juannumber"]) - 1;
                    Utils.SetCache("member_" + datas_index.ToString() + "_" + memberInfo["member_id"].ToString(), memberInfo);
                }
                // The log entry uses the coupon's company together with the operator's login_id
                // and login_store1, and is written after commit.
                if (loginInfo.Count > 0 && juanstockInfo.Count > 0)
                {
                    LoginBLL.RiziInsert(datas_index, 1, juanstockInfo["juanstock_company"].ToString(), loginInfo["login_id"].ToString(), "作废优惠券 " + juanstockInfo["juan_name"].ToString(), "优惠券", loginInfo["login_store1"].ToString());
                }
                rm.code = 0;
                rm.msg = "操作成功";
                return rm;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                helper.TSRollback();
                rm.code = -1;
                rm.msg = "系统错误";
                return rm;
            }
        }
        /// <summary>
        /// Redeems a coupon with the same permission and status rules as JuanStockDelete, but sets
        /// status 2, stamps juanstock_selldate with the current local time, and also lowers the
        /// owner's count by one.
        /// </summary>
        public static ReturnModel JuanStockUse(int datas_index, int juanstock_id, string sessionid)
        {
            //验证权限
            BLLBase bll = new BLLBase(datas_index);
            ReturnModel rm = bll.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = bll.loginInfo;
            if (rm.code != 0)
            {
                return rm;
            }
            if ((Convert.ToInt64(loginInfo["login_quanxian2"]) & 0x100) != 0x100 && Convert.ToInt16(loginInfo["login_adminsuper"]) == 0)
            {
                rm.code = -1;
                rm.msg = "没有权限";
                return rm;
            }
            Dictionary<string, object> juanstockInfo = DALHelp.SelectKey(datas_index, "juanstock_id", juanstock_id, @"db_juanstock with (nolock) 
                                              left join db_juan with (nolock) on juan_id=juanstock_juan", "juanstock_company,juan_name,juanstock_member,juanstock_statu");
            if (juanstockInfo.Count == 0)
            {
                rm.code = -1;
                rm.msg = "优惠券不存在";
                return rm;
            }
            if (Convert.ToInt16(juanstockInfo["juanstock_statu"]) != 0)
            {
                rm.code = -1;
                rm.msg = "当前状态不能核销";
                return rm;
            }

            Dictionary<string, object> memberInfo = MemberDao.MemberLoginById(datas_index, juanstockInfo["juanstock_member"].ToString(), true);
            TSHelper helper = new TSHelper(datas_index);
            try
            {
                // Status and sale date are written in one update keyed on juanstock_id, inside the
                // same transaction as the member counter change.
                helper.Update(new Dictionary<string, object> {
                    { "juanstock_id", juanstock_id},
                    { "juanstock_statu",2},
                    { "juanstock_selldate",DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")}
                    }, "db_juanstock", "juanstock_id");
                helper.ExecuteNonQuery("update db_member set member_juannumber=member_juannumber-1 where member_id=@member_id",
                   DBHelper.CreateParameter("member_id", DbType.Int32, juanstockInfo["juanstock_member"])
                   );
                helper.TSCommit();
                if (memberInfo.Count > 0)
                {
                    memberInfo["member_juannumber"] = Convert.ToDecimal(memberInfo["member_juannumber"]) - 1;
                    Utils.SetCache("member_" + datas_index.ToString() + "_" + memberInfo["member_id"].ToString(), memberInfo);
                }
                if (loginInfo.Count > 0 && juanstockInfo.Count > 0)
                {
                    LoginBLL.RiziInsert(datas_index, 1, juanstockInfo["juanstock_company"].ToString(), loginInfo["login_id"].ToString(), "核销优惠券 " + juanstockInfo["juan_name"].ToString(), "优惠券", loginInfo["login_store1"].ToString());
                }
                rm.code = 0;
                rm.msg = "操作成功";
                return rm;
            }
            catch (Exception ex)
            {
                helper.TSRollback();
                Log.WriteSysLog(ex.ToString());
                rm.code = -1;
                rm.msg = "系统错误";
                return rm;
            }
        }

        /// <summary>
        /// 赠送优惠券
        /// </summary>
        public static ReturnModel JuanStockSong(int datas_index, int juanstock_id, string juanstock_member)
        {
            // Moves a coupon from its current owner to juanstock_member without any session check.
            // The coupon must exist, be in status 0 and have a juanstock_memberfrom of zero or
            // less, and the receiver must differ from the owner.
            ReturnModel rm = new ReturnModel();
            Dictionary<string, object> juanstockInfo = DALHelp.SelectKey(datas_index, "juanstock_id", juanstock_id, "db_juanstock", "juanstock_member,juanstock_statu,juanstock_memberfrom,juanstock_store,juanstock_company");
            if (juanstockInfo.Count == 0)
            {
                rm.code = -1;
                rm.msg = "领取失败，优惠券不存在" + juanstock_id.ToString();
                return rm;
            }
            if (Convert.ToInt16(juanstockInfo["juanstock_statu"]) != 0)
            {
                rm.code = -1;
                rm.msg = "领取失败，优惠券已经使用";
                return rm;
            }
            // The update below writes the giver's id into juanstock_memberfrom, so when that id is
            // positive this check refuses any second transfer of the same coupon.
            if (Convert.ToInt32(juanstockInfo["juanstock_memberfrom"]) > 0)
            {
                rm.code = -1;
                rm.msg = "领取失败，优惠券已被领取";
                return rm;
            }

            // Both members are loaded before the self-transfer check; either lookup may come back
            // empty, in which case its cache update below is skipped while the database counters
            // still change.
            Dictionary<string, object> memberInfo = MemberDao.MemberLoginById(datas_index, juanstock_member, true);
            Dictionary<string, object> oldmemberInfo = MemberDao.MemberLoginById(datas_index, juanstockInfo["juanstock_member"].ToString(), true);
            // Giving a coupon to its own owner is refused before any write; the ids are compared
            // as strings.
            if (juanstockInfo["juanstock_member"].ToString() == juanstock_member)
            {
                rm.code = -1;
                rm.msg = "领取失败，您是优惠券发出者";
                return rm;
            }
            TSHelper helper = new TSHelper(datas_index);
            try
            {
                // juanstock_memberfrom records the giver and juanstock_member the receiver; with
                // the two counter updates this keeps each member's member_juannumber moving with
                // the coupon.
                helper.Update(new Dictionary<string, object> {
                    { "juanstock_id", juanstock_id},
                    { "juanstock_memberfrom",juanstockInfo["juanstock_member"]},
                    { "juanstock_member",juanstock_member}
                    }, "db_juanstock", "juanstock_id");
                // Giver minus one and receiver plus one, both in the same transaction as the row
                // update.
                helper.ExecuteNonQuery("update db_member set member_juannumber=member_juannumber-1 where member_id=@member_id",
                   DBHelper.CreateParameter("member_id", DbType.Int32, juanstockInfo["juanstock_member"])
                   );
                helper.ExecuteNonQuery("update db_member set member_juannumber=member_juannumber+1 where member_id=@member_id",
                   DBHelper.CreateParameter("member_id", DbType.Int32, juanstock_member)
                   );
                helper.TSCommit();
                string membercode1 = "";
                string membercode2 = "";
                // membercode1 is the receiver's code and membercode2 the giver's, used only in the
                // log text; an empty lookup leaves its code blank.
                if (memberInfo.Count > 0)
                {
                    membercode1 = memberInfo["member_code"].ToString();
                    memberInfo["member_juannumber"] = Convert.ToDecimal(memberInfo["member_juannumber"]) + 1;
                    Utils.SetCache("member_" + datas_index.ToString() + "_" + memberInfo["member_id"].ToString(), memberInfo);
                }
                if (oldmemberInfo.Count > 0)
                {
                    membercode2 = oldmemberInfo["member_code"].ToString();
                    oldmemberInfo["member_juannumber"] = Convert.ToDecimal(oldmemberInfo["member_juannumber"]) - 1;
                    Utils.SetCache("member_" + datas_index.ToString() + "_" + oldmemberInfo["member_id"].ToString(), oldmemberInfo);
                }

                // There is no operator here, so the log uses login id 0 and the coupon's own
                // juanstock_store as the store.
                LoginBLL.RiziInsert(datas_index, 1, juanstockInfo["juanstock_company"].ToString(), "0", "赠送优惠券 " + membercode2 + "赠送给" + membercode1, "优惠券", juanstockInfo["juanstock_store"].ToString());
                rm.code = 0;
                rm.msg = "优惠券领取成功";
                return rm;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                helper.TSRollback();
                rm.code = -1;
                rm.msg = "系统错误";
                return rm;
            }
        }
    }
}
