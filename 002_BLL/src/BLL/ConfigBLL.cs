/*
 * Stores per-company and per-store transaction limit settings in db_xianzhi and applies them to
 * stored-value recharges and to spending. XianzhiWhere builds a parameterised WHERE clause that
 * XianzhiOne uses to read one settings row. XianzhiUpdate inserts or updates a row, XianzhiDelete
 * removes one, and LoginUpdates writes alert flags onto db_login rows; each first checks the
 * session when a non-empty sessionid is given and logs through LoginBLL.RiziInsert after writing.
 * ConfigCZ and ConfigXF pick the best-matching settings row, reject the transaction when a hard
 * limit is hit, and otherwise send SMS alerts to flagged staff logins when a warning threshold is
 * reached. An empty setting value switches its rule off in both checkers.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CyriFen;
using Sms;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Web;

namespace BLL
{
    /// <summary>
    /// Static only and holds no state. Every method except XianzhiWhere takes datas_index and
    /// passes it to each BLLBase, DALHelp, LoginBLL and SmsSend call it makes.
    /// </summary>
    public class ConfigBLL
    {
        /// <summary>
        /// 交易参数配置列表条件
        /// </summary>
        public static WhereModel XianzhiWhere(Dictionary<string, object> whereObj)
        {
            // m.para gets its parameters in the same order as the clauses are appended. Callers
            // pass m.para.ToArray() together with m.where, so the two must stay in step.
            WhereModel m = new WhereModel();
            StringBuilder strWhere = new StringBuilder();
            // A key that is missing, or whose value prints as an empty string, adds no clause, so
            // blank filter fields do not narrow the query. Values must not be null, because
            // ToString is called on them.
            if (whereObj.ContainsKey("xianzhi_company") && whereObj["xianzhi_company"].ToString() != "")
            {
                strWhere.Append(" and xianzhi_company=@xianzhi_company");
                // The value is bound with DbType.Int32 as a parameter rather than spliced into the
                // SQL text, so it must be something the provider can treat as an integer.
                m.para.Add(DBHelper.CreateParameter("xianzhi_company", DbType.Int32, whereObj["xianzhi_company"]));
            }
            if (whereObj.ContainsKey("xianzhi_store") && whereObj["xianzhi_store"].ToString() != "")
            {
                strWhere.Append(" and xianzhi_store=@xianzhi_store");
                // Store 0 is a real filter value here: "0" is not an empty string, so it adds a
                // clause. Only a missing key or an empty value skips it.
                m.para.Add(DBHelper.CreateParameter("xianzhi_store", DbType.Int32, whereObj["xianzhi_store"]));
            }
            // Every clause starts with " and ", so any non-empty builder is longer than 5
            // characters. For example, " and xianzhi_store=@xianzhi_store" loses its first four
            // characters " and" and gets "where" in front, giving "where
            // xianzhi_store=@xianzhi_store". With both filters, only the first " and" is replaced
            // and the second clause keeps its own.
            if (strWhere.Length > 5)
            {
                strWhere.Remove(0, 4); strWhere.Insert(0, "where");
            }

            // With no filters, m.where is an empty string. Callers concatenate it straight after
            // the table name, so the query then has no WHERE at all.
            m.where = strWhere.ToString();
            return m;
        }
        #region 交易参数配置
        /// <summary>
        /// 交易参数配置详情
        /// </summary>
        public static ReturnModel XianzhiOne(int datas_index, Dictionary<string, object> whereObj, string sessionid)
        {
            // An empty sessionid skips authorization entirely. Otherwise, a failing
            // CheckUserAuthorization result is returned to the caller as it came back.
            ReturnModel r = new ReturnModel();
            if (sessionid != "")
            {
                BLLBase b = new BLLBase(datas_index);
                r = b.CheckUserAuthorization(sessionid);
                Dictionary<string, object> info = b.loginInfo;
                if (r.code != 0) { return r; }
            }

            // The filter dictionary goes straight to XianzhiWhere. Each recognised key adds one
            // condition, and the parameters travel with it.
            WhereModel m = XianzhiWhere(whereObj);
            // With an empty filter the statement is just "select top 1 * from db_xianzhi with
            // (nolock) ", which returns whatever row the server yields first. The nolock hint
            // reads without waiting on locks, so rows from uncommitted writes can be seen.
            r.data = DALHelp.SelectOne(datas_index, "select top 1 * from db_xianzhi with (nolock) " + m.where, m.para.ToArray());
            // Code 0 is set even when nothing matched. Callers have to inspect r.data to tell a
            // found row from an empty one.
            r.code = 0;
            r.msg = "";
            return r;
        }
        /// <summary>
        /// 删除交易参数配置
        /// </summary>
        public static ReturnModel XianzhiDelete(int datas_index,string xianzhi_id, string sessionid)
        {
            // info stays empty when no session is given, and that empty dictionary later
            // suppresses the log entry.
            ReturnModel r = new ReturnModel();
            Dictionary<string, object> info = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase b = new BLLBase(datas_index);
                // The authorization result replaces r, so on failure its code and message go back
                // unchanged and nothing is deleted.
                r = b.CheckUserAuthorization(sessionid);
                info = b.loginInfo;
                if (r.code != 0) { return r; }
            }
            // Company and store are read before the delete because the log entry needs them and
            // the row is gone afterwards. This lookup sits outside the try, so an exception from
            // it reaches the caller instead of becoming code -1.
            var xianzhiInfo = DALHelp.SelectKey(datas_index, "xianzhi_id", xianzhi_id, "db_xianzhi with (nolock)", "xianzhi_company,xianzhi_store");
            try
            {
                // The return value of DALHelp.Delete is not inspected. As long as the call does
                // not throw, the method reports code 0 with "操作成功".
                DALHelp.Delete(datas_index,"xianzhi_id", xianzhi_id, "db_xianzhi");
                r.code = 0; r.msg = "操作成功";
                // All three conditions guard the dictionary indexing inside: login_id comes from
                // info, and company and store come from xianzhiInfo. The Count check on
                // xianzhiInfo limits logging to cases where the lookup above found the row.
                if (sessionid != "" && info.Count > 0 && xianzhiInfo.Count > 0) 
                {
                    //记录日志
                    LoginBLL.RiziInsert(datas_index, 1, xianzhiInfo["xianzhi_company"].ToString(), info["login_id"].ToString(), "删除交易参数配置", "系统设置", xianzhiInfo["xianzhi_store"].ToString());
                }
                return r;
            }
            catch (Exception err)
            {
                // Any exception in the try ends here with code -1. That includes one raised by the
                // logging call after the delete itself succeeded.
                Log.WriteSysLog(err.ToString());
                r.code = -1; r.msg = "系统错误";
                return r;
            }
        }
        /// <summary>
        /// 修改交易参数配置
        /// </summary>
        public static ReturnModel XianzhiUpdate(int datas_index, Dictionary<string, object> info, string sessionid)
        {
            ReturnModel r = new ReturnModel();
            // loginInfo stays empty without a session, and that empty dictionary skips the log
            // entry at the end.
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase b = new BLLBase(datas_index);
                r = b.CheckUserAuthorization(sessionid);
                loginInfo = b.loginInfo;
                if (r.code != 0) { return r; }
            }
            try
            {
                // remarks is chosen before the insert branch adds default keys. Testing after it
                // would always find xianzhi_shuadan_1, because the insert branch sets it to 0, and
                // would always pick the "修改刷单设置" wording.
                string remarks = "修改交易参数配置";
                if (info.ContainsKey("xianzhi_shuadan_1")) { remarks = "修改刷单设置"; }
                // A positive xianzhi_id updates that row, and a missing, zero or negative id
                // inserts a new one. Convert.ToInt32 throws for values such as an empty string or
                // non-numeric text, which lands in the catch and returns -1.
                if (info.ContainsKey("xianzhi_id") && Convert.ToInt32(info["xianzhi_id"]) > 0)
                {
                    // Only the update path passes info on exactly as received. No default keys are
                    // added here, so columns the caller leaves out are not part of the dictionary
                    // handed to DALHelp.Update.
                    DALHelp.Update(datas_index,info, "db_xianzhi", "xianzhi_id");
                }
                else
                {
                    // On insert, each threshold column read by ConfigCZ or ConfigXF that the
                    // caller did not send is filled with an empty string, which both checkers
                    // treat as "rule off". Keys the caller did supply are kept as they are.
                    if (!info.ContainsKey("xianzhi_xjfmoney1_1")) { info["xianzhi_xjfmoney1_1"] = ""; }
                    if (!info.ContainsKey("xianzhi_xjfmoney1_2")) { info["xianzhi_xjfmoney1_2"] = ""; }
                    if (!info.ContainsKey("xianzhi_xjfmoney2_1")) { info["xianzhi_xjfmoney2_1"] = ""; }
                    if (!info.ContainsKey("xianzhi_xjfmoney2_2")) { info["xianzhi_xjfmoney2_2"] = ""; }
                    if (!info.ContainsKey("xianzhi_moneyfmoney1_1")) { info["xianzhi_moneyfmoney1_1"] = ""; }
                    if (!info.ContainsKey("xianzhi_moneyfmoney1_2")) { info["xianzhi_moneyfmoney1_2"] = ""; }
                    if (!info.ContainsKey("xianzhi_moneyflv")) { info["xianzhi_moneyflv"] = ""; }
                    if (!info.ContainsKey("xianzhi_moneyfmoney2_1")) { info["xianzhi_moneyfmoney2_1"] = ""; }
                    if (!info.ContainsKey("xianzhi_moneyfmoney2_2")) { info["xianzhi_moneyfmoney2_2"] = ""; }
                    if (!info.ContainsKey("xianzhi_moneysmoney1_1")) { info["xianzhi_moneysmoney1_1"] = ""; }
                    if (!info.ContainsKey("xianzhi_moneysmoney1_2")) { info["xianzhi_moneysmoney1_2"] = ""; }
                    if (!info.ContainsKey("xianzhi_moneysmoney2_1")) { info["xianzhi_moneysmoney2_1"] = ""; }
                    if (!info.ContainsKey("xianzhi_moneysmoney2_2")) { info["xianzhi_moneysmoney2_2"] = ""; }
                    if (!info.ContainsKey("xianzhi_pointfmoney1_1")) { info["xianzhi_pointfmoney1_1"] = ""; }
                    if (!info.ContainsKey("xianzhi_pointfmoney1_2")) { info["xianzhi_pointfmoney1_2"] = ""; }
                    if (!info.ContainsKey("xianzhi_pointfmoney2_1")) { info["xianzhi_pointfmoney2_1"] = ""; }
                    if (!info.ContainsKey("xianzhi_pointfmoney2_2")) { info["xianzhi_pointfmoney2_2"] = ""; }
                    // The numbe columns hold count limits. Suffix _1 is per day, _2 per week and
                    // _3 per month, as the messages in ConfigCZ and ConfigXF show; set 1 rejects
                    // and set 2 only alerts.
                    if (!info.ContainsKey("xianzhi_xjfnumbe1_1")) { info["xianzhi_xjfnumbe1_1"] = ""; }
                    if (!info.ContainsKey("xianzhi_xjfnumbe1_2")) { info["xianzhi_xjfnumbe1_2"] = ""; }
                    if (!info.ContainsKey("xianzhi_xjfnumbe1_3")) { info["xianzhi_xjfnumbe1_3"] = ""; }
                    if (!info.ContainsKey("xianzhi_xjfnumbe2_1")) { info["xianzhi_xjfnumbe2_1"] = ""; }
                    if (!info.ContainsKey("xianzhi_xjfnumbe2_2")) { info["xianzhi_xjfnumbe2_2"] = ""; }
                    if (!info.ContainsKey("xianzhi_xjfnumbe2_3")) { info["xianzhi_xjfnumbe2_3"] = ""; }
                    if (!info.ContainsKey("xianzhi_moneyfnumbe1_1")) { info["xianzhi_moneyfnumbe1_1"] = ""; }
                    if (!info.ContainsKey("xianzhi_moneyfnumbe1_2")) { info["xianzhi_moneyfnumbe1_2"] = ""; }
                    if (!info.ContainsKey("xianzhi_moneyfnumbe1_3")) { info["xianzhi_moneyfnumbe1_3"] = ""; }
                    if (!info.ContainsKey("xianzhi_moneyfnumbe2_1")) { info["xianzhi_moneyfnumbe2_1"] = ""; }
                    if (!info.ContainsKey("xianzhi_moneyfnumbe2_2")) { info["xianzhi_moneyfnumbe2_2"] = ""; }
                    if (!info.ContainsKey("xianzhi_moneyfnumbe2_3")) { info["xianzhi_moneyfnumbe2_3"] = ""; }
                    if (!info.ContainsKey("xianzhi_moneysnumbe1_1")) { info["xianzhi_moneysnumbe1_1"] = ""; }
                    if (!info.ContainsKey("xianzhi_moneysnumbe1_2")) { info["xianzhi_moneysnumbe1_2"] = ""; }
                    if (!info.ContainsKey("xianzhi_moneysnumbe1_3")) { info["xianzhi_moneysnumbe1_3"] = ""; }
                    if (!info.ContainsKey("xianzhi_moneysnumbe2_1")) { info["xianzhi_moneysnumbe2_1"] = ""; }
                    if (!info.ContainsKey("xianzhi_moneysnumbe2_2")) { info["xianzhi_moneysnumbe2_2"] = ""; }
                    if (!info.ContainsKey("xianzhi_moneysnumbe2_3")) { info["xianzhi_moneysnumbe2_3"] = ""; }
                    if (!info.ContainsKey("xianzhi_pointfnumbe1_1")) { info["xianzhi_pointfnumbe1_1"] = ""; }
                    if (!info.ContainsKey("xianzhi_pointfnumbe1_2")) { info["xianzhi_pointfnumbe1_2"] = ""; }
                    if (!info.ContainsKey("xianzhi_pointfnumbe1_3")) { info["xianzhi_pointfnumbe1_3"] = ""; }
                    if (!info.ContainsKey("xianzhi_pointfnumbe2_1")) { info["xianzhi_pointfnumbe2_1"] = ""; }
                    if (!info.ContainsKey("xianzhi_pointfnumbe2_2")) { info["xianzhi_pointfnumbe2_2"] = ""; }
                    if (!info.ContainsKey("xianzhi_pointfnumbe2_3")) { info["xianzhi_pointfnumbe2_3"] = ""; }
                    // The xianzhi_tiaonumbe columns, xianzhi_jie and the xianzhi_shuadan flags are
                    // not read by the checks in this class. They only receive defaults here when
                    // absent.
                    if (!info.ContainsKey("xianzhi_tiaonumbe_1")) { info["xianzhi_tiaonumbe_1"] = ""; }
                    if (!info.ContainsKey("xianzhi_tiaonumbe_2")) { info["xianzhi_tiaonumbe_2"] = ""; }
                    if (!info.ContainsKey("xianzhi_tiaonumbe_3")) { info["xianzhi_tiaonumbe_3"] = ""; }
                    // These four default to numeric 0, unlike the threshold columns above, which
                    // default to an empty string.
                    if (!info.ContainsKey("xianzhi_jie")) { info["xianzhi_jie"] = 0; }
                    if (!info.ContainsKey("xianzhi_shuadan_1")) { info["xianzhi_shuadan_1"] = 0; }
                    if (!info.ContainsKey("xianzhi_shuadan_2")) { info["xianzhi_shuadan_2"] = 0; }
                    if (!info.ContainsKey("xianzhi_shuadan_3")) { info["xianzhi_shuadan_3"] = 0; }
                    // The defaults were written into the caller's own dictionary, so after the
                    // call the caller's info also carries every added key.
                    DALHelp.Insert(datas_index,info, "db_xianzhi");
                }
                // The log entry indexes info for xianzhi_company and xianzhi_store. With a
                // session, both keys must therefore be present; if one is missing, the resulting
                // exception is caught and the call reports -1 even though the row was already
                // written.
                if (loginInfo.Count > 0) 
                {
                    //记录日志
                    LoginBLL.RiziInsert(datas_index, 1, info["xianzhi_company"].ToString(), loginInfo["login_id"].ToString(), remarks, "系统设置", info["xianzhi_store"].ToString());
                }
                // Reached only when the write and the optional log entry both returned without
                // throwing.
                r.code = 0; r.msg = "操作成功";
                return r;
            }
            catch (Exception err)
            {
                // Both update and insert failures end here with code -1. The exception text goes
                // to the system log.
                Log.WriteSysLog(err.ToString());
                r.code = -1; r.msg = "系统错误";
                return r;
            }
        }
        /// <summary>
        /// 批量修改登录账号
        /// </summary>
        public static ReturnModel LoginUpdates(int datas_index, List<Dictionary<string, object>> list, string sessionid)
        {
            ReturnModel r = new ReturnModel();
            // Stays empty when sessionid is empty, and that empty dictionary skips the log entry.
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase b = new BLLBase(datas_index);
                r = b.CheckUserAuthorization(sessionid);
                loginInfo = b.loginInfo;
                if (r.code != 0) { return r; }
            }
            // The company for the log is read from the first row's login_id before updating. list
            // must therefore be non-empty with login_id in its first element. This call is outside
            // any try, so a failure here propagates to the caller.
            var tempInfo = DALHelp.SelectKey(datas_index, "login_id", list[0]["login_id"].ToString(), "db_login with (nolock)", "login_name,login_company");
            // Success means DALHelp.Updates returned a count above zero. A zero count gives code
            // -1 with "操作失败" and writes no log.
            if (DALHelp.Updates(datas_index, list, "db_login", "login_id") > 0)
            {
                string remarks = "修改交易异常短信提醒人员";
                // As in XianzhiUpdate, the log wording depends on the first row only: a
                // login_yctz3 key there selects "修改防刷单短信提醒人员".
                if (list[0].ContainsKey("login_yctz3")) { remarks = "修改防刷单短信提醒人员"; }
                // The log entry combines the company of the first updated login with the store of
                // the logged-in user, taken from login_store1 in the session's login info.
                if (loginInfo.Count > 0) 
                {
                    //记录日志
                    LoginBLL.RiziInsert(datas_index, 1, tempInfo["login_company"].ToString(), loginInfo["login_id"].ToString(), remarks, "系统设置", loginInfo["login_store1"].ToString());
                }
                r.code = 0; r.msg = "操作成功";
            }
            else
            {
                r.code = -1; r.msg = "操作失败";
            }
            return r;
        }
        #endregion

        #region 储值交易参数配置
        /// <summary>
        /// 储值交易参数配置
        /// </summary>
        public static ReturnModel ConfigCZ(int datas_index, Dictionary<string, object> companyInfo, Dictionary<string, object> storeInfo, Dictionary<string, object> memberInfo, string login_name, decimal order_moneys)
        {
            // Checks a stored-value recharge of order_moneys for one member against the settings
            // row, then sends warning SMS. A pass returns code 0 with "检查通过". A hard-limit hit
            // returns early with only r.msg set, leaving r.code as the ReturnModel constructor
            // left it, so callers must compare code against 0 and read msg.
            ReturnModel r = new ReturnModel();
            try
            {
                // All four input dictionaries must carry these keys. A missing key throws and
                // lands in the catch at the end.
                string company_id = companyInfo["company_id"].ToString();
                string store_id = storeInfo["store_id"].ToString();
                string member_id = memberInfo["member_id"].ToString();
                string member_code = memberInfo["member_code"].ToString();
                // Picks one settings row for the company: the store's own row or the company-wide
                // row stored with xianzhi_store = 0. Ordering by xianzhi_store descending puts a
                // positive store id first; for example, rows for store 0 and store 12 sort as 12,
                // 0, and top 1 keeps the store-12 row. A store without its own row falls back to
                // the store-0 row.
                var xianzhi1 = DALHelp.SelectOne(datas_index,"select top 1 xianzhi_moneysmoney1_1,xianzhi_moneysmoney1_2,xianzhi_moneysnumbe1_1,xianzhi_moneysnumbe1_2,xianzhi_moneysnumbe1_3,xianzhi_moneysmoney2_1,xianzhi_moneysmoney2_2,xianzhi_moneysnumbe2_1,xianzhi_moneysnumbe2_2,xianzhi_moneysnumbe2_3 from db_xianzhi With (nolock) where xianzhi_company=@company_id and (xianzhi_store=@store_id or xianzhi_store=0) order by xianzhi_store desc",
                    DBHelper.CreateParameter("company_id",company_id),
                    DBHelper.CreateParameter("store_id",store_id)
                    );
                // No settings row for the company means no limits and no alerts. The recharge
                // passes without querying any recipients.
                if (xianzhi1.Count == 0)
                {
                    r.code = 0;
                    r.msg = "检查通过";
                    return r;
                }

                // Settings are kept as strings so that an empty value, the insert default from
                // XianzhiUpdate, can mean "not set". In each money pair, _1 is the upper bound and
                // _2 the lower bound. Set 1 rejects, set 2 only alerts.
                string xianzhi_moneysmoney1_1 = xianzhi1["xianzhi_moneysmoney1_1"].ToString();
                string xianzhi_moneysmoney1_2 = xianzhi1["xianzhi_moneysmoney1_2"].ToString();
                string xianzhi_moneysnumbe1_1 = xianzhi1["xianzhi_moneysnumbe1_1"].ToString();
                string xianzhi_moneysnumbe1_2 = xianzhi1["xianzhi_moneysnumbe1_2"].ToString();
                string xianzhi_moneysnumbe1_3 = xianzhi1["xianzhi_moneysnumbe1_3"].ToString();

                string xianzhi_moneysmoney2_1 = xianzhi1["xianzhi_moneysmoney2_1"].ToString();
                string xianzhi_moneysmoney2_2 = xianzhi1["xianzhi_moneysmoney2_2"].ToString();
                string xianzhi_moneysnumbe2_1 = xianzhi1["xianzhi_moneysnumbe2_1"].ToString();
                string xianzhi_moneysnumbe2_2 = xianzhi1["xianzhi_moneysnumbe2_2"].ToString();
                string xianzhi_moneysnumbe2_3 = xianzhi1["xianzhi_moneysnumbe2_3"].ToString();

                // The code treats these counters as not yet including the recharge being checked:
                // hard limits use them as they are, and alerts add 1. Each must convert to an
                // integer, or the method lands in the catch.
                int moneydaynumbe = Convert.ToInt32(memberInfo["member_moneydaynumbe"]);
                int moneyweeknumbe = Convert.ToInt32(memberInfo["member_moneyweeknumbe"]);
                int moneymonthnumbe = Convert.ToInt32(memberInfo["member_moneymonthnumbe"]);

                //单笔大于
                if (xianzhi_moneysmoney1_1 != "")
                {
                    // Only strictly greater is rejected. With a maximum of "5000", an order of
                    // 5000 passes and 5000.01 is refused. A non-numeric setting makes
                    // Convert.ToDecimal throw into the catch.
                    if (order_moneys > Convert.ToDecimal(xianzhi_moneysmoney1_1))
                    {
                        r.msg = "储值充值每次不能超过 " + xianzhi_moneysmoney1_1 + "，操作失败";
                        return r;
                    }
                }
                //单笔小于
                if (xianzhi_moneysmoney1_2 != "")
                {
                    // Only strictly smaller is rejected. With a minimum of "100", an order of 100
                    // passes and 99.99 is refused.
                    if (order_moneys < Convert.ToDecimal(xianzhi_moneysmoney1_2))
                    {
                        r.msg = "储值充值每次不能低于 " + xianzhi_moneysmoney1_2 + "，操作失败";
                        return r;
                    }
                }
                //每天多少次
                if (xianzhi_moneysnumbe1_1 != "")
                {
                    // Count limits compare the prior count with >=. A daily limit of 3 therefore
                    // allows the first to third recharge: with 3 already done today, 3 >= 3
                    // rejects the fourth.
                    if (moneydaynumbe >= Convert.ToDecimal(xianzhi_moneysnumbe1_1))
                    {
                        r.msg = "储值充值每天不能超过 " + xianzhi_moneysnumbe1_1 + " 次，操作失败";
                        return r;
                    }
                }
                //每周多少次
                if (xianzhi_moneysnumbe1_2 != "")
                {
                    // The weekly limit works the same way with the week counter. Checks run in the
                    // order maximum, minimum, day, week, month, and the first one that fails
                    // decides the message.
                    if (moneyweeknumbe >= Convert.ToDecimal(xianzhi_moneysnumbe1_2))
                    {
                        r.msg = "储值充值每周不能超过 " + xianzhi_moneysnumbe1_2 + " 次，操作失败";
                        return r;
                    }
                }
                //每月多少次
                if (xianzhi_moneysnumbe1_3 != "")
                {
                    // Monthly limit, same >= rule on the month counter. This is the last hard
                    // limit; everything after it only sends alerts.
                    if (moneymonthnumbe >= Convert.ToDecimal(xianzhi_moneysnumbe1_3))
                    {
                        r.msg = "储值充值每月不能超过 " + xianzhi_moneysnumbe1_3 + " 次，操作失败";
                        return r;
                    }
                }
                #region 预警提醒
                // Alert recipients are active (login_isok = 1) type-1 logins of the same company
                // with login_yctz1 set, whose login_store1 is this store or who have login_yctz2
                // set. The query runs only after every hard limit has passed, so a rejected
                // recharge never alerts.
                var xianzhiTixing2 = DALHelp.Selects(datas_index,"select login_id,login_code,login_name,login_store1,login_stores from db_login with (nolock) where login_company=@login_company and login_isok=1 and login_type=1 and login_yctz1=1 and (login_store1=@login_store1 or login_yctz2=1)",
                    DBHelper.CreateParameter("login_company", DbType.Int32, company_id),
                    DBHelper.CreateParameter("login_store1", DbType.Int32, store_id)
                    );
                // With no recipients, no message is built and no SMS is sent; the check still
                // passes.
                if (xianzhiTixing2.Count > 0)
                {
                    // The SMS signature is the company's, unless the store has a non-empty
                    // store_sign of its own.
                    string company_sign = companyInfo["company_sign"].ToString();
                    if (storeInfo.Count > 0)
                    {
                        if (storeInfo["store_sign"].ToString() != "")
                        {
                            company_sign = storeInfo["store_sign"].ToString();
                        }
                    }
                    //发送短信内容
                    string tixing2CZ1 = storeInfo["store_name"].ToString() + "有异常交易发生，交易时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + "，会员:" + member_code + "，异常说明：储值充值{0}。操作员：" + login_name;
                    //支付额外说明
                    string tixing2CZ2 = storeInfo["store_name"].ToString() + "的会员:" + member_code + "{0}发生了{1}次储值充值，达到了门店设置的预警值";
                    //大于多少
                    if (xianzhi_moneysmoney2_1 != "")
                    {
                        // Alert rules are independent of one another and of the hard limits, and
                        // all of them are evaluated. One recharge can trigger several alerts, each
                        // sent to every qualifying recipient.
                        if (order_moneys > Convert.ToDecimal(xianzhi_moneysmoney2_1))
                        {
                            // Nothing is sent unless store_smsnumbe covers the whole recipient
                            // list; for example, a value of 2 with 3 recipients sends none rather
                            // than two. The value comes from storeInfo as passed in and is not
                            // re-read between sends or between rules.
                            if (Convert.ToInt32(storeInfo["store_smsnumbe"]) >= xianzhiTixing2.Count)
                            {
                                foreach (var item in xianzhiTixing2)
                                {
                                    string member_code2 = item["login_code"].ToString();
                                    // Only login codes of exactly 11 characters beginning with "1"
                                    // receive an SMS. Other logins are skipped but still count in
                                    // the recipient total compared above.
                                    if (member_code2.Substring(0, 1) == "1" && member_code2.Length == 11)
                                    {
                                        if (Convert.ToInt32(storeInfo["store_smsnumbe"]) > 0)
                                        {
                                            // The result of SmsYuDingSend is not used. A failed
                                            // send neither stops the loop nor changes the check
                                            // result.
                                            var sendSms = SmsSend.SmsYuDingSend(datas_index,company_id, store_id, member_id, member_code2, company_sign, string.Format(tixing2CZ1, "超过" + xianzhi_moneysmoney2_1), 1);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    //小于多少
                    if (xianzhi_moneysmoney2_2 != "")
                    {
                        // Strictly below the alert bound. An amount equal to the bound does not
                        // alert.
                        if (order_moneys < Convert.ToDecimal(xianzhi_moneysmoney2_2))
                        {
                            if (Convert.ToInt32(storeInfo["store_smsnumbe"]) >= xianzhiTixing2.Count)
                            {
                                foreach (var item in xianzhiTixing2)
                                {
                                    string member_code2 = item["login_code"].ToString();
                                    if (member_code2.Substring(0, 1) == "1" && member_code2.Length == 11)
                                    {
                                        if (Convert.ToInt32(storeInfo["store_smsnumbe"]) > 0)
                                        {
                                            var sendSms = SmsSend.SmsYuDingSend(datas_index,company_id, store_id, member_id, member_code2, company_sign, string.Format(tixing2CZ1, "低于" + xianzhi_moneysmoney2_2), 1);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    //每天多少次
                    if (xianzhi_moneysnumbe2_1 != "")
                    {
                        // Count alerts add 1 so that this recharge is included. With a warning
                        // value of 5 and 4 prior recharges today, 4 + 1 = 5 >= 5, and the SMS says
                        // 5 recharges happened "今日". With 5 prior recharges it fires again and
                        // says 6.
                        if (moneydaynumbe + 1 >= Convert.ToDecimal(xianzhi_moneysnumbe2_1))
                        {
                            if (Convert.ToInt32(storeInfo["store_smsnumbe"]) >= xianzhiTixing2.Count)
                            {
                                foreach (var item in xianzhiTixing2)
                                {
                                    string member_code2 = item["login_code"].ToString();
                                    if (member_code2.Substring(0, 1) == "1" && member_code2.Length == 11)
                                    {
                                        if (Convert.ToInt32(storeInfo["store_smsnumbe"]) > 0)
                                        {
                                            // string.Format fills {0} with the period word and {1}
                                            // with the same count-plus-one used in the test, so
                                            // the text matches the figure that triggered it.
                                            var sendSms = SmsSend.SmsYuDingSend(datas_index, company_id, store_id, member_id, member_code2, company_sign, string.Format(tixing2CZ2, "今日", moneydaynumbe + 1), 1);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    //每周多少次
                    if (xianzhi_moneysnumbe2_2 != "")
                    {
                        // Weekly warning, same +1 rule on the week counter. Because it is tested
                        // separately, one recharge can cross the daily and weekly warnings
                        // together and send both messages.
                        if (moneyweeknumbe + 1 >= Convert.ToDecimal(xianzhi_moneysnumbe2_2))
                        {
                            if (Convert.ToInt32(storeInfo["store_smsnumbe"]) >= xianzhiTixing2.Count)
                            {
                                foreach (var item in xianzhiTixing2)
                                {
                                    string member_code2 = item["login_code"].ToString();
                                    if (member_code2.Substring(0, 1) == "1" && member_code2.Length == 11)
                                    {
                                        if (Convert.ToInt32(storeInfo["store_smsnumbe"]) > 0)
                                        {
                                            var sendSms = SmsSend.SmsYuDingSend(datas_index, company_id, store_id, member_id, member_code2, company_sign, string.Format(tixing2CZ2, "本周", moneyweeknumbe + 1), 1);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    //每月多少次
                    if (xianzhi_moneysnumbe2_3 != "")
                    {
                        // Monthly warning. The test is >= rather than ==, so once a member passes
                        // the warning value, every later recharge in the same month triggers it
                        // again.
                        if (moneymonthnumbe + 1 >= Convert.ToDecimal(xianzhi_moneysnumbe2_3))
                        {
                            if (Convert.ToInt32(storeInfo["store_smsnumbe"]) >= xianzhiTixing2.Count)
                            {
                                foreach (var item in xianzhiTixing2)
                                {
                                    string member_code2 = item["login_code"].ToString();
                                    if (member_code2.Substring(0, 1) == "1" && member_code2.Length == 11)
                                    {
                                        if (Convert.ToInt32(storeInfo["store_smsnumbe"]) > 0)
                                        {
                                            var sendSms = SmsSend.SmsYuDingSend(datas_index, company_id, store_id, member_id, member_code2, company_sign, string.Format(tixing2CZ2, "本月", moneymonthnumbe + 1), 1);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                #endregion
                // Reached after every hard limit passed. Alerts never change the result.
                r.code = 0;
                r.msg = "检查通过";
                return r;
            }
            catch (Exception err)
            {
                // Any exception, such as a missing dictionary key or a non-numeric setting or
                // counter, is logged and r is returned as it stands; neither code nor msg is set
                // here.
                Log.WriteSysLog(err.ToString());
                return r;
            }
        }
        #endregion

        #region 消费交易参数配置
        /// <summary>
        /// 消费交易参数配置
        /// </summary>
        public static ReturnModel ConfigXF(int datas_index, Dictionary<string, object> companyInfo, Dictionary<string, object> storeInfo, Dictionary<string, object> memberInfo,string login_name, decimal order_xjf, decimal order_moneyf, decimal order_pointf)
        {
            // Checks one spending transaction split into three portions: order_xjf, order_moneyf
            // and order_pointf, which the messages label 现金消费, 储值消费 and 积分消费. It uses the same
            // settings-row lookup, reject-then-alert order and result conventions as ConfigCZ.
            // Every rule for a portion is skipped when that portion is zero or negative, so for
            // example a sale with only order_xjf is never blocked by moneyf or pointf limits.
            ReturnModel r = new ReturnModel();
            try
            {
                string company_id = companyInfo["company_id"].ToString();
                string store_id = storeInfo["store_id"].ToString();
                string member_id = memberInfo["member_id"].ToString();
                string member_code = memberInfo["member_code"].ToString();
                // Same store-first, company-wide-fallback row selection as ConfigCZ, reading the
                // spending columns instead of the recharge ones.
                var xianzhi1 = DALHelp.SelectOne(datas_index, "select top 1 xianzhi_xjfmoney1_1,xianzhi_xjfmoney1_2,xianzhi_moneyfmoney1_1,xianzhi_moneyfmoney1_2,xianzhi_moneyflv,xianzhi_pointfmoney1_1,xianzhi_pointfmoney1_2,xianzhi_xjfnumbe1_1,xianzhi_xjfnumbe1_2,xianzhi_xjfnumbe1_3,xianzhi_moneyfnumbe1_1,xianzhi_moneyfnumbe1_2,xianzhi_moneyfnumbe1_3,xianzhi_pointfnumbe1_1,xianzhi_pointfnumbe1_2,xianzhi_pointfnumbe1_3,xianzhi_xjfmoney2_1,xianzhi_xjfmoney2_2,xianzhi_moneyfmoney2_1,xianzhi_moneyfmoney2_2,xianzhi_pointfmoney2_1,xianzhi_pointfmoney2_2,xianzhi_xjfnumbe2_1,xianzhi_xjfnumbe2_2,xianzhi_xjfnumbe2_3,xianzhi_moneyfnumbe2_1,xianzhi_moneyfnumbe2_2,xianzhi_moneyfnumbe2_3,xianzhi_pointfnumbe2_1,xianzhi_pointfnumbe2_2,xianzhi_pointfnumbe2_3 from db_xianzhi With (nolock) where xianzhi_company=@company_id and (xianzhi_store=@store_id or xianzhi_store=0) order by xianzhi_store desc",
                    DBHelper.CreateParameter("company_id", company_id),
                    DBHelper.CreateParameter("store_id", store_id)
                    );
                // Without a settings row the transaction passes, and no recipient query or SMS
                // follows.
                if (xianzhi1.Count == 0)
                {
                    r.code = 0;
                    r.msg = "检查通过";
                    return r;
                }

                //现金消费
                string xianzhi_xjfmoney1_1 = xianzhi1["xianzhi_xjfmoney1_1"].ToString();
                // Each payment type follows one naming pattern. money1_1 and money1_2 are the
                // rejecting upper and lower amount bounds, numbe1_1 to numbe1_3 the rejecting day,
                // week and month counts, and the 2_ variants their alert-only counterparts.
                string xianzhi_xjfmoney1_2 = xianzhi1["xianzhi_xjfmoney1_2"].ToString();
                //储值消费
                string xianzhi_moneyfmoney1_1 = xianzhi1["xianzhi_moneyfmoney1_1"].ToString();
                string xianzhi_moneyfmoney1_2 = xianzhi1["xianzhi_moneyfmoney1_2"].ToString();
                //积分消费
                string xianzhi_pointfmoney1_1 = xianzhi1["xianzhi_pointfmoney1_1"].ToString();
                string xianzhi_pointfmoney1_2 = xianzhi1["xianzhi_pointfmoney1_2"].ToString();
                //现金消费
                string xianzhi_xjfnumbe1_1 = xianzhi1["xianzhi_xjfnumbe1_1"].ToString();
                string xianzhi_xjfnumbe1_2 = xianzhi1["xianzhi_xjfnumbe1_2"].ToString();
                string xianzhi_xjfnumbe1_3 = xianzhi1["xianzhi_xjfnumbe1_3"].ToString();
                //储值消费
                string xianzhi_moneyfnumbe1_1 = xianzhi1["xianzhi_moneyfnumbe1_1"].ToString();
                string xianzhi_moneyfnumbe1_2 = xianzhi1["xianzhi_moneyfnumbe1_2"].ToString();
                string xianzhi_moneyfnumbe1_3 = xianzhi1["xianzhi_moneyfnumbe1_3"].ToString();
                //积分消费
                string xianzhi_pointfnumbe1_1 = xianzhi1["xianzhi_pointfnumbe1_1"].ToString();
                string xianzhi_pointfnumbe1_2 = xianzhi1["xianzhi_pointfnumbe1_2"].ToString();
                string xianzhi_pointfnumbe1_3 = xianzhi1["xianzhi_pointfnumbe1_3"].ToString();
                //现金消费
                string xianzhi_xjfmoney2_1 = xianzhi1["xianzhi_xjfmoney2_1"].ToString();
                string xianzhi_xjfmoney2_2 = xianzhi1["xianzhi_xjfmoney2_2"].ToString();
                //储值消费
                string xianzhi_moneyfmoney2_1 = xianzhi1["xianzhi_moneyfmoney2_1"].ToString();
                string xianzhi_moneyfmoney2_2 = xianzhi1["xianzhi_moneyfmoney2_2"].ToString();
                //积分消费
                string xianzhi_pointfmoney2_1 = xianzhi1["xianzhi_pointfmoney2_1"].ToString();
                string xianzhi_pointfmoney2_2 = xianzhi1["xianzhi_pointfmoney2_2"].ToString();
                //现金消费
                string xianzhi_xjfnumbe2_1 = xianzhi1["xianzhi_xjfnumbe2_1"].ToString();
                string xianzhi_xjfnumbe2_2 = xianzhi1["xianzhi_xjfnumbe2_2"].ToString();
                string xianzhi_xjfnumbe2_3 = xianzhi1["xianzhi_xjfnumbe2_3"].ToString();
                //储值消费
                string xianzhi_moneyfnumbe2_1 = xianzhi1["xianzhi_moneyfnumbe2_1"].ToString();
                string xianzhi_moneyfnumbe2_2 = xianzhi1["xianzhi_moneyfnumbe2_2"].ToString();
                string xianzhi_moneyfnumbe2_3 = xianzhi1["xianzhi_moneyfnumbe2_3"].ToString();
                //积分消费
                string xianzhi_pointfnumbe2_1 = xianzhi1["xianzhi_pointfnumbe2_1"].ToString();
                string xianzhi_pointfnumbe2_2 = xianzhi1["xianzhi_pointfnumbe2_2"].ToString();
                string xianzhi_pointfnumbe2_3 = xianzhi1["xianzhi_pointfnumbe2_3"].ToString();
                //储值每天消费金额
                string xianzhi_moneyflv = xianzhi1["xianzhi_moneyflv"].ToString();
                //每天消费多少次
                int xjfdaynumbe = Convert.ToInt32(memberInfo["member_xjfdaynumbe"]);
                int xjfweeknumbe = Convert.ToInt32(memberInfo["member_xjfweeknumbe"]);
                int xjfmonthnumbe = Convert.ToInt32(memberInfo["member_xjfmonthnumbe"]);
                int moneyfdaynumbe = Convert.ToInt32(memberInfo["member_moneyfdaynumbe"]);
                int moneyfweeknumbe = Convert.ToInt32(memberInfo["member_moneyfweeknumbe"]);
                int moneyfmonthnumbe = Convert.ToInt32(memberInfo["member_moneyfmonthnumbe"]);
                int pointfdaynumbe = Convert.ToInt32(memberInfo["member_pointfdaynumbe"]);
                int pointfweeknumbe = Convert.ToInt32(memberInfo["member_pointfweeknumbe"]);
                int pointfmonthnumbe = Convert.ToInt32(memberInfo["member_pointfmonthnumbe"]);
                //当天消费过多少储值
                decimal daymoneys = Convert.ToInt32(memberInfo["member_moneycountday"]);
                decimal moneymax = Convert.ToInt32(memberInfo["member_money"]) + Convert.ToInt32(memberInfo["member_moneysong"]);

                #region 现金消费交易参数配置
                //单笔大于
                if (xianzhi_xjfmoney1_1 != "" && order_xjf > 0)
                {
                    // Strictly above the cash maximum rejects, and an equal amount passes. The
                    // order_xjf > 0 guard means a sale with no cash part never reaches this
                    // comparison.
                    if (order_xjf > Convert.ToDecimal(xianzhi_xjfmoney1_1))
                    {
                        r.msg = "现金消费每次不能超过 " + xianzhi_xjfmoney1_1 + "，操作失败";
                        return r;
                    }
                }
                //单笔小于
                if (xianzhi_xjfmoney1_2 != "" && order_xjf > 0)
                {
                    // A cash portion of 0.01 against a minimum of 10 is rejected, while a portion
                    // of 0 skips the rule entirely because of the > 0 guard.
                    if (order_xjf < Convert.ToDecimal(xianzhi_xjfmoney1_2))
                    {
                        r.msg = "现金消费每次不能低于 " + xianzhi_xjfmoney1_2 + "，操作失败";
                        return r;
                    }
                }
                //每天多少次
                if (xianzhi_xjfnumbe1_1 != "" && order_xjf > 0)
                {
                    // Cash count limits compare the prior count with >=, so a daily limit of 2
                    // rejects the third cash payment of the day.
                    if (xjfdaynumbe >= Convert.ToDecimal(xianzhi_xjfnumbe1_1))
                    {
                        r.msg = "现金消费每天不能超过 " + xianzhi_xjfnumbe1_1 + " 次，操作失败";
                        return r;
                    }
                }
                //每周多少次
                if (xianzhi_xjfnumbe1_2 != "" && order_xjf > 0)
                {
                    // Weekly and monthly cash limits follow the same >= rule with their own
                    // counters.
                    if (xjfweeknumbe >= Convert.ToDecimal(xianzhi_xjfnumbe1_2))
                    {
                        r.msg = "现金消费每周不能超过 " + xianzhi_xjfnumbe1_2 + " 次，操作失败";
                        return r;
                    }
                }
                //每月多少次
                if (xianzhi_xjfnumbe1_3 != "" && order_xjf > 0)
                {
                    if (xjfmonthnumbe >= Convert.ToDecimal(xianzhi_xjfnumbe1_3))
                    {
                        r.msg = "现金消费每月不能超过 " + xianzhi_xjfnumbe1_3 + " 次，操作失败";
                        return r;
                    }
                }
                #endregion
                #region 储值消费交易参数配置
                //储值每天消费金额
                if (xianzhi_moneyflv != "" && order_moneyf > 0 && daymoneys > 0)
                {
                    // money2 = daymoneys × (100 − xianzhi_moneyflv) / 100 is the balance that must
                    // remain after this payment. For example, daymoneys 1000 and xianzhi_moneyflv
                    // 30 give money2 = 700. With moneymax 900 and order_moneyf 250, 900 − 250 =
                    // 650 < 700 rejects, and the message offers 900 − 700 = 200.00; a payment of
                    // 200 leaves exactly 700 and passes. A rate of 100 makes money2 zero, so only
                    // a balance going below zero rejects.
                    decimal money2 = daymoneys * (100 - Convert.ToDecimal(xianzhi_moneyflv)) / 100;
                    // The whole rule is skipped when daymoneys is 0. The amount still allowed is
                    // printed with two decimals ("F2").
                    if (moneymax - order_moneyf < money2)
                    {
                        r.msg = "当天最多还能使用储值余额消费 " + (moneymax - money2).ToString("F2") + "，操作失败";
                        return r;
                    }
                }
                //单笔大于
                if (xianzhi_moneyfmoney1_1 != "" && order_moneyf > 0)
                {
                    // The stored-value bounds come after the daily rule, so a payment failing both
                    // reports the daily message.
                    if (order_moneyf > Convert.ToDecimal(xianzhi_moneyfmoney1_1))
                    {
                        r.msg = "储值消费每次不能超过 " + xianzhi_moneyfmoney1_1 + "，操作失败";
                        return r;
                    }
                }
                //单笔小于
                if (xianzhi_moneyfmoney1_2 != "" && order_moneyf > 0)
                {
                    // Strictly below the stored-value minimum rejects; an equal amount passes.
                    if (order_moneyf < Convert.ToDecimal(xianzhi_moneyfmoney1_2))
                    {
                        r.msg = "储值消费每次不能低于 " + xianzhi_moneyfmoney1_2 + "，操作失败";
                        return r;
                    }
                }
                //每天多少次
                if (xianzhi_moneyfnumbe1_1 != "" && order_moneyf > 0)
                {
                    // Stored-value count limits use the moneyf counters with the same >= rule as
                    // cash: limit 3 rejects when 3 such payments are already recorded.
                    if (moneyfdaynumbe >= Convert.ToDecimal(xianzhi_moneyfnumbe1_1))
                    {
                        r.msg = "储值消费每天不能超过 " + xianzhi_moneyfnumbe1_1 + " 次，操作失败";
                        return r;
                    }
                }
                //每周多少次
                if (xianzhi_moneyfnumbe1_2 != "" && order_moneyf > 0)
                {
                    if (moneyfweeknumbe >= Convert.ToDecimal(xianzhi_moneyfnumbe1_2))
                    {
                        r.msg = "储值消费每周不能超过 " + xianzhi_moneyfnumbe1_2 + " 次，操作失败";
                        return r;
                    }
                }
                //每月多少次
                if (xianzhi_moneyfnumbe1_3 != "" && order_moneyf > 0)
                {
                    if (moneyfmonthnumbe >= Convert.ToDecimal(xianzhi_moneyfnumbe1_3))
                    {
                        r.msg = "储值消费每月不能超过 " + xianzhi_moneyfnumbe1_3 + " 次，操作失败";
                        return r;
                    }
                }
                #endregion
                #region 积分消费交易参数配置
                //单笔大于
                if (xianzhi_pointfmoney1_1 != "" && order_pointf > 0)
                {
                    // Points bounds compare order_pointf with the pointf columns, using the same
                    // strict > and < as the other types.
                    if (order_pointf > Convert.ToDecimal(xianzhi_pointfmoney1_1))
                    {
                        r.msg = "积分消费每次不能超过 " + xianzhi_pointfmoney1_1 + "，操作失败";
                        return r;
                    }
                }
                //单笔小于
                if (xianzhi_pointfmoney1_2 != "" && order_pointf > 0)
                {
                    if (order_pointf < Convert.ToDecimal(xianzhi_pointfmoney1_2))
                    {
                        r.msg = "积分消费每次不能低于 " + xianzhi_pointfmoney1_2 + "，操作失败";
                        return r;
                    }
                }
                //每天多少次
                if (xianzhi_pointfnumbe1_1 != "" && order_pointf > 0)
                {
                    // Points count limits, same >= rule on the pointf counters.
                    if (pointfdaynumbe >= Convert.ToDecimal(xianzhi_pointfnumbe1_1))
                    {
                        r.msg = "积分消费每天不能超过 " + xianzhi_pointfnumbe1_1 + " 次，操作失败";
                        return r;
                    }
                }
                //每周多少次
                if (xianzhi_pointfnumbe1_2 != "" && order_pointf > 0)
                {
                    if (pointfweeknumbe >= Convert.ToDecimal(xianzhi_pointfnumbe1_2))
                    {
                        r.msg = "积分消费每周不能超过 " + xianzhi_pointfnumbe1_2 + " 次，操作失败";
                        return r;
                    }
                }
                //每月多少次
                if (xianzhi_pointfnumbe1_3 != "" && order_pointf > 0)
                {
                    // Points are checked last. The overall rejection order is cash, the daily
                    // stored-value rule, the other stored-value limits, then points, and the first
                    // rule that fails names the message.
                    if (pointfmonthnumbe >= Convert.ToDecimal(xianzhi_pointfnumbe1_3))
                    {
                        r.msg = "积分消费每月不能超过 " + xianzhi_pointfnumbe1_3 + " 次，操作失败";
                        return r;
                    }
                }
                #endregion

                #region 预警提醒
                // Same recipient selection as ConfigCZ. It runs only once every hard limit for
                // every portion has passed.
                var xianzhiTixing2 = DALHelp.Selects(datas_index, "select login_id,login_code,login_name,login_store1,login_stores from db_login with (nolock) where login_company=@login_company and login_isok=1 and login_type=1 and login_yctz1=1 and (login_store1=@login_store1 or login_yctz2=1)",
                    DBHelper.CreateParameter("login_company", DbType.Int32, company_id),
                    DBHelper.CreateParameter("login_store1", DbType.Int32, store_id)
                    );
                if (xianzhiTixing2.Count > 0)
                {
                    // The store's non-empty store_sign overrides the company signature.
                    string company_sign = companyInfo["company_sign"].ToString();
                    if (storeInfo.Count > 0)
                    {
                        if (storeInfo["store_sign"].ToString() != "")
                        {
                            company_sign = storeInfo["store_sign"].ToString();
                        }
                    }
                    //发送短信内容
                    string tixing2XJ1 = storeInfo["store_name"].ToString() + "有异常交易发生，交易时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + "，会员:" + member_code + "，异常说明：{0}{1}。操作员：" + login_name;
                    //支付额外说明
                    string tixing2XJ2 = storeInfo["store_name"].ToString() + "的会员:" + member_code + "{0}发生了{1}次{2}，达到了门店设置的预警值";
                    //现金
                    //大于多少
                    if (xianzhi_xjfmoney2_1 != "" && order_xjf > 0)
                    {
                        // Each type's alerts are gated by the same > 0 portion test as its limits.
                        // A mixed payment can therefore alert for cash and for points in the same
                        // call.
                        if (order_xjf > Convert.ToDecimal(xianzhi_xjfmoney2_1))
                        {
                            // All-or-nothing on the SMS balance, as in ConfigCZ: if store_smsnumbe
                            // is below the recipient count, this rule sends nothing.
                            if (Convert.ToInt32(storeInfo["store_smsnumbe"]) >= xianzhiTixing2.Count)
                            {
                                foreach (var item in xianzhiTixing2)
                                {
                                    string member_code2 = item["login_code"].ToString();
                                    // Only 11-character codes beginning with "1" are sent to;
                                    // others are skipped quietly.
                                    if (member_code2.Substring(0, 1) == "1" && member_code2.Length == 11)
                                    {
                                        if (Convert.ToInt32(storeInfo["store_smsnumbe"]) > 0)
                                        {
                                            // The send result is discarded, so failures do not
                                            // affect the loop or the returned result.
                                            var sendSms = SmsSend.SmsYuDingSend(datas_index,company_id, store_id, member_id, member_code2, company_sign, string.Format(tixing2XJ1, "现金消费", "超过" + xianzhi_xjfmoney2_1), 1);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    //小于多少
                    if (xianzhi_xjfmoney2_2 != "" && order_xjf > 0)
                    {
                        // Strictly below the cash alert bound; equal amounts stay silent.
                        if (order_xjf < Convert.ToDecimal(xianzhi_xjfmoney2_2))
                        {
                            if (Convert.ToInt32(storeInfo["store_smsnumbe"]) >= xianzhiTixing2.Count)
                            {
                                foreach (var item in xianzhiTixing2)
                                {
                                    string member_code2 = item["login_code"].ToString();
                                    if (member_code2.Substring(0, 1) == "1" && member_code2.Length == 11)
                                    {
                                        if (Convert.ToInt32(storeInfo["store_smsnumbe"]) > 0)
                                        {
                                            var sendSms = SmsSend.SmsYuDingSend(datas_index, company_id, store_id, member_id, member_code2, company_sign, string.Format(tixing2XJ1, "现金消费", "低于" + xianzhi_xjfmoney2_2), 1);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    //每天多少次
                    if (xianzhi_xjfnumbe2_1 != "" && order_xjf > 0)
                    {
                        // The prior cash count plus one is compared, so a warning value of 3 fires
                        // on the third cash payment of the day and on every one after it.
                        if (xjfdaynumbe + 1 >= Convert.ToDecimal(xianzhi_xjfnumbe2_1))
                        {
                            if (Convert.ToInt32(storeInfo["store_smsnumbe"]) >= xianzhiTixing2.Count)
                            {
                                foreach (var item in xianzhiTixing2)
                                {
                                    string member_code2 = item["login_code"].ToString();
                                    if (member_code2.Substring(0, 1) == "1" && member_code2.Length == 11)
                                    {
                                        if (Convert.ToInt32(storeInfo["store_smsnumbe"]) > 0)
                                        {
                                            // The text carries the same count-plus-one that
                                            // triggered the alert, with "今日" as the period word.
                                            var sendSms = SmsSend.SmsYuDingSend(datas_index, company_id, store_id, member_id, member_code2, company_sign, string.Format(tixing2XJ2, "今日", xjfdaynumbe + 1, "现金消费"), 1);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    //每周多少次
                    if (xianzhi_xjfnumbe2_2 != "" && order_xjf > 0)
                    {
                        // Weekly cash warning, same +1 rule with the week counter.
                        if (xjfweeknumbe + 1 >= Convert.ToDecimal(xianzhi_xjfnumbe2_2))
                        {
                            if (Convert.ToInt32(storeInfo["store_smsnumbe"]) >= xianzhiTixing2.Count)
                            {
                                foreach (var item in xianzhiTixing2)
                                {
                                    string member_code2 = item["login_code"].ToString();
                                    if (member_code2.Substring(0, 1) == "1" && member_code2.Length == 11)
                                    {
                                        if (Convert.ToInt32(storeInfo["store_smsnumbe"]) > 0)
                                        {
                                            var sendSms = SmsSend.SmsYuDingSend(datas_index, company_id, store_id, member_id, member_code2, company_sign, string.Format(tixing2XJ2, "本周", xjfweeknumbe + 1, "现金消费"), 1);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    //每月多少次
                    if (xianzhi_xjfnumbe2_3 != "" && order_xjf > 0)
                    {
                        // Monthly cash warning, same +1 rule with the month counter.
                        if (xjfmonthnumbe + 1 >= Convert.ToDecimal(xianzhi_xjfnumbe2_3))
                        {
                            if (Convert.ToInt32(storeInfo["store_smsnumbe"]) >= xianzhiTixing2.Count)
                            {
                                foreach (var item in xianzhiTixing2)
                                {
                                    string member_code2 = item["login_code"].ToString();
                                    if (member_code2.Substring(0, 1) == "1" && member_code2.Length == 11)
                                    {
                                        if (Convert.ToInt32(storeInfo["store_smsnumbe"]) > 0)
                                        {
                                            var sendSms = SmsSend.SmsYuDingSend(datas_index, company_id, store_id, member_id, member_code2, company_sign, string.Format(tixing2XJ2, "本月", xjfmonthnumbe + 1, "现金消费"), 1);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    //储值
                    //大于多少
                    if (xianzhi_moneyfmoney2_1 != "" && order_moneyf > 0)
                    {
                        // The daily stored-value rule has no alert counterpart. Stored-value
                        // alerts cover only the amount bounds and the three count periods.
                        if (order_moneyf > Convert.ToDecimal(xianzhi_moneyfmoney2_1))
                        {
                            if (Convert.ToInt32(storeInfo["store_smsnumbe"]) >= xianzhiTixing2.Count)
                            {
                                foreach (var item in xianzhiTixing2)
                                {
                                    string member_code2 = item["login_code"].ToString();
                                    if (member_code2.Substring(0, 1) == "1" && member_code2.Length == 11)
                                    {
                                        if (Convert.ToInt32(storeInfo["store_smsnumbe"]) > 0)
                                        {
                                            var sendSms = SmsSend.SmsYuDingSend(datas_index, company_id, store_id, member_id, member_code2, company_sign, string.Format(tixing2XJ1, "储值消费", "超过" + xianzhi_moneyfmoney2_1), 1);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    //小于多少
                    if (xianzhi_moneyfmoney2_2 != "" && order_moneyf > 0)
                    {
                        // Strictly below the stored-value alert bound triggers; equal does not.
                        if (order_moneyf < Convert.ToDecimal(xianzhi_moneyfmoney2_2))
                        {
                            if (Convert.ToInt32(storeInfo["store_smsnumbe"]) >= xianzhiTixing2.Count)
                            {
                                foreach (var item in xianzhiTixing2)
                                {
                                    string member_code2 = item["login_code"].ToString();
                                    if (member_code2.Substring(0, 1) == "1" && member_code2.Length == 11)
                                    {
                                        if (Convert.ToInt32(storeInfo["store_smsnumbe"]) > 0)
                                        {
                                            var sendSms = SmsSend.SmsYuDingSend(datas_index, company_id, store_id, member_id, member_code2, company_sign, string.Format(tixing2XJ1, "储值消费", "低于" + xianzhi_moneyfmoney2_2), 1);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    //每天多少次
                    if (xianzhi_moneyfnumbe2_1 != "" && order_moneyf > 0)
                    {
                        // Stored-value daily warning: with 1 prior stored-value payment and a
                        // warning value of 2, 1 + 1 = 2 >= 2 sends a message saying 2 happened
                        // "今日".
                        if (moneyfdaynumbe + 1 >= Convert.ToDecimal(xianzhi_moneyfnumbe2_1))
                        {
                            if (Convert.ToInt32(storeInfo["store_smsnumbe"]) >= xianzhiTixing2.Count)
                            {
                                foreach (var item in xianzhiTixing2)
                                {
                                    string member_code2 = item["login_code"].ToString();
                                    if (member_code2.Substring(0, 1) == "1" && member_code2.Length == 11)
                                    {
                                        if (Convert.ToInt32(storeInfo["store_smsnumbe"]) > 0)
                                        {
                                            var sendSms = SmsSend.SmsYuDingSend(datas_index, company_id, store_id, member_id, member_code2, company_sign, string.Format(tixing2XJ2, "今日", moneyfdaynumbe + 1, "储值消费"), 1);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    //每周多少次
                    if (xianzhi_moneyfnumbe2_2 != "" && order_moneyf > 0)
                    {
                        // Weekly stored-value warning with the moneyf week counter plus one.
                        if (moneyfweeknumbe + 1 >= Convert.ToDecimal(xianzhi_moneyfnumbe2_2))
                        {
                            if (Convert.ToInt32(storeInfo["store_smsnumbe"]) >= xianzhiTixing2.Count)
                            {
                                foreach (var item in xianzhiTixing2)
                                {
                                    string member_code2 = item["login_code"].ToString();
                                    if (member_code2.Substring(0, 1) == "1" && member_code2.Length == 11)
                                    {
                                        if (Convert.ToInt32(storeInfo["store_smsnumbe"]) > 0)
                                        {
                                            var sendSms = SmsSend.SmsYuDingSend(datas_index, company_id, store_id, member_id, member_code2, company_sign, string.Format(tixing2XJ2, "本周", moneyfweeknumbe + 1, "储值消费"), 1);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    //每月多少次
                    if (xianzhi_moneyfnumbe2_3 != "" && order_moneyf > 0)
                    {
                        // Monthly stored-value warning with the moneyf month counter plus one.
                        if (moneyfmonthnumbe + 1 >= Convert.ToDecimal(xianzhi_moneyfnumbe2_3))
                        {
                            if (Convert.ToInt32(storeInfo["store_smsnumbe"]) >= xianzhiTixing2.Count)
                            {
                                foreach (var item in xianzhiTixing2)
                                {
                                    string member_code2 = item["login_code"].ToString();
                                    if (member_code2.Substring(0, 1) == "1" && member_code2.Length == 11)
                                    {
                                        if (Convert.ToInt32(storeInfo["store_smsnumbe"]) > 0)
                                        {
                                            var sendSms = SmsSend.SmsYuDingSend(datas_index, company_id, store_id, member_id, member_code2, company_sign, string.Format(tixing2XJ2, "本月", moneyfmonthnumbe + 1, "储值消费"), 1);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    //积分
                    //大于多少
                    if (xianzhi_pointfmoney2_1 != "" && order_pointf > 0)
                    {
                        // Points alerts compare the points amount with the pointf 2_ bounds, using
                        // the same strict comparisons as cash.
                        if (order_pointf > Convert.ToDecimal(xianzhi_pointfmoney2_1))
                        {
                            if (Convert.ToInt32(storeInfo["store_smsnumbe"]) >= xianzhiTixing2.Count)
                            {
                                foreach (var item in xianzhiTixing2)
                                {
                                    string member_code2 = item["login_code"].ToString();
                                    if (member_code2.Substring(0, 1) == "1" && member_code2.Length == 11)
                                    {
                                        if (Convert.ToInt32(storeInfo["store_smsnumbe"]) > 0)
                                        {
                                            var sendSms = SmsSend.SmsYuDingSend(datas_index, company_id, store_id, member_id, member_code2, company_sign, string.Format(tixing2XJ1, "积分消费", "超过" + xianzhi_pointfmoney2_1), 1);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    //小于多少
                    if (xianzhi_pointfmoney2_2 != "" && order_pointf > 0)
                    {
                        // Strictly below the points alert bound triggers.
                        if (order_pointf < Convert.ToDecimal(xianzhi_pointfmoney2_2))
                        {
                            if (Convert.ToInt32(storeInfo["store_smsnumbe"]) >= xianzhiTixing2.Count)
                            {
                                foreach (var item in xianzhiTixing2)
                                {
                                    string member_code2 = item["login_code"].ToString();
                                    if (member_code2.Substring(0, 1) == "1" && member_code2.Length == 11)
                                    {
                                        if (Convert.ToInt32(storeInfo["store_smsnumbe"]) > 0)
                                        {
                                            var sendSms = SmsSend.SmsYuDingSend(datas_index, company_id, store_id, member_id, member_code2, company_sign, string.Format(tixing2XJ1, "积分消费", "低于" + xianzhi_pointfmoney2_2), 1);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    //每天多少次
                    if (xianzhi_pointfnumbe2_1 != "" && order_pointf > 0)
                    {
                        // Points daily warning, prior count plus one, same repeat-after-crossing
                        // behaviour as the other count alerts.
                        if (pointfdaynumbe + 1 >= Convert.ToDecimal(xianzhi_pointfnumbe2_1))
                        {
                            if (Convert.ToInt32(storeInfo["store_smsnumbe"]) >= xianzhiTixing2.Count)
                            {
                                foreach (var item in xianzhiTixing2)
                                {
                                    string member_code2 = item["login_code"].ToString();
                                    if (member_code2.Substring(0, 1) == "1" && member_code2.Length == 11)
                                    {
                                        if (Convert.ToInt32(storeInfo["store_smsnumbe"]) > 0)
                                        {
                                            var sendSms = SmsSend.SmsYuDingSend(datas_index, company_id, store_id, member_id, member_code2, company_sign, string.Format(tixing2XJ2, "今日", pointfdaynumbe + 1, "积分消费"), 1);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    //每周多少次
                    if (xianzhi_pointfnumbe2_2 != "" && order_pointf > 0)
                    {
                        // Weekly points warning on the pointf week counter plus one.
                        if (pointfweeknumbe + 1 >= Convert.ToDecimal(xianzhi_pointfnumbe2_2))
                        {
                            if (Convert.ToInt32(storeInfo["store_smsnumbe"]) >= xianzhiTixing2.Count)
                            {
                                foreach (var item in xianzhiTixing2)
                                {
                                    string member_code2 = item["login_code"].ToString();
                                    if (member_code2.Substring(0, 1) == "1" && member_code2.Length == 11)
                                    {
                                        if (Convert.ToInt32(storeInfo["store_smsnumbe"]) > 0)
                                        {
                                            var sendSms = SmsSend.SmsYuDingSend(datas_index, company_id, store_id, member_id, member_code2, company_sign, string.Format(tixing2XJ2, "本周", pointfweeknumbe + 1, "积分消费"), 1);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    //每月多少次
                    if (xianzhi_pointfnumbe2_3 != "" && order_pointf > 0)
                    {
                        // Monthly points warning, the last alert rule evaluated.
                        if (pointfmonthnumbe + 1 >= Convert.ToDecimal(xianzhi_pointfnumbe2_3))
                        {
                            if (Convert.ToInt32(storeInfo["store_smsnumbe"]) >= xianzhiTixing2.Count)
                            {
                                foreach (var item in xianzhiTixing2)
                                {
                                    string member_code2 = item["login_code"].ToString();
                                    if (member_code2.Substring(0, 1) == "1" && member_code2.Length == 11)
                                    {
                                        if (Convert.ToInt32(storeInfo["store_smsnumbe"]) > 0)
                                        {
                                            var sendSms = SmsSend.SmsYuDingSend(datas_index, company_id, store_id, member_id, member_code2, company_sign, string.Format(tixing2XJ2, "本月", pointfmonthnumbe + 1, "积分消费"), 1);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                #endregion
                // Reached after every hard limit passed. The alerts sent above do not change the
                // result.
                r.code = 0;
                r.msg = "检查通过";
                return r;
            }
            catch (Exception err)
            {
                // Missing keys, non-numeric settings or counters, and SMS errors all end here: the
                // exception is logged and r is returned without code or msg being set in this
                // block.
                Log.WriteSysLog(err.ToString());
                return r;
            }
        }
        #endregion
    }
}
