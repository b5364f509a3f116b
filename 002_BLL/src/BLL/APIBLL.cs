/*
 * Static business-layer gateway that routes requests to outside services chosen by an api_code,
 * including goods and order calls, receipt printing, courier tracking, address recognition, bank
 * payouts and order closing, and proxy-address allocation. The dispatchers OrderPrint, KDSelect,
 * KDKnow and AddressSelect read a db_api row for their service type, pick a worker method by that
 * row's api_code, and pass the whole row on. Each worker then takes its credentials from the
 * api_appid, api_secret and api_attr columns. Results travel back in a ReturnModel or PageModel,
 * where code 0 means success and a negative code comes with a message; workers catch exceptions,
 * write them to the system log and return the exception text. The only state the methods share is
 * the static service hosts read from AppSettings, a cached access token, and one static NetHelper
 * reused by getAddress.
 */
using Newtonsoft.Json;
using CyriFen;
using System;
using SqlDao;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Web;
using System.Web.Caching;

namespace BLL
{
    /// <summary>
    /// Holds only static members, so nothing carries over between calls except the static host
    /// fields, the token cache and the shared netAddress helper.
    /// </summary>
    public class APIBLL
    {

        #region API商品
        /// <summary>
        /// API商品分类
        /// </summary>
        public static ReturnModel GoodsapiCate(int datas_index, Dictionary<string, object> whereObj, string api_code, string company_id, string sessionid)
        {
            // When sessionid is empty the whole login and permission block is skipped, and the
            // call goes straight to the api_code routing below.
            ReturnModel rmodel = new ReturnModel();
            if (sessionid != "")
            {
                BLLBase bllbase = new BLLBase(datas_index);
                // CheckUserAuthorization fills bllbase.loginInfo as a side effect. The dictionary
                // is read back right after, but its keys are only indexed once the returned code
                // is 0.
                rmodel = bllbase.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = bllbase.loginInfo;
                if (rmodel.code != 0)
                {
                    return rmodel;
                }
                // Bit-mask test: the caller passes if bit 2048 is set in login_quanxian or
                // login_adminsuper is non-zero. For example, login_quanxian 6144 (2048 + 4096)
                // passes, while 4096 with login_adminsuper 0 returns -1 "没有权限".
                if ((Convert.ToInt64(loginInfo["login_quanxian"]) & 2048) != 2048 && Convert.ToInt16(loginInfo["login_adminsuper"]) == 0)
                {
                    rmodel.code = -1;
                    rmodel.msg = "没有权限";
                    return rmodel;
                }
            }
            // Only "zjt" falls through. Its branch does nothing, so rmodel comes back as the
            // authorization step left it, or as a fresh ReturnModel when no session was given. Any
            // other code returns -1 with the in-development message.
            if (api_code == "zjt")
            {
            }
            else
            {
                rmodel.code = -1;
                rmodel.msg = "接口开发中...";
                return rmodel;
            }
            return rmodel;
        }


        /// <summary>
        /// 查询API商品--分页
        /// </summary>
        public static PageModel GoodsapiPage(int datas_index, int page, int limit, Dictionary<string, object> whereObj, string api_code, string company_id, string sessionid)
        {
            // The page result is built separately because CheckUserAuthorization returns a
            // ReturnModel; its code and msg are copied into pmodel on failure.
            PageModel pmodel = new PageModel();
            ReturnModel rmodel = new ReturnModel();
            if (sessionid != "")
            {
                BLLBase bllbase = new BLLBase(datas_index);
                rmodel = bllbase.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = bllbase.loginInfo;

                if (rmodel.code != 0)
                {
                    pmodel.code = rmodel.code;
                    pmodel.msg = rmodel.msg;
                    return pmodel;
                }
                // Same 2048-bit or super-admin rule as GoodsapiCate, reported through the page
                // model.
                if ((Convert.ToInt64(loginInfo["login_quanxian"]) & 2048) != 2048 && Convert.ToInt16(loginInfo["login_adminsuper"]) == 0)
                {
                    pmodel.code = -1;
                    pmodel.msg = "没有权限";
                    return pmodel;
                }
            }
            // Same routing as GoodsapiCate: "zjt" returns pmodel untouched and every other code
            // gets -1.
            if (api_code == "zjt")
            {
            }
            else
            {
                pmodel.code = -1;
                pmodel.msg = "接口开发中...";
                return pmodel;
            }
            return pmodel;
        }



        /// <summary>
        /// 查询API商品-详情
        /// </summary>
        public static PageModel GoodsapiItem(int datas_index, string goods_idapiw, string api_code, string company_id)
        {
            PageModel pmodel = new PageModel();
            // No session or permission check here. Only "self" passes, returning an untouched
            // PageModel; any other api_code gets -1.
            if (api_code == "self")
            {
            }
            else
            {
                pmodel.code = -1;
                pmodel.msg = "接口开发中...";
                return pmodel;
            }
            return pmodel;
        }




