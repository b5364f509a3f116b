using CyriFen;
using Sms;
using SqlDao;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace BLL
{
    /// <summary>
    /// Holds only static methods and no fields, so calls share no state; every method reaches the
    /// database through datas_index, which picks the connection entry in DBHelper.DBNList or is
    /// passed on to the helper classes.
    /// </summary>
    public class ActiveBLL
    {
        /// <summary>
        /// 检查字段名，只允许列名
        /// </summary>
        /// <param name="field"></param>
        /// <returns></returns>
        private static string SafeField(object field)
        {
            // A null field becomes an empty string, which fails the pattern below and so falls
            // through to the literal fallback.
            string name = field == null ? "" : field.ToString();
            // Accepts an identifier that starts with a letter or underscore and continues with
            // letters, digits, underscores or dots. For example "member_name" and
            // "db_member.member_name" pass, but anything with a space, quote, comma or parenthesis
            // fails. The returned text is spliced into SQL, so this pattern is the only check on
            // the column name that callers send in keyfield.
            if (Regex.IsMatch(name, "^[A-Za-z_][A-Za-z0-9_\\.]*$"))
            {
                return name;
            }
            // Returns an SQL empty-string literal instead of the rejected name, so the spliced
            // clause stays valid SQL. charindex of a non-empty keyword in '' is 0, so a rejected
            // keyfield matches no rows.
            return "''";
        }

        /// <summary>
        /// 检查比较符号
        /// </summary>
        /// <param name="symbol"></param>
        /// <returns></returns>
        private static bool IsCompareSymbol(string symbol)
        {
            // GroupMemberWhere splices value1 into SQL only when this returns true and uses "="
            // otherwise, so only these five operator strings can reach the statement from that
            // input.
            return symbol == "<=" || symbol == "<" || symbol == ">=" || symbol == ">" || symbol == "=";
        }

        #region 优惠券

        /// <summary>
        /// 查询条件构建
        /// </summary>
        /// <param name="whereObj"></param>
        /// <returns></returns>
        public static WhereModel JuanWhere(Dictionary<string, object> whereObj)
        {
            // WhereModel carries the finished WHERE text in where and its parameters in para;
            // every clause below adds its SQL and matching parameter together so names and values
            // stay paired.
            WhereModel wm = new WhereModel();
            StringBuilder whereStr = new StringBuilder();

            // Each filter applies only when its key is present and its value's text is non-empty,
            // so an empty string from a form means "no filter" rather than "match empty".
            if (whereObj.ContainsKey("juan_company") && whereObj["juan_company"].ToString() != "")
            {
                whereStr.Append(" and juan_company=@juan_company");

                wm.para.Add(DBHelper.CreateParameter("juan_company", DbType.Int32, whereObj["juan_company"]));
            }
            if (whereObj.ContainsKey("juan_store") && whereObj["juan_store"].ToString() != "")
            {
                // Rows whose juan_store is 0 also match, so asking for one store returns that
                // store's coupons plus those stored with store 0.
                whereStr.Append(" and (juan_store=@juan_store or juan_store=0)");

                wm.para.Add(DBHelper.CreateParameter("juan_store", DbType.Int32, whereObj["juan_store"]));
            }
            if (whereObj.ContainsKey("juan_isok") && whereObj["juan_isok"].ToString() != "")
            {
                whereStr.Append(" and juan_isok=@juan_isok");

                wm.para.Add(DBHelper.CreateParameter("juan_isok", DbType.Int16, whereObj["juan_isok"]));
            }
            if (whereObj.ContainsKey("juan_ispos") && whereObj["juan_ispos"].ToString() != "")
            {
                whereStr.Append(" and juan_ispos=@juan_ispos");

                wm.para.Add(DBHelper.CreateParameter("juan_ispos", DbType.Int16, whereObj["juan_ispos"]));
            }
            if (whereObj.ContainsKey("keyword") && whereObj["keyword"].ToString() != "")
            {
                // keyword is a substring search (charindex > 0) over the column named by keyfield.
                // A caller that sends keyword must also send keyfield, because the dictionary
                // indexer throws when that key is missing.
                whereStr.Append(" and charindex(@keyword," + SafeField(whereObj["keyfield"]) + ")>0");

                wm.para.Add(DBHelper.CreateParameter("keyword", DbType.String, whereObj["keyword"]));
            }

            // Every clause starts with " and"; when at least one clause was added, the first four
            // characters are cut and "where" is put in front. Example: " and juan_isok=@juan_isok"
            // becomes "where juan_isok=@juan_isok". With no filters the string stays empty and no
            // WHERE is emitted.
            if (whereStr.Length > 5)
            {
                whereStr.Remove(0, 4);
                whereStr.Insert(0, "where");
            }

            wm.where = whereStr.ToString();

            return wm;
        }

        /// <summary>
        /// 查询分页记录
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="page"></param>
        /// <param name="limit"></param>
        /// <param name="whereObj"></param>
        /// <param name="orderStr"></param>
        /// <param name="sessionid"></param>
        /// <returns></returns>
        public static PageModel JuanPage(int datas_index, int page, int limit, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            // PageModel is the paged result; rm only carries authorisation results that are copied
            // into pm on failure.
            PageModel pm = new PageModel();
            ReturnModel rm = new ReturnModel();

            // An empty sessionid skips the user check, so callers without a session can still read
            // coupons; any other value must pass CheckUserAuthorization.
            if (sessionid != "")
            {
                BLLBase bll = new BLLBase(datas_index);
                rm = bll.CheckUserAuthorization(sessionid);
                Dictionary<string, object> infoDic = bll.loginInfo;
                if (rm.code != 0)
                {
                    pm.code = rm.code;
                    pm.msg = rm.msg;
                    return pm;
                }
            }

            // When appid is given the company is resolved from it. After the check, appid is taken
            // out and juan_company is set to the authorised company_id, so the company filter
            // comes from the appid. This changes the caller's dictionary.
            if (whereObj.ContainsKey("appid"))
            {
                BLLBase bll = new BLLBase(datas_index);
                rm = bll.CheckCompanyAuthorization(whereObj["appid"].ToString(), "");
                Dictionary<string, object> info = bll.companyInfo;
                if (rm.code != 0)
                {
                    pm.code = rm.code;
                    pm.msg = rm.msg;
                    return pm;
                }

                whereObj.Remove("appid");
                // Overwrites any juan_company the caller sent, so an appid caller only sees its
                // own company's coupons.
                whereObj["juan_company"] = info["company_id"];
            }

            WhereModel wm = JuanWhere(whereObj);

            // Left joins keep coupons whose company or store row is missing; company_pinpai and
            // store_name then come back null.
            string tables = "db_juan with (nolock) left join db_company with (nolock) on company_id=juan_company left join db_store with (nolock) on store_id=juan_store";

            string fields = "juan_id, juan_company, juan_name, juan_money, juan_moneyif, juan_memo, juan_isok, juan_goods, juan_starttime, juan_endtime, juan_weekstart,juan_weekend,juan_ispos,juan_store,company_pinpai,store_name";

            string key = "juan_id";
            string keyOrder = "";
            Dictionary<string, string> sumObj = new Dictionary<string, string>();

            // PageHelp is set up with page number and size; after PageSelectBy the results are
            // read from its PageIndex, RecordCount, rows and SumInfo. An empty sumObj and keyOrder
            // are passed.
            PageHelp ph = new PageHelp(datas_index)
            {
                PageIndex = page,
                PageSize = limit
            };
            ph.PageSelectBy(wm.where, tables, fields, orderStr, sumObj, key, keyOrder, wm.para.ToArray());

            pm.code = 0;
            pm.msg = "";
            // The page number is read back from PageHelp after the query rather than copied from
            // the argument.
            pm.page = ph.PageIndex;
            pm.count = ph.RecordCount;
            pm.list = ph.rows;
            pm.data = ph.SumInfo;

            return pm;
        }

        /// <summary>
        /// 查询记录
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="whereObj"></param>
        /// <param name="orderStr"></param>
        /// <param name="sessionid"></param>
        /// <returns></returns>
        public static ReturnModel JuanSelect(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            // Same flow as JuanPage but returns every matching row through DALHelp.SelectBy in
            // rm.list, with no paging.
            ReturnModel rm = new ReturnModel();

            if (sessionid != "")
            {
                BLLBase bll = new BLLBase(datas_index);
                rm = bll.CheckUserAuthorization(sessionid);
                Dictionary<string, object> infoDic = bll.loginInfo;
                if (rm.code != 0)
                {
                    return rm;
                }
            }

            if (whereObj.ContainsKey("appid"))
            {
                BLLBase bll = new BLLBase(datas_index);
                rm = bll.CheckCompanyAuthorization(whereObj["appid"].ToString(), "");
                Dictionary<string, object> info = bll.companyInfo;
                if (rm.code != 0)
                {
                    return rm;
                }

                whereObj.Remove("appid");
                whereObj["juan_company"] = info["company_id"];
            }

            WhereModel wm = JuanWhere(whereObj);

            string tables = "db_juan with (nolock) left join db_company with (nolock) on company_id=juan_company left join db_store with (nolock) on store_id=juan_store";
            string fields = "juan_id, juan_company, juan_name, juan_money, juan_moneyif, juan_memo, juan_isok, juan_goods, juan_starttime, juan_endtime, juan_weekstart,juan_weekend,juan_ispos,juan_store,company_pinpai,store_name";

            // orderStr is passed through as given; the WHERE text and parameters come from
            // JuanWhere.
            rm.list = DALHelp.SelectBy(datas_index, wm.where, tables, fields, orderStr, wm.para.ToArray());

            rm.code = 0;
            rm.msg = "";

            return rm;
        }

        /// <summary>
        /// 查询一条记录
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="juan_id"></param>
        /// <returns></returns>
        public static ReturnModel JuanOne(int datas_index, int juan_id)
        {
            // No session check here; the row is read with every db_juan column and returned in
            // rm.data.
            ReturnModel rm = new ReturnModel();

            rm.code = 0;
            rm.msg = "";
            rm.data = BLLHelp.SelectKey(datas_index, "juan_id", juan_id, "db_juan with (nolock)", "db_juan.*");

            return rm;
        }

        /// <summary>
        /// 添加优惠券
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="info"></param>
        /// <param name="sessionid"></param>
        /// <returns></returns>
        public static ReturnModel JuanInsert(int datas_index, Dictionary<string, object> info, string sessionid)
        {
            // Unlike the read methods, an empty sessionid is not skipped here, so a write always
            // needs a session that passes CheckUserAuthorization.
            BLLBase bll = new BLLBase(datas_index);
            ReturnModel rm = bll.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = bll.loginInfo;
            if (rm.code != 0)
            {
                return rm;
            }

            // Coupon names must be unique within a company. When juan_name is present, info must
            // also carry juan_company, because that value is read for the lookup.
            if (info.ContainsKey("juan_name"))
            {
                // This ExecuteReader overload with true returns a single DataRow, and null when
                // nothing matches, so a non-null row means the name is already taken.
                System.Data.DataRow drC = DBHelper.DBNList[datas_index].ExecuteReader("select top 1 juan_id from db_juan where juan_name=@juan_name and juan_company=@juan_company",
                                                true,
                                                DBHelper.CreateParameter("juan_name", DbType.String, info["juan_name"]),
                                                DBHelper.CreateParameter("juan_company", DbType.Int32, info["juan_company"]));
                if (drC != null)
                {
                    rm.code = -1;
                    rm.msg = "券名称重复！";
                    return rm;
                }
            }

            // TSHelper holds one transaction; Insert, TSCommit and TSRollback all act on it.
            TSHelper tsh = new TSHelper(datas_index);
            try
            {
                // Insert returns the new juan_id; it is written back into info so the caller's
                // dictionary holds the id after the call.
                info["juan_id"] = tsh.Insert(info, "db_juan", "juan_id");

                tsh.TSCommit();

                // A log entry is written only when loginInfo has data; it uses login_id and
                // login_store1 from the session and the company and name from info.
                if (loginInfo.Count > 0)
                {
                    LoginBLL.RiziInsert(datas_index, 1, info["juan_company"].ToString(), loginInfo["login_id"].ToString(), "添加优惠券 " + info["juan_name"].ToString(), "营销", loginInfo["login_store1"].ToString());
                }

                rm.code = 0;
                rm.msg = "操作成功";
                return rm;
            }
            catch (Exception ex)
            {
                // Rolls back, records the full exception in the system log, and gives the caller
                // only the generic "系统错误" message with code -1.
                tsh.TSRollback();

                Log.WriteSysLog(ex.ToString());

                rm.code = -1;
                rm.msg = "系统错误";
                return rm;
            }
        }

        /// <summary>
        /// 删除优惠券
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="juan_id"></param>
        /// <param name="sessionid"></param>
        /// <returns></returns>
        public static ReturnModel JuanDelete(int datas_index, int juan_id, string sessionid)
        {
            BLLBase bll = new BLLBase(datas_index);
            ReturnModel rm = bll.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = bll.loginInfo;
            if (rm.code != 0)
            {
                return rm;
            }

            // The name and company are read before the delete so the log entry can still name the
            // coupon afterwards.
            Dictionary<string, object> info = DALHelp.SelectKey(datas_index, "juan_id", juan_id, "db_juan with (nolock)", "juan_name,juan_company");

            // A coupon that has any db_juanstock rows is refused; these checks run before the
            // transaction so nothing is opened when the delete is refused.
            System.Data.DataRow drC = DBHelper.DBNList[datas_index].ExecuteReader("select top 1 juanstock_id from db_juanstock where juanstock_juan=@juanstock_juan",
                                                true,
                                                DBHelper.CreateParameter("juanstock_juan", juan_id));
            if (drC != null)
            {
                rm.code = -1;
                rm.msg = "该券存在明细，不能删除！";
                return rm;
            }

            // A coupon that any activity coupon row (db_acjuan) still points to is refused as
            // well.
            drC = DBHelper.DBNList[datas_index].ExecuteReader("select top 1 acjuan_id from db_acjuan where acjuan_juan=@acjuan_juan",
                                                true,
                                                DBHelper.CreateParameter("acjuan_juan", juan_id));
            if (drC != null)
            {
                rm.code = -1;
                rm.msg = "该券存在营销活动或商品中，不能删除！";
                return rm;
            }

            TSHelper tsh = new TSHelper(datas_index);
            try
            {
                // Only the db_juan row is deleted; the two checks above ensure no stock or
                // activity rows point at it.
                tsh.Delete("juan_id", juan_id, "db_juan");

                tsh.TSCommit();

                // info.Count > 0 guards the log line, since the coupon row may not have been found
                // by the earlier lookup.
                if (loginInfo.Count > 0 && info.Count > 0)
                {
                    LoginBLL.RiziInsert(datas_index, 1, info["juan_company"].ToString(), loginInfo["login_id"].ToString(), "删除优惠券 " + info["juan_name"].ToString(), "营销", loginInfo["login_store1"].ToString());
                }

                rm.code = 0;
                rm.msg = "操作成功";
                return rm;
            }
            catch (Exception ex)
            {
                tsh.TSRollback();

                Log.WriteSysLog(ex.ToString());

                rm.code = -1;
                rm.msg = "系统错误";
                return rm;
            }
        }

        /// <summary>
        /// 修改优惠券
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="info"></param>
        /// <param name="sessionid"></param>
        /// <returns></returns>
        public static ReturnModel JuanUpdate(int datas_index, Dictionary<string, object> info, string sessionid)
        {
            BLLBase bll = new BLLBase(datas_index);
            ReturnModel rm = bll.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = bll.loginInfo;
            if (rm.code != 0)
            {
                return rm;
            }

            // Needs bit 8192 set in login_quanxian3 unless login_adminsuper is non-zero. Example:
            // a value of 8200 (8192 + 8) passes; a value of 8 fails for a non-super user.
            if ((Convert.ToInt64(loginInfo["login_quanxian3"]) & 8192) != 8192 && Convert.ToInt16(loginInfo["login_adminsuper"]) == 0)
            {
                rm.code = -1;
                rm.msg = "没有权限";
                return rm;
            }

            // The stored row supplies the company for the name check and the old name for the log,
            // so info itself does not need to carry juan_company.
            Dictionary<string, object> info2 = DALHelp.SelectKey(datas_index, "juan_id", info["juan_id"].ToString(), "db_juan with (nolock)", "juan_company,juan_name");

            if (info.ContainsKey("juan_name"))
            {
                // Same uniqueness rule as JuanInsert, but the coupon's own id is excluded so
                // saving it with its unchanged name is not counted as a clash.
                System.Data.DataRow drC = DBHelper.DBNList[datas_index].ExecuteReader("select top 1 juan_id from db_juan where juan_name=@juan_name and juan_company=@juan_company and juan_id<>@juan_id",
                                                true,
                                                DBHelper.CreateParameter("juan_name", DbType.String, info["juan_name"]),
                                                DBHelper.CreateParameter("juan_company", DbType.Int32, info2["juan_company"]),
                                                DBHelper.CreateParameter("juan_id", DbType.Int32, info["juan_id"]));
                if (drC != null)
                {
                    rm.code = -1;
                    rm.msg = "券名称重复！";
                    return rm;
                }
            }

            TSHelper tsh = new TSHelper(datas_index);
            try
            {
                // Writes info to db_juan, keyed on juan_id.
                tsh.Update(info, "db_juan", "juan_id");

                tsh.TSCommit();

                if (loginInfo.Count > 0 && info2.Count > 0)
                {
                    // The log shows the new name when info has one, otherwise the stored name.
                    LoginBLL.RiziInsert(datas_index, 1, info2["juan_company"].ToString(), loginInfo["login_id"].ToString(), "修改优惠券 " + (info.ContainsKey("juan_name") ? info["juan_name"] : info2["juan_name"]).ToString(), "营销", loginInfo["login_store1"].ToString());
                }

                rm.code = 0;
                rm.msg = "操作成功";
                return rm;
            }
            catch (Exception ex)
            {
                tsh.TSRollback();

                Log.WriteSysLog(ex.ToString());

                rm.code = -1;
                rm.msg = "系统错误";
                return rm;
            }
        }

        #endregion

        #region 营销规则

        /// <summary>
        /// 查询条件构建
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="whereObj"></param>
        /// <returns></returns>
        public static WhereModel ActiveWhere(int datas_index, Dictionary<string, object> whereObj)
        {
            // datas_index is needed only for the booking lookup in the isyuding branch; the other
            // filters build SQL without reading the database.
            WhereModel wm = new WhereModel();
            StringBuilder whereStr = new StringBuilder();

            if (whereObj.ContainsKey("active_company") && whereObj["active_company"].ToString() != "")
            {
                whereStr.Append(" and active_company=@active_company");

                wm.para.Add(DBHelper.CreateParameter("active_company", DbType.Int32, whereObj["active_company"]));
            }
            if (whereObj.ContainsKey("active_store") && whereObj["active_store"].ToString() != "")
            {
                whereStr.Append(" and (active_store=@active_store or active_store=0)");

                wm.para.Add(DBHelper.CreateParameter("active_store", DbType.Int32, whereObj["active_store"]));
            }
            // company_jt is a db_company column, so this filter only works with a table list that
            // joins db_company, as ActivePage and ActiveSelect do.
            if (whereObj.ContainsKey("company_jt") && whereObj["company_jt"].ToString() != "")
            {
                whereStr.Append(" and company_jt=@company_jt");

                wm.para.Add(DBHelper.CreateParameter("company_jt", DbType.Int32, whereObj["company_jt"]));
            }
            if (whereObj.ContainsKey("active_type") && whereObj["active_type"].ToString() != "")
            {
                whereStr.Append(" and active_type=@active_type");

                wm.para.Add(DBHelper.CreateParameter("active_type", DbType.Int16, whereObj["active_type"]));
            }
            if (whereObj.ContainsKey("active_sendapp") && whereObj["active_sendapp"].ToString() != "")
            {
                whereStr.Append(" and active_sendapp=@active_sendapp");

                wm.para.Add(DBHelper.CreateParameter("active_sendapp", DbType.Int16, whereObj["active_sendapp"]));
            }

            // active_statu is mapped to a state that combines the stored status with today's date.
            // "1" gives activities with status 1, or status 2 that have not started yet. "2" gives
            // status 2 running now. "3" gives status above 2, or status 2 with both dates past.
            // Any other value adds nothing. Example: status 2 with a start date tomorrow falls
            // under "1", not "2".
            if (whereObj.ContainsKey("active_statu") && whereObj["active_statu"].ToString() != "")
            {
                if (whereObj["active_statu"].ToString() == "1")
                {
                    whereStr.Append(" and (active_statu=1 or (active_statu=2 and active_startdate>getdate() and active_enddate>getdate()))");
                }
                else if (whereObj["active_statu"].ToString() == "2")
                {
                    whereStr.Append(" and active_statu=2 and active_startdate<=getdate() and active_enddate>=getdate()");
                }
                else if (whereObj["active_statu"].ToString() == "3")
                {
                    whereStr.Append(" and (active_statu>2 or (active_statu=2 and active_startdate<getdate() and active_enddate<getdate()))");
                }
            }
            if (whereObj.ContainsKey("active_issend") && whereObj["active_issend"].ToString() != "")
            {
                whereStr.Append(" and active_issend=@active_issend");

                wm.para.Add(DBHelper.CreateParameter("active_issend", DbType.Int16, whereObj["active_issend"]));
            }
            // The stored active_stores is a comma-wrapped list and the parameter is wrapped the
            // same way. For input "5" the search text is ",5,", which finds ",3,5," but not
            // ",15,". Activities with an empty list match every store.
            if (whereObj.ContainsKey("active_stores") && whereObj["active_stores"].ToString() != "")
            {
                whereStr.Append(" and (active_stores='' or charindex(@active_stores,active_stores)>0)");

                wm.para.Add(DBHelper.CreateParameter("active_stores", DbType.String, "," + whereObj["active_stores"].ToString() + ","));
            }
            // Same comma-wrapped match and "empty list matches all" rule, applied to member
            // classes; the next block does the same for the second class list.
            if (whereObj.ContainsKey("active_memberclass") && whereObj["active_memberclass"].ToString() != "")
            {
                whereStr.Append(" and (active_memberclass='' or charindex(@active_memberclass,active_memberclass)>0)");

                wm.para.Add(DBHelper.CreateParameter("active_memberclass", DbType.String, "," + whereObj["active_memberclass"].ToString() + ","));
            }
            if (whereObj.ContainsKey("active_memberclass2") && whereObj["active_memberclass2"].ToString() != "")
            {
                whereStr.Append(" and (active_memberclass2='' or charindex(@active_memberclass2,active_memberclass2)>0)");

                wm.para.Add(DBHelper.CreateParameter("active_memberclass2", DbType.String, "," + whereObj["active_memberclass2"].ToString() + ","));
            }
            // The isyuding key filters on active_isyuding. When it is "1", the booking named by
            // yuding_id is checked next.
            if (whereObj.ContainsKey("isyuding") && whereObj["isyuding"].ToString() != "")
            {
                whereStr.Append(" and active_isyuding=@active_isyuding");

                wm.para.Add(DBHelper.CreateParameter("active_isyuding", DbType.Int16, whereObj["isyuding"]));

                if (whereObj["isyuding"].ToString() == "1")
                {
                    // With isyuding "1" and no positive yuding_id, " and 1=2" is added, which
                    // makes the whole query return nothing.
                    if (whereObj.ContainsKey("yuding_id") && Convert.ToInt32(whereObj["yuding_id"]) > 0)
                    {
                        Dictionary<string, object> ydInfo = BLLHelp.SelectKey(datas_index, "yuding_id", whereObj["yuding_id"], "db_yuding with (nolock)", "yuding_date2,yuding_date");
                        // The booking day is extended to 23:59:59. If that moment is already
                        // before now the booking is past, and " and 1=2" empties the result. When
                        // the booking is not found at all, no clause is added and the activities
                        // are returned.
                        if (ydInfo.Count > 0 && Convert.ToDateTime(Convert.ToDateTime(ydInfo["yuding_date"]).ToString("yyyy-MM-dd") + " 23:59:59") < DateTime.Now)
                        {
                            whereStr.Append(" and 1=2");
                        }
                    }
                    else
                    {
                        whereStr.Append(" and 1=2");
                    }
                }
            }

            if (whereObj.ContainsKey("keyword") && whereObj["keyword"].ToString() != "")
            {
                // Same keyfield rule as in JuanWhere: keyword needs keyfield, whose name goes
                // through SafeField.
                whereStr.Append(" and charindex(@keyword," + SafeField(whereObj["keyfield"]) + ")>0");

                wm.para.Add(DBHelper.CreateParameter("keyword", DbType.String, whereObj["keyword"]));
            }

            // Turns the leading " and" into "where", as in JuanWhere.
            if (whereStr.Length > 5)
            {
                whereStr.Remove(0, 4);
                whereStr.Insert(0, "where");
            }

            wm.where = whereStr.ToString();

            return wm;
        }

        /// <summary>
        /// 查询分页记录
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="page"></param>
        /// <param name="limit"></param>
        /// <param name="whereObj"></param>
        /// <param name="orderStr"></param>
        /// <param name="sessionid"></param>
        /// <returns></returns>
        public static PageModel ActivePage(int datas_index, int page, int limit, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            // Unlike JuanPage, the whole body is in a try, so a failing query comes back as code
            // -1 with the exception logged.
            PageModel pm = new PageModel();
            ReturnModel rm = new ReturnModel();

            try
            {
                if (sessionid != "")
                {
                    BLLBase bll = new BLLBase(datas_index);
                    rm = bll.CheckUserAuthorization(sessionid);
                    Dictionary<string, object> infoDic = bll.loginInfo;
                    if (rm.code != 0)
                    {
                        pm.code = rm.code;
                        pm.msg = rm.msg;
                        return pm;
                    }
                }

                // The appid path sets active_company from the authorised company and takes appid
                // out of the caller's dictionary.
                if (whereObj.ContainsKey("appid"))
                {
                    BLLBase bll = new BLLBase(datas_index);
                    rm = bll.CheckCompanyAuthorization(whereObj["appid"].ToString(), "");
                    Dictionary<string, object> info = bll.companyInfo;
                    if (rm.code != 0)
                    {
                        pm.code = rm.code;
                        pm.msg = rm.msg;
                        return pm;
                    }

                    whereObj.Remove("appid");
                    whereObj["active_company"] = info["company_id"];
                }

                WhereModel wm = ActiveWhere(datas_index, whereObj);

                string tables = "db_active with (nolock) left join db_company with (nolock) on company_id=active_company left join db_store with (nolock) on store_id=active_store left join db_login with (nolock) on login_id=active_login";

                // active_storestr is computed per row. An empty active_stores gives '所有门店'.
                // Otherwise STRING_SPLIT breaks the comma-wrapped list, the pieces are cast to
                // INT, and the matching store names are joined with FOR XML PATH; stuff removes
                // the leading comma. Example: ",3,5," splits to '', 3, 5, ''; the empty pieces
                // cast to 0, and the names of stores 3 and 5 come back as "nameA,nameB".
                string fields = "active_id, active_company,active_store, active_name, active_startdate, active_enddate,active_type,active_statu,active_issend,active_sendapp,active_pic,active_isyuding,login_name,company_pinpai,store_name"
                              + ",case when active_stores='' then '所有门店' "
                              + "else stuff((select ','+store_name from db_store with (nolock) where store_id in (SELECT CAST(value AS INT) FROM STRING_SPLIT(active_stores, ',')) for xml path('')),1,1,'') end as active_storestr";

                string key = "active_id";
                string keyOrder = "";
                Dictionary<string, string> sumObj = new Dictionary<string, string>();

                PageHelp ph = new PageHelp(datas_index)
                {
                    PageIndex = page,
                    PageSize = limit
                };
                // wm.para holds the parameters that ActiveWhere paired with its clauses; they go
                // to PageSelectBy as an array.
                ph.PageSelectBy(wm.where, tables, fields, orderStr, sumObj, key, keyOrder, wm.para.ToArray());

                pm.code = 0;
                pm.msg = "";
                pm.page = ph.PageIndex;
                pm.count = ph.RecordCount;
                pm.list = ph.rows;
                pm.data = ph.SumInfo;
            }
            catch (Exception ex)
            {
                pm.code = -1;
                pm.msg = "系统错误";

                Log.WriteSysLog(ex.ToString());
            }

            return pm;
        }

        /// <summary>
        /// 查询记录
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="whereObj"></param>
        /// <param name="orderStr"></param>
        /// <param name="sessionid"></param>
        /// <returns></returns>
        public static ReturnModel ActiveSelect(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            // ActiveSelect is also the lookup that Active9, ActiveSJ, ActiveXF, ActiveCZRule and
            // ActiveCZ use with an empty sessionid to find running activities.
            ReturnModel rm = new ReturnModel();

            if (sessionid != "")
            {
                BLLBase bll = new BLLBase(datas_index);
                rm = bll.CheckUserAuthorization(sessionid);
                Dictionary<string, object> infoDic = bll.loginInfo;
                if (rm.code != 0)
                {
                    return rm;
                }
            }

            if (whereObj.ContainsKey("appid"))
            {
                BLLBase bll = new BLLBase(datas_index);
                rm = bll.CheckCompanyAuthorization(whereObj["appid"].ToString(), "");
                Dictionary<string, object> info = bll.companyInfo;
                if (rm.code != 0)
                {
                    return rm;
                }

                whereObj.Remove("appid");
                whereObj["active_company"] = info["company_id"];
            }

            WhereModel wm = ActiveWhere(datas_index, whereObj);

            // Unlike ActivePage this list has no db_store join, but it adds the member class
            // columns that the execution methods read.
            string tables = "db_active with (nolock) left join db_company with (nolock) on company_id=active_company left join db_login with (nolock) on login_id=active_login";

            string fields = "active_id, active_company,active_store, active_name, active_startdate, active_enddate,active_type,active_statu,active_memberclass,active_memberclass2,active_sendapp,active_pic,active_isyuding,login_name";

            rm.list = DALHelp.SelectBy(datas_index, wm.where, tables, fields, orderStr, wm.para.ToArray());

            rm.code = 0;
            rm.msg = "";

            return rm;
        }

        /// <summary>
        /// 查询一营销
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="active_id"></param>
        /// <returns></returns>
        public static ReturnModel ActiveOne(int datas_index, int active_id)
        {
            ReturnModel rm = new ReturnModel();

            rm.code = 0;
            rm.msg = "";
            // Three reads make up one activity: the activity row, its coupon rows joined to coupon
            // name and amounts (highest acjuan_order first), and its rules in rule_id order.
            rm.data = BLLHelp.SelectKey(datas_index, "active_id", active_id, "db_active with (nolock)", "*");
            rm.list = DALHelp.Selects(datas_index, "select db_acjuan.*,juan_name,juan_money,juan_moneyif from db_acjuan with (nolock) left join db_juan with (nolock) on juan_id=acjuan_juan where acjuan_active=@acjuan_active order by acjuan_order desc",
                        DBHelper.CreateParameter("acjuan_active", DbType.Int32, active_id));
            rm.list2 = DALHelp.Selects(datas_index, "select * from db_rule with (nolock) where rule_active=@rule_active order by rule_id",
                        DBHelper.CreateParameter("rule_active", DbType.Int32, active_id));

            return rm;
        }

        /// <summary>
        /// 查询某类型一营销
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="whereObj"></param>
        /// <returns></returns>
        public static ReturnModel ActiveOneByType(int datas_index, Dictionary<string, object> whereObj)
        {
            ReturnModel rm = new ReturnModel();

            // No session or appid handling; the caller's dictionary goes straight into
            // ActiveWhere.
            WhereModel wm = ActiveWhere(datas_index, whereObj);

            string tables = "db_active with (nolock)";

            string fields = "active_id, active_company,active_store, active_name, active_startdate, active_enddate,active_type,active_statu,active_memberclass,active_memberclass2,active_memo,active_pic";

            // Rows are ordered by active_company descending then newest id first, and only the
            // first row is used.
            List<Dictionary<string, object>> list = DALHelp.SelectBy(datas_index, wm.where, tables, fields, "order by active_company desc,active_id desc", wm.para.ToArray());

            // When nothing matches, rm.data and the lists stay unset and code and msg keep the
            // values a new ReturnModel starts with.
            if (list.Count > 0)
            {
                rm.data = list[0];
                rm.code = 0;
                rm.msg = "";
                // Coupon rows are listed with explicit columns, including juan_goods from db_juan,
                // ordered highest acjuan_order first.
                rm.list = DALHelp.Selects(datas_index, "select acjuan_id,acjuan_company,acjuan_stores,acjuan_active,acjuan_juan,acjuan_startdate,acjuan_enddate,acjuan_number,acjuan_numbersend,acjuan_numbermember,acjuan_tian,acjuan_tianyanhou,acjuan_order,acjuan_lv,acjuan_numberone,acjuan_memo,juan_name,juan_money,juan_moneyif,juan_goods from db_acjuan with (nolock) left join db_juan with (nolock) on juan_id=acjuan_juan where acjuan_active=@acjuan_active order by acjuan_order desc",
                            DBHelper.CreateParameter("acjuan_active", DbType.Int32, list[0]["active_id"]));
                rm.list2 = DALHelp.Selects(datas_index, "select * from db_rule with (nolock) where rule_active=@rule_active order by rule_id",
                            DBHelper.CreateParameter("rule_active", DbType.Int32, list[0]["active_id"]));
            }

            return rm;
        }

        /// <summary>
        /// 添加营销
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="info"></param>
        /// <param name="list"></param>
        /// <param name="sessionid"></param>
        /// <returns></returns>        
        public static ReturnModel ActiveInsert(int datas_index, Dictionary<string, object> info, List<Dictionary<string, object>> list, string sessionid)
        {
            // Only a valid session is checked here; JuanUpdate's permission bit is not tested in
            // this method.
            BLLBase bll = new BLLBase(datas_index);
            ReturnModel rm = bll.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = bll.loginInfo;
            if (rm.code != 0)
            {
                return rm;
            }

            // The add time is stamped and active_issend is forced to 0 whatever the caller sent;
            // the defaults below fill columns the caller left out so the insert has a value for
            // each of them.
            info["active_adddate"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            info["active_issend"] = 0;
            if (!info.ContainsKey("active_name"))
            {
                info["active_name"] = "";
            }
            if (!info.ContainsKey("active_memo"))
            {
                info["active_memo"] = "";
            }
            if (!info.ContainsKey("active_statu"))
            {
                info["active_statu"] = 1;
            }
            if (!info.ContainsKey("active_stores"))
            {
                info["active_stores"] = "";
            }
            if (!info.ContainsKey("active_memberclass"))
            {
                info["active_memberclass"] = "";
            }
            if (!info.ContainsKey("active_group"))
            {
                info["active_group"] = 0;
            }
            if (!info.ContainsKey("active_login"))
            {
                info["active_login"] = 0;
            }
            if (!info.ContainsKey("active_memberclass2"))
            {
                info["active_memberclass2"] = "";
            }
            if (!info.ContainsKey("active_sendapp"))
            {
                info["active_sendapp"] = 0;
            }
            if (!info.ContainsKey("active_store"))
            {
                info["active_store"] = 0;
            }
            if (!info.ContainsKey("active_pic"))
            {
                info["active_pic"] = "";
            }
            if (!info.ContainsKey("active_isyuding"))
            {
                info["active_isyuding"] = 0;
            }

            TSHelper tsh = new TSHelper(datas_index);
            try
            {
                // The new activity id comes back as a string and is written into every rule and
                // coupon row below.
                string active_id = tsh.Insert(info, "db_active", "active_id");

                // Each entry of list is one rule. Its "acjuanList" entry holds the rule's coupon
                // rows as JSON text and must be present, because its value is read with the
                // indexer.
                foreach (Dictionary<string, object> dic in list)
                {
                    List<Dictionary<string, object>> acjuanList = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(dic["acjuanList"].ToString());
                    dic.Remove("acjuanList");
                    // rule_id is removed so the insert creates a new one, and the rule is linked
                    // to the new activity.
                    dic.Remove("rule_id");
                    dic.Add("rule_active", active_id);
                    string rule_id = tsh.Insert(dic, "db_rule", "rule_id");

                    foreach (Dictionary<string, object> acjuan in acjuanList)
                    {
                        // Each coupon row gets the activity and the new rule id, and its sent
                        // count starts at 0. Dictionary.Add throws on a key that already exists,
                        // so the incoming JSON must not carry acjuan_active, acjuan_rule or
                        // acjuan_numbersend.
                        acjuan.Remove("acjuan_id");
                        acjuan.Add("acjuan_active", active_id);
                        acjuan.Add("acjuan_rule", rule_id);
                        acjuan.Add("acjuan_numbersend", 0);
                        if (!acjuan.ContainsKey("acjuan_number"))
                        {
                            acjuan["acjuan_number"] = 0;
                        }
                        if (!acjuan.ContainsKey("acjuan_numberone"))
                        {
                            acjuan["acjuan_numberone"] = 0;
                        }
                        if (!acjuan.ContainsKey("acjuan_order"))
                        {
                            acjuan["acjuan_order"] = 0;
                        }
                        if (!acjuan.ContainsKey("acjuan_lv"))
                        {
                            acjuan["acjuan_lv"] = 0;
                        }
                        if (!acjuan.ContainsKey("acjuan_startdate"))
                        {
                            acjuan["acjuan_startdate"] = "";
                        }
                        if (!acjuan.ContainsKey("acjuan_enddate"))
                        {
                            acjuan["acjuan_enddate"] = "";
                        }
                        if (!acjuan.ContainsKey("acjuan_goods"))
                        {
                            acjuan["acjuan_goods"] = 0;
                        }
                    }
                    // All coupon rows of one rule are inserted in one Inserts call, after the
                    // defaults are filled.
                    tsh.Inserts(acjuanList, "db_acjuan");
                }

                // Activity, rules and coupon rows are committed together; an exception at any step
                // reaches the catch, which rolls all of them back.
                tsh.TSCommit();

                if (loginInfo.Count > 0)
                {
                    LoginBLL.RiziInsert(datas_index, 1, info["active_company"].ToString(), loginInfo["login_id"].ToString(), "添加营销活动 " + info["active_name"].ToString(), "营销", loginInfo["login_store1"].ToString());
                }

                rm.code = 0;
                rm.msg = "操作成功";
                return rm;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());

                tsh.TSRollback();

                rm.code = -1;
                rm.msg = "系统错误";
                return rm;
            }
        }

        /// <summary>
        /// 验证营销的时间重复
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="info"></param>
        /// <returns></returns>
        public static ReturnModel CheckActive(int datas_index, Dictionary<string, object> info)
        {
            // Checks whether a new or edited activity clashes with a running one of the same
            // company and type, by overlapping stores and dates. info must carry action,
            // active_company, active_type, active_stores, active_startdate, active_enddate, and
            // also active_id when action is "ActiveUpdate".
            ReturnModel rm = new ReturnModel();

            try
            {
                System.Data.DataTable dt = null;
                string cmdText = "";
                string action = info["action"].ToString();
                // On "ActiveUpdate" the activity's own id is excluded so it does not clash with
                // itself.
                if (action == "ActiveUpdate")
                {
                    // Only activities with status below 3 whose dates include the current moment
                    // are compared; ones that have not started yet are not in this list.
                    cmdText = "select active_name,active_stores,active_startdate,active_enddate from db_active where active_company=@company and active_type=@active_type and active_statu<3 and active_startdate<=getdate() and active_enddate>=getdate() and active_id<>@active_id";

                    dt = DBHelper.DBNList[datas_index].ExecuteReader(cmdText,
                                                                      DBHelper.CreateParameter("company", info["active_company"]),
                                                                      DBHelper.CreateParameter("active_type", info["active_type"]),
                                                                      DBHelper.CreateParameter("active_id", info["active_id"]));

                }
                else
                {
                    cmdText = "select active_name,active_stores,active_startdate,active_enddate from db_active where active_company=@company and active_type=@active_type and active_statu<3 and active_startdate<=getdate() and active_enddate>=getdate()";

                    dt = DBHelper.DBNList[datas_index].ExecuteReader(cmdText,
                                                                     DBHelper.CreateParameter("company", info["active_company"]),
                                                                     DBHelper.CreateParameter("active_type", info["active_type"]));
                }

                // active_stores is expected in comma-wrapped form, so splitting gives empty first
                // and last pieces.
                string[] stores = info["active_stores"].ToString().Split(',');

                bool isOk = true;
                string skeyword = "";
                foreach (System.Data.DataRow dr in dt.Rows)
                {
                    bool isOk2 = true;
                    bool isOk3 = true;
                    // isOk2 false means the stores overlap; an empty list on either side stands
                    // for all stores and so always overlaps.
                    if (info["active_stores"].ToString() == "" || dr["active_stores"].ToString() == "")
                    {
                        isOk2 = false;
                    }
                    else
                    {
                        // The loop runs from the second piece to the one before last, skipping the
                        // empty ends. Example: ",3,5," splits into "", "3", "5", ""; only ",3,"
                        // and ",5," are searched in the existing activity's list.
                        for (int i = 1; i < stores.Length - 1; i++)
                        {
                            if (dr["active_stores"].ToString().Contains("," + stores[i] + ","))
                            {
                                isOk2 = false;
                                break;
                            }
                        }
                    }

                    // isOk3 false means the dates overlap. This test catches an existing start
                    // inside the new range. Example: new range days 10 to 20, existing 12 to 15,
                    // is caught here.
                    if ((Convert.ToDateTime(dr["active_startdate"]) >= Convert.ToDateTime(info["active_startdate"]) && Convert.ToDateTime(dr["active_startdate"]) <= Convert.ToDateTime(info["active_enddate"])))
                    {
                        isOk3 = false;
                    }
                    // Catches an existing end inside the new range, such as existing days 5 to 12
                    // against new days 10 to 20.
                    if ((Convert.ToDateTime(dr["active_enddate"]) >= Convert.ToDateTime(info["active_startdate"]) && Convert.ToDateTime(dr["active_enddate"]) <= Convert.ToDateTime(info["active_enddate"])))
                    {
                        isOk3 = false;
                    }
                    // Catches an existing range that covers the whole new one, such as existing
                    // days 5 to 25 against new days 10 to 20.
                    if ((Convert.ToDateTime(dr["active_startdate"]) <= Convert.ToDateTime(info["active_startdate"]) && Convert.ToDateTime(dr["active_enddate"]) >= Convert.ToDateTime(info["active_enddate"])))
                    {
                        isOk3 = false;
                    }

                    // A clash needs both overlaps. The first clashing activity stops the loop and
                    // its name goes into the message.
                    if (isOk2 == false && isOk3 == false)
                    {
                        isOk = false;
                        skeyword = dr["active_name"].ToString();
                        break;
                    }
                }

                // On a clash only msg is set; code keeps the value a new ReturnModel starts with,
                // and only the no-clash path sets code 0.
                if (isOk == false)
                {
                    rm.msg = "当前活动与【" + skeyword + "】存在重复";
                    return rm;
                }


                rm.code = 0;
                rm.msg = "没有重复";

                return rm;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());

                // On exception the full exception text is put in msg as well as the log.
                rm.msg = ex.ToString();

                return rm;
            }
        }

        /// <summary>
        /// 删除营销
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="active_id"></param>
        /// <param name="sessionid"></param>
        /// <returns></returns>
        public static ReturnModel ActiveDelete(int datas_index, int active_id, string sessionid)
        {
            BLLBase bll = new BLLBase(datas_index);
            ReturnModel rm = bll.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = bll.loginInfo;
            if (rm.code != 0)
            {
                return rm;
            }

            // Name and company are read first so the log can name the activity after its row is
            // gone.
            Dictionary<string, object> dic = DALHelp.SelectKey(datas_index, "active_id", active_id, "db_active with (nolock)", "active_name,active_company");

            TSHelper tsh = new TSHelper(datas_index);
            try
            {
                // The activity, its rules and its coupon rows are deleted in one transaction, so
                // either all three go or none do.
                tsh.Delete("active_id", active_id, "db_active");
                tsh.ExecuteNonQuery("delete from db_rule where rule_active=@active",
                                     DBHelper.CreateParameter("active", DbType.Int32, active_id));
                tsh.ExecuteNonQuery("delete from db_acjuan where acjuan_active=@active",
                                     DBHelper.CreateParameter("active", DbType.Int32, active_id));

                tsh.TSCommit();

                if (loginInfo.Count > 0 && dic.Count > 0)
                {
                    LoginBLL.RiziInsert(datas_index, 1, dic["active_company"].ToString(), loginInfo["login_id"].ToString(), "删除营销活动 " + dic["active_name"].ToString(), "营销", loginInfo["login_store1"].ToString());
                }

                rm.code = 0;
                rm.msg = "操作成功";
                return rm;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());

                tsh.TSRollback();

                rm.code = -1;
                rm.msg = "系统错误";
                return rm;
            }
        }

        /// <summary>
        /// 修改营销
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="info"></param>
        /// <param name="list"></param>
        /// <param name="sessionid"></param>
        /// <returns></returns>
        public static ReturnModel ActiveUpdate(int datas_index, Dictionary<string, object> info, List<Dictionary<string, object>> list, string sessionid)
        {
            BLLBase bll = new BLLBase(datas_index);
            ReturnModel rm = bll.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = bll.loginInfo;
            if (rm.code != 0)
            {
                return rm;
            }

            // The stored company and name are read before the update; the log uses the stored
            // company, and the new name when info has one.
            Dictionary<string, object> oldInfo = DALHelp.SelectKey(datas_index, "active_id", info["active_id"].ToString(), "db_active with (nolock)", "active_company,active_name");

            TSHelper tsh = new TSHelper(datas_index);
            try
            {
                tsh.Update(info, "db_active", "active_id");

                // Each rule entry must carry rule_id and acjuanList. A rule_id of "0" marks a new
                // rule, which is inserted under this activity; any other id is updated in place.
                foreach (Dictionary<string, object> dic in list)
                {
                    // The coupon rows arrive as JSON text inside the rule entry and are parsed
                    // before the rule itself is written.
                    List<Dictionary<string, object>> acjuanList = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(dic["acjuanList"].ToString());
                    dic.Remove("acjuanList");
                    string rule_id = dic["rule_id"].ToString();
                    if (rule_id == "0")
                    {
                        dic.Remove("rule_id");
                        dic.Add("rule_active", info["active_id"]);
                        rule_id = tsh.Insert(dic, "db_rule", "rule_id");
                    }
                    else
                    {
                        tsh.Update(dic, "db_rule", "rule_id");
                    }

                    // A coupon row with acjuan_id "0" is new and is inserted under the rule id
                    // from above, which is the fresh id when the rule was just inserted. Other
                    // rows are updated by acjuan_id. This method only inserts or updates; rows are
                    // removed by RuleDelete and AcjuanDelete.
                    foreach (Dictionary<string, object> acjuan in acjuanList)
                    {
                        if (acjuan["acjuan_id"].ToString() == "0")
                        {
                            acjuan.Remove("acjuan_id");
                            // As in ActiveInsert, Add throws if the new row already holds
                            // acjuan_active, acjuan_rule or acjuan_numbersend.
                            acjuan.Add("acjuan_active", info["active_id"]);
                            acjuan.Add("acjuan_rule", rule_id);
                            acjuan.Add("acjuan_numbersend", 0);
                            if (!acjuan.ContainsKey("acjuan_number"))
                            {
                                acjuan["acjuan_number"] = 0;
                            }
                            if (!acjuan.ContainsKey("acjuan_numberone"))
                            {
                                acjuan["acjuan_numberone"] = 0;
                            }
                            if (!acjuan.ContainsKey("acjuan_order"))
                            {
                                acjuan["acjuan_order"] = 0;
                            }
                            if (!acjuan.ContainsKey("acjuan_lv"))
                            {
                                acjuan["acjuan_lv"] = 0;
                            }
                            if (!acjuan.ContainsKey("acjuan_startdate"))
                            {
                                acjuan["acjuan_startdate"] = "";
                            }
                            if (!acjuan.ContainsKey("acjuan_enddate"))
                            {
                                acjuan["acjuan_enddate"] = "";
                            }
                            if (!acjuan.ContainsKey("acjuan_goods"))
                            {
                                acjuan["acjuan_goods"] = 0;
                            }
                            tsh.Insert(acjuan, "db_acjuan");
                        }
                        else
                        {
                            tsh.Update(acjuan, "db_acjuan", "acjuan_id");
                        }
                    }
                }

                // The activity, its rules and its coupon rows are committed together; any
                // exception rolls them all back.
                tsh.TSCommit();

                if (loginInfo.Count > 0 && oldInfo.Count > 0)
                {
                    LoginBLL.RiziInsert(datas_index, 1, oldInfo["active_company"].ToString(), loginInfo["login_id"].ToString(), "修改营销活动 " + (info.ContainsKey("active_name") ? info["active_name"] : oldInfo["active_name"]).ToString(), "营销", loginInfo["login_store1"].ToString());
                }

                rm.code = 0;
                rm.msg = "操作成功";
                return rm;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());

                tsh.TSRollback();

                rm.code = -1;
                rm.msg = "系统错误";
                return rm;
            }
        }

        /// <summary>
        /// 删除规则
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="rule_id"></param>
        /// <param name="sessionid"></param>
        /// <returns></returns>
        public static ReturnModel RuleDelete(int datas_index, int rule_id, string sessionid)
        {
            BLLBase bll = new BLLBase(datas_index);
            ReturnModel rm = bll.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = bll.loginInfo;
            if (rm.code != 0)
            {
                return rm;
            }

            TSHelper tsh = new TSHelper(datas_index);
            try
            {
                // Removes the rule and every coupon row linked to it through acjuan_rule in one
                // transaction; no log entry is written.
                tsh.Delete("rule_id", rule_id, "db_rule");
                tsh.ExecuteNonQuery("delete from db_acjuan where acjuan_rule=@rule",
                                      DBHelper.CreateParameter("rule", DbType.Int32, rule_id));

                tsh.TSCommit();

                rm.code = 0;
                rm.msg = "操作成功";
                return rm;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());

                tsh.TSRollback();

                rm.code = -1;
                rm.msg = "系统错误";
                return rm;
            }
        }

        /// <summary>
        /// 删除活动优惠券
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="acjuan_id"></param>
        /// <param name="sessionid"></param>
        /// <returns></returns>
        public static ReturnModel AcjuanDelete(int datas_index, int acjuan_id, string sessionid)
        {
            BLLBase bll = new BLLBase(datas_index);
            ReturnModel rm = bll.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = bll.loginInfo;
            if (rm.code != 0)
            {
                return rm;
            }

            // Deletes through DALHelp without a TSHelper transaction. When Delete returns false,
            // rm is returned as CheckUserAuthorization left it.
            if (DALHelp.Delete(datas_index, "acjuan_id", acjuan_id, "db_acjuan"))
            {
                rm.code = 0;
                rm.msg = "操作成功";
            }

            return rm;
        }

        #endregion

        #region 自定义群体

        /// <summary>
        /// 查询条件构建
        /// </summary>
        /// <param name="whereObj"></param>
        /// <returns></returns>
        public static WhereModel GroupWhere(Dictionary<string, object> whereObj)
        {
            // Same pattern as JuanWhere: company, store (also matching group_store 0) and keyword
            // on keyfield, then the leading " and" becomes "where".
            WhereModel wm = new WhereModel();
            StringBuilder whereStr = new StringBuilder();

            if (whereObj.ContainsKey("group_company") && whereObj["group_company"].ToString() != "")
            {
                whereStr.Append(" and group_company=@group_company");

                wm.para.Add(DBHelper.CreateParameter("group_company", DbType.Int32, whereObj["group_company"]));
            }
            if (whereObj.ContainsKey("group_store") && whereObj["group_store"].ToString() != "")
            {
                whereStr.Append(" and (group_store=@group_store or group_store=0)");

                wm.para.Add(DBHelper.CreateParameter("group_store", DbType.Int32, whereObj["group_store"]));
            }
            if (whereObj.ContainsKey("keyword") && whereObj["keyword"].ToString() != "")
            {
                // keyword needs keyfield, whose name goes through SafeField before it is spliced
                // in.
                whereStr.Append(" and charindex(@keyword," + SafeField(whereObj["keyfield"]) + ")>0");

                wm.para.Add(DBHelper.CreateParameter("keyword", DbType.String, whereObj["keyword"]));
            }

            if (whereStr.Length > 5)
            {
                whereStr.Remove(0, 4);
                whereStr.Insert(0, "where");
            }

            wm.where = whereStr.ToString();

            return wm;
        }

        /// <summary>
        /// 查询分页记录
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="page"></param>
        /// <param name="limit"></param>
        /// <param name="whereObj"></param>
        /// <param name="orderStr"></param>
        /// <param name="sessionid"></param>
        /// <returns></returns>
        public static PageModel GroupPage(int datas_index, int page, int limit, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            PageModel pm = new PageModel();
            ReturnModel rm = new ReturnModel();

            // Group reads have only the session check; there is no appid path.
            if (sessionid != "")
            {
                BLLBase bll = new BLLBase(datas_index);
                rm = bll.CheckUserAuthorization(sessionid);
                Dictionary<string, object> infoDic = bll.loginInfo;
                if (rm.code != 0)
                {
                    pm.code = rm.code;
                    pm.msg = rm.msg;
                    return pm;
                }
            }

            // The caller's dictionary goes to GroupWhere; company and store filters come from it
            // directly.
            WhereModel wm = GroupWhere(whereObj);

            string tables = "db_group with (nolock) left join db_company with (nolock) on company_id=group_company left join db_store with (nolock) on store_id=group_store";

            string fields = "group_id, group_company, group_name, group_modidate,group_store,company_pinpai,store_name";

            string key = "group_id";
            string keyOrder = "";
            Dictionary<string, string> sumObj = new Dictionary<string, string>();

            PageHelp ph = new PageHelp(datas_index)
            {
                PageIndex = page,
                PageSize = limit
            };
            // Paging uses group_id as the key column, with an empty sum list.
            ph.PageSelectBy(wm.where, tables, fields, orderStr, sumObj, key, keyOrder, wm.para.ToArray());

            pm.code = 0;
            pm.msg = "";
            pm.page = ph.PageIndex;
            pm.count = ph.RecordCount;
            pm.list = ph.rows;
            pm.data = ph.SumInfo;

            return pm;
        }

        /// <summary>
        /// 查询记录
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="whereObj"></param>
        /// <param name="orderStr"></param>
        /// <param name="sessionid"></param>
        /// <returns></returns>
        public static ReturnModel GroupSelect(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            ReturnModel rm = new ReturnModel();

            if (sessionid != "")
            {
                BLLBase bll = new BLLBase(datas_index);
                rm = bll.CheckUserAuthorization(sessionid);
                Dictionary<string, object> infoDic = bll.loginInfo;
                if (rm.code != 0)
                {
                    return rm;
                }
            }

            WhereModel wm = GroupWhere(whereObj);

            string tables = "db_group with (nolock) left join db_company with (nolock) on company_id=group_company left join db_store with (nolock) on store_id=group_store";
            string fields = "group_id, group_company, group_name, group_modidate,group_store,company_pinpai,store_name";

            // Unpaged form of GroupPage with the same tables and columns.
            rm.list = DALHelp.SelectBy(datas_index, wm.where, tables, fields, orderStr, wm.para.ToArray());

            rm.code = 0;
            rm.msg = "";

            return rm;
        }

        /// <summary>
        /// 查询一条记录
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="group_id"></param>
        /// <returns></returns>
        public static ReturnModel GroupOne(int datas_index, int group_id)
        {
            ReturnModel rm = new ReturnModel();

            rm.code = 0;
            rm.msg = "";
            // The conditions come back in gpitem_id order; GroupMemberSelect hands this list to
            // GroupMemberWhere, which numbers its parameters by position in it.
            rm.data = BLLHelp.SelectKey(datas_index, "group_id", group_id, "db_group with (nolock)", "*");
            rm.list = DALHelp.Selects(datas_index, "select * from db_gpitem with (nolock) where gpitem_group=@gpitem_group order by gpitem_id asc",
                                          DBHelper.CreateParameter("gpitem_group", DbType.Int32, group_id));

            return rm;
        }

        /// <summary>
        /// 添加自定义群体
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="info"></param>
        /// <param name="list"></param>
        /// <param name="sessionid"></param>
        /// <returns></returns>
        public static ReturnModel GroupInsert(int datas_index, Dictionary<string, object> info, List<Dictionary<string, object>> list, string sessionid)
        {
            BLLBase bll = new BLLBase(datas_index);
            ReturnModel rm = bll.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = bll.loginInfo;
            if (rm.code != 0)
            {
                return rm;
            }

            // group_modidate is stamped on insert here and again on every update.
            info["group_modidate"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            TSHelper tsh = new TSHelper(datas_index);
            try
            {
                string group_id = tsh.Insert(info, "db_group", "group_id");

                foreach (Dictionary<string, object> dic in list)
                {
                    // Each condition loses any incoming gpitem_id, is tied to the new group, and
                    // gets "" for value columns it lacks. The list is then inserted in one batch
                    // in the same transaction as the group.
                    dic.Remove("gpitem_id");
                    dic["gpitem_group"] = group_id;
                    if (!dic.ContainsKey("gpitem_value1"))
                    {
                        dic["gpitem_value1"] = "";
                    }
                    if (!dic.ContainsKey("gpitem_value2"))
                    {
                        dic["gpitem_value2"] = "";
                    }
                    if (!dic.ContainsKey("gpitem_value3"))
                    {
                        dic["gpitem_value3"] = "";
                    }
                    if (!dic.ContainsKey("gpitem_value4"))
                    {
                        dic["gpitem_value4"] = "";
                    }
                }
                // gpitem_company is not set here, so it must come from the caller;
                // GroupMemberWhere reads it from the first condition when no other filter is
                // given.
                tsh.Inserts(list, "db_gpitem");

                tsh.TSCommit();

                if (loginInfo.Count > 0)
                {
                    LoginBLL.RiziInsert(datas_index, 1, info["group_company"].ToString(), loginInfo["login_id"].ToString(), "添加自定义群体 " + info["group_name"].ToString(), "营销", loginInfo["login_store1"].ToString());
                }

                rm.code = 0;
                rm.msg = "操作成功";
                return rm;
            }
            catch (Exception ex)
            {
                tsh.TSRollback();

                Log.WriteSysLog(ex.ToString());

                rm.code = -1;
                rm.msg = "系统错误";
                return rm;
            }
        }

        /// <summary>
        /// 删除自定义群体
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="group_id"></param>
        /// <param name="sessionid"></param>
        /// <returns></returns>
        public static ReturnModel GroupDelete(int datas_index, int group_id, string sessionid)
        {
            BLLBase bll = new BLLBase(datas_index);
            ReturnModel rm = bll.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = bll.loginInfo;
            if (rm.code != 0)
            {
                return rm;
            }

            Dictionary<string, object> info = DALHelp.SelectKey(datas_index, "group_id", group_id, "db_group with (nolock)", "group_name,group_company");

            // A group that any activity points to through active_group cannot be deleted.
            System.Data.DataRow drC = DBHelper.DBNList[datas_index].ExecuteReader("select top 1 active_id from db_active where active_group=@active_group",
                                                true,
                                                DBHelper.CreateParameter("active_group", DbType.Int32, group_id));
            if (drC != null)
            {
                rm.code = -1;
                rm.msg = "该群体存在营销活动，不能删除！";
                return rm;
            }

            TSHelper tsh = new TSHelper(datas_index);
            try
            {
                // The group and all its conditions go in one transaction.
                tsh.Delete("group_id", group_id, "db_group");
                tsh.ExecuteNonQuery("delete from db_gpitem where gpitem_group=@gpitem_group", DBHelper.CreateParameter("gpitem_group", DbType.Int32, group_id));

                tsh.TSCommit();
                if (loginInfo.Count > 0 && info.Count > 0)
                {
                    LoginBLL.RiziInsert(datas_index, 1, info["group_company"].ToString(), loginInfo["login_id"].ToString(), "删除自定义群体 " + info["group_name"].ToString(), "营销", loginInfo["login_store1"].ToString());
                }

                rm.code = 0;
                rm.msg = "操作成功";
                return rm;
            }
            catch (Exception ex)
            {
                tsh.TSRollback();

                Log.WriteSysLog(ex.ToString());

                rm.code = -1;
                rm.msg = "系统错误";
                return rm;
            }
        }

        /// <summary>
        /// 修改自定义群体
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="info"></param>
        /// <param name="list"></param>
        /// <param name="sessionid"></param>
        /// <returns></returns>
        public static ReturnModel GroupUpdate(int datas_index, Dictionary<string, object> info, List<Dictionary<string, object>> list, string sessionid)
        {
            BLLBase bll = new BLLBase(datas_index);
            ReturnModel rm = bll.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = bll.loginInfo;
            if (rm.code != 0)
            {
                return rm;
            }

            // The stored company and name are read for the log before the update.
            Dictionary<string, object> info2 = DALHelp.SelectKey(datas_index, "group_id", info["group_id"].ToString(), "db_group with (nolock)", "group_company,group_name");

            info["group_modidate"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            TSHelper tsh = new TSHelper(datas_index);
            try
            {
                tsh.Update(info, "db_group", "group_id");

                foreach (Dictionary<string, object> dic in list)
                {
                    // Each condition must carry gpitem_id. "0" marks a new condition, which is
                    // inserted under this group with missing values set to ""; other ids are
                    // updated. Conditions are not deleted here; GpitemDelete does that.
                    if (dic["gpitem_id"].ToString() == "0")
                    {
                        dic.Remove("gpitem_id");
                        dic["gpitem_group"] = info["group_id"];
                        if (!dic.ContainsKey("gpitem_value1"))
                        {
                            dic["gpitem_value1"] = "";
                        }
                        if (!dic.ContainsKey("gpitem_value2"))
                        {
                            dic["gpitem_value2"] = "";
                        }
                        if (!dic.ContainsKey("gpitem_value3"))
                        {
                            dic["gpitem_value3"] = "";
                        }
                        if (!dic.ContainsKey("gpitem_value4"))
                        {
                            dic["gpitem_value4"] = "";
                        }
                        tsh.Insert(dic, "db_gpitem");
                    }
                    else
                    {
                        tsh.Update(dic, "db_gpitem", "gpitem_id");
                    }
                }

                tsh.TSCommit();

                if (loginInfo.Count > 0 && info2.Count > 0)
                {
                    LoginBLL.RiziInsert(datas_index, 1, info2["group_company"].ToString(), loginInfo["login_id"].ToString(), "修改自定义群体 " + (info.ContainsKey("group_name") ? info["group_name"] : info2["group_name"]).ToString(), "营销", loginInfo["login_store1"].ToString());
                }

                rm.code = 0;
                rm.msg = "操作成功";
                return rm;
            }
            catch (Exception ex)
            {
                tsh.TSRollback();

                Log.WriteSysLog(ex.ToString());

                rm.code = -1;
                rm.msg = "系统错误";
                return rm;
            }
        }

        /// <summary>
        /// 删除群体条件
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="gpitem_id"></param>
        /// <param name="sessionid"></param>
        /// <returns></returns>
        public static ReturnModel GpitemDelete(int datas_index, int gpitem_id, string sessionid)
        {
            BLLBase bll = new BLLBase(datas_index);
            ReturnModel rm = bll.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = bll.loginInfo;
            if (rm.code != 0)
            {
                return rm;
            }

            // Deletes without a transaction; when Delete returns false, rm keeps what
            // CheckUserAuthorization returned.
            if (DALHelp.Delete(datas_index, "gpitem_id", gpitem_id, "db_gpitem"))
            {
                rm.code = 0;
                rm.msg = "操作成功";
            }

            return rm;
        }

        #endregion

        #region 自定义群体-查看

        /// <summary>
        /// 查询条件构建
        /// </summary>
        /// <param name="list"></param>
        /// <param name="whereObj"></param>
        /// <returns></returns>
        public static WhereModel GroupMemberWhere(List<Dictionary<string, object>> list, Dictionary<string, object> whereObj)
        {
            // Turns a group's condition list into a WHERE over db_member. The base filter comes
            // from whereObj or from the company of the first condition. Active members not
            // excluded from marketing are always required. Each condition then adds one clause
            // whose parameter names end in its position i, so repeated fields do not collide.
            WhereModel wm = new WhereModel();
            StringBuilder whereStr = new StringBuilder();

            // With filters present, the status keys are removed before MemberWhere so they cannot
            // override the fixed status clause added below; this also removes them from the
            // caller's dictionary.
            if (whereObj.Count > 0)
            {
                //如果要显示出来-就不筛选状态
                if (whereObj.ContainsKey("member_isok"))
                {
                    whereObj.Remove("member_isok");
                }
                if (whereObj.ContainsKey("member_noactive"))
                {
                    whereObj.Remove("member_noactive");
                }
                // wm is replaced by MemberWhere's result, so its parameters are kept and the
                // condition parameters are appended to the same list.
                wm = MemberBLL.MemberWhere(whereObj);

                whereStr.Append(wm.where);
                // Cuts the five characters "where" and puts " and" back, so the text joins the
                // clauses below. This relies on MemberWhere returning text that starts with
                // "where".
                whereStr.Remove(0, 5);
                whereStr.Insert(0, " and");
            }
            else
            {
                whereStr.Append(" and member_company=@member_company_1");

                // With no filters the company comes from the first condition's gpitem_company; an
                // empty list gives company 0.
                wm.para.Add(DBHelper.CreateParameter("member_company_1", DbType.Int32, list.Count > 0 ? list[0]["gpitem_company"] : 0));
            }

            whereStr.Append(" and member_isok=1 and member_noactive=0");

            // symbol is shared across iterations; each case that uses it sets it again first.
            string symbol = "=";
            // i starts at 1 and rises per condition. Example: two member_money conditions produce
            // @member_money1_1/@member_money2_1 and @member_money1_2/@member_money2_2.
            int i = 0;
            foreach (Dictionary<string, object> dic in list)
            {
                i++;
                string field = dic["gpitem_field"].ToString();
                // For most fields type 1 means inside or equal and any other value means outside
                // or not equal; the four "countdate" cases use type 1 to 5 to pick an operator
                // instead.
                int type = Convert.ToInt16(dic["gpitem_type"]);
                string value1 = dic.ContainsKey("gpitem_value1") ? dic["gpitem_value1"].ToString() : "";
                string value2 = dic.ContainsKey("gpitem_value2") ? dic["gpitem_value2"].ToString() : "";
                string value3 = dic.ContainsKey("gpitem_value3") ? dic["gpitem_value3"].ToString() : "";
                string value4 = dic.ContainsKey("gpitem_value4") ? dic["gpitem_value4"].ToString() : "";
                switch (field)
                {
                    // value3 is a comma-wrapped id list. The member's store id wrapped in commas
                    // is searched in it: ">0" keeps members in the list (type 1), "<=0" keeps
                    // members outside it. Example: value3 ",2,7," and member_store 7 gives ",7,",
                    // which is found. An empty value3 adds no clause.
                    case "member_store":
                        if (value3 != "")
                        {
                            whereStr.Append(" and charindex(','+cast(member_store as varchar)+',',@member_store_" + i + ")" + (type == 1 ? ">0" : "<=0"));
                            wm.para.Add(DBHelper.CreateParameter("member_store_" + i, DbType.String, value3));
                        }
                        break;
                    case "member_login":
                        if (value3 != "")
                        {
                            whereStr.Append(" and charindex(','+cast(member_login as varchar)+',',@member_login_" + i + ")" + (type == 1 ? ">0" : "<=0"));
                            wm.para.Add(DBHelper.CreateParameter("member_login_" + i, DbType.String, value3));
                        }
                        break;
                    case "member_sex":
                        // Sex is compared directly with value1: "=" for type 1, "<>" otherwise.
                        whereStr.Append(" and member_sex" + (type == 1 ? "=" : "<>") + "@member_sex_" + i);
                        wm.para.Add(DBHelper.CreateParameter("member_sex_" + i, DbType.String, value1));
                        break;
                    // value1 and value2 are the lower and upper age; the clause is skipped if
                    // either is empty.
                    case "member_age":
                        if (value1 == "" || value2 == "")
                        {
                            break;
                        }
                        // Members without a birth date are left out for both types.
                        whereStr.Append(" and member_sdate is not null");
                        if (type == 1)
                        {
                            // member_age1 is today minus value1 years (latest birth date allowed)
                            // and member_age2 is today minus value2 years (earliest). Example:
                            // ages 20 to 30 keep birth dates between 30 and 20 years ago; the
                            // other type keeps those outside that span.
                            whereStr.Append(" and member_sdate<=@member_age1_" + i + " and member_sdate>=@member_age2_" + i);
                        }
                        else
                        {
                            whereStr.Append(" and (member_sdate>@member_age1_" + i + " or member_sdate<@member_age2_" + i + ")");
                        }
                        DateTime nDate = DateTime.Now;
                        string sdate = nDate.AddYears(-Convert.ToInt16(value1)).ToString("yyyy-MM-dd");
                        string edate = nDate.AddYears(-Convert.ToInt16(value2)).ToString("yyyy-MM-dd");
                        wm.para.Add(DBHelper.CreateParameter("member_age1_" + i, DbType.DateTime, sdate));
                        wm.para.Add(DBHelper.CreateParameter("member_age2_" + i, DbType.DateTime, edate));
                        break;
                    case "member_huoyuedu":
                        if (value3 != "")
                        {
                            whereStr.Append(" and charindex(','+cast(member_huoyuedu as varchar)+',',@member_huoyuedu_" + i + ")" + (type == 1 ? ">0" : "<=0"));
                            wm.para.Add(DBHelper.CreateParameter("member_huoyuedu_" + i, DbType.String, value3));
                        }
                        break;
                    case "member_class":
                        if (value3 != "")
                        {
                            whereStr.Append(" and charindex(','+cast(member_class as varchar)+',',@member_class_" + i + ")" + (type == 1 ? ">0" : "<=0"));
                            wm.para.Add(DBHelper.CreateParameter("member_class_" + i, DbType.String, value3));
                        }
                        break;
                    case "member_class2":
                        if (value3 != "")
                        {
                            whereStr.Append(" and charindex(','+cast(member_class2 as varchar)+',',@member_class2_" + i + ")" + (type == 1 ? ">0" : "<=0"));
                            wm.para.Add(DBHelper.CreateParameter("member_class2_" + i, DbType.String, value3));
                        }
                        break;
                    // Balance is member_money plus member_moneysong, tested against the closed
                    // range [value1, value2] for type 1, or outside it otherwise.
                    case "member_money":
                        if (value1 == "" || value2 == "")
                        {
                            break;
                        }
                        if (type == 1)
                        {
                            whereStr.Append(" and member_money+member_moneysong>=@member_money1_" + i + " and member_money+member_moneysong<=@member_money2_" + i);
                        }
                        else
                        {
                            whereStr.Append(" and (member_money+member_moneysong<@member_money1_" + i + " or member_money+member_moneysong>@member_money2_" + i + ")");
                        }
                        wm.para.Add(DBHelper.CreateParameter("member_money1_" + i, DbType.Decimal, value1));
                        wm.para.Add(DBHelper.CreateParameter("member_money2_" + i, DbType.Decimal, value2));
                        break;
                    // The column name is spliced from field, but only these six literal case
                    // labels reach this code, so the name always comes from this list. Parameters
                    // are named field+"1_"+i and field+"2_"+i.
                    case "member_point":
                    case "member_sellnumbe":
                    case "member_moneycount":
                    case "member_xjfcount":
                    case "member_yudingnumber":
                    case "member_yudingmoney":
                        if (value1 == "" || value2 == "")
                        {
                            break;
                        }
                        if (type == 1)
                        {
                            whereStr.Append(" and " + field + ">=@" + field + "1_" + i + " and " + field + "<=@" + field + "2_" + i);
                        }
                        else
                        {
                            whereStr.Append(" and (" + field + "<@" + field + "1_" + i + " or " + field + ">@" + field + "2_" + i + ")");
                        }
                        wm.para.Add(DBHelper.CreateParameter(field + "1_" + i, DbType.Decimal, value1));
                        wm.para.Add(DBHelper.CreateParameter(field + "2_" + i, DbType.Decimal, value2));
                        break;
                    // Uses the sum member_moneycount + member_xjfcount, with the same
                    // inside/outside range rule.
                    case "member_moneyscount":
                        if (value1 == "" || value2 == "")
                        {
                            break;
                        }
                        if (type == 1)
                        {
                            whereStr.Append(" and member_moneycount+member_xjfcount>=@member_moneyscount1_" + i + " and member_moneycount+member_xjfcount<=@member_moneyscount2_" + i);
                        }
                        else
                        {
                            whereStr.Append(" and (member_moneycount+member_xjfcount<@member_moneyscount1_" + i + " or member_moneycount+member_xjfcount>@member_moneyscount2_" + i + ")");
                        }
                        wm.para.Add(DBHelper.CreateParameter("member_moneyscount1_" + i, DbType.Decimal, value1));
                        wm.para.Add(DBHelper.CreateParameter("member_moneyscount2_" + i, DbType.Decimal, value2));
                        break;
                    // value1 is an operator, value2 a count and value3 an optional coupon id.
                    // Without value3 the member's member_juannumber is compared; with it, the
                    // member's unused (juanstock_statu=0) stock rows of that coupon are counted.
                    case "member_juannumbe":
                        if (value1 == "" || value2 == "")
                        {
                            break;
                        }

                        if (value3 == "")
                        {
                            if (type == 1)
                            {
                                // For type 1 value1 is used as the operator when IsCompareSymbol
                                // accepts it, otherwise "=".
                                whereStr.Append(" and member_juannumber" + (IsCompareSymbol(value1) ? value1 : "=") + "@member_juannumber_" + i);
                            }
                            else
                            {
                                //多条件 大于等于选项
                                if (value1 == "<=")
                                {
                                    whereStr.Append(" and member_juannumber>@member_juannumber_" + i);
                                }
                                else if (value1 == "<")
                                {
                                    whereStr.Append(" and member_juannumber>=@member_juannumber_" + i);
                                }
                                if (value1 == ">=")
                                {
                                    whereStr.Append(" and member_juannumber<@member_juannumber_" + i);
                                }
                                else if (value1 == ">")
                                {
                                    whereStr.Append(" and member_juannumber<=@member_juannumber_" + i);
                                }
                                else if (value1 == "=")
                                {
                                    whereStr.Append(" and member_juannumber<>@member_juannumber_" + i);
                                }
                            }
                        }
                        else
                        {
                            if (type == 1)
                            {
                                whereStr.Append(" and (select isnull(count(juanstock_id),0) from db_juanstock with (nolock) where juanstock_member=member_id and juanstock_juan=@juan_" + i + " and juanstock_statu=0)" + (IsCompareSymbol(value1) ? value1 : "=") + "@member_juannumber_" + i);
                            }
                            else
                            {
                                //多条件 大于等于选项
                                if (value1 == "<=")
                                {
                                    whereStr.Append(" and (select isnull(count(juanstock_id),0) from db_juanstock with (nolock) where juanstock_member=member_id and juanstock_juan=@juan_" + i + " and juanstock_statu=0)>@member_juannumber_" + i);
                                }
                                else if (value1 == "<")
                                {
                                    whereStr.Append(" and (select isnull(count(juanstock_id),0) from db_juanstock with (nolock) where juanstock_member=member_id and juanstock_juan=@juan_" + i + " and juanstock_statu=0)>=@member_juannumber_" + i);
                                }
                                if (value1 == ">=")
                                {
                                    whereStr.Append(" and (select isnull(count(juanstock_id),0) from db_juanstock with (nolock) where juanstock_member=member_id and juanstock_juan=@juan_" + i + " and juanstock_statu=0)<@member_juannumber_" + i);
                                }
                                else if (value1 == ">")
                                {
                                    whereStr.Append(" and (select isnull(count(juanstock_id),0) from db_juanstock with (nolock) where juanstock_member=member_id and juanstock_juan=@juan_" + i + " and juanstock_statu=0)<=@member_juannumber_" + i);
                                }
                                else if (value1 == "=")
                                {
                                    whereStr.Append(" and (select isnull(count(juanstock_id),0) from db_juanstock with (nolock) where juanstock_member=member_id and juanstock_juan=@juan_" + i + " and juanstock_statu=0)<>@member_juannumber_" + i);
                                }
                            }

                            // The coupon id parameter is added only on the value3 path, where the
                            // subquery refers to it.
                            wm.para.Add(DBHelper.CreateParameter("juan_" + i, DbType.Int32, value3));
                        }

                        // The count parameter is added whenever this case gets past the empty
                        // check, including when value1 matched no operator branch.
                        wm.para.Add(DBHelper.CreateParameter("member_juannumber_" + i, DbType.Int32, value2));
                        break;
                    // value1 and value2 are dates. The end gets " 23:59:59" so the whole end day
                    // is included. Type 1 keeps dates inside the range; the other type keeps dates
                    // on or before the start or on or after the end.
                    case "member_adddate":
                    case "member_selldate":
                        if (value1 == "" || value2 == "")
                        {
                            break;
                        }
                        if (type == 1)
                        {
                            whereStr.Append(" and " + field + ">=@" + field + "1_" + i + " and " + field + "<=@" + field + "2_" + i);
                        }
                        else
                        {
                            whereStr.Append(" and (" + field + "<=@" + field + "1_" + i + " or " + field + ">=@" + field + "2_" + i + ")");
                        }
                        wm.para.Add(DBHelper.CreateParameter(field + "1_" + i, DbType.DateTime, value1));
                        wm.para.Add(DBHelper.CreateParameter(field + "2_" + i, DbType.DateTime, value2 + " 23:59:59"));
                        break;
                    // value1 and value2 are day counts back from today. The range runs from today
                    // minus value2 days at 00:00 to today minus value1 days at 23:59:59. Example:
                    // 0 and 30 keep members whose last sale falls in the last 30 days including
                    // today.
                    case "member_selltian":
                        if (value1 == "" || value2 == "")
                        {
                            break;
                        }
                        if (type == 1)
                        {
                            whereStr.Append(" and member_selldate>=@member_selltian1_" + i + " and member_selldate<=@member_selltian2_" + i);
                        }
                        else
                        {
                            whereStr.Append(" and (member_selldate<=@member_selltian1_" + i + " or member_selldate>=@member_selltian2_" + i + ")");
                        }

                        wm.para.Add(DBHelper.CreateParameter("member_selltian1_" + i, DbType.DateTime, DateTime.Now.AddDays(-Convert.ToInt16(value2)).ToString("yyyy-MM-dd")));
                        wm.para.Add(DBHelper.CreateParameter("member_selltian2_" + i, DbType.DateTime, DateTime.Now.AddDays(-Convert.ToInt16(value1)).ToString("yyyy-MM-dd") + " 23:59:59"));
                        break;
                    // value1 and value2 are month-day strings ("MM-dd"); members whose birthday
                    // falls between them are matched, with separate dates for members flagged
                    // '农历'.
                    case "member_sdate":
                        if (value1 == "" || value2 == "")
                        {
                            break;
                        }
                        string startmonth = value1;
                        string endmonth = value2;
                        // A fixed year held in startyearnum makes the month-day strings parseable
                        // as full dates.
                        int startyearnum = 2016;
                        int startyear = startyearnum;
                        string startdate = startyear + "-" + startmonth;
                        string enddate = startyearnum + "-" + endmonth;
                        // A start after the end means the range crosses the new year, so the start
                        // moves to the previous year. Example: "12-20" to "01-10" becomes the
                        // December 20 of year Y-1 through January 10 of year Y.
                        if (Convert.ToDateTime(startdate) > Convert.ToDateTime(enddate))
                        {
                            startyear = startyearnum - 1;
                            startdate = startyear + "-" + startmonth;
                        }

                        // For members flagged '农历' both ends go through ChinaDate.GetSunYearDate,
                        // and their years are kept separately.
                        DateTime startdatel = ChinaDate.GetSunYearDate(Convert.ToDateTime(startdate));
                        int startyearl = startdatel.Year;
                        string startdate_datel = startdatel.ToString("yyyy-MM-dd");
                        DateTime enddatel = ChinaDate.GetSunYearDate(Convert.ToDateTime(enddate));
                        int endyearl = enddatel.Year;
                        string enddate_datel = enddatel.ToString("yyyy-MM-dd");
                        // If the converted start lands after the converted end, the start is moved
                        // into the year before the converted end's year, keeping its month and
                        // day.
                        if (Convert.ToDateTime(startdate_datel) > Convert.ToDateTime(enddate_datel))
                        {
                            startyearl = endyearl - 1;
                            startdate_datel = startyearl + "-" + startdatel.ToString("MM-dd");
                        }

                        // Members without a birth date are never matched.
                        whereStr.Append(" and member_sdate is not null");
                        // For each member, CONVERT style 110 gives "mm-dd-yyyy", so its first five
                        // characters are the birthday's "mm-dd". This is prefixed with the start
                        // year. When the range spans two years and that date lies before the
                        // start, the end year is used instead, so a January birthday lands after a
                        // December start.
                        whereStr.Append(" and (case when member_yinyang='农历' then");
                        whereStr.Append(" case when @startyearl_" + i + "<>@endyearl_" + i + " and @startyearl_" + i + "+'-'+CONVERT(varchar(5),member_sdate,110)<@startdate_datel_" + i + " then");
                        whereStr.Append(" @endyearl_" + i + "+'-'+CONVERT(varchar(5),member_sdate,110)");
                        whereStr.Append(" else");
                        whereStr.Append(" @startyearl_" + i + "+'-'+CONVERT(varchar(5),member_sdate,110)");
                        whereStr.Append(" end");
                        whereStr.Append(" else");
                        whereStr.Append(" case when @startyears_" + i + "<>@endyears_" + i + " and @startyears_" + i + "+'-'+CONVERT(varchar(5),member_sdate,110)<@startdate_dates_" + i + " then");
                        whereStr.Append(" @endyears_" + i + "+'-'+CONVERT(varchar(5),member_sdate,110)");
                        whereStr.Append(" else");
                        whereStr.Append(" @startyears_" + i + "+'-'+CONVERT(varchar(5),member_sdate,110)");
                        whereStr.Append(" end");
                        // Type 1 requires the placed birthday to be on or after the start and,
                        // below, on or before the end. The other type requires it before the start
                        // or after the end. The outer parenthesis opened in the text above closes
                        // on the end comparison.
                        if (type == 1)
                        {
                            whereStr.Append(" end>=case when member_yinyang='农历' then @startdate_datel_" + i + " else @startdate_dates_" + i + " end and");
                        }
                        else
                        {
                            whereStr.Append(" end<case when member_yinyang='农历' then @startdate_datel_" + i + " else @startdate_dates_" + i + " end or");
                        }
                        whereStr.Append(" case when member_yinyang='农历' then");
                        whereStr.Append(" case when @startyearl_" + i + "<>@endyearl_" + i + " and @startyearl_" + i + "+'-'+CONVERT(varchar(5),member_sdate,110)<@startdate_datel_" + i + " then");
                        whereStr.Append(" @endyearl_" + i + "+'-'+CONVERT(varchar(5),member_sdate,110)");
                        whereStr.Append(" else");
                        whereStr.Append(" @startyearl_" + i + "+'-'+CONVERT(varchar(5),member_sdate,110)");
                        whereStr.Append(" end");
                        whereStr.Append(" else");
                        whereStr.Append(" case when @startyears_" + i + "<>@endyears_" + i + " and @startyears_" + i + "+'-'+CONVERT(varchar(5),member_sdate,110)<@startdate_dates_" + i + " then");
                        whereStr.Append(" @endyears_" + i + "+'-'+CONVERT(varchar(5),member_sdate,110)");
                        whereStr.Append(" else");
                        whereStr.Append(" @startyears_" + i + "+'-'+CONVERT(varchar(5),member_sdate,110)");
                        whereStr.Append(" end");
                        if (type == 1)
                        {
                            whereStr.Append(" end<=case when member_yinyang='农历' then @enddate_datel_" + i + " else @enddate_dates_" + i + " end)");
                        }
                        else
                        {
                            whereStr.Append(" end>case when member_yinyang='农历' then @enddate_datel_" + i + " else @enddate_dates_" + i + " end)");
                        }
                        // The '农历' parameters carry the converted years and dates. The others
                        // carry startyear, startyearnum and the unconverted dates. Years are
                        // passed as strings so '+' in SQL joins them with the "-mm-dd" text.
                        wm.para.Add(DBHelper.CreateParameter("startyearl_" + i, DbType.String, startyearl));
                        wm.para.Add(DBHelper.CreateParameter("endyearl_" + i, DbType.String, endyearl));
                        wm.para.Add(DBHelper.CreateParameter("startdate_datel_" + i, DbType.DateTime, startdate_datel));
                        wm.para.Add(DBHelper.CreateParameter("enddate_datel_" + i, DbType.DateTime, enddate_datel));

                        wm.para.Add(DBHelper.CreateParameter("startyears_" + i, DbType.String, startyear));
                        wm.para.Add(DBHelper.CreateParameter("endyears_" + i, DbType.String, startyearnum));
                        wm.para.Add(DBHelper.CreateParameter("startdate_dates_" + i, DbType.DateTime, startdate));
                        wm.para.Add(DBHelper.CreateParameter("enddate_dates_" + i, DbType.DateTime, enddate));
                        break;
                    // Compares a member's paid total (order_moneyf + order_moneysongf + order_xjf)
                    // over orders with order_type 1 and order_statu 2 in a date range against
                    // value3. Type maps to the operator: 1 "<=", 2 "<", 3 ">=", 4 ">", 5 "=",
                    // anything else ">=". Example: type 3 with value3 500 keeps members whose
                    // total in the range is at least 500.
                    case "member_sellcountdate":
                        symbol = ">=";
                        if (type == 1)
                        {
                            symbol = "<=";
                        }
                        else if (type == 2)
                        {
                            symbol = "<";
                        }
                        else if (type == 3)
                        {
                            symbol = ">=";
                        }
                        else if (type == 4)
                        {
                            symbol = ">";
                        }
                        else if (type == 5)
                        {
                            symbol = "=";
                        }
                        // value1 and value2 bound order_adddate, with the end extended to
                        // 23:59:59; a non-empty value4 limits the orders to that store.
                        whereStr.Append(" and (select isnull(sum(order_moneyf+order_moneysongf+order_xjf),0) from db_order with (nolock) where order_adddate>=@startdate_sellcountdate_" + i + " and order_adddate<=@enddate_sellcountdate_" + i + " and order_member=member_id" + (value4 == "" ? "" : " and order_store=@orderstore_sellcountdate_" + i) + " and order_type=1 and order_statu=2)" + symbol + "@member_sellcountdate_" + i);
                        wm.para.Add(DBHelper.CreateParameter("startdate_sellcountdate_" + i, DbType.DateTime, value1));
                        wm.para.Add(DBHelper.CreateParameter("enddate_sellcountdate_" + i, DbType.DateTime, value2 + " 23:59:59"));
                        wm.para.Add(DBHelper.CreateParameter("member_sellcountdate_" + i, DbType.Decimal, value3));
                        if (value4 != "")
                        {
                            wm.para.Add(DBHelper.CreateParameter("orderstore_sellcountdate_" + i, DbType.Decimal, value4));
                        }
                        break;
                    // Same operator mapping and date range, but compares the number of matching
                    // orders instead of their total.
                    case "member_sellnumcountdate":
                        symbol = ">=";
                        if (type == 1)
                        {
                            symbol = "<=";
                        }
                        else if (type == 2)
                        {
                            symbol = "<";
                        }
                        else if (type == 3)
                        {
                            symbol = ">=";
                        }
                        else if (type == 4)
                        {
                            symbol = ">";
                        }
                        else if (type == 5)
                        {
                            symbol = "=";
                        }
                        whereStr.Append(" and (select isnull(count(order_id),0) from db_order with(nolock)");
                        whereStr.Append(" where order_adddate>=@startdate_sellnumcountdate_" + i + " and order_adddate<=@enddate_sellnumcountdate_" + i + " and order_member=member_id" + (value4 == "" ? "" : " and order_store=@orderstore_sellnumcountdate_" + i) + " and order_type=1 and order_statu=2)" + symbol + "@member_sellnumcountdate_" + i);
                        wm.para.Add(DBHelper.CreateParameter("startdate_sellnumcountdate_" + i, DbType.DateTime, value1));
                        wm.para.Add(DBHelper.CreateParameter("enddate_sellnumcountdate_" + i, DbType.DateTime, value2 + " 23:59:59"));
                        wm.para.Add(DBHelper.CreateParameter("member_sellnumcountdate_" + i, DbType.Decimal, value3));
                        if (value4 != "")
                        {
                            wm.para.Add(DBHelper.CreateParameter("orderstore_sellnumcountdate_" + i, DbType.Decimal, value4));
                        }
                        break;
                    // Counts the member's bookings in the date range with yuding_statu above 1 and
                    // not 9, optionally at store value4, and compares with value3.
                    case "member_yudingnumcountdate":
                        symbol = ">=";
                        if (type == 1)
                        {
                            symbol = "<=";
                        }
                        else if (type == 2)
                        {
                            symbol = "<";
                        }
                        else if (type == 3)
                        {
                            symbol = ">=";
                        }
                        else if (type == 4)
                        {
                            symbol = ">";
                        }
                        else if (type == 5)
                        {
                            symbol = "=";
                        }
                        whereStr.Append(" and (select isnull(count(yuding_id),0) from db_yuding with(nolock)");
                        whereStr.Append(" where yuding_date>=@startdate_yudingnumcountdate_" + i + " and yuding_date<=@enddate_yudingnumcountdate_" + i + " and yuding_member=member_id" + (value4 == "" ? "" : " and yuding_store=@yudingstore_yudingnumcountdate_" + i) + " and yuding_statu>1 and yuding_statu<>9)" + symbol + "@member_yudingnumcountdate_" + i);
                        wm.para.Add(DBHelper.CreateParameter("startdate_yudingnumcountdate_" + i, DbType.DateTime, value1));
                        wm.para.Add(DBHelper.CreateParameter("enddate_yudingnumcountdate_" + i, DbType.DateTime, value2 + " 23:59:59"));
                        wm.para.Add(DBHelper.CreateParameter("member_yudingnumcountdate_" + i, DbType.Decimal, value3));
                        if (value4 != "")
                        {
                            wm.para.Add(DBHelper.CreateParameter("yudingstore_yudingnumcountdate_" + i, DbType.Decimal, value4));
                        }
                        break;
                    // Same booking filter as above, but compares the sum of yuding_money.
                    case "member_yudingcountdate":
                        symbol = ">=";
                        if (type == 1)
                        {
                            symbol = "<=";
                        }
                        else if (type == 2)
                        {
                            symbol = "<";
                        }
                        else if (type == 3)
                        {
                            symbol = ">=";
                        }
                        else if (type == 4)
                        {
                            symbol = ">";
                        }
                        else if (type == 5)
                        {
                            symbol = "=";
                        }
                        whereStr.Append(" and (select isnull(sum(yuding_money),0) from db_yuding with(nolock)");
                        whereStr.Append(" where yuding_date>=@startdate_yudingcountdate_" + i + " and yuding_date<=@enddate_yudingcountdate_" + i + " and yuding_member=member_id" + (value4 == "" ? "" : " and yuding_store=@yudingstore_yudingcountdate_" + i) + " and yuding_statu>1 and yuding_statu<>9)" + symbol + "@member_yudingcountdate_" + i);
                        wm.para.Add(DBHelper.CreateParameter("startdate_yudingcountdate_" + i, DbType.DateTime, value1));
                        wm.para.Add(DBHelper.CreateParameter("enddate_yudingcountdate_" + i, DbType.DateTime, value2 + " 23:59:59"));
                        wm.para.Add(DBHelper.CreateParameter("member_yudingcountdate_" + i, DbType.Decimal, value3));
                        if (value4 != "")
                        {
                            wm.para.Add(DBHelper.CreateParameter("yudingstore_yudingcountdate_" + i, DbType.Decimal, value4));
                        }
                        break;
                    // Average booking money per member_yudingzuo, taken as 0 when member_yudingzuo
                    // is 0 so the division never runs on zero; tested against the range [value1,
                    // value2].
                    case "zuoave":
                        if (value1 == "" || value2 == "")
                        {
                            break;
                        }
                        if (type == 1)
                        {
                            whereStr.Append(" and (case when member_yudingzuo=0 then 0 else member_yudingmoney/member_yudingzuo end)>=@" + field + "1_" + i + " and (case when member_yudingzuo=0 then 0 else member_yudingmoney/member_yudingzuo end)<=@" + field + "2_" + i);
                        }
                        else
                        {
                            whereStr.Append(" and ((case when member_yudingzuo=0 then 0 else member_yudingmoney/member_yudingzuo end)<@" + field + "1_" + i + " or (case when member_yudingzuo=0 then 0 else member_yudingmoney/member_yudingzuo end)>@" + field + "2_" + i + ")");
                        }
                        wm.para.Add(DBHelper.CreateParameter(field + "1_" + i, DbType.Decimal, value1));
                        wm.para.Add(DBHelper.CreateParameter(field + "2_" + i, DbType.Decimal, value2));
                        break;
                    // Same average rule, divided by member_yudingren.
                    case "renave":
                        if (value1 == "" || value2 == "")
                        {
                            break;
                        }
                        if (type == 1)
                        {
                            whereStr.Append(" and (case when member_yudingren=0 then 0 else member_yudingmoney/member_yudingren end)>=@" + field + "1_" + i + " and (case when member_yudingren=0 then 0 else member_yudingmoney/member_yudingren end)<=@" + field + "2_" + i);
                        }
                        else
                        {
                            whereStr.Append(" and ((case when member_yudingren=0 then 0 else member_yudingmoney/member_yudingren end)<@" + field + "1_" + i + " or (case when member_yudingren=0 then 0 else member_yudingmoney/member_yudingren end)>@" + field + "2_" + i + ")");
                        }
                        wm.para.Add(DBHelper.CreateParameter(field + "1_" + i, DbType.Decimal, value1));
                        wm.para.Add(DBHelper.CreateParameter(field + "2_" + i, DbType.Decimal, value2));
                        break;
                    // Conditions with any other field name add nothing.
                    default:
                        break;
                }
            }

            // The text is never empty at this point because the status clause is always appended,
            // so it always gets a leading "where".
            if (whereStr.Length > 5)
            {
                whereStr.Remove(0, 4);
                whereStr.Insert(0, "where");
            }

            wm.where = whereStr.ToString();

            return wm;
        }

        /// <summary>
        /// 查询群体会员数量
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="list"></param>
        /// <param name="sessionid"></param>
        /// <returns></returns>
        public static ReturnModel GroupMemberSum(int datas_index, List<Dictionary<string, object>> list, string sessionid)
        {
            ReturnModel rm = new ReturnModel();

            if (sessionid != "")
            {
                BLLBase bll = new BLLBase(datas_index);
                rm = bll.CheckUserAuthorization(sessionid);
                Dictionary<string, object> infoDic = bll.loginInfo;
                if (rm.code != 0)
                {
                    return rm;
                }
            }

            // Passes an empty filter dictionary, so the company comes from the first condition's
            // gpitem_company.
            WhereModel wm = GroupMemberWhere(list, new Dictionary<string, object>());

            // The db_member alias b matches the one GroupMemberSelect uses; the clauses use
            // unqualified member columns.
            string sql = "select count(member_id) as numbe from db_member as b with (nolock) " + wm.where;

            // The scalar count goes into rm.attr, not into list or data.
            rm.attr = DBHelper.DBNList[datas_index].ExecuteScalar(sql, wm.para.ToArray());

            rm.code = 0;
            rm.msg = "";

            return rm;
        }

        /// <summary>
        /// 查询群体会员记录
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="whereObj"></param>
        /// <param name="orderStr"></param>
        /// <param name="sessionid"></param>
        /// <returns></returns>
        public static ReturnModel GroupMemberSelect(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            ReturnModel rm = new ReturnModel();

            if (sessionid != "")
            {
                BLLBase bll = new BLLBase(datas_index);
                rm = bll.CheckUserAuthorization(sessionid);
                Dictionary<string, object> infoDic = bll.loginInfo;
                if (rm.code != 0)
                {
                    return rm;
                }
            }

            // whereObj must carry group_id. The conditions are loaded through GroupOne, which
            // needs no session, and whereObj itself then acts as the base filter in
            // GroupMemberWhere.
            List<Dictionary<string, object>> list = GroupOne(datas_index, Convert.ToInt32(whereObj["group_id"])).list;

            WhereModel wm = GroupMemberWhere(list, whereObj);

            string tables = "db_member as b with (nolock)";

            string fields = "member_id,member_openid2,member_code,member_store,member_sex,member_name,member_sdate";

            rm.list = DALHelp.SelectBy(datas_index, wm.where, tables, fields, orderStr, wm.para.ToArray());

            rm.code = 0;
            rm.msg = "";
            return rm;
        }

        #endregion

        #region 抽奖记录

        /// <summary>
        /// 查询条件构建
        /// </summary>
        /// <param name="whereObj"></param>
        /// <returns></returns>
        public static WhereModel GameOrderWhere(Dictionary<string, object> whereObj)
        {
            // Builds the filter for draw records. Unlike the other builders, keyword is an exact
            // match on keyfield, not a substring search.
            WhereModel wm = new WhereModel();
            StringBuilder whereStr = new StringBuilder();

            if (whereObj.ContainsKey("startdate") && whereObj["startdate"].ToString() != "")
            {
                // startdate and enddate bound gameorder_adddate inclusively; either can be given
                // alone.
                whereStr.Append(" and gameorder_adddate>=@startdate");

                wm.para.Add(DBHelper.CreateParameter("startdate", DbType.DateTime, whereObj["startdate"]));
            }
            if (whereObj.ContainsKey("enddate") && whereObj["enddate"].ToString() != "")
            {
                whereStr.Append(" and gameorder_adddate<=@enddate");

                wm.para.Add(DBHelper.CreateParameter("enddate", DbType.DateTime, whereObj["enddate"]));
            }
            if (whereObj.ContainsKey("keyword") && whereObj["keyword"].ToString() != "")
            {
                whereStr.Append(" and " + SafeField(whereObj["keyfield"]) + "=@keyword");

                wm.para.Add(DBHelper.CreateParameter("keyword", DbType.String, whereObj["keyword"]));
            }

            if (whereObj.ContainsKey("gameorder_member") && whereObj["gameorder_member"].ToString() != "")
            {
                whereStr.Append(" and gameorder_member=@gameorder_member");

                wm.para.Add(DBHelper.CreateParameter("gameorder_member", DbType.Int32, whereObj["gameorder_member"]));
            }
            if (whereObj.ContainsKey("gameorder_company") && whereObj["gameorder_company"].ToString() != "")
            {
                whereStr.Append(" and gameorder_company=@gameorder_company");

                wm.para.Add(DBHelper.CreateParameter("gameorder_company", DbType.Int32, whereObj["gameorder_company"]));
            }
            if (whereObj.ContainsKey("gameorder_store") && whereObj["gameorder_store"].ToString() != "")
            {
                whereStr.Append(" and gameorder_store=@gameorder_store");

                wm.para.Add(DBHelper.CreateParameter("gameorder_store", DbType.Int32, whereObj["gameorder_store"]));
            }
            if (whereObj.ContainsKey("gameorder_active") && whereObj["gameorder_active"].ToString() != "")
            {
                whereStr.Append(" and gameorder_active=@gameorder_active");

                wm.para.Add(DBHelper.CreateParameter("gameorder_active", DbType.Int32, whereObj["gameorder_active"]));
            }
            if (whereObj.ContainsKey("gameorder_acjuan") && whereObj["gameorder_acjuan"].ToString() != "")
            {
                whereStr.Append(" and gameorder_acjuan=@gameorder_acjuan");

                wm.para.Add(DBHelper.CreateParameter("gameorder_acjuan", DbType.Int32, whereObj["gameorder_acjuan"]));
            }
            if (whereObj.ContainsKey("gameorder_juan") && whereObj["gameorder_juan"].ToString() != "")
            {
                whereStr.Append(" and gameorder_juan=@gameorder_juan");

                wm.para.Add(DBHelper.CreateParameter("gameorder_juan", DbType.Int32, whereObj["gameorder_juan"]));
            }
            if (whereObj.ContainsKey("gameorder_zj") && whereObj["gameorder_zj"].ToString() != "")
            {
                // gameorder_zj "0" keeps draws that won nothing (gameorder_juan 0); any other
                // non-empty value keeps draws with a prize.
                if (whereObj["gameorder_zj"].ToString() == "0")
                {
                    whereStr.Append(" and gameorder_juan=0");
                }
                else
                {
                    whereStr.Append(" and gameorder_juan>0");
                }
            }
            if (whereObj.ContainsKey("isyuding") && whereObj["isyuding"].ToString() != "")
            {
                // isyuding "1" with a positive yuding_id keeps draws of that booking; any other
                // isyuding value keeps draws not linked to a booking (gameorder_yuding 0).
                if (whereObj["isyuding"].ToString() == "1" && whereObj.ContainsKey("yuding_id") && Convert.ToInt32(whereObj["yuding_id"]) > 0)
                {
                    whereStr.Append(" and gameorder_yuding=@gameorder_yuding");

                    wm.para.Add(DBHelper.CreateParameter("gameorder_yuding", DbType.Int32, whereObj["yuding_id"]));
                }
                else
                {
                    whereStr.Append(" and gameorder_yuding=0");
                }
            }

            // Turns the leading " and" into "where", as in the other builders.
            if (whereStr.Length > 5)
            {
                whereStr.Remove(0, 4);
                whereStr.Insert(0, "where");
            }

            wm.where = whereStr.ToString();

            return wm;
        }

        /// <summary>
        /// 查询分页记录
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="page"></param>
        /// <param name="limit"></param>
        /// <param name="whereObj"></param>
        /// <param name="orderStr"></param>
        /// <param name="sessionid"></param>
        /// <returns></returns>
        public static PageModel GameOrderPage(int datas_index, int page, int limit, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            PageModel pm = new PageModel();
            ReturnModel rm = new ReturnModel();

            if (sessionid != "")
            {
                BLLBase bll = new BLLBase(datas_index);
                rm = bll.CheckUserAuthorization(sessionid);
                Dictionary<string, object> infoDic = bll.loginInfo;
                if (rm.code != 0)
                {
                    pm.code = rm.code;
                    pm.msg = rm.msg;
                    return pm;
                }
            }

            WhereModel wm = GameOrderWhere(whereObj);

            // Left joins add company, store, member and coupon names; draws without a prize keep a
            // null juan_name.
            string tables = "db_gameorder with (nolock) left join db_company with (nolock) on company_id=gameorder_company left join db_store with (nolock) on store_id=gameorder_store left join db_member with (nolock) on member_id=gameorder_member left join db_juan with (nolock) on juan_id=gameorder_juan";

            string fields = "gameorder_id, gameorder_company,gameorder_store,gameorder_member,gameorder_active,gameorder_juan,gameorder_acjuan,gameorder_number,gameorder_pointf,gameorder_points,gameorder_adddate,member_name,member_code,juan_name,company_pinpai,store_name";

            string key = "gameorder_id";
            string keyOrder = "";
            Dictionary<string, string> sumObj = new Dictionary<string, string>();

            PageHelp ph = new PageHelp(datas_index)
            {
                PageIndex = page,
                PageSize = limit
            };
            // Paging uses gameorder_id as the key column, with an empty sum list.
            ph.PageSelectBy(wm.where, tables, fields, orderStr, sumObj, key, keyOrder, wm.para.ToArray());

            pm.code = 0;
            pm.msg = "";
            pm.page = ph.PageIndex;
            pm.count = ph.RecordCount;
            pm.list = ph.rows;
            pm.data = ph.SumInfo;

            return pm;
        }

        /// <summary>
        /// 查询记录
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="whereObj"></param>
        /// <param name="orderStr"></param>
        /// <param name="sessionid"></param>
        /// <returns></returns>
        public static ReturnModel GameOrderSelect(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            ReturnModel rm = new ReturnModel();

            if (sessionid != "")
            {
                BLLBase bll = new BLLBase(datas_index);
                rm = bll.CheckUserAuthorization(sessionid);
                Dictionary<string, object> infoDic = bll.loginInfo;
                if (rm.code != 0)
                {
                    return rm;
                }
            }

            WhereModel wm = GameOrderWhere(whereObj);

            string tables = "db_gameorder with (nolock) left join db_company with (nolock) on company_id=gameorder_company left join db_store with (nolock) on store_id=gameorder_store left join db_member with (nolock) on member_id=gameorder_member left join db_juan with (nolock) on juan_id=gameorder_juan";

            string fields = "gameorder_id, gameorder_company,gameorder_store,gameorder_member,gameorder_active,gameorder_juan,gameorder_acjuan,gameorder_number,gameorder_pointf,gameorder_points,gameorder_adddate,member_name,member_code,juan_name,company_pinpai,store_name";

            // Unpaged form of GameOrderPage with the same tables and columns.
            rm.list = DALHelp.SelectBy(datas_index, wm.where, tables, fields, orderStr, wm.para.ToArray());

            rm.code = 0;
            rm.msg = "";

            return rm;
        }

        /// <summary>
        /// 查询一条抽奖记录
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="gameorder_id"></param>
        /// <returns></returns>
        public static ReturnModel GameOrderOne(int datas_index, int gameorder_id)
        {
            ReturnModel rm = new ReturnModel();

            rm.code = 0;
            rm.msg = "";
            // No session check; every db_gameorder column is returned for the id.
            rm.data = BLLHelp.SelectKey(datas_index, "gameorder_id", gameorder_id, "db_gameorder with (nolock)", "*");

            return rm;
        }
        #endregion

        #region 营销执行

        /// <summary>
        /// 插入记录
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="info"></param>
        /// <param name="juanstockinfo"></param>
        /// <returns></returns>
        public static ReturnModel GameOrderInsert(int datas_index, Dictionary<string, object> info, Dictionary<string, object> juanstockinfo)
        {
            ReturnModel rm = new ReturnModel();

            // Has no session check. The member is loaded first; if not found, nothing is written.
            Dictionary<string, object> member_info = MemberDao.MemberLoginById(datas_index, info["gameorder_member"].ToString(), true);
            if (member_info.Count == 0)
            {
                rm.code = -1;
                rm.msg = "会员不存在，操作失败";
                return rm;
            }
            // Add throws if the caller already set gameorder_adddate; gameorder_yuding defaults to
            // 0 when missing.
            info.Add("gameorder_adddate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            if (!info.ContainsKey("gameorder_yuding"))
            {
                info["gameorder_yuding"] = 0;
            }

            TSHelper tsh = new TSHelper(datas_index);
            try
            {
                // The draw record and, when a prize was won, the coupon stock and the member's
                // coupon count are all written in the same transaction.
                tsh.Insert(info, "db_gameorder");
                if (info["gameorder_juan"].ToString() != "0")
                {
                    // juanstockinfo must carry juanstock_number and juanstock_member whenever
                    // gameorder_juan is not "0".
                    int juannum = Convert.ToInt16(juanstockinfo["juanstock_number"]);
                    // The stock insert runs inside this transaction (tsh is passed). A non-zero
                    // code from it rolls back the draw record too and is returned as is.
                    rm = OrderBLL.JuanStockInsert(datas_index, juanstockinfo, 0, 0, "", tsh);
                    if (rm.code != 0)
                    {
                        tsh.TSRollback();
                        return rm;
                    }
                    // The member's coupon count is raised by the number of coupons just issued.
                    tsh.ExecuteNonQuery("update db_member set member_juannumber=member_juannumber+@member_juannumber where member_id=@member_id",
                                         DBHelper.CreateParameter("member_id", DbType.Int32, juanstockinfo["juanstock_member"]),
                                         DBHelper.CreateParameter("member_juannumber", DbType.Int16, juannum));
                    // The loaded member copy is updated the same way and, after commit, stored
                    // with Utils.SetCache under "member_" + datas_index + "_" + member_id.
                    // Example: 4 held plus 2 won gives 6 in both the table and the cached copy.
                    member_info["member_juannumber"] = Convert.ToInt32(member_info["member_juannumber"]) + juannum;
                }

                tsh.TSCommit();

                Utils.SetCache("member_" + datas_index + "_" + member_info["member_id"], member_info);

                rm.code = 0;
                rm.msg = "操作成功";
                return rm;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());

                tsh.TSRollback();

                rm.code = -1;
                rm.msg = "系统错误";
                return rm;
            }
        }

        /// <summary>
        /// 删除记录
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="gameorder_id"></param>
        /// <param name="sessionid"></param>
        /// <returns></returns>
        public static ReturnModel GameOrderDelete(int datas_index, int gameorder_id, string sessionid)
        {
            BLLBase bll = new BLLBase(datas_index);
            ReturnModel rm = bll.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = bll.loginInfo;
            if (rm.code != 0)
            {
                return rm;
            }

            // Company and prize id are read first for the log line; the delete itself is a single
            // DALHelp call without a transaction.
            Dictionary<string, object> info = DALHelp.SelectKey(datas_index, "gameorder_id", gameorder_id, "db_gameorder with (nolock)", "gameorder_company,gameorder_juan");

            if (DALHelp.Delete(datas_index, "gameorder_id", gameorder_id, "db_gameorder"))
            {
                if (loginInfo.Count > 0 && info.Count > 0)
                {
                    LoginBLL.RiziInsert(datas_index, 1, info["gameorder_company"].ToString(), loginInfo["login_id"].ToString(), "删除抽奖记录 奖品ID：" + info["gameorder_juan"].ToString(), "营销", loginInfo["login_store1"].ToString());
                }

                rm.code = 0;
                rm.msg = "操作成功";
            }
            else
            {
                rm.code = -1;
                rm.msg = "操作失败";
            }


            return rm;
        }

        /// <summary>
        /// ６号要约领取优惠券
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="activeInfo"></param>
        public static void Active6(int datas_index, Dictionary<string, object> activeInfo)
        {
            // Everything runs inside one try; any failure is only logged, and members handled
            // before the failure keep their coupons and messages.
            try
            {
                string company_id = activeInfo["active_company"].ToString();

                List<Dictionary<string, object>> acjuanlist = new List<Dictionary<string, object>>();

                Dictionary<string, object> ruleinfo = new Dictionary<string, object>();

                // Rules come in rule_id order, and the loop stops after the first one, so only the
                // first rule's coupons and message texts are used.
                string sql2 = "select rule_id,rule_sendwx,rule_sendsms,rule_sendauto,rule_memo from db_rule With (nolock) where rule_active=@rule_active order by rule_id";
                Dictionary<string, object> dic2 = new Dictionary<string, object>();
                dic2.Add("rule_active", activeInfo["active_id"].ToString());
                List<Dictionary<string, object>> list2 = DALHelp.Selects(datas_index, sql2, DBHelper.CreateParameters(dic2));

                foreach (Dictionary<string, object> dic3 in list2)
                {
                    string keyword1 = "";
                    string keyword2 = "";
                    // CreateJuanstockInfo returns coupon stock templates in list and a dictionary
                    // with keyword1 and keyword2 in data; both keywords are stored on the rule for
                    // the messages below.
                    ReturnModel rm3 = OrderBLL.CreateJuanstockInfo(datas_index, company_id, activeInfo["active_id"].ToString(), dic3["rule_id"].ToString());
                    acjuanlist = rm3.list;
                    keyword1 = ((Dictionary<string, object>)rm3.data)["keyword1"].ToString();
                    keyword2 = ((Dictionary<string, object>)rm3.data)["keyword2"].ToString();
                    dic3["keyword1"] = keyword1;
                    dic3["keyword2"] = keyword2;
                    ruleinfo = dic3;
                    break;
                }

                // With an empty active_memberclass the members come from MemberBLL.MemberSelect
                // for the company and the activity's active_group.
                List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
                //如果从全部会员进入,就找员工,如果是会员分组,就找导入文件中的
                if (activeInfo["active_memberclass"].ToString() == "")
                {
                    Dictionary<string, object> dic = new Dictionary<string, object>();
                    dic.Add("member_company", company_id);
                    dic.Add("group_id", activeInfo["active_group"]);
                    list = MemberBLL.MemberSelect(datas_index, dic, "order by member_id", "", "member_id,member_openid,member_openid2,member_models,member_store,member_code").list;
                }
                else
                {
                    // Otherwise active_memberclass names an uploaded Excel file under
                    // \Upload\{company}\excel\. Its "手机号" column is matched against member_code
                    // within the company; a missing file leaves the list empty.
                    string path = "\\Upload\\" + company_id + "\\excel\\";
                    path = Utils.GetMapPath(path) + activeInfo["active_memberclass"].ToString();

                    if (File.Exists(path))
                    {
                        System.Data.DataTable dt = Utils.GetExcelDatatable(path);
                        string tel = "";
                        for (int i = 0; i < dt.Rows.Count; i++)
                        {
                            string phoneno = dt.Rows[i]["手机号"].ToString().Trim();
                            if (phoneno != "")
                            {
                                Dictionary<string, object> info = DALHelp.SelectOne(datas_index, "select member_id,member_openid,member_openid2,member_models,member_store,member_code from db_member with (nolock) where member_code=@member_code and member_company=@member_company",
                                                                    DBHelper.CreateParameter("member_code", DbType.String, phoneno),
                                                                    DBHelper.CreateParameter("member_company", DbType.Int32, company_id));
                                // Numbers with no member are gathered and written to the
                                // Temp\Active log in one entry, not sent.
                                if (info.Count == 0)
                                {
                                    tel = tel + phoneno + "\r\n";
                                }
                                else
                                    list.Add(info);
                            }
                        }

                        if (tel != "")
                        {
                            Log.WriteSysLog("Temp\\Active", "由于会员不存在，下列手机号没有发送成功\r\n" + tel);
                        }
                    }
                }

                // rule_memo is the SMS text; with no rules, ruleinfo is empty, this lookup throws,
                // and the catch logs it before any member is handled.
                string sign = ruleinfo["rule_memo"].ToString();

                Dictionary<string, object> cinfo = GestDao.CompanyById(datas_index, company_id, true);
                // The company's sign is the default SMS signature; a store with a non-empty
                // store_sign replaces it.
                string company_sign = cinfo["company_sign"].ToString();

                //如果有用券信息 才进来发送
                foreach (Dictionary<string, object> dic in list)
                {
                    string member_id = dic["member_id"].ToString();
                    string member_code = dic["member_code"].ToString();
                    string member_openid = dic["member_openid"].ToString();
                    string member_openid2 = dic["member_openid2"].ToString();
                    long member_models = Convert.ToInt64(dic["member_models"]);
                    //如果有门店信息.优先用会员门店
                    string storeid = dic["member_store"].ToString();
                    //如果有指定-优先用指定的门店
                    if (activeInfo["active_store"].ToString() != "0")
                    {
                        storeid = activeInfo["active_store"].ToString();
                    }

                    // The store's store_appid2, store_secret2 and store_model5 are needed for the
                    // openid2 message; when the store is not found they stay empty and that path
                    // is not taken.
                    Dictionary<string, object> StoreInfo = StoreDao.StoreByID(datas_index, storeid, true);
                    string appid = "";
                    string secret = "";
                    string murl = "";
                    string store_name = "";
                    string store_address = "";
                    if (StoreInfo.Count > 0)
                    {
                        if (StoreInfo["store_sign"].ToString() != "")
                        {
                            company_sign = StoreInfo["store_sign"].ToString();
                        }
                        appid = StoreInfo["store_appid2"].ToString();
                        secret = StoreInfo["store_secret2"].ToString();
                        murl = StoreInfo["store_model5"].ToString();
                        store_name = StoreInfo["store_name"].ToString();
                        store_address = StoreInfo["store_address"].ToString();
                    }

                    //（2）微信服务号的模版消息推送（图文消息写折扣券、优惠券、日用品礼品领取时间、有效期、指定门店到店使用）。  		
                    if (activeInfo["active_id"].ToString() == "75" && Convert.ToInt32(member_id) < 320004)
                    {

                    }
                    else
                    {
                        if (acjuanlist.Count > 0)
                        {
                            // WeChat is tried only when the rule has coupons, and either the rule
                            // sends automatically and the member is reachable there (models bit 32
                            // or a non-empty openid2), or rule_sendwx is 1.
                            if ((Convert.ToInt16(ruleinfo["rule_sendauto"]) == 1 && ((member_models & 32) == 32 || member_openid2 != "")) || Convert.ToInt16(ruleinfo["rule_sendwx"]) == 1)
                            {
                                // The openid2 template message is preferred when the store's
                                // credentials are all set; otherwise sendJuanWX to member_openid
                                // is used when models bit 32 is set.
                                if (member_openid2 != "" && murl != "" && appid != "" && secret != "")
                                {
                                    WXMessageBLL.sendActive(company_id, storeid, member_openid2, "优惠券领取", ruleinfo["keyword1"].ToString(), store_name, store_address, appid, secret, murl);
                                }
                                else if ((member_models & 32) == 32)
                                {
                                    WXMessageBLL.sendJuanWX(company_id, storeid, member_openid, ruleinfo["keyword1"].ToString(), ruleinfo["keyword2"].ToString(), StoreInfo.Count > 0 ? StoreInfo["store_name"].ToString() : cinfo["company_pinpai"].ToString());
                                }
                            }
                        }

                        // SMS goes out in auto mode when the member has neither models bit 32 nor
                        // openid2, or always when rule_sendsms is 1. Example: auto mode with
                        // models 0 and no openid2 gets SMS only; models 32 gets WeChat only.
                        if ((Convert.ToInt16(ruleinfo["rule_sendauto"]) == 1 && ((member_models & 32) != 32 && member_openid2 == "")) || Convert.ToInt16(ruleinfo["rule_sendsms"]) == 1)
                        {
                            // SMS also needs a known store with store_smsnumbe above 0, an
                            // 11-digit member_code starting with "1", and non-empty rule text.
                            if (StoreInfo.Count > 0 && Convert.ToInt32(StoreInfo["store_smsnumbe"]) > 0 && member_code.Substring(0, 1) == "1" && member_code.Length == 11 && sign != "")
                            {
                                SmsSend.SmsJuanSend(datas_index, company_id, storeid, member_id, member_code, company_sign, sign, 1);
                            }
                        }

                        //生成优惠券记录						
                        foreach (Dictionary<string, object> dicnew in acjuanlist)
                        {
                            // Each template is copied before member and store are filled in, so
                            // the shared template list is not changed between members.
                            Dictionary<string, object> newdic = new Dictionary<string, object>();

                            foreach (var key in dicnew.Keys)
                            {
                                object attr = dicnew[key];
                                newdic.Add(key, attr);
                            }

                            newdic["juanstock_store"] = storeid;
                            newdic["juanstock_member"] = member_id;

                            // Stock rows are inserted with a null TSHelper, one call per coupon,
                            // and the result of each call is not checked.
                            OrderBLL.JuanStockInsert(datas_index, newdic, 0, 0, "", null);
                        }
                    }
                }


            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
            }
        }

        /// <summary>
        /// 4号要约领取优惠券
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="activeInfo"></param>
        public static void Active4(int datas_index, Dictionary<string, object> activeInfo)
        {
            // Sends birthday coupons: members whose birthday falls within the next few days are
            // flagged once and issued the first rule's coupons. Failures are only logged.
            try
            {
                string company_id = activeInfo["active_company"].ToString();
                // Defaults used only when the activity has no rules: 7 days ahead, 365 days of
                // recent activity, range 1. The first rule replaces them.
                int tianshu = 7;
                int tianshuhou = 365;
                int active_range = 1;
                string active_store = activeInfo["active_stores"].ToString();
                string member_class = activeInfo["active_memberclass"].ToString();
                string member_class2 = activeInfo["active_memberclass2"].ToString();
                string startdate = Convert.ToDateTime(activeInfo["active_startdate"]).ToString("yyyy-MM-dd HH:mm:ss");
                string enddate = Convert.ToDateTime(activeInfo["active_enddate"]).ToString("yyyy-MM-dd HH:mm:ss");

                List<Dictionary<string, object>> acjuanlist = new List<Dictionary<string, object>>();

                Dictionary<string, object> ruleinfo = new Dictionary<string, object>();

                string sql2 = "select rule_id,rule_sendwx,rule_sendsms,rule_sendauto,rule_memo,rule_cishu1,rule_cishu2,rule_songtype1 from db_rule With (nolock) where rule_active=@rule_active order by rule_id";
                Dictionary<string, object> dic2 = new Dictionary<string, object>();
                dic2.Add("rule_active", activeInfo["active_id"].ToString());
                List<Dictionary<string, object>> list2 = DALHelp.Selects(datas_index, sql2, DBHelper.CreateParameters(dic2));
                foreach (Dictionary<string, object> dic3 in list2)
                {
                    // rule_cishu2 is the look-ahead in days, rule_cishu1 the window for recent
                    // sale or join, and rule_songtype1 the range switch used at active_range
                    // below.
                    tianshu = Convert.ToInt16(dic3["rule_cishu2"]);
                    tianshuhou = Convert.ToInt16(dic3["rule_cishu1"]);
                    active_range = Convert.ToInt16(dic3["rule_songtype1"]);
                    string keyword1 = "";
                    string keyword2 = "";
                    ReturnModel rm2 = OrderBLL.CreateJuanstockInfo(datas_index, company_id, activeInfo["active_id"].ToString(), dic3["rule_id"].ToString());
                    acjuanlist = rm2.list;
                    keyword1 = ((Dictionary<string, object>)rm2.data)["keyword1"].ToString();
                    keyword2 = ((Dictionary<string, object>)rm2.data)["keyword2"].ToString();
                    dic3["keyword1"] = keyword1;
                    dic3["keyword2"] = keyword2;
                    ruleinfo = dic3;
                    break;
                }

                // sdate is today passed through ChinaDate.GetSunYearDate and is used as "today"
                // for members flagged '农历'; edate is today for the rest.
                string sdate = ChinaDate.GetSunYearDate(DateTime.Now).ToString("yyyy-MM-dd");
                string edate = DateTime.Now.ToString("yyyy-MM-dd");
                List<IDbDataParameter> paras = new List<IDbDataParameter>();
                // An UPDATE with OUTPUT sets member_srlibao=1 and returns the changed members in
                // one statement. Because member_srlibao=0 is required, each member is picked once,
                // and the flag is written before any coupon or message goes out. Members must have
                // sold or joined within tianshuhou days.
                sql2 = "update b set member_srlibao=1 output inserted.member_id,inserted.member_code,inserted.member_openid,inserted.member_openid2,inserted.member_models,inserted.member_store from (select member_id,member_code,member_openid,member_openid2,member_models,member_store,member_sdate,member_srlibao,(case when member_yinyang='农历' then '" + sdate + "' else '" + edate + "' end) as nowdate from db_member where member_company=@company_id and member_isok=1 and member_noactive=0 and member_srlibao=0 and member_sdate is not null and (member_selldate>=dateadd(day,-" + tianshuhou + ",getdate()) or member_adddate >=dateadd(day,-" + tianshuhou + ",getdate()))";
                // Store, class and second class lists are expected comma-wrapped; the member's
                // value wrapped in commas must be found in each non-empty list.
                if (active_store != "")
                {
                    sql2 = sql2 + " and charindex(','+cast(member_store as varchar)+',', @active_store)>0";
                    paras.Add(DBHelper.CreateParameter("active_store", DbType.String, active_store));
                }
                if (member_class != "")
                {
                    sql2 = sql2 + " and charindex(','+cast(member_class as varchar)+',', @member_class)>0";
                    paras.Add(DBHelper.CreateParameter("member_class", DbType.String, member_class));
                }
                if (member_class2 != "")
                {
                    sql2 = sql2 + " and charindex(','+cast(member_class2 as varchar)+',', @member_class2)>0";
                    paras.Add(DBHelper.CreateParameter("member_class2", DbType.String, member_class2));
                }
                // With range 0, members who joined between the activity's start and end are left
                // out.
                if (active_range == 0)
                {
                    sql2 = sql2 + " and (member_adddate<'" + startdate + "' or member_adddate>'" + enddate + "')";
                }
                // this-year's birthday is dateadd(year, datediff(...)) on member_sdate. It matches
                // when it falls from nowdate to nowdate plus tianshu days, or when it lies at
                // least 364 minus tianshu days in the past, which catches birthdays just after the
                // new year. Example: tianshu 7 and a birthday 360 days before nowdate gives -360
                // <= 7-364 = -357, so the member is included.
                sql2 = sql2 + ") as b where (dateadd(year, datediff(year,member_sdate,b.nowdate),member_sdate)>=b.nowdate and dateadd(year, datediff(year,member_sdate,b.nowdate),member_sdate)<=dateadd(day," + tianshu + ",b.nowdate)) or datediff(day,b.nowdate,dateadd(year, datediff(year,member_sdate,b.nowdate),member_sdate)) <= " + tianshu + "-364";
                paras.Add(DBHelper.CreateParameter("company_id", DbType.Int32, company_id));

                // DALHelp.Selects runs the UPDATE and returns the OUTPUT rows as the member list.
                List<Dictionary<string, object>> list = DALHelp.Selects(datas_index, sql2, paras.ToArray());

                // rule_memo is the SMS text; with no rules this lookup throws and the catch logs
                // it.
                string sign = ruleinfo["rule_memo"].ToString();

                Dictionary<string, object> cinfo = GestDao.CompanyById(datas_index, company_id, true);
                string company_sign = cinfo["company_sign"].ToString();

                //如果有用券信息 才进来发送
                foreach (Dictionary<string, object> dic in list)
                {
                    string member_id = dic["member_id"].ToString();
                    string member_code = dic["member_code"].ToString();
                    string member_openid = dic["member_openid"].ToString();
                    string member_openid2 = dic["member_openid2"].ToString();
                    long member_models = Convert.ToInt64(dic["member_models"]);
                    //如果有门店信息.优先用会员门店
                    string storeid = dic["member_store"].ToString();
                    //如果有指定-优先用指定的门店
                    if (activeInfo["active_store"].ToString() != "0")
                    {
                        storeid = activeInfo["active_store"].ToString();
                    }

                    Dictionary<string, object> StoreInfo = StoreDao.StoreByID(datas_index, storeid, true);
                    string appid = "";
                    string secret = "";
                    string murl = "";
                    string store_name = "";
                    string store_address = "";
                    if (StoreInfo.Count > 0)
                    {
                        if (StoreInfo["store_sign"].ToString() != "")
                        {
                            company_sign = StoreInfo["store_sign"].ToString();
                        }
                        appid = StoreInfo["store_appid2"].ToString();
                        secret = StoreInfo["store_secret2"].ToString();
                        murl = StoreInfo["store_model5"].ToString();
                        store_name = StoreInfo["store_name"].ToString();
                        store_address = StoreInfo["store_address"].ToString();
                    }

                    //（2）微信服务号的模版消息推送（图文消息写折扣券、优惠券、日用品礼品领取时间、有效期、指定门店到店使用）。  		
                    if (acjuanlist.Count > 0)
                    {
                        // Same WeChat rule as Active6: auto mode with models bit 32 or openid2, or
                        // rule_sendwx 1, and only when there are coupons.
                        if ((Convert.ToInt16(ruleinfo["rule_sendauto"]) == 1 && ((member_models & 32) == 32 || member_openid2 != "")) || Convert.ToInt16(ruleinfo["rule_sendwx"]) == 1)
                        {
                            if (member_openid2 != "" && murl != "" && appid != "" && secret != "")
                            {
                                WXMessageBLL.sendActive(company_id, storeid, member_openid2, "优惠券领取", ruleinfo["keyword1"].ToString(), store_name, store_address, appid, secret, murl);
                            }
                            else if ((member_models & 32) == 32)
                            {
                                WXMessageBLL.sendJuanWX(company_id, storeid, member_openid, ruleinfo["keyword1"].ToString(), ruleinfo["keyword2"].ToString(), StoreInfo.Count > 0 ? StoreInfo["store_name"].ToString() : cinfo["company_pinpai"].ToString());
                            }
                        }
                    }

                    // Same SMS rule as Active6: auto mode for members with no WeChat route, or
                    // rule_sendsms 1, plus the store, count, number-format and text checks.
                    if ((Convert.ToInt16(ruleinfo["rule_sendauto"]) == 1 && ((member_models & 32) != 32 && member_openid2 == "")) || Convert.ToInt16(ruleinfo["rule_sendsms"]) == 1)
                    {
                        if (StoreInfo.Count > 0 && Convert.ToInt32(StoreInfo["store_smsnumbe"]) > 0 && member_code.Substring(0, 1) == "1" && member_code.Length == 11 && sign != "")
                        {
                            SmsSend.SmsJuanSend(datas_index, company_id, storeid, member_id, member_code, company_sign, sign, 1);
                        }
                    }

                    //生成优惠券记录						
                    foreach (Dictionary<string, object> dicnew in acjuanlist)
                    {
                        // Each template is copied so every member gets their own store and member
                        // values.
                        Dictionary<string, object> newdic = new Dictionary<string, object>();

                        foreach (var key in dicnew.Keys)
                        {
                            object attr = dicnew[key];
                            newdic.Add(key, attr);
                        }

                        newdic["juanstock_store"] = storeid;
                        newdic["juanstock_member"] = member_id;

                        OrderBLL.JuanStockInsert(datas_index, newdic, 0, 0, "", null);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
            }
        }

        /// <summary>
        /// 5号要约领取优惠券
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="activeInfo"></param>
        public static void Active5(int datas_index, Dictionary<string, object> activeInfo)
        {
            // Sends coupons to members whose last sale was exactly a set number of days ago.
            // Unlike Active4 and Active6, every rule with rule_tianshu1 set runs its own member
            // query and sends, so a member matching two rules gets both sets.
            try
            {
                string company_id = activeInfo["active_company"].ToString();
                string active_store = activeInfo["active_stores"].ToString();
                string member_class = activeInfo["active_memberclass"].ToString();
                string member_class2 = activeInfo["active_memberclass2"].ToString();

                List<Dictionary<string, object>> acjuanlist = new List<Dictionary<string, object>>();

                string sql2 = "select rule_id,rule_sendwx,rule_sendsms,rule_sendauto,rule_memo,rule_ticheng1,rule_ticheng2,rule_cishu1,rule_cishu2,rule_tianshu1,rule_money1,rule_money2,rule_juannum1,rule_sellmoney1,rule_sellmoney2 from db_rule With (nolock) where rule_active=@rule_active order by rule_id";
                Dictionary<string, object> dic2 = new Dictionary<string, object>();
                dic2.Add("rule_active", activeInfo["active_id"].ToString());
                List<Dictionary<string, object>> list2 = DALHelp.Selects(datas_index, sql2, DBHelper.CreateParameters(dic2));
                foreach (Dictionary<string, object> dic3 in list2)
                {
                    // Rules without a day count are skipped.
                    if (dic3["rule_tianshu1"].ToString() == "")
                    {
                        continue;
                    }

                    string keyword1 = "";
                    string keyword2 = "";
                    ReturnModel rm3 = OrderBLL.CreateJuanstockInfo(datas_index, company_id, activeInfo["active_id"].ToString(), dic3["rule_id"].ToString());
                    acjuanlist = rm3.list;
                    keyword1 = ((Dictionary<string, object>)rm3.data)["keyword1"].ToString();
                    keyword2 = ((Dictionary<string, object>)rm3.data)["keyword2"].ToString();
                    dic3["keyword1"] = keyword1;
                    dic3["keyword2"] = keyword2;

                    List<IDbDataParameter> dics = new List<IDbDataParameter>();
                    sql2 = "select member_id,member_openid,member_openid2,member_models,member_store,member_code from db_member with (nolock) where member_company=@company_id and member_isok=1 and member_noactive=0";
                    // Dates are compared as text in style 23 (yyyy-mm-dd), so only members whose
                    // last sale day equals today minus rule_tianshu1 days match. Example:
                    // rule_tianshu1 30 picks members whose last sale was on the day exactly 30
                    // days before today.
                    sql2 = sql2 + "" + " and Convert(varchar(100),member_selldate,23)='" + DateTime.Now.AddDays(-Convert.ToInt16(dic3["rule_tianshu1"])).ToString("yyyy-MM-dd") + "'";
                    // rule_ticheng1 and rule_ticheng2 bound member_yudingnumber; each bound
                    // applies only when set.
                    if (dic3["rule_ticheng1"].ToString() != "" && dic3["rule_ticheng1"] != DBNull.Value)
                    {
                        sql2 += " and member_yudingnumber>=@member_yudingnumber1";
                        dics.Add(DBHelper.CreateParameter("member_yudingnumber1", DbType.Int32, dic3["rule_ticheng1"]));
                    }
                    if (dic3["rule_ticheng2"].ToString() != "" && dic3["rule_ticheng2"] != DBNull.Value)
                    {
                        sql2 += " and member_yudingnumber<=@member_yudingnumber2";
                        dics.Add(DBHelper.CreateParameter("member_yudingnumber2", DbType.Int32, dic3["rule_ticheng2"]));
                    }
                    // rule_cishu1 and rule_cishu2 bound member_sellnumbe.
                    if (dic3["rule_cishu1"].ToString() != "")//消费次数起total
                    {
                        sql2 += " and member_sellnumbe>=@member_sellnumbe1";
                        dics.Add(DBHelper.CreateParameter("member_sellnumbe1", DbType.Int32, dic3["rule_cishu1"]));
                    }
                    if (dic3["rule_cishu2"].ToString() != "")//消费次数止total
                    {
                        sql2 += " and member_sellnumbe<=@member_sellnumbe2";
                        dics.Add(DBHelper.CreateParameter("member_sellnumbe2", DbType.Int32, dic3["rule_cishu2"]));
                    }
                    // rule_money1 and rule_money2 bound the balance member_money +
                    // member_moneysong.
                    if (dic3["rule_money1"].ToString() != "")//账户余额起total
                    {
                        sql2 += " and member_money+member_moneysong>=@member_money1";
                        dics.Add(DBHelper.CreateParameter("member_money1", DbType.Decimal, dic3["rule_money1"]));
                    }
                    if (dic3["rule_money2"].ToString() != "")//账户余额止total
                    {
                        sql2 += " and member_money+member_moneysong<=@member_money2";
                        dics.Add(DBHelper.CreateParameter("member_money2", DbType.Decimal, dic3["rule_money2"]));
                    }
                    // rule_juannum1 is an upper bound on the coupons a member already holds.
                    if (dic3["rule_juannum1"].ToString() != "")//优惠券数量止
                    {
                        sql2 += " and member_juannumber<=@member_juannumber1";
                        dics.Add(DBHelper.CreateParameter("member_juannumber1", DbType.Int32, dic3["rule_juannum1"]));
                    }
                    // rule_sellmoney1 and rule_sellmoney2 bound member_xjfcount +
                    // member_moneycount.
                    if (dic3["rule_sellmoney1"].ToString() != "")//消费金额起
                    {
                        sql2 += " and member_xjfcount+member_moneycount>=@member_moneycount1";
                        dics.Add(DBHelper.CreateParameter("member_moneycount1", DbType.Decimal, dic3["rule_sellmoney1"]));
                    }
                    if (dic3["rule_sellmoney2"].ToString() != "")//消费金额止
                    {
                        sql2 += " and member_xjfcount+member_moneycount<=@member_moneycount2";
                        dics.Add(DBHelper.CreateParameter("member_moneycount2", DbType.Decimal, dic3["rule_sellmoney2"]));
                    }

                    // The activity's store and class lists filter members by comma-wrapped match,
                    // as in Active4.
                    if (active_store != "")
                    {
                        sql2 = sql2 + " and charindex(','+cast(member_store as varchar)+',', @active_store)>0";
                        dics.Add(DBHelper.CreateParameter("active_store", DbType.String, active_store));
                    }
                    if (member_class != "")
                    {
                        sql2 = sql2 + " and charindex(','+cast(member_class as varchar)+',', @member_class)>0";
                        dics.Add(DBHelper.CreateParameter("member_class", DbType.String, member_class));
                    }
                    if (member_class2 != "")
                    {
                        sql2 = sql2 + " and charindex(','+cast(member_class2 as varchar)+',', @member_class2)>0";
                        dics.Add(DBHelper.CreateParameter("member_class2", DbType.String, member_class2));
                    }
                    dics.Add(DBHelper.CreateParameter("company_id", DbType.Int32, company_id));

                    List<Dictionary<string, object>> list = DALHelp.Selects(datas_index, sql2, dics.ToArray());

                    string sign = dic3["rule_memo"].ToString();

                    // The company row is loaded per rule, so company_sign starts from the
                    // company's value for each rule.
                    Dictionary<string, object> cinfo = GestDao.CompanyById(datas_index, company_id, true);
                    string company_sign = cinfo["company_sign"].ToString();

                    //如果有用券信息 才进来发送
                    foreach (Dictionary<string, object> dic in list)
                    {
                        string member_id = dic["member_id"].ToString();
                        string member_code = dic["member_code"].ToString();
                        string member_openid = dic["member_openid"].ToString();
                        string member_openid2 = dic["member_openid2"].ToString();
                        long member_models = Convert.ToInt64(dic["member_models"]);
                        //如果有门店信息.优先用会员门店
                        string storeid = dic["member_store"].ToString();
                        //如果有指定-优先用指定的门店
                        if (activeInfo["active_store"].ToString() != "0")
                        {
                            storeid = activeInfo["active_store"].ToString();
                        }

                        Dictionary<string, object> StoreInfo = StoreDao.StoreByID(datas_index, storeid, true);
                        string appid = "";
                        string secret = "";
                        string murl = "";
                        string store_name = "";
                        string store_address = "";
                        if (StoreInfo.Count > 0)
                        {
                            if (StoreInfo["store_sign"].ToString() != "")
                            {
                                company_sign = StoreInfo["store_sign"].ToString();
                            }
                            appid = StoreInfo["store_appid2"].ToString();
                            secret = StoreInfo["store_secret2"].ToString();
                            murl = StoreInfo["store_model5"].ToString();
                            store_name = StoreInfo["store_name"].ToString();
                            store_address = StoreInfo["store_address"].ToString();
                        }

                        //（2）微信服务号的模版消息推送（图文消息写折扣券、优惠券、日用品礼品领取时间、有效期、指定门店到店使用）。  		
                        if (acjuanlist.Count > 0)
                        {
                            // Same WeChat rule as Active6, read from this rule's fields, with the
                            // keywords from this rule's CreateJuanstockInfo call.
                            if ((Convert.ToInt16(dic3["rule_sendauto"]) == 1 && ((member_models & 32) == 32 || member_openid2 != "")) || Convert.ToInt16(dic3["rule_sendwx"]) == 1)
                            {
                                if (member_openid2 != "" && murl != "" && appid != "" && secret != "")
                                {
                                    WXMessageBLL.sendActive(company_id, storeid, member_openid2, "优惠券领取", keyword1, store_name, store_address, appid, secret, murl);
                                }
                                else if ((member_models & 32) == 32)
                                {
                                    WXMessageBLL.sendJuanWX(company_id, storeid, member_openid, keyword1, keyword2, StoreInfo.Count > 0 ? StoreInfo["store_name"].ToString() : cinfo["company_pinpai"].ToString());
                                }
                            }
                        }

                        // Same SMS rule as Active6, read from this rule's fields and text.
                        if ((Convert.ToInt16(dic3["rule_sendauto"]) == 1 && ((member_models & 32) != 32 && member_openid2 == "")) || Convert.ToInt16(dic3["rule_sendsms"]) == 1)
                        {
                            if (StoreInfo.Count > 0 && Convert.ToInt32(StoreInfo["store_smsnumbe"]) > 0 && member_code.Substring(0, 1) == "1" && member_code.Length == 11 && sign != "")
                            {
                                SmsSend.SmsJuanSend(datas_index, company_id, storeid, member_id, member_code, company_sign, sign, 1);
                            }
                        }

                        //生成优惠券记录						
                        foreach (Dictionary<string, object> dicnew in acjuanlist)
                        {
                            // Each template is copied so each member's store and member values
                            // stay separate.
                            Dictionary<string, object> newdic = new Dictionary<string, object>();

                            foreach (var key in dicnew.Keys)
                            {
                                object attr = dicnew[key];
                                newdic.Add(key, attr);
                            }

                            newdic["juanstock_store"] = storeid;
                            newdic["juanstock_member"] = member_id;

                            OrderBLL.JuanStockInsert(datas_index, newdic, 0, 0, "", null);
                        }
                    }

                }

            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
            }
        }

        #endregion

        #region 营销执行-交易

        /// <summary>
        /// 券即将过期-通知
        /// </summary>
        public static void JuanEnd(int datas_index, Dictionary<string, object> storeInfo)
        {
            // Run per store. Finds unused, not yet notified coupon stock of that store whose end
            // date is store_juantian days from today, marks it, and sends one expiry notice per
            // member and coupon.
            try
            {
                // An UPDATE with OUTPUT sets juanstock_issend=1 and returns the changed rows
                // joined to coupon and member columns, so each stock row is picked only once
                // across runs.
                string sqlS = "update db_juanstock set juanstock_issend=1 output inserted.juanstock_member,inserted.juanstock_juan,inserted.juanstock_enddate,inserted.juanstock_memo,db_juan.juan_name,db_juan.juan_moneyif,db_member.member_id,db_member.member_code,db_member.member_openid,db_member.member_openid2,db_member.member_models" +
                    " from db_juanstock left join db_juan with (nolock) on juan_id=juanstock_juan left join db_member with (nolock) on member_id = juanstock_member where juanstock_store=@store and juanstock_statu=0 and juanstock_issend=0 and juanstock_enddate='";
                // The end date is compared by equality with a date-only literal built from today
                // plus store_juantian days. Coupons whose start-to-end span is under 14 days are
                // left out.
                string sql = sqlS + DateTime.Now.AddDays(Convert.ToInt16(storeInfo["store_juantian"])).ToString("yyyy-MM-dd") + "' and DATEDIFF(day,juanstock_startdate,juanstock_enddate)>=14";

                System.Data.DataTable dt = DBHelper.DBNList[datas_index].ExecuteReader(sql, DBHelper.CreateParameter("store", storeInfo["store_id"].ToString()));

                List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
                foreach (System.Data.DataRow dr in dt.Rows)
                {
                    //看看会员和优惠券有没有发送过
                    bool is_same = false;
                    // Several stock rows of the same coupon for the same member produce one
                    // notice; all of them were already marked sent by the UPDATE.
                    foreach (Dictionary<string, object> dic in list)
                    {
                        if (dic["juanstock_member"].ToString() == dr["juanstock_member"].ToString() && dic["juanstock_juan"].ToString() == dr["juanstock_juan"].ToString())
                        {
                            is_same = true;
                            break;
                        }
                    }
                    if (is_same == false)
                    {
                        Dictionary<string, object> dic5 = new Dictionary<string, object>();
                        dic5.Add("juanstock_member", dr["juanstock_member"].ToString());
                        dic5.Add("juanstock_juan", dr["juanstock_juan"].ToString());
                        list.Add(dic5);

                        // JuanEndOne sends for the first row of each member and coupon pair; its
                        // own try means a failed send does not stop the loop.
                        JuanEndOne(datas_index, dr, storeInfo);
                    }
                }

            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
            }
        }

        /// <summary>
        /// Sends one expiry notice, by SMS and/or WeChat, for one row produced by JuanEnd.
        /// store_send is a bit field and member_models bit 64 marks a member reachable through
        /// member_openid.
        /// </summary>
        public static void JuanEndOne(int datas_index, System.Data.DataRow juanstockDr, Dictionary<string, object> storeInfo)
        {
            try
            {
                string company_id = storeInfo["store_company"].ToString();
                string store_id = storeInfo["store_id"].ToString();
                string company_sign = storeInfo["store_sign"].ToString();
                string member_id = juanstockDr["member_id"].ToString();
                string member_openid = juanstockDr["member_openid"].ToString();
                string member_openid2 = juanstockDr["member_openid2"].ToString();
                long member_models = Convert.ToInt64(juanstockDr["member_models"]);
                string member_code = juanstockDr["member_code"].ToString();
                long store_model = Convert.ToInt64(storeInfo["store_send"]);
                string appid = storeInfo["store_appid2"].ToString();
                string secret = storeInfo["store_secret2"].ToString();
                string murl = storeInfo["store_model6"].ToString();
                string store_name = storeInfo["store_name"].ToString();
                string store_address = storeInfo["store_address"].ToString();
                //（1）短信会员发券后天推送（底部含门店名称、地址、电话）
                if ((((store_model & 4) == 4 && (member_models & 64) != 64 && member_openid2 == "") || (store_model & 1) == 1) && (member_code.Substring(0, 1) == "1" && member_code.Length == 11) && Convert.ToInt32(storeInfo["store_smsnumbe"]) > 0)
                {
                    // Example: juan_name "X", store_juantian 3, empty memo, juan_moneyif 100 gives
                    // "您的X3天后过期，一次用一张，满100元可用，优惠不同享，拒收请回复R". A non-empty memo replaces everything
                    // after the days with the memo and "拒收请回复R".
                    string sign = "您的" + juanstockDr["juan_name"].ToString() + (Convert.ToInt16(storeInfo["store_juantian"])).ToString("F0") + "天后过期"
                        + (juanstockDr["juanstock_memo"].ToString() != "" ? "，" + juanstockDr["juanstock_memo"].ToString() + "，拒收请回复R" : "，一次用一张"
                        + (Convert.ToInt16(juanstockDr["juan_moneyif"]) > 0 ? "，满" + Convert.ToInt16(juanstockDr["juan_moneyif"]).ToString("F0") + "元可用" : "") + "，优惠不同享，拒收请回复R");
                    SmsSend.SmsJuanSend(datas_index, company_id, store_id, member_id, member_code, company_sign, sign, 1);
                }

                //（3）微信公众号的模版消息推送发券后天推送（图文消息写折扣券、优惠券、日用品礼品领取时间、有效期、指定门店到店使用）。
                if (((store_model & 4) == 4 || (store_model & 2) == 2) && ((member_models & 64) == 64 || member_openid2 != ""))
                {
                    // The openid2 template uses store_model6 here, while issuing uses
                    // store_model5; without full store credentials it falls back to sendJuanEnd on
                    // member_openid when bit 64 is set.
                    if (member_openid2 != "" && murl != "" && appid != "" && secret != "")
                    {
                        WXMessageBLL.sendActive(company_id, store_id, member_openid2, "优惠券即将过期", juanstockDr["juan_name"].ToString(), store_name, store_address, appid, secret, murl);
                    }
                    else if ((member_models & 64) == 64)
                    {
                        WXMessageBLL.sendJuanEnd(company_id, store_id, member_openid, juanstockDr["juan_name"].ToString(), juanstockDr["juanstock_enddate"].ToString(), (Convert.ToInt16(storeInfo["store_juantian"])).ToString("F0") + "天", storeInfo["store_name"].ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
            }
        }

        /// <summary>
        /// 购物返券
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="company_id"></param>
        /// <param name="store_id"></param>
        /// <param name="member_laiyuan"></param>
        /// <param name="ruleindex"></param>
        /// <param name="moneycount"></param>
        public static ReturnModel Active9(int datas_index, string company_id, string store_id, string member_laiyuan, int ruleindex, decimal moneycount)
        {
            // Finds the newest running type 9 activity for the store and returns coupon templates
            // for the buyer without inserting them. ruleindex picks which rules apply and
            // moneycount is checked against the third rule.
            ReturnModel rm = new ReturnModel();

            Dictionary<string, object> whereObj = new Dictionary<string, object>();
            whereObj.Add("active_company", company_id);
            whereObj.Add("active_statu", 2);
            whereObj.Add("active_type", 9);
            whereObj.Add("active_stores", store_id);
            // ActiveSelect with active_statu 2 returns only activities whose dates include now,
            // newest first.
            ReturnModel rm2 = ActiveBLL.ActiveSelect(datas_index, whereObj, "order by active_id desc", "");
            if (rm2.code != 0 || rm2.list.Count == 0)
            {
                rm.code = -1;
                rm.msg = "没有礼包可以领取";
                return rm;
            }

            List<Dictionary<string, object>> activeList = rm2.list;
            try
            {
                // Only the first activity is used; the loop body always returns.
                foreach (Dictionary<string, object> activeInfo in activeList)
                {
                    //会员来源
                    if (activeInfo["active_memberclass"].ToString() != "" && activeInfo["active_memberclass"].ToString().Contains("," + member_laiyuan + ",") == false)
                    {
                        return rm;
                    }

                    //满几个送礼赠券
                    string sql4 = "select rule_id,rule_sendwx,rule_sendsms,rule_sendauto,rule_memo,rule_sellmoney1 from db_rule With (nolock) where rule_active=@rule_active order by rule_id";
                    Dictionary<string, object> dic4 = new Dictionary<string, object>();
                    dic4.Add("rule_active", activeInfo["active_id"].ToString());
                    List<Dictionary<string, object>> list4 = DALHelp.Selects(datas_index, sql4, DBHelper.CreateParameters(dic4));
                    int i = 0;
                    // i is the rule's position in rule_id order. ruleindex 2 skips the first two
                    // rules, ruleindex 0 skips the third, any other value keeps all of them.
                    foreach (Dictionary<string, object> ruleInfo in list4)
                    {
                        i++;
                        if (ruleindex == 2 && i < 3)
                        {
                            continue;
                        }
                        else if (ruleindex == 0 && i == 3)
                        {
                            continue;
                        }
                        else
                        {
                            // The third rule also needs moneycount to reach rule_sellmoney1, which
                            // counts as 0 when empty. Example: moneycount 80 with rule_sellmoney1
                            // 100 skips it.
                            if (i == 3)
                            {
                                decimal man = 0;
                                if (ruleInfo["rule_sellmoney1"].ToString() != "")
                                {
                                    man = Convert.ToDecimal(ruleInfo["rule_sellmoney1"]);
                                }

                                if (moneycount < man)
                                {
                                    continue;
                                }
                            }

                            List<Dictionary<string, object>> acjuanlist = new List<Dictionary<string, object>>();
                            string keyword1 = "";
                            string keyword2 = "";
                            ReturnModel rm4 = OrderBLL.CreateJuanstockInfo(datas_index, company_id, activeInfo["active_id"].ToString(), ruleInfo["rule_id"].ToString());
                            acjuanlist = rm4.list;
                            keyword1 = ((Dictionary<string, object>)rm4.data)["keyword1"].ToString();
                            keyword2 = ((Dictionary<string, object>)rm4.data)["keyword2"].ToString();
                            ruleInfo["keyword1"] = keyword1;
                            ruleInfo["keyword2"] = keyword2;

                            // The second rule's templates go to list2/data2 and all others to
                            // list/data, so a fourth rule would replace the first rule's result.
                            // Example: ruleindex 1 with three rules and enough money gives list
                            // from rule 3 and list2 from rule 2.
                            if (i == 2)
                            {
                                rm.list2 = acjuanlist;
                                rm.data2 = ruleInfo;
                            }
                            else
                            {
                                rm.list = acjuanlist;
                                rm.data = ruleInfo;
                            }
                        }
                    }

                    // code 0 is returned even when no rule produced templates; the caller has to
                    // check the lists.
                    rm.code = 0;
                    rm.msg = "操作成功";
                    return rm;
                }

                rm.code = 0;
                rm.msg = "操作成功";
                return rm;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());

                rm.code = -1;
                rm.msg = "系统错误";
                return rm;
            }
        }

        /// <summary>
        /// 会员升级
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="member_id"></param>
        /// <param name="member_class"></param>
        /// <param name="classtype"></param>
        public static ReturnModel ActiveSJ(int datas_index, string member_id, string member_class, int classtype = 2)
        {
            ReturnModel rm = new ReturnModel();

            // The member must exist and not have member_noactive 1; its company and store pick the
            // activities.
            Dictionary<string, object> userInfo = MemberDao.MemberLoginById(datas_index, member_id, true);
            if (userInfo.Count == 0)
            {
                rm.code = -1;
                rm.msg = "会员不存在";
                return rm;
            }
            else if (Convert.ToInt16(userInfo["member_noactive"]) == 1)
            {
                rm.code = -1;
                rm.msg = "会员不参与营销活动";
                return rm;
            }

            string company_id = userInfo["member_company"].ToString();
            string member_store = userInfo["member_store"].ToString();

            Dictionary<string, object> whereObj = new Dictionary<string, object>();
            whereObj.Add("active_company", company_id);
            whereObj.Add("active_statu", 2);
            whereObj.Add("active_type", 10);
            // Only running type 10 activities that cover the member's store are considered.
            whereObj.Add("active_stores", member_store);

            ReturnModel rm2 = ActiveBLL.ActiveSelect(datas_index, whereObj, "order by active_id desc", "");
            if (rm2.code != 0 || rm2.list.Count == 0)
            {
                rm.code = -1;
                rm.msg = "没有升级奖励活动";
                return rm;
            }

            List<Dictionary<string, object>> activeList = rm2.list;
            // An empty ruleListC makes ActiveSJ2 load each activity's rules from the database.
            rm = ActiveSJ2(datas_index, member_id, member_class, classtype, company_id, member_store, activeList, new List<Dictionary<string, object>>());

            return rm;
        }

        /// <summary>
        /// 会员升级
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="member_id"></param>
        /// <param name="member_class"></param>
        /// <param name="classtype"></param>
        /// <param name="company_id"></param>
        /// <param name="store_id"></param>
        /// <param name="activeList"></param>
        /// <param name="ruleListC"></param>
        public static ReturnModel ActiveSJ2(int datas_index, string member_id, string member_class, int classtype, string company_id, string store_id, List<Dictionary<string, object>> activeList, List<Dictionary<string, object>> ruleListC)
        {
            // Returns the coupon templates of the first rule, across activities in the given
            // order, whose class matches member_class. The templates are already set to the member
            // and store; inserting them is left to the caller.
            ReturnModel rm = new ReturnModel();

            try
            {
                foreach (Dictionary<string, object> activeInfo in activeList)
                {
                    #region 满几个送礼赠券

                    List<Dictionary<string, object>> list4 = new List<Dictionary<string, object>>();

                    // A caller that already holds the rules can pass them in ruleListC, each with
                    // rule_active, to save one query per activity. Once the list is non-empty, an
                    // activity without entries there has no rules checked.
                    if (ruleListC.Count == 0)
                    {
                        string sql4 = "select rule_id,rule_sendwx,rule_sendsms,rule_sendauto,rule_memo,rule_memberclass1,rule_memberclass2 from db_rule With (nolock) where rule_active=@rule_active order by rule_id";
                        Dictionary<string, object> dic4 = new Dictionary<string, object>();
                        dic4.Add("rule_active", activeInfo["active_id"].ToString());
                        list4 = DALHelp.Selects(datas_index, sql4, DBHelper.CreateParameters(dic4));
                    }
                    else
                    {
                        list4 = ruleListC.FindAll(delegate (Dictionary<string, object> a)
                        {
                            return a["rule_active"].ToString() == activeInfo["active_id"].ToString();
                        });
                    }

                    foreach (Dictionary<string, object> ruleInfo in list4)
                    {
                        string jb6 = ruleInfo["rule_memberclass1"].ToString();
                        string jb3 = ruleInfo["rule_memberclass2"].ToString();

                        // classtype 2 compares member_class with rule_memberclass2; any other
                        // classtype compares it with rule_memberclass1.
                        if (classtype == 2)
                        {
                            if (jb3 != member_class)
                            {
                                continue;
                            }
                        }
                        else
                        {
                            if (jb6 != member_class)
                            {
                                continue;
                            }
                        }

                        List<Dictionary<string, object>> acjuanlist = new List<Dictionary<string, object>>();
                        string keyword1 = "";
                        string keyword2 = "";
                        ReturnModel rm4 = OrderBLL.CreateJuanstockInfo(datas_index, company_id, activeInfo["active_id"].ToString(), ruleInfo["rule_id"].ToString());
                        acjuanlist = rm4.list;
                        keyword1 = ((Dictionary<string, object>)rm4.data)["keyword1"].ToString();
                        keyword2 = ((Dictionary<string, object>)rm4.data)["keyword2"].ToString();

                        // The templates are changed in place, so they come back already set to
                        // this member and store.
                        foreach (Dictionary<string, object> newdic in acjuanlist)
                        {
                            newdic["juanstock_member"] = member_id;
                            newdic["juanstock_store"] = store_id;
                        }

                        ruleInfo["keyword1"] = keyword1;
                        ruleInfo["keyword2"] = keyword2;

                        rm.list = acjuanlist;
                        rm.data = ruleInfo;
                        rm.code = 0;
                        rm.msg = "操作成功";
                        return rm;
                    }

                    #endregion
                }

                // No matching rule still gives code 0, with list and data left unset.
                rm.code = 0;
                rm.msg = "操作成功";
                return rm;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());

                rm.code = -1;
                rm.msg = "系统错误";
                return rm;
            }
        }

        /// <summary>
        /// 消费
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="member_id"></param>
        /// <param name="sell_store"></param>
        /// <param name="order_xjf"></param>
        /// <param name="order_moneyf"></param>
        public static ReturnModel ActiveXF(int datas_index, string member_id, string sell_store, decimal order_xjf, decimal order_moneyf)
        {
            ReturnModel rm = new ReturnModel();

            // The member must exist and not be excluded from marketing (member_noactive 1).
            Dictionary<string, object> userInfo = MemberDao.MemberLoginById(datas_index, member_id, true);
            if (userInfo.Count == 0)
            {
                rm.code = -1;
                rm.msg = "会员不存在";
                return rm;
            }
            else if (Convert.ToInt16(userInfo["member_noactive"]) == 1)
            {
                rm.code = -1;
                rm.msg = "会员不参与营销活动";
                return rm;
            }

            string company_id = userInfo["member_company"].ToString();

            Dictionary<string, object> whereObj = new Dictionary<string, object>();
            whereObj.Add("active_company", company_id);
            whereObj.Add("active_statu", 2);
            whereObj.Add("active_type", 8);
            whereObj.Add("active_stores", sell_store);
            // Only running type 8 activities covering the sale store are checked, newest first.
            ReturnModel rm2 = ActiveBLL.ActiveSelect(datas_index, whereObj, "order by active_id desc", "");
            if (rm2.code != 0 || rm2.list.Count == 0)
            {
                rm.code = -1;
                rm.msg = "没有消费奖励活动";
                return rm;
            }

            List<Dictionary<string, object>> activeList = rm2.list;
            try
            {
                foreach (Dictionary<string, object> activeInfo in activeList)
                {
                    //会员级别
                    if (activeInfo["active_memberclass"].ToString() != "" && activeInfo["active_memberclass"].ToString().Contains("," + userInfo["member_class"] + ",") == false)
                    {
                        continue;
                    }
                    //会员分组
                    if (activeInfo["active_memberclass2"].ToString() != "" && activeInfo["active_memberclass2"].ToString().Contains("," + userInfo["member_class2"] + ",") == false)
                    {
                        continue;
                    }

                    #region 满几个送礼赠券

                    string sql4 = "select rule_id,rule_sendwx,rule_sendsms,rule_sendauto,rule_memo,rule_moneytype1,rule_money1,rule_money2,rule_songbeishu0 from db_rule With (nolock) where rule_active=@rule_active order by rule_id";
                    Dictionary<string, object> dic4 = new Dictionary<string, object>();
                    dic4.Add("rule_active", activeInfo["active_id"].ToString());
                    List<Dictionary<string, object>> list4 = DALHelp.Selects(datas_index, sql4, DBHelper.CreateParameters(dic4));
                    foreach (Dictionary<string, object> ruleInfo in list4)
                    {
                        // rule_moneytype1 picks the amount tested against the range [rule_money1,
                        // rule_money2]; missing bounds count as 0.
                        string jb8 = ruleInfo["rule_moneytype1"].ToString();
                        decimal jb9 = 0;
                        if (ruleInfo["rule_money1"].ToString() != "")
                        {
                            jb9 = Convert.ToDecimal(ruleInfo["rule_money1"]);
                        }
                        decimal jb10 = 0;
                        if (ruleInfo["rule_money2"].ToString() != "")
                        {
                            jb10 = Convert.ToDecimal(ruleInfo["rule_money2"]);
                        }
                        // With rule_songbeishu0 1, the matching case sets jbbs to how many times
                        // rule_money1 fits into the amount. Example: 250 against 100 gives 2. A
                        // rule_money1 of 0 there raises an exception that ends in code -1.
                        int jbbeishu = Convert.ToInt16(ruleInfo["rule_songbeishu0"]);
                        int jbbs = 1;
                        decimal xjfnum = Convert.ToDecimal(userInfo["member_xjfcountday"]) - order_xjf; //本单之前的当日累计 (SellSave 已把本单记入会员)
                        decimal ordernum = Convert.ToDecimal(userInfo["member_moneyfcountday"]) - order_moneyf;
                        int issell = Convert.ToInt16(userInfo["member_issellcountday"]);

                        switch (jb8)
                        {
                            // "3" tests this order's total (order_xjf + order_moneyf); continue
                            // inside the switch moves to the next rule.
                            case "3":
                                if (order_xjf + order_moneyf < jb9 || order_xjf + order_moneyf > jb10)
                                {
                                    continue;
                                }
                                if (jbbeishu == 1)
                                {
                                    jbbs = Convert.ToInt16(Math.Floor((order_xjf + order_moneyf) / jb9));
                                }
                                break;
                            // "1" tests order_xjf only and "2" order_moneyf only.
                            case "1":
                                if (order_xjf < jb9 || order_xjf > jb10)
                                {
                                    continue;
                                }
                                if (jbbeishu == 1)
                                {
                                    jbbs = Convert.ToInt16(Math.Floor(order_xjf / jb9));
                                }
                                break;
                            case "2":
                                if (order_moneyf < jb9 || order_moneyf > jb10)
                                {
                                    continue;
                                }
                                if (jbbeishu == 1)
                                {
                                    jbbs = Convert.ToInt16(Math.Floor(order_moneyf / jb9));
                                }
                                break;
                            // "4" tests the day's running total: xjfnum + order_xjf equals
                            // member_xjfcountday, and with rule_songbeishu0 1 the day's moneyf
                            // total is added too. A member with member_issellcountday 1 is
                            // skipped. Example: day xjf 300 and moneyf 200 with beishu 1 tests
                            // 500.
                            case "4":
                                {
                                    decimal jb15num = xjfnum + order_xjf;
                                    if (jbbeishu == 1)
                                    {
                                        jb15num += ordernum + order_moneyf;
                                    }
                                    if (issell == 1 || jb15num < jb9 || jb15num > jb10)
                                    {
                                        continue;
                                    }
                                    break;
                                }
                        }

                        // Any other rule_moneytype1 value passes without an amount test.
                        List<Dictionary<string, object>> acjuanlist = new List<Dictionary<string, object>>();
                        string keyword1 = "";
                        string keyword2 = "";
                        ReturnModel rm4 = OrderBLL.CreateJuanstockInfo(datas_index, company_id, activeInfo["active_id"].ToString(), ruleInfo["rule_id"].ToString());
                        acjuanlist = rm4.list;
                        keyword1 = ((Dictionary<string, object>)rm4.data)["keyword1"].ToString();
                        keyword2 = ((Dictionary<string, object>)rm4.data)["keyword2"].ToString();

                        // Templates are set to the member and the sale store; the first qualifying
                        // rule ends the search and the caller inserts them.
                        foreach (Dictionary<string, object> newdic in acjuanlist)
                        {
                            newdic["juanstock_member"] = member_id;
                            newdic["juanstock_store"] = sell_store;
                        }

                        ruleInfo["keyword1"] = keyword1;
                        ruleInfo["keyword2"] = keyword2;

                        rm.list = acjuanlist;
                        rm.data = ruleInfo;
                        rm.code = 0;
                        rm.msg = "操作成功";
                        return rm;
                    }

                    #endregion
                }

                rm.code = 0;
                rm.msg = "操作成功";
                return rm;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());

                rm.code = -1;
                rm.msg = "系统错误";
                return rm;
            }
        }

        /// <summary>
        /// 储值规则-会员账户储值页
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="company_id"></param>
        /// <param name="sell_store"></param>
        /// <param name="member_id"></param>
        public static ReturnModel ActiveCZRule(int datas_index, string company_id, string sell_store, string member_id)
        {
            // Lists the storage rules a member can see on the top-up page, with the money, points
            // and other reward each would give. member_id may be empty, in which case the member
            // is treated as never having stored money.
            ReturnModel rm = new ReturnModel();

            decimal member_moneycount = 0;
            Dictionary<string, object> userInfo = new Dictionary<string, object>();
            if (member_id != "")
            {
                userInfo = MemberDao.MemberLoginById(datas_index, member_id, true);
                if (userInfo.Count == 0)
                {
                    rm.code = -1;
                    rm.msg = "会员不存在";
                    return rm;
                }

                // member_moneycount 0 marks a first-time depositor; the first and second reward
                // fields below are chosen on this.
                member_moneycount = Convert.ToDecimal(userInfo["member_moneycount"]);
            }

            Dictionary<string, object> whereObj = new Dictionary<string, object>();
            whereObj.Add("active_company", company_id);
            whereObj.Add("active_statu", 2);
            whereObj.Add("active_type", 7);
            whereObj.Add("active_stores", sell_store);
            ReturnModel rm2 = ActiveBLL.ActiveSelect(datas_index, whereObj, "order by active_id desc", "");
            if (rm2.code != 0 || rm2.list.Count == 0)
            {
                // No running type 7 activity gives code 0 and an empty answer here, whereas
                // ActiveCZ reports -1 for the same case.
                rm.code = 0;
                rm.msg = "没有储值奖励活动";
                return rm;
            }

            List<Dictionary<string, object>> activeList = rm2.list;

            List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
            try
            {
                foreach (Dictionary<string, object> activeInfo in activeList)
                {
                    //会员级别
                    if (member_id != "")
                    {
                        if (activeInfo["active_memberclass"].ToString() != "" && activeInfo["active_memberclass"].ToString().Contains("," + userInfo["member_class"] + ",") == false)
                        {
                            continue;
                        }
                        //会员分组
                        if (activeInfo["active_memberclass2"].ToString() != "" && activeInfo["active_memberclass2"].ToString().Contains("," + userInfo["member_class2"] + ",") == false)
                        {
                            continue;
                        }
                    }

                    #region 充多少金额得券_多少金额赠多少

                    // Rules come in order of rule_money1 ascending, which is cast to decimal(18,2)
                    // in the select, so the list runs from smallest to largest top-up.
                    string sql4 = "select rule_id,rule_sendwx,rule_sendsms,rule_sendauto,rule_memo,rule_moneytype1,cast(rule_money1 as decimal(18,2)) as rule_money1,rule_money2,rule_paytype1,rule_songtype1,rule_songmoney1,rule_songmoney2,rule_songbeishu1,rule_songtype2,rule_songpoint1,rule_songpoint2,rule_songbeishu2,rule_songtype3,rule_ticheng1,rule_ticheng2,rule_songbeishu3 from db_rule With (nolock) where rule_active=@rule_active order by rule_money1";
                    Dictionary<string, object> dic4 = new Dictionary<string, object>();
                    dic4.Add("rule_active", activeInfo["active_id"].ToString());
                    List<Dictionary<string, object>> list4 = DALHelp.Selects(datas_index, sql4, DBHelper.CreateParameters(dic4));
                    foreach (Dictionary<string, object> ruleInfo in list4)
                    {
                        string jb8 = ruleInfo["rule_moneytype1"].ToString();
                        string jb20 = ruleInfo["rule_paytype1"].ToString();
                        decimal jb9 = 0;
                        if (ruleInfo["rule_money1"].ToString() != "")
                        {
                            jb9 = Convert.ToDecimal(ruleInfo["rule_money1"]);
                        }
                        decimal jb10 = 0;
                        if (ruleInfo["rule_money2"].ToString() != "")
                        {
                            jb10 = Convert.ToDecimal(ruleInfo["rule_money2"]);
                        }
                        decimal jb13xpm = 0;
                        // The money bonus is rule_songmoney1 for first-time depositors and
                        // rule_songmoney2 for others; rule_songtype1 2 turns it into a percentage
                        // of rule_money1. Example: rule_money1 500, rule_songmoney1 10, type 2 and
                        // no prior storage gives 500 * 10 / 100 = 50.
                        if (ruleInfo["rule_songmoney1"].ToString() != "" && member_moneycount == 0)
                        {
                            jb13xpm = Convert.ToDecimal(ruleInfo["rule_songmoney1"]);
                        }
                        if (ruleInfo["rule_songmoney2"].ToString() != "" && member_moneycount > 0)
                        {
                            jb13xpm = Convert.ToDecimal(ruleInfo["rule_songmoney2"]);
                        }
                        int jb13type = Convert.ToInt16(ruleInfo["rule_songtype1"]);
                        if (jb13type == 2)
                        {
                            jb13xpm = jb9 * jb13xpm / 100;
                        }
                        // Points follow the same first-time/repeat and percentage rules using
                        // rule_songpoint1, rule_songpoint2 and rule_songtype2.
                        decimal jb142 = 0;
                        if (ruleInfo["rule_songpoint1"].ToString() != "" && member_moneycount == 0)
                        {
                            jb142 = Convert.ToDecimal(ruleInfo["rule_songpoint1"]);
                        }
                        if (ruleInfo["rule_songpoint2"].ToString() != "" && member_moneycount > 0)
                        {
                            jb142 = Convert.ToDecimal(ruleInfo["rule_songpoint2"]);
                        }
                        int jb142type = Convert.ToInt16(ruleInfo["rule_songtype2"]);
                        if (jb142type == 2)
                        {
                            jb142 = jb9 * jb142 / 100;
                        }
                        // rule_ticheng1 and rule_ticheng2 follow the same rules, with
                        // rule_songtype3 as the percentage switch.
                        decimal jb16xpm = 0;
                        if (ruleInfo["rule_ticheng1"].ToString() != "" && member_moneycount == 0)
                        {
                            jb16xpm = Convert.ToDecimal(ruleInfo["rule_ticheng1"]);
                        }
                        if (ruleInfo["rule_ticheng2"].ToString() != "" && member_moneycount > 0)
                        {
                            jb16xpm = Convert.ToDecimal(ruleInfo["rule_ticheng2"]);
                        }
                        int jb16type = Convert.ToInt16(ruleInfo["rule_songtype3"]);
                        if (jb16type == 2)
                        {
                            jb16xpm = jb9 * jb16xpm / 100;
                        }

                        // rule_moneytype1 "2" rules are shown only to first-time depositors and
                        // "3" rules only to members who already stored money; other values are
                        // always shown.
                        switch (jb8)
                        {
                            case "2":
                                if (member_moneycount > 0)
                                {
                                    continue;
                                }
                                break;
                            case "3":
                                if (member_moneycount == 0)
                                {
                                    continue;
                                }
                                break;
                        }

                        // The computed amounts are added to the rule dictionary as text under
                        // moneys, moneysongs, points and ticheng.
                        ruleInfo["moneys"] = jb9.ToString("G0");
                        ruleInfo["moneysongs"] = jb13xpm.ToString("G0");
                        ruleInfo["points"] = jb142.ToString("G0");
                        ruleInfo["ticheng"] = jb16xpm.ToString("G0");

                        // A rule is listed only when some reward is positive or rule_songmoney1 is
                        // set; rules from all matching activities go into one list.
                        if (jb13xpm > 0 || jb142 > 0 || jb16xpm > 0 || ruleInfo["rule_songmoney1"].ToString() != "")
                        {
                            list.Add(ruleInfo);
                        }
                    }

                    #endregion
                }

                rm.list = list;
                rm.code = 0;
                rm.msg = "操作成功";
                return rm;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());

                rm.code = -1;
                rm.msg = "系统错误";
                return rm;
            }
        }

        /// <summary>
        /// 储值
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="member_id"></param>
        /// <param name="sell_store"></param>
        /// <param name="order_moneys"></param>
        public static ReturnModel ActiveCZ(int datas_index, string member_id, string sell_store, decimal order_moneys)
        {
            ReturnModel rm = new ReturnModel();

            Dictionary<string, object> userInfo = MemberDao.MemberLoginById(datas_index, member_id, true);
            if (userInfo.Count == 0)
            {
                rm.code = -1;
                rm.msg = "会员不存在";
                return rm;
            }
            else if (Convert.ToInt16(userInfo["member_noactive"]) == 1)
            {
                rm.code = -1;
                rm.msg = "会员不参与营销活动";
                return rm;
            }

            string company_id = userInfo["member_company"].ToString();
            // order_moneys is subtracted, so zero here means this deposit is the member's first.
            decimal member_moneycount = Convert.ToDecimal(userInfo["member_moneycount"]) - order_moneys; //本次之前的储值累计 (MoneySave 已把本次记入会员)

            Dictionary<string, object> whereObj = new Dictionary<string, object>();
            whereObj.Add("active_company", company_id);
            whereObj.Add("active_statu", 2);
            whereObj.Add("active_type", 7);
            whereObj.Add("active_stores", sell_store);
            // Only running type 7 activities covering the store are checked, newest first.
            ReturnModel rm2 = ActiveBLL.ActiveSelect(datas_index, whereObj, "order by active_id desc", "");
            if (rm2.code != 0 || rm2.list.Count == 0)
            {
                rm.code = -1;
                rm.msg = "没有储值奖励活动";
                return rm;
            }

            List<Dictionary<string, object>> activeList = rm2.list;
            try
            {
                foreach (Dictionary<string, object> activeInfo in activeList)
                {
                    //会员级别
                    if (activeInfo["active_memberclass"].ToString() != "" && activeInfo["active_memberclass"].ToString().Contains("," + userInfo["member_class"] + ",") == false)
                    {
                        continue;
                    }
                    //会员分组
                    if (activeInfo["active_memberclass2"].ToString() != "" && activeInfo["active_memberclass2"].ToString().Contains("," + userInfo["member_class2"] + ",") == false)
                    {
                        continue;
                    }

                    #region 充多少金额得券_多少金额赠多少

                    string sql4 = "select rule_id,rule_sendwx,rule_sendsms,rule_sendauto,rule_memo,rule_moneytype1,rule_money1,rule_money2,rule_songbeishu0 from db_rule With (nolock) where rule_active=@rule_active order by rule_id";
                    Dictionary<string, object> dic4 = new Dictionary<string, object>();
                    dic4.Add("rule_active", activeInfo["active_id"].ToString());
                    List<Dictionary<string, object>> list4 = DALHelp.Selects(datas_index, sql4, DBHelper.CreateParameters(dic4));
                    foreach (Dictionary<string, object> ruleInfo in list4)
                    {
                        string jb8 = ruleInfo["rule_moneytype1"].ToString();
                        decimal jb9 = 0;
                        if (ruleInfo["rule_money1"].ToString() != "")
                        {
                            jb9 = Convert.ToDecimal(ruleInfo["rule_money1"]);
                        }
                        decimal jb10 = 0;
                        if (ruleInfo["rule_money2"].ToString() != "")
                        {
                            jb10 = Convert.ToDecimal(ruleInfo["rule_money2"]);
                        }
                        int jbbeishu = Convert.ToInt16(ruleInfo["rule_songbeishu0"]);
                        int jbbs = 1;
                        // jbbs is computed before the range test, so a rule with rule_songbeishu0
                        // 1 and rule_money1 0 raises an exception that ends in code -1.
                        if (jbbeishu == 1)
                        {
                            jbbs = Convert.ToInt16(Math.Floor(order_moneys / jb9));
                        }

                        // "1" needs the deposit inside [rule_money1, rule_money2]; "2" also needs
                        // a first deposit, "3" a member with earlier storage; other values pass
                        // without a test. Example: a first deposit of 1000 against a "2" rule for
                        // 500 to 2000 matches.
                        switch (jb8)
                        {
                            case "1":
                                if (order_moneys < jb9 || order_moneys > jb10)
                                {
                                    continue;
                                }
                                break;
                            case "2":
                                if (order_moneys < jb9 || order_moneys > jb10 || member_moneycount > 0)
                                {
                                    continue;
                                }
                                break;
                            case "3":
                                if (order_moneys < jb9 || order_moneys > jb10 || member_moneycount == 0)
                                {
                                    continue;
                                }
                                break;
                        }

                        List<Dictionary<string, object>> acjuanlist = new List<Dictionary<string, object>>();
                        string keyword1 = "";
                        string keyword2 = "";
                        ReturnModel rm4 = OrderBLL.CreateJuanstockInfo(datas_index, company_id, activeInfo["active_id"].ToString(), ruleInfo["rule_id"].ToString());
                        acjuanlist = rm4.list;
                        keyword1 = ((Dictionary<string, object>)rm4.data)["keyword1"].ToString();
                        keyword2 = ((Dictionary<string, object>)rm4.data)["keyword2"].ToString();

                        // Templates are set to the member and the deposit store; the first
                        // qualifying rule ends the search and the caller inserts them.
                        foreach (Dictionary<string, object> newdic in acjuanlist)
                        {
                            newdic["juanstock_member"] = member_id;
                            newdic["juanstock_store"] = sell_store;
                        }

                        ruleInfo["keyword1"] = keyword1;
                        ruleInfo["keyword2"] = keyword2;

                        rm.list = acjuanlist;
                        rm.data = ruleInfo;
                        rm.code = 0;
                        rm.msg = "操作成功";
                        return rm;
                    }

                    #endregion
                }

                // No qualifying rule still gives code 0, with list and data left unset.
                rm.code = 0;
                rm.msg = "操作成功";
                return rm;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());

                rm.code = -1;
                rm.msg = "系统错误";
                return rm;
            }
        }

        #endregion
    }
}
