/*
 * Pulls one day's sales detail for a store from a remote POS report API and forwards it to the
 * site's booking import endpoint. Send reads the store's period settings and logs in with an MD5
 * of account, app id and secret to obtain a bearer token. It then pages through the sales report
 * 20 rows at a time, mapping each row to a booking-style dictionary labelled with a meal period.
 * The rows are uploaded in one POST only when at least one was collected, and the same list is
 * returned in the ReturnModel.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Newtonsoft.Json;
using CyriFen;

namespace BLL
{
    public class Pos51BLL
    {
        // 接口地址: 配置 Pos51Host 可指向他处, 默认 51pos 的地址
        private static string url = (System.Configuration.ConfigurationManager.AppSettings["Pos51Host"] ?? "https://ydt.51pos.com") + "/api";

        public static ReturnModel Send(int datas_index, DataRow apiInfo, string currDate, string config_website)
        {
            ReturnModel result = new ReturnModel();
            Dictionary<string, object> store = SqlDao.StoreDao.StoreByID(datas_index, apiInfo["api_store"].ToString(), true);
            List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();

            List<Dictionary<string, object>> shiduanList = new List<Dictionary<string, object>>();
            // store_shiduanset holds '@'-separated segments of the form start|end|init, and the
            // period loop below indexes the first five by position. This parsing runs before the
            // try block, so a segment with fewer than three parts throws out of Send instead of
            // returning code -1.
            foreach (string segment in store["store_shiduanset"].ToString().Split('@'))
            {
                string[] parts = segment.Split('|');
                shiduanList.Add(new Dictionary<string, object>
                {
                    { "starttime", parts[0] },
                    { "endtime", parts[1] },
                    { "inittime", parts[2] }
                });
            }

            string appId = apiInfo["api_appid"].ToString();
            string secret = apiInfo["api_secret"].ToString();
            string account = apiInfo["api_attr"].ToString();
            // The login password is the MD5 of account, app id and secret, concatenated in that
            // order.
            string password = Utils.MD5(account + appId + secret);
            string warehouseNo = apiInfo["api_attr2"].ToString();

            // Five period labels, in the same order as store_shiduan1..5 and the first five
            // shiduanset segments.
            string[] shiduanNames = { "上午", "午餐", "下午茶", "晚餐", "宵夜" };

            try
            {
                NetHelper net = new NetHelper();
                net.Method = NetHelper.RequestMethod.GET;
                net.Url = url + "/User/userLogin?IsJump=false&TAccount=" + account + "&OldPass=" + password + "&UserID=" + appId;
                string responseText = net.SendRequest();
                // A reply starting with -1 is treated as a failed request.
                if (responseText.StartsWith("-1"))
                {
                    result.code = -1;
                    result.msg = "请求异常";
                    return result;
                }

                Dictionary<string, object> response = JsonConvert.DeserializeObject<Dictionary<string, object>>(responseText);
                // The token sits at Data.token.TokenStr, and each level is re-parsed from its JSON
                // text. If any level is missing, the token stays empty, no report is fetched, and
                // Send still returns code 0 with an empty list.
                string token = "";
                if (response.ContainsKey("Data"))
                {
                    Dictionary<string, object> data = JsonConvert.DeserializeObject<Dictionary<string, object>>(response["Data"].ToString());
                    if (data.ContainsKey("token"))
                    {
                        Dictionary<string, object> tokenInfo = JsonConvert.DeserializeObject<Dictionary<string, object>>(data["token"].ToString());
                        if (tokenInfo.ContainsKey("TokenStr"))
                        {
                            token = tokenInfo["TokenStr"].ToString();
                        }
                    }
                }

                if (token.Length > 0)
                {
                    net.Method = NetHelper.RequestMethod.POST;
                    net.ContentType = "application/json";
                    net.Url = url + "/POSSaleReportDetail/Get_PR_scRpt_posSaleDtl";
                    int page = 1;
                    int rowCount = 20;
                    // Paging continues while a page returns 20 rows; a short page or a missing
                    // Data ends it. For example, 45 rows take pages 1 to 3, returning 20, 20 and
                    // 5. A total that is an exact multiple of 20 costs one extra request that
                    // returns nothing.
                    while (rowCount >= 20)
                    {
                    // Begin and end are both currDate with the full 00:00 to 23:59 window, so each
                    // call covers one day.
                    net.PostData = "{\"page\":" + page + ",\"perPage\":20,\"orderby\":\"\",\"columns\":{\"YSWarehouseNo\":\"" + warehouseNo + "\",\"begin\":\"" + currDate + "\",\"end\":\"" + currDate + "\",\"TimeType\":\"N\",\"bTime\":\"00:00\",\"eTime\":\"23:59\",\"checkedTime\":\"N\",\"active\":\"first\"}}";
                    net.Authorization = "Bearer " + token;
                    responseText = net.SendRequest();
                    if (responseText.StartsWith("-1"))
                    {
                        result.code = -1;
                        result.msg = "请求异常";
                        return result;
                    }

                    response = JsonConvert.DeserializeObject<Dictionary<string, object>>(responseText);
                    rowCount = 0;
                    if (response.ContainsKey("Data"))
                    {
                        List<Dictionary<string, object>> rows = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(response["Data"].ToString());
                        rowCount = rows.Count;
                        foreach (Dictionary<string, object> row in rows)
                        {
                            string sellTime = Convert.ToDateTime(row["operDate"]).ToString("yyyy-MM-dd HH:mm:ss");
                            DateTime deskDate = Convert.ToDateTime(row["operDeskDate"]);
                            DateTime operDate = Convert.ToDateTime(row["operDate"]);

                            string shiduan = "晚餐";
                            // Scans the periods from the fifth back to the first and takes the
                            // latest enabled one whose start time, on the sale's date, is not
                            // after operDate. For example, enabled starts of 11:00 and 17:00 with
                            // a 15:30 sale pick the 11:00 period. If none qualifies, the preset
                            // fourth label is kept.
                            for (int k = 4; k >= 0; k--)
                            {
                                if (Convert.ToInt16(store["store_shiduan" + (k + 1)]) == 1
                                    && operDate >= Convert.ToDateTime(operDate.ToString("yyyy-MM-dd") + " " + shiduanList[k]["starttime"]?.ToString()))
                                {
                                    shiduan = shiduanNames[k];
                                    break;
                                }
                            }

                            Dictionary<string, object> item = new Dictionary<string, object>();
                            item["yuding_money"] = row["payAmt"];
                            item["yuding_area"] = row["deskName"];
                            // yuding_date comes from operDeskDate, while yuding_selltime and the
                            // period come from operDate.
                            item["yuding_date"] = deskDate.ToString("yyyy-MM-dd HH:mm:ss");
                            item["yuding_shiduan"] = shiduan;
                            item["yuding_selltime"] = sellTime;
                            list.Add(item);
                        }
                    }
                    page++;
                    }
                }

                // The upload's reply is ignored; only an exception thrown by it changes the
                // result.
                if (list.Count > 0)
                {
                    NetHelper upload = new NetHelper();
                    upload.Method = NetHelper.RequestMethod.POST;
                    upload.Url = config_website + "/Api/Yuding/YudingGetData.aspx";
                    upload.Timeout = 300000;
                    Dictionary<string, object> postData = new Dictionary<string, object>();
                    postData["company"] = apiInfo["api_company"].ToString();
                    postData["store"] = apiInfo["api_store"].ToString();
                    postData["databasetype"] = 89;
                    postData["list"] = list;
                    postData["list2"] = new List<Dictionary<string, object>>();
                    upload.PostData = JsonConvert.SerializeObject(postData);
                    upload.SendRequest();
                }

                result.list = list;
                result.code = 0;
                result.msg = "";
                return result;
            }
            catch (Exception ex)
            {
                // Any exception from the requests, paging, parsing or upload is logged in full and
                // reported as code -1.
                Log.WriteSysLog(ex.ToString());
                result.code = -1;
                result.msg = "系统错误";
                return result;
            }
        }
    }
}