        /// <summary>
        /// API商品批量获取
        /// </summary>
        public static ReturnModel GoodsapiGet(int datas_index, List<Dictionary<string, object>> list, string api_code, string company_id, string sessionid)
        {
            // Unlike the other goods methods, authorization runs whatever sessionid holds, because
            // there is no empty-string shortcut.
            BLLBase bllbase = new BLLBase(datas_index);
            ReturnModel rmodel = bllbase.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfoO = bllbase.loginInfo;
            if (rmodel.code != 0)
            {
                return rmodel;
            }
            // Bulk fetching checks bit 4096 rather than 2048; a non-zero login_adminsuper still
            // passes regardless of the mask.
            if ((Convert.ToInt64(loginInfoO["login_quanxian"]) & 4096) != 4096 && Convert.ToInt16(loginInfoO["login_adminsuper"]) == 0)
            {
                rmodel.code = -1;
                rmodel.msg = "没有权限";
                return rmodel;
            }
            // An empty list is rejected before routing, which also keeps list[0] safe to index in
            // the logging step below.
            if (list.Count == 0)
            {
                rmodel.code = -1;
                rmodel.msg = "没有任何数据";
                return rmodel;
            }
            // "zjt" falls through with rmodel as returned by CheckUserAuthorization; other codes
            // stop here with -1.
            if (api_code == "zjt")
            {
            }
            else
            {
                rmodel.code = -1;
                rmodel.msg = "接口开发中...";
                return rmodel;
            }
            //添加日志
            if (loginInfoO.Count > 0 && rmodel.code != -1 && Convert.ToInt32(rmodel.attr) > 0)
            {
                // The log entry is written only when loginInfoO has entries, code is not -1, and
                // rmodel.attr converts to a positive count. The text uses the first item's company
                // and name, e.g. attr "3" with first goods_name "A" gives "zjt批量获取API商品 A等3个".
                LoginBLL.RiziInsert(datas_index, 1, list[0]["goods_company"].ToString(), loginInfoO["login_id"].ToString(), api_code + "批量获取API商品 " + list[0]["goods_name"].ToString() + "等" + Convert.ToInt32(rmodel.attr).ToString() + "个", "API商品", "0");
            }
            return rmodel;
        }
        #endregion

        #region API订单

        /// <summary>
        /// API订单 - 下单
        /// </summary>
        public static ReturnModel OrderInsert(int datas_index, Dictionary<string, object> orderInfo, List<Dictionary<string, object>> itemList, string api_code, string company_id)
        {
            ReturnModel rmodel = new ReturnModel();
            // Only "self" passes, and it returns a fresh ReturnModel; any other api_code returns
            // -1 with the in-development message.
            if (api_code == "self")
            {
            }
            else
            {
                rmodel.code = -1;
                rmodel.msg = "接口开发中...";
                return rmodel;
            }
            return rmodel;
        }

        /// <summary>
        /// API订单 - 支付
        /// </summary>
        public static ReturnModel OrderPay(int datas_index, string order_idapiw, string api_code, string company_id)
        {
            ReturnModel rmodel = new ReturnModel();
            // Same routing as OrderInsert: "self" returns the fresh model, others -1.
            if (api_code == "self")
            {
            }
            else
            {
                rmodel.code = -1;
                rmodel.msg = "接口开发中...";
                return rmodel;
            }
            return rmodel;
        }

        /// <summary>
        /// API订单 - 查询
        /// </summary>
        public static ReturnModel OrderSelect(int datas_index, string order_idapiw, string api_code, string company_id)
        {
            ReturnModel rmodel = new ReturnModel();
            // Both branches return the same -1 in-development result, so this method answers the
            // same way for every api_code.
            if (api_code == "self")
            {
                rmodel.code = -1;
                rmodel.msg = "接口开发中...";
                return rmodel;
            }
            else
            {
                rmodel.code = -1;
                rmodel.msg = "接口开发中...";
                return rmodel;
            }
        }

        /// <summary>
        /// API订单 - 取消
        /// </summary>
        public static ReturnModel OrderCancel(int datas_index, string order_idapiw, string api_code, string company_id)
        {
            ReturnModel rmodel = new ReturnModel();
            // "self" returns a fresh ReturnModel; any other code returns -1.
            if (api_code == "self")
            {
            }
            else
            {
                rmodel.code = -1;
                rmodel.msg = "接口开发中...";
                return rmodel;
            }
            return rmodel;
        }

        /// <summary>
        /// API订单 - 售后
        /// </summary>
        public static ReturnModel OrderAfter(int datas_index, string order_idapiw, string api_code, string company_id)
        {
            ReturnModel rmodel = new ReturnModel();
            // "self" returns a fresh ReturnModel; any other code returns -1.
            if (api_code == "self")
            {
            }
            else
            {
                rmodel.code = -1;
                rmodel.msg = "接口开发中...";
                return rmodel;
            }
            return rmodel;
        }

        /// <summary>
        /// API订单 - 售后 单个商品
        /// </summary>
        public static ReturnModel OrderItemAfter(int datas_index, string orderitem_idapiworder, string orderitem_idapiw, string api_code, string company_id)
        {
            ReturnModel rmodel = new ReturnModel();
            // "self" returns a fresh ReturnModel; any other code returns -1. Neither order item id
            // is read before returning.
            if (api_code == "self")
            {
            }
            else
            {
                rmodel.code = -1;
                rmodel.msg = "接口开发中...";
                return rmodel;
            }
            return rmodel;
        }
        #endregion


