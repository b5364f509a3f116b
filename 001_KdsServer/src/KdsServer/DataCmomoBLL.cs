/*
 * Works through a queue of order events, taking one entry at least ten seconds apart: the timer
 * callback removes the oldest entry from bsList2 and passes it to OrderOne. OrderOne finds the
 * newest matching order from yesterday or today in SQL Server. Depending on the order type, it
 * then collects dish rows, package-component rows, notice records or dish ids, and bundles them
 * with company and store settings into one JSON payload. The payload is either processed in this
 * process or POSTed to a remote API, and a "-1" reply puts the entry back on the queue with its
 * attempt count raised. From a successful reply it pushes text to connected SignalR clients and
 * sends print jobs to the listed printers.
 */
using Microsoft.AspNet.SignalR;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Net.Sockets;
using System.Windows.Forms;

namespace KdsServer
{
    /// <summary>
    /// All members are static, so the queue, the timer and the HTTP helper are shared by every
    /// caller in the process.
    /// </summary>
    public class DataCmomoBLL
    {
        /// <summary>
        /// Timer that the tick method halts while an entry is handled and then restarts with a
        /// 10000 ms due time and period; it must be assigned before the first tick runs.
        /// </summary>
        public static System.Threading.Timer KdsTime3;
        /// <summary>
        /// FIFO queue of pending jobs; each entry holds bianhao, datetime, ordertype and cishu (the
        /// attempt count). The list object is also the lock for every read and write, including the
        /// re-queue inside OrderOne.
        /// </summary>
        public static List<Dictionary<string, object>> bsList2 = new List<Dictionary<string, object>>();
        /// <summary>
        /// One NetHelper for all sends; OrderOne sets Method, Url, Timeout and PostData just before
        /// each SendRequest, so those properties keep whatever the last send used.
        /// </summary>
        public static CyriFen.NetHelper net = new CyriFen.NetHelper();

        /// <summary>
        /// Handles at most one queued entry per call; with an empty queue it does nothing and
        /// leaves the timer running as it is.
        /// </summary>
        public static void KdsTime_Tick2(object o)
        {
            // The unlocked count check is only a cheap pre-test; it is repeated under the lock
            // because another thread can empty the list in between.
            if (bsList2.Count > 0)
            {
                // A due time of -1 is Timeout.Infinite, so the timer stops firing while this entry
                // is handled, however long the database and HTTP calls take.
                KdsTime3.Change(-1, 0);
                lock (bsList2)
                {
                    if (bsList2.Count == 0)
                    {
                        // This early exit must restart the timer itself, otherwise the halted
                        // timer would never fire again.
                        KdsTime3.Change(10000, 10000);
                        return;
                    }
                    // The entry is always read from the head of the list, so entries are handled
                    // in the order they were added.
                    var bianhao = bsList2[0]["bianhao"].ToString();
                    var datetime = bsList2[0]["datetime"].ToString();
                    var ordertype = bsList2[0]["ordertype"].ToString();
                    // Convert.ToInt16 also accepts the int that OrderOne stores as cishu when it
                    // re-queues an entry.
                    var cishu = Convert.ToInt16(bsList2[0]["cishu"]);
                    // The entry is removed before processing, so a failed attempt only comes back
                    // if OrderOne adds it again.
                    bsList2.RemoveAt(0);
                    // Runs while the lock is still held; OrderOne's own lock on bsList2 for a
                    // retry succeeds because Monitor locks are re-entrant on the same thread, and
                    // other threads that lock bsList2 wait until this call returns.
                    OrderOne(bianhao, datetime, ordertype, cishu);
                }
                // The restart happens only after processing ends, so the next entry is taken at
                // least 10 s after this one finished.
                KdsTime3.Change(10000, 10000);
            }
        }

        //委托

