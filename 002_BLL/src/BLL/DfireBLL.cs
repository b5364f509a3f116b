/*
 * Fetches a store's orders for one date from a remote order gateway, page by page, and turns the
 * qualifying ones into reservation records tagged with a meal-period label taken from the store's
 * period settings. It then posts the batch to the site's own collection endpoint. Send reads the
 * store row and parses its period string, then builds each page request as a POST body signed by
 * RopUtils.sign. That signature is the parameters sorted by key, wrapped in the secret, then SHA-1
 * hashed to hex. A gateway failure or error code ends the call with code -1 and a message, and any
 * exception inside the request loop is logged and also yields -1.
 */
using CyriFen;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;

namespace BLL
{
    public class DfireBLL
    {
        // 网关地址: 配置 DfireHost 可指向他处, 默认二维火的地址
        private static string url = System.Configuration.ConfigurationManager.AppSettings["DfireHost"] ?? "https://gateway.2dfire.com";

        /// <summary>
        /// 拉取订单
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="apiInfo"></param>
        /// <returns></returns>
        public static ReturnModel Send(int datas_index, DataRow apiInfo, string currDate, string config_website)
        {
            ReturnModel retM = new ReturnModel();

            // The store row must hold store_shiduanset as '@'-separated entries of
            // 'start|end|init', for example "08:00|11:00|08:00@11:00|14:00|11:00" gives two
            // entries. This parsing runs before the try block, so an entry with fewer than three
            // parts throws out of Send instead of returning a -1 result.
            Dictionary<string, object> thisStore = SqlDao.StoreDao.StoreByID(datas_index, apiInfo["api_store"].ToString(), true);
            List<Dictionary<string, object>> dfireOrderList = new List<Dictionary<string, object>>();
            string shiduanStr = thisStore["store_shiduanset"].ToString();
            List<Dictionary<string, object>> shiduanList = new List<Dictionary<string, object>>();
            string[] shiduanArr = shiduanStr.Split('@');
            for (int i = 1; i <= shiduanArr.Length; i++)
            {
                string[] shiduanArrTr = shiduanArr[i - 1].Split('|');
                shiduanList.Add(new Dictionary<string, object>{
                    {"starttime",shiduanArrTr[0]},
                    {"endtime",shiduanArrTr[1]},
                    {"inittime",shiduanArrTr[2]}
                });
            }

            string appKey = apiInfo["api_appid"].ToString(); // 开发者appKey
            string secret = apiInfo["api_secret"].ToString(); // 开发者appSecret
            string entityId = apiInfo["api_attr"].ToString(); // 店铺id
            // The timestamp is milliseconds since the Unix epoch in UTC, computed once and reused
            // for every page request in this call.
            long timestamp = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds; // 时间戳
            try
            {
                // At most five pages of 50 are requested, so one call collects at most 250 orders.
                // Paging stops earlier when the gateway returns an empty data object.
                for (int i = 1; i <= 5; i++)
                {
                    Dictionary<string, string> parame = new Dictionary<string, string>();
                    parame.Add("method", "com.dfire.open.shop.order.query"); // api方法
                    parame.Add("appKey", appKey);
                    parame.Add("entityId", entityId);
                    parame.Add("currDate", currDate);
                    parame.Add("v", "1.0");
                    parame.Add("timestamp", timestamp.ToString());
                    parame.Add("env", "publish");
                    parame.Add("pageIndex", i.ToString());//第几页
                    parame.Add("pageSize", "50");

                    // The signature is computed before "sign" is added, so the sign value never
                    // covers itself.
                    string sign = RopUtils.sign(parame, secret); // 签名
                    parame.Add("sign", sign);

                    // The body repeats the nine signed parameters plus sign as a form-style
                    // string. Values are inserted as they are, with no URL encoding.
                    string Signature = String.Format("appKey={0}&timestamp={1}&sign={2}&v={3}&method={4}&entityId={5}&currDate={6}&env={7}&pageIndex={8}&pageSize={9}", parame["appKey"], parame["timestamp"], parame["sign"], parame["v"], parame["method"], parame["entityId"], parame["currDate"], parame["env"], parame["pageIndex"], parame["pageSize"]);

                    NetHelper net = new NetHelper();
                    net.Url = url;
                    net.Method = NetHelper.RequestMethod.POST;
                    net.PostData = Signature;

                    string response = net.SendRequest();

                    // A response beginning with "-1" is treated as a request failure. The whole
                    // call returns at once, and orders gathered from earlier pages are neither
                    // forwarded nor returned.
                    if (response.StartsWith("-1"))
                    {
                        retM.code = -1;
                        retM.msg = "请求异常";
                        return retM;
                    }
                    var jroot = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, object>>(response);
                    // A code of "1" means success. Its "data" field is itself JSON and is
                    // re-parsed from its string form, and its inner "data" holds the order list.
                    // Any other code returns the gateway's message.
                    if (jroot.ContainsKey("code"))
                    {
                        if (jroot["code"].ToString() == "1")
                        {
                            Dictionary<string, object> jdata = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, object>>(jroot["data"].ToString());

                            if (jdata.Count > 0)
                            {
                                var jdataList = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(jdata["data"].ToString());
                                foreach (Dictionary<string, object> jitem in jdataList)
                                {
                                    Dictionary<string, object> jorderVo = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, object>>(jitem["orderVo"].ToString());
                                    // Only orders whose status is "4" and that carry a seatCode
                                    // become records. All other orders are skipped silently.
                                    if (jorderVo["status"].ToString() == "4" && jorderVo.ContainsKey("seatCode"))
                                    {
                                        Dictionary<string, object> jtotalPayVo = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, object>>(jitem["totalPayVo"].ToString());

                                        // The payment summary's operateDate becomes the sell time
                                        // and decides the period. The order's openTime becomes
                                        // yuding_date.
                                        DateTime Yuding_selltime = Utils.ConvertStringToDateTime(jtotalPayVo["operateDate"].ToString());
                                        DateTime Yuding_date = Utils.ConvertStringToDateTime(jorderVo["openTime"].ToString());

                                        // Enabled periods are checked from the fifth down to the
                                        // first, and the first one whose start time (on the sell
                                        // time's own day) is not after the sell time wins.
                                        // Example: periods 2 and 4 are enabled with starts 11:00
                                        // and 17:00. A sell at 18:30 gets period 4's label, 12:00
                                        // gets period 2's, and 09:00 matches none and keeps this
                                        // default. Because && short-circuits, shiduanList[n] is
                                        // read only when its flag is 1, so the settings string
                                        // needs entries only up to the highest enabled period.
                                        string Yuding_shiduan = "晚餐";
                                        if (Convert.ToInt16(thisStore["store_shiduan5"]) == 1 && Yuding_selltime >= Convert.ToDateTime(Yuding_selltime.ToString("yyyy-MM-dd") + " " + shiduanList[4]["starttime"]?.ToString()))
                                        {
                                            Yuding_shiduan = "宵夜";
                                        }
                                        else if (Convert.ToInt16(thisStore["store_shiduan4"]) == 1 && Yuding_selltime >= Convert.ToDateTime(Yuding_selltime.ToString("yyyy-MM-dd") + " " + shiduanList[3]["starttime"]?.ToString()))
                                        {
                                            Yuding_shiduan = "晚餐";
                                        }
                                        else if (Convert.ToInt16(thisStore["store_shiduan3"]) == 1 && Yuding_selltime >= Convert.ToDateTime(Yuding_selltime.ToString("yyyy-MM-dd") + " " + shiduanList[2]["starttime"]?.ToString()))
                                        {
                                            Yuding_shiduan = "下午茶";
                                        }
                                        else if (Convert.ToInt16(thisStore["store_shiduan2"]) == 1 && Yuding_selltime >= Convert.ToDateTime(Yuding_selltime.ToString("yyyy-MM-dd") + " " + shiduanList[1]["starttime"]?.ToString()))
                                        {
                                            Yuding_shiduan = "午餐";
                                        }
                                        else if (Convert.ToInt16(thisStore["store_shiduan1"]) == 1 && Yuding_selltime >= Convert.ToDateTime(Yuding_selltime.ToString("yyyy-MM-dd") + " " + shiduanList[0]["starttime"]?.ToString()))
                                        {
                                            Yuding_shiduan = "上午";
                                        }

                                        // Money and people count are copied as raw JSON values
                                        // without conversion. Both dates are re-formatted as
                                        // "yyyy-MM-dd HH:mm:ss".
                                        Dictionary<string, object> yuding = new Dictionary<string, object>();
                                        yuding["yuding_money"] = jtotalPayVo["receiveAmount"];
                                        yuding["yuding_renshu"] = jorderVo["peopleCount"];
                                        yuding["yuding_area"] = jorderVo["seatName"];
                                        yuding["yuding_areacode"] = jorderVo["seatCode"];
                                        yuding["yuding_date"] = Yuding_date.ToString("yyyy-MM-dd HH:mm:ss");
                                        yuding["yuding_shiduan"] = Yuding_shiduan;
                                        yuding["yuding_selltime"] = Yuding_selltime.ToString("yyyy-MM-dd HH:mm:ss");
                                        dfireOrderList.Add(yuding);
                                    }
                                }
                            }
                            else
                            {
                                break;
                            }
                        }
                        else
                        {
                            retM.code = -1;
                            retM.msg = jroot["message"].ToString();
                            return retM;
                        }
                    }
                    else
                    {
                        retM.code = -1;
                        retM.msg = "没有返回数据";
                        return retM;
                    }
                }

                // The batch is forwarded only when at least one order qualified, with a 300-second
                // timeout. The forward's response is not read, so Send reports code 0 whatever
                // that endpoint answers.
                if (dfireOrderList.Count > 0)
                {
                    //发送到2dfire收集者
                    NetHelper net_2dfire = new NetHelper();
                    net_2dfire.Method = NetHelper.RequestMethod.POST;
                    net_2dfire.Url = config_website + "/Api/Yuding/YudingGetData.aspx";
                    net_2dfire.Timeout = 300 * 1000;

                    Dictionary<string, object> data = new Dictionary<string, object>();
                    data["company"] = apiInfo["api_company"].ToString();
                    data["store"] = apiInfo["api_store"].ToString();
                    data["databasetype"] = 99;
                    data["list"] = dfireOrderList;
                    data["list2"] = new List<Dictionary<string, object>>();
                    net_2dfire.PostData = Newtonsoft.Json.JsonConvert.SerializeObject(data);
                    net_2dfire.SendRequest();
                }

                // On success the collected records are also returned to the caller, even when the
                // list is empty.
                retM.list = dfireOrderList;
                retM.code = 0;
                retM.msg = "";
                return retM;

            }
            catch (Exception ex)
            {
                // Any exception raised inside the try, including JSON parsing errors or missing
                // keys in the gateway response, is logged in full and reported as a generic -1
                // result.
                Log.WriteSysLog(ex.ToString());
                retM.code = -1;
                retM.msg = "系统错误";
                return retM;
            }
        }
    }