        #region 打印机

        /// <summary>
        /// 订单打印
        /// </summary>
        public static ReturnModel OrderPrint(int datas_index, Dictionary<string, object> info, List<Dictionary<string, object>> list, string api_id)
        {

            ReturnModel rmodel = new ReturnModel();
            // The printer row is looked up by both the order's company and api_id. An api_id that
            // belongs to another company, or whose row is not of type '小票打印机', therefore matches
            // nothing.
            IDbDataParameter[] pars = new IDbDataParameter[]{
                DBHelper.CreateParameter("api_company", DbType.Int32, info["order_company"]),
                DBHelper.CreateParameter("api_id", DbType.Int32, api_id)
            };
            Dictionary<string, object> apiInfo = DALHelp.SelectOne(datas_index, "select * from db_api where api_company=@api_company and api_id=@api_id and api_type='小票打印机'", pars);
            // SelectOne gives an empty dictionary when no row matches, which is reported as
            // "打印机不存在".
            if (apiInfo.Count == 0)
            {
                rmodel.code = -1;
                rmodel.msg = "打印机不存在";
                return rmodel;
            }
            string api_code = apiInfo["api_code"].ToString();
            // Only the "ylyk4" printer code is handled. The full db_api row is passed on so the
            // worker can read the appid, secret, machine code and key.
            if (api_code == "ylyk4")
            {
                rmodel = Orderylyk4Print(datas_index, info, list, apiInfo);
            }
            else
            {
                rmodel.code = -1;
                rmodel.msg = "接口开发中...";
                return rmodel;
            }
            return rmodel;
        }
        #endregion

        #region 快递查询
        /// <summary>
        /// 快递查询
        /// </summary>
        public static ReturnModel KDSelect(int datas_index, string company, string kdcode, string kdapi, string kdtel)
        {
            ReturnModel rmodel = new ReturnModel();
            // Takes the first '快递接口' row the database returns, with no company filter and no
            // ordering. The company argument does not affect which row is used.
            Dictionary<string, object> apiInfo = DALHelp.SelectOne(datas_index, "select top 1 * from db_api where api_type='快递接口'");
            if (apiInfo.Count == 0)
            {
                rmodel.code = -1;
                rmodel.msg = "快递接口不存在";
                return rmodel;
            }
            string api_code = apiInfo["api_code"].ToString();
            // Only "kdniao" is handled. The tracking number, carrier code and phone go to
            // KDniaoSelect with the chosen row.
            if (api_code == "kdniao")
            {
                rmodel = KDniaoSelect(kdcode, kdapi, kdtel, apiInfo);
            }
            else
            {
                rmodel.code = -1;
                rmodel.msg = "接口开发中...";
                return rmodel;
            }
            return rmodel;
        }

        /// <summary>
        /// 快递查询
        /// </summary>
        public static ReturnModel KDKnow(int datas_index, string company, string kdcode)
        {
            ReturnModel rmodel = new ReturnModel();
            Dictionary<string, object> apiInfo = DALHelp.SelectOne(datas_index, "select top 1 * from db_api where api_type='快递接口'");
            if (apiInfo.Count == 0)
            {
                // A missing configuration row returns -2 here rather than -1, which lets callers
                // tell "no tracking service configured" apart from other failures.
                rmodel.code = -2;
                rmodel.msg = "快递接口不存在";
                return rmodel;
            }
            string api_code = apiInfo["api_code"].ToString();
            if (api_code == "kdniao")
            {
                // Only the tracking number is sent; the worker returns the list of candidate
                // carriers for it.
                rmodel = KDniaoKnow(kdcode, apiInfo);
            }
            else
            {
                rmodel.code = -1;
                rmodel.msg = "接口开发中...";
                return rmodel;
            }
            return rmodel;
        }

        #endregion

        #region 地址识别
        /// <summary>
        /// 地址识别
        /// </summary>
        public static ReturnModel AddressSelect(int datas_index, string address)
        {
            ReturnModel rmodel = new ReturnModel();
            // Uses the first '地址识别接口' row. Only api_code "baidu" is routed to a worker; other
            // codes get -1.
            Dictionary<string, object> apiInfo = DALHelp.SelectOne(datas_index, "select top 1 * from db_api where api_type='地址识别接口'");
            if (apiInfo.Count == 0)
            {
                rmodel.code = -1;
                rmodel.msg = "地址识别接口不存在";
                return rmodel;
            }
            string api_code = apiInfo["api_code"].ToString();
            if (api_code == "baidu")
            {
                rmodel = AddressBaiduSelect(address, apiInfo);
            }
            else
            {
                rmodel.code = -1;
                rmodel.msg = "接口开发中...";
                return rmodel;
            }
            return rmodel;
        }
        #endregion


