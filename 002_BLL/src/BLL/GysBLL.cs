/*
 * Implements the business rules for suppliers (rows of db_gys): it builds list filters, pages or
 * lists suppliers, reads one, adds, updates and deletes them, and moves money through a supplier's
 * balance with deductions, withdrawal requests, approval and reversal. Methods that take a
 * sessionid first check the session, and all of them except GysOne also test a permission bit, but
 * only when sessionid is non-empty. An empty string therefore lets internal callers skip both
 * checks. GysWhere supplies the where clause and parameters used by GysPage and GysSelect. Most
 * writes run inside one TSHelper transaction, and member reloads and log entries happen only after
 * the commit. A withdrawal moves through MoneyTixian (a pending ledger row is written and the
 * balance lowered), then TixianPass (the status is flipped and the payout sent), and, if the
 * payout fails, TixianBack (the balance is restored and a reversal row written).
 */
using CyriFen;
using Newtonsoft.Json;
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
    /// All methods are static and the class holds no fields. Each call creates its own BLLBase,
    /// PageHelp or TSHelper for the connection slot that datas_index selects in DBHelper.DBNList.
    /// </summary>
    public class GysBLL
    {
        /// <summary>
        /// 供应商条件
        /// </summary>
        /// <param name="whereObj"></param>
        /// <returns></returns>
        public static WhereModel GysWhere(Dictionary<string, object> whereObj)
        {
            // Conditions are collected as " and ..." fragments. Every fragment that uses a
            // placeholder adds a parameter of the same name to wm.para, so the text and the
            // parameter list stay in step.
            WhereModel wm = new WhereModel();
            StringBuilder wheresb = new StringBuilder();
            // A filter applies only when its key is present and its value's text is non-empty. A
            // null value under a present key would throw at ToString.
            if (whereObj.ContainsKey("gys_company") && whereObj["gys_company"].ToString() != "")
            {
                wheresb.Append(" and gys_company=@gys_company");
                wm.para.Add(DBHelper.CreateParameter("gys_company", DbType.Int32, whereObj["gys_company"]));
            }
            if (whereObj.ContainsKey("company_jt") && whereObj["company_jt"].ToString() != "")
            {
                wheresb.Append(" and company_jt=@company_jt");
                wm.para.Add(DBHelper.CreateParameter("company_jt", DbType.Int32, whereObj["company_jt"]));
            }
            if (whereObj.ContainsKey("gys_isok") && whereObj["gys_isok"].ToString() != "")
            {
                wheresb.Append(" and gys_isok=@gys_isok");
                wm.para.Add(DBHelper.CreateParameter("gys_isok", DbType.Int32, whereObj["gys_isok"]));
            }
            if (whereObj.ContainsKey("gys_check") && whereObj["gys_check"].ToString() != "")
            {
                wheresb.Append(" and gys_check=@gys_check");
                wm.para.Add(DBHelper.CreateParameter("gys_check", DbType.Int32, whereObj["gys_check"]));
            }
            if (whereObj.ContainsKey("gys_person") && whereObj["gys_person"].ToString() != "")
            {
                wheresb.Append(" and gys_person=@gys_person");
                wm.para.Add(DBHelper.CreateParameter("gys_person", DbType.Int32, whereObj["gys_person"]));
            }
            // When keyword is non-empty, keyfield must also be in the dictionary, because it is
            // read without a key check. The column name is joined into the SQL text, so it must
            // match the identifier pattern (a letter or underscore, then letters, digits or
            // underscores); otherwise the whole keyword filter is silently left out.
            if(whereObj.ContainsKey("keyword") && whereObj["keyword"].ToString() != "" && Regex.IsMatch(whereObj["keyfield"].ToString(), "^[A-Za-z_][A-Za-z0-9_]*$"))
            {
                // gys_name gets a substring match through charindex, where a position above 0
                // means found. Any other column needs an exact match. Example: keyword "abc" on
                // gys_name matches a name "xabcx", but on gys_tel it matches only a value of
                // exactly "abc".
                if (whereObj["keyfield"].ToString() == "gys_name")
                {
                    wheresb.Append(" and charindex(@keyword," + whereObj["keyfield"].ToString() + ")>0");
                }
                else
                {
                    wheresb.Append(" and " + whereObj["keyfield"].ToString() + "=@keyword");
                }
                // The keyword is always bound as a string parameter, whichever column it is
                // compared against.
                wm.para.Add(DBHelper.CreateParameter("keyword", DbType.String, whereObj["keyword"]));
            }
            // Only the presence and non-empty text of intoout matter. Its value is never bound,
            // and the clause keeps rows whose gys_intoout is not zero.
            if (whereObj.ContainsKey("intoout") && whereObj["intoout"].ToString() != "")
            {
                wheresb.Append(" and gys_intoout<>0");
            }
            // Replaces the leading " and" (4 characters) with "where". Example: " and
            // gys_isok=@gys_isok" becomes "where gys_isok=@gys_isok". With no filters the string
            // stays empty and is passed on unchanged.
            if (wheresb.Length > 5)
            {
                wheresb.Remove(0, 4);
                wheresb.Insert(0, "where");
            }
            wm.where = wheresb.ToString();
            return wm;
        }
        /// <summary>
        /// 供应商列表
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="page"></param>
        /// <param name="limit"></param>
        /// <param name="whereObj"></param>
        /// <param name="orderStr"></param>
        /// <param name="sessionid"></param>
        /// <returns></returns>
        public static PageModel GysPage(int datas_index, int page, int limit, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            PageModel rm = new PageModel();
            // ck holds the session check result separately, because the method returns a PageModel
            // rather than a ReturnModel.
            ReturnModel ck = new ReturnModel();
            if (sessionid != "")
            {
                BLLBase bllbase = new BLLBase(datas_index);
                ck = bllbase.CheckUserAuthorization(sessionid);
                Dictionary<string, object> adminM = bllbase.loginInfo;
                if (ck.code != 0)
                {
                    // Copies the checker's code and message into the page result so the caller
                    // sees why the session was refused.
                    rm.code = ck.code;
                    rm.msg = ck.msg;
                    return rm;
                }
                // Permission is a bit test: the admin_gys flag must be set in login_quanxian,
                // unless login_adminsuper is non-zero. Example: with a flag value of 4, a mask of
                // 6 passes (6 & 4 = 4) and a mask of 2 fails (2 & 4 = 0).
                if ((Convert.ToInt64(adminM["login_quanxian"]) & (long)Quanxian.admin_gys) != (long)Quanxian.admin_gys && Convert.ToInt16(adminM["login_adminsuper"]) == 0)
                {
                    rm.code = -1;
                    rm.msg = "没有权限";
                    return rm;
                }
            }
            WhereModel wm = GysWhere(whereObj);
            // The left joins keep suppliers that have no matching company, member or person row,
            // and those joined columns come back null. With (nolock) the reads do not wait for
            // writers' locks.
            string from = "db_gys with (nolock) left join db_company with (nolock) on company_id=gys_company left join db_member with (nolock) on member_id=gys_admin left join db_person with (nolock) on person_id=gys_person";
            // moneyout is computed per row as gys_money + gys_commission - gys_commissionok +
            // gys_intoout. Example: 100 + 20 - 5 + 10 = 125.
            string select = "gys_id,gys_company,gys_name,gys_username,gys_tel,gys_address,gys_lat,gys_lng,gys_address2,gys_isok,gys_check,gys_admin,gys_adddate,gys_money,gys_commission,gys_commissionok,gys_intoout,gys_tel2,gys_bank,gys_moneyyufu,gys_money+gys_commission-gys_commissionok+gys_intoout as moneyout,member_name,member_code,member_face,company_pinpai,person_name";
            string beforOrderBy = "gys_id";
            string afterOrderBy = "";
            //汇总列配置
            Dictionary<string, string> sumCols = new Dictionary<string, string>();
            // Every key added here is read back from ph.SumInfo right after the query and
            // reformatted. A new total column therefore needs its own formatting line, and a key
            // absent from SumInfo would throw on that read.
            sumCols.Add("gys_money", "gys_money");
            sumCols.Add("gys_commission", "gys_commission");
            sumCols.Add("gys_commissionok", "gys_commissionok");
            sumCols.Add("gys_intoout", "gys_intoout");
            sumCols.Add("moneyout", "moneyout");
            sumCols.Add("gys_moneyyufu", "gys_moneyyufu");
            PageHelp ph = new PageHelp(datas_index);
            ph.PageIndex = page;
            ph.PageSize = limit;
            // After this call the page data comes from ph.PageIndex, ph.RecordCount and ph.rows,
            // and the column totals come from ph.SumInfo.
            ph.PageSelectBy(wm.where, from, select, orderStr, sumCols, beforOrderBy , afterOrderBy , wm.para.ToArray());
            ((Dictionary<string, object>)ph.SumInfo)["gys_money"] = Convert.ToDecimal(((Dictionary<string, object>)ph.SumInfo)["gys_money"]).ToString("F2");
            ((Dictionary<string, object>)ph.SumInfo)["gys_commission"] = Convert.ToDecimal(((Dictionary<string, object>)ph.SumInfo)["gys_commission"]).ToString("F2");
            ((Dictionary<string, object>)ph.SumInfo)["gys_commissionok"] = Convert.ToDecimal(((Dictionary<string, object>)ph.SumInfo)["gys_commissionok"]).ToString("F2");
            ((Dictionary<string, object>)ph.SumInfo)["gys_intoout"] = Convert.ToDecimal(((Dictionary<string, object>)ph.SumInfo)["gys_intoout"]).ToString("F2");
            ((Dictionary<string, object>)ph.SumInfo)["moneyout"] = Convert.ToDecimal(((Dictionary<string, object>)ph.SumInfo)["moneyout"]).ToString("F2");
            ((Dictionary<string, object>)ph.SumInfo)["gys_moneyyufu"] = Convert.ToDecimal(((Dictionary<string, object>)ph.SumInfo)["gys_moneyyufu"]).ToString("F2");
            // The totals were rewritten above as two-decimal strings, so rm.data carries text such
            // as "1234.50" for a sum of 1234.5. rm.page is taken from ph.PageIndex rather than
            // from the page argument.
            rm.code = 0;
            rm.msg = "";
            rm.page = ph.PageIndex;
            rm.count = ph.RecordCount;
            rm.list = ph.rows;
            rm.data = ph.SumInfo;
            return rm;
        }
        /// <summary>
        /// 供应商列表 不带分页
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="whereObj"></param>
        /// <param name="orderStr"></param>
        /// <param name="sessionid"></param>
        /// <returns></returns>
        public static ReturnModel GysSelect(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            // Uses the same checks, tables and filters as GysPage, but returns all matching rows
            // in one list, with no totals, no paging and no company_pinpai column.
            ReturnModel rm = new ReturnModel();
            if (sessionid != "")
            {
                BLLBase bllbase = new BLLBase(datas_index);
                rm = bllbase.CheckUserAuthorization(sessionid);
                Dictionary<string, object> adminM = bllbase.loginInfo;
                if (rm.code != 0)
                {
                    return rm;
                }
                if ((Convert.ToInt64(adminM["login_quanxian"]) & (long)Quanxian.admin_gys) != (long)Quanxian.admin_gys && Convert.ToInt16(adminM["login_adminsuper"]) == 0)
                {
                    rm.code = -1;
                    rm.msg = "没有权限";
                    return rm;
                }
            }
            // The filter dictionary follows the same rules as in GysPage; in particular keyword
            // needs keyfield.
            WhereModel wm = GysWhere(whereObj);
            string from = "db_gys with (nolock) left join db_company with (nolock) on company_id=gys_company left join db_member with (nolock) on member_id=gys_admin left join db_person with (nolock) on person_id=gys_person";
            string select = "gys_id,gys_company,gys_name,gys_username,gys_tel,gys_address,gys_lat,gys_lng,gys_address2,gys_isok,gys_check,gys_admin,gys_adddate,gys_money,gys_commission,gys_commissionok,gys_intoout,gys_tel2,gys_bank,gys_moneyyufu,gys_money+gys_commission-gys_commissionok+gys_intoout as moneyout,member_name,member_code,member_face,person_name";
            // orderStr goes straight to the query helper together with the where text and its
            // parameters.
            rm.list = DALHelp.SelectBy(datas_index, wm.where, from, select, orderStr, wm.para.ToArray());
            rm.code = 0;
            rm.msg = "";
            return rm;
        }
        /// <summary>
        /// 供应商信息
        /// </summary>
        /// <param name="gys_id"></param>
        /// <returns></returns>
        public static ReturnModel GysOne(int datas_index, int gys_id, string sessionid)
        {
            ReturnModel rm = new ReturnModel();
            if (sessionid != "")
            {
                BLLBase bllbase = new BLLBase(datas_index);
                // Only the session is checked here, with no permission bit, so any user who passes
                // the session check can read a supplier.
                rm = bllbase.CheckUserAuthorization(sessionid);
                if (rm.code != 0)
                {
                    return rm;
                }
            }
            // Returns every db_gys column plus the linked admin member's name, looked up by
            // gys_id.
            rm.data = BLLHelp.SelectKey(datas_index, "gys_id", gys_id, "db_gys with (nolock) left join db_member with (nolock) on member_id=gys_admin", "db_gys.*,member_name");
            rm.code = 0;
            return rm;
        }
        /// <summary>
        /// 供应商添加
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        public static ReturnModel GysInsert(int datas_index, Dictionary<string, object> info, string sessionid)
        {
            ReturnModel rm = new ReturnModel();
            // Stays empty when sessionid is empty, and that later suppresses the log entry.
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase bllbase = new BLLBase(datas_index);
                rm = bllbase.CheckUserAuthorization(sessionid);
                loginInfo = bllbase.loginInfo;
                if (rm.code != 0)
                {
                    return rm;
                }
                if ((Convert.ToInt64(loginInfo["login_quanxian"]) & (long)Quanxian.admin_gys_Add) != (long)Quanxian.admin_gys_Add && Convert.ToInt16(loginInfo["login_adminsuper"]) == 0)
                {
                    rm.code = -1;
                    rm.msg = "没有权限";
                    return rm;
                }
            }
            // Dictionary.Add throws if the caller already sent any of these keys, and this happens
            // before the try block. Callers must therefore not supply gys_adddate or the four
            // money counters, which always start at 0 here.
            info.Add("gys_adddate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            info.Add("gys_money", 0);
            info.Add("gys_commission", 0);
            info.Add("gys_commissionok", 0);
            info.Add("gys_intoout", 0);
            // gys_person and gys_autocomplete default to 0 only when absent, so callers may set
            // them.
            if (!info.ContainsKey("gys_person"))
            {
                info.Add("gys_person", 0);
            }
            if (!info.ContainsKey("gys_autocomplete"))
            {
                info.Add("gys_autocomplete", 0);
            }
            Dictionary<string, object> member = new Dictionary<string, object>();
            // info must carry gys_admin, where "0" means no linked member. A member whose
            // member_gysadmin is already positive is bound to a supplier, so the request is
            // refused before anything is written.
            if (info["gys_admin"].ToString() != "0")
            {
                member = MemberDao.MemberLoginById(datas_index, info["gys_admin"].ToString(), true);
                if (Convert.ToInt16(member["member_gysadmin"]) > 0)
                {
                    rm.code = -1;
                    rm.msg = "您已经是供应商，无需重复申请";
                    return rm;
                }
            }
            // The insert and the member link share one transaction, so a failure in either one
            // leaves neither in place.
            TSHelper ts = new TSHelper(datas_index);
            try
            {
                // Insert returns the new key. That key is written into the member's
                // member_gysadmin to link the member to the new supplier.
                string gys_id = ts.Insert(info, "db_gys", "gys_id");
                if (member.Count > 0)
                {
                    ts.ExecuteNonQuery("update db_member set member_gysadmin=@gys_id where member_id=@member_id", new IDbDataParameter[] { DBHelper.CreateParameter("gys_id", DbType.Int32, gys_id), DBHelper.CreateParameter("member_id", DbType.Int32, info["gys_admin"]) });
                }
                // The member reload and the log entry come only after the commit, so they run
                // against rows that are already saved.
                ts.TSCommit();
                if (member.Count > 0)
                {
                    MemberDao.MemberLoginById(datas_index, member["member_id"].ToString(), false);
                }
                rm.code = 0;
                rm.msg = "操作成功";
                if (sessionid != "" && loginInfo.Count > 0)
                {
                    // The log entry records the supplier's company, the acting login and the
                    // supplier name, and only when a logged-in user made the call.
                    LoginBLL.RiziInsert(datas_index, 1, info["gys_company"].ToString(), loginInfo["login_id"].ToString(), "添加供应商 " + info["gys_name"].ToString(), "供应商", "0");
                }
                return rm;
            }
            catch (Exception e)
            {
                ts.TSRollback();
                Log.WriteSysLog(e.ToString());
                rm.code = -1;
                rm.msg = "系统错误";
                return rm;
            }
        }
        /// <summary>
        /// 供应商删除
        /// </summary>
        /// <param name="gys_id"></param>
        /// <returns></returns>
        public static ReturnModel GysDelete(int datas_index, string gys_id, string sessionid)
        {
            ReturnModel rm = new ReturnModel();
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase bllbase = new BLLBase(datas_index);
                rm = bllbase.CheckUserAuthorization(sessionid);
                loginInfo = bllbase.loginInfo;
                if (rm.code != 0)
                {
                    return rm;
                }
                if ((Convert.ToInt64(loginInfo["login_quanxian"]) & (long)Quanxian.admin_gys_Delete) != (long)Quanxian.admin_gys_Delete && Convert.ToInt16(loginInfo["login_adminsuper"]) == 0)
                {
                    rm.code = -1;
                    rm.msg = "没有权限";
                    return rm;
                }
            }
            // Reads only the fields needed by the guards, the member unlink and the log entry.
            Dictionary<string, object> info = DALHelp.SelectKey(datas_index, "gys_id", gys_id, "db_gys with (nolock)", "gys_name,gys_company,gys_admin,gys_money,gys_commission,gys_commissionok");
            // Deletion is blocked while the balance is positive or earned commission exceeds
            // settled commission. Example: commission 30 with 30 settled gives 0 and passes; with
            // 25 settled it gives 5 and blocks. A zero or negative balance does not block.
            if (Convert.ToDecimal(info["gys_money"]) > 0 || Convert.ToDecimal(info["gys_commission"]) - Convert.ToDecimal(info["gys_commissionok"]) > 0)
            {
                rm.code = -1;
                rm.msg = "供应商还有余额或未结算佣金，不能删除";
                return rm;
            }

            string sql = "select count(jxcorder_id) from db_jxcorder with (nolock) where jxcorder_gys=@jxcorder_gys";
            // Any db_jxcorder row that points at this supplier blocks deletion. The scalar count
            // comes back as text and is parsed before it is compared.
            if (int.Parse(DBHelper.DBNList[datas_index].ExecuteScalar(sql, DBHelper.CreateParameter("@jxcorder_gys", DbType.Int32, gys_id))) > 0)
            {
                rm.code = -1;
                rm.msg = "该供应商还有订单明细，无法删除";
                return rm;
            }
            Dictionary<string, object> member = new Dictionary<string, object>();
            // The member is loaded before the transaction. The unlink below runs only when that
            // lookup returned a row.
            if (info["gys_admin"].ToString() != "0")
            {
                member = MemberDao.MemberLoginById(datas_index, info["gys_admin"].ToString(), true);
            }
            TSHelper ts = new TSHelper(datas_index);
            try
            {
                // Deleting the supplier and resetting the member's member_gysadmin to 0 commit
                // together or not at all.
                ts.Delete("gys_id", gys_id, "db_gys");
                if (member.Count > 0)
                {
                    ts.ExecuteNonQuery("update db_member set member_gysadmin=0 where member_id=@member_id", new IDbDataParameter[] { DBHelper.CreateParameter("member_id", DbType.Int32, info["gys_admin"]) });
                }
                ts.TSCommit();
                if (member.Count > 0)
                {
                    // The member is reloaded only after the commit has saved the reset link.
                    MemberDao.MemberLoginById(datas_index, member["member_id"].ToString(), false);
                }
                rm.code = 0;
                rm.msg = "操作成功";
                if (sessionid != "" && loginInfo.Count > 0 && info.Count > 0)
                {
                    LoginBLL.RiziInsert(datas_index, 1, info["gys_company"].ToString(), loginInfo["login_id"].ToString(), "删除供应商 " + info["gys_name"].ToString(), "供应商", "0");
                }
                return rm;
            }
            catch (Exception e)
            {
                ts.TSRollback();
                Log.WriteSysLog(e.ToString());
                rm.code = -1;
                rm.msg = "系统错误";
                return rm;
            }
        }
        /// <summary>
        /// 供应商更新
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        public static ReturnModel GysUpdate(int datas_index, Dictionary<string, object> info, string sessionid)
        {
            ReturnModel rm = new ReturnModel();
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase bllbase = new BLLBase(datas_index);
                rm = bllbase.CheckUserAuthorization(sessionid);
                loginInfo = bllbase.loginInfo;
                if (rm.code != 0)
                {
                    return rm;
                }
                if ((Convert.ToInt64(loginInfo["login_quanxian"]) & (long)Quanxian.admin_gys_Update) != (long)Quanxian.admin_gys_Update && Convert.ToInt16(loginInfo["login_adminsuper"]) == 0)
                {
                    rm.code = -1;
                    rm.msg = "没有权限";
                    return rm;
                }
            }
            // info must hold gys_id. The stored row gives the current admin, and when info has no
            // gys_admin key the admin counts as unchanged.
            Dictionary<string, object> dbinfo = DALHelp.SelectKey(datas_index, "gys_id", info["gys_id"].ToString(), "db_gys with (nolock)", "gys_name,gys_company,gys_admin");
            string old_admin = dbinfo["gys_admin"].ToString();
            string adminid = info.ContainsKey("gys_admin") ? info["gys_admin"].ToString() : old_admin;
            Dictionary<string, object> old_member = new Dictionary<string, object>();
            Dictionary<string, object> member = new Dictionary<string, object>();
            // Both members are loaded before the transaction. An empty dictionary, from "0" or
            // from a lookup that found nothing, makes the matching member update below be skipped.
            if(old_admin != "0")
            {
                old_member = MemberDao.MemberLoginById(datas_index, old_admin, true);
            }
            if (adminid != "0")
            {
                member = MemberDao.MemberLoginById(datas_index, adminid, true);
            }
            TSHelper ts = new TSHelper(datas_index);
            try
            {
                // Writes the keys that info holds to db_gys, using gys_id as the key column.
                ts.Update(info, "db_gys", "gys_id");
                // The old member is unlinked only when the admin actually changed. Example: old
                // admin 5 and new admin 8 gives member 5 member_gysadmin 0 and member 8 this
                // gys_id. When the admin stays the same, only the link step runs and rewrites the
                // same value.
                if (old_member.Count > 0 && old_admin != adminid)
                {
                    ts.ExecuteNonQuery("update db_member set member_gysadmin=0 where member_id=@member_id", new IDbDataParameter[] { DBHelper.CreateParameter("member_id", DbType.Int32, old_admin) });
                }
                if (member.Count > 0)
                {
                    ts.ExecuteNonQuery("update db_member set member_gysadmin=@gys_id where member_id=@member_id", new IDbDataParameter[] { DBHelper.CreateParameter("gys_id", DbType.Int32, info["gys_id"]), DBHelper.CreateParameter("member_id", DbType.Int32, adminid) });
                }
                ts.TSCommit();
                // The same conditions as inside the transaction decide which members are reloaded,
                // and only after the commit.
                if (old_member.Count > 0 && old_admin != adminid)
                {
                    MemberDao.MemberLoginById(datas_index, old_member["member_id"].ToString(), false);
                }
                if (member.Count > 0)
                {
                    MemberDao.MemberLoginById(datas_index, member["member_id"].ToString(), false);
                }
                rm.code = 0;
                rm.msg = "操作成功";
                if (sessionid != "" && loginInfo.Count > 0 && dbinfo.Count > 0)
                {
                    // The log uses the stored company and the new gys_name if one was sent,
                    // otherwise the stored name.
                    LoginBLL.RiziInsert(datas_index, 1, dbinfo["gys_company"].ToString(), loginInfo["login_id"].ToString(), "修改供应商 " + (info.ContainsKey("gys_name") ? info["gys_name"] : dbinfo["gys_name"]).ToString(), "供应商", "0");
                }
                return rm;
            }
            catch (Exception e)
            {
                ts.TSRollback();
                Log.WriteSysLog(e.ToString());
                rm.code = -1;
                rm.msg = "系统错误";
                return rm;
            }
        }
        /// <summary>
        /// 供应商扣款
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        public static ReturnModel MoneyInsert(int datas_index, Dictionary<string, object> info, string sessionid)
        {
            ReturnModel rm = new ReturnModel();
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase bllbase = new BLLBase(datas_index);
                rm = bllbase.CheckUserAuthorization(sessionid);
                loginInfo = bllbase.loginInfo;
                if (rm.code != 0)
                {
                    return rm;
                }
                // Money permissions live in the separate login_quanxian5 mask and are tested
                // against Quanxian5 flags; super admins bypass the test as above.
                if ((Convert.ToInt64(loginInfo["login_quanxian5"]) & (long)Quanxian5.admin_money_Gysout) != (long)Quanxian5.admin_money_Gysout && Convert.ToInt16(loginInfo["login_adminsuper"]) == 0)
                {
                    rm.code = -1;
                    rm.msg = "没有权限";
                    return rm;
                }
            }
            // info must carry money_gys, money_money and money_adddate. The balance read here only
            // feeds the ledger's after-balance, while the db_gys update below subtracts inside
            // SQL.
            Dictionary<string, object> gys = DALHelp.SelectKey(datas_index, "gys_id", info["money_gys"].ToString(), "db_gys with (nolock)", "gys_id,gys_money");
            decimal beforegys = Convert.ToDecimal(gys["gys_money"]);
            decimal money_money = Convert.ToDecimal(info["money_money"]);
            // The ledger stores the deduction as a negative amount together with the balance after
            // it. Example: balance 500 and deduction 120 give money_money -120 and money_moneyy
            // 380, and gys_money goes from 500 to 380.
            info["money_money"] = -money_money;
            info["money_moneyy"] = beforegys - money_money;
            info["money_moneysongy"] = 0;
            info["money_pointy"] = 0;
            // A new ledger number is generated on each call. The paid date copies the caller's
            // added date, so the deduction counts as settled at once.
            info["money_bianhao"] = Utils.CreateID;
            info["money_orderbianhao"] = "";
            info["money_paydate"] = info["money_adddate"];
            TSHelper ts = new TSHelper(datas_index);
            try
            {
                // The ledger row and the balance change commit together. The local money_money is
                // still the positive amount, which is why the SQL subtracts it.
                MoneyBLL.MoneyInsert(datas_index, info, ts);
                ts.ExecuteNonQuery("update db_gys set gys_money=gys_money-@money_money where gys_id=@gys_id", new IDbDataParameter[] { DBHelper.CreateParameter("gys_id", DbType.Int32, gys["gys_id"]), DBHelper.CreateParameter("money_money", DbType.Decimal, money_money) });
                ts.TSCommit();
                rm.code = 0;
                rm.msg = "操作成功";
                return rm;
            }
            catch (Exception e)
            {
                Log.WriteSysLog(e.ToString());
                ts.TSRollback();
                rm.code = -1;
                rm.msg = "系统错误";
                return rm;
            }
        }
        /// <summary>
        /// 供应商提现
        /// </summary>
        /// <param name="gys_id">供应商ID</param>
        /// <param name="gys_bankname">开户行名</param>
        /// <param name="gys_bankcode">开户支行联行号</param>
        /// <param name="gys_banktype">账户类型 1对私 2对公</param>
        /// <param name="gys_bankno">账户号</param>
        /// <param name="money_money">提现金额 必须大于0</param>
        /// <returns></returns>
        public static ReturnModel MoneyTixian(int datas_index, string gys_id, string gys_bankname, string gys_bankcode, string gys_banktype, string gys_bankno, decimal money_money)
        {
            // This method has no session or permission check. The caller supplies the supplier id
            // and the bank details directly.
            ReturnModel rm = new ReturnModel();
            // Zero or negative amounts are refused before any database read.
            if (money_money <= 0)
            {
                rm.code = -1;
                rm.msg = "请输入提现金额！";
                return rm;
            }
            Dictionary<string, object> gys = BLLHelp.SelectKey(datas_index, "gys_id", gys_id, "db_gys", "gys_id,gys_company,gys_money,gys_bankname,gys_bankcode,gys_banktype,gys_bankno");
            // An unknown supplier gets the same "insufficient balance" reply as a balance that is
            // too low.
            if (gys.Count == 0)
            {
                rm.code = -1;
                rm.msg = "余额不足！";
                return rm;
            }
            Dictionary<string, object> company = GestDao.CompanyById(datas_index, gys["gys_company"].ToString(), true);
            Dictionary<string, object> config = GestBLL.ConfigOne(datas_index, "").data;
            string config_website = config["config_website"].ToString();
            decimal config_moneytx = Convert.ToDecimal(config["config_moneytx"]);          //体现费率
            decimal config_moneytx2 = Convert.ToDecimal(config["config_moneytx2"]);        //体现费一笔
            decimal config_moneytx3 = Convert.ToDecimal(config["config_moneytx3"]);        //体现费率 对公
            decimal config_moneytx4 = Convert.ToDecimal(config["config_moneytx4"]);        //体现费一笔 对公
            // Bank type "2" switches to the second pair of rates. Any other value keeps the first
            // pair.
            if (gys_banktype == "2")
            {
                config_moneytx = config_moneytx3;
                config_moneytx2 = config_moneytx4;
            }
            // The fixed fee is charged once for each started block of 50000. Example: 120000 /
            // 50000 = 2.4, rounded up to 3, times a fixed fee of 2 gives 6.
            config_moneytx2 = Math.Ceiling(money_money / 50000) * config_moneytx2;
            short config_paymode = Convert.ToInt16(config["config_paymode"]);              //支付类型：0线下支付 1微信 2支付宝 3汇聚支付
            decimal gys_money = Convert.ToDecimal(gys["gys_money"]);
            // The total fee is the percentage part plus the fixed part. Example: 120000 at a rate
            // of 0.6 gives 720, plus 6 makes 726.
            decimal txfee = money_money * config_moneytx / 100 + config_moneytx2;
            // The full amount comes off the balance and the fee is not added on top. Instead the
            // fee is kept back from the payout, which TixianPass sends as the amount minus the
            // fee.
            if (gys_money - money_money < 0)
            {
                rm.code = -1;
                rm.msg = "余额不足！";
                return rm;
            }
            // The amount must at least cover the fee, so the net payout can never be negative.
            if (money_money - txfee < 0)
            {
                rm.code = -1;
                rm.msg = "余额不足！";
                return rm;
            }
            // All spaces are removed from the bank fields, including inner ones, so "12 34 56"
            // becomes "123456".
            gys_bankname = gys_bankname.Trim().Replace(" ", "");
            gys_bankcode = gys_bankcode.Trim().Replace(" ", "");
            gys_bankno = gys_bankno.Trim().Replace(" ", "");
            // gys is updated in memory so that the ledger row records the balance after the
            // withdrawal. The stored balance is changed by the SQL below.
            gys["gys_money"] = gys_money - money_money;
            gys["gys_bankname"] = gys_bankname;
            gys["gys_bankcode"] = gys_bankcode;
            gys["gys_banktype"] = gys_banktype;
            gys["gys_bankno"] = gys_bankno;
            string money_bianhao = Utils.CreateID;
            //添加提现流水
            Dictionary<string, object> levelliushui = new Dictionary<string, object>();
            levelliushui.Add("money_company", gys["gys_company"]);
            levelliushui.Add("money_bianhao", money_bianhao);
            levelliushui.Add("money_orderbianhao", "");
            levelliushui.Add("money_member", 0);
            levelliushui.Add("money_gys", gys["gys_id"]);
            levelliushui.Add("money_login", 0);
            levelliushui.Add("money_class", "提现");
            levelliushui.Add("money_money", -money_money);
            // The fee is stored on the row so that approval and reversal reuse it instead of
            // recomputing it from settings that may have changed.
            levelliushui.Add("money_feiyong", txfee);
            levelliushui.Add("money_moneysong", 0);
            levelliushui.Add("money_point", 0);
            levelliushui.Add("money_moneyy", gys["gys_money"]);
            levelliushui.Add("money_moneysongy", 0);
            levelliushui.Add("money_pointy", 0);
            levelliushui.Add("money_adddate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            levelliushui.Add("money_memo", "提现");
            levelliushui.Add("money_statu", 0);
            levelliushui.Add("money_bankname", gys_bankname);
            levelliushui.Add("money_bankcode", gys_bankcode);
            levelliushui.Add("money_banktype", gys_banktype);
            levelliushui.Add("money_bankno", gys_bankno);
            levelliushui.Add("money_txtype", 2);
            TSHelper ts = new TSHelper(datas_index);
            try
            {
                // The ledger row is inserted first. If the guarded balance update below matches no
                // row, the rollback removes the ledger row as well.
                MoneyBLL.MoneyInsert(datas_index, levelliushui, ts);
                // gys_money>=@money_money checks the balance again inside the update. A balance
                // lowered since the read above then changes zero rows and the request fails. The
                // cleaned bank details are saved on the supplier in the same statement.
                if (ts.ExecuteNonQuery("update db_gys set gys_money=gys_money-@money_money,gys_bankname=@gys_bankname,gys_bankcode=@gys_bankcode,gys_banktype=@gys_banktype,gys_bankno=@gys_bankno where gys_id=@gys_id and gys_money>=@money_money", new IDbDataParameter[] { DBHelper.CreateParameter("gys_id", DbType.Int32, gys["gys_id"]), DBHelper.CreateParameter("money_money", DbType.Decimal, money_money), DBHelper.CreateParameter("gys_bankname", DbType.String, gys_bankname), DBHelper.CreateParameter("gys_bankcode", DbType.String, gys_bankcode), DBHelper.CreateParameter("gys_banktype", DbType.Int16, gys_banktype), DBHelper.CreateParameter("gys_bankno", DbType.String, gys_bankno) }) == 0)
                {
                    ts.TSRollback();
                    rm.code = -1;
                    rm.msg = "余额不足！";
                    return rm;
                }
                ts.TSCommit();
                rm.code = 0;
                rm.msg = "提交成功";
                return rm;
            }
            catch (Exception e)
            {
                Log.WriteSysLog("GysBLL_MoneyTixian|" + e.ToString());
                ts.TSRollback();
                rm.code = -1;
                rm.msg = "系统错误";
                return rm;
            }
        }
        /// <summary>
        /// 供应商提现同意
        /// </summary>
        /// <param name="money_id"></param>
        /// <returns></returns>
        public static ReturnModel TixianPass(int datas_index, string money_id, string sessionid)
        {
            ReturnModel rm = new ReturnModel();
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase bllbase = new BLLBase(datas_index);
                rm = bllbase.CheckUserAuthorization(sessionid);
                loginInfo = bllbase.loginInfo;
                if (rm.code != 0)
                {
                    return rm;
                }
                if ((Convert.ToInt64(loginInfo["login_quanxian5"]) & (long)Quanxian5.admin_money_txpass) != (long)Quanxian5.admin_money_txpass && Convert.ToInt16(loginInfo["login_adminsuper"]) == 0)
                {
                    rm.code = -1;
                    rm.msg = "没有权限";
                    return rm;
                }
            }
            try
            {
                // Approving and reading happen in one statement. The status moves from 0 to 1 only
                // while it is still 0, and OUTPUT deleted returns the row as it was before. A
                // second approval of the same record changes nothing and gets the "missing or
                // already reviewed" reply.
                Dictionary<string, object> moneyinfo = DALHelp.SelectOne(datas_index, "update db_money set money_statu=1,money_paydate=getdate(),money_login=@money_login output deleted.money_gys,deleted.money_member,deleted.money_company,deleted.money_money,deleted.money_feiyong,deleted.money_bianhao,deleted.money_bankname,deleted.money_bankcode,deleted.money_banktype,deleted.money_bankno,deleted.money_txtype where money_id=@money_id and money_statu=0", DBHelper.CreateParameter("money_id", DbType.Int32, money_id), DBHelper.CreateParameter("money_login", DbType.Int32, loginInfo.Count > 0 ? loginInfo["login_id"] : 0));
                if (moneyinfo.Count == 0)
                {
                    rm.code = -1;
                    rm.msg = "提现记录不存在或已经审核！";
                    return rm;
                }
                // Withdrawals are stored as negative amounts, so negating gives the positive
                // gross. Example: -1000 becomes 1000, and with a stored fee of 6 the payout is
                // "994.00".
                decimal money_money = -Convert.ToDecimal(moneyinfo["money_money"]);
                string money_bankcode = moneyinfo["money_bankcode"].ToString();
                string money_bankname = moneyinfo["money_bankname"].ToString();
                string money_banktype = moneyinfo["money_banktype"].ToString();
                string money_bankno = moneyinfo["money_bankno"].ToString();
                // company supplies company_id for the WeChat transfer branch below.
                Dictionary<string, object> company = GestDao.CompanyById(datas_index, moneyinfo["money_company"].ToString(), true);
                Dictionary<string, object> config = GestBLL.ConfigOne(datas_index, "").data;
                string config_website = config["config_website"].ToString();
                short config_paymode = Convert.ToInt16(config["config_paymode"]);          //支付类型：0线下支付 1微信 2支付宝 3汇聚支付
                decimal txfee = Convert.ToDecimal(moneyinfo["money_feiyong"]);
                // Pay mode 3 with txtype 2 pays out to the bank account. Bank type "1" is sent as
                // "201" and any other value as "204", and the notify address is built from
                // config_website.
                if (config_paymode == 3 && Convert.ToInt16(moneyinfo["money_txtype"]) == 2)
                {
                    rm = APIBLL.JoinpayTixian(config["config_joinpay_mchid"].ToString(), config["config_joinpay_mchkey"].ToString(), moneyinfo["money_bianhao"].ToString(), money_bankcode, money_bankname, money_banktype == "1" ? "201" : "204", money_bankno, (money_money - txfee).ToString("F2"), config_website + "/Api/Pay/JoinPayNotify2.aspx");
                    if (rm.code != 0)
                    {
                        // On payout failure the reversal runs with an empty sessionid, so its own
                        // checks are skipped, and the payout error becomes the memo. The failed
                        // payout result is still what this method returns.
                        TixianBack(datas_index, moneyinfo["money_bianhao"].ToString(), rm.msg, "");
                    }
                }
                else if (config_paymode == 1 && Convert.ToInt16(moneyinfo["money_txtype"]) == 1 && moneyinfo["money_member"].ToString() != "0")
                {
                    // Pay mode 1 with txtype 1 and a member id pays the member. member_openid is
                    // used when non-empty, otherwise member_openid2, and the number passed
                    // alongside is 1 or 2 to match.
                    Dictionary<string, object> member = MemberDao.MemberLoginById(datas_index, moneyinfo["money_member"].ToString(), true);
                    rm = WeixinPayBLL.Transfers(datas_index, company["company_id"].ToString(), member["member_openid"].ToString() == "" ? member["member_openid2"].ToString() : member["member_openid"].ToString(), moneyinfo["money_bianhao"].ToString(), money_money - txfee, member["member_openid"].ToString() == "" ? 2 : 1, "付款");
                    if (rm.code != 0)
                    {
                        TixianBack(datas_index, moneyinfo["money_bianhao"].ToString(), rm.msg, "");//提现失败 返回提现金额
                    }
                }
                // For any other mode and type combination no payout call is made. The record stays
                // approved, and rm still holds the session check result, or a new model when
                // sessionid was empty.
                return rm;
            }
            catch (Exception e)
            {
                // No transaction is opened in this method, so this handler only logs the error and
                // reports failure.
                Log.WriteSysLog("GysBLL_TixianPass|" + e.ToString());
                rm.code = -1;
                rm.msg = "系统错误";
                return rm;
            }
        }
        /// <summary>
        /// 供应商提现撤回
        /// </summary>
        /// <param name="money_bianhao"></param>
        /// <param name="sessionid"></param>
        /// <returns></returns>
        public static ReturnModel TixianBack(int datas_index, string money_bianhao, string memo, string sessionid)
        {
            ReturnModel rm = new ReturnModel();
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase bllbase = new BLLBase(datas_index);
                rm = bllbase.CheckUserAuthorization(sessionid);
                loginInfo = bllbase.loginInfo;
                if (rm.code != 0)
                {
                    return rm;
                }
                if ((Convert.ToInt64(loginInfo["login_quanxian5"]) & (long)Quanxian5.admin_money_txpass) != (long)Quanxian5.admin_money_txpass && Convert.ToInt16(loginInfo["login_adminsuper"]) == 0)
                {
                    rm.code = -1;
                    rm.msg = "没有权限";
                    return rm;
                }
            }
            // The record is looked up by ledger number with no status filter. The guard against a
            // second reversal comes later, in the update of the original row.
            Dictionary<string, object> moneyinfo = DALHelp.SelectOne(datas_index, "select money_gys,money_member,money_company,money_money,money_feiyong,money_txtype from db_money with (nolock) where money_bianhao=@money_bianhao", DBHelper.CreateParameter("money_bianhao", DbType.String, money_bianhao));
            if (moneyinfo.Count == 0)
            {
                rm.code = -1;
                rm.msg = "提现记录不存在！";
                return rm;
            }
            // Negating the stored negative amount gives the positive sum to return, so -1000
            // becomes 1000. This gross sum includes the fee, because the whole amount left the
            // balance at request time.
            decimal money_money = -Convert.ToDecimal(moneyinfo["money_money"]);
            decimal money_feiyong = Convert.ToDecimal(moneyinfo["money_feiyong"]);
            TSHelper ts = new TSHelper(datas_index);
            try
            {
                decimal moneyy = 0;                 //之前金额
                // tixian stays true when the owning account row was found. When it is false no
                // balance changes and nothing is written to the ledger, yet the method still
                // commits and reports success.
                bool tixian = true;                 //是否找到账户 true写入撤回流水
                // The owner is chosen in a fixed order: supplier first, then member, then company.
                // A record with both a supplier and a member therefore refunds the supplier.
                if (moneyinfo["money_gys"].ToString() != "0")
                {
                    Dictionary<string, object> info = BLLHelp.SelectKey(datas_index, "gys_id", moneyinfo["money_gys"].ToString(), "db_gys with (nolock)", "gys_id,gys_money");
                    if (info.Count == 0)
                    {
                        tixian = false;
                    }
                    else
                    {
                        // moneyy is the balance after the refund, computed from a read made
                        // outside the transaction. Example: a balance of 200 plus a refund of 1000
                        // gives 1200.
                        moneyy = Convert.ToDecimal(info["gys_money"]) + money_money;
                        ts.ExecuteNonQuery("update db_gys set gys_money=gys_money+@money_money where gys_id=@gys_id", new IDbDataParameter[] { DBHelper.CreateParameter("gys_id", DbType.Int32, info["gys_id"]), DBHelper.CreateParameter("money_money", DbType.Decimal, money_money) });
                    }
                }
                else if (moneyinfo["money_member"].ToString() != "0")
                {
                    Dictionary<string, object> info = BLLHelp.SelectKey(datas_index, "member_id", moneyinfo["money_member"].ToString(), "db_member with (nolock)", "member_id,member_money");
                    if (info.Count == 0)
                    {
                        tixian = false;
                    }
                    else
                    {
                        moneyy = Convert.ToDecimal(info["member_money"]) + money_money;
                        ts.ExecuteNonQuery("update db_member set member_money=member_money+@money_money where member_id=@member_id", new IDbDataParameter[] { DBHelper.CreateParameter("member_id", DbType.Int32, info["member_id"]), DBHelper.CreateParameter("money_money", DbType.Decimal, money_money) });
                    }
                }
                else
                {
                    Dictionary<string, object> info = BLLHelp.SelectKey(datas_index, "company_id", moneyinfo["money_company"].ToString(), "db_company with (nolock)", "company_id,company_money");
                    if (info.Count == 0)
                    {
                        tixian = false;
                    }
                    else
                    {
                        moneyy = Convert.ToDecimal(info["company_money"]) + money_money;
                        ts.ExecuteNonQuery("update db_company set company_money=company_money+@money_money where company_id=@company_id", new IDbDataParameter[] { DBHelper.CreateParameter("company_id", DbType.Int32, info["company_id"]), DBHelper.CreateParameter("money_money", DbType.Decimal, money_money) });
                    }
                }
                // The reason is cut to its first 190 characters before the prefix is added and it
                // is stored.
                if (memo.Length > 190)
                {
                    memo = memo.Substring(0, 190);
                }
                if (tixian)
                {
                    // The reversal ledger row mirrors the original with the signs flipped: a
                    // positive amount and a negative fee. Its status is 1 because it is final as
                    // soon as it is written.
                    string time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    string money_bianhao_liushui = Utils.CreateID;
                    Dictionary<string, object> levelliushui = new Dictionary<string, object>();
                    levelliushui.Add("money_company", moneyinfo["money_company"]);
                    levelliushui.Add("money_bianhao", money_bianhao_liushui);
                    levelliushui.Add("money_orderbianhao", "");
                    levelliushui.Add("money_member", moneyinfo["money_member"]);
                    levelliushui.Add("money_gys", moneyinfo["money_gys"]);
                    levelliushui.Add("money_login", loginInfo.Count > 0 ? loginInfo["login_id"] : 0);
                    levelliushui.Add("money_class", "提现");
                    levelliushui.Add("money_money", money_money);
                    levelliushui.Add("money_feiyong", -money_feiyong);
                    levelliushui.Add("money_moneysong", 0);
                    levelliushui.Add("money_point", 0);
                    levelliushui.Add("money_moneyy", moneyy);
                    levelliushui.Add("money_moneysongy", 0);
                    levelliushui.Add("money_pointy", 0);
                    levelliushui.Add("money_adddate", time);
                    levelliushui.Add("money_paydate", time);
                    levelliushui.Add("money_memo", "提现撤回 原因：" + memo);
                    levelliushui.Add("money_statu", 1);
                    levelliushui.Add("money_txtype", moneyinfo["money_txtype"]);
                    MoneyBLL.MoneyInsert(datas_index, levelliushui, ts);
                    // The original record is marked as failed only if its memo does not already
                    // start with the failure prefix. Zero rows means it was already reversed, and
                    // the rollback then also undoes the balance refund and the reversal row
                    // written above.
                    if (ts.ExecuteNonQuery("update db_money set money_memo=@money_memo,money_paydate=getdate(),money_statu=1 where money_bianhao=@money_bianhao and money_memo not like N'提现失败%'", new IDbDataParameter[] { DBHelper.CreateParameter("money_bianhao", DbType.String, money_bianhao), DBHelper.CreateParameter("money_memo", DbType.String, "提现失败 原因：" + memo) }) == 0)
                    {
                        ts.TSRollback();
                        rm.code = -1;
                        rm.msg = "提现记录已撤回！";
                        return rm;
                    }
                }
                // After the commit the member or company is reloaded. There is no reload step for
                // a supplier here.
                ts.TSCommit();
                if (moneyinfo["money_member"].ToString() != "0")
                {
                    MemberDao.MemberLoginById(datas_index, moneyinfo["money_member"].ToString(), false);
                }
                else if (moneyinfo["money_company"].ToString() != "0")
                {
                    GestDao.CompanyById(datas_index, moneyinfo["money_company"].ToString(), false);
                }
                rm.code = 0;
                rm.msg = "操作成功";
                return rm;
            }
            catch (Exception e)
            {
                Log.WriteSysLog("GysBLL_TixianBack|" + e.ToString());
                ts.TSRollback();
                rm.code = -1;
                rm.msg = "系统错误";
                return rm;
            }
        }
    }
}
