/*
 * Collects kitchen-display order lines that arrive one at a time, sends them in batches for
 * processing, and sends the results to SignalR clients and printers. OrderOne adds lines to
 * cygoodsList under its lock. KdsTime_Tick empties that list only after ten ticks pass with no new
 * line, and passes each group of entries that share bianhao and ordertype to OrderSend. OrderSend
 * either processes the batch in-process or POSTs it to the remote API; a reply starting with "-1"
 * moves the batch into cygoodsList2, which KdsTime_Tick2 retries on a ten-second cycle.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using BLL;
using Microsoft.AspNet.SignalR;
using Microsoft.Owin.Hosting;
using Newtonsoft.Json;
using CyriFen;

namespace KdsServer
{
    public class DataMTBLL
    {
        /// <summary>
        /// Drives KdsTime_Tick; the tick suspends it while a batch is sent and restarts it with a
        /// 200 ms period afterwards.
        /// </summary>
        public static Timer KdsTime;
        /// <summary>
        /// Counts ticks since the last dispatch or the last OrderOne call; reaching 10 triggers a
        /// dispatch, so a burst of lines is held until the queue has been quiet for ten ticks.
        /// </summary>
        public static int KdsTimeNum = 0;
        /// <summary>
        /// Incoming order lines, each a dictionary that must carry bianhao, ordertype and postype;
        /// access is guarded by locking the list itself.
        /// </summary>
        public static List<Dictionary<string, object>> cygoodsList = new List<Dictionary<string, object>>();
        /// <summary>
        /// Drives KdsTime_Tick2, the retry path.
        /// </summary>
        public static Timer KdsTime2;
        /// <summary>
        /// Batches whose remote POST answered with "-1", waiting to be resent by KdsTime_Tick2.
        /// </summary>
        public static List<Dictionary<string, object>> cygoodsList2 = new List<Dictionary<string, object>>();
        /// <summary>
        /// 访问
        /// </summary>
        public static NetHelper net = new NetHelper();
        public static void KdsTime_Tick(object o)
        {
            // Every tick is counted but only the tenth does any work, and OrderOne resets the
            // count, so at the 200 ms period a batch waits for about two seconds of quiet.
            KdsTimeNum = KdsTimeNum + 1;
            if (KdsTimeNum >= 10)
            {
                KdsTimeNum = 0;
                if (cygoodsList.Count > 0)
                {
                    // Stops the timer so no further callbacks run while the batch is sent, which
                    // can last as long as the request timeout.
                    KdsTime.Change(-1, 0);
                    lock (cygoodsList)
                    {
                        // Checked again under the lock because the list may have been emptied
                        // between the unlocked count check and taking the lock.
                        if (cygoodsList.Count == 0)
                        {
                            KdsTime.Change(0, 200);
                            return;
                        }
                        // The first queued entry picks the group: all entries with the same
                        // bianhao and ordertype go together, e.g. queue A/点单, B/点单, A/点单 sends
                        // both A lines now and leaves B to wait another ten ticks.
                        var bianhao = cygoodsList[0]["bianhao"].ToString();
                        var ordertype = cygoodsList[0]["ordertype"].ToString();
                        var goodslist = cygoodsList.FindAll(
                           delegate (Dictionary<string, object> a)
                           {
                               return (a["bianhao"].ToString() == bianhao && a["ordertype"].ToString() == ordertype);
                           }
                        );
                        foreach (var item in goodslist)
                        {
                            cygoodsList.Remove(item);
                        }
                        // OrderSend runs while the lock is held, so OrderOne callers block until
                        // the send finishes.
                        OrderSend(ordertype, goodslist);
                    }
                    // A due time of 0 resumes ticking at once, with a 200 ms period.
                    KdsTime.Change(0, 200);
                }
            }
        }
        public static void KdsTime_Tick2(object o)
        {
            // Unlike the main tick there is no quiet counter: each callback with pending entries
            // resends one group.
            if (cygoodsList2.Count > 0)
            {
                KdsTime2.Change(-1, 0);
                lock (cygoodsList2)
                {
                    if (cygoodsList2.Count == 0)
                    {
                        KdsTime2.Change(10000, 10000);
                        return;
                    }
                    var bianhao = cygoodsList2[0]["bianhao"].ToString();
                    var ordertype = cygoodsList2[0]["ordertype"].ToString();
                    var goodslist = cygoodsList2.FindAll(
                       delegate (Dictionary<string, object> a)
                       {
                           return (a["bianhao"].ToString() == bianhao && a["ordertype"].ToString() == ordertype);
                       }
                    );
                    foreach (var item in goodslist)
                    {
                        cygoodsList2.Remove(item);
                    }
                    // If this send fails again, OrderSend re-adds the group to cygoodsList2 while
                    // this thread still holds its lock; Monitor locks are reentrant, so that does
                    // not block, and the group goes to the end of the list.
                    OrderSend(ordertype, goodslist);
                }
                // Resumes with a 10-second delay and period, so at most one group is retried per
                // ten seconds.
                KdsTime2.Change(10000, 10000);
            }
        }
        public static void OrderOne(string ordertype, Dictionary<string, object> info)
        {
            // Resetting the counter postpones the dispatch by another ten ticks, so lines arriving
            // in quick succession collect into one batch.
            KdsTimeNum = 0;
            lock (cygoodsList)
            {
                cygoodsList.Add(info);
            }
        }
        public static void OrderSend(string ordertype, List<Dictionary<string, object>> goodslist)
        {
            try
            {
                List<Dictionary<string, object>> ssList = new List<Dictionary<string, object>>();
                List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
                List<Dictionary<string, object>> list2 = new List<Dictionary<string, object>>();
                List<Dictionary<string, object>> list3 = new List<Dictionary<string, object>>();
                List<Dictionary<string, object>> list4 = new List<Dictionary<string, object>>();
                List<Dictionary<string, object>> list5 = new List<Dictionary<string, object>>();
                // ssList carries the first entry as the batch header, so goodslist must be
                // non-empty, which the ticks guarantee. goodslist goes into exactly one of list to
                // list5 by ordertype and the others stay empty, so an unrecognised ordertype sends
                // only the header.
                ssList.Add(goodslist[0]);
                if (ordertype == "点单" || ordertype == "等叫单" || ordertype == "退菜单")
                {
                    list = goodslist;
                }
                else if (ordertype == "催菜单")
                {
                    list2 = goodslist;
                }
                else if (ordertype == "起菜单")
                {
                    list3 = goodslist;
                }
                else if (ordertype == "转台单" || ordertype == "合台单")
                {
                    list4 = goodslist;
                }
                else if (ordertype == "转菜单")
                {
                    list5 = goodslist;
                }
                Dictionary<string, object> data = new Dictionary<string, object>();
                data["company"] = Form1.config.company;
                data["store"] = Form1.config.store;
                data["ordertype"] = ordertype;
                data["ssList"] = ssList;
                data["list"] = list;
                data["list2"] = list2;
                data["list3"] = list3;
                data["list4"] = list4;
                data["list5"] = list5;
                data["datas_index"] = Form1.datas_indexlocal;
                Dictionary<string, object> dicc = new Dictionary<string, object>();
                // Store type "1" processes the batch in-process and picks the handler by the first
                // entry's postype; results on this path are never queued for retry.
                if (Form1.store_kdstype == "1")
                {
                    string str = "";
                    if (goodslist[0]["postype"].ToString() == "OrderKRY")
                    {
                        str = KdsOrderKRYBLL.KdsOrderKRY(JsonConvert.SerializeObject(data));
                    }
                    else
                    {
                        str = KdsOrderMTBLL.KdsOrderMT(JsonConvert.SerializeObject(data));
                    }
                    dicc = JsonConvert.DeserializeObject<Dictionary<string, object>>(str);
                }
                else
                {
                    string res;
                    // The shared NetHelper is configured and used inside one lock, so sends from
                    // the two timers cannot mix each other's URL or body.
                    lock (net)
                    {
                        net.Method = NetHelper.RequestMethod.POST;
                        // postype also names the endpoint: postype X gives wklurl +
                        // "Api/Kds/X.aspx".
                        net.Url = (Form1.wklurl + "Api/Kds/" + goodslist[0]["postype"] + ".aspx");
                        net.Timeout = 300000;
                        net.PostData = JsonConvert.SerializeObject(data);
                        res = net.SendRequest();
                    }
                    // A reply starting with "-1" is logged and the whole group is queued for
                    // KdsTime_Tick2; nothing is pushed or printed for it.
                    if (res.StartsWith("-1"))
                    {
                        Log.WriteSysLog("Temp\\debug", res);
                        lock (cygoodsList2)
                        {
                            foreach (var item in goodslist)
                            {
                                cygoodsList2.Add(item);
                            }
                        }
                        return;
                    }
                    dicc = JsonConvert.DeserializeObject<Dictionary<string, object>>(res);
                }
                // textlist is read whenever either login list is present, so the response must
                // include it in that case.
                if (dicc.ContainsKey("loginlist") || dicc.ContainsKey("tvloginlist"))
                {
                    var hubContext = GlobalHost.ConnectionManager.GetHubContext<KdsHub>();
                    var textlist = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(dicc["textlist"].ToString());
                    if (dicc.ContainsKey("loginlist"))
                    {
                        string textString = "";
                        List<string> erweiList = JsonConvert.DeserializeObject<List<string>>(dicc["loginlist"].ToString());
                        foreach (var item in erweiList)
                        {
                            // One user ID can have several hub connections; each one gets its own
                            // call with the text built for it, and IDs with no connection are
                            // skipped.
                            List<User> listconid = KdsHub.db.Users.FindAll(u => u.UserID == item);
                            if (listconid.Count > 0)
                            {
                                foreach (var users in listconid)
                                {
                                    textString = DataBLL.CreateText(ordertype, textlist, item);
                                    // loginlist users receive showPerson, while tvloginlist users
                                    // below receive showArea.
                                    hubContext.Clients.Client(users.ConnectionId).showPerson(textString);
                                }
                            }
                        }
                    }
                    if (dicc.ContainsKey("tvloginlist"))
                    {
                        string textString = "";
                        List<string> tvList = JsonConvert.DeserializeObject<List<string>>(dicc["tvloginlist"].ToString());
                        foreach (var item in tvList)
                        {
                            List<User> listconid = KdsHub.db.Users.FindAll(u => u.UserID == item);
                            if (listconid.Count > 0)
                            {
                                foreach (var users in listconid)
                                {
                                    textString = DataBLL.CreateText(ordertype, textlist, item);
                                    hubContext.Clients.Client(users.ConnectionId).showArea(textString);
                                }
                            }
                        }
                    }
                }
                if (dicc.ContainsKey("gongxulist"))
                {
                    var gongxulist = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(dicc["gongxulist"].ToString());
                    foreach (var item in gongxulist)
                    {
                        var code = item["code"].ToString();
                        var url = item["url"].ToString();
                        var printlist = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(item["printlist"].ToString());
                        // code, url and printlist are read and then removed, so item holds only
                        // the print content passed to the printers.
                        item.Remove("code");
                        item.Remove("url");
                        item.Remove("printlist");
                        foreach (var item2 in printlist)
                        {
                            // print_type "3" prints through PrintFunction to the printer named by
                            // print_ip; the returned result is not checked.
                            if (item2["print_type"].ToString() == "3")
                            {
                                Print.PrintFunction printfunction = new Print.PrintFunction();
                                printfunction.printName = item2["print_ip"].ToString();
                                bool res = printfunction.PrintDataTable("kdsone", item, code, 2);
                            }
                            else
                            {
                                // Other types are rendered to bytes by PrintService and sent to
                                // print_ip and print_port, with print_times passed along.
                                var byteTo = Print.PrintService.PrintType(item2["print_type"].ToString(), item, item2, code, url);
                                Print.PrintHelp.Print(item2["print_ip"].ToString(), Convert.ToInt32(item2["print_port"]), Convert.ToInt32(item2["print_times"]), byteTo);
                            }
                        }
                    }
                }
            }
            catch (Exception ea)
            {
                // Any exception ends the send after it is logged and shown on the form. The group
                // was already removed from its queue and is not re-added, and any remaining
                // printers are skipped.
                Log.WriteSysLog("Temp\\debug", ea.ToString());
                Form1.lstAddItem(ea.ToString(), true);
                return;
            }
        }
        public static void Tingxing()
        {
            // Plays a local alert, then tells every hub connection that a dish was not transmitted
            // and should be checked at the cashier.
            Form1.PlayMusic("message.mp3");
            List<User> listconid = KdsHub.db.Users;
            if (listconid.Count > 0)
            {
                var hubContext = GlobalHost.ConnectionManager.GetHubContext<KdsHub>();
                foreach (var users in listconid)
                {
                    hubContext.Clients.Client(users.ConnectionId).playSound("请注意，有一个菜品未传过来，请至收银台核实", 1);
                }
            }
        }
    }
}