        // 易联云、快递鸟、汇聚、代理IP接口地址: 配置 YlyHost、KdniaoHost、JoinpayHost、ProxyHost 可指向他处, 默认各服务的地址
        static readonly string ylyHost = System.Configuration.ConfigurationManager.AppSettings["YlyHost"] ?? "http://open.10ss.net:8888";
        /// <summary>
        /// These hosts are read from AppSettings once, when the class is first used. The fallback
        /// applies only when the key is missing; a key present with an empty value stays empty.
        /// </summary>
        static readonly string kdniaoHost = System.Configuration.ConfigurationManager.AppSettings["KdniaoHost"] ?? "http://api.kdniao.com";
        static readonly string joinpayHost = System.Configuration.ConfigurationManager.AppSettings["JoinpayHost"] ?? "https://www.joinpay.com";
        static readonly string proxyHost = System.Configuration.ConfigurationManager.AppSettings["ProxyHost"] ?? "https://proxy.yunkv.com";

        /// <summary>
        /// 易联云 4
        /// </summary>
        public static ReturnModel Orderylyk4Print(int datas_index, Dictionary<string, object> info, List<Dictionary<string, object>> list, Dictionary<string, object> apiInfo)
        {
            ReturnModel rmodel = new ReturnModel();
            // The company row is fetched with the third argument true and is used only for its
            // company_printstr footer, which is appended at the end of the receipt.
            Dictionary<string, object> companyInfo = GestDao.CompanyById(datas_index, info["order_company"].ToString(), true);
            string appid = apiInfo["api_appid"].ToString();
            string secret = apiInfo["api_secret"].ToString();
            string machine_code = apiInfo["api_attr"].ToString();
            string machine_key = apiInfo["api_attr2"].ToString();
            //api_attr  打印机编号
            //api_attr2 终端密钥
            string time = "";
            string sign = "";
            // Whole seconds since the Unix epoch in UTC, giving the 10-digit value the sign and
            // the form both use. The same time string must go into both, or the signature will not
            // match.
            time = Convert.ToInt64((DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, 0)).TotalSeconds).ToString();
            Dictionary<string, string> Dic = new Dictionary<string, string>();
            Dic.Add("machine_code", machine_code);  //终端号
            Dic.Add("partner", appid);              //应用ID
            Dic.Add("time", time);                  //时间（10位，时间戳）
            // Sign input is the sorted key/value pairs of machine_code, partner and time, wrapped
            // between the app secret and the machine key.
            sign = getSign(Dic, secret, machine_key);

            try
            {
                decimal numbers = 0;  //总数量
                string content = "";
                // The receipt text is built from printer markup tags and "\r" line breaks. Header
                // lines come from the order fields, and a dotted rule separates the header, the
                // items and the totals.
                content += "<MS>0,0</MS><MC>4,00000,2</MC>";
                content += "<FH2><FB><FW2><center>" + info["order_username"].ToString() + "</center></FW2></FB></FH2>\r"; //标题
                content += "<FH>地址：" + info["order_address2"].ToString() + "</FH>\r";
                content += "<FH>电话：" + info["order_tel"].ToString() + "</FH>\r\r";
                content += "<FH>团长：" + info["store_name"].ToString() + "</FH>\r";
                content += "<FH>编号：" + info["order_bianhao"].ToString() + "</FH>\r\r";
                content += "<FH><FB><FW>" + info["store2_name"].ToString() + "</FW></FB></FH>\r";  //前置仓库
                content += "................................\r";
                content += "<FH>";
                // For each item, goods_namesort replaces goods_name when non-empty, and a
                // non-empty orderitem_goodsitem is appended in full-width parentheses. Each
                // orderitem_sellnumber is added to the running total.
                for (int myi = 0; myi < list.Count; myi++)
                {
                    string goods_name = list[myi]["goods_name"].ToString();
                    if (list[myi]["goods_namesort"].ToString() != "")
                    {
                        goods_name = list[myi]["goods_namesort"].ToString();
                    }
                    if (list[myi]["orderitem_goodsitem"].ToString() != "")
                    {
                        goods_name += "（" + list[myi]["orderitem_goodsitem"].ToString() + "）";
                    }
                    decimal orderitem_sellnumber = Convert.ToDecimal(list[myi]["orderitem_sellnumber"]);
                    numbers += orderitem_sellnumber;
                    // Every item is printed on its own line between blank lines as "name xN", with
                    // the quantity formatted using "G0".
                    content += "\r" + goods_name + " x" + orderitem_sellnumber.ToString("G0") + "\r";
                }
                content += "</FH>";
                content += "................................\r";
                content += "<FH>";
                // The total is the sum of every item's orderitem_sellnumber; an empty list prints
                // 0.
                content += "\r合计数量：" + numbers.ToString("G0") + "\r</FH>";
                // The memo line is added only when order_memo is non-empty.
                if (info["order_memo"].ToString() != "")
                {
                    content += "<FH>" + "\r备注：" + info["order_memo"].ToString() + "\r</FH>";
                }
                // The company's print footer is appended as is, so any markup it contains reaches
                // the printer unchanged.
                if (companyInfo["company_printstr"].ToString() != "")
                {
                    content += companyInfo["company_printstr"].ToString();
                }

                // Placeholders are replaced by plain string substitution, not string.Format. Only
                // content is URL-encoded; appid, machine_code, time and sign go into the form raw.
                string form = "partner={0}&machine_code={1}&time={2}&sign={3}&content={4}";
                form = form.Replace("{0}", appid).Replace("{1}", machine_code).Replace("{2}", time);
                form = form.Replace("{3}", sign).Replace("{4}", Utils.UrlEncode(content, Encoding.UTF8));

                var h = new NetHelper();
                h.Method = NetHelper.RequestMethod.POST;
                h.Url = ylyHost;
                h.PostData = form;
                string rehtml = h.SendRequest();
                // A response beginning with "-1" is treated as a failed request before any JSON
                // parsing is attempted.
                if (rehtml.StartsWith("-1"))
                {
                    rmodel.code = -1;
                    rmodel.msg = "请求异常";
                    return rmodel;
                }
                Dictionary<string, object> re = JsonConvert.DeserializeObject<Dictionary<string, object>>(rehtml);
                // state "1" means accepted, and the returned id is kept in rmodel.attr. The values
                // "2", "3" and "4" map to timeout, bad parameter and sign failure messages, and
                // anything else becomes "未知错误".
                if (re["state"].ToString() == "1")
                {
                    rmodel.attr = re["id"].ToString();
                }
                else
                {
                    if (re["state"].ToString() == "2")
                    {
                        rmodel.code = -1;
                        rmodel.msg = "提交时间超时。验证你所提交的时间戳超过3分钟后拒绝接受";
                        return rmodel;
                    }
                    else if (re["state"].ToString() == "3")
                    {
                        rmodel.code = -1;
                        rmodel.msg = "参数有误";
                        return rmodel;
                    }
                    else if (re["state"].ToString() == "4")
                    {
                        rmodel.code = -1;
                        rmodel.msg = "sign加密验证失败";
                        return rmodel;
                    }
                    else
                    {
                        rmodel.code = -1;
                        rmodel.msg = "未知错误";
                        return rmodel;
                    }
                }
            }
            catch (Exception ex)
            {
                // This catch also covers missing dictionary keys in info, list or companyInfo, and
                // JSON that fails to parse. The full exception text goes back as msg.
                Log.WriteSysLog(ex.ToString());
                rmodel.code = -1;
                rmodel.msg = ex.ToString();
                return rmodel;
            }
            // Reached only after state "1", so code 0 with an empty msg and attr holding the print
            // id.
            rmodel.code = 0;
            rmodel.msg = "";
            return rmodel;
        }


