/*
 * Handles mobile-side orders for members. MoveSave records a new order and applies its signed
 * balance, gift-money, point and invoice deltas to the member. MoveAfter reverses such an order by
 * inserting a negated counter-order and undoing the same deltas. OrderWhere turns a filter
 * dictionary into a WHERE clause with parameters for order listings. Both write methods follow one
 * path: optional session check, member and store lookup, in-memory calculation of the member's new
 * values while building a comma-prefixed SET fragment and its parameter list, then one TSHelper
 * transaction that writes the order rows and the member row and commits. The class-threshold
 * change MoveSave makes to member_moneybegin is recorded in order_moneybegin, so that MoveAfter
 * can subtract it again.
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
        /// 移动端保存订单
        /// </summary>
        /// <param name="datas_index">数据库索引</param>
        /// <param name="orderInfo">订单参数</param>
        /// <param name="sessionid"></param>
        /// <returns></returns>
        public static ReturnModel MoveSave(int datas_index, Dictionary<string, object> orderInfo, string sessionid)
        {
            // This is returned as-is on every early exit. Code -1 with a message marks failure and
            // code 0 marks success. When a session is checked, the object is replaced by the
            // result of CheckUserAuthorization.
            ReturnModel model = new ReturnModel();

            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            // An empty sessionid skips authorization altogether and leaves loginInfo empty.
            // Otherwise a non-zero code from CheckUserAuthorization is returned to the caller
            // unchanged.
            if (sessionid != "")
            {
                BLLBase bllBase = new BLLBase(datas_index);
                model = bllBase.CheckUserAuthorization(sessionid);
                loginInfo = bllBase.loginInfo;//门店客户登录信息
                if (model.code != 0)
                {
                    return model;
                }
            }


            // The caller must supply member_class2, where "0" means leave the class alone. It is
            // read here and then removed, because orderInfo is later passed whole to the db_order
            // insert.
            string member_class2 = orderInfo["member_class2"].ToString();
            orderInfo.Remove("member_class2");

            // The member is loaded by order_member. An empty dictionary means no such member, and
            // member_isok 0 marks a frozen account. Both cases are rejected before anything is
            // written.
            Dictionary<string, object> member = MemberDao.MemberLoginById(datas_index,
                orderInfo["order_member"].ToString(), true);
            if (member.Count == 0)
            {
                model.code = -1;
                model.msg = "会员不存在，操作失败";
                return model;
            }
            if (Convert.ToInt16(member["member_isok"]) == 0)
            {
                model.code = -1;
                model.msg = "会员已冻结，操作失败";
                return model;
            }

            List<IDbDataParameter> para = new List<IDbDataParameter>();
            String paraupdate = "";

            // store_xjsj from the order's store decides what counts toward the class threshold
            // later on. With value 1 only member_moneycount counts; otherwise member_moneycount
            // plus member_xjfcount counts.
            string store_id = orderInfo["order_store"].ToString();
            Dictionary<string, object> store = StoreDao.StoreByID(datas_index, store_id, true);
            int store_xjsj = Convert.ToInt16(store["store_xjsj"]);

            // These two keys are always overwritten. Every order saved here has type 4, and
            // order_storemember is the member's home store, whatever the caller sent.
            orderInfo["order_type"] = 4;
            orderInfo["order_storemember"] = member["member_store"];


            // Each default below is applied only when the key is missing, so values sent by the
            // caller win. The result is a full column set for the db_order insert, with status 2
            // by default, a fresh order_bianhao, and the current local time as a formatted string
            // in order_adddate.
            if (!orderInfo.ContainsKey("order_bianhao"))
            {
                orderInfo["order_bianhao"] = Utils.CreateID;
            }
            if (!orderInfo.ContainsKey("order_statu"))
            {
                orderInfo["order_statu"] = 2;
            }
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
            if (!orderInfo.ContainsKey("order_xjtype"))//微信，现金
            {
                orderInfo["order_xjtype"] = "";
            }
            if (!orderInfo.ContainsKey("order_juanf"))//卷值
            {
                orderInfo["order_juanf"] = 0;
            }
            if (!orderInfo.ContainsKey("order_juanfid"))//卷值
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

            //处理用户余额信息
            decimal member_moneybegin = Convert.ToDecimal(member["member_moneybegin"]);
            // These are the member's current stored values. The order fields read below are signed
            // deltas that get added to them.
            decimal member_money = Convert.ToDecimal(member["member_money"]);
            decimal member_moneysong = Convert.ToDecimal(member["member_moneysong"]);
            decimal member_point = Convert.ToDecimal(member["member_point"]);


            // These lifetime totals are used only in the class-threshold step further down.
            decimal member_moneycount = Convert.ToDecimal(member["member_moneycount"]);
            decimal member_xjfcount = Convert.ToDecimal(member["member_xjfcount"]);

            // These are signed per-order changes. A positive order_moneys credits the stored
            // balance and a negative one debits it, and the same holds for gift money and points.
            // A non-zero order_kaipiao is added to member_moneypiaoke.
            decimal order_moneys = Convert.ToDecimal(orderInfo["order_moneys"]);
            decimal order_moneysongs = Convert.ToDecimal(orderInfo["order_moneysongs"]);
            decimal order_points = Convert.ToDecimal(orderInfo["order_points"]);
            decimal order_kaipiao = Convert.ToDecimal(orderInfo["order_kaipiao"]);


            // Everything in this try only reads data and builds the update in memory. A thrown
            // exception, such as an unconvertible value or a failed class query, therefore returns
            // 系统错误 before any write has happened.
            try
            {
                // A debit may only go down to zero. With member_money 50 and order_moneys -80, the
                // test 50 < 80 rejects the order, while order_moneys -50 passes and leaves 0. Gift
                // money is checked the same way, points in the next test, and order_kaipiao has no
                // such check.
                if (member_money < -order_moneys || member_moneysong < -order_moneysongs)
                {
                    model.code = -1;
                    model.msg = "余额不足，操作失败";
                    return model;
                }
                if (member_point < -order_points)
                {
                    model.code = -1;
                    model.msg = "积分不足，操作失败";
                    return model;
                }
                // The member dictionary and the SQL fragment change together. The dictionary holds
                // the new totals for the order snapshots and the cache, while the SQL adds the
                // delta to the stored column rather than writing the computed total. Each fragment
                // starts with a comma, which is trimmed before the update runs.
                if (order_moneys != 0 || order_moneysongs != 0)
                {

                    member["member_money"] = Convert.ToDecimal(member["member_money"]) + order_moneys;
                    member["member_moneysong"] = Convert.ToDecimal(member["member_moneysong"]) + order_moneysongs;
                    paraupdate += ",member_money=member_money+@member_money,member_moneysong=member_moneysong+@member_moneysong";
                    para.Add(DBHelper.CreateParameter("member_money", DbType.Decimal, order_moneys));
                    para.Add(DBHelper.CreateParameter("member_moneysong", DbType.Decimal, order_moneysongs));
                }
                if (order_points != 0)
                {
                    member["member_point"] = Convert.ToDecimal(member["member_point"]) + order_points;
                    paraupdate += ",member_point=member_point+@member_points";
                    para.Add(DBHelper.CreateParameter("member_points", DbType.Decimal, order_points));
                }

                if (order_kaipiao != 0)
                {
                    member["member_moneypiaoke"] = Convert.ToDecimal(member["member_moneypiaoke"]) + order_kaipiao;
                    paraupdate += ",member_moneypiaoke=member_moneypiaoke+@order_kaipiao";
                    para.Add(DBHelper.CreateParameter("order_kaipiao", DbType.Decimal, order_kaipiao));
                }


                // These snapshot the member's values after this order and store them on the order
                // row. They come from the in-memory member dictionary, so they already include the
                // deltas just applied.
                orderInfo["order_fapiaoy"] = member["member_moneypiaoke"];
                orderInfo["order_moneyy"] = member["member_money"];
                orderInfo["order_moneysongy"] = member["member_moneysong"];
                orderInfo["order_pointy"] = member["member_point"];
                //处理我级别，

                if (member_class2 != "0")
                {
                    // checkprice is the member's counted spending. With store_xjsj 1 the
                    // member_xjfcount part is left out.
                    decimal checkprice = member_moneycount + member_xjfcount;

                    //根据商家处理消费
                    if (store_xjsj == 1)
                    {
                        //实际零售
                        checkprice = member_moneycount;
                    }


                    // This lists the company's type-2 classes that are not marked absolute,
                    // highest memberclass_money first. Only the row whose id equals member_class2
                    // is used.
                    List<Dictionary<string, object>> memberclass2s = DALHelp.Selects(datas_index,
                        "select memberclass_id,memberclass_money,memberclass_numbe from db_memberclass with (nolock) where memberclass_company=@memberclass_company and memberclass_abso=0 and memberclass_type=2 order by memberclass_money desc,memberclass_numbe desc",
                        new IDbDataParameter[] { DBHelper.CreateParameter("memberclass_company", DbType.Int32, orderInfo["order_company"]) });
                    for (int i = 0; i < memberclass2s.Count; i++)
                    {
                        if (memberclass2s[i]["memberclass_id"].ToString() == member_class2)
                        {
                            // member_moneybegin becomes the gap between the chosen class's
                            // threshold and counted spending, floored at 0. Example: threshold
                            // 1000 with checkprice 985 gives 15, so a member at 0 gets 15 and
                            // order_moneybegin records +15, the amount MoveAfter later subtracts.
                            // A checkprice of 1200 gives -200, which is floored to 0.
                            decimal member_moneybegin2 = Convert.ToDecimal(memberclass2s[i]["memberclass_money"]) - checkprice;//降15元，取消订单恢复15元
                            if (member_moneybegin2 < 0)
                            {
                                member_moneybegin2 = 0;
                            }
                            // When the value is unchanged, nothing is written and order_moneybegin
                            // keeps its default.
                            if (member_moneybegin2 != member_moneybegin)
                            {
                                member["member_moneybegin"] = member_moneybegin2;
                                paraupdate += ",member_moneybegin=@member_moneybegin";
                                para.Add(DBHelper.CreateParameter("member_moneybegin", DbType.Decimal, member_moneybegin2));
                                orderInfo["order_moneybegin"] = member_moneybegin2 - member_moneybegin;
                            }
                            break;
                        }
                    }
                    // The class id is written even when no listed class matched member_class2. In
                    // that case member_moneybegin is left as it was.
                    member["member_class2"] = member_class2;
                    paraupdate += ",member_class2=@member_class2";
                    para.Add(DBHelper.CreateParameter("member_class2", DbType.Int32, member_class2));

                }


            }
            catch (Exception ex)
            {
                // Failures are logged with the full exception text and reported to the caller with
                // a generic message.
                Log.WriteSysLog(ex.ToString());
                model.code = -1;
                model.msg = "系统错误";
                return model;
            }


            // All writes go through one TSHelper transaction: the order insert first, then the
            // member update, then commit. Any exception rolls back both.
            TSHelper tsHelper = new TSHelper(datas_index);
            try
            {
                // The key value returned by the insert is stored back as order_id. It is used
                // below to reload the saved order.
                string order_id = tsHelper.Insert(orderInfo, "db_order", "order_id");
                orderInfo["order_id"] = order_id;
                // paraupdate is empty when the order changes no balance, points, invoice amount or
                // class. In that case db_member is not touched.
                if (paraupdate.Length > 0)
                {
                    // This drops the leading comma, so ",member_point=member_point+@member_points"
                    // becomes "member_point=member_point+@member_points". member_id is appended
                    // last as the WHERE parameter.
                    paraupdate = paraupdate.Substring(1, paraupdate.Length - 1);
                    para.Add(DBHelper.CreateParameter("member_id", DbType.Int32, member["member_id"]));
                    tsHelper.ExecuteNonQuery("update db_member set " + paraupdate + " where member_id=@member_id", para.ToArray());
                    // The cache entry member_{datas_index}_{member_id} is replaced with the
                    // in-memory member dictionary holding the updated values.
                    Utils.SetCache("member_" + datas_index.ToString() + "_" + member["member_id"].ToString(), member);
                }

                tsHelper.TSCommit();
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                tsHelper.TSRollback();
                model.code = -1;
                model.msg = "系统错误";
                return model;
            }
            //取出订单，返回给微信支付界面
            string fromstr= "db_order with (nolock) " +
                "left join db_company with (nolock) on company_id=order_company " +
                "left join db_member with (nolock) on member_id=order_member " +
                "left join db_memberclass as db_memberclass2 with (nolock) on db_memberclass2.memberclass_id=member_class2 " +
                "left join db_store with (nolock) on db_store.store_id=order_store " +
                "left join db_store as db_storemember with (nolock) on db_storemember.store_id=order_storemember " +
                "left join db_login with (nolock) on login_id=order_login "+
                "left join db_person with (nolock) on person_id=order_person";
            // The order is read back with left joins to company, member, the member's class, the
            // order's store, the member's home store (aliased db_storemember), login and person. A
            // missing related row therefore still returns the order, and these columns become
            // model.data.
            string selectstr = "order_id,order_type,order_company,order_store,order_member,order_statu,order_adddate,order_money,order_xjf," +
            "order_xjtype,order_juanf,order_juanfstr,order_moneyf,order_moneysongf,order_pointf,order_moneys,order_moneysongs,order_points,order_moneyy,order_moneysongy," +
            "order_pointy,order_fapiao,order_kaipiao,order_fapiaoy,order_isafter,order_memo,order_bianhao" +
            ",member_name,member_code,member_sex,member_face,db_store.store_name,db_storemember.store_name as store_namemember,db_store.store_address,db_store.store_tel,company_pinpai," +
            "login_name,person_name,db_memberclass2.memberclass_name as memberclass_name2";


            // This is reached only after commit. The reload runs outside the transaction, and
            // model.data holds whatever SelectKey returns for the new id.
            model.data = DALHelp.SelectKey(datas_index, "order_id", orderInfo["order_id"].ToString(), fromstr, selectstr);



            model.code = 0;
            model.msg = "操作成功";
            return model;
        }


        /// <summary>
        /// 撤销订单
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="order_id"></param>
        /// <param name="sessionid"></param>
        /// <returns></returns>
        public static ReturnModel MoveAfter(int datas_index, string order_id, string sessionid)
        {
            ReturnModel model = new ReturnModel();

            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            // This is the same optional session check as in MoveSave. Here loginInfo also supplies
            // order_login for the reversal row; without a session it stays empty and 0 is used.
            if (sessionid != "")
            {
                BLLBase bllBase = new BLLBase(datas_index);
                model = bllBase.CheckUserAuthorization(sessionid);
                loginInfo = bllBase.loginInfo;//门店客户登录信息
                if (model.code != 0)
                {
                    return model;
                }
            }

            // orderinfo2 is the counter-order inserted together with the status change. It is
            // filled field by field below from the original order.
            Dictionary<string, object> orderinfo2 = new Dictionary<string, object>();

            // Only an order in status 2 that is not already reversed (order_isafter 1) can be
            // reversed. The status part is checked again inside the transaction by the conditional
            // update.
            Dictionary<string, object> orderinfo = DALHelp.SelectKey(datas_index, "order_id", order_id, "db_order", "*");
            if (orderinfo.Count == 0)
            {
                model.code = -1;
                model.msg = "订单不存在，操作失败";
                return model;
            }
            if (Convert.ToInt16(orderinfo["order_statu"]) != 2 || Convert.ToInt16(orderinfo["order_isafter"]) == 1)
            {
                model.code = -1;
                model.msg = "当前订单状态不允许撤销，操作失败";
                return model;
            }


            Dictionary<string, object> member = MemberDao.MemberLoginById(datas_index,
                orderinfo["order_member"].ToString(), true);
            if (member.Count == 0)
            {
                model.code = -1;
                model.msg = "会员不存在，操作失败";
                return model;
            }


            List<IDbDataParameter> para = new List<IDbDataParameter>();
            String paraupdate = "";

            string companyid = member["member_company"].ToString();
            Dictionary<string, object> company = GestDao.CompanyById(datas_index, companyid, true);


            // store_xjsj selects the spending total as in MoveSave. A non-zero store_yicisj blocks
            // the class recalculation below.
            string store_id = orderinfo["order_store"].ToString();
            Dictionary<string, object> store = StoreDao.StoreByID(datas_index, store_id, true);
            int store_xjsj = Convert.ToInt16(store["store_xjsj"]);
            int store_yicisj = Convert.ToInt16(store["store_yicisj"]);


            //处理用户余额信息
            decimal member_moneybegin = Convert.ToDecimal(member["member_moneybegin"]);

            decimal member_money = Convert.ToDecimal(member["member_money"]);
            decimal member_moneysong = Convert.ToDecimal(member["member_moneysong"]);
            decimal member_point = Convert.ToDecimal(member["member_point"]);



            decimal member_moneycount = Convert.ToDecimal(member["member_moneycount"]);
            decimal member_xjfcount = Convert.ToDecimal(member["member_xjfcount"]);


            // These are the deltas MoveSave applied when the order was created. Reversing the
            // order means subtracting each of them from the member's current values.
            decimal order_moneys = Convert.ToDecimal(orderinfo["order_moneys"]);
            decimal order_moneysongs = Convert.ToDecimal(orderinfo["order_moneysongs"]);
            decimal order_points = Convert.ToDecimal(orderinfo["order_points"]);
            decimal order_kaipiao = Convert.ToDecimal(orderinfo["order_kaipiao"]);
            decimal order_moneybegin = Convert.ToDecimal(orderinfo["order_moneybegin"]);


            try
            {


                // Undoing a credit must not take a balance below zero. Example: the order added
                // order_moneys 100 and the member has since spent down to 60, so 60 < 100 rejects
                // the reversal. For an order that debited (negative order_moneys), the subtraction
                // adds the amount back.
                if (member_money < order_moneys || member_moneysong < order_moneysongs)
                {
                    model.code = -1;
                    model.msg = "余额不足，操作失败";
                    return model;
                }
                if (member_point < order_points)
                {
                    model.code = -1;
                    model.msg = "积分不足，操作失败";
                    return model;
                }

                //订单相关会员积分余额调整开始
                if (order_moneys != 0 || order_moneysongs != 0)
                {
                    // This mirrors MoveSave's update with the sign flipped. The dictionary takes
                    // the new totals, and the SQL subtracts the same parameters from the stored
                    // columns.
                    member["member_money"] = Convert.ToDecimal(member["member_money"]) - order_moneys;
                    member["member_moneysong"] = Convert.ToDecimal(member["member_moneysong"]) - order_moneysongs;
                    paraupdate += ",member_money=member_money-@member_money,member_moneysong=member_moneysong-@member_moneysong";
                    para.Add(DBHelper.CreateParameter("member_money", DbType.Decimal, order_moneys));
                    para.Add(DBHelper.CreateParameter("member_moneysong", DbType.Decimal, order_moneysongs));
                }
                if (order_points != 0)
                {
                    member["member_point"] = Convert.ToDecimal(member["member_point"]) - order_points;
                    paraupdate += ",member_point=member_point-@member_points";
                    para.Add(DBHelper.CreateParameter("member_points", DbType.Decimal, order_points));
                }
                if (order_kaipiao != 0)
                {
                    member["member_moneypiaoke"] = Convert.ToDecimal(member["member_moneypiaoke"]) - order_kaipiao;
                    paraupdate += ",member_moneypiaoke=member_moneypiaoke-@order_kaipiao";
                    para.Add(DBHelper.CreateParameter("order_kaipiao", DbType.Decimal, order_kaipiao));
                }
                //订单相关会员积分余额调整结束

                orderinfo2["order_fapiaoy"] = member["member_moneypiaoke"];
                // These are the member's values after the reversal, recorded on the counter-order
                // the same way MoveSave records them on the original.
                orderinfo2["order_moneyy"] = member["member_money"];
                orderinfo2["order_moneysongy"] = member["member_moneysong"];
                orderinfo2["order_pointy"] = member["member_point"];

                // The counter-order carries status 3 and order_isafter 1, so it can never itself
                // pass the reversal check. order_idfrom links it to the original order.
                orderinfo2["order_type"] = 4;
                orderinfo2["order_isafter"] = 1;
                orderinfo2["order_statu"] = 3;
                orderinfo2["order_company"] = orderinfo["order_company"];
                orderinfo2["order_store"] = orderinfo["order_store"];
                orderinfo2["order_member"] = orderinfo["order_member"];
                orderinfo2["order_storemember"] = orderinfo["order_storemember"];
                // Amount columns are negated, so summing an order and its reversal gives zero for
                // each of them. Identifiers, payment type and coupon references are copied
                // unchanged.
                orderinfo2["order_money"] = -Convert.ToDecimal(orderinfo["order_money"]);
                orderinfo2["order_moneyf"] = -Convert.ToDecimal(orderinfo["order_moneyf"]);
                orderinfo2["order_moneysongf"] = -Convert.ToDecimal(orderinfo["order_moneysongf"]);
                orderinfo2["order_pointf"] = -Convert.ToDecimal(orderinfo["order_pointf"]);
                orderinfo2["order_xjf"] = -Convert.ToDecimal(orderinfo["order_xjf"]);
                orderinfo2["order_xjtype"] = orderinfo["order_xjtype"];
                orderinfo2["order_juanf"] = -Convert.ToDecimal(orderinfo["order_juanf"]);
                orderinfo2["order_juanfid"] = orderinfo["order_juanfid"];
                orderinfo2["order_juanfstr"] = orderinfo["order_juanfstr"];
                orderinfo2["order_moneys"] = -Convert.ToDecimal(orderinfo["order_moneys"]);
                orderinfo2["order_moneysongs"] = -Convert.ToDecimal(orderinfo["order_moneysongs"]);
                orderinfo2["order_points"] = -Convert.ToDecimal(orderinfo["order_points"]);
                // The counter-order gets its own timestamp and a new order_bianhao rather than the
                // original's.
                orderinfo2["order_adddate"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                orderinfo2["order_idfrom"] = orderinfo["order_id"];
                orderinfo2["order_tiao"] = orderinfo["order_tiao"];
                orderinfo2["order_memo"] = "";
                orderinfo2["order_person"] = orderinfo["order_person"];
                // loginInfo is empty when sessionid was empty, which gives 0.
                orderinfo2["order_login"] = loginInfo.Count > 0 ? loginInfo["login_id"] : 0;
                orderinfo2["order_fapiao"] = -Convert.ToDecimal(orderinfo["order_fapiao"]);
                orderinfo2["order_kaipiao"] = -Convert.ToDecimal(orderinfo["order_kaipiao"]);
                orderinfo2["order_isfirstmoney"] = orderinfo["order_isfirstmoney"];
                orderinfo2["order_ticheng"] = -Convert.ToDecimal(orderinfo["order_ticheng"]);
                orderinfo2["order_member_hebing"] = orderinfo["order_member_hebing"];
                orderinfo2["order_moneybegin"] = -Convert.ToDecimal(orderinfo["order_moneybegin"]);
                orderinfo2["order_bianhao"] = Utils.CreateID;
                orderinfo2["order_isline"] = orderinfo["order_isline"];
                orderinfo2["order_xjflg"] = orderinfo["order_xjflg"];
                orderinfo2["order_xjparent"] = orderinfo["order_xjparent"];

                //处理我级别，
                if (order_moneybegin != 0)
                {
                    // This subtracts what the original order added to member_moneybegin, floored
                    // at 0. Example: the order recorded +15 and the member now holds 15, giving 0.
                    // If the member holds only 10, then 10 - 15 = -5 becomes 0.
                    member_moneybegin = member_moneybegin - order_moneybegin;//降15元，取消订单恢复15元
                    if (member_moneybegin < 0)
                    {
                        member_moneybegin = 0;
                    }
                    member["member_moneybegin"] = member_moneybegin;
                    paraupdate += ",member_moneybegin=@member_moneybegin";
                    para.Add(DBHelper.CreateParameter("member_moneybegin", DbType.Decimal, member_moneybegin));


                    //重新计算级别
                    short memberclass_abso2 = 0;
                    // The class is recalculated only when three things hold: the member's current
                    // type-2 class is not marked absolute (memberclass_abso2, with DBNull treated
                    // as 0), member_abso is 0, and the order's store has store_yicisj 0. Otherwise
                    // member_class2 stays as it is.
                    if (member["memberclass_abso2"] != DBNull.Value)
                    {
                        memberclass_abso2 = Convert.ToInt16(member["memberclass_abso2"]);
                    }
                    short member_abso = Convert.ToInt16(member["member_abso"]);
                    if (memberclass_abso2 == 0 && member_abso == 0 && store_yicisj == 0)
                    {
                        // checkprice2 adds the updated member_moneybegin to the counted spending.
                        // member_xjfcount is left out when store_xjsj is 1.
                        decimal checkprice2 = member_moneycount + member_xjfcount + member_moneybegin;
                        //根据商家处理消费
                        if (store_xjsj == 1)
                        {
                            //实际零售
                            checkprice2 = member_moneycount + member_moneybegin;
                        }

                        // The list is sorted by memberclass_money descending, so the first class
                        // whose threshold is at or below checkprice2 is the highest one reached.
                        // Example: thresholds 3000, 1000 and 500 with checkprice2 1200 select the
                        // 1000 class.
                        List<Dictionary<string, object>> memberclass2s = DALHelp.Selects(datas_index,
                            "select memberclass_id,memberclass_money,memberclass_numbe from db_memberclass with (nolock) where memberclass_company=@memberclass_company and memberclass_abso=0 and memberclass_type=2 order by memberclass_money desc,memberclass_numbe desc",
                            new IDbDataParameter[] { DBHelper.CreateParameter("memberclass_company", DbType.Int32, orderinfo["order_company"]) });
                        bool isok = false;
                        for (int i = 0; i < memberclass2s.Count; i++)
                        {
                            if (Convert.ToDecimal(memberclass2s[i]["memberclass_money"]) <= checkprice2)
                            {
                                isok = true;
                                member["member_class2"] = memberclass2s[i]["memberclass_id"];
                                paraupdate += ",member_class2=@member_class2";
                                para.Add(DBHelper.CreateParameter("member_class2", DbType.Int32, memberclass2s[i]["memberclass_id"]));
                                break;
                            }
                        }
                        // When no threshold is reached, the member's class becomes 0. It is
                        // written as a literal, without a parameter.
                        if (!isok)
                        {
                            member["member_class2"] = 0;
                            paraupdate += ",member_class2=0";
                        }

                    }




                }


            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                model.code = -1;
                model.msg = "系统错误";
                return model;
            }


            // This uses the same transaction shape as MoveSave, with the status change as the
            // first statement.
            TSHelper tsHelper = new TSHelper(datas_index);
            try
            {
                // The order_statu=2 condition makes this update the deciding check. If the order
                // is no longer in status 2 when the update runs, it affects 0 rows. The
                // transaction is then rolled back, the cached member entry is set to null, and the
                // same message as the earlier check is returned.
                if (tsHelper.ExecuteNonQuery("update db_order set order_statu=3 where order_id=@order_id and order_statu=2", DBHelper.CreateParameter("order_id", DbType.Int32, order_id)) == 0)
                {
                    tsHelper.TSRollback();
                    Utils.SetCache("member_" + datas_index.ToString() + "_" + member["member_id"].ToString(), null);
                    model.code = -1;
                    model.msg = "当前订单状态不允许撤销，操作失败";
                    return model;
                }
                // The counter-order is inserted only after the status change succeeded. Its
                // generated id is not kept.
                tsHelper.Insert(orderinfo2, "db_order");


                if (paraupdate.Length > 0)
                {
                    para.Add(DBHelper.CreateParameter("member_id", DbType.Int32, member["member_id"]));
                    // The leading comma is trimmed as in MoveSave. The cache receives the
                    // in-memory member only after this update has run.
                    tsHelper.ExecuteNonQuery("update db_member set " + paraupdate.Substring(1, paraupdate.Length - 1) + " where member_id=@member_id", para.ToArray());
                    Utils.SetCache("member_" + datas_index.ToString() + "_" + member["member_id"].ToString(), member);
                }

                tsHelper.TSCommit();
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                tsHelper.TSRollback();
                // On any failure the rollback is paired with setting the cached member to null.
                // This way the cache does not keep values written by an update that was undone.
                Utils.SetCache("member_" + datas_index.ToString() + "_" + member["member_id"].ToString(), null);
                model.code = -1;
                model.msg = "系统错误";
                return model;
            }


            // Unlike MoveSave, no order data is returned on success.
            model.code = 0;
            model.msg = "操作成功";
            return model;
        }


        /// <summary>
        /// 获取订单列表sql前缀
        /// </summary>
        /// <param name="whereObj"></param>
        /// <returns></returns>
        public static WhereModel OrderWhere(Dictionary<string, object> whereObj)
        {
            // The clause is built by appending " and cond" fragments and collecting the matching
            // named parameters in whereModel.para. An empty-string value counts as absent for
            // every filter.
            WhereModel whereModel = new WhereModel();
            StringBuilder sbrWhere = new StringBuilder();
            bool havelist = false;
            string datefield = "order_adddate";
            // A custom datefield is spliced into the SQL text only if it looks like a plain
            // identifier, optionally dotted, such as db_order.order_adddate. Anything else keeps
            // order_adddate.
            if (whereObj.ContainsKey("datefield") && whereObj["datefield"].ToString() != ""
                && Regex.IsMatch(whereObj["datefield"].ToString(), @"^[A-Za-z_][A-Za-z0-9_\.]*$"))
            {
                datefield = whereObj["datefield"].ToString();
            }
            // startdate and enddate are both inclusive bounds on the chosen date column. They are
            // passed as DateTime parameters.
            if (whereObj.ContainsKey("startdate") && whereObj["startdate"].ToString() != "")
            {
                sbrWhere.Append(" and " + datefield + ">=@startdate");
                whereModel.para.Add(DBHelper.CreateParameter("startdate", DbType.DateTime, whereObj["startdate"]));
            }
            if (whereObj.ContainsKey("enddate") && whereObj["enddate"].ToString() != "")
            {
                sbrWhere.Append(" and " + datefield + "<=@enddate");
                whereModel.para.Add(DBHelper.CreateParameter("enddate", DbType.DateTime, whereObj["enddate"]));
            }
            // A non-empty keyword requires a keyfield key in whereObj. A keyfield that is not a
            // plain identifier produces 1=2, so the query returns no rows rather than ignoring the
            // keyword.
            if (whereObj.ContainsKey("keyword") && whereObj["keyword"].ToString() != "")
            {
                string keyfield = whereObj["keyfield"].ToString();
                if (Regex.IsMatch(keyfield, @"^[A-Za-z_][A-Za-z0-9_\.]*$"))
                {
                    sbrWhere.Append(" and " + keyfield + "=@keyword");
                    whereModel.para.Add(DBHelper.CreateParameter("keyword", DbType.String, whereObj["keyword"]));
                }
                else
                {
                    sbrWhere.Append(" and 1=2");
                }
            }
            // havelist is set only by the member, company, store and member-store filters. At
            // least one of them must be given, or the clause gets 1=2 at the end.
            if (whereObj.ContainsKey("order_member") && whereObj["order_member"].ToString() != "")
            {
                sbrWhere.Append(" and order_member=@order_member");
                whereModel.para.Add(DBHelper.CreateParameter("order_member", DbType.Int32, whereObj["order_member"]));
                havelist = true;
            }
            if (whereObj.ContainsKey("order_type") && whereObj["order_type"].ToString() != "")
            {
                sbrWhere.Append(" and order_type=@order_type");
                whereModel.para.Add(DBHelper.CreateParameter("order_type", DbType.Int16, whereObj["order_type"]));
            }
            if (whereObj.ContainsKey("order_company") && whereObj["order_company"].ToString() != "")
            {
                sbrWhere.Append(" and order_company=@order_company");
                whereModel.para.Add(DBHelper.CreateParameter("order_company", DbType.Int32, whereObj["order_company"]));
                havelist = true;
            }
            if (whereObj.ContainsKey("company_jt") && whereObj["company_jt"].ToString() != "")
            {
                sbrWhere.Append(" and company_jt=@company_jt");
                whereModel.para.Add(DBHelper.CreateParameter("company_jt", DbType.Int32, whereObj["company_jt"]));
            }

            if (whereObj.ContainsKey("order_store") && whereObj["order_store"].ToString() != "")
            {
                // "self" and "noself" compare the order's store with the member store recorded on
                // the order, without a parameter. "self" keeps orders placed at the member's own
                // store and "noself" keeps the rest. Any other value is treated as an Int32 store
                // id.
                if (whereObj["order_store"].ToString() == "self")
                {
                    sbrWhere.Append(" and order_store=order_storemember");
                }
                else if (whereObj["order_store"].ToString() == "noself")
                {
                    sbrWhere.Append(" and order_store<>order_storemember");
                }
                else
                {
                    sbrWhere.Append(" and order_store=@order_store");
                    whereModel.para.Add(DBHelper.CreateParameter("order_store", DbType.Int32, whereObj["order_store"]));
                }
                havelist = true;
            }
            if (whereObj.ContainsKey("order_storemember") && whereObj["order_storemember"].ToString() != "")
            {
                // order_storemember accepts the same three forms. If both store keys are given,
                // both conditions are appended.
                if (whereObj["order_storemember"].ToString() == "self")
                {
                    sbrWhere.Append(" and order_store=order_storemember");
                }
                else if (whereObj["order_storemember"].ToString() == "noself")
                {
                    sbrWhere.Append(" and order_store<>order_storemember");
                }
                else
                {
                    sbrWhere.Append(" and order_storemember=@order_storemember");
                    whereModel.para.Add(DBHelper.CreateParameter("order_storemember", DbType.Int32, whereObj["order_storemember"]));
                }
                havelist = true;
            }
            if (whereObj.ContainsKey("order_login") && whereObj["order_login"].ToString() != "")
            {
                sbrWhere.Append(" and order_login=@order_login");
                whereModel.para.Add(DBHelper.CreateParameter("order_login", DbType.Int32, whereObj["order_login"]));
            }
            if (whereObj.ContainsKey("order_person") && whereObj["order_person"].ToString() != "")
            {
                sbrWhere.Append(" and order_person=@order_person");
                whereModel.para.Add(DBHelper.CreateParameter("order_person", DbType.Int32, whereObj["order_person"]));
            }
            // There are three cases here. A missing or empty order_xjtype adds order_xjflg>=0,
            // "no" adds no condition at all, and any other value filters by that type.
            if (whereObj.ContainsKey("order_xjtype") && whereObj["order_xjtype"].ToString() != "")
            {
                if (whereObj["order_xjtype"].ToString() != "no")
                {
                    sbrWhere.Append(" and order_xjtype=@order_xjtype");
                    whereModel.para.Add(DBHelper.CreateParameter("order_xjtype", DbType.String, whereObj["order_xjtype"]));
                }
            }
            else
            {
                sbrWhere.Append(" and order_xjflg>=0");
            }



            if (whereObj.ContainsKey("order_statu") && whereObj["order_statu"].ToString() != "")
            {
                sbrWhere.Append(" and order_statu=@order_statu");
                whereModel.para.Add(DBHelper.CreateParameter("order_statu", DbType.Int16, whereObj["order_statu"]));
            }
            if (whereObj.ContainsKey("order_isafter") && whereObj["order_isafter"].ToString() != "")
            {
                sbrWhere.Append(" and order_isafter=@order_isafter");
                whereModel.para.Add(DBHelper.CreateParameter("order_isafter", DbType.Int16, whereObj["order_isafter"]));
            }
            if (whereObj.ContainsKey("order_tiao") && whereObj["order_tiao"].ToString() != "")
            {
                sbrWhere.Append(" and order_tiao=@order_tiao");
                whereModel.para.Add(DBHelper.CreateParameter("order_tiao", DbType.Int16, whereObj["order_tiao"]));
            }
            // A listing with none of the scoping filters matches nothing rather than returning
            // every order.
            if (!havelist)
            {
                sbrWhere.Append(" and 1=2");
            }

            // This turns the leading " and" into "where". Removing the first four characters of "
            // and order_type=@order_type" leaves " order_type=@order_type", and inserting "where"
            // gives "where order_type=@order_type".
            if (sbrWhere.Length > 5)
            {
                sbrWhere.Remove(0, 4);
                sbrWhere.Insert(0, "where");
            }
            whereModel.where = sbrWhere.ToString();
            return whereModel;
        }




    }

}
