/*
 * Takes queued kitchen-order jobs one at a time on a timer, reads each order's header and dish
 * rows from SQL Server, and sends the bundle either to an in-process handler or to a remote HTTP
 * endpoint. Jobs wait in the shared static bsList2 queue. KdsTime_Tick2 pauses the timer, removes
 * the oldest job under the queue lock and runs OrderOne. OrderOne picks its WHERE clauses and
 * detail query from the order type string and packs everything into one JSON object. It then acts
 * on the reply: SignalR pushes to the screens named in loginlist or tvloginlist, and printer
 * output for each gongxulist entry, while a "-1" reply puts the job back on the queue with a
 * higher attempt count.
 */
using BLL;
using Microsoft.AspNet.SignalR;
using Newtonsoft.Json;
using Print;
using CyriFen;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
namespace KdsServer
{
    public class DataSHBLL
    {
        private delegate void AsyncOrderOne(string bs_code,string datetime,string ordertype,int cishu);
        //订单
        public static List<Dictionary<string, object>> bsList2 = new List<Dictionary<string, object>>();
        /// <summary>
        /// Must be assigned before the first tick, because the callback calls Change on it to stop
        /// and restart itself.
        /// </summary>
        public static Timer KdsTime3;
        /// <summary>
        /// One shared instance: OrderOne sets Method, Url, Timeout and PostData on it before each
        /// SendRequest.
        /// </summary>
        public static CyriFen.NetHelper net = new CyriFen.NetHelper();
        public static void KdsTime_Tick2(object o)
        {
            // This unlocked count check is only a cheap pre-filter; the count is checked again
            // inside the lock.
            if (bsList2.Count>0)
            {
                // A due time of -1 (Timeout.Infinite) stops further callbacks, so no new ticks
                // start on other pool threads while a slow job runs; an HTTP call alone can take
                // up to 300000 ms.
                KdsTime3.Change(-1, 0);
                lock (bsList2)
                {
                    // Another thread may have emptied the queue since the first check; the timer
                    // is restarted before returning, or it would stay stopped for good.
                    if (bsList2.Count == 0)
                    {
                        KdsTime3.Change(10000, 10000);
                        return;
                    }
                    // Index 0 is the oldest entry, so jobs are handled first in, first out.
                    string bianhao = bsList2[0]["bianhao"].ToString();
                    string pici = bsList2[0]["pici"].ToString();
                    string ordertype = bsList2[0]["ordertype"].ToString();
                    var cishu = Convert.ToInt16(bsList2[0]["cishu"]);
                    bsList2.RemoveAt(0);
                    // OrderOne runs while this thread holds the lock, so other writers to bsList2
                    // wait until it finishes; its own re-enqueue takes the same lock again, which
                    // Monitor allows on the same thread.
                    OrderOne(bianhao, pici, ordertype, cishu);
                }
                // Ticks resume after 10 s and each tick handles one job, so a backlog of 6 jobs
                // takes about a minute to drain.
                KdsTime3.Change(10000, 10000);
            }
        }
        /// <summary>
        /// Builds the header list (ssList) plus, depending on ordertype, one detail list. It posts
        /// them together and then dispatches the reply to screens and printers; all errors end in
        /// the catch at the bottom.
        /// </summary>
        public static void OrderOne(string bianhao, string pici,string ordertype,int cishu)
        {
            try
            {
                List<Dictionary<string, object>> ssList = new List<Dictionary<string, object>>();//上传订单桌头 
                List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();//上传订单点菜
                List<Dictionary<string, object>> list2 = new List<Dictionary<string, object>>();//上传催单
                List<Dictionary<string, object>> list3 = new List<Dictionary<string, object>>();//空的
                List<Dictionary<string, object>> list4 = new List<Dictionary<string, object>>();
                List<Dictionary<string, object>> list5 = new List<Dictionary<string, object>>();
                string jsonstrorder = "";
                string jsonstrdetail = "";

                // Only the WHERE fragments differ per type; both queries below bind @bianhao and
                // @pici to them.
                if (ordertype == "单品转台")
                {
                    // bianhao is an order id here, and every detail row of that order is read,
                    // with no batch filter.
                    jsonstrorder = @"where orders.id=@bianhao";
                    jsonstrdetail = @"where orderid=@bianhao order by detail.id";
                }
                else if (ordertype== "更换客位")
                {
                    // bianhao is a table name; with top 1 and descending id, the newest order on
                    // that table is chosen. jsonstrdetail stays empty because no detail query uses
                    // it for this type.
                    jsonstrorder = @"where tables.name=@bianhao order by orders.id desc";
                }
                else if (ordertype == "催单"|| ordertype == "整桌催菜")
                {
                    jsonstrorder = @"where tables.name=@bianhao order by orders.id desc";
                }
                else if (ordertype == "退单")
                {
                    // Detail rows are limited to batch addnum when pici is non-empty, without the
                    // oldorderid condition used for other types.
                    jsonstrorder = @"where orders.id=@bianhao";
                    jsonstrdetail = @"where orderid=@bianhao";
                    if (pici != "")
                    {
                        jsonstrdetail += @" and addnum=@pici";
                    }
                    jsonstrdetail += @" order by detail.id";
                }
                else
                {
                    // Example: bianhao "120" and pici "2" give "where orderid=@bianhao and
                    // oldorderid is null and addnum=@pici order by detail.id"; an empty pici reads
                    // every batch.
                    jsonstrorder = @"where orders.id=@bianhao";
                    jsonstrdetail = @"where orderid=@bianhao and oldorderid is null";
                    if (pici != "")
                    {
                        jsonstrdetail += @" and addnum=@pici";
                    }
                    jsonstrdetail += @" order by detail.id";
                }
                // The column aliases become the JSON keys of the header row; saletype is always an
                // empty string.
                string fieldstr = @"select top 1 orders.id as idapi,'' as saletype,orderdatetime as datetime,describe as memo,peoplenum as renshu,tables.id as area_idapi,tables.name as area_name,hall.name as area_parent from orders left join tables on tables.id=orders.tableid left join hall on hall.id=orders.hallid " + jsonstrorder;
                string connstr2 = Form1.config.connstr2;
                using (SqlConnection conn10w = new SqlConnection(connstr2))
                {
                    conn10w.Open();
                    SqlCommand comm10w_2 = new SqlCommand(fieldstr, conn10w);
                    // A null value is sent as DBNull; @pici is bound even when the WHERE fragment
                    // does not use it.
                    comm10w_2.Parameters.AddWithValue("@bianhao", (object)bianhao ?? DBNull.Value);
                    comm10w_2.Parameters.AddWithValue("@pici", (object)pici ?? DBNull.Value);
                    // Each row is copied into a dictionary keyed by column alias, so the payload
                    // mirrors the SELECT list.
                    var dr10w_2 = comm10w_2.ExecuteReader();
                    while (dr10w_2.Read())
                    {
                        var obj = new Dictionary<string, object>();
                        for (int i = 0; i < dr10w_2.FieldCount; i++)
                        {
                            obj.Add(dr10w_2.GetName(i), dr10w_2[i]);
                        }
                        ssList.Add(obj);
                    }
                    dr10w_2.Close();
                }
                // Without a header row the job ends here: Tingxing is called, a line tagged "1" is
                // logged, and nothing is sent or re-queued.
                if (ssList.Count == 0)
                {
                    DataMTBLL.Tingxing();
                    Log.WriteSysLog("Temp\\debug", ordertype + "1|" + bianhao + "|" + pici);
                    return;
                }
                // Only "点单" and "加单" read dish rows in this branch; other types handled by the
                // final else above send the header alone.
                if (ordertype == "点单" || ordertype == "加单")
                {
                    // cygoods_type is fixed at 1. The left join on order, batch and type adds
                    // odba.obgd as memo, which is null when no odba row matches.
                    fieldstr = @"select 1 as cygoods_type,detail.id as idapi,menuid as goods_idapi,categoryid as goods_cate2api,mnty as cygoods_pkgflg,addnum as addtype,smid as cygoods_pkgparentapi,menuname as goods_name,quantity as goods_numbe,unit as unit_name,oddt as datetime,describe as goods_memo,odba.obgd as memo from detail left join odba on odba.oboi=detail.orderid and odba.oban=detail.addnum and odba.obtyp=detail.type " + jsonstrdetail;
                    using (SqlConnection conn10w2 = new SqlConnection(connstr2))
                    {
                        conn10w2.Open();
                        SqlCommand comm10w2_2 = new SqlCommand(fieldstr, conn10w2);
                        comm10w2_2.Parameters.AddWithValue("@bianhao", (object)bianhao ?? DBNull.Value);
                        comm10w2_2.Parameters.AddWithValue("@pici", (object)pici ?? DBNull.Value);
                        var dr10w2_2 = comm10w2_2.ExecuteReader();
                        while (dr10w2_2.Read())
                        {
                            var obj = new Dictionary<string, object>();
                            for (int i = 0; i < dr10w2_2.FieldCount; i++)
                            {
                                obj.Add(dr10w2_2.GetName(i), dr10w2_2[i]);
                            }
                            list.Add(obj);
                        }
                        dr10w2_2.Close();
                    }
                    // Unlike a missing header, an empty dish list does not stop the job: it is
                    // logged with tag "2" and the bundle is still sent.
                    if (list.Count == 0)
                    {
                        DataMTBLL.Tingxing();
                        Log.WriteSysLog("Temp\\debug", ordertype + "2|" + bianhao + "|" + pici);
                    }
                    // A batch holding only the single dish named "起菜" is sent as "整桌起菜"; this
                    // rewritten type is also what CreateText receives and what a retry re-queues.
                    if (list.Count == 1 && list[0]["goods_name"].ToString() == "起菜")
                    {
                        ordertype = "整桌起菜";
                    }
                }
                else if (ordertype == "退单")
                {
                    // cygoods_type is fixed at 2; there is no odba join, so these rows carry no
                    // memo fields.
                    fieldstr = @"select 2 as cygoods_type,detail.id as idapi,menuid as goods_idapi,categoryid as goods_cate2api,mnty as cygoods_pkgflg,addnum as addtype,smid as cygoods_pkgparentapi,menuname as goods_name,quantity as goods_numbe,unit as unit_name,oddt as datetime from detail " + jsonstrdetail;
                    using (SqlConnection conn10w2 = new SqlConnection(connstr2))
                    {
                        conn10w2.Open();
                        SqlCommand comm10w2_2 = new SqlCommand(fieldstr, conn10w2);
                        comm10w2_2.Parameters.AddWithValue("@bianhao", (object)bianhao ?? DBNull.Value);
                        comm10w2_2.Parameters.AddWithValue("@pici", (object)pici ?? DBNull.Value);
                        var dr10w2_2 = comm10w2_2.ExecuteReader();
                        while (dr10w2_2.Read())
                        {
                            var obj = new Dictionary<string, object>();
                            for (int i = 0; i < dr10w2_2.FieldCount; i++)
                            {
                                obj.Add(dr10w2_2.GetName(i), dr10w2_2[i]);
                            }
                            list.Add(obj);
                        }
                        dr10w2_2.Close();
                    }
                    if (list.Count == 0)
                    {
                        DataMTBLL.Tingxing();
                        Log.WriteSysLog("Temp\\debug", ordertype + "3|" + bianhao + "|" + pici);
                    }
                }
                else if (ordertype == "催单" || ordertype == "整桌催菜")
                {
                    // Reads rows stored under the negated header id, so idapi 57 gives "where
                    // orderid=-57". The id is written into the SQL text, so this command binds no
                    // parameters.
                    jsonstrdetail = $@"where orderid=-{ssList[0]["idapi"].ToString()} order by detail.id";
                    fieldstr = @"select menuid as goods_idapi,menuname as goods_name,oddt as datetime from detail " + jsonstrdetail;
                    using (SqlConnection conn10w2 = new SqlConnection(connstr2))
                    {
                        conn10w2.Open();
                        SqlCommand comm10w2_2 = new SqlCommand(fieldstr, conn10w2);
                        var dr10w2_2 = comm10w2_2.ExecuteReader();
                        while (dr10w2_2.Read())
                        {
                            var obj = new Dictionary<string, object>();
                            for (int i = 0; i < dr10w2_2.FieldCount; i++)
                            {
                                obj.Add(dr10w2_2.GetName(i), dr10w2_2[i]);
                            }
                            // These rows go to list2 and list stays empty for this type.
                            list2.Add(obj);
                        }
                        dr10w2_2.Close();
                    }
                }
                else if (ordertype == "更换客位")
                {

                }
                else if (ordertype == "单品转台") {
                    // pici is echoed into every row as idapi2, and the rows go to list5.
                    fieldstr = @"select @pici as idapi2,detail.id as idapi,menuid as goods_idapi,categoryid as goods_cate2api,mnty as cygoods_pkgflg,addnum as addtype,smid as cygoods_pkgparentapi,menuname as goods_name,quantity as goods_numbe,unit as unit_name,oddt as datetime from detail " + jsonstrdetail;
                    using (SqlConnection conn10w2 = new SqlConnection(connstr2))
                    {
                        conn10w2.Open();
                        SqlCommand comm10w2_2 = new SqlCommand(fieldstr, conn10w2);
                        comm10w2_2.Parameters.AddWithValue("@bianhao", (object)bianhao ?? DBNull.Value);
                        comm10w2_2.Parameters.AddWithValue("@pici", (object)pici ?? DBNull.Value);
                        var dr10w2_2 = comm10w2_2.ExecuteReader();
                        while (dr10w2_2.Read())
                        {
                            var obj = new Dictionary<string, object>();
                            for (int i = 0; i < dr10w2_2.FieldCount; i++)
                            {
                                obj.Add(dr10w2_2.GetName(i), dr10w2_2[i]);
                            }
                            list5.Add(obj);
                        }
                        dr10w2_2.Close();
                    }
                }

                // list3 and list4 are never filled in this method, so they are always sent as
                // empty arrays.
                Dictionary<string, object> sendObj = new Dictionary<string, object>();

                sendObj["company"] = Form1.config.company;
                sendObj["store"] = Form1.config.store;
                sendObj["ordertype"] = ordertype;
                sendObj["ssList"] = ssList;
                sendObj["list"] = list;
                sendObj["list2"] = list2;
                sendObj["list3"] = list3;
                sendObj["list4"] = list4;
                sendObj["list5"] = list5;
                sendObj["datas_index"] = Form1.datas_indexlocal;

                Dictionary<string, object> datastr = new Dictionary<string, object>();
                // With store_kdstype "1" the bundle is handled in-process and its reply is parsed
                // the same way; this path has no "-1" retry.
                if (Form1.store_kdstype=="1"){
                    string result = BLL.KdsOrderSHBLL.KdsOrderSH(JsonConvert.SerializeObject(sendObj));
                    datastr = JsonConvert.DeserializeObject<Dictionary<string, object>>(result);
                }
                else
                {
                    net.Method = CyriFen.NetHelper.RequestMethod.POST;
                    net.Url = Form1.wklurl + "Api/Kds/OrderSH.aspx";
                    // 300000 ms is five minutes.
                    net.Timeout = 300000;
                    net.PostData = JsonConvert.SerializeObject(sendObj);
                    string dataresult = net.SendRequest();
                    // A reply starting with "-1" counts as a failure and is logged as received.
                    if (dataresult.StartsWith("-1"))
                    {
                        Log.WriteSysLog("Temp\\debug", dataresult);
                        // A job is re-queued with cishu + 1 while cishu is at most 10. A failure
                        // at cishu 10 queues it as 11, and a further failure at 11 drops it; each
                        // retry waits for a later tick.
                        if (cishu<=10)//暂时如果10次都发送失败就放弃
                        {
                            lock (bsList2)
                            {
                                Dictionary<string, object> dict = new Dictionary<string, object>();
                                dict.Add("bianhao", bianhao);
                                dict.Add("pici", pici);
                                dict.Add("ordertype", ordertype);
                                dict.Add("cishu", cishu + 1);
                                bsList2.Add(dict);
                            }
                        }
                        // Returning here means a failed send neither pushes to screens nor prints.
                        return;
                    }
                    // Any other reply must be a JSON object; a reply that is not JSON throws into
                    // the catch, and the job is not re-queued.
                    datastr = JsonConvert.DeserializeObject<Dictionary<string, object>>(dataresult);
                }

                //登录
                if (datastr.ContainsKey("loginlist")|| datastr.ContainsKey("tvloginlist"))
                {
                    // 向客户端发送新的通知
                    var hubContext = GlobalHost.ConnectionManager.GetHubContext<KdsHub>();

                    // textlist must be present whenever either login key is. Nested values arrive
                    // as JSON tokens, so they are turned back into text with ToString and parsed
                    // again; the same pattern is used for the lists below.
                    List<Dictionary<string, object>> textlist = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(datastr["textlist"].ToString());

                    if (datastr.ContainsKey("loginlist"))
                    {
                        string prints = "";
                        List<string> loginlist = JsonConvert.DeserializeObject<List<string>>(datastr["loginlist"].ToString());
                        foreach (string item in loginlist)
                        {
                            // Every connection with a matching UserID gets the message; user ids
                            // with no connection are skipped.
                            List<User> users = KdsHub.db.Users.FindAll(u => u.UserID == item);
                            if (users.Count > 0)
                            {
                                foreach (User user in users)
                                {
                                    // The text is rebuilt for each connection from the same
                                    // inputs.
                                    prints = DataBLL.CreateText(ordertype, textlist, item);
                                    hubContext.Clients.Client(user.ConnectionId).showPerson(prints);
                                }
                            }
                        }
                    }
                    // Same delivery for TV screens, but through showArea.
                    if (datastr.ContainsKey("tvloginlist"))
                    {
                        string prints = "";
                        List<string> loginlist = JsonConvert.DeserializeObject<List<string>>(datastr["tvloginlist"].ToString());
                        foreach (string item in loginlist)
                        {
                            List<User> users = KdsHub.db.Users.FindAll(u => u.UserID == item);
                            if (users.Count > 0)
                            {
                                foreach (User user in users)
                                {
                                    prints = DataBLL.CreateText(ordertype, textlist, item);
                                    hubContext.Clients.Client(user.ConnectionId).showArea(prints);
                                }
                            }
                        }
                    }
                }
                //打印
                if (datastr.ContainsKey("gongxulist"))
                {
                    // Each entry holds code, url and printlist, plus the fields that make up the
                    // printed content.
                    List<Dictionary<string, object>> gonxulist = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(datastr["gongxulist"].ToString());
                    foreach (Dictionary<string, object> item in gonxulist)
                    {
                        string fenleicode = item["code"].ToString();
                        string url = item["url"].ToString();
                        List<Dictionary<string, object>> printlist = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(item["printlist"].ToString());
                        // These keys are removed so that the item handed to the printers holds
                        // only the content fields.
                        item.Remove("code");
                        item.Remove("url");
                        item.Remove("printlist");
                        foreach (Dictionary<string, object> item2 in printlist)
                        {
                            // Type "3" prints through PrintFunction, using print_ip as the printer
                            // name. Every other type builds bytes with PrintService and sends them
                            // to print_ip:print_port, passing print_times.
                            if (item2["print_type"].ToString()=="3")
                            {
                                Print.PrintFunction pc = new Print.PrintFunction();
                                pc.printName = item2["print_ip"].ToString();
                                bool flag = pc.PrintDataTable("kdsone", item, fenleicode, 2);
                            }
                            else
                            {
                                byte[] printBytes = PrintService.PrintType(item2["print_type"].ToString(), item, item2, fenleicode, url);
                                PrintHelp.Print(item2["print_ip"].ToString(), Convert.ToInt32(item2["print_port"]), Convert.ToInt32(item2["print_times"]), printBytes);

                            }
                        }
                    }
                }
            }
            catch (Exception ee)
            {
                // SQL, JSON, missing-key and printing errors all end here; they are logged and
                // shown in Form1's list, and the job is not re-queued.
                Log.WriteSysLog("Temp\\debug", ee.ToString());
                Form1.lstAddItem(ee.ToString(), true);
            }
        }
    }
}