        /// <summary>
        /// 易联云
        /// </summary>
        private static string getSign(IDictionary<string, string> parameters, string preKey, string secKey)
        {
            // Parameters are copied into a SortedDictionary so they come out in key order. Pairs
            // with an empty key or empty value are left out of the signed string entirely.
            IDictionary<string, string> sortedParams = new SortedDictionary<string, string>(parameters);
            IEnumerator<KeyValuePair<string, string>> dem = sortedParams.GetEnumerator();

            StringBuilder query = new StringBuilder("");
            string signStr;
            while (dem.MoveNext())
            {
                string key = dem.Current.Key;
                string value = dem.Current.Value;
                if (!string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(value))
                {
                    query.Append(key).Append(value);
                }

            }
            signStr = query.ToString();
            // For example, machine_code "M", partner "P" and time "T" give preKey +
            // "machine_codeMpartnerPtimeT" + secKey. That string is then hashed with Utils.MD5 and
            // upper-cased.
            signStr = preKey + signStr + secKey;
            return Utils.MD5(signStr).ToUpper();
        }



        /// <summary>
        /// 快递鸟
        /// </summary>
        public static ReturnModel KDniaoSelect(string kdcode, string kdapi, string kdtel, Dictionary<string, object> apiInfo)
        {
            ReturnModel rmodel = new ReturnModel();
            try
            {
                string ebusinessid = apiInfo["api_appid"].ToString();
                string appkey = apiInfo["api_secret"].ToString();

                // The request body uses single-quoted JSON. For ShipperCode "SF" with a phone
                // longer than four characters, its last four characters are added as CustomerName,
                // e.g. "13800001234" gives '1234'. A phone of four or fewer characters adds
                // nothing.
                string requestData = "{'OrderCode':'','ShipperCode':'" + kdapi + "'" + ((kdapi == "SF" && kdtel.Length > 4) ? ",'CustomerName':'" + kdtel.Substring(kdtel.Length - 4, 4) + "'" : "") + ",'LogisticCode':'" + kdcode.Trim() + "'}";

                Dictionary<string, string> Dic = new Dictionary<string, string>();
                // RequestData is URL-encoded for the form, but DataSign is computed over the raw
                // requestData plus appkey. That signature is then base64-encoded from the MD5 text
                // and URL-encoded in turn.
                Dic.Add("RequestData", Utils.UrlEncode(requestData, Encoding.UTF8));
                Dic.Add("EBusinessID", ebusinessid);
                Dic.Add("RequestType", "8001");
                string datasign = Utils.EncodeBase64("UTF-8", Utils.MD5(requestData + appkey));
                Dic.Add("DataSign", Utils.UrlEncode(datasign, Encoding.UTF8));
                Dic.Add("DataType", "2");
                var h = new NetHelper();
                h.Method = NetHelper.RequestMethod.POST;
                h.Url = kdniaoHost + "/Ebusiness/EbusinessOrderHandle.aspx";
                //组装页面请求参数
                StringBuilder sPara = new StringBuilder();
                // Pairs are joined as key=value with "&". Values were already encoded above, so
                // they are not encoded again here.
                foreach (var temp in Dic)
                {
                    if (sPara.Length > 0)
                    {
                        sPara.Append("&");
                    }
                    sPara.Append(temp.Key + "=" + temp.Value);
                }

                h.PostData = sPara.ToString();
                string rehtml = h.SendRequest();
                Dictionary<string, object> reobj = JsonConvert.DeserializeObject<Dictionary<string, object>>(rehtml);
                // A response without "Success" becomes "接口异常", and Success false becomes "查询失败".
                // On true, the Traces array is parsed into rmodel.list, and a missing Traces key
                // falls into the catch.
                if (reobj.ContainsKey("Success"))
                {
                    if (Convert.ToBoolean(reobj["Success"]))
                    {
                        rmodel.list = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(reobj["Traces"].ToString());
                    }
                    else
                    {
                        rmodel.code = -1;
                        rmodel.msg = "查询失败";
                        return rmodel;
                    }
                }
                else
                {
                    rmodel.code = -1;
                    rmodel.msg = "接口异常";
                    return rmodel;
                }
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                rmodel.code = -1;
                rmodel.msg = ex.ToString();
                return rmodel;
            }
            rmodel.code = 0;
            rmodel.msg = "";
            return rmodel;
        }



