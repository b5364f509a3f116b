/*
 * Turns coupon rule rows from db_acjuan, joined to db_juan, into per-coupon stock records and a
 * short summary of the first row. CreateJuanstockInfo selects rows by rule id and only returns the
 * built records; JuansInsert selects rows by goods id, checks the session and the member, writes
 * each record through JuanStockInsert inside one TSHelper transaction, raises the member's coupon
 * count, then tries WeChat and SMS notices. When the caller supplies its own TSHelper, commit and
 * the member cache update are left to that caller. Both methods pick dates the same way: fixed
 * dates on the row win, otherwise start is today plus a delay and end is start plus a day count
 * minus one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Web.SessionState;
using System.Web.Script.Serialization;
using System.Web.Security;
using System.Security.Cryptography;
using System.Security.Policy;
using CyriFen;
using SqlDao;
using Weixin;
using Sms;

namespace BLL
{
    /// <summary>
    ///来款业务逻辑
    /// </summary>
    public partial class OrderBLL
    {


        /// <summary>
        /// Builds stock records for the rules of one rule id without writing them; company_id and
        /// active_id are stamped on every record. Returns code 0 even with no rows, giving an empty
        /// list and empty keyword strings.
        /// </summary>
        public static ReturnModel CreateJuanstockInfo(int datas_index, String company_id, String active_id, String rule_id)
        {

            ReturnModel rm = new ReturnModel();
            List<Dictionary<String, Object>> datalist = new List<Dictionary<String, Object>>();
            string juan_name="";
            string juan_enddate = "";

            // Ordering by acjuan_id fixes which row is first, and only the first row feeds the
            // summary built below.
            string sql = "select acjuan_juan,acjuan_numbermember,acjuan_tian,acjuan_tianyanhou,acjuan_stores,acjuan_memo,acjuan_startdate,acjuan_enddate,juan_name,juan_moneyif from db_acjuan With (nolock) left join db_juan on juan_id=acjuan_juan where acjuan_rule=@acjuan_rule order by acjuan_id";
            Dictionary<String, Object> pDic = new Dictionary<String, Object>();
            pDic.Add("acjuan_rule", rule_id);
            List<Dictionary<String, Object>> auth_list = DALHelp.Selects(datas_index, sql, DBHelper.CreateParameters(pDic));

            int i = 0;
            foreach (Dictionary<String, Object> dic in auth_list)
            {
                i++;
                Dictionary<String, Object> info = new Dictionary<String, Object>();
                info["juanstock_company"] = company_id;
                info["juanstock_active"] = active_id;
                info["juanstock_juan"] = dic["acjuan_juan"];
                info["juanstock_stores"] = dic["acjuan_stores"];
                // A start date whose string form is empty counts as unset.
                if (dic["acjuan_startdate"].ToString() != "")
                {
                    info["juanstock_startdate"] = dic["acjuan_startdate"];
                }
                else
                {
                    // With no fixed start date, the start is today plus acjuan_tianyanhou days, so
                    // a delay of 3 starts three days from now; a value that doesn't fit Int16
                    // throws.
                    info["juanstock_startdate"] = DateTime.Now.AddDays(Convert.ToInt16(dic["acjuan_tianyanhou"])).ToString("yyyy-MM-dd");
                }
                if (dic["acjuan_enddate"].ToString() != "")
                {
                    info["juanstock_enddate"] = dic["acjuan_enddate"];
                }
                else
                {
                    // The end is inclusive of the start day: with acjuan_tian of 7 and a start on
                    // the 1st, the end is the 7th.
                    info["juanstock_enddate"] = Convert.ToDateTime(info["juanstock_startdate"]).AddDays(Convert.ToInt16(dic["acjuan_tian"]) - 1).ToString("yyyy-MM-dd");
                }
                
                info["juanstock_memo"] = dic["acjuan_memo"];
                info["juanstock_number"] = Convert.ToInt16(dic["acjuan_numbermember"]);
                


                datalist.Add(info);
                // Only the first row builds the summary name and end date; the later rows just add
                // records.
                if (i == 1)
                {
                    // A coupon named X with 2 per member and more than one row gives "X2张等"; a
                    // single row drops the trailing "等".
                    juan_name = dic["juan_name"].ToString() + info["juanstock_number"].ToString() + "张" + (auth_list.Count > 1 ? "等" : "");
                    juan_enddate = info["juanstock_enddate"].ToString();
                    // Names over 20 characters keep the first 18 plus "..", so the result is
                    // exactly 20 characters.
                    if (juan_name.Length > 20)
                    {
                        juan_name = juan_name.Substring(0, 18) + "..";
                    }
                }
            }
            // keyword1 and keyword2 carry the summary name and first end date, the same pair
            // JuansInsert uses in its WeChat notice.
            Dictionary<String, Object> SendDataList = new Dictionary<String, Object>();
            SendDataList["keyword1"] = juan_name;
            SendDataList["keyword2"] = juan_enddate;
            rm.list = datalist;
            rm.data = SendDataList;
            rm.code = 0;
            return rm;
        }


        /// <summary>
        /// info must hold juanstock_member, juanstock_goods, juanstock_company, juanstock_store,
        /// juanstock_login and juanstock_memo2; number and juanstock_mallitem are optional. An
        /// empty sessionid skips the authorization check. Passing tspara joins the caller's
        /// transaction, and that caller must then commit.
        /// </summary>
        public static ReturnModel JuansInsert(int datas_index, Dictionary<String, Object> info, String sessionid, TSHelper tspara = null)
        {
            ReturnModel rm = new ReturnModel();          
            Dictionary<String, Object> user = new Dictionary<String, Object>();
            if (sessionid != "")
            {
                BLLBase bll = new BLLBase(datas_index);
                // An authorization failure is returned unchanged, before any data is read.
                rm = bll.CheckUserAuthorization(sessionid);
                user = bll.loginInfo;
                if (rm.code != 0)
                {
                    return rm;
                }
            }    
            #region 取会员原始信息
            //取操作信息
            Dictionary<String, Object> M_User = MemberDao.MemberLoginById(datas_index, info["juanstock_member"].ToString(), true);
            // An empty member dictionary means no such member, and member_isok of 0 means frozen;
            // both stop with code -1 before anything is written.
            if (M_User.Count == 0)
            {
                rm.code = -1;
                rm.msg = "会员不存在，操作失败";
                return rm;
            }
            else if (Convert.ToInt16(M_User["member_isok"]) == 0)
            {
                rm.code = -1;
                rm.msg = "会员已冻结，操作失败";
                return rm;
            }
            #endregion

            // The goods notice flags and SMS text are read now but used only after the coupons are
            // stored.
            Dictionary<string, object> goods = BLLHelp.SelectKey(datas_index, "goods_id", info["juanstock_goods"], "db_goods with (nolock)", "goods_smsmemo,goods_sendwx,goods_sendsms,goods_sendauto");
            
            // Rows are ordered by acjuan_order descending, so the row with the highest order value
            // supplies the summary name and end date.
            String sql = "select acjuan_juan,acjuan_numbermember,acjuan_tian,acjuan_tianyanhou,acjuan_stores,acjuan_memo,acjuan_startdate,acjuan_enddate,juan_name,juan_moneyif from db_acjuan with (nolock) left join db_juan with (nolock) on juan_id=acjuan_juan where acjuan_goods=@acjuan_goods order by acjuan_order desc";
            List<IDbDataParameter> paras = new List<IDbDataParameter> {
                         DBHelper.CreateParameter("acjuan_goods", DbType.Int32,info["juanstock_goods"])};

            List<Dictionary<String, Object>> auth_list = DALHelp.Selects(datas_index, sql, paras.ToArray());
            List<Dictionary<string, object>> juani_list = new List<Dictionary<string, object>>();

            string juan_name = "";
            string juan_enddate = "";


            //门店倍数
            int manysore = info.ContainsKey("number") ? Convert.ToInt32(info["number"]) : 1;
            // numbers totals the coupon count across all rows and is later added to the member's
            // coupon count.
            int numbers = 0;
            int k = 0;
            foreach (Dictionary<String, Object> dic in auth_list)
            {
                k++;
                Dictionary<String, Object> juani = new Dictionary<String, Object>();
                juani["juanstock_company"] = info["juanstock_company"];
                juani["juanstock_store"] = info["juanstock_store"];
                juani["juanstock_member"] = info["juanstock_member"];
                juani["juanstock_active"] = 0;
                if (info.ContainsKey("juanstock_mallitem"))
                {
                    juani["juanstock_mallitem"] = info["juanstock_mallitem"];
                }
                juani["juanstock_goods"] = info["juanstock_goods"];
                juani["juanstock_login"] = info["juanstock_login"];
                juani["juanstock_memo2"] = info["juanstock_memo2"];
                juani["juanstock_juan"] = dic["acjuan_juan"];
                juani["juanstock_stores"] = dic["acjuan_stores"];
                if (dic["acjuan_startdate"].ToString() != "")
                {
                    juani["juanstock_startdate"] = dic["acjuan_startdate"];
                }
                else
                {
                    juani["juanstock_startdate"] = DateTime.Now.AddDays(Convert.ToInt16(dic["acjuan_tianyanhou"])).ToString("yyyy-MM-dd");
                }
                if (dic["acjuan_enddate"].ToString() != "")
                {
                    juani["juanstock_enddate"] = dic["acjuan_enddate"];
                }
                else
                {
                    juani["juanstock_enddate"] = Convert.ToDateTime(juani["juanstock_startdate"]).AddDays(Convert.ToInt16(dic["acjuan_tian"])-1).ToString("yyyy-MM-dd");
                }
                juani["juanstock_memo"] = dic["acjuan_memo"];
                // The per-member count is scaled by the optional multiplier: acjuan_numbermember 2
                // with number 3 stores 6.
                juani["juanstock_number"] = Convert.ToInt16(dic["acjuan_numbermember"]) * manysore;
                numbers += Convert.ToInt16(juani["juanstock_number"]);
                juani_list.Add(juani);

                if (k == 1)
                {
                    juan_name = dic["juan_name"].ToString() + juani["juanstock_number"].ToString() + "张" + (auth_list.Count > 1 ? "等" : "");
                    juan_enddate = juani["juanstock_enddate"].ToString();
                    if (juan_name.Length > 20)
                    {
                        juan_name = juan_name.Substring(0, 18) + "..";
                    }
                }

            }



            // Goods with no coupon rules report success without opening a transaction, writing
            // rows or sending notices.
            if (juani_list.Count == 0)
            {
                rm.code = 0;
                rm.msg = "操作成功";
                return rm;
            } else {
                TSHelper tsh;
                if (tspara == null)
                {
                    // With no caller transaction a new one is created here, so this method owns
                    // its commit and rollback.
                    tsh = new TSHelper(datas_index);
                }
                else
                {
                    tsh = tspara;
                }
                try
                {
                  
                    //写入优惠券
                    foreach (Dictionary<string, object> juani in juani_list)
                    {
                        // Each record goes through JuanStockInsert on the same transaction; the
                        // first failure rolls back, even on a caller-supplied transaction, and
                        // returns that failure.
                        rm = JuanStockInsert(datas_index, juani, 0, 0, "",tsh);
                        if (rm.code != 0)
                        {
                            tsh.TSRollback();
                            return rm;
                        }

                    }
                    //更改会员优惠券数量
                    tsh.ExecuteNonQuery("update db_member set member_juannumber=member_juannumber+@member_juannumber where member_id=@member_id",
                    new IDbDataParameter[]{
                                    DBHelper.CreateParameter("member_id", DbType.Int32, M_User["member_id"]),
                                    DBHelper.CreateParameter("member_juannumber", DbType.Int16, numbers),}
                    );


                    // Only a transaction created here is committed. The cached member copy is then
                    // updated by adding numbers to the count read before the insert, under the key
                    // member_{datas_index}_{member_id}.
                    if (tspara == null)
                    {
                        tsh.TSCommit();
                        //更新会员缓存
                        M_User["member_juannumber"] = Convert.ToInt32(M_User["member_juannumber"]) + numbers;
                        Utils.SetCache("member_" + datas_index.ToString() + "_" + M_User["member_id"].ToString(), M_User);
                    }

                  
                }
                catch (Exception ex)
                {
                    // Any exception in the write phase is logged, rolls back only a transaction
                    // created here, and returns code -1.
                    Log.WriteSysLog(ex.ToString());
                    if (tspara == null)
                    {
                        tsh.TSRollback();
                    }
                    rm.code = -1;
                    rm.msg = "系统错误";
                    return rm;
                }
                #region 后续操作
                // Notices run after the writes; any exception in them is logged and swallowed, so
                // the call still reports success.
                try
                {
                    string Tellphone = M_User["member_code"].ToString();
                    string MemberOpenid = M_User["member_openid"].ToString();
                    string MemberOpenid2 = M_User["member_openid2"].ToString();
                    // member_models is read into member_isok, and bit 32 of it selects the WeChat
                    // path below.
                    long member_isok = Convert.ToInt64(M_User["member_models"]);
                    string company_id = info["juanstock_company"].ToString();
                    Dictionary<String, Object> gs_C = GestDao.CompanyById(datas_index, company_id,true);
                    string store_id = info["juanstock_store"].ToString();
                    Dictionary<String, Object> st_C = StoreDao.StoreByID(datas_index, store_id,true);
                    // The store's second app id, secret and template model5 are all needed for the
                    // openid2 notice.
                    string appId = st_C["store_appid2"].ToString();
                    string secret = st_C["store_secret2"].ToString();
                    string templateId = st_C["store_model5"].ToString();
                    string store_name = st_C["store_name"].ToString();
                    string store_address = st_C["store_address"].ToString();
                    string goods_smsmemo = goods["goods_smsmemo"].ToString();
                    // Because && binds tighter than ||, WeChat runs when goods_sendwx is 1, or
                    // when goods_sendauto is 1 and the member has bit 32 or a non-empty openid2.
                    if (Convert.ToInt16(goods["goods_sendauto"]) == 1 && ((member_isok & 32) == 32 || MemberOpenid2 != "") || Convert.ToInt16(goods["goods_sendwx"]) == 1  )
                    {

                        // A notice to openid2 is preferred when it and all three store credentials
                        // are set; otherwise a member with bit 32 gets sendJuanWX on member_openid
                        // with the end date.
                        if (MemberOpenid2 != ""&& templateId != ""&& appId != ""&& secret != "")
                        {
                            WXMessageBLL.sendActive(company_id, store_id, MemberOpenid2, "优惠券领取", juan_name, store_name, store_address,appId,secret,templateId);
                        }
                        else if ((member_isok & 32) == 32)
                        {
                            WXMessageBLL.sendJuanWX(company_id, store_id, MemberOpenid, juan_name, juan_enddate, store_name);
                        }
                    }
                    // SMS goes out when auto-send found no WeChat route, or when goods_sendsms is
                    // 1. The store's SMS count must also be positive, the phone must be 11
                    // characters starting with 1, and the goods SMS text must not be empty. With
                    // both sendwx and sendsms set, a member can get both notices.
                    if (((Convert.ToInt16(goods["goods_sendauto"]) == 1 && (member_isok & 32) != 32  && MemberOpenid2 == "" ) || Convert.ToInt16(goods["goods_sendsms"]) == 1) && (Convert.ToInt32(st_C["store_smsnumbe"]) > 0 && Tellphone.Substring(0, 1) == "1" && Tellphone.Length == 11) && goods_smsmemo != "")
                    {
                        // The company signature is the default; a non-empty store signature
                        // replaces it.
                        string Storesign = gs_C["company_sign"].ToString();
                        if (st_C.Count > 0 && st_C["store_sign"].ToString() != "")
                        {
                            Storesign = st_C["store_sign"].ToString();
                        }
                        // The send result is not checked, so a failed SMS does not change the
                        // returned code.
                        bool SmsResult = Sms.SmsSend.SmsJuanSend(datas_index, company_id, store_id, M_User["member_id"].ToString(), Tellphone, Storesign, goods_smsmemo, 1);
                    }


                }
                catch (Exception ex)
                {
                    Log.WriteSysLog(ex.ToString());
                }
                #endregion
                // Success is reported once the coupons are written, whether or not any notice was
                // sent.
                rm.code = 0;
                rm.msg = "操作成功";
                return rm;
            }

        }




    }
}
