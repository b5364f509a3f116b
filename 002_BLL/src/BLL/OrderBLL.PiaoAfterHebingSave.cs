/*
 * Handles two member-balance operations on orders, each built the same way: optional session
 * check, loading the rows involved, checking the request, then building new db_order rows and
 * member updates in memory before a single TSHelper transaction writes them. PiaoAfter reverses a
 * status-2 order: it writes a negated copy marked order_isafter=1 and moves the original's
 * order_fapiao amount back between member_moneypiao and member_moneypiaoke. HebingSave moves
 * money, gift money, points, member_moneypiaoke and, optionally, unused juanstock rows from the
 * member named by order_member_hebing to the member in order_member. It records one type-5 order
 * per side, then sends SMS or WeChat notices and returns both saved orders. Both keep the cached
 * member entry under "member_{datas_index}_{member_id}" in step with the database row. They clear
 * it when the transaction rolls back.
 */
using CyriFen;
using SqlDao;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace BLL
{
    public partial class OrderBLL
    {
        /// <summary>
        /// Returns code 0 on success and -1 with a message on any rejected check or exception. Only
        /// the transaction changes data, so an early return leaves the database untouched.
        /// </summary>
        public static ReturnModel PiaoAfter(int datas_index, string order_id, string sessionid) {
            ReturnModel rm = new ReturnModel();
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();

            // An empty sessionid skips authorization, and loginInfo stays empty. The reversal
            // order then gets order_login 0 (see below).
            if (sessionid != "") {
                BLLBase bb = new BLLBase(datas_index);
                rm = bb.CheckUserAuthorization(sessionid);
                loginInfo = bb.loginInfo;
                if (rm.code != 0) {
                    return rm;
                }
            }

            Dictionary<string, object> newinfo = new Dictionary<string, object>();

            // Reads every column of the source order, because most of them are copied or negated
            // into the reversal row.
            Dictionary<string, object> info1 = DALHelp.SelectKey(datas_index, "order_id", order_id, "db_order", "*");
            if (info1.Count == 0) {
                rm.code = -1;
                rm.msg = "订单不存在，操作失败";
                return rm;
            }
            // Only an order with order_statu 2 that is not itself a reversal (order_isafter 1) may
            // be reversed. The same status is checked again atomically inside the transaction.
            if (Convert.ToInt16(info1["order_statu"]) != 2 || Convert.ToInt16(info1["order_isafter"])==1)
            {
                rm.code = -1;
                rm.msg = "当前订单状态不允许撤销，操作失败";
                return rm;
            }

            // Loads the member who owns the order. This dictionary is updated in memory and later
            // written to the member cache, so it must reflect the new balances exactly.
            Dictionary<string, object> memberInfo = MemberDao.MemberLoginById(datas_index, info1["order_member"].ToString(), true);
            if (memberInfo.Count == 0) {
                rm.code = -1;
                rm.msg = "会员不存在，操作失败";
                return rm;
            }

            // Params1 and memberUpdateStr collect the SET clauses for db_member. Each clause
            // starts with a comma, and the comma is stripped before execution. An empty string
            // means no member update is issued.
            List<IDbDataParameter> Params1 = new List<IDbDataParameter> { };
            String memberUpdateStr = "";
            decimal member_moneypiaoke = Convert.ToDecimal(memberInfo["member_moneypiaoke"]);
            decimal order_fapiao = Convert.ToDecimal(info1["order_fapiao"]);

            try
            {
                // Adding order_fapiao to member_moneypiaoke must not leave it negative. Example:
                // member_moneypiaoke 50 and order_fapiao -80 gives 50 < 80, so the request is
                // rejected. With order_fapiao -30, 50 < 30 is false, and the balance becomes 20.
                if (member_moneypiaoke < -order_fapiao)
                {
                    rm.code = -1;
                    rm.msg = "可开票金额不足，操作失败";
                    return rm;
                }

                //会员金额处理
                if (order_fapiao != 0)
                {
                    // Mirrors the SQL increments on the cached dictionary, so the cache written
                    // after the update matches the row without a re-read.
                    memberInfo["member_moneypiaoke"] = Convert.ToDecimal(memberInfo["member_moneypiaoke"]) + order_fapiao;
                    memberInfo["member_moneypiao"] = Convert.ToDecimal(memberInfo["member_moneypiao"]) - order_fapiao;

                    // One @order_fapiao parameter serves both columns, added to one and subtracted
                    // from the other.
                    memberUpdateStr += ",member_moneypiaoke=member_moneypiaoke+@order_fapiao,member_moneypiao=member_moneypiao-@order_fapiao";
                    Params1.Add(DBHelper.CreateParameter("order_fapiao", DbType.Decimal, order_fapiao));
                }

                // The *y fields take the member's balances after this change, because memberInfo
                // was already adjusted above. This makes the reversal row a post-operation
                // snapshot.
                newinfo["order_fapiaoy"] = memberInfo["member_moneypiaoke"];
                newinfo["order_moneyy"] = memberInfo["member_money"];
                newinfo["order_moneysongy"] = memberInfo["member_moneysong"];
                newinfo["order_pointy"] = memberInfo["member_point"];

                //新增订单
                newinfo["order_type"] = 3;
                // The reversal row gets order_type 3, order_isafter 1 and order_statu 3. This is
                // the same status the original is moved to, and order_isafter 1 blocks reversing
                // this row again.
                newinfo["order_isafter"] = 1;
                newinfo["order_statu"] = 3;
                newinfo["order_company"] = info1["order_company"];
                newinfo["order_store"] = info1["order_store"];
                newinfo["order_member"] = info1["order_member"];
                newinfo["order_storemember"] = info1["order_storemember"];
                // Every amount column is negated, so summing the original and its reversal yields
                // zero. Identifier and flag columns are copied unchanged.
                newinfo["order_money"] = -Convert.ToDecimal(info1["order_money"]);
                newinfo["order_moneyf"] = -Convert.ToDecimal(info1["order_moneyf"]);
                newinfo["order_moneysongf"] = -Convert.ToDecimal(info1["order_moneysongf"]);
                newinfo["order_pointf"] = -Convert.ToDecimal(info1["order_pointf"]);
                newinfo["order_xjf"] = -Convert.ToDecimal(info1["order_xjf"]);
                newinfo["order_xjtype"] = info1["order_xjtype"];
                newinfo["order_juanf"] =-Convert.ToDecimal(info1["order_juanf"]);
                newinfo["order_juanfid"] = info1["order_juanfid"];
                newinfo["order_juanfstr"] = info1["order_juanfstr"];
                newinfo["order_moneys"] = -Convert.ToDecimal(info1["order_moneys"]);
                newinfo["order_moneysongs"] = -Convert.ToDecimal(info1["order_moneysongs"]);
                newinfo["order_points"] = -Convert.ToDecimal(info1["order_points"]);
                newinfo["order_adddate"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                // order_idfrom links the reversal to the order it cancels.
                newinfo["order_idfrom"] = info1["order_id"];
                newinfo["order_tiao"] = info1["order_tiao"];
                newinfo["order_memo"] = "";
                newinfo["order_person"] = info1["order_person"];
                // Records the logged-in user's login_id when a session was checked, otherwise 0.
                newinfo["order_login"] = loginInfo.Count > 0 ? loginInfo["login_id"] : 0;
                newinfo["order_fapiao"] = -Convert.ToDecimal(info1["order_fapiao"]);
                newinfo["order_kaipiao"] = -Convert.ToDecimal(info1["order_kaipiao"]);
                newinfo["order_isfirstmoney"] = info1["order_isfirstmoney"];
                newinfo["order_ticheng"] = -Convert.ToDecimal(info1["order_ticheng"]);
                newinfo["order_member_hebing"] = info1["order_member_hebing"];
                newinfo["order_moneybegin"] = -Convert.ToDecimal(info1["order_moneybegin"]);
                newinfo["order_bianhao"] = Utils.CreateID;
                newinfo["order_isline"] = info1["order_isline"];
                newinfo["order_xjflg"] = info1["order_xjflg"];
                newinfo["order_xjparent"] = info1["order_xjparent"];

            }
            catch (Exception e)
            {
                // Reached only from conversions while building the row. Nothing has been written
                // yet, so no rollback or cache reset is needed.
                Log.WriteSysLog(e.ToString());
                rm.code = -1;
                rm.msg = "系统错误";
                return rm;
            }

            // The status change, insert and member update form one unit. TSCommit or TSRollback
            // must end every path through this block.
            TSHelper ts = new TSHelper(datas_index);
            try
            {
                // Conditioning the update on order_statu=2 makes only one concurrent reversal
                // succeed. If it affects zero rows, another request already changed the order, and
                // the transaction is abandoned.
                if (ts.ExecuteNonQuery("update db_order set order_statu=3 where order_id=@order_id and order_statu=2", DBHelper.CreateParameter("order_id", DbType.Int32, order_id)) == 0)
                {
                    ts.TSRollback();
                    // Clears the member cache entry so the next read reloads from the database
                    // instead of trusting the in-memory copy.
                    Utils.SetCache("member_" + datas_index.ToString() + "_" + memberInfo["member_id"].ToString(), null);
                    rm.code = -1;
                    rm.msg = "当前订单状态不允许撤销，操作失败";
                    return rm;
                }

                // Inserts the prepared reversal row. Its id is not needed afterwards.
                ts.Insert(newinfo, "db_order");

                if (memberUpdateStr.Length > 0) {
                    Params1.Add(DBHelper.CreateParameter("member_id", DbType.Int32, memberInfo["member_id"]));
                    // Substring(1, Length - 1) drops the leading comma. For example
                    // ",member_moneypiaoke=...,member_moneypiao=..." becomes
                    // "member_moneypiaoke=...,member_moneypiao=...". The member_id parameter is
                    // appended last so it sits beside the clauses' parameters.
                    ts.ExecuteNonQuery("update db_member set " + memberUpdateStr.Substring(1, memberUpdateStr.Length - 1) + " where member_id=@member_id", Params1.ToArray());

                    // The cache is written before TSCommit. If the commit throws, the catch below
                    // resets the entry to null.
                    Utils.SetCache("member_" + datas_index.ToString() + "_" + memberInfo["member_id"].ToString(), memberInfo);
                }

                ts.TSCommit();
            }
            catch (Exception e)
            {
                // Any database failure rolls back all three writes and drops the member cache
                // entry, which may already hold the updated balances.
                Log.WriteSysLog(e.ToString());
                ts.TSRollback();
                Utils.SetCache("member_" + datas_index.ToString() + "_" + memberInfo["member_id"].ToString(), null);
                rm.code = -1;
                rm.msg = "系统错误";
                return rm;
            }
            rm.code = 0;
            rm.msg = "操作成功";

            return rm;
        }

        /// <summary>
        /// Requires orderInfo to contain order_member, order_member_hebing, order_store,
        /// order_company and order_isline/xj keys or their defaults. It mutates orderInfo: control
        /// keys are removed, defaults and snapshots are added, and order_id is set. rm.data and
        /// rm.data2 hold the receiving and source orders on success.
        /// </summary>
        public static ReturnModel HebingSave(int datas_index, Dictionary<string, object> orderInfo, string sessionid)
        {
            ReturnModel rm = new ReturnModel();
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();

            if (sessionid != "") {
                BLLBase bb = new BLLBase(datas_index);
                rm = bb.CheckUserAuthorization(sessionid);
                loginInfo = bb.loginInfo;
                if (rm.code != 0) {
                    return rm;
                }
            }

            // order_issms and isjuan are control flags, not db_order columns. They are removed so
            // ts.Insert does not receive them. Both default to 1 when absent.
            Int16 issms = 1;
            if (orderInfo.ContainsKey("order_issms"))
            {
                issms = Convert.ToInt16(orderInfo["order_issms"]);
                orderInfo.Remove("order_issms");
            }

            // When isjuan is 1, the source member's juanstock rows with juanstock_statu 0 are
            // moved to the receiver inside the transaction.
            Int16 isjuan = 1;
            if (orderInfo.ContainsKey("isjuan"))
            {
                isjuan = Convert.ToInt16(orderInfo["isjuan"]);
                orderInfo.Remove("isjuan");
            }

            // The key must be present; there is no fallback before this read. Its value is looked
            // up as the source member.
            string order_member_hebing = orderInfo["order_member_hebing"].ToString();

            Dictionary<string, object> newinfo = new Dictionary<string, object>();

            //转入方
            Dictionary<string, object> memberInfo = MemberDao.MemberLoginById(datas_index, orderInfo["order_member"].ToString(), true);
            // The receiving member must exist and have member_isok other than 0. The source member
            // is not checked for member_isok.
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
            //转出方
            Dictionary<string, object> memberHebingInfo = MemberDao.MemberLoginById(datas_index, order_member_hebing, true);
            // The source member must exist. The equality check with order_member follows,
            // comparing the two id strings as given.
            if (memberHebingInfo.Count == 0)
            {
                rm.code = -1;
                rm.msg = "转出会员不存在，操作失败";
                return rm;
            }
            // Transferring to oneself is rejected. Without this check the increments and
            // decrements would target the same row.
            if (order_member_hebing == orderInfo["order_member"].ToString())
            {
                rm.code = -1;
                rm.msg = "转出会员与当前手机号相同，操作失败";
                return rm;
            }

            List<IDbDataParameter> Params1 = new List<IDbDataParameter> { };
            List<IDbDataParameter> Params2 = new List<IDbDataParameter> { };

            String memberUpdateStr = "";
            String memberhebingUpdateStr = "";

            // These values are captured before any balance changes and are used only by the
            // notification step after commit.
            string member1_id = memberInfo["member_id"].ToString();
            string member1_code = memberInfo["member_code"].ToString();
            string member1_openid = memberInfo["member_openid"].ToString();
            string member1_openid2 = memberInfo["member_openid2"].ToString();
            Int64 member1_models = Convert.ToInt64(memberInfo["member_models"]);

            string member2_id = memberHebingInfo["member_id"].ToString();
            string member2_code = memberHebingInfo["member_code"].ToString();
            string member2_openid = memberHebingInfo["member_openid"].ToString();
            string member2_openid2 = memberHebingInfo["member_openid2"].ToString();
            Int64 member2_models = Convert.ToInt64(memberHebingInfo["member_models"]);

            string company_id = memberInfo["member_company"].ToString();
            // Company and store rows supply the SMS signature, WeChat credentials, template, store
            // name, send-mode flags and extra SMS text. The storeInfo fields are read by key, so
            // the store row must be found.
            Dictionary<string, object> companyInfo = SqlDao.GestDao.CompanyById(datas_index, company_id, true);
            string store_id = orderInfo["order_store"].ToString();
            Dictionary<string, object> storeInfo = SqlDao.StoreDao.StoreByID(datas_index, store_id, true);
            string appid = storeInfo["store_appid2"].ToString();
            string secret = storeInfo["store_secret2"].ToString();
            string template_id = storeInfo["store_model1"].ToString();
            string store_name = storeInfo["store_name"].ToString();
            Int64 store_send = Convert.ToInt64(storeInfo["store_send"]);
            string store_sendmsg = storeInfo["store_sendmsg"].ToString();

            decimal order_moneys = 0;
            decimal order_moneysongs = 0;
            decimal order_points = 0;
            decimal order_kaipiao = 0;

            // Without order_moneys, the source member's whole money, gift money, points and
            // member_moneypiaoke are transferred, and order_money is their money total. Example:
            // member_money 100 and member_moneysong 20 give order_moneys 100, order_moneysongs 20,
            // order_money 120.
            if (!orderInfo.ContainsKey("order_moneys"))
            {
                order_moneys = Convert.ToDecimal(memberHebingInfo["member_money"]);
                order_moneysongs = Convert.ToDecimal(memberHebingInfo["member_moneysong"]);
                order_points = Convert.ToDecimal(memberHebingInfo["member_point"]);
                order_kaipiao = Convert.ToDecimal(memberHebingInfo["member_moneypiaoke"]);

                orderInfo["order_moneys"] = order_moneys;
                orderInfo["order_moneysongs"] = order_moneysongs;
                orderInfo["order_points"] = order_points;
                orderInfo["order_kaipiao"] = order_kaipiao;
                orderInfo["order_money"] = order_moneys + order_moneysongs;
            }
            else
            {
                // With explicit amounts, all four of order_moneys, order_moneysongs, order_points
                // and order_kaipiao must be present. Each is checked against the source's current
                // balance.
                order_moneys = Convert.ToDecimal(orderInfo["order_moneys"]);
                order_moneysongs = Convert.ToDecimal(orderInfo["order_moneysongs"]);
                order_points = Convert.ToDecimal(orderInfo["order_points"]);
                order_kaipiao = Convert.ToDecimal(orderInfo["order_kaipiao"]);

                // A requested amount greater than the source balance rejects the request, so the
                // source never goes negative through this call. Negative requested amounts pass
                // these checks.
                if (Convert.ToDecimal(memberHebingInfo["member_money"]) < order_moneys)
                {
                    rm.code = -1;
                    rm.msg = "本金不足，操作失败";
                    return rm;
                }
                if (Convert.ToDecimal(memberHebingInfo["member_moneysong"]) < order_moneysongs)
                {
                    rm.code = -1;
                    rm.msg = "赠送金额不足，操作失败";
                    return rm;
                }
                if (Convert.ToDecimal(memberHebingInfo["member_point"]) < order_points)
                {
                    rm.code = -1;
                    rm.msg = "积分不足，操作失败";
                    return rm;
                }
                if (Convert.ToDecimal(memberHebingInfo["member_moneypiaoke"]) < order_kaipiao)
                {
                    rm.code = -1;
                    rm.msg = "开票不足，操作失败";
                    return rm;
                }
            }

            // Both sides of the transfer are recorded as order_type 5. The receiving order
            // inherits the receiver's member_store.
            orderInfo["order_type"] = 5;
            orderInfo["order_storemember"] = memberInfo["member_store"];
            // Each missing db_order column gets a default so ts.Insert receives a full row. The
            // keys filled in the amount branch above are already present, so their defaults here
            // do not apply.
            if (!orderInfo.ContainsKey("order_bianhao"))
            {
                orderInfo["order_bianhao"] = Utils.CreateID;
            }
            if (!orderInfo.ContainsKey("order_statu"))
            {
                orderInfo["order_statu"] = 2;
            }
            // This default only applies when explicit order_moneys were sent without order_money.
            // The source-side order then records order_money 0 as well.
            if (!orderInfo.ContainsKey("order_money"))
            {
                orderInfo["order_money"] = 0;
            }
            if (!orderInfo.ContainsKey("order_moneyf"))
            {
                orderInfo["order_moneyf"] = 0;
            }
            if (!orderInfo.ContainsKey("order_moneysongf"))
            {
                orderInfo["order_moneysongf"] = 0;
            }
            if (!orderInfo.ContainsKey("order_pointf"))
            {
                orderInfo["order_pointf"] = 0;
            }
            if (!orderInfo.ContainsKey("order_xjf"))
            {
                orderInfo["order_xjf"] = 0;
            }
            if (!orderInfo.ContainsKey("order_xjtype"))
            {
                orderInfo["order_xjtype"] = "";
            }
            if (!orderInfo.ContainsKey("order_juanf"))
            {
                orderInfo["order_juanf"] = 0;
            }
            if (!orderInfo.ContainsKey("order_juanfid"))
            {
                orderInfo["order_juanfid"] = "";
            }
            if (!orderInfo.ContainsKey("order_juanfstr"))
            {
                orderInfo["order_juanfstr"] = "";
            }
            if (!orderInfo.ContainsKey("order_moneys"))
            {
                orderInfo["order_moneys"] = 0;
            }
            if (!orderInfo.ContainsKey("order_moneysongs"))
            {
                orderInfo["order_moneysongs"] = 0;
            }
            if (!orderInfo.ContainsKey("order_points"))
            {
                orderInfo["order_points"] = 0;
            }
            if (!orderInfo.ContainsKey("order_adddate"))
            {
                orderInfo["order_adddate"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            }
            if (!orderInfo.ContainsKey("order_idfrom"))
            {
                orderInfo["order_idfrom"] = 0;
            }
            if (!orderInfo.ContainsKey("order_tiao"))
            {
                orderInfo["order_tiao"] = 0;
            }
            if (!orderInfo.ContainsKey("order_memo"))
            {
                orderInfo["order_memo"] = "";
            }
            if (!orderInfo.ContainsKey("order_person"))
            {
                orderInfo["order_person"] = 0;
            }
            if (!orderInfo.ContainsKey("order_login"))
            {
                orderInfo["order_login"] = 0;
            }
            if (!orderInfo.ContainsKey("order_fapiao"))
            {
                orderInfo["order_fapiao"] = 0;
            }
            if (!orderInfo.ContainsKey("order_kaipiao"))
            {
                orderInfo["order_kaipiao"] = 0;
            }
            if (!orderInfo.ContainsKey("order_isafter"))
            {
                orderInfo["order_isafter"] = 0;
            }
            if (!orderInfo.ContainsKey("order_isfirstmoney"))
            {
                orderInfo["order_isfirstmoney"] = 0;
            }
            if (!orderInfo.ContainsKey("order_ticheng"))
            {
                orderInfo["order_ticheng"] = 0;
            }
            if (!orderInfo.ContainsKey("order_member_hebing"))
            {
                orderInfo["order_member_hebing"] = 0;
            }
            if (!orderInfo.ContainsKey("order_moneybegin"))
            {
                orderInfo["order_moneybegin"] = 0;
            }
            if (!orderInfo.ContainsKey("order_isline"))
            {
                orderInfo["order_isline"] = 0;
            }
            if (!orderInfo.ContainsKey("order_xjflg"))
            {
                orderInfo["order_xjflg"] = 0;
            }
            if (!orderInfo.ContainsKey("order_xjparent"))
            {
                orderInfo["order_xjparent"] = 0;
            }

            string order_memo = orderInfo["order_memo"].ToString();
            // Appends a label and the source's member_code to the caller's memo, separated by a
            // space only when the memo was non-empty.
            orderInfo["order_memo"] = order_memo + (order_memo == "" ? "" : " ") + "来源:" + memberHebingInfo["member_code"]?.ToString();

            try
            {
                //会员金额处理
                if (order_moneys != 0 || order_moneysongs != 0)
                {
                    // Each transferred amount is added on the receiver and subtracted on the
                    // source, in memory and as SQL increments. The parameter names are shared
                    // across Params1 and Params2 because each list runs in its own statement.
                    memberInfo["member_money"] = Convert.ToDecimal(memberInfo["member_money"]) + order_moneys;
                    memberInfo["member_moneysong"] = Convert.ToDecimal(memberInfo["member_moneysong"]) + order_moneysongs;

                    // Money and gift money are updated together whenever either is non-zero, so a
                    // zero one is added as 0.
                    memberUpdateStr += ",member_money=member_money+@member_money,member_moneysong=member_moneysong+@member_moneysong";
                    Params1.Add(DBHelper.CreateParameter("member_money", DbType.Decimal, order_moneys));
                    Params1.Add(DBHelper.CreateParameter("member_moneysong", DbType.Decimal, order_moneysongs));


                    // The source's dictionary is adjusted the same way, so its cached copy and the
                    // *y snapshot below show the reduced balances.
                    memberHebingInfo["member_money"] = Convert.ToDecimal(memberHebingInfo["member_money"]) - order_moneys;
                    memberHebingInfo["member_moneysong"] = Convert.ToDecimal(memberHebingInfo["member_moneysong"]) - order_moneysongs;

                    memberhebingUpdateStr += ",member_money=member_money-@member_money,member_moneysong=member_moneysong-@member_moneysong";
                    Params2.Add(DBHelper.CreateParameter("member_money", DbType.Decimal, order_moneys));
                    Params2.Add(DBHelper.CreateParameter("member_moneysong", DbType.Decimal, order_moneysongs));
                }
                // Points move only when non-zero. This uses the @member_points parameter, distinct
                // from the member_point column name.
                if (order_points != 0)
                {
                    memberInfo["member_point"] = Convert.ToDecimal(memberInfo["member_point"]) + order_points;

                    memberUpdateStr += ",member_point=member_point+@member_points";
                    Params1.Add(DBHelper.CreateParameter("member_points", DbType.Decimal, order_points));

                    memberHebingInfo["member_point"] = Convert.ToDecimal(memberHebingInfo["member_point"]) - order_points;

                    memberhebingUpdateStr += ",member_point=member_point-@member_points";
                    Params2.Add(DBHelper.CreateParameter("member_points", DbType.Decimal, order_points));
                }
                // member_moneypiaoke moves like the other balances, but unlike PiaoAfter,
                // member_moneypiao is not touched here.
                if (order_kaipiao != 0)
                {
                    memberInfo["member_moneypiaoke"] = Convert.ToDecimal(memberInfo["member_moneypiaoke"]) + order_kaipiao;

                    memberUpdateStr += ",member_moneypiaoke=member_moneypiaoke+@order_kaipiao";
                    Params1.Add(DBHelper.CreateParameter("order_kaipiao", DbType.Decimal, order_kaipiao));

                    memberHebingInfo["member_moneypiaoke"] = Convert.ToDecimal(memberHebingInfo["member_moneypiaoke"]) - order_kaipiao;

                    memberhebingUpdateStr += ",member_moneypiaoke=member_moneypiaoke-@order_kaipiao";
                    Params2.Add(DBHelper.CreateParameter("order_kaipiao", DbType.Decimal, order_kaipiao));
                }

                // The receiving order's *y fields hold the receiver's balances after the transfer.
                // The SMS and WeChat texts later read these as the new balance.
                orderInfo["order_fapiaoy"] = memberInfo["member_moneypiaoke"];
                orderInfo["order_moneyy"] = memberInfo["member_money"];
                orderInfo["order_moneysongy"] = memberInfo["member_moneysong"];
                orderInfo["order_pointy"] = memberInfo["member_point"];


                // The source-side order's *y fields hold the source's balances after the transfer.
                // For a whole-balance transfer, money, gift money and points are 0.
                newinfo["order_fapiaoy"] = memberHebingInfo["member_moneypiaoke"];
                newinfo["order_moneyy"] = memberHebingInfo["member_money"];
                newinfo["order_moneysongy"] = memberHebingInfo["member_moneysong"];
                newinfo["order_pointy"] = memberHebingInfo["member_point"];

                //新增订单
                newinfo["order_type"] = 5;
                // The source-side row mirrors the receiving order with status 2 and not-after
                // flags. Its fee and voucher columns are zeroed, not copied.
                newinfo["order_isafter"] = 0;
                newinfo["order_statu"] = 2;
                newinfo["order_company"] = orderInfo["order_company"];
                newinfo["order_store"] = orderInfo["order_store"];
                // This row belongs to the source member. Its order_member_hebing points back at
                // the receiver, the reverse of the receiving order.
                newinfo["order_member"] = memberHebingInfo["member_id"];
                newinfo["order_storemember"] = memberHebingInfo["member_store"];
                // Transfer amounts are negated here. Example: order_money 120 on the receiving
                // order becomes -120 on the source order.
                newinfo["order_money"] = -Convert.ToDecimal(orderInfo["order_money"]);
                newinfo["order_moneyf"] = 0;
                newinfo["order_moneysongf"] = 0;
                newinfo["order_pointf"] = 0;
                newinfo["order_xjf"] = 0;
                newinfo["order_xjtype"] = "";
                newinfo["order_juanf"] = 0;
                newinfo["order_juanfid"] = "";
                newinfo["order_juanfstr"] = "";
                newinfo["order_moneys"] = -Convert.ToDecimal(orderInfo["order_moneys"]);
                newinfo["order_moneysongs"] = -Convert.ToDecimal(orderInfo["order_moneysongs"]);
                newinfo["order_points"] = -Convert.ToDecimal(orderInfo["order_points"]);
                newinfo["order_adddate"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                newinfo["order_idfrom"] = 0;
                newinfo["order_tiao"] = 0;
                // Uses the caller's memo plus a label and the receiver's member_code. It reuses
                // order_memo as read before the source label was appended.
                newinfo["order_memo"] = order_memo + (order_memo == "" ? "" : " ") + "转入:" + memberInfo["member_code"]?.ToString();
                newinfo["order_person"] = 0;
                newinfo["order_login"] = orderInfo["order_login"];
                newinfo["order_fapiao"] = 0;
                newinfo["order_kaipiao"] = -Convert.ToDecimal(orderInfo["order_kaipiao"]);
                newinfo["order_isfirstmoney"] = 0;
                newinfo["order_ticheng"] = 0;
                newinfo["order_member_hebing"] = orderInfo["order_member"];
                newinfo["order_moneybegin"] = 0;
                // Always gets a fresh number, even when the caller supplied order_bianhao for the
                // receiving order.
                newinfo["order_bianhao"] = Utils.CreateID;
                newinfo["order_isline"] = orderInfo["order_isline"];
                newinfo["order_xjflg"] = orderInfo["order_xjflg"];
                newinfo["order_xjparent"] = orderInfo["order_xjparent"];
            }
            catch (Exception e)
            {
                Log.WriteSysLog(e.ToString());
                rm.code = -1;
                rm.msg = "系统错误";
                return rm;
            }

            // Both order inserts, the juanstock move and both member updates commit or roll back
            // together.
            TSHelper ts = new TSHelper(datas_index);
            try
            {
                // The receiving order is inserted first, because its generated order_id is needed
                // as order_idfrom on the source row and as juanstock_orderfrom.
                string oid = ts.Insert(orderInfo, "db_order", "order_id");
                orderInfo["order_id"] = oid;

                newinfo["order_idfrom"] = oid;

                // Stores the source row's new id so it can be read back into rm.data2 after
                // commit.
                newinfo["order_id"] = ts.Insert(newinfo, "db_order", "order_id");


                // Moves every unused juanstock row (juanstock_statu 0) of the source to the
                // receiver, tagging each with the receiving order id. The affected-row count is
                // the number of vouchers moved.
                if (isjuan == 1)
                {
                    //券转入
                    int delct = ts.ExecuteNonQuery("update db_juanstock set juanstock_member=@member_id,juanstock_orderfrom=@juanstock_orderfrom where juanstock_member=@memberhebing_id and juanstock_statu=0",
                        new IDbDataParameter[] {
                        DBHelper.CreateParameter("member_id", DbType.Int32, memberInfo["member_id"]),
                        DBHelper.CreateParameter("memberhebing_id", DbType.Int32, memberHebingInfo["member_id"]),
                        DBHelper.CreateParameter("juanstock_orderfrom", DbType.Int32, oid)

                        });
                    // Both members' member_juannumber are adjusted by the number of rows actually
                    // moved. These clauses are appended before member_id is added, so one UPDATE
                    // per member covers balances and vouchers together.
                    if (delct > 0)
                    {
                        memberInfo["member_juannumber"] = Convert.ToInt16(memberInfo["member_juannumber"]) + delct;
                        memberUpdateStr += ",member_juannumber=member_juannumber+@juannumber";
                        Params1.Add(DBHelper.CreateParameter("juannumber", DbType.Int16, delct));

                        memberHebingInfo["member_juannumber"] = Convert.ToInt16(memberHebingInfo["member_juannumber"]) - delct;
                        memberhebingUpdateStr += ",member_juannumber=member_juannumber-@juannumber";
                        Params2.Add(DBHelper.CreateParameter("juannumber", DbType.Int16, delct));
                    }
                }

                //更新会员金额、积分
                if (memberUpdateStr.Length > 0)
                {
                    // Strips the leading comma, as in PiaoAfter. Because the juanstock clauses are
                    // added inside the transaction, a transfer of only vouchers still produces an
                    // update.
                    memberUpdateStr = memberUpdateStr.Substring(1, memberUpdateStr.Length - 1);
                    Params1.Add(DBHelper.CreateParameter("member_id", DbType.Int32, memberInfo["member_id"]));
                    ts.ExecuteNonQuery("update db_member set " + memberUpdateStr + " where member_id=@member_id", Params1.ToArray());

                    // The cache is written before commit. The catch resets both entries if
                    // anything later fails.
                    Utils.SetCache("member_" + datas_index.ToString() + "_" + memberInfo["member_id"].ToString(), memberInfo);
                }
                if (memberhebingUpdateStr.Length > 0)
                {
                    memberhebingUpdateStr = memberhebingUpdateStr.Substring(1, memberhebingUpdateStr.Length - 1);
                    Params2.Add(DBHelper.CreateParameter("member_id", DbType.Int32, memberHebingInfo["member_id"]));
                    ts.ExecuteNonQuery("update db_member set " + memberhebingUpdateStr + " where member_id=@member_id", Params2.ToArray());

                    Utils.SetCache("member_" + datas_index.ToString() + "_" + memberHebingInfo["member_id"].ToString(), memberHebingInfo);
                }

                // After commit the data is final. Failures in the notification block below cannot
                // undo it.
                ts.TSCommit();
            }
            catch (Exception e)
            {
                Log.WriteSysLog(e.ToString());
                // Rolls back all writes and drops both members' cache entries, since either may
                // already hold uncommitted balances.
                ts.TSRollback();
                Utils.SetCache("member_" + datas_index.ToString() + "_" + memberInfo["member_id"].ToString(), null);
                Utils.SetCache("member_" + datas_index.ToString() + "_" + memberHebingInfo["member_id"].ToString(), null);
                rm.code = -1;
                rm.msg = "系统错误";
                return rm;
            }

            // Notification errors are only logged, and the method still reports success. An
            // exception stops any later notices in this block; for example, Substring throws on an
            // empty member_code.
            try
            {
                // The company signature is the default. A non-empty store_sign overrides it.
                string store_sign = companyInfo["company_sign"].ToString();
                if (storeInfo.Count > 0)
                {
                    if (storeInfo["store_sign"].ToString() != "")
                    {
                        store_sign = storeInfo["store_sign"].ToString();
                    }
                }

                // SMS goes to the receiver when either the Out flag is set and the member has
                // neither bit 2 of member_models nor member_openid2, or the Out2 flag is set. In
                // both cases the code must be 11 characters starting with "1", store_smsnumbe must
                // be positive and issms 1. && binds tighter than ||, which gives this grouping.
                if (((store_send & (long)SendMode.Out) == (long)SendMode.Out && (member1_models & 2) != 2 && member1_openid2 == "" || (store_send & (long)SendMode.Out2) == (long)SendMode.Out2)  //次数、充值
                    && member1_code.Substring(0, 1) == "1" && member1_code.Length == 11 && Convert.ToInt32(storeInfo["store_smsnumbe"]) > 0 && issms == 1)
                {
                    // Amounts use two decimals. The balance is order_moneyy plus order_moneysongy,
                    // and points use G0. The gift and points parts appear only when those amounts
                    // are positive.
                    string smsmsg = "尊敬的会员，您的会员卡已转入本金" + order_moneys.ToString("F2") + (order_moneysongs > 0 ? "，转入赠送" + order_moneysongs.ToString("F2") : "")
                         + "，余额" + (Convert.ToDecimal(orderInfo["order_moneyy"]) + Convert.ToDecimal(orderInfo["order_moneysongy"])).ToString("F2")
                         + (order_points > 0 ? "，转入积分" + order_points.ToString("G0") + "，积分余额" + Convert.ToDecimal(orderInfo["order_pointy"]).ToString("G0") : "");
                    if (store_sendmsg != "")
                    {
                        smsmsg += "，" + store_sendmsg;
                    }
                    // The store's extra text, when set, is appended after a comma before sending
                    // to member1_code.
                    Sms.SmsSend.SmsYuDingSend(datas_index, company_id, store_id, member1_id, member1_code, store_sign, smsmsg, 1);
                }

                // WeChat is attempted when Out or OutWeixin is set and the member has bit 2 of
                // member_models or a member_openid2.
                if (((store_send & (long)SendMode.Out) == (long)SendMode.Out || (store_send & (long)SendMode.OutWeixin) == (long)SendMode.OutWeixin) && ((member1_models & 2) == 2 || member1_openid2 != "") && issms == 1)   //金额、积分
                {
                    // The template message via member_openid2 needs the store's template, appid
                    // and secret all non-empty. Otherwise the member_openid path is used, but only
                    // when bit 2 of member_models is set.
                    if (member1_openid2 != "" && template_id != "" && appid != "" && secret != "")
                    {
                        WXMessageBLL.sendOrder(company_id, store_id, member1_openid2, "卡合并"
                            , (order_moneys + order_moneysongs).ToString("F2")
                            , (Convert.ToDecimal(orderInfo["order_moneyy"]) + Convert.ToDecimal(orderInfo["order_moneysongy"])).ToString("F2")
                            , orderInfo["order_bianhao"].ToString(), store_name, appid, secret, template_id);
                    }
                    else if ((member1_models & 2) == 2)
                    {
                        WXMessageBLL.sendMoney(company_id, store_id, member1_openid, order_moneys.ToString("F2"), order_moneysongs.ToString("F2")
                            , (Convert.ToDecimal(orderInfo["order_moneyy"]) + Convert.ToDecimal(orderInfo["order_moneysongy"])).ToString("F2"),
                            orderInfo["order_bianhao"].ToString(), store_name);
                    }
                }

                // The same SMS rules applied to the source member. The text reports the
                // transferred-out amounts and the source's remaining balance from newinfo.
                if (((store_send & (long)SendMode.Out) == (long)SendMode.Out && (member2_models & 2) != 2 && member2_openid2 == "" || (store_send & (long)SendMode.Out2) == (long)SendMode.Out2)  //次数、充值
                   && member2_code.Substring(0, 1) == "1" && member2_code.Length == 11 && Convert.ToInt32(storeInfo["store_smsnumbe"]) > 0 && issms == 1)
                {
                    string smsmsg = "尊敬的会员，您的会员卡已转出本金" + order_moneys.ToString("F2") + (order_moneysongs > 0 ? "，转出赠送" + order_moneysongs.ToString("F2") : "")
                         + "，余额" + (Convert.ToDecimal(newinfo["order_moneyy"]) + Convert.ToDecimal(newinfo["order_moneysongy"])).ToString("F2")
                         + (order_points > 0 ? "，转出积分" + order_points.ToString("G0") + "，积分余额" + Convert.ToDecimal(newinfo["order_pointy"]).ToString("G0") : "");
                    if (store_sendmsg != "")
                    {
                        smsmsg += "，" + store_sendmsg;
                    }
                    Sms.SmsSend.SmsYuDingSend(datas_index, company_id, store_id, member2_id, member2_code, store_sign, smsmsg, 1);
                }

                // The same WeChat rules for the source member. The message uses newinfo's balance
                // and order_bianhao.
                if (((store_send & (long)SendMode.Out) == (long)SendMode.Out || (store_send & (long)SendMode.OutWeixin) == (long)SendMode.OutWeixin) && ((member2_models & 2) == 2 || member2_openid2 != "") && issms == 1)   //金额、积分
                {
                    if (member2_openid2 != "" && template_id != "" && appid != "" && secret != "")
                    {
                        WXMessageBLL.sendOrder(company_id, store_id, member2_openid2, "卡合并"
                            , (order_moneys + order_moneysongs).ToString("F2")
                            , (Convert.ToDecimal(newinfo["order_moneyy"]) + Convert.ToDecimal(newinfo["order_moneysongy"])).ToString("F2")
                            , newinfo["order_bianhao"].ToString(), store_name, appid, secret, template_id);
                    }
                    else if ((member2_models & 2) == 2)
                    {
                        WXMessageBLL.sendMoney(company_id, store_id, member2_openid, order_moneys.ToString("F2"), order_moneysongs.ToString("F2")
                            , (Convert.ToDecimal(newinfo["order_moneyy"]) + Convert.ToDecimal(newinfo["order_moneysongy"])).ToString("F2"),
                            newinfo["order_bianhao"].ToString(), store_name);
                    }
                }
            }
            catch (Exception e)
            {
                // Only logged. The transfer stays committed, and the method goes on to return both
                // orders.
                Log.WriteSysLog(e.ToString());
            }

            // Re-reads the receiving order with joined company, member, store, login and person
            // columns for the caller. The SQL Server nolock hints make these reads skip waiting on
            // locks.
            string dbname = "db_order with (nolock) left join db_company with (nolock) on company_id=order_company left join db_member with (nolock) on member_id=order_member left join db_store with (nolock) on db_store.store_id=order_store left join db_login with (nolock) on login_id=order_login left join db_person with (nolock) on person_id=order_person";
            string fieldname = "order_id,order_type,order_company,order_store,order_member,order_statu,order_adddate,order_money,order_xjf,order_xjtype,order_juanf,order_juanfstr,order_moneyf,order_moneysongf,order_pointf,order_moneys,order_moneysongs,order_points,order_moneyy,order_moneysongy,order_pointy,order_fapiao,order_kaipiao,order_fapiaoy,order_isafter,order_memo,order_bianhao,member_name,member_code,member_sex,member_face,db_store.store_name,db_store.store_address,db_store.store_tel,company_pinpai,login_name,person_name";
            rm.data = DALHelp.SelectKey(datas_index, "order_id", orderInfo["order_id"].ToString(), dbname, fieldname);
            string dbname2 = "db_order with (nolock) left join db_company with (nolock) on company_id=order_company left join db_member with (nolock) on member_id=order_member left join db_store with (nolock) on db_store.store_id=order_store left join db_login with (nolock) on login_id=order_login left join db_person with (nolock) on person_id=order_person";
            string fieldname2 = "order_id,order_type,order_company,order_store,order_member,order_statu,order_adddate,order_money,order_xjf,order_xjtype,order_juanf,order_juanfstr,order_moneyf,order_moneysongf,order_pointf,order_moneys,order_moneysongs,order_points,order_moneyy,order_moneysongy,order_pointy,order_fapiao,order_kaipiao,order_fapiaoy,order_isafter,order_memo,order_bianhao,member_name,member_code,member_sex,member_face,db_store.store_name,db_store.store_address,db_store.store_tel,company_pinpai,login_name,person_name";
            // The same query shape is used for the source-side order, by the id captured at its
            // insert.
            rm.data2 = DALHelp.SelectKey(datas_index, "order_id", newinfo["order_id"].ToString(), dbname2, fieldname2);

            // Success is reported only after both orders have been read back, whatever the
            // notification outcome.
            rm.code = 0;
            rm.msg = "操作成功";
            return rm;
        }

    }
}