        /// <summary>
        /// 快递鸟
        /// </summary>
        public static ReturnModel KDniaoKnow(string kdcode, Dictionary<string, object> apiInfo)
        {
            ReturnModel rmodel = new ReturnModel();
            try
            {
                string ebusinessid = apiInfo["api_appid"].ToString();
                string appkey = apiInfo["api_secret"].ToString();

                // Only LogisticCode is sent, untrimmed, unlike KDniaoSelect which trims it. The
                // signing and form building below follow the same steps as KDniaoSelect.
                string requestData = "{'LogisticCode':'" + kdcode + "'}";

                Dictionary<string, string> Dic = new Dictionary<string, string>();
                Dic.Add("RequestData", Utils.UrlEncode(requestData, Encoding.UTF8));
                Dic.Add("EBusinessID", ebusinessid);
                // This request type differs from KDniaoSelect's, and its successful answer carries
                // a "Shippers" array instead of "Traces".
                Dic.Add("RequestType", "2002");
                string datasign = Utils.EncodeBase64("UTF-8", Utils.MD5(requestData + appkey));
                Dic.Add("DataSign", Utils.UrlEncode(datasign, Encoding.UTF8));
                Dic.Add("DataType", "2");
                var h = new NetHelper();
                h.Method = NetHelper.RequestMethod.POST;
                h.Url = kdniaoHost + "/Ebusiness/EbusinessOrderHandle.aspx";
                //组装页面请求参数
                StringBuilder sPara = new StringBuilder();
                foreach (var temp in Dic)
                {
                    if (sPara.Length > 0)
                    {
                        sPara.Append("&");
                    }
                    sPara.Append(temp.Key + "=" + temp.Value);
                }

                h.PostData = sPara.ToString();
                string rehtml = h.SendRequest();
                Dictionary<string, object> reobj = JsonConvert.DeserializeObject<Dictionary<string, object>>(rehtml);
                if (reobj.ContainsKey("Success"))
                {
                    if (Convert.ToBoolean(reobj["Success"]))
                    {
                        // The Shippers array becomes rmodel.list; a false Success or a missing
                        // Success key is handled exactly as in KDniaoSelect.
                        rmodel.list = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(reobj["Shippers"].ToString());
                    }
                    else
                    {
                        rmodel.code = -1;
                        rmodel.msg = "查询失败";
                        return rmodel;
                    }
                }
                else
                {
                    rmodel.code = -1;
                    rmodel.msg = "接口异常";
                    return rmodel;
                }
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                rmodel.code = -1;
                rmodel.msg = ex.ToString();
                return rmodel;
            }
            rmodel.code = 0;
            rmodel.msg = "";
            return rmodel;
        }


