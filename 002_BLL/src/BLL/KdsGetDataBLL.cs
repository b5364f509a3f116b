/*
 * Parses a JSON request naming a store, company, date range and a list of goods rows, then checks
 * that the store exists, is open and has not reached its end date. Calls are throttled per store
 * with a cached counter and a one-minute window. The store's goods added within the date range are
 * loaded, and each incoming row of type "0" yields a unit price that updates the matching database
 * row when price or quantity differ. Results and handled errors are serialized from the shared rtn
 * dictionary at the end label.
 */
using CyriFen;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Newtonsoft.Json;
using SqlDao;

namespace BLL
{
    public class KdsGetDataBLL
    {
        public static string KdsGetData(string requestStr)
        {
            // rtn starts as success; each failure branch overwrites code and message, then jumps
            // to end.
            Dictionary<string, object> rtn = new Dictionary<string, object>();
            rtn.Add("code", "0");
            rtn.Add("message", "SUCCESS");

            Int32 datas_index = 0;
            string company_id = "";
            string store_id = "";
            // With the default "1", every row is skipped later, because only type "0" fills in the
            // price and id.
            string databasetype = "1"; //数据类型 0使用当前数据，1是历史数据
            string startdate = "";
            string enddate = "";
            List<Dictionary<string, object>> List_data = null;

            //解析数据
            try
            {
                // Any failure here is caught and reported as 42002, including a null parse result
                // or a datas_index outside the Int16 range.
                Dictionary<string, object> dics = JsonConvert.DeserializeObject<Dictionary<string, object>>(requestStr);
                if (dics.ContainsKey("datas_index"))
                    datas_index = Convert.ToInt16(dics["datas_index"]);
                if (dics.ContainsKey("company"))
                    company_id = dics["company"].ToString();
                if (dics.ContainsKey("store"))
                    store_id = dics["store"].ToString();
                if (dics.ContainsKey("databasetype"))
                    databasetype = dics["databasetype"].ToString();
                if (dics.ContainsKey("startdate"))
                    startdate = dics["startdate"].ToString();
                if (dics.ContainsKey("enddate"))
                    enddate = dics["enddate"].ToString();
                // The list value is a JSON token whose text is parsed again into row dictionaries;
                // without this key List_data stays null when the rows are looped over.
                if (dics.ContainsKey("list"))
                    List_data = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(dics["list"].ToString());
            }
            catch
            {
                rtn["code"] = "42002";
                rtn["message"] = "网关接口参数验证失败,不是有效的JSON数据格式";
                goto end;
            }
            Log.WriteSysLog("Temp\\GetData", Utils.GetClientIP());

            //获取门店详情
            Dictionary<string, object> dicstore = StoreDao.StoreByID(datas_index, store_id, true);
            // An empty result is treated as no such store; the closed and expired checks run only
            // after this one.
            if (dicstore.Count == 0)
            {
                rtn["code"] = "40002";
                rtn["message"] = "门店不存在";
                goto end;
            }
            if (Convert.ToInt16(dicstore["store_isok"]) == 0)
            {
                rtn["code"] = "40004";
                rtn["message"] = "门店已关闭";
                goto end;
            }
            if (Convert.ToDateTime(dicstore["store_enddate"]) < DateTime.Now)
            {
                rtn["code"] = "40007";
                rtn["message"] = "门店已到期";
                goto end;
            }

            //api调用超限
            object objapilog = Utils.GetCache("kdsgetdata_tmp_" + store_id);
            // The cache entry holds a call count and the start time of the current window.
            Dictionary<string, object> dicapilog = new Dictionary<string, object>();
            if (objapilog != null)
                dicapilog = (Dictionary<string, object>)objapilog;
            else
            {
                dicapilog.Add("store_apinumbe", 0);
                dicapilog.Add("store_apitime", DateTime.Now);
            }
            // A window older than one minute is reset to count 0, and the call that resets it is
            // not counted.
            if (Convert.ToDateTime(dicapilog["store_apitime"]).AddMinutes(1) < DateTime.Now)
            {
                dicapilog["store_apinumbe"] = 0;
                dicapilog["store_apitime"] = DateTime.Now;
                Utils.SetCache("kdsgetdata_tmp_" + store_id, dicapilog, 60);
            }
            else
            {
                // Stored counts 0 to 5 pass and are incremented, so a fresh window admits six
                // calls (count reaches 6) and the seventh gets 40006.
                if (Convert.ToInt32(dicapilog["store_apinumbe"]) > 5)
                {
                    Log.WriteSysLog("Temp\\GetData", dicstore["store_name"].ToString() + "-门店API调用次数超限");
                    rtn["code"] = "40006";
                    rtn["message"] = "门店API调用次数超限";
                    goto end;
                }
                else
                {
                    dicapilog["store_apinumbe"] = Convert.ToInt32(dicapilog["store_apinumbe"]) + 1;
                    Utils.SetCache("kdsgetdata_tmp_" + store_id, dicapilog, 60);
                }
            }


            //数据
            Int32 updatecut = 0;
            try
            {
                //取商品清单
                List<Dictionary<string, object>> dicgoods = DALHelp.Selects(datas_index, "select cygoods_idapi,cygoods_price,cygoods_numbetrue,cygoods_id from db_cygoods with (nolock) where cygoods_adddate>@startdate and cygoods_adddate<@enddate and cygoods_company=@cygoods_company and cygoods_store=@cygoods_store"
               , DBHelper.CreateParameter("startdate", DbType.DateTime, startdate), DBHelper.CreateParameter("enddate", DbType.DateTime, enddate),
               DBHelper.CreateParameter("cygoods_company", DbType.Int32, company_id), DBHelper.CreateParameter("cygoods_store", DbType.Int32, store_id));

                //获取的数据对比修改
                foreach (Dictionary<string, object> dics in List_data)
                {
                    // These are reset for each row, so a row that is not of type "0" keeps price 0
                    // and is skipped.
                    decimal goods_price = 0;
                    decimal goods_numbetrue = 0;
                    string goods_idapi = "";
                    if (databasetype == "0")
                    {
                        goods_idapi = dics["sc_id"].ToString();
                        decimal zmoney = Convert.ToDecimal(dics["cygoods_money"]);
                        goods_numbetrue = Convert.ToDecimal(dics["cygoods_numbetrue"]);
                        // Example: money 25.00 over quantity 3 gives 8.33. Decimal Math.Round
                        // rounds midpoints to even, and a zero quantity leaves the price at 0.
                        if (goods_numbetrue > 0)
                            goods_price = Math.Round(zmoney / goods_numbetrue, 2);
                    }

                    if (goods_price <= 0 || goods_idapi == "") continue;
                    // Only a row with the same idapi whose price or quantity differs matches, so
                    // unchanged goods cause no write; if several match, only the first is updated.
                    Int32 indexs = dicgoods.FindIndex(a => a["cygoods_idapi"].ToString() == goods_idapi && (Convert.ToDecimal(a["cygoods_price"]) != goods_price || Convert.ToDecimal(a["cygoods_numbetrue"]) != goods_numbetrue));
                    if (indexs > -1)
                    {
                        // updatecut sums the affected-row counts from each update keyed on the
                        // matched cygoods_id.
                        updatecut += DBHelper.DBNList[datas_index].ExecuteNonQuery("update db_cygoods set cygoods_price=@cygoods_price,cygoods_numbetrue=@cygoods_numbetrue where cygoods_id=@cygoods_id"
                            , DBHelper.CreateParameter("cygoods_id", DbType.String, dicgoods[indexs]["cygoods_id"]), DBHelper.CreateParameter("cygoods_price", DbType.Decimal, goods_price), DBHelper.CreateParameter("cygoods_numbetrue", DbType.Decimal, goods_numbetrue));
                    }
                }
                // The received count includes skipped rows, for example "10 received, 3 updated".
                rtn["message"] = "成功获取数据" + List_data.Count.ToString() + "条，更新" + updatecut.ToString() + "条";
                Log.WriteSysLog("Temp\\GetData", store_id + "成功获取数据" + List_data.Count.ToString() + "条，更新" + updatecut.ToString() + "条");
            }
            catch (Exception v)
            {
                // Full exception text goes only to the log; the caller gets the generic 42005
                // message.
                Log.WriteSysLog("42005\t" + v.ToString());
                rtn["code"] = "42005";
                rtn["message"] = "API网关调用接口失败";
            }

        // Single exit for success and every handled error, so the response always keeps the same
        // shape.
        end:
            return JsonConvert.SerializeObject(rtn);
        }

    }

}
