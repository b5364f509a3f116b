/*
 * Sends order-change events to the kitchen display and keeps a retry queue for those that fail.
 * OrderOne puts the goods list into one of five lists by order type and sends the package to the
 * in-process BLL.KdsOrderYstBLL handler or posts it to the remote OrderYst endpoint. It then
 * pushes text to SignalR clients and sends print jobs. When the remote call answers with a -1
 * prefix, the event is appended to the shared bsList2 with its attempt count incremented.
 * KdsTime_Tick2, driven by the KdsTime3 timer, takes one queued event per tick and replays it
 * through OrderOne.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;

using Microsoft.AspNet.SignalR;

using Newtonsoft.Json;

using Print;

using CyriFen;

namespace KdsServer
{
    public class DataYstBLL
    {
        /// <summary>
        /// Retry queue of failed events. Each item holds bianhao, datetime, ordertype, goodslist
        /// and cishu, the attempt count. Adding and removing items happen under a lock on this
        /// list, because OrderOne appends while the timer callback removes.
        /// </summary>
        public static List<Dictionary<string, object>> bsList2 = new List<Dictionary<string, object>>();
        /// <summary>
        /// A single instance reused for every remote send. Its Method, Url, Timeout and PostData
        /// are reassigned on each call.
        /// </summary>
        public static NetHelper net = new NetHelper();

        private delegate void AsyncOrderOne(string ordertype, string bs_code, string datetime, int cishu, List<Dictionary<string, object>> goodslist);

        /// <summary>
        /// The callback pauses this timer while it works, then restarts it with a 10000 ms due time
        /// and period.
        /// </summary>
        public static Timer KdsTime3;
        /// <summary>
        /// Replays at most one queued event per tick. Change(-1, 0) pauses the timer before the
        /// lock is taken, so no further tick fires while OrderOne runs. Both the early return and
        /// the normal end restart it at 10000/10000, so a queue of N items drains in about N
        /// periods of ten seconds.
        /// </summary>
        public static void KdsTime_Tick2(object o)
        {
            if (bsList2.Count > 0)
            {
                DataYstBLL.KdsTime3.Change(-1, 0);

                lock (bsList2)
                {
                    // The list may have changed between the unlocked count check and taking the
                    // lock, so it is checked again here.
                    if (bsList2.Count == 0)
                    {
                        DataYstBLL.KdsTime3.Change(10000, 10000);
                        return;
                    }
                    string bianhao = bsList2[0]["bianhao"].ToString();
                    string datetime = bsList2[0]["datetime"].ToString();
                    string ordertype = bsList2[0]["ordertype"].ToString();
                    // cishu is converted with ToInt16, so the stored attempt count must fit in a
                    // short.
                    int cishu = Convert.ToInt16(bsList2[0]["cishu"]);
                    List<Dictionary<string, object>> goodslist = (List<Dictionary<string, object>>)bsList2[0]["goodslist"];


                    // The item is removed before the replay. If the replay fails again, OrderOne
                    // appends a new item with cishu + 1 at the end, so other queued events are
                    // tried first.
                    bsList2.RemoveAt(0);

                    // OrderOne runs while this thread holds the lock on bsList2. C# locks are
                    // reentrant, so its own lock when re-queueing does not block.
                    OrderOne(ordertype, bianhao, datetime, cishu, goodslist);
                }

                DataYstBLL.KdsTime3.Change(10000, 10000);
            }
        }


        /// <summary>
        /// cishu is the attempt count carried through retries. goodslist needs at least one item,
        /// because its first entry becomes ssList; an empty list throws and is only logged.
        /// </summary>
        public static void OrderOne(string ordertype, string bianhao, string datetime, int cishu, List<Dictionary<string, object>> goodslist)
        {
            try
            {
                List<Dictionary<string, object>> ssList = new List<Dictionary<string, object>>();
                List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
                List<Dictionary<string, object>> list2 = new List<Dictionary<string, object>>();
                List<Dictionary<string, object>> list3 = new List<Dictionary<string, object>>();
                List<Dictionary<string, object>> list4 = new List<Dictionary<string, object>>();
                List<Dictionary<string, object>> list5 = new List<Dictionary<string, object>>();

                ssList.Add(goodslist[0]);
                // Exactly one of list to list5 receives goodslist, chosen by order type, and the
                // others stay empty. For example, ordertype 催菜单 fills list2 only. An unlisted type
                // leaves all five empty, but the request is still sent.
                if (ordertype == "点单" || ordertype == "退菜单")
                {
                    list = goodslist;//已下单菜品区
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
                else if (ordertype == "转菜单" || ordertype == "套餐换菜单")
                {
                    list5 = goodslist;
                }
                // Request body for the order handler: store identity, order type, ssList, the five
                // lists and Form1.datas_indexlocal.
                Dictionary<string, object> objdic = new Dictionary<string, object>();
                objdic["company"] = Form1.config.company;
                objdic["store"] = Form1.config.store;
                objdic["ordertype"] = ordertype;
                objdic["ssList"] = ssList;
                objdic["list"] = list;
                objdic["list2"] = list2;
                objdic["list3"] = list3;
                objdic["list4"] = list4;
                objdic["list5"] = list5;
                objdic["datas_index"] = Form1.datas_indexlocal;


                Dictionary<string, object> results = new Dictionary<string, object>();

                // Store kdstype "1" calls the in-process handler, which returns its JSON directly
                // and is never re-queued. Other values post to Form1.wklurl.
                if (Form1.store_kdstype == "1")
                {
                    //本地
                    string ret = BLL.KdsOrderYstBLL.KdsOrderYst(JsonConvert.SerializeObject(objdic));
                    results = JsonConvert.DeserializeObject<Dictionary<string, object>>(ret);

                }
                else
                {
                    //非本地
                    net.Method = NetHelper.RequestMethod.POST;
                    net.Url = Form1.wklurl + "Api/Kds/OrderYst.aspx";
                    net.Timeout = 300000;
                    net.PostData = JsonConvert.SerializeObject(objdic);
                    string retValue = net.SendRequest();
                    // A reply starting with -1 is treated as a failed HTTP call. The event is
                    // re-queued instead of parsed, and the method returns without notifying
                    // clients or printing.
                    if (retValue.StartsWith("-1")) {

                        Log.WriteSysLog("Temp\\debug", retValue);

                        //http请求失败
                        if (cishu <= 10)
                        {
                            //缓存10次 如果10次任然都失败则暂时放弃
                            lock (bsList2)
                            {
                                Dictionary<string, object> tmpItem = new Dictionary<string, object>();
                                tmpItem.Add("bianhao", bianhao);
                                tmpItem.Add("datetime", datetime);
                                tmpItem.Add("ordertype", ordertype);
                                tmpItem.Add("goodslist", goodslist);
                                tmpItem.Add("cishu", cishu + 1);
                                bsList2.Add(tmpItem);
                            }

                        }
                        
                        return;
                    }
                    // Any other reply is parsed as JSON. A parse failure is caught below and only
                    // logged; it is not re-queued.
                    results = JsonConvert.DeserializeObject<Dictionary<string, object>>(retValue);
                }

                // textlist must be present whenever either login list is. Each hub connection of
                // each listed user ID gets its own text, through showPerson for loginlist and
                // showArea for tvloginlist.
                if (results.ContainsKey("loginlist") || results.ContainsKey("tvloginlist"))
                {

                    IHubContext context = GlobalHost.ConnectionManager.GetHubContext<KdsHub>();
                    var textlist = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(results["textlist"].ToString());

                    if (results.ContainsKey("loginlist"))
                    {
                        string messageValue;
                        var loginlist = JsonConvert.DeserializeObject<List<string>>(results["loginlist"].ToString());
                        foreach (var key in loginlist)
                        {
                            List<User> users = KdsHub.db.Users.FindAll(delegate (User u) { return u.UserID == key; });
                            if (users.Count > 0)
                            {
                                foreach (var user in users)
                                {
                                    messageValue = DataBLL.CreateText(ordertype, textlist, key);
                                    context.Clients.Client(user.ConnectionId).showPerson(messageValue);
                                }
                            }
                        }
                    }
                    if (results.ContainsKey("tvloginlist"))
                    {
                        string messageValue;
                        var tvloginlist = JsonConvert.DeserializeObject<List<string>>(results["tvloginlist"].ToString());
                        foreach (var key in tvloginlist)
                        {
                            List<User> users = KdsHub.db.Users.FindAll(delegate (User u) { return u.UserID == key; });
                            if (users.Count > 0)
                            {
                                foreach (var user in users)
                                {
                                    messageValue = DataBLL.CreateText(ordertype, textlist, key);
                                    context.Clients.Client(user.ConnectionId).showArea(messageValue);
                                }
                            }
                        }
                    }

                   

                }
                // code, url and printlist are removed from each process entry before printing.
                // Type "3" goes to a label printer named by print_ip, and other types are rendered
                // to bytes and sent with print_ip, print_port and print_times.
                if (results.ContainsKey("gongxulist") )
                {

                    var gongxulist = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(results["gongxulist"].ToString());

                    foreach (var gongxulistItem in gongxulist)
                    {
                        string gcode = gongxulistItem["code"].ToString();
                        string gserver_host = gongxulistItem["url"].ToString();
                        List<Dictionary<string, object>> gprintlist = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(gongxulistItem["printlist"].ToString());
                        //删除字段
                        gongxulistItem.Remove("code");
                        gongxulistItem.Remove("url");
                        gongxulistItem.Remove("printlist");


                        foreach (Dictionary<string, object> printlistItem in gprintlist)
                        {
                            if (printlistItem["print_type"].ToString() == "3")
                            {
                                //标签打印机
                                PrintFunction printHelp = new PrintFunction();
                                printHelp.printName = printlistItem["print_ip"].ToString();
                                bool isprinted = printHelp.PrintDataTable("kdsone", gongxulistItem, gcode, 2);
                            }
                            else
                            {
                                //普通打印机 
                                byte[] sendBuffer = PrintService.PrintType(printlistItem["print_type"].ToString(), gongxulistItem, printlistItem, gcode, gserver_host);

                                PrintHelp.Print(printlistItem["print_ip"].ToString(), Convert.ToInt32(printlistItem["print_port"]), Convert.ToInt32(printlistItem["print_times"]), sendBuffer);
                            }

                        }
                    }

                }
            
                

            }
            catch (Exception e)
            {
                // No result goes back to the caller. Exceptions are only written to the debug log
                // and the form list, and the event is not put back on bsList2.
                Log.WriteSysLog("Temp\\debug", e.ToString());
                Form1.lstAddItem(e.ToString(), true);
            }
        }


    }
}
