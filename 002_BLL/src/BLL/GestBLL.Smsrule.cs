/*
 * Manages the recharge rules in db_smsrule: a where builder, paged and full listings, a single
 * lookup, and insert, delete and update. The listings check the session only when a session id is
 * given, and SmsruleOne checks none. The write methods always check the session but test no
 * permission bit, run their statement in a transaction, and log the change after the commit.
 */
using System;
using System.Web;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CyriFen;
using SqlDao;
using Weixin;
using WxPayAPI;
using Sms;

namespace BLL
{
    public partial class GestBLL
    {
        /// <summary>
        /// Recognised filter keys are smsrule_company, smsrule_type, smsrule_isok and keyword;
        /// absent or empty values add nothing. Columns are unqualified because db_smsrule is always
        /// queried on its own.
        /// </summary>
        public static WhereModel SmsruleWhere(Dictionary<string, object> whereObj)
        {
            WhereModel wm = new WhereModel();
            StringBuilder sblWhere = new StringBuilder();
            if (whereObj.ContainsKey("smsrule_company") && whereObj["smsrule_company"].ToString() != "")
            {
                sblWhere.Append(" and smsrule_company=@smsrule_company");
                wm.para.Add(DBHelper.CreateParameter("smsrule_company", DbType.Int32, whereObj["smsrule_company"]));
            }
            if (whereObj.ContainsKey("smsrule_type") && whereObj["smsrule_type"].ToString() != "")
            {
                sblWhere.Append(" and smsrule_type=@smsrule_type");
                wm.para.Add(DBHelper.CreateParameter("smsrule_type", DbType.Int16, whereObj["smsrule_type"]));
            }
            if (whereObj.ContainsKey("smsrule_isok") && whereObj["smsrule_isok"].ToString() != "")
            {
                sblWhere.Append(" and smsrule_isok=@smsrule_isok");
                wm.para.Add(DBHelper.CreateParameter("smsrule_isok", DbType.Int16, whereObj["smsrule_isok"]));
            }
            // keyword is matched as a substring of the column named by keyfield. keyfield is
            // concatenated into the SQL, so it must pass IsSafeField, and it must be present
            // whenever keyword is non-empty.
            if (whereObj.ContainsKey("keyword") && whereObj["keyword"].ToString() != "" && IsSafeField(whereObj["keyfield"]))
            {
                sblWhere.Append(" and charindex(@keyword," + whereObj["keyfield"].ToString() + ")>0");
                wm.para.Add(DBHelper.CreateParameter("keyword", DbType.String, whereObj["keyword"]));
            }
            // The leading " and" is swapped for "where", so " and smsrule_isok=@smsrule_isok"
            // becomes "where smsrule_isok=@smsrule_isok". With no filter, where stays empty.
            if (sblWhere.Length > 5)
            {
                sblWhere.Remove(0, 4);
                sblWhere.Insert(0, "where");
            }
            wm.where = sblWhere.ToString();
            return wm;
        }
        /// <summary>
        /// 查询充值规则列表（分页）
        /// </summary>
        /// <returns></returns>
        public static PageModel SmsrulePage(int datas_index, int page, int limit, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            PageModel rem = new PageModel();
            ReturnModel rem2 = new ReturnModel();
            // An empty session id returns the page with no login check at all.
            if (sessionid != "")
            {
                BLLBase b = new BLLBase(datas_index);
                rem2 = b.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = b.loginInfo;
                if (rem2.code != 0)
                {
                    rem.code = rem2.code;
                    rem.msg = rem2.msg;
                    return rem;
                }
            }
            WhereModel wm = SmsruleWhere(whereObj);
            string fromStr = "db_smsrule with (nolock)";
            string columns = "smsrule_id, smsrule_name, smsrule_money, smsrule_numbe,smsrule_numbesong, smsrule_memo, smsrule_isok,smsrule_order";
            string keyStr = "smsrule_id";
            string sumStr = "";
            Dictionary<string, string> otherField = new Dictionary<string, string>();
            PageHelp ph = new PageHelp(datas_index);
            ph.PageIndex = page;
            ph.PageSize = limit;
            // smsrule_id is the paging key, and orderStr is passed through from the caller
            // unchanged.
            ph.PageSelectBy(wm.where, fromStr, columns, orderStr, otherField, keyStr, sumStr, wm.para.ToArray());
            rem.code = 0;
            rem.msg = "";
            rem.page = ph.PageIndex;
            rem.count = ph.RecordCount;
            rem.list = ph.rows;
            rem.data = ph.SumInfo;
            return rem;
        }
        /// <summary>
        /// 查询充值规则数据
        /// </summary>
        /// <returns></returns>
        public static ReturnModel SmsruleSelect(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            ReturnModel rem = new ReturnModel();
            if (sessionid != "")
            {
                BLLBase b = new BLLBase(datas_index);
                rem = b.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = b.loginInfo;
                if (rem.code != 0)
                    return rem;
            }
            WhereModel wm = SmsruleWhere(whereObj);
            string fromStr = "db_smsrule with (nolock)";
            string columns = "smsrule_id, smsrule_name, smsrule_money, smsrule_numbe,smsrule_numbesong, smsrule_memo, smsrule_isok,smsrule_order";
            // Uses the same columns and filter as SmsrulePage but returns every matching row.
            rem.list = DALHelp.SelectBy(datas_index, wm.where, fromStr, columns, orderStr, wm.para.ToArray());
            rem.code = 0;
            rem.msg = "";
            return rem;
        }
        /// <summary>
        /// 查询单条充值规则
        /// </summary>
        /// <returns></returns>
        public static ReturnModel SmsruleOne(int datas_index, int smsrule_id)
        {
            // No session is checked; a rule is returned by id with all its columns.
            ReturnModel rem = new ReturnModel();
            rem.code = 0;
            rem.msg = "";
            rem.data = BLLHelp.SelectKey(datas_index, "smsrule_id", smsrule_id, "db_smsrule with (nolock)", "*");
            return rem;
        }
        /// <summary>
        /// 添加充值规则
        /// </summary>
        public static ReturnModel SmsruleInsert(int datas_index, Dictionary<string, object> info, string sessionid)
        {
            BLLBase b = new BLLBase(datas_index);
            ReturnModel rem = b.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = b.loginInfo;
            if (rem.code != 0)
                return rem;
            TSHelper th = new TSHelper(datas_index);
            try
            {
                // info is inserted as given. The log line below needs smsrule_name in info.
                th.Insert(info, "db_smsrule");
                th.TSCommit();
                if (loginInfo.Count > 0)
                    LoginBLL.RiziInsert(datas_index, 2, "0", loginInfo["login_id"].ToString(), "添加充值规则 " + info["smsrule_name"].ToString(), "充值规则", "0");
                rem.code = 0;
                rem.msg = "操作成功";
                return rem;
            }
            catch (Exception ex)
            {
                th.TSRollback();
                Log.WriteSysLog(ex.ToString());
                rem.code = -1;
                rem.msg = "系统错误";
                return rem;
            }
        }
        /// <summary>
        /// 删除充值规则
        /// </summary>
        /// <returns></returns>
        public static ReturnModel SmsruleDelete(int datas_index, int smsrule_id, string sessionid)
        {
            BLLBase b = new BLLBase(datas_index);
            ReturnModel rem = b.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = b.loginInfo;
            if (rem.code != 0)
                return rem;
            // The name is read before the delete so the log can still name the removed rule. If
            // the rule is not found, the delete still runs but no log entry is written.
            Dictionary<string, object> nodeInfo = DALHelp.SelectKey(datas_index, "smsrule_id", smsrule_id, "db_smsrule with (nolock)", "smsrule_name");
            TSHelper th = new TSHelper(datas_index);
            try
            {
                th.Delete("smsrule_id", smsrule_id, "db_smsrule");
                th.TSCommit();
                if (loginInfo.Count > 0 && nodeInfo.Count > 0)
                    LoginBLL.RiziInsert(datas_index, 2, "0", loginInfo["login_id"].ToString(), "删除充值规则 " + nodeInfo["smsrule_name"].ToString(), "充值规则", "0");
                rem.code = 0;
                rem.msg = "操作成功";
                return rem;
            }
            catch (Exception ex)
            {
                th.TSRollback();
                Log.WriteSysLog(ex.ToString());
                rem.code = -1;
                rem.msg = "系统错误";
                return rem;
            }
        }
        /// <summary>
        /// 修改充值规则
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        public static ReturnModel SmsruleUpdate(int datas_index, Dictionary<string, object> info, string sessionid)
        {
            BLLBase b = new BLLBase(datas_index);
            ReturnModel rem = b.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = b.loginInfo;
            if (rem.code != 0)
                return rem;
            // info must hold smsrule_id. The stored name is the fallback for the log when info
            // does not rename the rule.
            Dictionary<string, object> nodeInfo = DALHelp.SelectKey(datas_index, "smsrule_id", info["smsrule_id"].ToString(), "db_smsrule with (nolock)", "smsrule_name");
            TSHelper th = new TSHelper(datas_index);
            try
            {
                th.Update(info, "db_smsrule", "smsrule_id");
                th.TSCommit();
                if (loginInfo.Count > 0 && nodeInfo.Count > 0)
                    LoginBLL.RiziInsert(datas_index, 2, "0", loginInfo["login_id"].ToString(), "修改充值规则 " + (info.ContainsKey("smsrule_name") ? info["smsrule_name"] : nodeInfo["smsrule_name"]).ToString(), "充值规则", "0");
                rem.code = 0;
                rem.msg = "操作成功";
                return rem;
            }
            catch (Exception ex)
            {
                th.TSRollback();
                Log.WriteSysLog(ex.ToString());
                rem.code = -1;
                rem.msg = "系统错误";
                return rem;
            }
        }
    }
}