        /// <summary>
        /// 汇聚打款
        /// </summary>
        public static ReturnModel JoinpayTixian(string mchid, string mchkey, string bianhao, string bankcode, string bankname, string banktype, string bankno, string money, string callbackUrl)
        {
            ReturnModel rmodel = new ReturnModel();
            // For account type "201" the bank channel number is blanked before it is signed and
            // sent.
            if (banktype == "201")
            {
                bankno = "";
            }
            try
            {

                var h = new NetHelper();
                h.Method = NetHelper.RequestMethod.POST;
                h.Url = joinpayHost + "/payment/pay/singlePay";
                h.ContentType = "application/json";
                string p1_userNo = mchid;
                string p2_productCode = "BANK_PAY_DAILY_ORDER";
                // The request time is local server time in "yyyy-MM-dd HH:mm:ss".
                string p3_requestTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                string p4_merchantOrderNo = bianhao;
                string p5_receiverAccountNoEnc = bankcode.Trim();
                string p6_receiverNameEnc = bankname.Trim();
                string p7_receiverAccountType = banktype.Trim();
                string p8_receiverBankChannelNo = bankno.Trim();
                string p9_paidAmount = money;
                string p10_currency = "201";
                string p11_isChecked = "202";
                string p12_paidDesc = "劳务费用";
                string p13_paidUse = "205";
                string p14_callbackUrl = callbackUrl;
                // The hmac is MD52 over the fourteen field values concatenated in p1 to p14 order,
                // followed by mchkey. The values placed in Dic below must match these exactly, or
                // the signature check fails.
                string hmac = Utils.MD52(p1_userNo + p2_productCode + p3_requestTime + p4_merchantOrderNo + p5_receiverAccountNoEnc + p6_receiverNameEnc + p7_receiverAccountType + p8_receiverBankChannelNo + p9_paidAmount + p10_currency + p11_isChecked + p12_paidDesc + p13_paidUse + p14_callbackUrl + mchkey);
                Dictionary<string, object> Dic = new Dictionary<string, object>();
                Dic.Add("userNo", p1_userNo);     //商户号
                Dic.Add("productCode", p2_productCode);
                Dic.Add("requestTime", p3_requestTime);
                Dic.Add("merchantOrderNo", p4_merchantOrderNo);
                Dic.Add("receiverAccountNoEnc", p5_receiverAccountNoEnc);
                Dic.Add("receiverNameEnc", p6_receiverNameEnc);
                Dic.Add("receiverAccountType", p7_receiverAccountType);
                Dic.Add("receiverBankChannelNo", p8_receiverBankChannelNo);
                Dic.Add("paidAmount", p9_paidAmount);
                Dic.Add("currency", p10_currency);
                Dic.Add("isChecked", p11_isChecked);
                Dic.Add("paidDesc", p12_paidDesc);
                Dic.Add("paidUse", p13_paidUse);
                Dic.Add("callbackUrl", p14_callbackUrl);
                Dic.Add("hmac", hmac);
                // The body is sent as JSON with an application/json content type, unlike
                // JoinpayCancel which posts a form string.
                h.PostData = Newtonsoft.Json.JsonConvert.SerializeObject(Dic);
                string rehtml = h.SendRequest();
                Dictionary<string, object> reobj = JsonConvert.DeserializeObject<Dictionary<string, object>>(rehtml);
                string ra_Status = reobj["statusCode"].ToString();

                // Any statusCode other than "2001" logs the response's data field under
                // Temp\JoinPay and returns the service's message.
                if (ra_Status != "2001")
                {
                    Log.WriteSysLog("Temp\\JoinPay", "APIBLL_JoinpayTixian|" + reobj["data"].ToString());
                    rmodel.msg = reobj["message"].ToString();
                    return rmodel;
                }
            }
            catch (Exception ex)
            {
                Log.WriteSysLog("Temp\\JoinPay", "APIBLL_JoinpayTixian|" + ex.ToString());
                rmodel.code = -1;
                rmodel.msg = ex.ToString();
                return rmodel;
            }
            // Only a "2001" status reaches this point and returns code 0 with "操作成功".
            rmodel.code = 0;
            rmodel.msg = "操作成功";
            return rmodel;
        }

        /// <summary>
        /// 汇聚取消
        /// </summary>
        public static ReturnModel JoinpayCancel(string mchid, string mchkey, string bianhao)
        {
            ReturnModel rmodel = new ReturnModel();
            try
            {

                var h = new NetHelper();
                h.Method = NetHelper.RequestMethod.POST;
                h.Url = joinpayHost + "/trade/closeOrder.action";

                string p1_MerchantNo = mchid;
                string p2_OrderNo = bianhao;
                string p3_FrpCode = "WEIXIN_XCX";
                // The hmac is MD52 over the merchant number, order number and the fixed FrpCode,
                // followed by mchkey, and is sent as a form field.
                string hmac = Utils.MD52(p1_MerchantNo + p2_OrderNo + p3_FrpCode + mchkey);
                h.PostData = "p1_MerchantNo=" + p1_MerchantNo + "&p2_OrderNo=" + p2_OrderNo + "&p3_FrpCode=" + p3_FrpCode + "&hmac=" + hmac;
                string rehtml = h.SendRequest();
                Dictionary<string, object> reobj = JsonConvert.DeserializeObject<Dictionary<string, object>>(rehtml);
                string ra_Status = reobj["ra_Status"].ToString();
                // ra_Status "100" means closed. Any other value is logged with the order number
                // and returned as -1 carrying rc_CodeMsg.
                if (ra_Status != "100")
                {
                    Log.WriteSysLog("APIBLL_JoinpayCancel|" + bianhao + "|" + reobj["rc_CodeMsg"].ToString());
                    rmodel.code = -1;
                    rmodel.msg = reobj["rc_CodeMsg"].ToString();
                    return rmodel;
                }
            }
            catch (Exception ex)
            {
                Log.WriteSysLog("APIBLL_JoinpayCancel|" + ex.ToString());
                rmodel.code = -1;
                rmodel.msg = ex.ToString();
                return rmodel;
            }
            rmodel.code = 0;
            rmodel.msg = "操作成功";
            return rmodel;
        }