    /// <summary>
    /// Signing and hashing helpers for the gateway request. sign and getSHA1Digest work as a pair.
    /// </summary>
    public static class RopUtils
    {
        /// <summary>
        /// 签名
        /// </summary>
        /// <param name="dicParamValues"></param>
        /// <param name="strSecret"></param>
        /// <returns></returns>
        public static string sign(Dictionary<string, string> dicParamValues, string strSecret)
        {
            try
            {
                var strBuilder = new System.Text.StringBuilder();
                var arrKeys = dicParamValues.Keys.ToArray();
                // Keys are sorted ordinally, so the string becomes secret +
                // "appKey<v>currDate<v>entityId<v>env<v>method<v>pageIndex<v>pageSize<v>timestamp<v>v<v>"
                // + secret, with no separators between keys and values.
                Array.Sort(arrKeys, (a, b) => string.CompareOrdinal(a, b));
                strBuilder.Append(strSecret);
                foreach (var strKey in arrKeys)
                {
                    strBuilder.Append(strKey).Append(dicParamValues[strKey]);
                }
                strBuilder.Append(strSecret);
                string answer = getSHA1Digest(strBuilder.ToString());
                return answer;
            }
            catch (System.IO.IOException)
            {
                // The only IOException expected here is the one getSHA1Digest raises from an
                // InvalidOperationException. In that case an empty signature is returned instead
                // of throwing.
                return "";
            }

        }
        public static string getSHA1Digest(string strData)
        {
            var buf = new System.Text.StringBuilder();
            try
            {
                // The string is hashed as UTF-8. Each of the 20 hash bytes becomes two uppercase
                // hex digits, giving 40 characters.
                var sha1 = new System.Security.Cryptography.SHA1CryptoServiceProvider();
                var sha1Byte = sha1.ComputeHash(System.Text.Encoding.UTF8.GetBytes(strData));
                foreach (byte itemByte in sha1Byte)
                {
                    buf.Append(itemByte.ToString("X2"));
                }
            }
            catch (System.InvalidOperationException e)
            {
                throw new System.IO.IOException(e.Message);
            }
            return buf.ToString();
        }
        /// <summary>
        /// MD5加密
        /// </summary>
        /// <param name="strInput"></param>
        /// <param name="strCharsetName"></param>
        /// <returns></returns>
        public static string CreateMD5Hash(string strInput, string strCharsetName)
        {
            // The input is encoded with the charset named by the caller, and GetEncoding throws if
            // that name is unknown. The 16-byte hash is written as 32 lowercase hex digits.
            var md5Hasher = System.Security.Cryptography.MD5.Create();
            var arrInput = System.Text.Encoding.GetEncoding(strCharsetName).GetBytes(strInput);
            var arrHashedBytes = md5Hasher.ComputeHash(arrInput);
            var buf = new System.Text.StringBuilder();
            foreach (var b in arrHashedBytes)
            {
                buf.Append(b.ToString("x2"));
            }
            return buf.ToString();
        }
    }
}
