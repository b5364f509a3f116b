/*
 * Updates `db_yuding` rows in bulk while keeping the `member_yudingren` and `member_yudingmoney`
 * totals in `db_member` in step. It also builds a parameterized condition from a filter dictionary
 * and runs paged or unpaged joined queries over `db_yuding`. `YudingWhere` is the shared piece:
 * `YudingPage` and `YudingSelect` pass their `whereObj` to it, then hand the resulting clause text
 * and parameter list to `PageHelp` or `DALHelp.SelectBy`. Each public method runs
 * `BLLBase.CheckUserAuthorization` only when `sessionid` is non-empty, and returns early with that
 * check's result when its code is not 0. `YudingUpdates` writes both tables through one
 * `TSHelper`, commits after both `Updates` calls, and rolls back in its catch block.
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
    public partial class YudingBLL
    {
        /// <summary>
        /// Applies a batch of partial row updates to `db_yuding`. Each dictionary maps column names
        /// to values and carries `yuding_id` as the key. Member totals are recomputed for rows that
        /// name a member and have `yuding_isokmoney` 1. Returns code 0 on success, code -1 when an
        /// exception is caught, or the authorization result when that check's code is not 0. The
        /// dictionaries in `list` are mutated: helper keys are removed from them before they are
        /// written.
        /// </summary>
        public static ReturnModel YudingUpdates(int datas_index, List<Dictionary<string, object>> list, string sessionid)
        {
            ReturnModel rm = new ReturnModel();
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            // An empty `sessionid` skips the authorization check; `loginInfo` then stays an empty
            // dictionary, which later prevents the log entry from being written.
            if (sessionid != "")
            {
                BLLBase bll = new BLLBase(datas_index);
                rm = bll.CheckUserAuthorization(sessionid);
                loginInfo = bll.loginInfo;
                if (rm.code != 0)
                {
                    return rm;
                }
            }
            // A `yuding_statu` of `"6"` is removed from that row's update, so the stored status of
            // that row is not changed by this call; any other status value is written as given.
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].ContainsKey("yuding_statu") && list[i]["yuding_statu"].ToString() == "6")
                {
                    list[i].Remove("yuding_statu");
                }
            }
            // Created before the try block so that the catch block can roll back the same
            // transaction that the updates ran in.
            TSHelper th = new TSHelper(datas_index);
            try
            {
                // Collects one partial `db_member` row per qualifying input row; two input rows
                // naming the same member produce two separate entries here.
                List<Dictionary<string, object>> member_list = new List<Dictionary<string, object>>();
                foreach (Dictionary<string, object> o in list)
                {
                    // These four values are read from the row and then removed, so they steer the
                    // member arithmetic but are never sent as `db_yuding` columns. When a key is
                    // absent the defaults are `"0"`, 0, 0 and 0.
                    string yuding_member = "0";
                    decimal yuding_moneyold = 0;
                    int yuding_renshuold = 0;
                    int yuding_isokmoney = 0;
                    if (o.ContainsKey("yuding_member"))
                    {
                        yuding_member = o["yuding_member"].ToString();
                        o.Remove("yuding_member");
                    }
                    if (o.ContainsKey("yuding_moneyold"))
                    {
                        yuding_moneyold = Convert.ToDecimal(o["yuding_moneyold"]);
                        o.Remove("yuding_moneyold");
                    }
                    if (o.ContainsKey("yuding_renshuold"))
                    {
                        yuding_renshuold = Convert.ToInt32(o["yuding_renshuold"]);
                        o.Remove("yuding_renshuold");
                    }
                    if (o.ContainsKey("yuding_isokmoney"))
                    {
                        // A value that cannot be converted throws, which lands in the catch block
                        // and rolls back the whole batch.
                        yuding_isokmoney = Convert.ToInt16(o["yuding_isokmoney"]);
                        o.Remove("yuding_isokmoney");
                    }
                    // Only rows tied to a member (`yuding_member` other than `"0"`) and flagged
                    // with `yuding_isokmoney` 1 change member totals; all other rows update
                    // `db_yuding` alone.
                    if (yuding_member != "0" && yuding_isokmoney == 1)
                    {
                        Dictionary<string, object> m = MemberDao.MemberLoginById(datas_index, yuding_member, true);
                        // When the lookup returns an empty dictionary, this row leaves member
                        // totals and the cache untouched.
                        if (m.Count > 0)
                        {
                            // Totals move by the difference between the new and old values. For
                            // example, `member_yudingren` 20 with `yuding_renshu` 8 and
                            // `yuding_renshuold` 5 gives 20 + 8 - 5 = 23. The row must contain
                            // `yuding_renshu`; a missing key throws `KeyNotFoundException` and the
                            // batch rolls back.
                            m["member_yudingren"] = Convert.ToInt32(m["member_yudingren"]) + Convert.ToInt32(o["yuding_renshu"]) - yuding_renshuold;
                            // Same delta rule for money: 1000 + 300 (`yuding_money`) - 200
                            // (`yuding_moneyold`) = 1100. The row must contain `yuding_money`.
                            m["member_yudingmoney"] = Convert.ToDecimal(m["member_yudingmoney"]) + Convert.ToDecimal(o["yuding_money"]) - yuding_moneyold;
                            // The cache entry is replaced here, inside the loop and before the
                            // commit further down; the catch block does not touch the cache.
                            Utils.SetCache("member_" + datas_index.ToString() + "_" + yuding_member, m);
                            // Only the key and the two recomputed totals go into this row, so the
                            // `db_member` update writes just those two columns.
                            Dictionary<string, object> member_o = new Dictionary<string, object>();
                            member_o["member_id"] = yuding_member;
                            member_o["member_yudingren"] = m["member_yudingren"];
                            member_o["member_yudingmoney"] = m["member_yudingmoney"];
                            member_list.Add(member_o);
                        }
                    }
                }
                // Both updates share one transaction: `db_yuding` keyed on `yuding_id` first, then
                // `db_member` keyed on `member_id`. `member_list` is passed even when it is empty.
                th.Updates(list, "db_yuding", "yuding_id");
                th.Updates(member_list, "db_member", "member_id");
                th.TSCommit();

                // The log entry is written after the commit, once per batch. It is written only
                // when there was a session with populated login info and the first row carries
                // `yuding_money`.
                if (sessionid != "" && loginInfo != null && loginInfo.Count > 0 && list.Count > 0 && list[0].ContainsKey("yuding_money"))
                {
                    // The company is looked up from the first row's `yuding_id` only, so the whole
                    // batch is logged under that row's `yuding_company`.
                    Dictionary<string, object> yuding = DALHelp.SelectKey(datas_index, "yuding_id", list[0]["yuding_id"].ToString(), "db_yuding with (nolock)", "yuding_company");
                    LoginBLL.RiziInsert(datas_index, 1, yuding["yuding_company"].ToString(), loginInfo["login_id"].ToString(), "批量修改消费金额", "财务", loginInfo["login_store1"].ToString());
                }
                rm.code = 0;
                rm.msg = "操作成功";
                return rm;
            }
            catch (Exception e)
            {
                // The full exception text goes to the system log, the transaction is rolled back,
                // and the caller receives code -1 with a generic message.
                Log.WriteSysLog(e.ToString());
                th.TSRollback();
                rm.code = -1;
                rm.msg = "系统错误";
                return rm;
            }
        }

        /// <summary>
        /// Turns a filter dictionary into a SQL condition string plus a matching parameter list,
        /// held together in a `WhereModel`. Each recognized key with a non-empty value appends one
        /// `" and ..."` fragment. Values travel as parameters, except for a few keys whose values
        /// select fixed fragments. Unrecognized keys are ignored. When `type` is `"1"`,
        /// `whereObj["startdate"]` is overwritten in place.
        /// </summary>
        public static WhereModel YudingWhere(Dictionary<string, object> whereObj)
        {
            WhereModel wm = new WhereModel();
            StringBuilder sbf = new StringBuilder();
            // Becomes true only for a company filter, a member filter, or an equality store
            // filter. If none of these is present, `" and 1=2"` is appended and the query matches
            // no rows.
            bool havedb = false;
            // With `type` `"1"`, a blank `startdate` or one before today is raised to today. This
            // branch reads `whereObj["startdate"]` directly, so that key must exist whenever
            // `type` is `"1"`.
            if (whereObj.ContainsKey("type") && whereObj["type"].ToString() == "1")
            {
                // Today is compared at midnight, because the `yyyy-MM-dd` string converts back to
                // a date with no time. A `startdate` of yesterday is therefore replaced with
                // today's date string.
                if (whereObj["startdate"].ToString() == "" || Convert.ToDateTime(whereObj["startdate"]) < Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd")))
                {
                    whereObj["startdate"] = DateTime.Now.ToString("yyyy-MM-dd");
                }
            }
            if (whereObj.ContainsKey("yuding_date") && whereObj["yuding_date"].ToString() != "")
            {
                sbf.Append(" and yuding_date=@yuding_date");
                wm.para.Add(DBHelper.CreateParameter("yuding_date", DbType.DateTime, whereObj["yuding_date"]));
            }
            if (whereObj.ContainsKey("yuding_datedayu") && whereObj["yuding_datedayu"].ToString() != "")
            {
                sbf.Append(" and yuding_date>=@yuding_datedayu");
                wm.para.Add(DBHelper.CreateParameter("yuding_datedayu", DbType.DateTime, whereObj["yuding_datedayu"]));
            }
            // `datefield` chooses which date column `startdate` and `enddate` bound, and defaults
            // to `yuding_date`. Only four column names are recognized; any other value appends `"
            // and 1=2"` instead of placing the text into the SQL.
            string datefield = "yuding_date";
            if (whereObj.ContainsKey("datefield") && whereObj["datefield"].ToString() != "")
            {
                datefield = whereObj["datefield"].ToString();
            }
            if (whereObj.ContainsKey("startdate") && whereObj["startdate"].ToString() != "")
            {
                if (datefield == "yuding_date")
                {
                    sbf.Append(" and yuding_date>=@startdate");
                }
                else if (datefield == "yuding_adddate")
                {
                    sbf.Append(" and yuding_adddate>=@startdate");
                }
                else if (datefield == "yuding_moneyddate")
                {
                    sbf.Append(" and yuding_moneyddate>=@startdate");
                }
                else if (datefield == "yuding_moneydbackdate")
                {
                    sbf.Append(" and yuding_moneydbackdate>=@startdate");
                }
                else
                {
                    sbf.Append(" and 1=2");
                }
                // The parameter is added in every branch, including the `1=2` one, so `@startdate`
                // is always supplied once its key is present.
                wm.para.Add(DBHelper.CreateParameter("startdate", DbType.DateTime, whereObj["startdate"]));
            }
            if (whereObj.ContainsKey("enddate") && whereObj["enddate"].ToString() != "")
            {
                if (datefield == "yuding_date")
                {
                    sbf.Append(" and yuding_date<=@enddate");
                }
                else if (datefield == "yuding_adddate")
                {
                    sbf.Append(" and yuding_adddate<=@enddate");
                }
                else if (datefield == "yuding_moneyddate")
                {
                    sbf.Append(" and yuding_moneyddate<=@enddate");
                }
                else if (datefield == "yuding_moneydbackdate")
                {
                    sbf.Append(" and yuding_moneydbackdate<=@enddate");
                }
                else
                {
                    sbf.Append(" and 1=2");
                }
                // As with `startdate`, `@enddate` is added regardless of which branch was taken.
                // Both bounds are inclusive.
                wm.para.Add(DBHelper.CreateParameter("enddate", DbType.DateTime, whereObj["enddate"]));
            }
            // One of the three filters that set `havedb`.
            if (whereObj.ContainsKey("yuding_company") && whereObj["yuding_company"].ToString() != "")
            {
                sbf.Append(" and yuding_company=@yuding_company");
                wm.para.Add(DBHelper.CreateParameter("yuding_company", DbType.Int32, whereObj["yuding_company"]));
                havedb = true;
            }
            if (whereObj.ContainsKey("yuding_member") && whereObj["yuding_member"].ToString() != "")
            {
                sbf.Append(" and yuding_member=@yuding_member");
                wm.para.Add(DBHelper.CreateParameter("yuding_member", DbType.Int32, whereObj["yuding_member"]));
                havedb = true;
            }
            // `"yes"` keeps rows with a member and `"no"` keeps rows without one; any other value
            // adds nothing.
            if (whereObj.ContainsKey("memberhave") && whereObj["memberhave"].ToString() != "")
            {
                if (whereObj["memberhave"].ToString() == "yes")
                {
                    sbf.Append(" and yuding_member>0");
                }
                else if (whereObj["memberhave"].ToString() == "no")
                {
                    sbf.Append(" and yuding_member=0");
                }
            }
            // With `iswaidian` `"2"`, the filter is inverted to exclude the given store, and it
            // does not set `havedb`. A company or member filter is then still needed for any rows
            // to match.
            if (whereObj.ContainsKey("yuding_store") && whereObj["yuding_store"].ToString() != "")
            {
                if (whereObj.ContainsKey("iswaidian") && whereObj["iswaidian"].ToString() == "2")
                {
                    sbf.Append(" and yuding_store<>@yuding_store");
                }
                else
                {
                    sbf.Append(" and yuding_store=@yuding_store");
                    havedb = true;
                }
                wm.para.Add(DBHelper.CreateParameter("yuding_store", DbType.Int32, whereObj["yuding_store"]));
            }
            if (whereObj.ContainsKey("area_cate") && whereObj["area_cate"].ToString() != "")
            {
                sbf.Append(" and area_cate=@area_cate");
                wm.para.Add(DBHelper.CreateParameter("area_cate", DbType.Int32, whereObj["area_cate"]));
            }
            if (whereObj.ContainsKey("area_id") && whereObj["area_id"].ToString() != "")
            {
                // Wrapping both sides in commas matches whole list entries only. For example,
                // `area_id` 5 becomes `",5,"`, which is found in `",3,5,"` but not in `",15,"`.
                sbf.Append(" and charindex(@area_id, ','+yuding_areas+',')>0");
                wm.para.Add(DBHelper.CreateParameter("area_id", DbType.String, "," + whereObj["area_id"].ToString() + ","));
            }
            if (whereObj.ContainsKey("yuding_isfenpei") && whereObj["yuding_isfenpei"].ToString() != "")
            {
                sbf.Append(" and yuding_isfenpei=@yuding_isfenpei");
                wm.para.Add(DBHelper.CreateParameter("yuding_isfenpei", DbType.Int16, whereObj["yuding_isfenpei"]));
            }
            if (whereObj.ContainsKey("login_class1") && whereObj["login_class1"].ToString() != "")
            {
                // This condition uses the `db_login1` alias, so it only works with a table list
                // that joins `db_login` under that alias.
                sbf.Append(" and db_login1.login_class=@login_class1");
                wm.para.Add(DBHelper.CreateParameter("login_class1", DbType.Int16, whereObj["login_class1"]));
            }
            if (whereObj.ContainsKey("yuding_login1") && whereObj["yuding_login1"].ToString() != "")
            {
                sbf.Append(" and yuding_login1=@yuding_login1");
                wm.para.Add(DBHelper.CreateParameter("yuding_login1", DbType.Int32, whereObj["yuding_login1"]));
            }
            if (whereObj.ContainsKey("yuding_personw") && whereObj["yuding_personw"].ToString() != "")
            {
                sbf.Append(" and yuding_personw=@yuding_personw");
                wm.para.Add(DBHelper.CreateParameter("yuding_personw", DbType.Int32, whereObj["yuding_personw"]));
            }
            if (whereObj.ContainsKey("yuding_login2") && whereObj["yuding_login2"].ToString() != "")
            {
                sbf.Append(" and yuding_login2=@yuding_login2");
                wm.para.Add(DBHelper.CreateParameter("yuding_login2", DbType.Int32, whereObj["yuding_login2"]));
            }
            if (whereObj.ContainsKey("yuding_login3") && whereObj["yuding_login3"].ToString() != "")
            {
                sbf.Append(" and yuding_login3=@yuding_login3");
                wm.para.Add(DBHelper.CreateParameter("yuding_login3", DbType.Int32, whereObj["yuding_login3"]));
            }
            if (whereObj.ContainsKey("yuding_leixin") && whereObj["yuding_leixin"].ToString() != "")
            {
                // The value is wrapped in commas and searched for in the text formed by
                // `leixin_id` followed by `leixin_path`. This uses the `db_leixin` join, which
                // must be in the caller's table list.
                sbf.Append(" and charindex(@yuding_leixin,','+cast(leixin_id as varchar)+leixin_path)>0");
                wm.para.Add(DBHelper.CreateParameter("yuding_leixin", DbType.String, "," + whereObj["yuding_leixin"].ToString() + ","));
            }
            if (whereObj.ContainsKey("yuding_leixintype") && whereObj["yuding_leixintype"].ToString() != "")
            {
                // `"yanhui"` selects every `yuding_leixintype` above 1 without a parameter; any
                // other value is bound as an `Int16` equality.
                if (whereObj["yuding_leixintype"].ToString() == "yanhui")
                {
                    sbf.Append(" and yuding_leixintype>1");
                }
                else
                {
                    sbf.Append(" and yuding_leixintype=@yuding_leixintype");
                    wm.para.Add(DBHelper.CreateParameter("yuding_leixintype", DbType.Int16, whereObj["yuding_leixintype"]));
                }
            }
            if (whereObj.ContainsKey("yuding_shiduan") && whereObj["yuding_shiduan"].ToString() != "")
            {
                sbf.Append(" and yuding_shiduan=@yuding_shiduan");
                wm.para.Add(DBHelper.CreateParameter("yuding_shiduan", DbType.String, whereObj["yuding_shiduan"]));
            }
            // Unlike the other keys, this filter is skipped only for `"-1"`. An empty string still
            // adds an equality test against `''`.
            if (whereObj.ContainsKey("yuding_dangwei") && whereObj["yuding_dangwei"].ToString() != "-1")
            {
                sbf.Append(" and yuding_dangwei=@yuding_dangwei");
                wm.para.Add(DBHelper.CreateParameter("yuding_dangwei", DbType.String, whereObj["yuding_dangwei"]));
            }
            // Both times are required; the range is half-open. For example, a `starttime` of 10:00
            // and an `endtime` of 12:00 include 10:00 but exclude 12:00.
            if (whereObj.ContainsKey("starttime") && whereObj["starttime"].ToString() != "" && whereObj.ContainsKey("endtime") && whereObj["endtime"].ToString() != "")
            {
                sbf.Append(" and yuding_date2>=@starttime and yuding_date2<@endtime");
                wm.para.Add(DBHelper.CreateParameter("starttime", DbType.DateTime, whereObj["starttime"]));
                wm.para.Add(DBHelper.CreateParameter("endtime", DbType.DateTime, whereObj["endtime"]));
            }
            if (whereObj.ContainsKey("yuding_login") && whereObj["yuding_login"].ToString() != "")
            {
                sbf.Append(" and yuding_login=@yuding_login");
                wm.para.Add(DBHelper.CreateParameter("yuding_login", DbType.Int32, whereObj["yuding_login"]));
            }
            // Keywords map to fixed status ranges. `"all"` keeps statuses above 0 except 9, and
            // `"all1"` and `"all2"` raise the lower bound. `"all7"` keeps statuses 3 to 6 dated
            // before today. The `"moneyd"` variants test `yuding_moneyd` and `yuding_moneydback`.
            // Any other value is bound as a numeric status.
            if (whereObj.ContainsKey("yuding_statu") && whereObj["yuding_statu"].ToString() != "")
            {
                if (whereObj["yuding_statu"].ToString() == "all")
                {
                    sbf.Append(" and yuding_statu>0 and yuding_statu<>9");
                }
                else if (whereObj["yuding_statu"].ToString() == "all1")
                {
                    sbf.Append(" and yuding_statu>1 and yuding_statu<>9");
                }
                else if (whereObj["yuding_statu"].ToString() == "all2")
                {
                    sbf.Append(" and yuding_statu>2 and yuding_statu<>9");
                }
                else if (whereObj["yuding_statu"].ToString() == "all7")
                {
                    // Today's date is written into the SQL text as a `yyyy-MM-dd` literal rather
                    // than as a parameter; the string comes from the server clock, not from
                    // `whereObj`.
                    sbf.Append(" and yuding_statu>2 and yuding_statu<7 and yuding_date<'" + DateTime.Now.ToString("yyyy-MM-dd") + "'");
                }
                else if (whereObj["yuding_statu"].ToString() == "moneyd")
                {
                    sbf.Append(" and yuding_moneyd>0");
                }
                else if (whereObj["yuding_statu"].ToString() == "moneyd1")
                {
                    sbf.Append(" and yuding_moneyd>0 and yuding_moneydback=0");
                }
                else if (whereObj["yuding_statu"].ToString() == "moneyd2")
                {
                    sbf.Append(" and yuding_moneyd>0 and yuding_moneydback>0");
                }
                else
                {
                    sbf.Append(" and yuding_statu=@yuding_statu");
                    wm.para.Add(DBHelper.CreateParameter("yuding_statu", DbType.Int16, whereObj["yuding_statu"]));
                }
            }
            // Works like `memberhave`: `"yes"` keeps non-zero amounts, `"no"` keeps zero, and
            // other values add nothing.
            if (whereObj.ContainsKey("yuding_money") && whereObj["yuding_money"].ToString() != "")
            {
                if (whereObj["yuding_money"].ToString() == "yes")
                {
                    sbf.Append(" and yuding_money>0");
                }
                else if (whereObj["yuding_money"].ToString() == "no")
                {
                    sbf.Append(" and yuding_money=0");
                }
            }
            // `keyfield` is placed directly into the SQL text, so it must consist only of letters,
            // digits, underscores or dots; otherwise `" and 1=2"` is appended. `whereObj` must
            // contain `keyfield` whenever `keyword` is set.
            if (whereObj.ContainsKey("keyword") && whereObj["keyword"].ToString() != "")
            {
                if (!Regex.IsMatch(whereObj["keyfield"].ToString(), "^[A-Za-z0-9_.]+$"))
                {
                    sbf.Append(" and 1=2");
                }
                else if (whereObj["keyfield"].ToString() == "yuding_usertel" || whereObj["keyfield"].ToString() == "yuding_username")
                {
                    sbf.Append(" and charindex(@keyword," + whereObj["keyfield"].ToString() + ")>0");
                }
                else
                {
                    sbf.Append(" and " + whereObj["keyfield"].ToString() + "=@keyword");
                }
                wm.para.Add(DBHelper.CreateParameter("keyword", DbType.String, whereObj["keyword"]));
            }
            // When no `yuding_del` value is given, the filter defaults to rows where `yuding_del`
            // is 0.
            if (whereObj.ContainsKey("yuding_del") && whereObj["yuding_del"].ToString() != "")
            {
                sbf.Append(" and yuding_del=@yuding_del");
                wm.para.Add(DBHelper.CreateParameter("yuding_del", DbType.Int16, whereObj["yuding_del"]));
            }
            else
            {
                sbf.Append(" and yuding_del=0");
            }

            // Applied last, so the guard holds whatever other filters were added.
            if (!havedb)
            {
                sbf.Append(" and 1=2");
            }

            // Replaces the leading `" and"` (4 characters) with `"where"`: `" and yuding_del=0"`
            // becomes `"where yuding_del=0"`. The `yuding_del` step always appends a fragment, so
            // the length always exceeds 5 here.
            if (sbf.Length > 5)
            {
                sbf.Remove(0, 4);
                sbf.Insert(0, "where");
            }
            wm.where = sbf.ToString();
            return wm;
        }
        /// <summary>
        /// Runs one page of the filtered `db_yuding` query through `PageHelp`. It returns the page
        /// rows, total record count and column totals in a `PageModel`. `type` `"api"` swaps in a
        /// shorter join list and field list. `type` `"getarea"` attaches an `areaList` to each row.
        /// `page` and `limit` are passed through to `PageHelp` unchanged.
        /// </summary>
        public static PageModel YudingPage(int datas_index, int page, int limit, Dictionary<string, object> whereObj, string orderStr, string type, string sessionid)
        {
            PageModel rm = new PageModel();
            ReturnModel tsrm = new ReturnModel();
            if (sessionid != "")
            {
                BLLBase bll = new BLLBase(datas_index);
                tsrm = bll.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = bll.loginInfo;
                if (tsrm.code != 0)
                {
                    rm.code = tsrm.code;
                    rm.msg = tsrm.msg;
                    return rm;
                }
            }

            // The clause and parameters come from the shared builder, so every filter rule there,
            // including the `havedb` guard, applies to this page query.
            WhereModel wm = YudingWhere(whereObj);
            // Every lookup table is left-joined, so a row appears even when a referenced login,
            // person, member, store or area row is absent; the joined names are then null.
            string tables = "db_yuding with (nolock) left join db_login with (nolock) on db_login.login_id=yuding_login left join db_login as db_login1 with (nolock) on db_login1.login_id=yuding_login1 left join db_login as db_loginsc with (nolock) on db_loginsc.login_id=yuding_loginsc left join db_login as db_login2 with (nolock) on db_login2.login_id=yuding_login2 left join db_login as db_login3 with (nolock) on db_login3.login_id=yuding_login3 left join db_login as db_logind with (nolock) on db_logind.login_id=yuding_moneydlogin left join db_paytype as db_paytype1 with (nolock) on db_paytype1.paytype_id=yuding_moneydtype left join db_login as db_logindb with (nolock) on db_logindb.login_id=yuding_logindb left join db_login as db_logindback with (nolock) on db_logindback.login_id=yuding_moneydbacklogin left join db_paytype as db_paytype2 with (nolock) on db_paytype2.paytype_id=yuding_moneydbacktype left join db_person as db_personw with (nolock) on db_personw.person_id=yuding_personw left join db_person as db_personly with (nolock) on db_personly.person_id=yuding_laiyuan left join db_leixin with (nolock) on leixin_id=yuding_leixin left join db_member with (nolock) on member_id=yuding_member left join db_memberclass with (nolock) on memberclass_id=member_class left join db_membercate with (nolock) on membercate_id=member_cate left join db_membercate as db_membercate2 with (nolock) on db_membercate2.membercate_id=yuding_membercate left join db_store with (nolock) on store_id=yuding_store left join db_area with (nolock) on area_id=yuding_area left join db_areacate with (nolock) on areacate_id=area_cate";
            // `zuoave` divides money by `yuding_zuoshu` and returns 0 when `yuding_zuoshu` is 0,
            // which avoids a division by zero.
            string pageFields = "yuding_id,yuding_isokmoney,yuding_store,yuding_area,yuding_bianhao,yuding_member,yuding_login,yuding_usertel,yuding_username,yuding_danwei,yuding_sex,yuding_areas,yuding_statu,yuding_checkstatu,yuding_iscai,yuding_iszuo,yuding_adddate,yuding_date,yuding_date2,yuding_ddtime,yuding_shiduan,yuding_shiduans,yuding_dangwei,yuding_zuoshu,yuding_beizuo,yuding_renshu,yuding_renshubz,yuding_canbiao,yuding_leixin,yuding_usersf,yuding_title,yuding_memo,yuding_xihao,yuding_moneydmemo,yuding_caimemo,yuding_checkmemo,yuding_leixintype,yuding_login1,yuding_login2,yuding_login3,yuding_personw,yuding_money,yuding_moneyd,yuding_moneydlogin,yuding_moneydtype,yuding_moneyddate,yuding_moneydbianhao,yuding_moneydback,yuding_moneydbacktype,yuding_moneydbackdate,yuding_logindb,yuding_suretype,yuding_genjinnum,yuding_duixian,yuding_idapi,db_login.login_name,db_login1.login_name as login_name1,db_loginsc.login_name as login_namesc,db_login2.login_name as login_name2,db_login3.login_name as login_name3,db_logind.login_name as login_named,db_paytype1.paytype_name as paytype_name1,db_logindb.login_name as login_namedb,db_logindback.login_name as login_namedback,db_paytype2.paytype_name as paytype_name2,db_personw.person_name as person_namew,db_personly.person_name as person_namely,leixin_name,member_code,member_name,member_sex,member_login,member_loginfp,member_huoyuedu,member_class,memberclass_name,db_membercate.membercate_name,db_membercate2.membercate_name as membercate_name2,store_name,yuding_areastr,yuding_zuoshus,yuding_renshus,yuding_laiyuan,yuding_beizuo2,yuding_beizuo3,yuding_areaold,case when yuding_zuoshu=0 then 0 else yuding_money/yuding_zuoshu end as zuoave,yuding_liucheng,yuding_membercate,yuding_checknum,yuding_smsnum,yuding_areanamels,yuding_isareals,yuding_isfenpei,yuding_yqhmb,yuding_zdgz,area_cate,area_order,areacate_order,areacate_id,areacate_name";
            // Adds `ticheng`: money times `store_ticheng1` percent when money reaches
            // `area_zuoave`, otherwise times `store_ticheng2`. A missing rate counts as 0. For
            // example, 2000 with `area_zuoave` 1500 and `store_ticheng1` 5 gives 2000 * 5 / 100 =
            // 100.
            if (whereObj.ContainsKey("isticheng") && whereObj["isticheng"].ToString() == "1")
            {
                pageFields += ",case when yuding_money>=area_zuoave then yuding_money*isnull(store_ticheng1,0)/100 else yuding_money*isnull(store_ticheng2,0)/100 end as ticheng";
            }
            // The `"api"` type replaces both the table list and the field list outright,
            // discarding any `ticheng` field appended above.
            if (type == "api")
            {
                tables = "db_yuding with (nolock) left join db_login as db_login1 with (nolock) on db_login1.login_id=yuding_login1 left join db_person as db_personw with (nolock) on db_personw.person_id=yuding_personw left join db_person as db_personly with (nolock) on db_personly.person_id=yuding_laiyuan left join db_leixin with (nolock) on leixin_id=yuding_leixin left join db_store with (nolock) on store_id=yuding_store";
                // `yuding_areaapistr` joins the matching `area_nameapi` values, ordered by
                // `area_order` descending then `area_id`. `FOR XML PATH('')` yields `",A,B"`, and
                // `stuff` drops the first character to give `"A,B"`.
                pageFields = "yuding_id,yuding_store,store_appid,yuding_usertel,yuding_username,yuding_danwei,yuding_sex,yuding_statu,yuding_adddate,yuding_date,yuding_date2,yuding_shiduan,yuding_dangwei,yuding_zuoshu,yuding_renshu,yuding_money,yuding_moneyd,yuding_idapi,db_login1.login_name as login_name1,db_personw.person_name as person_namew,db_personly.person_name as person_namely,leixin_name,yuding_areastr,stuff((select ','+area_nameapi from db_area with (nolock) where charindex(',' + cast(area_id as varchar) + ',',',' + yuding_areas + ',')>0 order by area_order desc,area_id for xml path('')),1,1,'') as yuding_areaapistr";
            }
            string tablesPK = "yuding_id";
            string orderByp = "";
            // Each entry names a result column; its value comes back in `th.SumInfo` under the
            // same key, and the formatting below reads those keys.
            Dictionary<string, string> sumObj = new Dictionary<string, string>();
            sumObj.Add("yuding_moneyd", "yuding_moneyd");
            sumObj.Add("yuding_money", "yuding_money");
            sumObj.Add("yuding_zuoshu", "yuding_zuoshu");
            sumObj.Add("yuding_renshu", "yuding_renshu");
            if (whereObj.ContainsKey("isticheng") && whereObj["isticheng"].ToString() == "1")
            {
                sumObj.Add("ticheng", "ticheng");
            }
            // `PageIndex` and `PageSize` must be set before `PageSelectBy`, which reads them; the
            // page index is read back afterwards into the result.
            PageHelp th = new PageHelp(datas_index);
            th.PageIndex = page;
            th.PageSize = limit;
            th.PageSelectBy(wm.where, tables, pageFields, orderStr, sumObj, tablesPK, orderByp, wm.para.ToArray());

            // `SumInfo` is cast to a dictionary and its values are rewritten as strings: money
            // with two decimals and counts with none, so a sum of 12.5 seats becomes `"13"`.
            var yuding = (Dictionary<string, object>)th.SumInfo;
            yuding["yuding_moneyd"] = Convert.ToDecimal(yuding["yuding_moneyd"]).ToString("F2");
            yuding["yuding_money"] = Convert.ToDecimal(yuding["yuding_money"]).ToString("F2");
            yuding["yuding_zuoshu"] = Convert.ToDecimal(yuding["yuding_zuoshu"]).ToString("F0");
            yuding["yuding_renshu"] = Convert.ToDecimal(yuding["yuding_renshu"]).ToString("F0");

            rm.code = 0;
            rm.msg = "";
            rm.page = th.PageIndex;
            rm.count = th.RecordCount;
            rm.list = th.rows;
            rm.data = th.SumInfo;

            // `"getarea"` runs one extra query per row, matching that row's comma-separated
            // `yuding_areas` with the same comma wrapping as the area filter. It stores the
            // matched areas under `areaList`.
            if (type == "getarea")
            {
                var rows = (List<Dictionary<string, object>>)rm.list;
                for (int i = 0; i < rows.Count; i++)
                {
                    List<Dictionary<string, object>> areaList = DALHelp.Selects(datas_index, "select area_id,area_name,area_type,area_iscate,areacate_id,areacate_name from db_area with (nolock) left join db_areacate with (nolock) on areacate_id=area_cate where charindex(',' + cast(area_id as varchar) + ',',',' + @yuding_areas + ',')>0", new IDbDataParameter[] { DBHelper.CreateParameter("yuding_areas", DbType.String, rows[i]["yuding_areas"]) });
                    rows[i].Add("areaList", areaList);
                }
            }
            return rm;
        }

        /// <summary>
        /// Runs the same filtered query as `YudingPage`, but unpaged and without totals, returning
        /// every matching row in `rm.list`. It supports `"getarea"` like `YudingPage`, plus a
        /// `"shitouexcel"` type that reads raw `db_yuding` columns.
        /// </summary>
        public static ReturnModel YudingSelect(int datas_index, Dictionary<string, object> whereObj, string orderStr , string type, string sessionid)
        {
            ReturnModel rm = new ReturnModel();
            if (sessionid != "")
            {
                BLLBase bll = new BLLBase(datas_index);
                rm = bll.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = bll.loginInfo;
                if (rm.code != 0)
                {
                    return rm;
                }
            }

            // An `enddate` of the literal text `"NaN-NaN-NaN"` is rejected with code -1 before any
            // SQL is built.
            if (whereObj.ContainsKey("enddate") && whereObj["enddate"].ToString() == "NaN-NaN-NaN")
            {
                rm.code = -1;
                rm.msg = "查询日期不正确";
                return rm;
            }
            WhereModel wm = YudingWhere(whereObj);
            string tables = "db_yuding with (nolock) left join db_login with (nolock) on db_login.login_id=yuding_login left join db_login as db_login1 with (nolock) on db_login1.login_id=yuding_login1 left join db_login as db_loginsc with (nolock) on db_loginsc.login_id=yuding_loginsc left join db_login as db_login2 with (nolock) on db_login2.login_id=yuding_login2 left join db_login as db_login3 with (nolock) on db_login3.login_id=yuding_login3 left join db_login as db_logind with (nolock) on db_logind.login_id=yuding_moneydlogin left join db_paytype as db_paytype1 with (nolock) on db_paytype1.paytype_id=yuding_moneydtype left join db_login as db_logindb with (nolock) on db_logindb.login_id=yuding_logindb left join db_login as db_logindback with (nolock) on db_logindback.login_id=yuding_moneydbacklogin left join db_paytype as db_paytype2 with (nolock) on db_paytype2.paytype_id=yuding_moneydbacktype left join db_person as db_personw with (nolock) on db_personw.person_id=yuding_personw left join db_person as db_personly with (nolock) on db_personly.person_id=yuding_laiyuan left join db_leixin with (nolock) on leixin_id=yuding_leixin left join db_member with (nolock) on member_id=yuding_member left join db_memberclass with (nolock) on memberclass_id=member_class left join db_membercate with (nolock) on membercate_id=member_cate left join db_membercate as db_membercate2 with (nolock) on db_membercate2.membercate_id=yuding_membercate left join db_store with (nolock) on store_id=yuding_store left join db_area with (nolock) on area_id=yuding_area left join db_areacate with (nolock) on areacate_id=area_cate";
            string pageFields = "yuding_id,yuding_isokmoney,yuding_store,yuding_area,yuding_bianhao,yuding_member,yuding_login,yuding_usertel,yuding_username,yuding_danwei,yuding_sex,yuding_areas,yuding_statu,yuding_checkstatu,yuding_iscai,yuding_iszuo,yuding_adddate,yuding_date,yuding_date2,yuding_ddtime,yuding_shiduan,yuding_shiduans,yuding_dangwei,yuding_zuoshu,yuding_beizuo,yuding_renshu,yuding_renshubz,yuding_canbiao,yuding_leixin,yuding_usersf,yuding_title,yuding_memo,yuding_xihao,yuding_moneydmemo,yuding_caimemo,yuding_checkmemo,yuding_leixintype,yuding_login1,yuding_login2,yuding_login3,yuding_personw,yuding_money,yuding_moneyd,yuding_moneydlogin,yuding_moneydtype,yuding_moneyddate,yuding_moneydbianhao,yuding_moneydback,yuding_moneydbacktype,yuding_moneydbackdate,yuding_logindb,yuding_suretype,yuding_genjinnum,yuding_duixian,yuding_idapi,db_login.login_name,db_login1.login_name as login_name1,db_loginsc.login_name as login_namesc,db_login2.login_name as login_name2,db_login3.login_name as login_name3,db_logind.login_name as login_named,db_paytype1.paytype_name as paytype_name1,db_logindb.login_name as login_namedb,db_logindback.login_name as login_namedback,db_paytype2.paytype_name as paytype_name2,db_personw.person_name as person_namew,db_personly.person_name as person_namely,leixin_name,member_code,member_name,member_sex,member_login,member_loginfp,member_huoyuedu,member_class,memberclass_name,db_membercate.membercate_name,db_membercate2.membercate_name as membercate_name2,store_name,yuding_zuoshus,yuding_renshus,yuding_laiyuan,yuding_beizuo2,yuding_beizuo3,yuding_areaold,case when yuding_zuoshu=0 then 0 else yuding_money/yuding_zuoshu end as zuoave,yuding_liucheng,yuding_membercate,yuding_checknum,yuding_smsnum,yuding_areanamels,yuding_isareals,yuding_isfenpei,yuding_yqhmb,yuding_zdgz,area_cate,area_order,areacate_order,areacate_id,areacate_name,yuding_areastr";
            if (whereObj.ContainsKey("isticheng") && whereObj["isticheng"].ToString() == "1")
            {
                pageFields += ",case when yuding_money>=area_zuoave then yuding_money*isnull(store_ticheng1,0)/100 else yuding_money*isnull(store_ticheng2,0)/100 end as ticheng";
            }

            // `"shitouexcel"` reads only `db_yuding` with all its columns. Filters that name
            // joined columns, such as `area_cate`, `db_login1.login_class` or `leixin_path`, then
            // refer to tables outside this list.
            if (type == "shitouexcel")
            {
                tables = "db_yuding with (nolock)";
                pageFields = "*";
            }

            // `orderStr` is passed straight through as the ordering.
            rm.list = DALHelp.SelectBy(datas_index, wm.where, tables, pageFields, orderStr, wm.para.ToArray());

            // Same per-row area lookup as in `YudingPage`. Under `"shitouexcel"` it still works,
            // because `yuding_areas` is among the selected columns.
            if (type == "getarea")
            {
                var rows = (List<Dictionary<string, object>>)rm.list;
                for (int i = 0; i < rows.Count; i++)
                {
                    List<Dictionary<string, object>> areaList = DALHelp.Selects(datas_index, "select area_id,area_name,area_type,area_iscate,areacate_id,areacate_name from db_area with (nolock) left join db_areacate with (nolock) on areacate_id=area_cate where charindex(',' + cast(area_id as varchar) + ',',',' + @yuding_areas + ',')>0", new IDbDataParameter[] { DBHelper.CreateParameter("yuding_areas", DbType.String, rows[i]["yuding_areas"]) });
                    rows[i].Add("areaList", areaList);
                }
            }
            rm.code = 0;
            rm.msg = "";
            return rm;
        }

    }
}
