/*
 * Processes one self-service order request. It stamps the request with the local store identity
 * and sends it either to the in-process BLL.KdsOrderSelfBLL handler or by HTTP POST to the remote
 * OrderSelf endpoint, depending on Form1.store_kdstype. It then acts on the JSON reply. User IDs
 * in loginlist and tvloginlist receive a rendered text on their SignalR connections through
 * showPerson or showArea, and entries in gongxulist become print jobs for label or network
 * printers. Any exception is logged and turned into error code 42005 in the returned dictionary.
 */
using Microsoft.AspNet.SignalR;

using Newtonsoft.Json;

using Print;

using CyriFen;

using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;

namespace KdsServer
{
    public class DataSelfBLL
    {


        /// <summary>
        /// Returns code "0" with SUCCESS unless validation fails (40001, with nothing dispatched)
        /// or an exception occurs (42005). On success the returned dictionary is the parsed reply,
        /// so its code and message come from the handler or the remote server, not from these
        /// defaults.
        /// </summary>
        public static Dictionary<string, object> OrderOne(Dictionary<string, object> postData)
        {
            Dictionary<string, object> results = new Dictionary<string, object>();
            results["code"] = "0";
            results["message"] = "SUCCESS";

            try
            {

                // The caller's dictionary is changed in place, so these three keys overwrite any
                // values the caller sent and stay in postData after the call returns.
                postData["datas_index"] = Form1.datas_indexlocal;
                postData["company"] = Form1.config.company; ;
                postData["store"] = Form1.config.store;


                string ordertype = "";
                // A missing key leaves ordertype as an empty string before the Utils.IsEmpty
                // check.
                if (postData.ContainsKey("ordertype"))
                {
                    ordertype = postData["ordertype"].ToString();
                }

                if (Utils.IsEmpty(ordertype))
                {
                    results["code"] = "40001";
                    results["message"] = "参数不完整，必填项校验失败";
                    return results;
                }
                // Store kdstype "1" runs the order logic in this process. Any other value forwards
                // the same serialized request to the server at Form1.wklurl.
                if (Form1.store_kdstype == "1")
                {
                    //本地
                    string ret = BLL.KdsOrderSelfBLL.KdsOrderSelf(JsonConvert.SerializeObject(postData));
                    results = JsonConvert.DeserializeObject<Dictionary<string, object>>(ret);

                }
                else
                {
                    //非本地
                    NetHelper net = new NetHelper();
                    net.ContentType = "application/json";
                    net.Method = CyriFen.NetHelper.RequestMethod.POST;
                    net.Url = Form1.wklurl + "Api/Kds/OrderSelf.aspx";
                    net.Timeout = 300000;
                    net.PostData = JsonConvert.SerializeObject(postData);
                    string retValue = net.SendRequest();
                    // The reply is parsed without first checking for a failure prefix, so a reply
                    // that is not valid JSON throws and ends in the 42005 branch.
                    results = JsonConvert.DeserializeObject<Dictionary<string, object>>(retValue);
                }


                //推送结果  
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
                            // Each hub connection registered under the user ID gets its own
                            // message, so a user signed in on several screens sees it on each one.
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
                        // Area displays get their text through showArea, built from the same
                        // textlist and ordertype.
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
                if (results.ContainsKey("gongxulist"))
                {

                    var gongxulist = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(results["gongxulist"].ToString());

                    foreach (var gongxulistItem in gongxulist)
                    {
                        // Each process entry carries its own code, server URL and printer list.
                        // These three keys are removed so that the entry passed to the print
                        // routines holds only the remaining order data.
                        string gcode = gongxulistItem["code"].ToString();
                        string gserver_host = gongxulistItem["url"].ToString();
                        List<Dictionary<string, object>> gprintlist = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(gongxulistItem["printlist"].ToString());
                        //删除字段
                        gongxulistItem.Remove("code");
                        gongxulistItem.Remove("url");
                        gongxulistItem.Remove("printlist");


                        foreach (Dictionary<string, object> printlistItem in gprintlist)
                        {
                            // print_type "3" goes to a label printer through PrintFunction, with
                            // print_ip used as the printer name. Any other type is rendered to
                            // bytes by PrintService.PrintType and sent with print_ip, print_port
                            // and print_times.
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

                Log.WriteSysLog("Temp\\debug", e.ToString());
                Form1.lstAddItem(e.ToString(), true);

                // results can be null here when the reply deserialized to null, as from an empty
                // body, so it is recreated before the error fields are set.
                if (results == null)
                {
                    results = new Dictionary<string, object>();
                }
                // An error result keeps any keys already parsed from the reply; only code and
                // message are overwritten.
                results["code"] = "42005";
                results["message"] = "API网关调用接口失败";
            }
            return results;




        }
    }
}