        // 百度接口地址: 配置 BaiduHost 可指向他处, 默认百度的地址
        static readonly string baiduHost = System.Configuration.ConfigurationManager.AppSettings["BaiduHost"] ?? "https://aip.baidubce.com";

        /// <summary>
        /// 百度AI地址解析 - 获取TOKEN
        /// </summary>
        public static string BaiduGetToken(string appid, string secret)
        {
            string token = string.Empty;
            // Tokens are cached per appid under "baiduToken_" + appid, with a cacheTime of 600
            // passed to Utils.SetCache.
            int cacheTime = 600;
            token = Utils.GetCache("baiduToken_" + appid) as string;
            // A network request is made only when the cache has no usable string. If the reply
            // lacks access_token, nothing is cached and the empty or null value from the lookup is
            // returned, so the next call tries again.
            if (string.IsNullOrEmpty(token))
            {
                var h = new NetHelper();
                h.Method = NetHelper.RequestMethod.POST;
                // The token request sets the helper's SecurityProtocolType to "tls1" and posts the
                // client-credentials form.
                h.SecurityProtocolType = "tls1";
                h.Url = baiduHost + "/oauth/2.0/token";
                h.PostData = "grant_type=client_credentials&client_id=" + appid + "&client_secret=" + secret;

                string rehtml = h.SendRequest();
                Dictionary<string, object> reobj = JsonConvert.DeserializeObject<Dictionary<string, object>>(rehtml);
                if(reobj.ContainsKey("access_token"))
                {
                    token = reobj["access_token"].ToString();
                    Utils.SetCache("baiduToken_" + appid, token, cacheTime);
                }
            }
            return token;
        }

        /// <summary>
        /// 百度AI地址解析
        /// </summary>
        public static ReturnModel AddressBaiduSelect(string address, Dictionary<string, object> apiInfo)
        {
            ReturnModel rmodel = new ReturnModel();
            try
            {
                string ebusinessid = apiInfo["api_appid"].ToString();
                string appkey = apiInfo["api_secret"].ToString();
                // The token may come back empty. The parse request below is still sent with it,
                // and whatever the service answers is returned.
                string token = BaiduGetToken(ebusinessid, appkey);

                var h = new NetHelper();
                h.Method = NetHelper.RequestMethod.POST;
                h.ContentType = "application/json";
                h.Url = baiduHost + "/rpc/2.0/nlp/v1/address?charset=UTF-8&access_token=" + token;
                Dictionary<string, object> postData = new Dictionary<string, object>();
                postData.Add("text", address);
                h.PostData = Newtonsoft.Json.JsonConvert.SerializeObject(postData);
                string rehtml = h.SendRequest();
                Dictionary<string, object> reobj = JsonConvert.DeserializeObject<Dictionary<string, object>>(rehtml);
                // The whole response dictionary becomes rmodel.data without inspecting it. A
                // service-side error object still returns code 0, and callers must check the data
                // themselves.
                rmodel.data = reobj;

            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                rmodel.code = -1;
                rmodel.msg = ex.ToString();
                return rmodel;
            }
            rmodel.code = 0;
            rmodel.msg = "";
            return rmodel;
        }


        /// <summary>
        /// One NetHelper instance is kept for the whole class and reused by every getAddress call,
        /// which sets Method and Url on it before each request.
        /// </summary>
        static NetHelper netAddress = new NetHelper();
        /// <summary>
        /// 获取单个IP
        /// </summary>
        public static ReturnModel GetAddress(int datas_index,string num, string sessionid)
        {
            ReturnModel rmodel = new ReturnModel();
            if (sessionid != "")
            {
                BLLBase bllbase = new BLLBase(datas_index);
                // With a non-empty sessionid, a failed authorization is returned as is; an empty
                // sessionid skips the check.
                rmodel = bllbase.CheckUserAuthorization(sessionid);
                if (rmodel.code != 0)
                {
                    return rmodel;
                }
            }
            // The raw response text from getAddress is placed in rmodel.attr. Once past
            // authorization, the result is always code 0 with "操作成功", whatever that text contains.
            string address = getAddress(num);
            rmodel.attr = address;
            rmodel.code = 0;
            rmodel.msg = "操作成功";
            return rmodel;
        }

        /// <summary>
        /// 获取单个IP 算法
        /// </summary>
        public static string getAddress(string num)
        {
            netAddress.Method = NetHelper.RequestMethod.POST;
            // num is inserted unencoded into the query string. The request asks for txt output
            // with comma-separated entries (%2C) and Detail=0.
            netAddress.Url = proxyHost + "/allocate?Key=YOUR_PROXY_KEY&Num=" + num + "&AreaId=&DataFormat=txt&DataSeparator=%2C&Detail=0";
            string rehtml = netAddress.SendRequest();

            return rehtml;

        }

    }
}