        delegate void AsyncOrderOne(string bs_code, string datetime, string ordertype, int cishu);
        /// <summary>
        /// Handles one event. bianhao is the table name or order code to look up, and datetime is
        /// the event time; for 转菜单, however, datetime is matched as a table name. Every failure is
        /// caught and logged here, and only a "-1" reply from the remote API leads to a retry.
        /// </summary>
        public static void OrderOne(string bianhao, string datetime, string ordertype, int cishu)
        {
            try
            {
                CyriFen.Log.WriteSysLog(ordertype + "|" + bianhao + "|" + datetime);
                var sj = datetime;
                // For these two types the lower bound for notice records is moved 10 seconds
                // earlier: an event at 12:00:05 reads records added after 11:59:55. Single-item
                // types use the event time unchanged.
                if (ordertype == "整桌催菜" || ordertype == "整桌起菜")
                {
                    var dtt = Convert.ToDateTime(datetime);
                    dtt = dtt.AddSeconds(-10);
                    sj = dtt.ToString("yyyy-MM-dd HH:mm:ss");
                }
                // list holds the order header (at most one row), list2 the dish rows, list3 and
                // list4 the notice records for the two notice kinds, and list6 the dish ids; they
                // are sent under different key names below.
                var list = new List<Dictionary<string, object>>();
                var list4 = new List<Dictionary<string, object>>();
                var list2 = new List<Dictionary<string, object>>();
                var list3 = new List<Dictionary<string, object>>();
                var list5 = new List<Dictionary<string, object>>();
                var list6 = new List<Dictionary<string, object>>();
                // data_time is yesterday's date as yyyy-MM-dd; compared as addtime > that string,
                // it keeps orders added after midnight at the start of yesterday, so yesterday's
                // and today's.
                var da = DateTime.Now;
                da = da.AddDays(-1);
                var data_time = da.ToString("yyyy-MM-dd");
                // 结账单 reads the closed-order table hisorderinfo by order code; every other type
                // reads orderinfo.
                if (ordertype == "结账单")
                {
                    // top 1 with addtime desc picks the newest match. The column aliases become
                    // the dictionary keys the payload consumer reads; this query has no
                    // area_parent column, unlike the orderinfo query.
                    var str = "select top 1 hisorderinfo.uid as idapi,'' as saletype,hisorderinfo.addtime as datetime,hisorderinfo.orderdesc as memo,hisorderinfo.totalpeoplenum as renshu,orderzhuotai.zhuotaiid as area_idapi,orderzhuotai.zhuotainame as area_name from hisorderinfo left join orderzhuotai on orderzhuotai.orderid=hisorderinfo.uid where hisorderinfo.addtime>'" + data_time + "' and hisorderinfo.ordercode=@bianhao order by hisorderinfo.addtime desc";
                    var connstr = Form1.config.connstr2;
                    using (SqlConnection conn = new SqlConnection(connstr))
                    {
                        conn.Open();
                        SqlCommand comm = new SqlCommand(str, conn);
                        comm.Parameters.AddWithValue("@bianhao", bianhao);
                        SqlDataReader dr = comm.ExecuteReader();
                        while (dr.Read())
                        {
                            var dic = new Dictionary<string, object>();
                            // Copies every column into a dictionary keyed by its alias; a NULL
                            // column arrives as DBNull.Value, not as null.
                            for (int ss = 0; ss < dr.FieldCount; ss++)
                            {
                                dic.Add(dr.GetName(ss), dr[ss]);
                            }
                            list.Add(dic);
                        }
                        dr.Close();
                    }
                    // No order found: the event is logged with step marker 1, and nothing is sent
                    // or retried.
                    if (list.Count == 0)
                    {
                        CyriFen.Log.WriteSysLog("Temp\\debug", ordertype + "1|" + bianhao + "|" + datetime);//显示内容;
                        return;
                    }
                }
                else
                {
                    // Every listed type matches the table name (zhuotainame) against bianhao; the
                    // default branch, which also covers 点单, matches the order code instead.
                    var wherestr = "";
                    if (ordertype == "转菜单")
                    {
                        wherestr = "where orderinfo.addtime>'" + data_time + "' and orderzhuotai.zhuotainame=@bianhao order by orderinfo.addtime desc";
                    }
                    else if (ordertype == "转台单")
                    {
                        wherestr = "where orderinfo.addtime>'" + data_time + "' and orderzhuotai.zhuotainame=@bianhao order by orderinfo.addtime desc";
                    }
                    else if (ordertype == "催菜单" || ordertype == "整桌催菜")
                    {
                        wherestr = "where orderinfo.addtime>'" + data_time + "' and orderzhuotai.zhuotainame=@bianhao order by orderinfo.addtime desc";
                    }
                    else if (ordertype == "起菜单" || ordertype == "整桌起菜")
                    {
                        wherestr = "where orderinfo.addtime>'" + data_time + "' and orderzhuotai.zhuotainame=@bianhao order by orderinfo.addtime desc";
                    }
                    else if (ordertype == "退单")
                    {
                        wherestr = "where orderinfo.addtime>'" + data_time + "' and orderzhuotai.zhuotainame=@bianhao order by orderinfo.addtime desc";
                    }
                    else
                    {
                        wherestr = "where orderinfo.addtime>'" + data_time + "' and orderinfo.ordercode=@bianhao order by orderinfo.addtime desc";
                    }
                    // Left joins keep the order even when it has no table row or
                    // basetingmianlouceng row; the row found through tmlcid supplies area_parent.
                    var str = "select top 1 orderinfo.uid as idapi,'' as saletype,orderinfo.addtime as datetime,orderinfo.orderdesc as memo,orderinfo.totalpeoplenum as renshu,orderzhuotai.zhuotaiid as area_idapi,orderzhuotai.zhuotainame as area_name,basetingmianlouceng.tmlcname as area_parent from orderinfo left join orderzhuotai on orderzhuotai.orderid=orderinfo.uid left join basetingmianlouceng on basetingmianlouceng.uid=orderinfo.tmlcid " + wherestr;
                    var connstr = Form1.config.connstr2;
                    using (SqlConnection conn = new SqlConnection(connstr))
                    {
                        conn.Open();
                        SqlCommand comm = new SqlCommand(str, conn);
                        comm.Parameters.AddWithValue("@bianhao", bianhao);
                        SqlDataReader dr = comm.ExecuteReader();
                        while (dr.Read())
                        {
                            var dic = new Dictionary<string, object>();
                            for (int ss = 0; ss < dr.FieldCount; ss++)
                            {
                                dic.Add(dr.GetName(ss), dr[ss]);
                            }
                            list.Add(dic);
                        }
                        dr.Close();
                    }
                    // Unlike the 结账单 path, a miss here also calls DataMTBLL.Tingxing before
                    // logging and leaving.
                    if (list.Count == 0)
                    {
                        DataMTBLL.Tingxing();
                        CyriFen.Log.WriteSysLog("Temp\\debug", ordertype + "1|" + bianhao + "|" + datetime);//显示内容;
                        return;
                    }
                    // From here on, the header's idapi (the order uid) is the only link the detail
                    // queries use.
                    if (ordertype == "点单")
                    {
                        // Top-level dish rows of the order, in display order; zuofanames and
                        // kouweinames are concatenated into cygoods_method.
                        str = "select 1 as cygoods_type,uid as idapi,dishid as goods_idapi,dishtypeid as goods_cate2api,ispackage as cygoods_pkgflg,'' as cygoods_pkgparentapi,dishname as goods_name,dishnum as goods_numbe,unitname as unit_name,addtime as datetime,zuofanames+kouweinames as cygoods_method,memo6 as goods_memo,dishstatusdesc as serveway,istemp,dishdisplayorder as cygoods_order,spec as cygoods_sizename,dishvipprice as cygoods_price from orderzhuotaidish where orderid=@orderid order by dishdisplayorder";
                        using (SqlConnection conn = new SqlConnection(connstr))
                        {
                            conn.Open();
                            SqlCommand comm = new SqlCommand(str, conn);
                            comm.Parameters.AddWithValue("@orderid", list[0]["idapi"]?.ToString());
                            SqlDataReader dr = comm.ExecuteReader();
                            while (dr.Read())
                            {
                                var dic = new Dictionary<string, object>();
                                for (int ss = 0; ss < dr.FieldCount; ss++)
                                {
                                    dic.Add(dr.GetName(ss), dr[ss]);
                                }
                                list2.Add(dic);
                            }
                            dr.Close();
                        }
                        var list22 = new List<Dictionary<string, object>>();
                        // Package component rows: cygoods_pkgflg is fixed at 0, serveway starts at
                        // 0, and cygoods_pkgparentapi holds the uid of the parent row in
                        // orderzhuotaidish.
                        str = "select 1 as cygoods_type,uid as idapi,dishid as goods_idapi,dishtypeid as goods_cate2api,0 as cygoods_pkgflg,orderzhuotaidishid as cygoods_pkgparentapi,dishname as goods_name,dishnum as goods_numbe,unitname as unit_name,addtime as datetime,zuofanames+kouweinames as cygoods_method,memo6 as goods_memo,0 as serveway,istemp,dishdisplayorder as cygoods_order,spec as cygoods_sizename,dishvipprice as cygoods_price from orderpackagedishdetail where orderid=@orderid order by dishdisplayorder";
                        using (SqlConnection conn = new SqlConnection(connstr))
                        {
                            conn.Open();
                            SqlCommand comm = new SqlCommand(str, conn);
                            comm.Parameters.AddWithValue("@orderid", list[0]["idapi"]?.ToString());
                            SqlDataReader dr = comm.ExecuteReader();
                            while (dr.Read())
                            {
                                var dic = new Dictionary<string, object>();
                                for (int ss = 0; ss < dr.FieldCount; ss++)
                                {
                                    dic.Add(dr.GetName(ss), dr[ss]);
                                }
                                list22.Add(dic);
                            }
                            dr.Close();
                        }
                        // Each component takes its parent's serveway and cygoods_order, so it is
                        // served and sorted with its package; a component whose parent is not
                        // found keeps serveway 0 and its own order. For example, components whose
                        // pkgparentapi is X copy the values of the dish row with idapi X.
                        // Components are appended after all top-level rows.
                        foreach (var item in list22)
                        {
                            int i = list2.FindIndex(a => a["idapi"].ToString() == item["cygoods_pkgparentapi"].ToString());
                            if (i > -1)
                            {
                                item["serveway"] = list2[i]["serveway"];
                                item["cygoods_order"] = list2[i]["cygoods_order"];
                            }
                            list2.Add(item);
                        }
                        // An empty dish list is logged with marker 2, but the payload is still
                        // sent.
                        if (list2.Count == 0)
                        {
                            DataMTBLL.Tingxing();
                            CyriFen.Log.WriteSysLog("Temp\\debug", ordertype + "2|" + bianhao + "|" + datetime);//显示内容;
                        }
                    }
                    else if (ordertype == "退单")
                    {
                        // Same split into top-level rows and package components as for 点单, but
                        // with cygoods_type 2 and the returned quantity goods_numbeback.
                        str = "select 2 as cygoods_type,uid as idapi,ispackage as cygoods_pkgflg,dishnum as goods_numbe,dishtuicainum as goods_numbeback from orderzhuotaidish where orderid=@orderid order by dishdisplayorder";
                        using (SqlConnection conn = new SqlConnection(connstr))
                        {
                            conn.Open();
                            SqlCommand comm = new SqlCommand(str, conn);
                            comm.Parameters.AddWithValue("@orderid", list[0]["idapi"]?.ToString());
                            SqlDataReader dr = comm.ExecuteReader();
                            while (dr.Read())
                            {
                                var dic = new Dictionary<string, object>();
                                for (int ss = 0; ss < dr.FieldCount; ss++)
                                {
                                    dic.Add(dr.GetName(ss), dr[ss]);
                                }
                                list2.Add(dic);
                            }
                            dr.Close();
                        }
                        var list22 = new List<Dictionary<string, object>>();
                        str = "select 2 as cygoods_type,uid as idapi,0 as cygoods_pkgflg,orderzhuotaidishid as cygoods_pkgparentapi,dishnum as goods_numbe,dishtuicainum as goods_numbeback from orderpackagedishdetail where orderid=@orderid order by dishdisplayorder";
                        using (SqlConnection conn = new SqlConnection(connstr))
                        {
                            conn.Open();
                            SqlCommand comm = new SqlCommand(str, conn);
                            comm.Parameters.AddWithValue("@orderid", list[0]["idapi"]?.ToString());
                            SqlDataReader dr = comm.ExecuteReader();
                            while (dr.Read())
                            {
                                var dic = new Dictionary<string, object>();
                                for (int ss = 0; ss < dr.FieldCount; ss++)
                                {
                                    dic.Add(dr.GetName(ss), dr[ss]);
                                }
                                list22.Add(dic);
                            }
                            dr.Close();
                        }
                        // When the parent package has any returned quantity, the component's
                        // goods_numbe is replaced by the parent's: a parent with goods_numbe 2 and
                        // goods_numbeback 1 sets each of its components to 2.
                        foreach (var item in list22)
                        {
                            int i = list2.FindIndex(a => a["idapi"].ToString() == item["cygoods_pkgparentapi"].ToString());
                            if (i > -1)
                            {
                                if (Convert.ToDecimal(list2[i]["goods_numbeback"]) > 0)
                                {
                                    item["goods_numbe"] = list2[i]["goods_numbe"];
                                }
                            }
                            list2.Add(item);
                        }
                        // Marker 3 identifies an empty 退单 list; the payload is still sent.
                        if (list2.Count == 0)
                        {
                            DataMTBLL.Tingxing();
                            CyriFen.Log.WriteSysLog("Temp\\debug", ordertype + "3|" + bianhao + "|" + datetime);//显示内容;
                        }
                    }
                    else if (ordertype == "催菜单" || ordertype == "整桌催菜")
                    {
                        // Notice records with notice '催' added after sj. idapi is
                        // orderpackagedishid when that is non-empty, otherwise orderzhuotaidishid.
                        str = "select case when orderpackagedishid<>'' then orderpackagedishid else orderzhuotaidishid end as idapi,addtime as datetime from orderdishnoticerecords where orderid=@orderid and notice='催' and addtime>@sj order by addtime";
                        using (SqlConnection conn = new SqlConnection(connstr))
                        {
                            conn.Open();
                            SqlCommand comm = new SqlCommand(str, conn);
                            comm.Parameters.AddWithValue("@orderid", list[0]["idapi"]?.ToString());
                            comm.Parameters.AddWithValue("@sj", sj);
                            SqlDataReader dr = comm.ExecuteReader();
                            while (dr.Read())
                            {
                                var dic = new Dictionary<string, object>();
                                for (int ss = 0; ss < dr.FieldCount; ss++)
                                {
                                    dic.Add(dr.GetName(ss), dr[ss]);
                                }
                                list3.Add(dic);
                            }
                            dr.Close();
                        }
                    }
                    else if (ordertype == "起菜单" || ordertype == "整桌起菜")
                    {
                        // The same query for '起菜' notices; the rows go into list4 and are sent
                        // under the key list3.
                        str = "select case when orderpackagedishid<>'' then orderpackagedishid else orderzhuotaidishid end as idapi,addtime as datetime from orderdishnoticerecords where orderid=@orderid and notice='起菜' and addtime>@sj order by addtime";
                        using (SqlConnection conn = new SqlConnection(connstr))
                        {
                            conn.Open();
                            SqlCommand comm = new SqlCommand(str, conn);
                            comm.Parameters.AddWithValue("@orderid", list[0]["idapi"]?.ToString());
                            comm.Parameters.AddWithValue("@sj", sj);
                            SqlDataReader dr = comm.ExecuteReader();
                            while (dr.Read())
                            {
                                var dic = new Dictionary<string, object>();
                                for (int ss = 0; ss < dr.FieldCount; ss++)
                                {
                                    dic.Add(dr.GetName(ss), dr[ss]);
                                }
                                list4.Add(dic);
                            }
                            dr.Close();
                        }
                    }
                    else if (ordertype == "转台单")
                    {

                    }
                    else if (ordertype == "转菜单")
                    {
                        // Here datetime is a table name: the newest order on that table since
                        // yesterday is looked up, and its uid is stored on the header as idapiold.
                        // If no order is found, the key is simply absent.
                        str = "select top 1 orderinfo.uid as idapi from orderinfo left join orderzhuotai on orderzhuotai.orderid=orderinfo.uid where orderinfo.addtime>'" + data_time + "' and orderzhuotai.zhuotainame=@datetime order by orderinfo.addtime desc";
                        using (SqlConnection conn = new SqlConnection(connstr))
                        {
                            conn.Open();
                            SqlCommand comm = new SqlCommand(str, conn);
                            comm.Parameters.AddWithValue("@datetime", datetime);
                            SqlDataReader dr = comm.ExecuteReader();
                            while (dr.Read())
                            {
                                var dic = new Dictionary<string, object>();
                                for (int ss = 0; ss < dr.FieldCount; ss++)
                                {
                                    dic.Add(dr.GetName(ss), dr[ss]);
                                }
                                list[0]["idapiold"] = dic["idapi"];
                            }
                            dr.Close();
                        }

                        // Collects the uids of all top-level dishes of the current order, then
                        // those of its package components, into list6, which is sent as list5.
                        str = "select uid as idapi from orderzhuotaidish where orderid=@orderid order by dishdisplayorder";
                        using (SqlConnection conn = new SqlConnection(connstr))
                        {
                            conn.Open();
                            SqlCommand comm = new SqlCommand(str, conn);
                            comm.Parameters.AddWithValue("@orderid", list[0]["idapi"]?.ToString());
                            SqlDataReader dr = comm.ExecuteReader();
                            while (dr.Read())
                            {
                                var dic = new Dictionary<string, object>();
                                for (int ss = 0; ss < dr.FieldCount; ss++)
                                {
                                    dic.Add(dr.GetName(ss), dr[ss]);
                                }
                                list6.Add(dic);
                            }
                            dr.Close();
                        }
                        str = "select uid as idapi from orderpackagedishdetail where orderid=@orderid order by dishdisplayorder";
                        using (SqlConnection conn = new SqlConnection(connstr))
                        {
                            conn.Open();
                            SqlCommand comm = new SqlCommand(str, conn);
                            comm.Parameters.AddWithValue("@orderid", list[0]["idapi"]?.ToString());
                            SqlDataReader dr = comm.ExecuteReader();
                            while (dr.Read())
                            {
                                var dic = new Dictionary<string, object>();
                                for (int ss = 0; ss < dr.FieldCount; ss++)
                                {
                                    dic.Add(dr.GetName(ss), dr[ss]);
                                }
                                list6.Add(dic);
                            }
                            dr.Close();
                        }
                        if (list2.Count == 0)
                        {
                            DataMTBLL.Tingxing();
                            CyriFen.Log.WriteSysLog("Temp\\debug", ordertype + "2|" + bianhao + "|" + datetime);//显示内容;
                        }
                    }
                }
                // The payload keys differ from the variable names: ssList is the header, list the
                // dish rows, list2 and list3 the '催' and '起菜' notices, and list5 the dish ids.
                // datas_index comes from Form1.datas_indexlocal.
                var list0 = new Dictionary<string, object>();
                list0.Add("company", Form1.config.company);
                list0.Add("store", Form1.config.store);
                list0.Add("ordertype", ordertype);
                list0.Add("ssList", list);
                list0.Add("list", list2);
                list0.Add("list2", list3);
                list0.Add("list3", list4);
                list0.Add("list4", list5);
                list0.Add("list5", list6);
                list0.Add("datas_index", Form1.datas_indexlocal);
                Dictionary<string, object> json0dic = new Dictionary<string, object>();
                // When store_kdstype is "1", the JSON goes to KdsOrderCmomoBLL in this process;
                // any other value posts it to the remote API, and only that path can retry.
                if (Form1.store_kdstype=="1")
                {
                    var strjson = BLL.KdsOrderCmomoBLL.KdsOrderCmomo(JsonConvert.SerializeObject(list0));
                    json0dic = JsonConvert.DeserializeObject<Dictionary<string, object>>(strjson);
                }
                else
                {
                    net.Method = CyriFen.NetHelper.RequestMethod.POST;
                    net.Url = Form1.wklurl + "Api/Kds/OrderCmomo.aspx";
                    // The timeout is 300000 ms (five minutes); when the call comes from the tick,
                    // the timer stays halted for that whole time.
                    net.Timeout = 300000;
                    net.PostData = JsonConvert.SerializeObject(list0);
                    string responseContent = net.SendRequest();
                    // A reply starting with -1 is a failure: it is logged and, while cishu is at
                    // most 10, re-queued at the end with cishu + 1. An entry that starts at 0 is
                    // therefore tried with cishu 0 through 11, twelve attempts, each at least ten
                    // seconds after the previous one finished.
                    if (responseContent.StartsWith("-1"))
                    {
                        CyriFen.Log.WriteSysLog("Temp\\debug", responseContent);
                        if (cishu <= 10)
                        {
                            lock (bsList2)
                            {
                                Dictionary<string, object> json = new Dictionary<string, object>();
                                json.Add("bianhao", bianhao);
                                json.Add("datetime", datetime);
                                json.Add("ordertype", ordertype);
                                json.Add("cishu", cishu + 1);
                                bsList2.Add(json);
                            }
                        }
                        // Returning here skips both the client push and the printing for this
                        // attempt.
                        return;
                    }
                    json0dic = JsonConvert.DeserializeObject<Dictionary<string, object>>(responseContent);
                }
                // textlist is read whenever either list is present, so the reply must then carry
                // it; if the key is missing, the lookup throws and the outer catch logs the
                // exception.
                if (json0dic.ContainsKey("loginlist") || json0dic.ContainsKey("tvloginlist"))
                {
                    //找到hub
                    var testHub = GlobalHost.ConnectionManager.GetHubContext<KdsHub>();//SOCKET给前端发消息
                    var textlist = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(json0dic["textlist"].ToString());
                    // loginlist holds user IDs. Every registered connection of each ID in
                    // KdsHub.db.Users gets showPerson, so a user with two open connections
                    // receives the text once on each; IDs with no connection are skipped.
                    if (json0dic.ContainsKey("loginlist"))
                    {
                        string json1 = "";
                        var loginlist = JsonConvert.DeserializeObject<List<string>>(json0dic["loginlist"].ToString());
                        foreach (var item in loginlist)
                        {
                            List<User> users = KdsHub.db.Users.FindAll(u => u.UserID == item);
                            if (users.Count > 0)
                            {
                                foreach (User user in users)
                                {
                                    // The text is rebuilt for each connection from ordertype,
                                    // textlist and the user ID.
                                    json1 = DataBLL.CreateText(ordertype, textlist, item);
                                    testHub.Clients.Client(user.ConnectionId).showPerson(json1);
                                }
                            }
                        }
                    }

                    // tvloginlist is handled the same way, but each connection's showArea is
                    // called instead.
                    if (json0dic.ContainsKey("tvloginlist"))
                    {
                        string json2 = "";
                        var loginlist = JsonConvert.DeserializeObject<List<string>>(json0dic["tvloginlist"].ToString());
                        foreach (var item in loginlist)
                        {
                            List<User> users = KdsHub.db.Users.FindAll(u => u.UserID == item);
                            if (users.Count > 0)
                            {
                                foreach (User user in users)
                                {
                                    json2 = DataBLL.CreateText(ordertype, textlist, item);
                                    testHub.Clients.Client(user.ConnectionId).showArea(json2);
                                }
                            }
                        }
                    }
                }
                //打印任务
                if (json0dic.ContainsKey("gongxulist"))
                {
                    // Each gongxu entry carries its template code, url and printer list; those
                    // three keys are removed so that the rest of the dictionary is what gets
                    // printed.
                    var gongxulist = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(json0dic["gongxulist"].ToString());
                    foreach (var gongxu in gongxulist)
                    {
                        var code = gongxu["code"].ToString();//打印模板编号
                        var url = gongxu["url"].ToString();
                        var printlist = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(gongxu["printlist"].ToString());
                        gongxu.Remove("code");
                        gongxu.Remove("url");
                        gongxu.Remove("printlist");

                        foreach (var item in printlist)
                        {
                            // Printers with print_type "3" go through
                            // PrintFunction.PrintDataTable, with print_ip used as the printer
                            // name. For every other type, PrintService.PrintType builds a buffer
                            // and PrintHelp.Print sends it to print_ip and print_port, print_times
                            // times.
                            if (item["print_type"].ToString() == "3")
                            {
                                Print.PrintFunction printFunction = new Print.PrintFunction();
                                printFunction.printName = item["print_ip"].ToString();
                                var m = printFunction.PrintDataTable("kdsone", gongxu, code, 2);
                            }
                            else
                            {
                                var buffer = Print.PrintService.PrintType(item["print_type"].ToString(), gongxu, item, code, url);//生成打印数据
                                Print.PrintHelp.Print(item["print_ip"].ToString(), Convert.ToInt32(item["print_port"]), Convert.ToInt32(item["print_times"]), buffer);//发送打印任务包含内容和次数
                            }
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, whether from SQL, JSON, HTTP or printing, ends this entry without
                // a retry; it is written to the debug log and shown in the form's list.
                CyriFen.Log.WriteSysLog("Temp\\debug", ex.ToString());
                Form1.lstAddItem(ex.ToString(), true);
            }
        }
    }
}
