/*
 * Undoes a card-merge order. It checks the caller's session, then loads the order to undo, the
 * order whose order_idfrom points at it, and the two members involved. It refuses if the order is
 * not in status 2 or is already an undo, if any coupon the order issued was used or moved, or if
 * the first member lacks the balance or points to give back. In one TSHelper transaction it then
 * sets both orders to status 3, inserts a negated reversal order for each, moves the untouched
 * coupons to the second member, and applies matching minus and plus updates to both db_member rows
 * and their caches. SMS and WeChat notices follow the commit, and their failures are only logged.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace BLL
{
    public partial class OrderBLL
    {
        // 合并撤销订单
        public static CyriFen.ReturnModel HebingAfter(int datas_index, string order_id, string sessionid)
        {
            // rm is what every path returns; CheckUserAuthorization replaces it, so later failures
            // write code -1 and msg into the object it returned.
            CyriFen.ReturnModel rm = new CyriFen.ReturnModel();
            // Stays empty when sessionid is empty, and then both reversal orders record
            // order_login as 0.
            var loginInfo = new Dictionary<string, object>();
            
            // 验证登录
            if (sessionid != "")
            {
                var bllBase = new BLLBase(datas_index);
                rm = bllBase.CheckUserAuthorization(sessionid);
                loginInfo = bllBase.loginInfo;
                // Any non-zero code from the authorization check is returned unchanged, before
                // anything is read.
                if (rm.code != 0)
                {
                    return rm;
                }
            }

            var dbData = new Dictionary<string, object>();
            var dbData2 = new Dictionary<string, object>();

            // 查询订单
            var myorder = CyriFen.DALHelp.SelectKey(datas_index, "order_id", order_id, "db_order", "*");
            if (myorder.Count == 0)
            {
                rm.code = -1;
                rm.msg = "订单不存在，操作失败";
                return rm;
            }
            // Only orders in status 2 that are not themselves an undo (order_isafter 1) can be
            // undone; success sets both orders to status 3, so a second call for the same order
            // stops here.
            if (Convert.ToInt16(myorder["order_statu"]) != 2 || Convert.ToInt16(myorder["order_isafter"]) == 1)
            {
                rm.code = -1;
                rm.msg = "当前订单状态不允许撤销，操作失败";
                return rm;
            }

            // The counterpart is the order whose order_idfrom is this order's id, and its result
            // is used as one row, so only that one counterpart is closed and reversed.
            var myorder2 = CyriFen.DALHelp.SelectKey(datas_index, "order_idfrom", order_id, "db_order", "*");
            if (myorder2.Count == 0)
            {
                rm.code = -1;
                rm.msg = "转出订单不存在，操作失败";
                return rm;
            }

            // 查询会员
            var member = SqlDao.MemberDao.MemberLoginById(datas_index, myorder["order_member"].ToString(), true);
            if (member.Count == 0)
            {
                rm.code = -1;
                rm.msg = "会员不存在，操作失败";
                return rm;
            }

            // The second member is the order's order_member_hebing; it receives everything taken
            // back from the first member.
            var member2 = SqlDao.MemberDao.MemberLoginById(datas_index, myorder["order_member_hebing"].ToString(), true);
            if (member2.Count == 0)
            {
                rm.code = -1;
                rm.msg = "转出会员不存在，操作失败";
                return rm;
            }

            // Counts coupons issued by this order that are already used (juanstock_statu above 0)
            // or no longer held by the first member; any such coupon blocks the undo, so the later
            // move can take every coupon the order issued.
            int juansnum = Convert.ToInt16(CyriFen.DBHelper.DBNList[datas_index].ExecuteScalar(
                "select count(*) from db_juanstock where juanstock_orderfrom=@juanstock_orderfrom and (juanstock_statu>0 or juanstock_member<>@member_id)",
                new IDbDataParameter[] {
                CyriFen.DBHelper.CreateParameter("member_id", DbType.Int32, member["member_id"]),
                CyriFen.DBHelper.CreateParameter("juanstock_orderfrom", DbType.Int32, order_id) }));
            if (juansnum > 0)
            {
                rm.code = -1;
                rm.msg = "转出的优惠券有被使用过，无法撤销";
                return rm;
            }

            // 更新数据
            var fieldList = new List<IDbDataParameter>();
            // fieldStr and fieldList collect SET clauses and parameters for the first member, and
            // fieldStr2 and fieldList2 do the same for the second; each clause starts with a
            // comma, and an update runs only if at least one clause was added.
            var fieldStr = "";
            var fieldList2 = new List<IDbDataParameter>();
            var fieldStr2 = "";

            // Codes, openids and model flags are read here for the notices sent after the commit.
            string member_id = member["member_id"].ToString();
            string member_code = member["member_code"].ToString();
            string member_openid = member["member_openid"].ToString();
            string member_openid2 = member["member_openid2"].ToString();
            long member_models = Convert.ToInt64(member["member_models"]);

            string member_id2 = member2["member_id"].ToString();
            string member_code2 = member2["member_code"].ToString();
            string member_openid22 = member2["member_openid"].ToString();
            string member_openid222 = member2["member_openid2"].ToString();
            long member_models2 = Convert.ToInt64(member2["member_models"]);

            // The company supplies the default SMS signature; the store supplies the WeChat app
            // settings, the send flags and the extra SMS text.
            string member_company = member["member_company"].ToString();
            var company = SqlDao.GestDao.CompanyById(datas_index, member_company, true);

            string store_id = myorder["order_store"].ToString();
            var store = SqlDao.StoreDao.StoreByID(datas_index, store_id, true);
            string store_appid = store["store_appid2"].ToString();
            string store_secret = store["store_secret2"].ToString();
            string store_model = store["store_model2"].ToString();
            string store_name = store["store_name"].ToString();
            long store_send = Convert.ToInt64(store["store_send"]);
            string store_sendmsg = store["store_sendmsg"].ToString();

            decimal member_money = Convert.ToDecimal(member["member_money"]);
            decimal member_moneysong = Convert.ToDecimal(member["member_moneysong"]);
            decimal member_point = Convert.ToDecimal(member["member_point"]);

            // These four amounts are what the original order credited; each is taken off the first
            // member and added to the second.
            decimal order_moneys = Convert.ToDecimal(myorder["order_moneys"]);
            decimal order_moneysongs = Convert.ToDecimal(myorder["order_moneysongs"]);
            decimal order_points = Convert.ToDecimal(myorder["order_points"]);
            decimal order_kaipiao = Convert.ToDecimal(myorder["order_kaipiao"]);

            // Everything in this block happens before any write, so an error is only logged and
            // reported as a system error.
            try
            {
                // The first member must still hold the credited principal and gift money. For
                // example, member_money 100 with order_moneys 30 passes and leaves 70.
                // order_kaipiao has no such check.
                if (member_money < order_moneys || member_moneysong < order_moneysongs)
                {
                    rm.code = -1;
                    rm.msg = "余额不足，操作失败";
                    return rm;
                }

                if (member_point < order_points)
                {
                    rm.code = -1;
                    rm.msg = "积分不足，操作失败";
                    return rm;
                }

                // Each block changes the in-memory member rows, so the reversal orders and caches
                // see the new balances. It also appends a relative SQL update, so the database
                // subtracts from its current value rather than writing back the value read here.
                if (order_moneys != 0 || order_moneysongs != 0)
                {
                    member["member_money"] = Convert.ToDecimal(member["member_money"]) - order_moneys;
                    member["member_moneysong"] = Convert.ToDecimal(member["member_moneysong"]) - order_moneysongs;
                    fieldStr += ",member_money=member_money-@member_money,member_moneysong=member_moneysong-@member_moneysong";
                    fieldList.Add(CyriFen.DBHelper.CreateParameter("member_money", DbType.Decimal, order_moneys));
                    fieldList.Add(CyriFen.DBHelper.CreateParameter("member_moneysong", DbType.Decimal, order_moneysongs));

                    // The second member gets the same amounts added, with the same parameter names
                    // in its own list.
                    member2["member_money"] = Convert.ToDecimal(member2["member_money"]) + order_moneys;
                    member2["member_moneysong"] = Convert.ToDecimal(member2["member_moneysong"]) + order_moneysongs;
                    fieldStr2 += ",member_money=member_money+@member_money,member_moneysong=member_moneysong+@member_moneysong";
                    fieldList2.Add(CyriFen.DBHelper.CreateParameter("member_money", DbType.Decimal, order_moneys));
                    fieldList2.Add(CyriFen.DBHelper.CreateParameter("member_moneysong", DbType.Decimal, order_moneysongs));
                }

                // Points move the same way, but only when the order credited any.
                if (order_points != 0)
                {
                    member["member_point"] = Convert.ToDecimal(member["member_point"]) - order_points;
                    fieldStr += ",member_point=member_point-@member_points";
                    fieldList.Add(CyriFen.DBHelper.CreateParameter("member_points", DbType.Decimal, order_points));

                    member2["member_point"] = Convert.ToDecimal(member2["member_point"]) + order_points;
                    fieldStr2 += ",member_point=member_point+@member_points";
                    fieldList2.Add(CyriFen.DBHelper.CreateParameter("member_points", DbType.Decimal, order_points));
                }

                // Invoice-eligible money moves from the first member to the second whenever the
                // order carried order_kaipiao.
                if (order_kaipiao != 0)
                {
                    member["member_moneypiaoke"] = Convert.ToDecimal(member["member_moneypiaoke"]) - order_kaipiao;
                    fieldStr += ",member_moneypiaoke=member_moneypiaoke-@order_kaipiao";
                    fieldList.Add(CyriFen.DBHelper.CreateParameter("order_kaipiao", DbType.Decimal, order_kaipiao));

                    member2["member_moneypiaoke"] = Convert.ToDecimal(member2["member_moneypiaoke"]) + order_kaipiao;
                    fieldStr2 += ",member_moneypiaoke=member_moneypiaoke+@order_kaipiao";
                    fieldList2.Add(CyriFen.DBHelper.CreateParameter("order_kaipiao", DbType.Decimal, order_kaipiao));
                }

                // 准备订单数据
                dbData["order_fapiaoy"] = member["member_moneypiaoke"];
                // The y fields store balances after the undo, taken from the member row already
                // changed above; with balance 100 and order_moneys 30, order_moneyy is 70.
                dbData["order_moneyy"] = member["member_money"];
                dbData["order_moneysongy"] = member["member_moneysong"];
                dbData["order_pointy"] = member["member_point"];
                // A reversal order is type 5, marked as an undo (order_isafter 1) and created in
                // status 3, so the status check above rejects it if it is passed back in.
                dbData["order_type"] = 5;
                dbData["order_isafter"] = 1;
                dbData["order_statu"] = 3;
                dbData["order_company"] = myorder["order_company"];
                dbData["order_store"] = myorder["order_store"];
                dbData["order_member"] = myorder["order_member"];
                dbData["order_storemember"] = myorder["order_storemember"];
                // Amount fields are the original's values negated, so an order plus its reversal
                // sums to zero, e.g. order_money 50 gives -50.
                dbData["order_money"] = -Convert.ToDecimal(myorder["order_money"]);
                dbData["order_moneyf"] = -Convert.ToDecimal(myorder["order_moneyf"]);
                dbData["order_moneysongf"] = -Convert.ToDecimal(myorder["order_moneysongf"]);
                dbData["order_pointf"] = -Convert.ToDecimal(myorder["order_pointf"]);
                dbData["order_xjf"] = -Convert.ToDecimal(myorder["order_xjf"]);
                dbData["order_xjtype"] = myorder["order_xjtype"];
                dbData["order_juanf"] = -Convert.ToDecimal(myorder["order_juanf"]);
                dbData["order_juanfid"] = myorder["order_juanfid"];
                dbData["order_juanfstr"] = myorder["order_juanfstr"];
                dbData["order_moneys"] = -Convert.ToDecimal(myorder["order_moneys"]);
                dbData["order_moneysongs"] = -Convert.ToDecimal(myorder["order_moneysongs"]);
                dbData["order_points"] = -Convert.ToDecimal(myorder["order_points"]);
                dbData["order_adddate"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                // order_idfrom links the reversal to the order it cancels.
                dbData["order_idfrom"] = myorder["order_id"];
                dbData["order_tiao"] = myorder["order_tiao"];
                dbData["order_memo"] = "";
                dbData["order_person"] = myorder["order_person"];
                dbData["order_login"] = loginInfo.Count > 0 ? loginInfo["login_id"] : 0;
                dbData["order_fapiao"] = -Convert.ToDecimal(myorder["order_fapiao"]);
                dbData["order_kaipiao"] = -Convert.ToDecimal(myorder["order_kaipiao"]);
                dbData["order_isfirstmoney"] = myorder["order_isfirstmoney"];
                dbData["order_ticheng"] = -Convert.ToDecimal(myorder["order_ticheng"]);
                dbData["order_member_hebing"] = myorder["order_member_hebing"];
                dbData["order_moneybegin"] = -Convert.ToDecimal(myorder["order_moneybegin"]);
                // Each reversal gets its own number from CreateID, which the WeChat notices quote
                // as order_bianhao.
                dbData["order_bianhao"] = CyriFen.Utils.CreateID;
                dbData["order_isline"] = myorder["order_isline"];
                dbData["order_xjflg"] = myorder["order_xjflg"];
                dbData["order_xjparent"] = myorder["order_xjparent"];

                // 准备订单2数据
                dbData2["order_fapiaoy"] = member2["member_moneypiaoke"];
                // The second reversal mirrors the first but is built from the counterpart order
                // and the second member's new balances.
                dbData2["order_moneyy"] = member2["member_money"];
                dbData2["order_moneysongy"] = member2["member_moneysong"];
                dbData2["order_pointy"] = member2["member_point"];
                dbData2["order_type"] = 5;
                dbData2["order_isafter"] = 1;
                dbData2["order_statu"] = 3;
                dbData2["order_company"] = myorder2["order_company"];
                dbData2["order_store"] = myorder2["order_store"];
                dbData2["order_member"] = myorder2["order_member"];
                dbData2["order_storemember"] = myorder2["order_storemember"];
                dbData2["order_money"] = -Convert.ToDecimal(myorder2["order_money"]);
                dbData2["order_moneyf"] = -Convert.ToDecimal(myorder2["order_moneyf"]);
                dbData2["order_moneysongf"] = -Convert.ToDecimal(myorder2["order_moneysongf"]);
                dbData2["order_pointf"] = -Convert.ToDecimal(myorder2["order_pointf"]);
                dbData2["order_xjf"] = -Convert.ToDecimal(myorder2["order_xjf"]);
                dbData2["order_xjtype"] = myorder2["order_xjtype"];
                dbData2["order_juanf"] = -Convert.ToDecimal(myorder2["order_juanf"]);
                dbData2["order_juanfid"] = myorder2["order_juanfid"];
                dbData2["order_juanfstr"] = myorder2["order_juanfstr"];
                dbData2["order_moneys"] = -Convert.ToDecimal(myorder2["order_moneys"]);
                dbData2["order_moneysongs"] = -Convert.ToDecimal(myorder2["order_moneysongs"]);
                dbData2["order_points"] = -Convert.ToDecimal(myorder2["order_points"]);
                dbData2["order_adddate"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                dbData2["order_idfrom"] = myorder2["order_id"];
                dbData2["order_tiao"] = myorder2["order_tiao"];
                dbData2["order_memo"] = "";
                dbData2["order_person"] = myorder2["order_person"];
                dbData2["order_login"] = loginInfo.Count > 0 ? loginInfo["login_id"] : 0;
                dbData2["order_fapiao"] = -Convert.ToDecimal(myorder2["order_fapiao"]);
                dbData2["order_kaipiao"] = -Convert.ToDecimal(myorder2["order_kaipiao"]);
                dbData2["order_isfirstmoney"] = myorder2["order_isfirstmoney"];
                dbData2["order_ticheng"] = -Convert.ToDecimal(myorder2["order_ticheng"]);
                dbData2["order_member_hebing"] = myorder2["order_member_hebing"];
                dbData2["order_moneybegin"] = -Convert.ToDecimal(myorder2["order_moneybegin"]);
                dbData2["order_bianhao"] = CyriFen.Utils.CreateID;
                // These three fields are copied from the first order, not from the counterpart.
                dbData2["order_isline"] = myorder["order_isline"];
                dbData2["order_xjflg"] = myorder["order_xjflg"];
                dbData2["order_xjparent"] = myorder["order_xjparent"];
            }
            catch (Exception ex)
            {
                // Nothing has been written yet, so logging and returning is enough here.
                CyriFen.Log.WriteSysLog(ex.ToString());
                rm.code = -1;
                rm.msg = "系统错误";
                return rm;
            }

            // 插入所有数据
            var tsHelper = new CyriFen.TSHelper(datas_index);
            try
            {
                // Writes run in this order inside one transaction: close the original, insert its
                // reversal, close the counterpart, insert its reversal, move the coupons, then
                // update the members.
                var orderUpdate = new Dictionary<string, object> { { "order_id", order_id }, { "order_statu", 3 } };
                tsHelper.Update(orderUpdate, "db_order", "order_id");

                // Insert returns the new key, which the final lookup uses to return the reversal.
                dbData["order_id"] = tsHelper.Insert(dbData, "db_order", "order_id");

                var orderUpdate2 = new Dictionary<string, object> { { "order_id", myorder2["order_id"] }, { "order_statu", 3 } };
                tsHelper.Update(orderUpdate2, "db_order", "order_id");

                dbData2["order_id"] = tsHelper.Insert(dbData2, "db_order", "order_id");

                // Moves every unused coupon of this order from the first member to the second and
                // resets juanstock_orderfrom to 0; the returned row count drives the coupon
                // counters below.
                int juannums = tsHelper.ExecuteNonQuery(
                    "update db_juanstock set juanstock_member=@memberhebing_id,juanstock_orderfrom=0 where juanstock_member=@member_id and juanstock_orderfrom=@juanstock_orderfrom and juanstock_statu=0",
                    new IDbDataParameter[] {
                    CyriFen.DBHelper.CreateParameter("member_id", DbType.Int32, member["member_id"]),
                    CyriFen.DBHelper.CreateParameter("memberhebing_id", DbType.Int32, member2["member_id"]),
                    CyriFen.DBHelper.CreateParameter("juanstock_orderfrom", DbType.Int32, order_id) });

                // Coupon counters change by the moved count: moving 3 coupons lowers the first
                // member's member_juannumber by 3 and raises the second member's by 3.
                if (juannums > 0)
                {
                    member["member_juannumber"] = Convert.ToInt16(member["member_juannumber"]) - juannums;
                    fieldStr += ",member_juannumber=member_juannumber-@juannumber";
                    fieldList.Add(CyriFen.DBHelper.CreateParameter("juannumber", DbType.Int16, juannums));

                    member2["member_juannumber"] = Convert.ToInt16(member2["member_juannumber"]) + juannums;
                    fieldStr2 += ",member_juannumber=member_juannumber+@juannumber";
                    fieldList2.Add(CyriFen.DBHelper.CreateParameter("juannumber", DbType.Int16, juannums));
                }

                // Substring(1) drops the leading comma, so
                // ",member_point=member_point-@member_points" becomes a valid SET list; member_id
                // is added last as the WHERE parameter.
                if (fieldStr.Length > 0)
                {
                    fieldList.Add(CyriFen.DBHelper.CreateParameter("member_id", DbType.Int32, member["member_id"]));
                    tsHelper.ExecuteNonQuery("update db_member set " + fieldStr.Substring(1) + " where member_id=@member_id", fieldList.ToArray());
                    // The member cache entry, keyed by data index and member id, is replaced with
                    // the in-memory row holding the new balances; this happens before TSCommit.
                    CyriFen.Utils.SetCache("member_" + datas_index + "_" + member["member_id"], member);
                }
                if (fieldStr2.Length > 0)
                {
                    fieldList2.Add(CyriFen.DBHelper.CreateParameter("member_id", DbType.Int32, member2["member_id"]));
                    tsHelper.ExecuteNonQuery("update db_member set " + fieldStr2.Substring(1) + " where member_id=@member_id", fieldList2.ToArray());
                    CyriFen.Utils.SetCache("member_" + datas_index + "_" + member2["member_id"], member2);
                }

                // Nothing is persisted until this commit; any exception above rolls back all
                // order, coupon and member writes.
                tsHelper.TSCommit();
            }
            catch (Exception ex)
            {
                CyriFen.Log.WriteSysLog(ex.ToString());
                // After the rollback the method returns before any notice is sent.
                tsHelper.TSRollback();
                rm.code = -1;
                rm.msg = "系统错误";
                return rm;
            }

            // 发送消息
            try
            {
                // The SMS signature is the store's store_sign when it is non-empty, and otherwise
                // the company's company_sign.
                string member_sign = company["company_sign"].ToString();
                if (store.Count > 0)
                {
                    if (store["store_sign"].ToString() != "")
                    {
                        member_sign = store["store_sign"].ToString();
                    }
                }

                // 发送短信
                if ((((store_send & (long)SendMode.Out) == (long)SendMode.Out && (member_models & (long)Models.VIP) != (long)Models.VIP && member_openid2 == "") || (store_send & (long)SendMode.Out2) == (long)SendMode.Out2) &&
                    (member_code.Substring(0, 1) == "1" && member_code.Length == 11) && Convert.ToInt32(store["store_smsnumbe"]) > 0)
                {
                    // An SMS goes out when the store has the Out flag and the member is neither
                    // VIP nor bound to openid2, or when the store has Out2. The member_code must
                    // also be 11 characters starting with 1, and store_smsnumbe must be above 0.
                    // The text gives the principal, the gift money when positive, and the new
                    // total balance.
                    string message = "尊敬的会员，您的会员转入已撤销本金" + order_moneys.ToString("F2") + 
                        (order_moneysongs > 0 ? "，撤销赠送" + order_moneysongs.ToString("F2") : "") + 
                        "，余额" + (Convert.ToDecimal(dbData["order_moneyy"]) + Convert.ToDecimal(dbData["order_moneysongy"])).ToString("F2");
                    if (store_sendmsg != "")
                    {
                        message += "，" + store_sendmsg;
                    }
                    // The SMS goes to the first member's code with the chosen signature.
                    Sms.SmsSend.SmsYuDingSend(datas_index, member_company, store_id, member_id,
                        member_code, member_sign, message, 1);
                }

                // 发送微信
                if (((store_send & (long)SendMode.Out) == (long)SendMode.Out || (store_send & (long)SendMode.OutWeixin) == (long)SendMode.OutWeixin) && ((member_models & (long)Models.VIP) == (long)Models.VIP || member_openid2 != ""))
                {
                    // A WeChat notice needs store flag Out or OutWeixin and a VIP member or one
                    // with openid2. The template notice through the store's second app is used
                    // when openid2 and all three store settings are set; otherwise VIP members get
                    // sendBack on member_openid.
                    if (member_openid2 != "" && store_model != "" && store_appid != "" && store_secret != "")
                    {
                        WXMessageBLL.sendOrder(member_company, store_id, member_openid2, "卡合并撤销", (order_moneys + order_moneysongs).ToString("F2"),
                            (Convert.ToDecimal(dbData["order_moneyy"]) + Convert.ToDecimal(dbData["order_moneysongy"])).ToString("F2"),
                            dbData["order_bianhao"].ToString(), store_name, store_appid, store_secret, store_model);
                    }
                    else if ((member_models & (long)Models.VIP) == (long)Models.VIP)
                    {
                        WXMessageBLL.sendBack(member_company, store_id, member_openid, (order_moneys + order_moneysongs).ToString("F2"),
                            "卡合并撤销 余额：" + (Convert.ToDecimal(dbData["order_moneyy"]) + Convert.ToDecimal(dbData["order_moneysongy"])).ToString("F2"),
                            dbData["order_bianhao"].ToString(), store_name);
                    }
                }

                // The same SMS rules apply to the second member, using member_models2,
                // member_openid222 and member_code2, with the same amounts and the second
                // reversal's balance.
                if ((((store_send & (long)SendMode.Out) == (long)SendMode.Out && (member_models2 & (long)Models.VIP) != (long)Models.VIP && member_openid222 == "") || (store_send & (long)SendMode.Out2) == (long)SendMode.Out2) &&
                    (member_code2.Substring(0, 1) == "1" && member_code2.Length == 11) && Convert.ToInt32(store["store_smsnumbe"]) > 0)
                {
                    // The text matches the first member's but says the transfer out was undone.
                    string message = "尊敬的会员，您的会员转出已撤销本金" + order_moneys.ToString("F2") + 
                        (order_moneysongs > 0 ? "，撤销赠送" + order_moneysongs.ToString("F2") : "") + 
                        "，余额" + (Convert.ToDecimal(dbData2["order_moneyy"]) + Convert.ToDecimal(dbData2["order_moneysongy"])).ToString("F2");
                    if (store_sendmsg != "")
                    {
                        message += "，" + store_sendmsg;
                    }
                    Sms.SmsSend.SmsYuDingSend(datas_index, member_company, store_id, member_id2,
                        member_code2, member_sign, message, 1);
                }

                // The same WeChat rules apply to the second member, using member_openid222 for the
                // template notice and member_openid22 for sendBack.
                if (((store_send & (long)SendMode.Out) == (long)SendMode.Out || (store_send & (long)SendMode.OutWeixin) == (long)SendMode.OutWeixin) && ((member_models2 & (long)Models.VIP) == (long)Models.VIP || member_openid222 != ""))
                {
                    if (member_openid222 != "" && store_model != "" && store_appid != "" && store_secret != "")
                    {
                        WXMessageBLL.sendOrder(member_company, store_id, member_openid222, "卡合并撤销", (order_moneys + order_moneysongs).ToString("F2"),
                            (Convert.ToDecimal(dbData2["order_moneyy"]) + Convert.ToDecimal(dbData2["order_moneysongy"])).ToString("F2"),
                            dbData2["order_bianhao"].ToString(), store_name, store_appid, store_secret, store_model);
                    }
                    else if ((member_models2 & (long)Models.VIP) == (long)Models.VIP)
                    {
                        WXMessageBLL.sendBack(member_company, store_id, member_openid22, (order_moneys + order_moneysongs).ToString("F2"),
                            "卡合并撤销 余额：" + (Convert.ToDecimal(dbData2["order_moneyy"]) + Convert.ToDecimal(dbData2["order_moneysongy"])).ToString("F2"),
                            dbData2["order_bianhao"].ToString(), store_name);
                    }
                }
            }
            catch (Exception ex)
            {
                // Notice failures are only logged, since the undo is already committed and the
                // method still reports success. An exception, such as Substring on an empty
                // member_code, skips every notice after it.
                CyriFen.Log.WriteSysLog(ex.ToString());
            }

            // 返回数据
            string join = "db_order with (nolock) left join db_company with (nolock) on company_id=order_company left join db_member with (nolock) on member_id=order_member left join db_store with (nolock) on db_store.store_id=order_store left join db_login with (nolock) on login_id=order_login left join db_person with (nolock) on person_id=order_person";
            // The join adds company, member, store, login and person columns; with (nolock) reads
            // these rows without waiting on locks.
            string fields = "order_id,order_type,order_company,order_store,order_member,order_statu,order_adddate,order_money,order_xjf,order_xjtype,order_juanf,order_juanfstr,order_moneyf,order_moneysongf,order_pointf,order_moneys,order_moneysongs,order_points,order_moneyy,order_moneysongy,order_pointy,order_fapiao,order_kaipiao,order_fapiaoy,order_isafter,order_memo,order_bianhao,member_name,member_code,member_sex,member_face,db_store.store_name,db_store.store_address,db_store.store_tel,company_pinpai,login_name,person_name";
            
            // Both lookups use the keys returned by Insert, so data is the first member's reversal
            // and data2 the second's.
            rm.data = CyriFen.DALHelp.SelectKey(datas_index, "order_id", dbData["order_id"].ToString(), join, fields);
            rm.data2 = CyriFen.DALHelp.SelectKey(datas_index, "order_id", dbData2["order_id"].ToString(), join, fields);
            // Success is set only here, after the commit; notice errors do not change it.
            rm.code = 0;
            rm.msg = "操作成功";
            return rm;
        }
    }
}
