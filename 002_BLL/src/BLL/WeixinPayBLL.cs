/*
 * Builds WeChat Pay requests for a multi-tenant system and also handles refunds, profit sharing,
 * receiver registration, payment-code collection and transfers. Each public method reads merchant
 * credentials from a company row and from the global config row. It then chooses between
 * direct-merchant mode and service-provider mode, where the platform's config credentials sign the
 * request and the company is sent as sub-merchant, and passes the call to the WeixinPay library.
 * Results come back in a ReturnModel: code 0 means success, and msg holds either the error text or
 * a short result. Every DAO and SQL call uses datas_index to pick its database connection.
 * MicroPaySubmit relies on Query to poll an order while the first scan is still pending.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web;
using CyriFen;
using SqlDao;
using WeixinPay;
using WeixinPay.Domain;
using WeixinPay.Lib;

namespace BLL
{
    /// <summary>
    /// Static methods only; calls share nothing except the database and the certificate files under
    /// Upload\cert.
    /// </summary>
    public class WeixinPayBLL
    {
        /// <summary>
        /// Creates a NATIVE (QR-code) order for a recharge tier and returns the built package
        /// string in attr. On any exception it logs the package text built so far under Temp\WXPay
        /// and returns a generic system error.
        /// </summary>
        public static ReturnModel NativeBuildPay(int datas_index, string product_id, string company_id, string store_id, string login_id, decimal moneyf, string ConnectionId)
        {
            ReturnModel returnModel = new ReturnModel();
            string text = "";
            try
            {
                Dictionary<string, object> dictionary = new Dictionary<string, object>();
                // product_id is the tier's smsrule_id. An empty result means the tier is unknown,
                // so the method stops before reading any credentials.
                dictionary = DALHelp.SelectOne(datas_index, "select * from db_smsrule with (nolock) where smsrule_id=@smsrule_id", DBHelper.CreateParameter("smsrule_id", DbType.Int32, product_id));
                if (dictionary.Count == 0)
                {
                    returnModel.code = -1;
                    returnModel.msg = "充值档位不存在";
                    return returnModel;
                }
                Dictionary<string, object> data = GestBLL.ConfigOne(datas_index, "").data;
                string website = data["config_website"].ToString();
                string text2 = data["config_appid2"].ToString();
                string mchId = data["config_mchid"].ToString();
                string key = data["config_mchkey"].ToString();
                string secret = data["config_secret2"].ToString();
                // Merchant credentials always come from company id 1, not from company_id.
                // company_id is only carried in Attach.
                Dictionary<string, object> dictionary2 = GestDao.CompanyById(datas_index, "1");
                string text3 = dictionary2["company_appid2"].ToString();
                string secret2 = dictionary2["company_secret2"].ToString();
                string text4 = dictionary2["company_mchid"].ToString();
                string key2 = dictionary2["company_mchkey"].ToString();
                // company_enablesp switches to service-provider mode. A value of 1 also requires
                // the config appid2 and mchid, as the check below enforces.
                short num = Convert.ToInt16(dictionary2["company_enablesp"]);
                string text5 = Utils.CreateID;
                Dictionary<string, object> dictionary3 = new Dictionary<string, object>();
                // The company appid2, mchid and key must always be present. In service-provider
                // mode the platform appid and mchid must be present as well.
                if (text3 == "" || text4 == "" || key2 == "" || (num == 1 && (text2 == "" || mchId == "")))
                {
                    returnModel.code = -1;
                    returnModel.msg = "暂不支持在线支付";
                    return returnModel;
                }
                // In service-provider mode the config appid2, secret2, mchid and key act as the
                // main merchant, and the company appid2 and mchid go in as sub-merchant. Otherwise
                // the company's own appid2, secret2, mchid and key are used directly.
                PayClient payClient = ((num != 0) ? new PayClient(text2, secret, mchId, key, isSp: true, text3, text4) : new PayClient(text3, secret2, text4, key2, isSp: false, "", ""));
                decimal num2 = Convert.ToDecimal(dictionary["smsrule_money"]);
                // When login_id is not "0", the tier's fixed smsrule_money is replaced. The new
                // price is login_price times smsrule_numbe minus the moneyf deduction, e.g. 0.05 ×
                // 1000 − 10 = 40.
                if (login_id != "0")
                {
                    Dictionary<string, object> dictionary4 = LoginDao.LoginById(datas_index, login_id);
                    num2 = Convert.ToDecimal(dictionary4["login_price"]) * Convert.ToDecimal(dictionary["smsrule_numbe"]) - moneyf;
                }
                string notifyUrl = website + "/Api/Pay/NativeNotify.aspx";
                // TotalFee converts yuan to cents and the cast truncates, so 40 becomes 4000 and
                // 12.345 becomes 1234. Attach joins product, company, store, ConnectionId, login,
                // moneyf (two decimals) and datas_index with "|", e.g. "5|2|3|c1|7|10.00|0", so
                // the callback receives the fields in that order.
                PackageInfo packageInfo = new PackageInfo
                {
                    Body = dictionary["smsrule_name"].ToString(),
                    NotifyUrl = notifyUrl,
                    OutTradeNo = text5,
                    TotalFee = (int)(num2 * 100m),
                    Attach = product_id + "|" + company_id + "|" + store_id + "|" + ConnectionId + "|" + login_id + "|" + moneyf.ToString("F2") + "|" + datas_index,
                    product_id = product_id
                };
                // A NATIVE order carries no payer openid, and profit sharing is switched off for
                // it.
                packageInfo.OpenId = "";
                packageInfo.ProfitSharing = "N";
                packageInfo.PayType = "NATIVE";
                PackageInfo data2 = packageInfo;
                // The package is kept in text so the catch block can log it if anything after this
                // point throws.
                text = payClient.BuildPackage(data2);
                returnModel.attr = text;
                returnModel.code = 0;
                returnModel.msg = "";
            }
            catch (Exception e)
            {
                returnModel.code = -1;
                returnModel.msg = "系统错误";
                Log.WriteSysLog("Temp\\WXPay", text + "|" + e.ToString());
            }
            return returnModel;
        }

        /// <summary>
        /// Returns the fields a WeChat client needs to pay an existing mall order. It reuses the
        /// prepay id stored on the order when one exists and saves a new one on the first
        /// successful build.
        /// </summary>
        public static ReturnModel WeixinBuildPay(int datas_index, string mall_id)
        {
            ReturnModel returnModel = new ReturnModel();
            string text = "";
            string text2 = "";
            try
            {
                // Only the listed columns are loaded. mall_prepayid and mall_jsapi hold the
                // results of an earlier build for the same order.
                Dictionary<string, object> dictionary = DALHelp.SelectKey(datas_index, "mall_id", mall_id, "db_mall", "mall_company,mall_store,mall_member,mall_total,mall_ispay,mall_iscancel,mall_bianhao,mall_prepayid,mall_jsapi");
                // A missing or cancelled order is reported as closed before any credentials are
                // read.
                if (dictionary.Count == 0 || dictionary == null || Convert.ToInt16(dictionary["mall_iscancel"]) == 1)
                {
                    returnModel.code = -1;
                    returnModel.msg = "订单已关闭";
                    return returnModel;
                }
                // A paid order is rejected, so a second payment is never built for it.
                if (Convert.ToInt16(dictionary["mall_ispay"]) == 1)
                {
                    returnModel.code = -1;
                    returnModel.msg = "订单已支付";
                    return returnModel;
                }
                // These are empty on the first build. Once set, they are passed to BuildPayRequest
                // and they stop the order row from being rewritten at the end.
                string text3 = dictionary["mall_prepayid"].ToString();
                string text4 = dictionary["mall_jsapi"].ToString();
                string text5 = dictionary["mall_bianhao"].ToString();
                string text6 = dictionary["mall_company"].ToString();
                string text7 = dictionary["mall_store"].ToString();
                string text8 = dictionary["mall_member"].ToString();
                // mall_total is in yuan and is converted to cents in the package below.
                decimal num = Convert.ToDecimal(dictionary["mall_total"]);
                Dictionary<string, object> dictionary2 = GestDao.CompanyById(datas_index, text6);
                if (dictionary2.Count == 0)
                {
                    returnModel.code = -1;
                    returnModel.msg = "商户不存在";
                    return returnModel;
                }
                // The mchid and key always come from the order's own company. They are read before
                // dictionary2 may be replaced by the appid lookups that follow.
                string text9 = dictionary2["company_pinpai"].ToString();
                string text10 = dictionary2["company_mchid"].ToString();
                string text11 = dictionary2["company_mchkey"].ToString();
                short num2 = 0;
                // A company with jointype 0 takes its appid and secret from its company_yt parent.
                // If that parent is also jointype 0, they come from the first company flagged
                // company_iszjt=1.
                if (Convert.ToInt16(dictionary2["company_jointype"]) == 0)
                {
                    dictionary2 = GestDao.CompanyById(datas_index, dictionary2["company_yt"].ToString());
                    if (Convert.ToInt16(dictionary2["company_jointype"]) == 0)
                    {
                        dictionary2 = DALHelp.SelectOne(datas_index, "select top 1 company_appid,company_secret,company_appid2,company_secret2 from db_company with (nolock) where company_iszjt=1");
                    }
                }
                // The store must exist even though only its id is used later, in Attach.
                Dictionary<string, object> dictionary3 = StoreDao.StoreByID(datas_index, text7);
                if (dictionary3.Count == 0)
                {
                    returnModel.code = -1;
                    returnModel.msg = "门店不存在";
                    return returnModel;
                }
                // The config row supplies the site URL used to build the notify address, plus the
                // platform credentials used by the service-provider check.
                Dictionary<string, object> data = GestBLL.ConfigOne(datas_index, "").data;
                string text12 = data["config_website"].ToString();
                string text13 = data["config_appid2"].ToString();
                string mchId = data["config_mchid"].ToString();
                string key = data["config_mchkey"].ToString();
                string secret = data["config_secret2"].ToString();
                int num3 = 1;
                string text14 = dictionary2["company_appid"].ToString();
                string text15 = dictionary2["company_secret"].ToString();
                string text16 = dictionary2["company_appid2"].ToString();
                string text17 = dictionary2["company_secret2"].ToString();
                string text18 = "";
                // The member must exist, because the payer openid is read from member_openid.
                Dictionary<string, object> dictionary4 = MemberDao.MemberLoginById(datas_index, text8);
                if (dictionary4.Count == 0)
                {
                    returnModel.code = -1;
                    returnModel.msg = "会员不存在";
                    return returnModel;
                }
                string text19 = dictionary4["member_openid"].ToString();
                string text20 = "1";
                if (text20 == "2")
                {
                    text14 = text16;
                    text15 = text17;
                    text19 = dictionary4["member_openid2"].ToString();
                }
                string text21 = "";
                Dictionary<string, object> dictionary5 = new Dictionary<string, object>();
                if (num3 == 3)
                {
                    if (text14 == "" || text10 == "" || text11 == "" || text18 == "")
                    {
                        returnModel.code = -1;
                        returnModel.msg = "暂不支持在线支付";
                        return returnModel;
                    }
                    string value = text12 + "/Api/Pay/JoinPayNotify.aspx";
                    NetHelper netHelper = new NetHelper();
                    netHelper.Method = NetHelper.RequestMethod.POST;
                    netHelper.Url = "https://www.joinpay.com/trade/uniPayApi.action";
                    string text22 = "1.0";
                    string text23 = text10;
                    string text24 = text5;
                    string text25 = num.ToString("F2");
                    string text26 = "1";
                    string text27 = text9 + "-在线支付";
                    string text28 = text20 + "|" + mall_id + "|" + text7 + "|" + text8 + "|" + datas_index;
                    string text29 = "AB|" + value;
                    string text30 = "WEIXIN_XCX";
                    string text31 = text19;
                    string text32 = dictionary2["company_appid"].ToString();
                    string text33 = text18;
                    string s = Utils.MD52(text22 + text23 + text24 + text25 + text26 + text27 + text28 + text29 + text30 + text31 + text32 + text33 + text11);
                    netHelper.PostData = "p0_Version=" + text22 + "&p1_MerchantNo=" + text23 + "&p2_OrderNo=" + text24 + "&p3_Amount=" + text25 + "&p4_Cur=" + text26 + "&p5_ProductName=" + text27 + "&p7_Mp=" + text28 + "&p9_NotifyUrl=" + text29 + "&q1_FrpCode=" + text30 + "&q5_OpenId=" + text31 + "&q7_AppId=" + text32 + "&qa_TradeMerchantNo=" + text33 + "&hmac=" + s;
                    text2 = netHelper.SendRequest();
                    Dictionary<string, object> dictionary6 = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, object>>(text2);
                    text = dictionary6["rc_Result"].ToString();
                    string value2 = dictionary6["ra_Code"].ToString();
                    if (value2 == "100" && text.Length > 0)
                    {
                        Dictionary<string, object> dictionary7 = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, object>>(text);
                        dictionary5.Add("appId", dictionary7["appId"].ToString());
                        dictionary5.Add("timeStamp", dictionary7["timeStamp"].ToString());
                        dictionary5.Add("nonceStr", dictionary7["nonceStr"].ToString());
                        dictionary5.Add("package", dictionary7["package"].ToString());
                        dictionary5.Add("signType", dictionary7["signType"].ToString());
                        dictionary5.Add("paySign", dictionary7["paySign"].ToString());
                        dictionary5.Add("mall_id", mall_id);
                        text21 = dictionary7["package"].ToString();
                    }
                    else
                    {
                        returnModel.code = -1;
                        returnModel.msg = dictionary6["rb_CodeMsg"].ToString();
                        return returnModel;
                    }
                }
                else
                {
                    // The resolved appid and the order company's mchid and key must be present.
                    // The platform fields are also required only when num2 is 1.
                    if (text14 == "" || text10 == "" || text11 == "" || (num2 == 1 && (text13 == "" || mchId == "")))
                    {
                        returnModel.code = -1;
                        returnModel.msg = "暂不支持在线支付";
                        return returnModel;
                    }
                    // With num2 at 0, the direct-merchant client is built from the resolved appid
                    // and secret together with the order company's mchid and key.
                    PayClient payClient = ((num2 != 0) ? new PayClient(text13, secret, mchId, key, isSp: true, text14, text10) : new PayClient(text14, text15, text10, text11, isSp: false, "", ""));
                    string notifyUrl = text12 + "/Api/Pay/WeixinNotify.aspx";
                    // TotalFee truncates yuan to cents, e.g. 25.50 becomes 2550. Attach is
                    // text20|mall_id|store|member|datas_index, e.g. "1|88|3|42|0".
                    PackageInfo packageInfo = new PackageInfo
                    {
                        Body = text9 + "-在线支付",
                        NotifyUrl = notifyUrl,
                        OutTradeNo = text5,
                        TotalFee = (int)(num * 100m),
                        Attach = text20 + "|" + mall_id + "|" + text7 + "|" + text8 + "|" + datas_index,
                        DeviceInfo = ""
                    };
                    // JSAPI payment needs the payer's openid, taken from the member row.
                    packageInfo.OpenId = text19;
                    packageInfo.ProfitSharing = "N";
                    packageInfo.PayType = ((num3 == 2) ? "qwxpay" : "WX");
                    PackageInfo data2 = packageInfo;
                    // The stored prepay id and jsapi text are passed in. On the first call both
                    // are empty, and the library builds a fresh request.
                    PayRequestInfo payRequestInfo = payClient.BuildPayRequest(data2, text3, text4);
                    // The six signed fields are what the client-side payment call takes. mall_id
                    // is added so the caller can match the result to the order.
                    dictionary5.Add("appId", payRequestInfo.appId);
                    dictionary5.Add("timeStamp", payRequestInfo.timeStamp);
                    dictionary5.Add("nonceStr", payRequestInfo.nonceStr);
                    dictionary5.Add("package", payRequestInfo.package);
                    dictionary5.Add("signType", payRequestInfo.signType);
                    dictionary5.Add("paySign", payRequestInfo.paySign);
                    dictionary5.Add("mall_id", mall_id);
                    text21 = payRequestInfo.package;
                    text = payRequestInfo.jsapi;
                }
                // The prepay id is saved only when none was stored and it fits in 64 characters
                // after the prefix is stripped. For example, package "prepay_id=wx2010" stores
                // "wx2010", and the next call for the same order reads it back.
                if (text3 == "" && text21.Replace("prepay_id=", "").Length <= 64)
                {
                    DBHelper.DBNList[datas_index].ExecuteNonQuery("update db_mall set mall_prepayid=@mall_prepayid,mall_jsapi=@mall_jsapi where mall_id=@mall_id", DBHelper.CreateParameter("mall_id", DbType.Int32, mall_id), DBHelper.CreateParameter("mall_prepayid", DbType.String, text21.Replace("prepay_id=", "")), DBHelper.CreateParameter("mall_jsapi", DbType.String, text));
                }
                returnModel.data = dictionary5;
                returnModel.code = 0;
                returnModel.msg = "";
            }
            catch (Exception e)
            {
                returnModel.code = -1;
                returnModel.msg = "系统错误";
                // Logs mall_id and the raw gateway response (text2) with the exception.
                Log.WriteSysLog("Temp\\WXPay", mall_id + "|" + text2 + "|" + e.ToString());
            }
            return returnModel;
        }

        /// <summary>
        /// Refunds money yuan of an order whose original total is mall_money, with mall_refundid as
        /// the refund number. mall_paytype 2 switches to the company's second app. mall_paymode 3
        /// sends the refund through the external gateway instead of WeChat Pay.
        /// </summary>
        public static ReturnModel MallRefund(int datas_index, string company, string mall_id, string mall_refundid, decimal mall_money, decimal money, int mall_paytype, int mall_paymode)
        {
            ReturnModel returnModel = new ReturnModel();
            string text = "";
            try
            {
                Dictionary<string, object> dictionary = GestDao.CompanyById(datas_index, company);
                string appid = dictionary["company_appid"].ToString();
                string secret = dictionary["company_secret"].ToString();
                if (mall_paytype == 2)
                {
                    appid = dictionary["company_appid2"].ToString();
                    secret = dictionary["company_secret2"].ToString();
                }
                string text2 = dictionary["company_mchid"].ToString();
                string key = dictionary["company_mchkey"].ToString();
                string text3 = dictionary["company_cert"].ToString();
                short num = Convert.ToInt16(dictionary["company_enablesp"]);
                Dictionary<string, object> data = GestBLL.ConfigOne(datas_index, "").data;
                string text4 = data["config_website"].ToString();
                string appid2 = data["config_appid2"].ToString();
                string text5 = data["config_mchid"].ToString();
                string secret2 = data["config_secret2"].ToString();
                string text6 = data["config_cert"].ToString();
                // Gateway refunds use the config gateway merchant number and key instead of the
                // company's own.
                if (mall_paymode == 3)
                {
                    text2 = data["config_joinpay_mchid"].ToString();
                    key = data["config_joinpay_mchkey"].ToString();
                    NetHelper netHelper = new NetHelper();
                    netHelper.Method = NetHelper.RequestMethod.POST;
                    netHelper.Url = "https://www.joinpay.com/trade/refund.action";
                    string text7 = text2;
                    string value = mall_id;
                    string value2 = mall_refundid;
                    string value3 = money.ToString("F2");
                    string value4 = text4 + "/Api/Pay/JoinRefundNotify.aspx";
                    // The hmac is the MD52 hash of merchant number, order, refund number, amount
                    // and notify URL concatenated in that order, followed by the key. Changing the
                    // order of the posted fields requires changing this concatenation to match.
                    string s = Utils.MD52(text7 + value + value2 + value3 + value4 + key);
                    netHelper.PostData = "p1_MerchantNo=" + text7 + "&p2_OrderNo=" + value + "&p3_RefundOrderNo=" + value2 + "&p4_RefundAmount=" + value3 + "&p6_NotifyUrl=" + value4 + "&hmac=" + s;
                    text = netHelper.SendRequest();
                    Dictionary<string, object> dictionary2 = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, object>>(text);
                    string value5 = dictionary2["ra_Status"].ToString();
                    // Only ra_Status "100" counts as accepted. On any other status this path sets
                    // only msg, from rc_CodeMsg, and leaves code unset.
                    if (value5 != "100")
                    {
                        returnModel.msg = dictionary2["rc_CodeMsg"].ToString();
                        return returnModel;
                    }
                }
                else
                {
                    // The company certificate is used, or the config certificate when enablesp is
                    // 1. A missing file ends the call before any network request.
                    string value6 = Utils.GetMapPath("Upload\\cert\\" + text3);
                    if (num == 1)
                    {
                        value6 = Utils.GetMapPath("Upload\\cert\\" + text6);
                    }
                    if (!File.Exists(value6))
                    {
                        returnModel.msg = "公司微信证书未上传，微信无法退款，退货失败";
                        return returnModel;
                    }
                    string sendMsg = "";
                    // In service-provider mode the platform appid2, secret2, mchid and mchkey sign
                    // the request, and the company appid and mchid go in as sub-merchant. The
                    // library returns an empty string on success and the error text otherwise.
                    text = ((num != 0) ? WeixinPay.Refund.SendWxRefundRequest(appid2, secret2, text5, data["config_mchkey"].ToString(), value6, text5, mall_id, mall_money, money, mall_refundid, appid, text2, ref sendMsg) : WeixinPay.Refund.SendWxRefundRequest(appid, secret, text2, key, value6, text2, mall_id, mall_money, money, mall_refundid, "", "", ref sendMsg));
                    if (text != "")
                    {
                        returnModel.msg = text;
                        return returnModel;
                    }
                }
                returnModel.code = 0;
                returnModel.msg = "退款成功";
                return returnModel;
            }
            catch (Exception ex)
            {
                // Logs the gateway response, if one was received, together with the exception.
                Log.WriteSysLog("Temp\\WXPay", text + "|" + ex.ToString());
                returnModel.code = -1;
                returnModel.msg = "系统错误";
                return returnModel;
            }
        }

        /// <summary>
        /// Requests profit sharing for the order mall_bianhao / mall_wxid, split according to
        /// commissionList. Unlike the other methods, the company is found by appid, and no
        /// exception handling wraps this path.
        /// </summary>
        public static ReturnModel MallCommission(int datas_index, string company_appid, string mall_bianhao, string mall_wxid, List<Dictionary<string, object>> commissionList)
        {
            ReturnModel returnModel = new ReturnModel();
            Dictionary<string, object> dictionary = GestDao.CompanyByAppId(datas_index, company_appid);
            string text = dictionary["company_secret"].ToString();
            // When company_secret is empty, appid and secret switch to appid2 and secret2. That
            // appid is then also the one sent as sub-appid in service-provider mode.
            if (text == "")
            {
                company_appid = dictionary["company_appid2"].ToString();
                text = dictionary["company_secret2"].ToString();
            }
            string text2 = dictionary["company_mchid"].ToString();
            string key = dictionary["company_mchkey"].ToString();
            string text3 = dictionary["company_cert"].ToString();
            short num = Convert.ToInt16(dictionary["company_enablesp"]);
            Dictionary<string, object> data = GestBLL.ConfigOne(datas_index, "").data;
            string text4 = data["config_appid2"].ToString();
            string text5 = data["config_mchid"].ToString();
            string text6 = data["config_secret2"].ToString();
            string text7 = data["config_cert"].ToString();
            // Certificate choice follows MallRefund: the company file normally, the config file
            // when enablesp is 1.
            string value = Utils.GetMapPath("Upload\\cert\\" + text3);
            if (num == 1)
            {
                value = Utils.GetMapPath("Upload\\cert\\" + text7);
            }
            if (!File.Exists(value))
            {
                returnModel.msg = "公司微信证书未上传，微信无法分账，分账失败";
                return returnModel;
            }
            string sendMsg = "";
            string errMsg = "";
            // The ternary here tests num == 0 first: 0 uses the company's own credentials, and any
            // other value uses the platform's with the company appid and mchid as sub-merchant. An
            // empty errMsg means success.
            errMsg = ((num == 0) ? Commission.SendWxCommissionRequest(company_appid, text, text2, key, value, text2, mall_bianhao, mall_wxid, commissionList, "", "", ref sendMsg) : Commission.SendWxCommissionRequest(text4, text6, text5, data["config_mchkey"].ToString(), value, text5, mall_bianhao, mall_wxid, commissionList, company_appid, text2, ref sendMsg));
            if (errMsg != "")
            {
                returnModel.msg = errMsg;
                return returnModel;
            }
            returnModel.code = 0;
            returnModel.msg = "分账成功";
            return returnModel;
        }

        /// <summary>
        /// Ends profit sharing for the order, sending description with the request. Credential,
        /// certificate and service-provider selection are the same as in MallCommission.
        /// </summary>
        public static ReturnModel MallCommissionFinish(int datas_index, string company_appid, string mall_bianhao, string mall_wxid, string description)
        {
            ReturnModel returnModel = new ReturnModel();
            Dictionary<string, object> dictionary = GestDao.CompanyByAppId(datas_index, company_appid);
            string text = dictionary["company_secret"].ToString();
            if (text == "")
            {
                company_appid = dictionary["company_appid2"].ToString();
                text = dictionary["company_secret2"].ToString();
            }
            string text2 = dictionary["company_mchid"].ToString();
            string key = dictionary["company_mchkey"].ToString();
            string text3 = dictionary["company_cert"].ToString();
            short num = Convert.ToInt16(dictionary["company_enablesp"]);
            Dictionary<string, object> data = GestBLL.ConfigOne(datas_index, "").data;
            string text4 = data["config_appid2"].ToString();
            string text5 = data["config_mchid"].ToString();
            string text6 = data["config_secret2"].ToString();
            string text7 = data["config_cert"].ToString();
            string value = Utils.GetMapPath("Upload\\cert\\" + text3);
            if (num == 1)
            {
                value = Utils.GetMapPath("Upload\\cert\\" + text7);
            }
            if (!File.Exists(value))
            {
                returnModel.msg = "公司微信证书未上传，微信无法分账，分账完结失败";
                return returnModel;
            }
            string sendMsg = "";
            string errMsg = "";
            // In service-provider mode only the company mchid is passed as sub-merchant, with no
            // sub-appid. An empty errMsg means success.
            errMsg = ((num == 0) ? Commission.SendWxCommissionFinishRequest(company_appid, text, text2, key, value, text2, mall_bianhao, mall_wxid, description, "", ref sendMsg) : Commission.SendWxCommissionFinishRequest(text4, text6, text5, data["config_mchkey"].ToString(), value, text5, mall_bianhao, mall_wxid, description, text2, ref sendMsg));
            if (errMsg != "")
            {
                returnModel.msg = errMsg;
                return returnModel;
            }
            returnModel.code = 0;
            returnModel.msg = "分账完结成功";
            return returnModel;
        }

        /// <summary>
        /// Registers a profit-sharing receiver. oneortwo 2 selects appid2 and secret2; no
        /// certificate file is checked on this path.
        /// </summary>
        public static ReturnModel AddReceiver(int datas_index, string company_appid, Dictionary<string, string> receiver, int oneortwo)
        {
            ReturnModel returnModel = new ReturnModel();
            Dictionary<string, object> dictionary = GestDao.CompanyByAppId(datas_index, company_appid);
            string secret = dictionary["company_secret"].ToString();
            if (oneortwo == 2)
            {
                company_appid = dictionary["company_appid2"].ToString();
                secret = dictionary["company_secret2"].ToString();
            }
            string text = dictionary["company_mchid"].ToString();
            string key = dictionary["company_mchkey"].ToString();
            short num = Convert.ToInt16(dictionary["company_enablesp"]);
            Dictionary<string, object> data = GestBLL.ConfigOne(datas_index, "").data;
            string appid = data["config_appid2"].ToString();
            string text2 = data["config_mchid"].ToString();
            string secret2 = data["config_secret2"].ToString();
            // The service-provider call also passes the company appid and mchid as sub-merchant.
            // The direct call uses the five-argument overload.
            string errMsg = ((num != 0) ? Commission.SendWxReceiverRequest(appid, secret2, text2, data["config_mchkey"].ToString(), receiver, company_appid, text) : Commission.SendWxReceiverRequest(company_appid, secret, text, key, receiver));
            if (errMsg != "")
            {
                returnModel.msg = errMsg;
                return returnModel;
            }
            returnModel.code = 0;
            returnModel.msg = "添加成功";
            return returnModel;
        }

        /// <summary>
        /// Charges the customer's payment code auth_code for total_fee yuan and polls the order
        /// while payment is pending. On success code is 0 and msg holds the paid amount in yuan,
        /// e.g. "12.34" sends 1234 cents and returns "12.34".
        /// </summary>
        public static ReturnModel MicroPaySubmit(int datas_index, string company, string store, string out_trade_no, string auth_code, string total_fee)
        {
            ReturnModel returnModel = new ReturnModel();
            Dictionary<string, object> dictionary = GestDao.CompanyById(datas_index, company);
            string text = dictionary["company_appid"].ToString();
            string text2 = dictionary["company_secret"].ToString();
            string text3 = dictionary["company_mchid"].ToString();
            string text4 = dictionary["company_mchkey"].ToString();
            // Only direct-merchant credentials are used here, and all four must be set. On failure
            // only msg is set.
            if (text == "" || text2 == "" || text3 == "" || text4 == "")
            {
                returnModel.msg = "暂不支持在线支付";
                return returnModel;
            }
            // The store name is sent as device_info. If there is no matching row, the head-office
            // label set just below is sent instead.
            DataRow dataRow = DBHelper.DBNList[datas_index].ExecuteReader("select store_name from db_store with (nolock) where store_id=@store", isClosedCon: true, DBHelper.CreateParameter("store", store));
            string value = "总公司";
            if (dataRow != null)
            {
                value = dataRow["store_name"].ToString();
            }
            WxPayData wxPayData = new WxPayData();
            wxPayData.SetValue("auth_code", auth_code);
            wxPayData.SetValue("body", dictionary["company_pinpai"].ToString() + "-扫码支付");
            // The yuan amount is parsed from text and converted to cents with truncation.
            wxPayData.SetValue("total_fee", (int)(Convert.ToDecimal(total_fee) * 100m));
            wxPayData.SetValue("out_trade_no", out_trade_no);
            wxPayData.SetValue("device_info", value);
            // This second object carries only out_trade_no and serves as the query input for every
            // polling round.
            WxPayData wxPayData2 = new WxPayData();
            wxPayData2.SetValue("out_trade_no", out_trade_no);
            PayConfig payConfig = new PayConfig();
            // Client addresses without a dot, such as the IPv6 "::1", are replaced with 127.0.0.1.
            payConfig.IPAddress = Utils.GetClientIP();
            if (!payConfig.IPAddress.Contains("."))
            {
                payConfig.IPAddress = "127.0.0.1";
            }
            payConfig.AppId = text;
            payConfig.AppSecret = text2;
            payConfig.MchID = text3;
            payConfig.Key = text4;
            payConfig.sub_appid = "";
            payConfig.sub_mch_id = "";
            WxPayData wxPayData3 = WxPayApi.Micropay(wxPayData, payConfig);
            // A missing or FAIL return_code means the call itself failed. msg then holds the whole
            // response printed by ToPrintStr.
            if (!wxPayData3.IsSet("return_code") || wxPayData3.GetValue("return_code").ToString() == "FAIL")
            {
                string empty = string.Empty;
                empty = (wxPayData3.IsSet("return_msg") ? wxPayData3.GetValue("return_msg").ToString() : "");
                returnModel.msg = wxPayData3.ToPrintStr();
                return returnModel;
            }
            // Both codes SUCCESS means the charge completed immediately, and the amount returned
            // is the one the API reports.
            if (wxPayData3.GetValue("return_code").ToString() == "SUCCESS" && wxPayData3.GetValue("result_code").ToString() == "SUCCESS")
            {
                returnModel.code = 0;
                returnModel.msg = (Convert.ToDecimal(wxPayData3.GetValue("total_fee")) / 100m).ToString("F2");
                return returnModel;
            }
            // Any err_code other than USERPAYING or SYSTEMERROR is a final failure. Those two
            // leave the outcome open and go on to polling.
            if (wxPayData3.GetValue("err_code").ToString() != "USERPAYING" && wxPayData3.GetValue("err_code").ToString() != "SYSTEMERROR")
            {
                returnModel.msg = "支付失败";
                return returnModel;
            }
            // num-- > 0 runs the loop body at most 10 times. With a 2-second sleep after each
            // pending answer, polling lasts about 20 seconds in total.
            int num = 10;
            while (num-- > 0)
            {
                int succCode = 0;
                WxPayData value2 = Query(payConfig, wxPayData2, out succCode);
                // Still pending: wait and query again.
                if (succCode == 2)
                {
                    Thread.Sleep(2000);
                    continue;
                }
                // Paid: code becomes 0 only when the reported total_fee is above zero. msg always
                // gets the amount in yuan, e.g. 500 becomes "5.00".
                if (succCode == 1)
                {
                    decimal num2 = Convert.ToDecimal(value2.GetValue("total_fee"));
                    if (num2 > 0m)
                    {
                        returnModel.code = 0;
                    }
                    returnModel.msg = (num2 / 100m).ToString("F2");
                    return returnModel;
                }
                // succCode 0 (order not found) ends the loop and returns the printed Micropay
                // response, not the query result.
                returnModel.msg = wxPayData3.ToPrintStr();
                return returnModel;
            }
            // Reached only if every query reported a pending state.
            returnModel.msg = wxPayData3.ToPrintStr();
            return returnModel;
        }

        /// <summary>
        /// Pays money from the company's merchant account to openid, passing mall_id and desc along
        /// with the request. oneortwo 2 selects appid2 and secret2. There is no service-provider
        /// path here, so the company certificate is always the one required.
        /// </summary>
        public static ReturnModel Transfers(int datas_index, string company, string openid, string mall_id, decimal money, int oneortwo, string desc = "付款")
        {
            ReturnModel returnModel = new ReturnModel();
            Dictionary<string, object> dictionary = GestDao.CompanyById(datas_index, company);
            string appid = dictionary["company_appid"].ToString();
            string secret = dictionary["company_secret"].ToString();
            if (oneortwo == 2)
            {
                appid = dictionary["company_appid2"].ToString();
                secret = dictionary["company_secret2"].ToString();
            }
            string text = dictionary["company_mchid"].ToString();
            string key = dictionary["company_mchkey"].ToString();
            string text2 = dictionary["company_cert"].ToString();
            string value = Utils.GetMapPath("Upload\\cert\\" + text2);
            if (!File.Exists(value))
            {
                returnModel.msg = "公司微信证书未上传，无法付款";
                return returnModel;
            }
            // Same IP fallback as MicroPaySubmit, for addresses without a dot.
            string text3 = Utils.GetClientIP();
            if (!text3.Contains("."))
            {
                text3 = "127.0.0.1";
            }
            string msg = "";
            // The library returns an empty string on success and the error text otherwise.
            string text4 = WeixinPay.Transfers.SendWxTransfersRequest(appid, secret, text, key, openid, value, text, money, mall_id, text3, ref msg, desc);
            if (text4 != "")
            {
                returnModel.msg = text4;
                return returnModel;
            }
            returnModel.code = 0;
            returnModel.msg = "付款成功";
            return returnModel;
        }

        /// <summary>
        /// Queries the order once and reports succCode: 1 when it is paid, 2 when the caller should
        /// retry, 0 when the order does not exist. The raw response is always returned as well.
        /// </summary>
        public static WxPayData Query(PayConfig payConfig, WxPayData queryOrderInput, out int succCode)
        {
            WxPayData wxPayData = WxPayApi.OrderQuery(queryOrderInput, payConfig);
            // trade_state is examined only when both return_code and result_code are SUCCESS.
            if (wxPayData.GetValue("return_code").ToString() == "SUCCESS" && wxPayData.GetValue("result_code").ToString() == "SUCCESS")
            {
                if (wxPayData.GetValue("trade_state").ToString() == "SUCCESS")
                {
                    succCode = 1;
                    return wxPayData;
                }
                if (wxPayData.GetValue("trade_state").ToString() == "USERPAYING")
                {
                    succCode = 2;
                    return wxPayData;
                }
            }
            // Outcomes not handled above are decided by err_code. ORDERNOTEXIST gives 0 and
            // anything else gives 2, so MicroPaySubmit keeps polling until its ten rounds run out.
            if (wxPayData.GetValue("err_code").ToString() == "ORDERNOTEXIST")
            {
                succCode = 0;
            }
            else
            {
                succCode = 2;
            }
            return wxPayData;
        }
    }
}
