/*
 * Accepts raw print jobs on TCP port 9100, answers each received batch with one byte, and turns
 * the captured printer bytes into kitchen order records for the configured source system. Each
 * buffer is rewritten as a list of decimal byte values, each followed by a comma, so fixed byte
 * markers can be found with ordinary string searches, and GetStringStrByteStr turns the values
 * between markers back into GBK text. Form1.config.databasetype chooses both the timers started by
 * the constructor and which getData parser handles a job. The parsers pass their results to
 * DataBLL, DataSHBLL, DataCmomoBLL, DataMTBLL or DataYstBLL. One background thread serves
 * connections one after another, while the "98", "100" and "95" parsers run through delegate
 * BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Security;
using CyriFen;

namespace KdsServer {
    /// <summary>
    /// Constructing an instance binds the port, starts the accept thread and starts the polling
    /// timers at once; there is no separate start call.
    /// </summary>
    public class Listener {

        /// <summary>
        /// Created by the constructor and replaced by Listen2 with a listener bound to a single
        /// host address; Listen, Listen2 and Stop all use whichever instance the field holds at the
        /// time.
        /// </summary>
        TcpListener tcpl = null;
        /// <summary>
        /// End point used only by the constructor: IPAddress.Any with port 9100.
        /// </summary>
        IPEndPoint point = null;

        /// <summary>
        /// 监听线程是否继续工作
        /// </summary>
        public bool listenerRun = true;

        /// <summary>
        /// Order inside the constructor: the listener is started before the thread that calls
        /// AcceptSocket on it, and the timers are created last, each firing its first tick right
        /// away because its due time is 0.
        /// </summary>
        public Listener() {
            //监听任意ip发来的9100端口请求，这里会监听各种ip的请求，其中包括ipv4和v6等。  
            IPAddress addr = System.Net.IPAddress.Any;
            // Port 9100 is fixed here and again in Listen2; a sender must target this port for any
            // job to arrive.
            point = new IPEndPoint(addr, 9100);
            //new tcp listener  
            tcpl = new TcpListener(point);

            //开启监听    
            tcpl.Start();
            //设置线程，监听ip请求。  
            Thread tr = new Thread(Listen);
            // A background thread does not keep the process alive, so the accept loop ends with
            // the application and needs no shutdown signal.
            tr.IsBackground = true;
            tr.Start();
            // The source-system code picks which data class gets polling timers. Codes "98", "100"
            // and "95" get two DataMTBLL timers, "0" gets a DataBLL timer, "6" a DataSHBLL timer,
            // and "15" and "7" both assign DataCmomoBLL.KdsTime3. Any other code starts no timer,
            // though Listen still accepts connections.
            if (Form1.config.databasetype == "98" || Form1.config.databasetype == "100" || Form1.config.databasetype == "95") {
                // Period 200 ms for KdsTime_Tick and 10000 ms for KdsTime_Tick2;
                // System.Threading.Timer runs each tick on a thread-pool thread, so ticks can
                // overlap with parsing work started by Listen.
                DataMTBLL.KdsTime = new System.Threading.Timer(DataMTBLL.KdsTime_Tick, null, 0, 200);
                DataMTBLL.KdsTime2 = new System.Threading.Timer(DataMTBLL.KdsTime_Tick2, null, 0, 10000);
            } else if (Form1.config.databasetype == "0") {
                // The one-timer branches all use a 10000 ms period on their class's KdsTime_Tick2.
                DataBLL.KdsTime3 = new System.Threading.Timer(DataBLL.KdsTime_Tick2, null, 0, 10000);
            } else if (Form1.config.databasetype == "6") {
                DataSHBLL.KdsTime3 = new System.Threading.Timer(DataSHBLL.KdsTime_Tick2, null, 0, 10000);
            } else if (Form1.config.databasetype == "15") {
                DataCmomoBLL.KdsTime3 = new System.Threading.Timer(DataCmomoBLL.KdsTime_Tick2, null, 0, 10000);
            } else if (Form1.config.databasetype == "7") {
                DataCmomoBLL.KdsTime3 = new System.Threading.Timer(DataCmomoBLL.KdsTime_Tick2, null, 0, 10000);
            }            
        }

        /// <summary>  
        /// 接受数据ip连接  
        /// </summary>  
        private void Listen() {
            // Connections are served strictly one after another: AcceptSocket is not called again
            // until the current socket has closed, failed or been left by one of the break
            // statements below.
            while (true) {
                // 进入接受连接状态  
                Socket sck = tcpl.AcceptSocket();
                // Any exception while receiving, acknowledging or parsing synchronously is logged;
                // the socket is still closed after the catch and the outer loop keeps accepting.
                try {
                    // A new 2 MiB buffer is allocated for each connection. Every pass of the loop
                    // below writes into it from index 0, so a job longer than the buffer is
                    // handled as several separate passes, each parsed on its own.
                    byte[] bytes = new byte[1024 * 1024 * 2];
                    int len = 0;
                    int i = 0;
                    while (true) {
                        i++;
                        // Receive blocks until data arrives; a return value of 0 means the sender
                        // closed its side, which ends this connection.
                        len = sck.Receive(bytes);
                        if (len == 0) break;
                        //一张单可能分几次到达: 把随后 0.1 秒内到的接在后面
                        while (len < bytes.Length && sck.Poll(100000, SelectMode.SelectRead) && sck.Available > 0) {
                            len += sck.Receive(bytes, len, bytes.Length - len, SocketFlags.None);
                        }
                        // Code-specific pauses before the reply is sent: 300 ms for "98" and 30 ms
                        // for "15".
                        if (Form1.config.databasetype == "98") {
                            System.Threading.Thread.Sleep(300);
                        }
                        if (Form1.config.databasetype == "15") {
                            System.Threading.Thread.Sleep(30);
                        }
                        // The reply is a single byte: 1 when more than 50 bytes were gathered,
                        // 0x12 otherwise. The same 50-byte threshold decides below whether the
                        // data is parsed, so short exchanges get the other reply and never reach a
                        // parser.
                        byte[] receivebyte = new byte[1];
                        if (len > 50) {
                            receivebyte[0] = 1;
                        } else {
                            receivebyte[0] = 0x12;
                        }
                        sck.Send(receivebyte);
                        if (len > 50) {
                            // Codes "98" and "100" run getDataMT on a thread-pool thread through
                            // BeginInvoke, so this loop does not wait for the parse to finish
                            // before receiving again.
                            if (Form1.config.databasetype == "98" || Form1.config.databasetype == "100") {
                                AsyncGetData GetData = new AsyncGetData(getDataMT);
                                IAsyncResult ar = GetData.BeginInvoke(bytes, len, null, null);
                            }
                            // This if is not part of the chain above, so "98" and "100" also pass
                            // through this chain without matching. "95" parses asynchronously with
                            // getDataKRY; "0", "6", "15" and "7" parse on this thread, delaying
                            // the next receive and accept until the parser returns.
                            if (Form1.config.databasetype == "95") {
                                AsyncGetData GetData = new AsyncGetData(getDataKRY);
                                IAsyncResult ar = GetData.BeginInvoke(bytes, len, null, null);
                            } else if (Form1.config.databasetype == "0") {
                                getData0(bytes, len);
                            } else if (Form1.config.databasetype == "6") {
                                getData6(bytes, len);
                            } else if (Form1.config.databasetype == "15") {
                                getData15(bytes, len);
                            } else if (Form1.config.databasetype == "7") {
                                getData7(bytes, len);
                            }
                        }
                        // For "98" and "95" the connection is dropped after the first job long
                        // enough to parse; every other code keeps reading until the sender closes.
                        if (Form1.config.databasetype == "98" && len > 50) {
                            break;
                        }
                        if (Form1.config.databasetype == "95" && len > 50) {
                            break;
                        }
                    }
                } catch (System.Exception ex) {
                    // Only the exception text is logged; the received bytes are not, unlike the
                    // parsers' own catch blocks.
                    Log.WriteSysLog(ex.ToString());
                }
                // Reached after a normal end or a caught exception, so every accepted socket is
                // closed before the next AcceptSocket.
                sck.Close();
            }
        }

        /// <summary>
        /// Parser for code "0", also called by Listen2. A job is handled only when its decimal text
        /// starts with "27,64" or "27,37". It is logged to Temp\\code, a few control runs are
        /// stripped, and the layout is recognised by fixed markers. Each recognised layout queues
        /// DataBLL.OrderOne asynchronously with the extracted number, an optional time text, an
        /// order-type label and 0; unrecognised jobs are dropped without a call.
        /// </summary>
        public void getData0(byte[] bytes, int len) {
            // The GBK text is only used for logging; every decision below is made on the decimal
            // form.
            string str = Encoding.GetEncoding("GBK").GetString(bytes, 0, len);
            string str_zi = "";
            // Each byte becomes its decimal value plus a comma, e.g. bytes 27 and 64 give
            // "27,64,". Every value therefore ends in a comma, which lets markers be matched as
            // substrings and lets GetStringStrByteStr decode the pieces.
            for (int i = 0; i < len; i++) {
                str_zi += bytes[i].ToString() + ",";
            }
            // Length counts characters of the decimal text, not bytes: "27,64," is already 6
            // characters, so anything past that prefix is enough. Because no byte exceeds 255, the
            // prefix "27,64" can only mean the values 27 then 64.
            if ((str_zi.StartsWith("27,64") || str_zi.StartsWith("27,37")) && str_zi.Length > 6) {
                Log.WriteSysLog("Temp\\code", str);
                Log.WriteSysLog("Temp\\code", str_zi);
                // These runs are deleted everywhere in the text before any marker search, so every
                // marker below is matched against the stripped form.
                str_zi = str_zi.Replace("27,33,0,", "").Replace("27,69,0,", "").Replace("29,33,17,202,214,182,175,214,216,180,242,29,33,", "");
                string bs_code = "";
                string areaname = "";
                string ordertype = "";
                // The first marker selects the layout sent with the type "结账单"; otherwise the text
                // after "29,33,19," is decoded as a heading and compared with fixed labels.
                if (str_zi.Contains("189,225,213,203,181,165,")) {
                    //结账单
                    bs_code = Utils.GetValue(str_zi, "78,79,163,186,", ",10,") + ",";
                    new AsyncOrderOne(DataBLL.OrderOne).BeginInvoke(GetStringStrByteStr(bs_code), "", "结账单", 0, null, null);
                } else {
                    // bs_code is reused here as a scratch variable for the heading bytes before it
                    // gets the order number.
                    bs_code = Utils.GetValue(str_zi, "29,33,19,", "29,33,");
                    areaname = GetStringStrByteStr(bs_code);
                    // Headings beginning with any of these seven labels are sent with the heading
                    // itself as the order type, together with a number and a time text taken from
                    // two further markers.
                    if (areaname.StartsWith("点单") || areaname.StartsWith("加单") || areaname.StartsWith("退单") || areaname.StartsWith("催单") || areaname.StartsWith("起菜单") || areaname.StartsWith("更换客位") || areaname.StartsWith("单品转台")) {
                        bs_code = Utils.GetValue(str_zi, "211,170,210,181,193,247,203,174,163,186,", ",10,") + ",";
                        string time2 = Utils.GetValue(str_zi, "202,177,188,228,163,186,", ",10,") + ",";
                        new AsyncOrderOne(DataBLL.OrderOne).BeginInvoke(GetStringStrByteStr(bs_code), GetStringStrByteStr(time2), areaname, 0, null, null);
                    } else {
                        // A second heading after "29,33,17," is read; only "类别起菜单" and "整桌催菜" lead
                        // to a call, any other value is dropped without logging.
                        bs_code = Utils.GetValue(str_zi, "29,33,17,", "29,33,");
                        ordertype = GetStringStrByteStr(bs_code);
                        if (ordertype == "类别起菜单") {
                            // When this long run of value 45 after two line-feed values is missing
                            // from the text, the type sent changes from "类别起菜单" to "整桌起菜".
                            if (!str_zi.Contains(",29,33,0,10,10,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,")) {
                                ordertype = "整桌起菜";

                            }
                            bs_code = Utils.GetValue(str_zi, "211,170,210,181,193,247,203,174,186,197,58,", ",10,") + ",";
                            new AsyncOrderOne(DataBLL.OrderOne).BeginInvoke(GetStringStrByteStr(bs_code), "", ordertype, 0, null, null);
                        } else if (ordertype == "整桌催菜") {
                            // This end marker has no leading comma, so no "," is appended before
                            // decoding.
                            bs_code = Utils.GetValue(str_zi, "211,170,210,181,193,247,203,174,186,197,163,186,", "10,10,10,27,");
                            new AsyncOrderOne(DataBLL.OrderOne).BeginInvoke(GetStringStrByteStr(bs_code), "", ordertype, 0, null, null);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Parser for code "6", run on the listener thread. Jobs longer than 20 characters of
        /// decimal text are logged, classified by markers tested in a fixed order, and queued to
        /// DataSHBLL.OrderOne as (area, number, type, 0). When no area can be found the job is only
        /// logged with a message.
        /// </summary>
        public void getData6(byte[] bytes, int len) {
            string str = Encoding.GetEncoding("GBK").GetString(bytes, 0, len);
            string str_zi = "";
            for (int i = 0; i < len; i++) {
                str_zi += bytes[i].ToString() + ",";
            }
            // The threshold counts characters of the decimal text; Listen has already required
            // more than 50 bytes, so this check passes for any job it forwards.
            if (str_zi.Length > 20) {
                // These two control runs are removed everywhere before any marker test.
                str_zi = str_zi.Replace("27,70,0,", "").Replace("27,70,3,", "");
                Log.WriteSysLog(str);
                Log.WriteSysLog(str_zi);
                // Defaults are type "点单" with number "0"; the tests below replace them, and the
                // first marker that matches decides the type.
                string ordertype = "点单";
                string bs_code = "0";
                if (str_zi.Contains("205,203,178,203,181,165,")) {
                    ordertype = "退单";
                    bs_code = "";
                } else if (str_zi.Contains(",91,215,183,188,211,")) {
                    ordertype = "加单";
                    bs_code = GetStringStrByteStr(Utils.GetValue(str_zi, "91,215,183,188,211,", "93,"));
                } else if (str_zi.Contains("213,251,181,165,180,223,178,203,")) {
                    ordertype = "整桌催菜";
                } else if (str_zi.Contains("180,223,178,203,")) {
                    ordertype = "催单";
                } else if (str_zi.Contains("187,187,215,192,")) {
                    ordertype = "更换客位";
                } else if (str_zi.Contains("190,175,184,230,181,165,")) {
                    ordertype = "单品转台";
                }
                // This marker clears the number whatever type was chosen above.
                if (str_zi.Contains(",178,185,181,165,10,")) {
                    bs_code = "";
                }
                // The three order types read the area from one marker pair anywhere in the text.
                if (ordertype.StartsWith("点单") || ordertype.StartsWith("加单") || ordertype.StartsWith("退单")) {
                    // Leading '0' characters are trimmed from the decoded area, e.g. "012" becomes
                    // "12"; an area made only of zeros becomes "" and is treated as not found.
                    string areaname = GetStringStrByteStr(Utils.GetValue(str_zi, "213,202,181,165,186,197,58,29,33,0,", "29,33,0,")).TrimStart(new char[] { '0' });
                    if (areaname == "") {
                        Log.WriteSysLog("没找到编号");
                    } else {
                        new AsyncOrderOne(DataSHBLL.OrderOne).BeginInvoke(areaname, bs_code, ordertype, 0, null, null);
                    }
                } else {
                    // Splitting on ",10," removes each line-feed value with its commas, so every
                    // non-empty piece gets its trailing comma back for GetStringStrByteStr.
                    string[] rows = Regex.Split(str_zi, ",10,", RegexOptions.IgnoreCase);
                    for (int i = 0; i < rows.Length; i++) {
                        if (rows[i].Length > 0 && !rows[i].EndsWith(",")) {
                            rows[i] += ",";
                        }
                    }
                    // At least two lines are needed because two of the layouts read the area from
                    // the second line; a one-line job is dropped without logging.
                    if (rows.Length > 1) {
                        bs_code = "";
                        string areaname = "";
                        // For 整桌催菜 and 催单 the area is read from the second line only.
                        if (ordertype.StartsWith("整桌催菜") || ordertype.StartsWith("催单")) {
                            areaname = GetStringStrByteStr(Utils.GetValue(rows[1], "204,168,32,32,195,251,58,", ",13,") + ",");
                        } else if (ordertype.StartsWith("更换客位")) {
                            // rows2[1] exists only when this marker is present; otherwise an
                            // IndexOutOfRangeException reaches Listen's catch and is logged there.
                            string[] rows2 = Regex.Split(str_zi, "191,205,187,167,210,209,187,187,214,193,", RegexOptions.IgnoreCase);
                            areaname = GetStringStrByteStr(Utils.GetValue(rows2[1], ",32,", "215,192,"));
                        } else if (ordertype.StartsWith("单品转台")) {
                            // 单品转台 takes both the area and the number from marker pairs anywhere
                            // in the text rather than from one line.
                            areaname = GetStringStrByteStr(Utils.GetValue(str_zi, "213,203,181,165,186,197,163,186,", "163,172,"));
                            bs_code = GetStringStrByteStr(Utils.GetValue(str_zi, "215,192,163,172,", "213,202,181,165,"));
                        }
                        // Types reaching this point with no area, including the default 点单 left
                        // unmatched, are logged with the type name and not sent.
                        if (areaname == "") {
                            Log.WriteSysLog(ordertype + ":没找到台号");
                        } else {
                            new AsyncOrderOne(DataSHBLL.OrderOne).BeginInvoke(areaname, bs_code, ordertype, 0, null, null);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Parser for code "15", run on the listener thread. It reads a type heading, maps it to an
        /// internal type name and, per type, extracts an area or item name plus a number or time,
        /// then queues DataCmomoBLL.OrderOne with them and 0. Jobs whose heading maps to no branch
        /// are logged and dropped.
        /// </summary>
        public void getData15(byte[] bytes, int len) {
            string str = Encoding.GetEncoding("GBK").GetString(bytes, 0, len);
            string str_zi = "";
            for (int i = 0; i < len; i++) {
                str_zi += bytes[i].ToString() + ",";
            }
            // Threshold in characters of decimal text; a job forwarded by Listen already has more
            // than 50 bytes.
            if (str_zi.Length > 50) {
                Log.WriteSysLog(str);
                Log.WriteSysLog(str_zi);
                // This fixed sequence is deleted wherever it appears before the type heading is
                // extracted.
                str_zi = str_zi.Replace("29,33,17,161,190,178,185,180,242,161,191,29,33,0,10,", "");
                string shangchuan_ordertype = Utils.GetValue(str_zi, "29,33,17,", ",29,33,0,") + ",";
                // Every value 42 is dropped, then the heading is cut before the first value 40
                // while keeping the comma in front of it: "49,50,40,51," gives IndexOf(",40,") = 5
                // and Substring(0, 6) = "49,50,".
                shangchuan_ordertype = shangchuan_ordertype.Replace("42,", "");
                if (shangchuan_ordertype.Contains(",40,")) {
                    shangchuan_ordertype = shangchuan_ordertype.Substring(0, shangchuan_ordertype.IndexOf(",40,") + 1);
                }
                string ordertype = GetStringStrByteStr(shangchuan_ordertype);
                // Six heading prefixes map to internal names. For any other heading the type
                // becomes "点单" only when a fallback marker is present; otherwise it stays as
                // decoded and only a literal "结账单" still reaches a branch below.
                if (ordertype.StartsWith("制作总单")) {
                    ordertype = "点单";
                } else if (ordertype.StartsWith("退菜通知单")) {
                    ordertype = "退单";
                } else if (ordertype.StartsWith("起菜通知单")) {
                    ordertype = "起菜单";
                } else if (ordertype.StartsWith("催菜通知单")) {
                    ordertype = "催菜单";
                } else if (ordertype.StartsWith("换台通知单")) {
                    ordertype = "转台单";
                } else if (ordertype.StartsWith("移菜通知单")) {
                    ordertype = "转菜单";
                } else {
                    if (str_zi.Contains("214,198,215,247,215,220,181,165,")) {
                        ordertype = "点单";
                    }
                }
                if (ordertype == "点单") {
                    // The area is taken up to ",27,97,0," and a fixed run is removed from it
                    // before decoding; the number comes from a separate marker pair.
                    string areaname = Utils.GetValue(str_zi, "181,165,186,197,163,186,", ",27,97,0,") + ",";
                    areaname = areaname.Replace("29,33,0,10,", "");
                    string bs_code = Utils.GetValue(str_zi, "29,33,17,180,242,211,161,202,177,188,228,163,186,", ",29,33,0,") + ",";
                    new AsyncOrderOne(DataCmomoBLL.OrderOne).BeginInvoke(GetStringStrByteStr(areaname), GetStringStrByteStr(bs_code), ordertype, 0, null, null);
                } else if (ordertype == "结账单") {
                    string areaname = Utils.GetValue(str_zi, "181,165,186,197,163,186,", ",29,33,0,") + ",";
                    new AsyncOrderOne(DataCmomoBLL.OrderOne).BeginInvoke(GetStringStrByteStr(areaname), "", ordertype, 0, null, null);
                } else if (ordertype == "退单" || ordertype == "起菜单" || ordertype == "催菜单") {
                    // A marker anywhere in the text turns 起菜单 and 催菜单 into their whole-table
                    // forms; 退单 keeps its name.
                    if (str_zi.Contains("205,168,214,170,163,186,213,251,215,192,")) {
                        if (ordertype == "起菜单") {
                            ordertype = "整桌起菜";
                        } else if (ordertype == "催菜单") {
                            ordertype = "整桌催菜";
                        }
                    }
                    // Lines are split at line-feed values and each non-empty piece gets back the
                    // trailing comma the split removed.
                    string[] rows = Regex.Split(str_zi, ",10,", RegexOptions.IgnoreCase);
                    for (int i = 0; i < rows.Length; i++) {
                        if (rows[i].Length > 0 && !rows[i].EndsWith(",")) {
                            rows[i] += ",";
                        }
                    }
                    // The item or area text is read from the second line, so the job must contain
                    // at least one line-feed value; without one rows[1] throws and Listen logs the
                    // exception.
                    string goodsname_or_areaname = GetStringStrByteStr(Utils.GetValue(rows[1], "29,33,17,", ",29,33,0,") + ",");
                    // The number ends at ",32,178," and gets the usual appended comma before
                    // decoding.
                    string bs_code = GetStringStrByteStr(Utils.GetValue(str_zi, "29,33,0,202,177,188,228,163,186,", ",32,178,") + ",");
                    new AsyncOrderOne(DataCmomoBLL.OrderOne).BeginInvoke(goodsname_or_areaname, bs_code, ordertype, 0, null, null);
                }
                else if (ordertype == "转台单") {
                    string to_goodsname = GetStringStrByteStr(Utils.GetValue(str_zi, "205,168,214,170,163,186,", ",29,33,0,") + ",");
                    // The target area is the decoded text between the labels "换到【" and "】" inside
                    // the already decoded line.
                    string str1 = Utils.GetValue(to_goodsname, "换到【", "】");
                    string bs_code = GetStringStrByteStr(Utils.GetValue(str_zi, "29,33,0,202,177,188,228,163,186,", ",32,178,") + ",");
                    new AsyncOrderOne(DataCmomoBLL.OrderOne).BeginInvoke(str1, bs_code, ordertype, 0, null, null);
                } else if (ordertype == "转菜单") {
                    // 转菜单 passes the target item text first and the source item text second, in
                    // the argument slots the other calls use for area and number.
                    string to_goodsname = GetStringStrByteStr(Utils.GetValue(str_zi, "196,191,177,234,215,192,204,168,58,27,97,0,29,33,17,", ",29,33,0,") + ",");
                    string from_goodsname = GetStringStrByteStr(Utils.GetValue(str_zi, "212,173,202,188,215,192,204,168,58,27,97,0,29,33,17,", ",29,33,0,") + ",");
                    new AsyncOrderOne(DataCmomoBLL.OrderOne).BeginInvoke(to_goodsname, from_goodsname, ordertype, 0, null, null);
                }
            }
        }
        /// <summary>
        /// Parser for codes "98" and "100", run through BeginInvoke. The job is cut into sections
        /// at a run of 48 values 45 followed by a line feed: section 0 holds the heading and area
        /// fields, section 1 the item lines, the last section the serial number and time. The
        /// fields go into one dictionary tagged "OrderMT" for DataMTBLL.OrderOne. A job without a
        /// serial number, or one that throws, calls DataMTBLL.Tingxing and is written to
        /// Temp\\debug.
        /// </summary>
        public void getDataMT(byte[] bytes, int len) {
            //以引用类型创建两个变量
            string str = "";
            string str_zi = "";
            try {
                // Builds the decimal form of the job, e.g. bytes 27 and 64 give "27,64,".
                for (int i = 0; i < len; i++) {
                    str_zi += bytes[i].ToString() + ",";
                }
                // Everything from this marker on is dropped, but only when it starts past
                // character 50 of the decimal text, so an occurrence near the start is left in
                // place.
                int zhi_kai = str_zi.IndexOf("27,97,1,29,118,48,");
                if (zhi_kai > 50) {
                    str_zi = str_zi.Substring(0, zhi_kai);
                }
                // This run is removed everywhere before logging and before any section is split.
                str_zi = str_zi.Replace("29,66,0,", "");
                Log.WriteSysLog(GetStringStrByteStr(str_zi));
                Log.WriteSysLog(str_zi);
                // againprint is sent with the order and becomes 1 for a reprint heading here or
                // for a "(手动补打)" suffix on the type below.
                int againprint = 0;
                // Both reprint runs begin with "29,33,17,27,69,0,", the same prefix the type
                // heading is read from below, so they are removed before that extraction.
                if (str_zi.Contains("29,33,17,27,69,0,163,168,200,203,185,164,178,185,180,242,163,169,10,")) {
                    str_zi = str_zi.Replace("29,33,17,27,69,0,163,168,200,203,185,164,178,185,180,242,163,169,10,", "");
                    againprint = 1;
                }
                if (str_zi.Contains("29,33,17,27,69,0,42,178,185,180,242,42,")) {
                    str_zi = str_zi.Replace("29,33,17,27,69,0,42,178,185,180,242,42,", "");
                    againprint = 1;
                }
                //获取每一行
                string[] rows = Regex.Split(str_zi, "45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,10,", RegexOptions.IgnoreCase);
                // With fewer than two sections no separator line was found and the job is ignored;
                // only the two log lines above remain.
                if (rows.Length >= 2) {
                    string ordertype = "";
                    string areaparent = "";
                    string areaname = "";
                    string areaparentold = "";
                    string areanameold = "";
                    string renshu = "";
                    string bianhao = "";
                    string datetime = "";
                    string pkgname = "";
                    string goodsname = "";
                    string numbe = "";
                    string unitname = "";
                    string sizename = "";
                    string method = "";
                    string memo = "";
                    string backmemo = "";
                    string saletype = "";
                    // Numeric flags sent with the order: server_mode becomes 2 for 退菜单, serve_way
                    // 1 for an item marked "(等)", addtype 2 for a "(加菜)" heading.
                    int server_mode = 1;
                    int serve_way = 0;
                    int addtype = 1;
                    string row0 = rows[0];
                    string row1 = rows[1];
                    string rowEnd = rows[rows.Length - 1];
                    // The heading runs up to the first line feed; the appended "," completes its
                    // last value for decoding.
                    ordertype = GetStringStrByteStr(Utils.GetValue(row0, "29,33,17,27,69,0,", ",10,") + ",");
                    // "(加菜)" is four characters, so Substring(4) leaves only the type, e.g.
                    // "(加菜)点单" becomes "点单".
                    if (ordertype.StartsWith("(加菜)")) {
                        addtype = 2;
                        ordertype = ordertype.Substring(4, ordertype.Length - 4);
                    }
                    // The suffix is removed with Replace, so it is dropped wherever it occurs in
                    // the heading once it ends the heading.
                    if (ordertype.EndsWith("(手动补打)")) {
                        againprint = 1;
                        ordertype = ordertype.Replace("(手动补打)", "");
                    }
                    // "制作分单" is treated exactly like "点单" from here on.
                    if (ordertype == "制作分单") {
                        ordertype = "点单";
                    }
                    // These five types share the item-line parser below; 转台单 and the takeaway
                    // layout in the final else have their own paths.
                    if (ordertype == "点单" || ordertype == "起菜单" || ordertype == "催菜单" || ordertype == "退菜单" || ordertype == "转菜单") {
                        string areaname1, areaname2;
                        string[] rows_1;
                        // For 转菜单 the source and target areas are each looked up under two
                        // alternative labels, the second tried only when the first decodes to "".
                        if (ordertype == "转菜单") {

                            areaname1 = GetStringStrByteStr(Utils.GetValue(row0, "212,173,215,192,206,187,58,32,", ",10,") + ",");
                            if (areaname1 == "") {
                                areaname1 = GetStringStrByteStr(Utils.GetValue(row0, "212,173,215,192,204,168,58,32,", ",10,") + ",");
                            }
                            areanameold = areaname1;
                            // An area written "A-B" splits at '-' into parent "A" and name "B";
                            // text without '-' is used whole as the name and the parent stays as
                            // it was. With several '-' only the first two pieces are used.
                            string[] row0_1 = areaname1.Split(new char[] { '-' });
                            if (row0_1.Length > 1) {
                                areanameold = row0_1[1];
                                areaparentold = row0_1[0];
                            }
                            areaname2 = GetStringStrByteStr(Utils.GetValue(row0, "215,170,215,192,206,187,58,32,", ",10,") + ",");
                            if (areaname2 == "") {
                                areaname2 = GetStringStrByteStr(Utils.GetValue(row0, "215,170,215,192,204,168,58,32,", ",10,") + ",");
                            }
                            areaname = areaname2;
                            string[] row0_2 = areaname2.Split(new char[] { '-' });
                            if (row0_2.Length > 1) {
                                areaname = row0_2[1];
                                areaparent = row0_2[0];
                            }

                        } else {
                            // Every type except 转菜单 reads the area from a single label in section
                            // 0, split at '-' the same way.
                            areaname1 = GetStringStrByteStr(Utils.GetValue(row0, "215,192,186,197,58,32,", ",10,") + ",");
                            areaname = areaname1;
                            rows_1 = areaname1.Split(new char[] { '-' });
                            if (rows_1.Length > 1) {
                                areaname = rows_1[1];
                                areaparent = rows_1[0];
                            }
                        }
                        // Head count and sale type come from section 0 by label, each up to the
                        // next line feed.
                        renshu = GetStringStrByteStr(Utils.GetValue(row0, "200,203,202,253,58,32,", ",10,") + ",");
                        saletype = GetStringStrByteStr(Utils.GetValue(row0, "192,224,208,205,58,32,", ",10,") + ",");
                        // A whole-order takeaway with no area becomes saletype "打包", takes its
                        // area name from another label and has its parent cleared.
                        if (saletype == "整单外带" && areaname == "") {
                            saletype = "打包";
                            areaname = GetStringStrByteStr(Utils.GetValue(row0, "193,247,203,174,186,197,58,32,", ",10,") + ",");
                            areaparent = "";
                        }
                        string str1 = "";
                        string rows1 = rows[1];
                        // 退菜单 sets server_mode 2 and reads a return reason from the second-to-last
                        // section. The whole-order note in section 2 is read only when there are
                        // exactly 5 sections for 退菜单, or exactly 4 for the other types.
                        if (ordertype == "退菜单") {
                            server_mode = 2;
                            if (rows.Length == 5) {
                                str1 = GetStringStrByteStr(Utils.GetValue(rows[2], "213,251,181,165,177,184,215,162,58,32,", ",10,") + ",");
                            }
                            backmemo = GetStringStrByteStr(Utils.GetValue(rows[rows.Length - 2], "205,203,178,203,212,173,210,242,58,32,", ",10,") + ",");
                        } else {
                            if (rows.Length == 4) {
                                str1 = GetStringStrByteStr(Utils.GetValue(rows[2], "213,251,181,165,177,184,215,162,58,32,", ",10,") + ",");
                            }
                        }


                        // Section 1 is split into lines at line-feed values; each non-empty piece
                        // gets back its trailing comma for decoding.
                        string[] datarows1 = Regex.Split(rows1, ",10,", RegexOptions.IgnoreCase);
                        for (int i = 0; i < datarows1.Length; i++) {
                            if (datarows1[i].Length > 0 && !datarows1[i].EndsWith(",")) {
                                datarows1[i] += ",";
                            }
                        }
                        // jiagong and yinjin mark an open group spread over several lines: while
                        // one is set, continuation lines go to method or memo instead of the item
                        // name. Opening one group closes the other with a comma, an item line
                        // closes both, and any group still open after the loop is closed the same
                        // way, so each group ends with a comma that is trimmed later.
                        bool jiagong = false;
                        bool yinjin = false;
                        string rowdesc = "";
                        // Lines shorter than 2 characters are ignored; the checks below decide
                        // between continuation, group opener and item line.
                        for (int i = 0; i < datarows1.Length; i++) {
                            if (datarows1[i].Length > 1) {
                                // Short lines under 20 characters of decimal text that contain
                                // "27,69," are treated as formatting only and skipped.
                                if (datarows1[i].Length < 20 && datarows1[i].Contains("27,69,")) continue;
                                // Prefixing "," lets ",45," match a 45 at the start of the line
                                // without matching inside values such as 145. A later line with no
                                // 45 value and none of the three group markers is a continuation,
                                // appended to the open group or to the item name.
                                if (i > 0 && !("," + datarows1[i]).Contains(",45,") && !datarows1[i].Contains("177,184,215,162,58,") && !datarows1[i].Contains("45,188,211,193,207,58,") && !datarows1[i].Contains("45,215,246,183,168,58,")) {
                                    if (jiagong) {
                                        datarows1[i] = datarows1[i].Replace("29,33,0,", "").Replace("27,69,0,", "").Replace("29,33,17,", "");
                                        // Substring(6) drops the first six characters of the
                                        // decimal text before decoding, after three control runs
                                        // have been removed.
                                        method += GetStringStrByteStr(datarows1[i].Substring(6, datarows1[i].Length - 6));
                                    } else if (yinjin) {
                                        datarows1[i] = datarows1[i].Replace("29,33,0,", "").Replace("27,69,0,", "").Replace("29,33,17,", "").Replace("29,33,1,", "").Replace("32,32,", "");
                                        memo += GetStringStrByteStr(datarows1[i]);
                                    } else {
                                        // When the line carries this size run, only the text after
                                        // its last occurrence is added to the name.
                                        if (datarows1[i].Contains("29,33,17,27,69,0,")) {
                                            string[] rows_2 = Regex.Split(datarows1[i], "29,33,17,27,69,0,", RegexOptions.IgnoreCase);
                                            if (rows_2.Length > 0) {
                                                goodsname += GetStringStrByteStr(rows_2[rows_2.Length - 1]);
                                            }
                                        } else {
                                            goodsname += GetStringStrByteStr(datarows1[i]);
                                        }
                                    }
                                    continue;
                                } else if (datarows1[i].Contains("177,184,215,162,58,")) {
                                    string jiningcan_group1 = GetStringStrByteStr(datarows1[i].Replace("29,33,1,27,69,0,", "")).Replace(" ", "");
                                    if (jiningcan_group1.Length > 0) {
                                        memo += jiningcan_group1.Split(new char[] { ':' })[1];
                                    }
                                    yinjin = true;
                                    if (jiagong) {
                                        method += ",";
                                        jiagong = false;
                                    }
                                    continue;
                                } else if (datarows1[i].Contains("45,188,211,193,207,58,")) {
                                    string jiningcan_group1 = GetStringStrByteStr(Utils.GetValue(datarows1[i].Replace("29,33,0,", "").Replace("27,69,0,", "").Replace("29,33,17,", ""), ",58,", ",32,") + ",");
                                    if (jiningcan_group1.Length > 0) {
                                        memo += jiningcan_group1;
                                    }
                                    yinjin = true;
                                    if (jiagong) {
                                        method += ",";
                                        jiagong = false;
                                    }
                                    continue;
                                } else if (datarows1[i].Contains("45,215,246,183,168,58,")) {
                                    string jiagong_group1 = GetStringStrByteStr(Utils.GetValue(datarows1[i].Replace("29,33,0,", "").Replace("27,69,0,", "").Replace("29,33,17,", ""), ",58,", ",32,") + ",");
                                    if (jiagong_group1.Length > 0) {
                                        if (method.Length > 0 && !method.EndsWith(",")) {
                                            method += ",";
                                        }
                                        method += jiagong_group1;
                                    }
                                    jiagong = true;
                                    if (yinjin) {
                                        memo += ",";
                                        yinjin = false;
                                    }
                                    continue;
                                } else {
                                    if (jiagong) {
                                        method += ",";
                                        jiagong = false;
                                    }
                                    if (yinjin) {
                                        memo += ",";
                                        yinjin = false;
                                    }
                                    // Lines with this marker are skipped, but only after the open
                                    // groups have been closed.
                                    if (("," + datarows1[i]).Contains(",45,185,230,184,241,58,")) continue;
                                    // A 45 value marks a package component: the name gathered so
                                    // far moves to pkgname and the component's own name takes its
                                    // place.
                                    if (("," + datarows1[i]).Contains(",45,")) {
                                        pkgname = goodsname;
                                        goodsname = GetStringStrByteStr(Utils.GetValue("," + datarows1[i], ",45,", "29,33,"));
                                    } else {
                                        goodsname = GetStringStrByteStr(Utils.GetValue(datarows1[i], "27,69,0,", "29,33,"));
                                    }
                                    // serve_way becomes 1 when the name starts with "(等)" or the
                                    // decoded line contains "(等)-".
                                    if (goodsname.StartsWith("(等)")) {
                                        serve_way = 1;
                                    }
                                    if (GetStringStrByteStr(datarows1[i]).Contains("(等)-")) {
                                        serve_way = 1;
                                    }

                                    // All six markers are three characters long, so Substring(3)
                                    // removes whichever one matched, e.g. "(起)X" becomes "X".
                                    if (goodsname.StartsWith("(等)") || goodsname.StartsWith("(起)") || goodsname.StartsWith("(催)") || goodsname.StartsWith("(退)") || goodsname.StartsWith("(转)") || goodsname.StartsWith("(赠)")) {
                                        goodsname = goodsname.Substring(3, goodsname.Length - 3);
                                    }
                                    // The text after the last size run of the item line is kept as
                                    // rowdesc; only the last item line's value survives the loop.
                                    string[] rows3 = Regex.Split(datarows1[i], "29,33,17,27,69,0,", RegexOptions.IgnoreCase);
                                    if (rows3.Length > 0) {
                                        rowdesc = rows3[rows3.Length - 1];
                                    }
                                }
                            }
                        }
                        // Closes any group still open when the item lines end, so memo and method
                        // each end with a comma.
                        if (jiagong) {
                            method += ",";
                            jiagong = false;
                        }
                        if (yinjin) {
                            memo += ",";
                            yinjin = false;
                        }
                        // Quantity and unit are split at the first "47," (the '/' value): rowdesc
                        // "51,47," followed by unit values gives numbe "3" and unitname from the
                        // rest.
                        string[] rows3_2 = Regex.Split(rowdesc, "47,", RegexOptions.IgnoreCase);
                        if (rows3_2.Length > 0) {
                            numbe = GetStringStrByteStr(rows3_2[0]);
                        }
                        if (rows3_2.Length > 1) {
                            unitname = GetStringStrByteStr(rows3_2[1]);
                        }

                        // The "(打包)" marker on the name sets saletype and is removed; any
                        // remaining "(" then splits off a size, so "Name(Size)" gives goodsname
                        // "Name" and sizename "Size".
                        if (goodsname.StartsWith("(打包)")) {
                            saletype = "打包";
                        }
                        goodsname = goodsname.Replace("(打包)", "");
                        if (goodsname.Contains("(")) {
                            string[] rows4 = goodsname.Split(new char[] { '(' });
                            sizename = rows4[1].Replace(")", "");
                            goodsname = rows4[0];
                        }


                        // Drops the comma that closed the last group in memo and in method.
                        if (memo.Length > 0) {
                            memo = memo.Substring(0, memo.Length - 1);
                        }
                        if (method.Length > 0) {
                            method = method.Substring(0, method.Length - 1);
                        }
                        // The whole-order note from str1 is appended after the item notes,
                        // separated by a comma.
                        if (str1.Length > 0) {
                            memo = (memo.Length > 0 ? memo + "," : "") + str1;
                        }

                        // Serial number and time come from the last section; a second time lookup
                        // ending at ",29," is used when the first decodes to "".
                        bianhao = GetStringStrByteStr(Utils.GetValue(rowEnd, "181,165,186,197,58,32,", ",10,") + ",");
                        datetime = GetStringStrByteStr(Utils.GetValue(rowEnd, "202,177,188,228,58,32,", ",10,") + ",");
                        if (datetime == "") {
                            datetime = GetStringStrByteStr(Utils.GetValue(rowEnd, "202,177,188,228,58,32,", ",29,") + ",");
                        }
                    } else if (ordertype == "转台单") {
                        row1 = rows[1];
                        string areaname1new = GetStringStrByteStr(Utils.GetValue(row1, "212,173,215,192,206,187,58,32,", ",10,") + ",");
                        if (areaname1new == "") {
                            areaname1new = GetStringStrByteStr(Utils.GetValue(row1, "212,173,215,192,204,168,58,32,", ",10,") + ",");
                        }
                        areanameold = areaname1new;
                        string[] row1_1 = areaname1new.Split(new char[] { '-' });
                        if (row1_1.Length > 1) {
                            areanameold = row1_1[1];
                            areaparentold = row1_1[0];
                        }
                        string areaname2new = GetStringStrByteStr(Utils.GetValue(row1, "215,170,215,192,206,187,58,32,", ",10,") + ",");
                        if (areaname2new == "") {
                            areaname2new = GetStringStrByteStr(Utils.GetValue(row1, "215,170,215,192,204,168,58,32,", ",10,") + ",");
                        }
                        areaname = areaname2new;
                        string[] row1_2 = areaname2new.Split(new char[] { '-' });
                        if (row1_2.Length > 1) {
                            areaname = row1_2[1];
                            areaparent = row1_2[0];
                        }
                        renshu = GetStringStrByteStr(Utils.GetValue(row1, "200,203,202,253,58,32,", ",10,") + ",");
                        bianhao = GetStringStrByteStr(Utils.GetValue(rowEnd, "181,165,186,197,58,32,", ",10,") + ",");
                        datetime = GetStringStrByteStr(Utils.GetValue(rowEnd, "202,177,188,228,58,32,", ",10,") + ",");
                    } else {
                        // Remaining types are handled only when section 0 contains this marker:
                        // the job is read as a delivery order, sent as 退菜单 with server_mode 2 when
                        // section 1 has a second marker, otherwise as 点单.
                        if (row0.Contains("184,248,186,243,179,248,")) {
                            if (rows[1].Contains("205,203,178,203,193,170,")) {
                                ordertype = "退菜单";
                                server_mode = 2;
                            } else {
                                ordertype = "点单";
                            }
                            saletype = "外送";
                            areaparent = "";
                            // The last section is split at a fixed marker; exactly two pieces are
                            // required, the first holding the item lines and the second the time
                            // and order code, otherwise no serial number is set and the job is
                            // rejected below.
                            string[] rows_1 = Regex.Split(rowEnd, "10,29,33,0,27,69,0,45,45,45,45,45,45,45,45,45,45,45,", RegexOptions.IgnoreCase);
                            if (rows_1.Length == 2) {
                                string rows_1_1 = rows_1[0];
                                rowEnd = rows_1[1];
                                renshu = "1";
                                datetime = GetStringStrByteStr(Utils.GetValue(rows_1[1], "202,177,188,228,58,32,", ",10,") + ",");
                                string[] rows_2 = Regex.Split(rowEnd, ",10,", RegexOptions.IgnoreCase);
                                for (int i = 0; i < rows_2.Length; i++) {
                                    if (rows_2[i].Length > 0 && !rows_2[i].EndsWith(",")) {
                                        rows_2[i] += ",";
                                    }
                                }

                                // The first line after the marker is decoded with '-' and spaces
                                // removed, then split at '#'. For "X#15" the area is "X15" and the
                                // serial number is today's yyyyMMdd, then "01" when the first part
                                // equals the fixed label tested here and "02" otherwise, then
                                // "15".
                                string remen = GetStringStrByteStr(rows_2[0].Replace("205,226,194,244,", "")).Replace("-", "").Replace(" ", "");
                                string[] remen1 = remen.Split(new char[] { '#' });
                                if (remen1.Length > 1) {
                                    areaname = remen1[0] + remen1[1];
                                    bianhao = DateTime.Now.ToString("yyyyMMdd") + (remen1[0] == "美团" ? "01" : "02") + remen1[1];
                                }
                                // The item piece is split into lines, each given back its trailing
                                // comma.
                                string[] rows1 = Regex.Split(rows_1_1, ",10,", RegexOptions.IgnoreCase);
                                int beginchai = -1;
                                for (int i = 0; i < rows1.Length; i++) {
                                    if (rows1[i].Length > 0 && !rows1[i].EndsWith(",")) {
                                        rows1[i] += ",";
                                    }
                                    // beginchai is the first line carrying this item marker; item
                                    // parsing starts there.
                                    if (beginchai == -1 && rows1[i].Contains("27,69,0,120,")) {
                                        beginchai = i;
                                    }
                                }
                                if (beginchai == -1) {
                                    beginchai = 0;
                                    if (rows.Length == 2) {
                                        beginchai = 3;
                                    }
                                }

                                

                                bool jiagong = false;
                                bool yinjin = false;
                                string rowdesc = "";
                                // Same grouping scheme as above but with only one note marker and
                                // no method group; jiagong is never set in this loop, so method
                                // stays empty here.
                                for (int i = beginchai; i < rows1.Length; i++) {
                                    if (rows1[i].Length > 1) {
                                        if (rows1[i].Length < 20 && rows1[i].Contains("27,69,")) continue;
                                        // Later lines without a 45 value and without the note
                                        // marker are continuations, added to memo while a note is
                                        // open and to the item name otherwise.
                                        if (i > beginchai && !("," + rows1[i]).Contains(",45,") && !rows1[i].Contains("177,184,215,162,208,197,207,162,58,32,")) {
                                            if (yinjin) {
                                                memo += GetStringStrByteStr(rows1[i]);
                                            } else {
                                                goodsname += GetStringStrByteStr(rows1[i]);
                                            }
                                            continue;
                                        }
                                        // The note opener's own marker and a control run are
                                        // removed, and the decoded text without spaces is added to
                                        // memo.
                                        if (rows1[i].Contains("177,184,215,162,208,197,207,162,58,32,")) {
                                            string jiningcan_group1 = GetStringStrByteStr(rows1[i].Replace("177,184,215,162,208,197,207,162,58,32,", "").Replace("29,33,1,27,69,0,", "")).Replace(" ", "");
                                            if (jiningcan_group1.Length > 0) {
                                                memo += jiningcan_group1;
                                            }
                                            yinjin = true;
                                            if (jiagong) {
                                                method += ",";
                                                jiagong = false;
                                            }
                                            continue;
                                        }
                                        if (jiagong) {
                                            method += ",";
                                            jiagong = false;
                                        }
                                        if (yinjin) {
                                            memo += ",";
                                            yinjin = false;
                                        }
                                        // Lines with this marker are skipped once the open groups
                                        // are closed, as in the table-service parser.
                                        if (("," + rows1[i]).Contains(",45,185,230,184,241,58,")) continue;
                                        if (("," + rows1[i]).Contains(",45,")) {
                                            pkgname = goodsname;
                                            goodsname = GetStringStrByteStr(Utils.GetValue("," + rows1[i], ",45,", "29,33,"));
                                        } else {
                                            goodsname = GetStringStrByteStr(Utils.GetValue(rows1[i], "27,69,0,", "29,33,"));
                                        }
                                        string[] rows3 = Regex.Split(rows1[i], "27,69,0,120,", RegexOptions.IgnoreCase);
                                        if (rows3.Length > 0) {
                                            rowdesc = rows3[rows3.Length - 1];
                                        }
                                    }
                                }
                                if (jiagong) {
                                    method += ",";
                                    jiagong = false;
                                }
                                if (yinjin) {
                                    memo += ",";
                                    yinjin = false;
                                }
                                string[] rows3_2 = Regex.Split(rowdesc, "47,", RegexOptions.IgnoreCase);
                                if (rows3_2.Length > 0) {
                                    numbe = GetStringStrByteStr(rows3_2[0]);
                                }
                                if (rows3_2.Length > 1) {
                                    unitname = GetStringStrByteStr(rows3_2[1]);
                                }

                                // Parentheses in the name are rewritten as << and >> and the
                                // GetValue result for that pair becomes method; when it is
                                // non-empty, "(" + method + ")" is removed from the name.
                                method = Utils.GetValue(goodsname.Replace("(", "<<").Replace(")", ">>"), "<<", ">>");
                                if (method.Length > 0) {
                                    goodsname = goodsname.Replace("(" + method + ")", "");
                                }
                                // A size written in 【】 is taken out of the name the same way.
                                sizename = Utils.GetValue(goodsname, "【", "】");
                                if (sizename.Length > 0) {
                                    goodsname = goodsname.Replace("【" + sizename + "】", "");
                                }
                                // After the closing comma is trimmed, fixed phrases are deleted
                                // from memo, along with count phrases that have a single digit.
                                if (memo.Length > 0) {
                                    memo = memo.Substring(0, memo.Length - 1);
                                    memo = memo.Replace("无需餐具", "").Replace("环保单，顾客不需要附带餐具", "").Replace("顾客需要餐具", "").Replace("依据餐量提供餐具", "");
                                    memo = Regex.Replace(memo, @"顾客需要[\d]份餐具", "");
                                    memo = Regex.Replace(memo, @"[\d]份餐具", "");
                                }
                            }
                        }
                    }
                    // An order without a serial number is not sent: DataMTBLL.Tingxing is called
                    // and the job logged to Temp\\debug.
                    if (bianhao == "") {
                        DataMTBLL.Tingxing();
                        Log.WriteSysLog("Temp\\debug", str);
                        Log.WriteSysLog("Temp\\debug", str_zi);
                        return;
                    }
                    // Orders that never set a sale type are sent as "堂食".
                    if (saletype == "") {
                        saletype = "堂食";
                    }
                    // Every key is filled on every path, with "" or the numeric defaults for
                    // fields the layout lacks, so the receiving code always finds the same set of
                    // keys.
                    Dictionary<string, object> info = new Dictionary<string, object>();
                    info["postype"] = "OrderMT";
                    info["ordertype"] = ordertype;
                    info["areaparent"] = areaparent;
                    info["areaname"] = areaname;
                    info["areaparentold"] = areaparentold;
                    info["areanameold"] = areanameold;
                    info["renshu"] = renshu;
                    info["bianhao"] = bianhao;
                    info["datetime"] = datetime;
                    info["pkgname"] = pkgname;
                    info["goodsname"] = goodsname;
                    info["numbe"] = numbe;
                    info["unitname"] = unitname;
                    info["sizename"] = sizename;
                    info["method"] = method;
                    info["memo"] = memo;
                    info["backmemo"] = backmemo;
                    info["saletype"] = saletype;
                    info["server_mode"] = server_mode;
                    info["serve_way"] = serve_way;
                    info["addtype"] = addtype;
                    info["againprint"] = againprint;
                    DataMTBLL.OrderOne(ordertype, info);
                }
            } catch (System.Exception ex) {
                // A parsing exception ends the same way as a missing serial number, with the
                // exception text logged as well.
                DataMTBLL.Tingxing();
                Log.WriteSysLog("Temp\\debug", str);
                Log.WriteSysLog("Temp\\debug", str_zi);
                Log.WriteSysLog("Temp\\debug", ex.ToString());
            }
        }
        /// <summary>
        /// Parser for code "7", run on the listener thread. Its fields sit between two copies of
        /// the same marker, such as ",35,97,", and the item block, between two
        /// ",35,108,111,111,112," markers, decodes to text with '@' between items and '|' between
        /// item fields. It builds one dictionary per item or per whole-table action and passes the
        /// list, with type, serial number and time, to DataYstBLL.OrderOne. Exceptions are caught
        /// and logged to Temp\\debug.
        /// </summary>
        public void getData7(byte[] bytes, int len) {
            string str = Encoding.GetEncoding("GBK").GetString(bytes, 0, len);
            string str_zi = "";
            for (int i = 0; i < len; i++) {
                str_zi += bytes[i].ToString() + ",";
            }
            // The try covers every parse step, including Convert.ToDateTime and the field indexing
            // below, so a malformed job is logged instead of reaching Listen.
            try {
                if (str_zi.Length > 50) {
                    Log.WriteSysLog(str);
                    Log.WriteSysLog(str_zi);
                    // shoudong is sent as againprint for every dictionary built below.
                    int shoudong = 0;
                    string str1 = "";
                    string areaparent = "";
                    string areaname = "";
                    string areaparentold = "";
                    string areanameold = "";
                    string renshu = "";
                    string bianhao = "";
                    string addbianhao = "";
                    string datetime = "";
                    string memo = "";
                    string backmemo = "";
                    string saletype = "堂食";
                    int server_mode = 1;
                    int serve_way = 0;
                    int addtype = 1;
                    // A marker anywhere in the job flags it as reprinted.
                    if (str_zi.Contains("214,216,208,194,180,242,211,161,")) {
                        shoudong = 1;
                    }
                    // The type heading is decoded from between two copies of the same marker; the
                    // heading itself is the fallback type when no label below matches.
                    str1 = GetStringStrByteStr(Utils.GetValue(str_zi, ",35,116,", ",35,116,") + ",");
                    string ordertype = str1;
                    // Contains tests run in order and the first match wins.
                    if (str1.Contains("退菜单")) {
                        ordertype = "退菜单";
                        server_mode = 2;
                    } else if (str1.Contains("套餐换菜单")) {
                        ordertype = "套餐换菜单";
                    } else if (str1.Contains("菜品换桌单")) {
                        // "菜品换桌单" is tested before "换桌单", which it contains, so item moves are not
                        // read as table moves.
                        ordertype = "转菜单";
                    } else if (str1.Contains("换桌单")) {
                        ordertype = "转台单";
                    }else if (str1.Contains("合并单")) {
                        ordertype = "合台单";
                    } else if (str1.Contains("总单")) {
                        ordertype = "点单";
                    } else if (str1.Contains("叫起单")) {
                        ordertype = "起菜单";
                    } else if (str1.Contains("整桌催菜单")) {
                        // "整桌催菜单" is tested before "催菜单" for the same reason.
                        ordertype = "整桌催菜";
                    } else if (str1.Contains("催菜单")) {
                        ordertype = "催菜单";
                    }

                    List<Dictionary<string, object>> ListInfo = new List<Dictionary<string, object>>();

                    // All item data is taken from one block; every type below reads its item list
                    // from ms.
                    string str_zi2 = Utils.GetValue(str_zi, ",35,108,111,111,112,", ",35,108,111,111,112,") + ",";
                    // A leading comma is added so a line feed at the very start also matches
                    // ",10,", every ",10," becomes a single ",", and the added comma is cut off
                    // again; the result is one value list with the line breaks gone.
                    str_zi2 = ("," + str_zi2).Replace("27,33,0,29,33,0,", "").Replace(",10,", ",");
                    str_zi2 = str_zi2.Substring(1, str_zi2.Length - 1);
                    string str2 = GetStringStrByteStr(str_zi2);
                    // Splitting the decoded block at '@' gives one piece per item; empty pieces
                    // are skipped in each loop.
                    string[] ms = Regex.Split(str2, "@", RegexOptions.IgnoreCase);
                    // 点单 reads area, parent, order memo, serial number, head count and two time
                    // fields from their markers.
                    if (ordertype == "点单") {
                        areaname = GetStringStrByteStr(Utils.GetValue(str_zi, ",35,97,", ",35,97,") + ",");
                        areaparent = GetStringStrByteStr(Utils.GetValue(str_zi, ",35,99,", ",35,99,") + ",");
                        memo = GetStringStrByteStr(Utils.GetValue(str_zi, ",35,109,", ",35,109,") + ",");
                        // The serial number is today's date as yyyyMMdd followed by the decoded
                        // number, so it is never empty once the date is prefixed.
                        bianhao = DateTime.Now.ToString("yyyyMMdd") + GetStringStrByteStr(Utils.GetValue(str_zi, ",35,98,", ",35,98,") + ",");
                        renshu = GetStringStrByteStr(Utils.GetValue(str_zi, ",35,114,", ",35,114,") + ",");
                        datetime = GetStringStrByteStr(Utils.GetValue(str_zi, ",35,112,", ",35,112,") + ",");
                        // The datetime field supplies the date and time supplies the clock time;
                        // if the combination is later than the datetime, it is moved back one day.
                        // E.g. datetime at 00:10 and time 23:50 give 23:50 on the day before.
                        string time = GetStringStrByteStr(Utils.GetValue(str_zi, ",35,100,", ",35,100,") + ",");
                        if (datetime != "") {
                            DateTime dt1 = Convert.ToDateTime(datetime);
                            DateTime dt2 = Convert.ToDateTime(dt1.ToString("yyyy-MM-dd") + " " + time);
                            if (dt2 > dt1) {
                                dt2 = dt2.AddDays(-1);
                            }
                            datetime = dt2.ToString("yyyy-MM-dd HH:mm:ss");
                        }
                        if (bianhao == "") {
                            Log.WriteSysLog("Temp\\debug", str);
                            Log.WriteSysLog("Temp\\debug", str_zi);
                            return;
                        }
                        if (datetime == "") {
                            datetime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        }
                        
                        // Each item needs at least 8 '|' fields: package, category, name,
                        // quantity, unit, unit quantity, second unit and method text; shorter
                        // items are skipped.
                        for (int i = 0; i < ms.Length; i++) {
                            if (ms[i].Length == 0) continue;
                            string[] caiinfo = ms[i].Split(new char[] { '|' });
                            if (caiinfo.Length < 8) continue;
                            // A reprint tag is removed from the method text; any part after "手写:"
                            // becomes memo2 and the part before stays as method, without its final
                            // comma.
                            string memo1 = caiinfo[7].Replace("---重新打印---", "");
                            string memo2 = "";
                            if (memo1.Contains("手写:")) {
                                string[] ms2 = Regex.Split(memo1, "手写:", RegexOptions.IgnoreCase);
                                if (ms2.Length > 1) {
                                    memo2 = ms2[1];
                                    memo1 = ms2[0];
                                    if (memo1.EndsWith(",")) {
                                        memo1 = memo1.Substring(0, memo1.Length - 1);
                                    }
                                } else {
                                    memo2 = ms2[0];
                                }
                            }
                            // memo2 gets a '|' before the order memo only when both are non-empty,
                            // so "A" and "B" become "A|B".
                            if (memo2.Length > 0 && memo.Length > 0) {
                                memo2 += "|";
                            }
                            string goodsname = caiinfo[2];
                            // serve_way is reset for each item and set to 1 when the name carries
                            // "[等叫]", which is then removed.
                            serve_way = 0;
                            if (goodsname.Contains("[等叫]")) {
                                goodsname = goodsname.Replace("[等叫]", "");
                                serve_way = 1;
                            }
                            // The order-level fields are repeated in every item dictionary.
                            Dictionary<string, object> caiinfo2 = new Dictionary<string, object>();
                            caiinfo2["ordertype"] = ordertype;
                            caiinfo2["areaparent"] = areaparent;
                            caiinfo2["areaname"] = areaname;
                            caiinfo2["areaparentold"] = areaparentold;
                            caiinfo2["areanameold"] = areanameold;
                            caiinfo2["renshu"] = renshu;
                            caiinfo2["bianhao"] = bianhao;
                            caiinfo2["addbianhao"] = addbianhao;
                            caiinfo2["datetime"] = datetime;
                            caiinfo2["pkgname"] = caiinfo[0];
                            caiinfo2["catename"] = caiinfo[1];
                            caiinfo2["goodsname"] = goodsname;
                            caiinfo2["numbe"] = caiinfo[3];
                            caiinfo2["unitname"] = caiinfo[4];
                            caiinfo2["unitnumbe"] = caiinfo[5];
                            caiinfo2["unitname2"] = caiinfo[6];
                            caiinfo2["sizename"] = "";
                            caiinfo2["method"] = memo1;
                            caiinfo2["memo"] = memo2 + memo;
                            caiinfo2["backmemo"] = backmemo;
                            caiinfo2["saletype"] = saletype;
                            caiinfo2["server_mode"] = server_mode;
                            caiinfo2["serve_way"] = serve_way;
                            caiinfo2["addtype"] = addtype;
                            caiinfo2["againprint"] = shoudong;
                            ListInfo.Add(caiinfo2);
                        }
                    } else if (ordertype == "起菜单" || ordertype == "催菜单") {
                        // 起菜单 and 催菜单 send one dictionary per item with fewer keys: no quantity,
                        // unit, method or memo.
                        areaname = GetStringStrByteStr(Utils.GetValue(str_zi, ",35,97,", ",35,97,") + ",");
                        areaparent = GetStringStrByteStr(Utils.GetValue(str_zi, ",35,99,", ",35,99,") + ",");
                        bianhao = DateTime.Now.ToString("yyyyMMdd") + GetStringStrByteStr(Utils.GetValue(str_zi, ",35,98,", ",35,98,") + ",");
                        datetime = GetStringStrByteStr(Utils.GetValue(str_zi, ",35,100,", ",35,100,") + ",");
                        if (bianhao == "") {
                            Log.WriteSysLog("Temp\\debug", str);
                            Log.WriteSysLog("Temp\\debug", str_zi);
                            return;
                        }
                        if (datetime == "") {
                            datetime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        }
                        for (int i = 0; i < ms.Length; i++) {
                            if (ms[i].Length == 0) continue;
                            string hastonnumbe = "0";
                            string goodsname = ms[i];
                            Dictionary<string, object> caiinfo2 = new Dictionary<string, object>();
                            // A 催菜单 item is "name|count" and needs both fields; for 起菜单 the whole
                            // piece is the name and hastonnumbe stays "0".
                            if (ordertype == "催菜单") {
                                string[] rows = ms[i].Split(new char[] { '|' });
                                goodsname = rows[0];
                                hastonnumbe = rows[1];
                            }
                            caiinfo2["ordertype"] = ordertype;
                            caiinfo2["areaparent"] = areaparent;
                            caiinfo2["areaname"] = areaname;
                            caiinfo2["bianhao"] = bianhao;
                            caiinfo2["datetime"] = datetime;
                            caiinfo2["goodsname"] = goodsname;
                            caiinfo2["hastonnumbe"] = hastonnumbe;
                            caiinfo2["renshu"] = renshu;
                            caiinfo2["saletype"] = saletype;
                            caiinfo2["addtype"] = addtype;
                            caiinfo2["againprint"] = shoudong;
                            ListInfo.Add(caiinfo2);
                        }
                    } else if (ordertype == "整桌催菜") {
                        // 整桌催菜 sends a single dictionary with no item fields, whatever the item
                        // block holds.
                        areaname = GetStringStrByteStr(Utils.GetValue(str_zi, ",35,97,", ",35,97,") + ",");
                        areaparent = GetStringStrByteStr(Utils.GetValue(str_zi, ",35,99,", ",35,99,") + ",");
                        bianhao = DateTime.Now.ToString("yyyyMMdd") + GetStringStrByteStr(Utils.GetValue(str_zi, ",35,98,", ",35,98,") + ",");
                        datetime = GetStringStrByteStr(Utils.GetValue(str_zi, ",35,100,", ",35,100,") + ",");
                        if (bianhao == "") {
                            Log.WriteSysLog("Temp\\debug", str);
                            Log.WriteSysLog("Temp\\debug", str_zi);
                            return;
                        }
                        if (datetime == "") {
                            datetime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        }
                        Dictionary<string, object> caiinfo2 = new Dictionary<string, object>();
                        caiinfo2["ordertype"] = ordertype;
                        caiinfo2["areaparent"] = areaparent;
                        caiinfo2["areaname"] = areaname;
                        caiinfo2["bianhao"] = bianhao;
                        caiinfo2["datetime"] = datetime;
                        caiinfo2["renshu"] = renshu;
                        caiinfo2["saletype"] = saletype;
                        caiinfo2["addtype"] = addtype;
                        caiinfo2["againprint"] = shoudong;
                        ListInfo.Add(caiinfo2);
                    } else if (ordertype == "退菜单") {
                        areaname = GetStringStrByteStr(Utils.GetValue(str_zi, ",35,97,", ",35,97,") + ",");
                        areaparent = GetStringStrByteStr(Utils.GetValue(str_zi, ",35,99,", ",35,99,") + ",");
                        // For 退菜单 the memo marker pair is read as the return reason rather than an
                        // order note.
                        backmemo = GetStringStrByteStr(Utils.GetValue(str_zi, ",35,109,", ",35,109,") + ",");
                        bianhao = DateTime.Now.ToString("yyyyMMdd") + GetStringStrByteStr(Utils.GetValue(str_zi, ",35,98,", ",35,98,") + ",");
                        datetime = GetStringStrByteStr(Utils.GetValue(str_zi, ",35,100,", ",35,100,") + ",");
                        if (bianhao == "") {
                            Log.WriteSysLog("Temp\\debug", str);
                            Log.WriteSysLog("Temp\\debug", str_zi);
                            return;
                        }
                        if (datetime == "") {
                            datetime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        }
                        
                        // Return items need at least 6 fields: package, name, quantity, unit, unit
                        // quantity, second unit; the method and memo keys are sent empty.
                        for (int i = 0; i < ms.Length; i++) {
                            if (ms[i].Length == 0) continue;
                            string[] caiinfo = ms[i].Split(new char[] { '|' });
                            if (caiinfo.Length < 6) continue;
                            string goodsname = caiinfo[1];
                            serve_way = 0;
                            if (goodsname.Contains("[等叫]")) {
                                goodsname = goodsname.Replace("[等叫]", "");
                                serve_way = 1;
                            }
                            Dictionary<string, object> caiinfo2 = new Dictionary<string, object>();
                            caiinfo2["ordertype"] = ordertype;
                            caiinfo2["areaparent"] = areaparent;
                            caiinfo2["areaname"] = areaname;
                            caiinfo2["areaparentold"] = areaparentold;
                            caiinfo2["areanameold"] = areanameold;
                            caiinfo2["bianhao"] = bianhao;
                            caiinfo2["addbianhao"] = addbianhao;
                            caiinfo2["datetime"] = datetime;
                            caiinfo2["pkgname"] = caiinfo[0];
                            caiinfo2["catename"] = "";
                            caiinfo2["goodsname"] = goodsname;
                            caiinfo2["numbe"] = caiinfo[2];
                            caiinfo2["unitname"] = caiinfo[3];
                            caiinfo2["unitnumbe"] = caiinfo[4];
                            caiinfo2["unitname2"] = caiinfo[5];
                            caiinfo2["sizename"] = "";
                            caiinfo2["method"] = "";
                            caiinfo2["memo"] = "";
                            caiinfo2["backmemo"] = backmemo;
                            caiinfo2["renshu"] = renshu;
                            caiinfo2["saletype"] = saletype;
                            caiinfo2["server_mode"] = server_mode;
                            caiinfo2["serve_way"] = serve_way;
                            caiinfo2["addtype"] = addtype;
                            caiinfo2["againprint"] = shoudong;
                            ListInfo.Add(caiinfo2);
                        }
                    } else if (ordertype == "转台单" || ordertype == "合台单") {
                        // For table moves and merges, markers followed by an extra 50 value give
                        // the new area, parent and number, while the plain markers give the old
                        // ones.
                        areaname = GetStringStrByteStr(Utils.GetValue(str_zi, ",35,97,50,", ",35,97,50,") + ",");
                        areaparent = GetStringStrByteStr(Utils.GetValue(str_zi, ",35,99,50,", ",35,99,50,") + ",");
                        areanameold = GetStringStrByteStr(Utils.GetValue(str_zi, ",35,97,", ",35,97,") + ",");
                        areaparentold = GetStringStrByteStr(Utils.GetValue(str_zi, ",35,99,", ",35,99,") + ",");
                        bianhao = DateTime.Now.ToString("yyyyMMdd") + GetStringStrByteStr(Utils.GetValue(str_zi, ",35,98,50,", ",35,98,50,") + ",");
                        // The old serial number gets the same date prefix and is sent as
                        // bianhaoold.
                        string bianhao2 = DateTime.Now.ToString("yyyyMMdd") + GetStringStrByteStr(Utils.GetValue(str_zi, ",35,98,", ",35,98,") + ",");
                        datetime = GetStringStrByteStr(Utils.GetValue(str_zi, ",35,100,", ",35,100,") + ",");
                        if (bianhao == "") {
                            Log.WriteSysLog("Temp\\debug", str);
                            Log.WriteSysLog("Temp\\debug", str_zi);
                            return;
                        }
                        if (datetime == "") {
                            datetime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        }
                        Dictionary<string, object> caiinfo2 = new Dictionary<string, object>();
                        caiinfo2["ordertype"] = ordertype;
                        caiinfo2["areaparentold"] = areaparentold;
                        caiinfo2["areanameold"] = areanameold;
                        caiinfo2["areaparent"] = areaparent;
                        caiinfo2["areaname"] = areaname;
                        caiinfo2["bianhaoold"] = bianhao2;
                        caiinfo2["bianhao"] = bianhao;
                        caiinfo2["datetime"] = datetime;
                        caiinfo2["renshu"] = renshu;
                        caiinfo2["saletype"] = saletype;
                        caiinfo2["addtype"] = addtype;
                        caiinfo2["againprint"] = shoudong;
                        ListInfo.Add(caiinfo2);
                    } else if (ordertype == "转菜单") {
                        // 转菜单 reads old and new areas and numbers the same way and sends one
                        // dictionary per moved item, the whole piece being the name.
                        areaname = GetStringStrByteStr(Utils.GetValue(str_zi, ",35,97,50,", ",35,97,50,") + ",");
                        areaparent = GetStringStrByteStr(Utils.GetValue(str_zi, ",35,99,50,", ",35,99,50,") + ",");
                        areanameold = GetStringStrByteStr(Utils.GetValue(str_zi, ",35,97,", ",35,97,") + ",");
                        areaparentold = GetStringStrByteStr(Utils.GetValue(str_zi, ",35,99,", ",35,99,") + ",");
                        bianhao = DateTime.Now.ToString("yyyyMMdd") + GetStringStrByteStr(Utils.GetValue(str_zi, ",35,98,50,", ",35,98,50,") + ",");
                        string bianhao2 = DateTime.Now.ToString("yyyyMMdd") + GetStringStrByteStr(Utils.GetValue(str_zi, ",35,98,", ",35,98,") + ",");
                        datetime = GetStringStrByteStr(Utils.GetValue(str_zi, ",35,100,", ",35,100,") + ",");
                        if (bianhao == "") {
                            Log.WriteSysLog("Temp\\debug", str);
                            Log.WriteSysLog("Temp\\debug", str_zi);
                            return;
                        }
                        if (datetime == "") {
                            datetime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        }
                        for (int i = 0; i < ms.Length; i++) {
                            if (ms[i].Length == 0) continue;
                            string goodsname = ms[i];
                            Dictionary<string, object> caiinfo2 = new Dictionary<string, object>();
                            caiinfo2["ordertype"] = ordertype;
                            caiinfo2["areaparentold"] = areaparentold;
                            caiinfo2["areanameold"] = areanameold;
                            caiinfo2["areaparent"] = areaparent;
                            caiinfo2["areaname"] = areaname;
                            caiinfo2["bianhaoold"] = bianhao2;
                            caiinfo2["bianhao"] = bianhao;
                            caiinfo2["datetime"] = datetime;
                            caiinfo2["goodsname"] = goodsname;
                            caiinfo2["renshu"] = renshu;
                            caiinfo2["saletype"] = saletype;
                            caiinfo2["addtype"] = addtype;
                            caiinfo2["againprint"] = shoudong;
                            ListInfo.Add(caiinfo2);
                        } 

                    } else if (ordertype == "套餐换菜单") {
                        // 套餐换菜单 items need 6 fields: old name, old quantity, old unit, new name,
                        // new quantity, new unit; "[等叫]" is removed from both names.
                        areaname = GetStringStrByteStr(Utils.GetValue(str_zi, ",35,97,", ",35,97,") + ",");
                        areaparent = GetStringStrByteStr(Utils.GetValue(str_zi, ",35,99,", ",35,99,") + ",");
                        bianhao = DateTime.Now.ToString("yyyyMMdd") + GetStringStrByteStr(Utils.GetValue(str_zi, ",35,98,", ",35,98,") + ",");
                        datetime = GetStringStrByteStr(Utils.GetValue(str_zi, ",35,100,", ",35,100,") + ",");
                        if (bianhao == "") {
                            Log.WriteSysLog("Temp\\debug", str);
                            Log.WriteSysLog("Temp\\debug", str_zi);
                            return;
                        }
                        if (datetime == "") {
                            datetime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        }
                        for (int i = 0; i < ms.Length; i++) {
                            if (ms[i].Length == 0) continue;
                            string[] rows = ms[i].Split(new char[] { '|' });
                            if (rows.Length < 6) continue;
                            string goodsnameold = rows[0];
                            if (goodsnameold.Contains("[等叫]")) {
                                goodsnameold = goodsnameold.Replace("[等叫]", "");
                            }
                            string goodsname = rows[3];
                            if (goodsname.Contains("[等叫]")) {
                                goodsname = goodsname.Replace("[等叫]", "");
                            }
                            Dictionary<string, object> caiinfo2 = new Dictionary<string, object>();
                            caiinfo2["ordertype"] = ordertype;
                            caiinfo2["areaparent"] = areaparent;
                            caiinfo2["areaname"] = areaname;
                            caiinfo2["bianhao"] = bianhao;
                            caiinfo2["datetime"] = datetime;
                            caiinfo2["goodsnameold"] = goodsnameold;
                            caiinfo2["numbeold"] = rows[1];
                            caiinfo2["unitnameold"] = rows[2];
                            caiinfo2["goodsname"] = goodsname;
                            caiinfo2["numbe"] = rows[4];
                            caiinfo2["unitname"] = rows[5];
                            caiinfo2["renshu"] = renshu;
                            caiinfo2["saletype"] = saletype;
                            caiinfo2["addtype"] = addtype;
                            caiinfo2["againprint"] = shoudong;
                            ListInfo.Add(caiinfo2);
                        } 
                    }

                    // Called for every type, including a heading that matched no branch, in which
                    // case the list is empty and the serial number and time are still "".
                    DataYstBLL.OrderOne(ordertype, bianhao, datetime, 0, ListInfo);
                }
            } catch (System.Exception ex) {
                // str_zi is logged along with the exception so the failing job can be inspected.
                Log.WriteSysLog("Temp\\debug", str);
                Log.WriteSysLog("Temp\\debug", str_zi);
                Log.WriteSysLog("Temp\\debug", ex.ToString());
            }
        }

        /// <summary>
        /// Variant parser for a "制作单" layout. Sections are split at the 48-value 45 run plus line
        /// feed and at least four are required: section 0 gives area and head count, section 2 the
        /// item lines, or section 3 when there are five sections, section 2 then giving the order
        /// note. The parsed values are shown through Form1.lstAddItem and a dictionary tagged
        /// "OrderMT2" is filled.
        /// </summary>
        private void getDataMT2(byte[] bytes, int len) {
            //以引用类型创建两个变量
            string str = Encoding.GetEncoding("GBK").GetString(bytes, 0, len);
            string str_zi = "";
            for (int i = 0; i < len; i++) {
                str_zi += bytes[i].ToString() + ",";
            }
            try {
                // Only jobs whose decimal text starts with one of these two prefixes and runs past
                // 30 characters are parsed.
                if ((str_zi.StartsWith("27,64,") || str_zi.StartsWith("27,97,")) && str_zi.Length > 30) {
                    Log.WriteSysLog(str);
                    Log.WriteSysLog(str_zi);
                    //获取每一行
                    string[] rows = Regex.Split(str_zi, "45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,10,", RegexOptions.IgnoreCase);
                    if (rows.Length >= 4) {
                        string row0 = rows[0];
                        string row4 = rows[rows.Length - 1];
                        string ordertype = GetStringStrByteStr(Utils.GetValue(row0, "27,69,0,", ",10,") + ",");
                        // The heading is read from section 0 up to the first line feed.
                        if (ordertype == "制作单") {
                            string areaname = GetStringStrByteStr(Utils.GetValue(row0, "215,192,186,197,58,32,", ",10,") + ",");
                            string renshu = GetStringStrByteStr(Utils.GetValue(row0, "200,203,202,253,58,32,", ",10,") + ",");
                            string str1 = "";
                            string row2 = rows[2];
                            // With five sections the note sits in section 2 and the item lines
                            // move to section 3.
                            if (rows.Length == 5) {
                                str1 = Utils.GetValue(rows[2], "213,251,181,165,177,184,215,162,58,32,", ",10,") + ",";
                                row2 = rows[3];
                            }
                            string[] rows1 = Regex.Split(row2, ",10,", RegexOptions.IgnoreCase);
                            for (int i = 0; i < rows1.Length; i++) {
                                rows1[i] += ",";
                            }
                            // liao is sent as serve_way and becomes 1 when the name starts with
                            // "(待)", three characters removed by Substring(3).
                            int liao = 0;
                            string packagename = "";
                            string goodsname = GetStringStrByteStr(Utils.GetValue(rows1[0], "27,69,0,", "29,33,"));
                            string[] rows3 = Regex.Split(rows1[0], "29,33,17,27,69,0,", RegexOptions.IgnoreCase);
                            int numbe = 1;
                            string unitname = "";
                            string method = "";

                            // numbe here is the index of the first option line: 1 normally, 2 when
                            // the second line starts with a 45 value and is read as a package
                            // component.
                            if (rows1[1].StartsWith("45,")) {
                                packagename = goodsname;
                                goodsname = Utils.GetValue(rows1[1], ",45,", "29,33,");
                                rows3 = Regex.Split(rows1[1], "29,33,17,27,69,0,", RegexOptions.IgnoreCase);
                                numbe = 2;
                            }
                            if (goodsname.StartsWith("(待)")) {
                                goodsname = goodsname.Substring(3, goodsname.Length - 3);
                                liao = 1;
                            }
                            string rowEnd = rows3[rows3.Length - 1];
                            // The pieces on either side of the first "47," are stored as renshu2
                            // and datetime2 and sent as numbe and unitname.
                            string[] rows3_2 = Regex.Split(rowEnd, "47,", RegexOptions.IgnoreCase);
                            string renshu2 = GetStringStrByteStr(rows3_2[0]);
                            string datetime2 = GetStringStrByteStr(rows3_2[1]);

                            // Option lines run up to, but not including, the last line; a line
                            // with the note marker sets unitname, every other line adds its text
                            // after ':' to method with a '|'.
                            for (int i = numbe; i < rows1.Length - 1; i++) {
                                if (rows1[i].Contains("177,184,215,162,")) {
                                    string jiningcan_group1 = GetStringStrByteStr(rows1[i].Replace("29,33,1,27,69,0,", "")).Replace(" ", "");
                                    if (jiningcan_group1.Length > 0) {
                                        unitname = jiningcan_group1.Split(new char[] { ':' })[1];
                                    }
                                } else {
                                    string jiningcan_group1 = GetStringStrByteStr(rows1[i].Replace("29,33,1,27,69,0,", "")).Replace(" ", "");
                                    if (jiningcan_group1.Length > 0) {
                                        method += jiningcan_group1.Split(new char[] { ':' })[1] + "|";
                                    }
                                }
                            }
                            if (method.Length > 0) {
                                method = method.Substring(0, method.Length - 1);
                            }
                            // The order note is appended after the item note with '|'.
                            if (str1.Length > 0) {
                                unitname = (unitname.Length > 0 ? unitname + "|" : "") + str1;
                            }
                            // The parsed package, name, quantity and unit, method and note are
                            // shown in Form1's list before the serial number is checked.
                            Form1.lstAddItem(packagename, true);
                            Form1.lstAddItem(goodsname, true);
                            Form1.lstAddItem(renshu2 + datetime2, true);
                            Form1.lstAddItem(method, true);
                            Form1.lstAddItem(unitname, true);
                            // Serial number and time come from the last section; without a serial
                            // number the job is logged and dropped.
                            string bianhao = GetStringStrByteStr(Utils.GetValue(row4, "181,165,186,197,58,32,", ",10,") + ",");
                            string datetime = GetStringStrByteStr(Utils.GetValue(row4, "202,177,188,228,58,32,", ",10,") + ",");
                            if (bianhao == "") {
                                Log.WriteSysLog("Temp\\debug", str);
                                Log.WriteSysLog("Temp\\debug", str_zi);
                                return;
                            }

                            Dictionary<string, object> info = new Dictionary<string, object>();
                            info["postype"] = "OrderMT2";
                            info["areaname"] = areaname;
                            info["renshu"] = renshu;
                            info["bianhao"] = bianhao;
                            info["datetime"] = datetime;
                            info["pkgname"] = packagename;
                            info["goodsname"] = goodsname;
                            info["numbe"] = renshu2;
                            info["unitname"] = datetime2;
                            info["method"] = method;
                            info["memo"] = unitname;
                            info["saletype"] = "堂食";
                            info["server_mode"] = 1;
                            info["serve_way"] = liao;
                        }
                    }
                }
            } catch (System.Exception ex) {
                Log.WriteSysLog("Temp\\debug", str);
                Log.WriteSysLog("Temp\\debug", str_zi);
                Log.WriteSysLog("Temp\\debug", ex.ToString());
            }


        }
        /// <summary>
        /// Parser for code "95", run through BeginInvoke. Sections are split at the 48-value 45 run
        /// plus line feed: section 0 gives the type and, for moves and merges, the areas; section 1
        /// the area, serial number, head count and sale type; the last section the times; a
        /// variable section the item lines. One dictionary tagged "OrderKRY" goes to
        /// DataMTBLL.OrderOne, and for 转菜单 one more copy per earlier moved item.
        /// </summary>
        public void getDataKRY(byte[] bytes, int len) {
            string str = Encoding.GetEncoding("GBK").GetString(bytes, 0, len);
            string str_zi = "";
            for (int i = 0; i < len; i++) {
                str_zi += bytes[i].ToString() + ",";
            }
            try {
                // Threshold in characters of decimal text; jobs Listen forwards already exceed it.
                if (str_zi.Length > 50) {
                    Log.WriteSysLog(str);
                    Log.WriteSysLog(str_zi);
                    int againprint = 0;
                    // Same section separator as getDataMT; at least two sections are needed.
                    string[] rows = Regex.Split(str_zi, "45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,10,", RegexOptions.IgnoreCase);
                    if (rows.Length >= 2) {
                        string ordertype = "";
                        string areaname = "";
                        string areaparent = "";
                        string areanameold = "";
                        string areaparentold = "";
                        string renshu = "";
                        string bianhao = "";
                        string addbianhao = "";
                        string ordertime = "";
                        string datetime = "";
                        string pkgname = "";
                        string goodsname = "";
                        string numbe = "";
                        string unitname = "";
                        string sizename = "";
                        string method = "";
                        string memo = "";
                        string backmemo = "";
                        string saletype = "";
                        int server_mode = 1;
                        int serve_way = 0;
                        int addtype = 1;
                        string row0 = rows[0];
                        string row1 = rows[1];
                        string rowEnd = rows[rows.Length - 1];
                        // A reprint marker anywhere in section 0 sets againprint.
                        if (row0.Contains("45,178,185,")) {
                            againprint = 1;
                        }
                        // The type is first read between two control runs, and from a second
                        // marker up to a line feed when that gives "".
                        ordertype = GetStringStrByteStr(Utils.GetValue(row0, "29,33,17,", "29,33,0,"));
                        if (ordertype == "") {
                            ordertype = GetStringStrByteStr(Utils.GetValue(row0, "29,33,17,27,97,1,", ",10,") + ",");
                        }
                        // addtype 2 is set from the raw heading before it is renamed below.
                        if (ordertype.StartsWith("加单")) {
                            addtype = 2;
                        }
                        // Tests run in order and the first match wins; the "取消…" labels are
                        // checked before the shorter labels they contain.
                        if (ordertype.StartsWith("退单")) {
                            ordertype = "退菜单";
                        } else if (ordertype.StartsWith("改单")) {
                            ordertype = "改单";
                        } else if (ordertype.StartsWith("移菜")) {
                            ordertype = "转菜单";
                        } else if (ordertype.StartsWith("转台")) {
                            ordertype = "转台单";
                        } else if (ordertype.StartsWith("合台")) {
                            ordertype = "合台单";
                        } else if (ordertype.Contains("堂口单")) {
                            ordertype = "点单";
                        } else if (ordertype.Contains("取消等叫单")) {
                            ordertype = "起菜单";
                        } else if (ordertype.Contains("取消起菜单")) {
                            ordertype = "取消起菜单";
                        } else if (ordertype.Contains("等叫单")) {
                            ordertype = "等叫单";
                            serve_way = 1;
                        } else if (ordertype.Contains("起菜单")) {
                            ordertype = "起菜单";
                        } else if (ordertype.Contains("催菜单")) {
                            ordertype = "催菜单";
                        }
                        // Used only by 转菜单, to hold earlier item names that each get their own
                        // call at the end.
                        List<string> goodsList = new List<string>();
                        string str1 = "";
                        // rowIndex is the section holding the item lines: 3 by default, 2 for 等叫单,
                        // 起菜单 and 催菜单, and raised to 4 or 5 below when a note, a delivery layout
                        // or a return reason takes a section first.
                        int rowIndex = 3;
                        if (ordertype == "点单" || ordertype == "退菜单" || ordertype == "等叫单" || ordertype == "起菜单" || ordertype == "催菜单") {
                            if (ordertype == "退菜单") {
                                server_mode = 2;
                            }
                            string areaname1 = "";
                            // 点单 and 退菜单 end the area and open time at a control run; the other
                            // types end them at a line feed or at two space values.
                            if (ordertype == "点单" || ordertype == "退菜单") {
                                areaname1 = GetStringStrByteStr(Utils.GetValue(row1, "215,192,204,168,186,197,58,", "29,33,0,"));
                                ordertime = GetStringStrByteStr(Utils.GetValue(rowEnd, "191,170,181,165,58,", "29,33,0,"));
                            } else {
                                rowIndex = 2;
                                areaname1 = GetStringStrByteStr(Utils.GetValue(row1, "215,192,204,168,186,197,58,", ",10,") + ",");
                                ordertime = GetStringStrByteStr(Utils.GetValue(rowEnd, "191,170,181,165,58,", ",32,32,") + ",");
                            }
                            areaname = areaname1;
                            // The area splits at '-' into parent and name, as in getDataMT.
                            string[] rows_1 = areaname1.Split(new char[] { '-' });
                            if (rows_1.Length > 1) {
                                areaname = rows_1[1];
                                areaparent = rows_1[0];
                            }
                            // Serial number and sub-number are read by label from section 1.
                            bianhao = GetStringStrByteStr(Utils.GetValue(row1, "29,33,17,193,247,203,174,186,197,58,", "29,33,0,"));
                            addbianhao = GetStringStrByteStr(Utils.GetValue(row1, "179,246,181,165,208,242,186,197,58,", "29,33,0,"));
                            renshu = GetStringStrByteStr(Utils.GetValue(row1, "200,203,202,253,58,", ",10,") + ",");
                            saletype = GetStringStrByteStr(Utils.GetValue(row1, "10,27,64,29,33,17,", ",45,") + ",");
                            datetime = GetStringStrByteStr(Utils.GetValue(rowEnd, "178,217,215,247,58,", "29,33,0,"));
                            // The serial number becomes the open time as yyyyMMddHHmm followed by
                            // the number through Utils.fillZero with width 4; an empty or
                            // unparseable open time makes Convert.ToDateTime throw, and the job is
                            // only logged to Temp\\debug.
                            bianhao = Convert.ToDateTime(ordertime).ToString("yyyyMMddHHmm") + Utils.fillZero(bianhao, 4);
                            // The sub-number is the full serial number followed by the decoded
                            // sub-number through Utils.fillZero with width 2.
                            addbianhao = bianhao + Utils.fillZero(addbianhao, 2);
                            if (saletype == "自取") {
                                saletype = "自提";
                            }
                            // Delivery and pickup orders take their area from another label with
                            // ':' removed, clear the parent and, when a delivery-time label
                            // exists, build a note from two pieces of it followed by "送达".
                            if (saletype == "外送" || saletype == "自提") {
                                if (ordertype == "退菜单") {
                                    rowIndex = 4;
                                }
                                areaname = GetStringStrByteStr(Utils.GetValue(row1, "27,64,29,33,17,", "29,33,0,")).Replace(":", "");
                                areaparent = "";
                                if (row1.Contains("203,205,180,239,202,177,188,228,58,")) {
                                    string songda = Utils.GetValue(row1, "203,205,180,239,202,177,188,228,", "180,239,");
                                    str1 = GetStringStrByteStr(Utils.GetValue(songda, "58,", "29,33,0,")) + GetStringStrByteStr(Utils.GetValue(songda, "29,33,17,", "203,205,")) + "送达";
                                }
                            }
                            // A note marker in section 2 pushes the item lines to section 4, or 5
                            // for a delivery return; for 等叫单 and 起菜单 the items stay in section 3
                            // and the note is read up to a line feed instead.
                            if (rows[2].Contains("213,251,181,165,177,184,215,162,163,186,")) {
                                rowIndex = 4;
                                if (saletype == "外送" || saletype == "自提") {
                                    if (ordertype == "退菜单") {
                                        rowIndex = 5;
                                    }
                                } else {
                                    str1 = GetStringStrByteStr(Utils.GetValue(rows[2], "213,251,181,165,177,184,215,162,163,186,", "29,33,0,"));
                                }
                                if (ordertype == "等叫单" || ordertype == "起菜单") {
                                    rowIndex = 3;
                                    str1 = GetStringStrByteStr(Utils.GetValue(rows[2], "213,251,181,165,177,184,215,162,163,186,", ",10,") + ",");
                                }
                            }
                            // A return-reason marker in section 2 also moves the item lines of a
                            // 退菜单 to section 4.
                            if (ordertype == "退菜单" && rows[2].Contains("205,203,187,245,192,237,211,201,58,")) {
                                rowIndex = 4;
                            }
                            // rows[rowIndex] throws when the job has fewer sections than the
                            // chosen layout expects; the catch below logs it.
                            string rowData = rows[rowIndex];
                            // When the chosen section of a 退菜单 carries this marker, the next
                            // section is used instead.
                            if (ordertype == "退菜单" && rowData.Contains("205,203,45,91,204,215,93,")) {
                                rowData = rows[rowIndex + 1];
                            }
                            // The item section is split again at a run of 24 values 45 plus line
                            // feed: with two pieces the last is used, with more the second piece
                            // is put in front of the last.
                            string[] rows_2 = Regex.Split(rowData, "45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,45,10,", RegexOptions.IgnoreCase);
                            if (rows_2.Length > 1) {
                                rowData = rows_2[rows_2.Length - 1];
                                if (rows_2.Length > 2) {
                                    rowData = rows_2[1] + rowData;
                                }
                            }
                            // Every piece gets a comma appended before the state machine reads it.
                            string[] datarows = Regex.Split(rowData, ",10,", RegexOptions.IgnoreCase);
                            for (int i = 0; i < datarows.Length; i++) {
                                datarows[i] += ",";
                            }
                            // Groups open on a line that starts with a bracket prefix but has no
                            // ",93," value and collect lines until one containing ",93," closes
                            // them; a note marker sends the collected text to memo, otherwise to
                            // method, each followed by a comma.
                            bool jiagong = false;
                            string group1 = "";
                            bool yinjin = false;
                            for (int i = 0; i < datarows.Length; i++) {
                                // Lines under 20 characters of decimal text are skipped, as are
                                // lines starting with a fixed indentation prefix.
                                if (datarows[i].Length < 20) continue;
                                if (datarows[i].StartsWith("27,64,29,33,17,32,32,29,33,0,32,32,32,32,")) continue;
                                // While a group is open, a line with ",93," completes it and
                                // resets both flags; other lines add their text to group1.
                                if (jiagong || yinjin) {
                                    if (datarows[i].Contains(",93,")) {
                                        group1 += GetStringStrByteStr(Utils.GetValue(datarows[i], "29,33,17,", ",93,") + ",");
                                        if (yinjin) {
                                            memo += group1 + ",";
                                        } else {
                                            method += group1 + ",";
                                        }
                                        group1 = "";
                                        jiagong = false;
                                        yinjin = false;
                                    } else {
                                        if (datarows[i].Contains(",29,33,0,")) {
                                            group1 += GetStringStrByteStr(Utils.GetValue(datarows[i], "29,33,17,", "29,33,0,"));
                                        } else {
                                            group1 += GetStringStrByteStr(datarows[i].Replace("27,64,29,33,17,", ""));
                                        }
                                    }
                                } else if (datarows[i].StartsWith("27,64,29,33,17,32,32,91,") && !datarows[i].Contains(",93,")) {
                                    if (datarows[i].Contains("177,184,215,162,58,")) {
                                        yinjin = true;
                                        jiagong = false;
                                        group1 = GetStringStrByteStr(Utils.GetValue(datarows[i], "27,64,29,33,17,32,32,91,177,184,215,162,58,", "29,33,0,"));
                                    } else {
                                        jiagong = true;
                                        yinjin = false;
                                        if (datarows[i].Contains(",29,33,0,")) {
                                            group1 = GetStringStrByteStr(Utils.GetValue(datarows[i], "27,64,29,33,17,32,32,91,", "29,33,0,"));
                                        } else {
                                            group1 = GetStringStrByteStr(datarows[i].Replace("27,64,29,33,17,32,32,91,", ""));
                                        }
                                    }
                                } else if (datarows[i].StartsWith("27,64,29,33,17,91,") && !datarows[i].Contains(",93,")) {
                                    if (datarows[i].Contains("177,184,215,162,58,")) {
                                        yinjin = true;
                                        jiagong = false;
                                        if (datarows[i].Contains(",29,33,0,")) {
                                            group1 = GetStringStrByteStr(Utils.GetValue(datarows[i], "27,64,29,33,17,91,177,184,215,162,58,", "29,33,0,"));
                                        } else {
                                            group1 = GetStringStrByteStr(datarows[i].Replace("27,64,29,33,17,91,177,184,215,162,58,", ""));
                                        }
                                    } else {
                                        jiagong = true;
                                        yinjin = false;
                                        if (datarows[i].Contains(",29,33,0,")) {
                                            group1 = GetStringStrByteStr(Utils.GetValue(datarows[i], "27,64,29,33,17,91,", "29,33,0,"));
                                        } else {
                                            group1 = GetStringStrByteStr(datarows[i].Replace("27,64,29,33,17,91,", ""));
                                        }
                                    }
                                } else if (datarows[i].Contains("29,33,17,49,46,") || datarows[i].Contains("29,33,17,45,45,")) {
                                    if (datarows[i].Contains("29,33,17,45,45,")) {
                                        pkgname = goodsname;
                                        goodsname = GetStringStrByteStr(Utils.GetValue(datarows[i], "29,33,17,45,45,", "29,33,"));
                                    } else {
                                        goodsname = GetStringStrByteStr(Utils.GetValue(datarows[i], "29,33,17,49,46,", "29,33,"));
                                    }
                                    // Status tags such as "[套]", "[等叫]", "补-" and "(改后)" are
                                    // removed from the name; for 等叫单 the serve_way set above is
                                    // unchanged by this.
                                    goodsname = goodsname.Replace("补-", "").Replace("退-", "").Replace("[套]", "").Replace("[移菜]", "").Replace("[等叫]", "").Replace("[起菜]", "").Replace("[催菜]", "").Replace("[退菜]", "").Replace("[换菜]", "").Replace("[取消等叫]", "").Replace("[取消起菜]", "").Replace("(网络)", "").Replace("(改后)", "").Replace("(改前)", "");
                                    // Quantity and unit come from the text after the last
                                    // "29,33,17," of the item line, split at the first "47,".
                                    string[] rows3 = Regex.Split(datarows[i], "29,33,17,", RegexOptions.IgnoreCase);
                                    string rowdesc = rows3[rows3.Length - 1];
                                    string[] rows3_2 = Regex.Split(rowdesc, "47,", RegexOptions.IgnoreCase);
                                    numbe = GetStringStrByteStr(rows3_2[0]);
                                    if (rows3_2.Length > 1) {
                                        unitname = GetStringStrByteStr(rows3_2[1]);
                                    }
                                } else {
                                    // A bracket group opened and closed on one line is handled at
                                    // once: text containing "备注" adds its part after ':' to memo,
                                    // any other text goes to method.
                                    if ((datarows[i].Contains("27,64,29,33,17,32,32,91,") || datarows[i].Contains("27,64,29,33,17,91,")) && datarows[i].Contains(",93,")) {
                                        string group2 = GetStringStrByteStr(Utils.GetValue(datarows[i], ",91,", ",93,") + ",");
                                        if (group2.Length > 0) {
                                            if (group2.Contains("备注")) {
                                                memo += group2.Split(new char[] { ':' })[1] + ",";
                                            } else {
                                                method += group2 + ",";
                                            }
                                        }
                                    } else {
                                        // Lines with this marker are skipped; any other line adds
                                        // its text to the current item name.
                                        if (datarows[i].Contains("205,203,178,203,212,173,210,242,")) continue;
                                        goodsname += GetStringStrByteStr(Utils.GetValue(datarows[i], "29,33,17,", "29,33,"));
                                    }
                                }
                            }
                            // A size in "[...]" is split off the name, e.g. "Name[Size]" gives
                            // "Name" and "Size".
                            if (goodsname.Contains("[")) {
                                string[] rows4 = goodsname.Split(new char[] { '[' });
                                sizename = rows4[1].Replace("]", "");
                                goodsname = rows4[0];
                            }
                            if (memo.Length > 0) {
                                memo = memo.Substring(0, memo.Length - 1);
                            }
                            if (method.Length > 0) {
                                method = method.Substring(0, method.Length - 1);
                            }
                            if (str1.Length > 0) {
                                memo = (memo.Length > 0 ? memo + "," : "") + str1;
                            }
                        } else if (ordertype == "转台单") {
                            // For a table move the old area is read from a bracketed heading in
                            // section 0 and the new one after a second label, each split at '-'.
                            string areaname1 = GetStringStrByteStr(Utils.GetValue(row0, ",10,27,64,29,33,17,27,97,1,91,", ",93,") + ",");
                            areanameold = areaname1;
                            string[] row0_1 = areaname1.Split(new char[] { '-' });
                            if (row0_1.Length > 1) {
                                areanameold = row0_1[1];
                                areaparentold = row0_1[0];
                            }
                            string areaname2 = GetStringStrByteStr(Utils.GetValue(row0, "215,170,214,193,91,", ",93,") + ",");
                            areaname = areaname2;
                            string[] row0_2 = areaname2.Split(new char[] { '-' });
                            if (row0_2.Length > 1) {
                                areaname = row0_2[1];
                                areaparent = row0_2[0];
                            }
                            ordertime = GetStringStrByteStr(Utils.GetValue(rowEnd, "191,170,181,165,58,32,", "32,32,"));
                            bianhao = GetStringStrByteStr(Utils.GetValue(row1, "193,247,203,174,186,197,58,", "29,33,0,"));
                            renshu = GetStringStrByteStr(Utils.GetValue(row1, "200,203,202,253,58,", ",10,") + ",");
                            bianhao = Convert.ToDateTime(ordertime).ToString("yyyyMMddHHmm") + Utils.fillZero(bianhao, 4);
                        } else if (ordertype == "合台单") {
                            // Merges also remove "No" from both areas and keep only the part
                            // before '.', e.g. "No5.2" becomes "5".
                            string areaname1 = GetStringStrByteStr(Utils.GetValue(row0, ",10,27,64,29,33,17,27,97,1,91,", ",93,") + ",").Replace("No", "");
                            areanameold = areaname1;
                            string[] row0_1 = areaname1.Split(new char[] { '-' });
                            if (row0_1.Length > 1) {
                                areanameold = row0_1[1];
                                areaparentold = row0_1[0];
                            }
                            // The '.' split uses the part after '-' when there is one.
                            string[] row0_1_1 = areanameold.Split(new char[] { '.' });
                            if (row0_1_1.Length > 1) {
                                areanameold = row0_1_1[0];
                            }
                            string areaname2 = GetStringStrByteStr(Utils.GetValue(row0, "186,207,214,193,91,", ",93,") + ",").Replace("No", "");
                            areaname = areaname2;
                            string[] row0_2 = areaname2.Split(new char[] { '-' });
                            if (row0_2.Length > 1) {
                                areaname = row0_2[1];
                                areaparent = row0_2[0];
                            }
                            string[] row0_2_1 = areaname.Split(new char[] { '.' });
                            if (row0_2_1.Length > 1) {
                                areaname = row0_2_1[0];
                            }
                            ordertime = GetStringStrByteStr(Utils.GetValue(rowEnd, "191,170,181,165,58,32,", "32,32,"));
                            bianhao = GetStringStrByteStr(Utils.GetValue(row1, "193,247,203,174,186,197,58,", "29,33,0,"));
                            renshu = GetStringStrByteStr(Utils.GetValue(row1, "200,203,202,253,58,", ",10,") + ",");
                            bianhao = Convert.ToDateTime(ordertime).ToString("yyyyMMddHHmm") + Utils.fillZero(bianhao, 4);
                        } else if (ordertype == "转菜单") {
                            string areaname1 = GetStringStrByteStr(Utils.GetValue(row0, ",10,27,64,29,33,17,27,97,1,91,", ",93,") + ",").Replace("No", "");
                            areanameold = areaname1;
                            string[] row0_1 = areaname1.Split(new char[] { '-' });
                            if (row0_1.Length > 1) {
                                areanameold = row0_1[1];
                                areaparentold = row0_1[0];
                            }
                            string[] row0_1_1 = areanameold.Split(new char[] { '.' });
                            if (row0_1_1.Length > 1) {
                                areanameold = row0_1_1[0];
                            }
                            string areaname2 = GetStringStrByteStr(Utils.GetValue(row0, "210,198,214,193,91,", ",93,") + ",").Replace("No", "");
                            areaname = areaname2;
                            string[] row0_2 = areaname2.Split(new char[] { '-' });
                            if (row0_2.Length > 1) {
                                areaname = row0_2[1];
                                areaparent = row0_2[0];
                            }
                            string[] row0_2_1 = areaname.Split(new char[] { '.' });
                            if (row0_2_1.Length > 1) {
                                areaname = row0_2_1[0];
                            }
                            ordertime = GetStringStrByteStr(Utils.GetValue(rowEnd, "191,170,181,165,58,32,", "32,32,"));
                            bianhao = GetStringStrByteStr(Utils.GetValue(row1, "193,247,203,174,186,197,58,", "29,33,0,"));
                            renshu = GetStringStrByteStr(Utils.GetValue(row1, "200,203,202,253,58,", ",10,") + ",");
                            bianhao = Convert.ToDateTime(ordertime).ToString("yyyyMMddHHmm") + Utils.fillZero(bianhao, 4);
                            // For 转菜单 the moved items are read from section 1: each item line
                            // starting a new name pushes the previous name, without its "[...]"
                            // size, onto goodsList, unless skipNext was set by the previous item
                            // line.
                            bool skipNext = false;
                            // Section 1 is split into groups at "45,10,"; the piece before the
                            // first such split is not read.
                            string[] groups = Regex.Split(row1, "45,10,", RegexOptions.IgnoreCase);
                            if (groups.Length > 1) {
                                for (int g = 1; g < groups.Length; g++) {
                                    string group = groups[g];
                                    string[] datarows = Regex.Split(group, ",10,", RegexOptions.IgnoreCase);
                                    for (int i = 0; i < datarows.Length; i++) {
                                        datarows[i] += ",";
                                    }
                                    for (int i = 0; i < datarows.Length; i++) {
                                        if (datarows[i].Length < 20) continue;
                                        if (datarows[i].StartsWith("27,64,29,33,17,27,97,1,45,")) continue;
                                        if (datarows[i].Contains("91,210,198,178,203,93,")) {
                                            if (goodsname.Length > 0) {
                                                if (goodsname.Contains("[")) {
                                                    string[] rows4 = goodsname.Split(new char[] { '[' });
                                                    goodsname = rows4[0];
                                                }
                                                if (!skipNext) {
                                                    goodsList.Add(goodsname);
                                                } else {
                                                    skipNext = false;
                                                }
                                            }
                                            // An item line with this longer marker sets skipNext,
                                            // so its name is not added when the next item line
                                            // arrives.
                                            if (datarows[i].Contains("91,210,198,178,203,93,91,204,215,93,")) {
                                                skipNext = true;
                                            }
                                            goodsname = GetStringStrByteStr(Utils.GetValue(datarows[i], "91,210,198,178,203,93,", "29,33,"));
                                            goodsname = goodsname.Replace("--", "").Replace("补-", "").Replace("退-", "").Replace("[套]", "").Replace("[移菜]", "").Replace("[等叫]", "").Replace("[起菜]", "").Replace("[催菜]", "").Replace("[退菜]", "").Replace("[换菜]", "").Replace("[取消等叫]", "").Replace("[取消起菜]", "").Replace("(网络)", "").Replace("(改后)", "").Replace("(改前)", "");
                                        } else if (!datarows[i].StartsWith("27,64,29,33,17,27,97,0,32,32,91,")) {
                                            goodsname += GetStringStrByteStr(Utils.GetValue(datarows[i], "29,33,17,", "29,33,"));
                                        }
                                    }
                                }
                            }
                            if (goodsname.Contains("[")) {
                                string[] rows4 = goodsname.Split(new char[] { '[' });
                                sizename = rows4[1].Replace("]", "");
                                goodsname = rows4[0];
                            }
                            if (memo.Length > 0) {
                                memo = memo.Substring(0, memo.Length - 1);
                            }
                            if (method.Length > 0) {
                                method = method.Substring(0, method.Length - 1);
                            }
                            if (str1.Length > 0) {
                                memo = (memo.Length > 0 ? memo + "|" : "") + str1;
                            }
                        }
                        // Types whose branch set no serial number are logged and dropped here; the
                        // checks come after all branches so every path shares them.
                        if (bianhao == "") {
                            Log.WriteSysLog("Temp\\debug", str);
                            Log.WriteSysLog("Temp\\debug", str_zi);
                            return;
                        }
                        if (datetime == "") {
                            datetime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        }
                        // Orders that never set a sale type are sent as "堂食".
                        if (saletype == "") {
                            saletype = "堂食";
                        }
                        // Every key is filled on every path, with "" or defaults for fields the
                        // layout lacks.
                        Dictionary<string, object> info = new Dictionary<string, object>();
                        info["postype"] = "OrderKRY";
                        info["ordertype"] = ordertype;
                        info["areaparent"] = areaparent;
                        info["areaname"] = areaname;
                        info["areaparentold"] = areaparentold;
                        info["areanameold"] = areanameold;
                        info["renshu"] = renshu;
                        info["bianhao"] = bianhao;
                        info["addbianhao"] = addbianhao;
                        info["ordertime"] = ordertime;
                        info["datetime"] = datetime;
                        info["pkgname"] = pkgname;
                        info["goodsname"] = goodsname;
                        info["numbe"] = numbe;
                        info["unitname"] = unitname;
                        info["sizename"] = sizename;
                        info["method"] = method;
                        info["memo"] = memo;
                        info["backmemo"] = backmemo;
                        info["saletype"] = saletype;
                        info["server_mode"] = server_mode;
                        info["serve_way"] = serve_way;
                        info["addtype"] = addtype;
                        info["againprint"] = againprint;
                        // The last item name found goes out first in info; each goodsList name
                        // then follows in a copy of info that differs only in goodsname.
                        DataMTBLL.OrderOne(ordertype, info);
                        // Copying into a new dictionary keeps the call for one item from sharing
                        // its dictionary with the others.
                        foreach (string goods in goodsList) {
                            Dictionary<string, object> info2 = new Dictionary<string, object>();
                            foreach (string key in info.Keys) {
                                info2.Add(key, info[key]);
                            }
                            info2["goodsname"] = goods;
                            DataMTBLL.OrderOne(ordertype, info2);
                        }
                    }
                }
            } catch (System.Exception ex) {
                Log.WriteSysLog("Temp\\debug", str);
                Log.WriteSysLog("Temp\\debug", str_zi);
                Log.WriteSysLog("Temp\\debug", ex.ToString());
            }
        }

        /// <summary>  
        /// 停止监听  
        /// </summary>  
        private void Stop() {
            // Stops whichever listener tcpl holds at the moment of the call.
            tcpl.Stop();
        }

        /// <summary>
        /// 获取本机IP
        /// </summary>
        /// <returns></returns>
        private string getIPAddress() {
            // Returns the first IPv4 address in the host's DNS entry, or "" when it has none.
            string hostName = Dns.GetHostName();
            string ipAddress = "";
            System.Net.IPAddress[] addressList = Dns.GetHostEntry(hostName).AddressList;

            foreach (IPAddress o in addressList) {
                if (o.AddressFamily == AddressFamily.InterNetwork) {
                    return o.ToString();
                }

            }
            return ipAddress;
        }

        /// <summary>
        /// Inverse of GetStringStrByteStr: encodes text as GBK and writes each byte as decimal plus
        /// comma, e.g. "12" becomes "49,50,".
        /// </summary>
        private string GetByteStrByString(string str) {
            // 将字符串编码为一个字节序列

            byte[] bytes = Encoding.GetEncoding("GBK").GetBytes(str);
            string zi = "";
            for (int i = 0; i < bytes.Length; i++) {

                zi += bytes[i].ToString() + ",";

            }
            return zi;
        }

        /// <summary>
        /// Decodes a comma-terminated value list as GBK. "49,50," splits into "49", "50" and a
        /// final empty piece, so the loop converts two values and GetString decodes 2 bytes into
        /// "12". A last value without a following comma is left out of the result, and an empty or
        /// non-numeric piece before the end makes Convert.ToInt32 throw.
        /// </summary>
        private string GetStringStrByteStr(string str) {
            // "" and "," both return "", which is why callers can test an extracted field against
            // "" after appending ",".
            if (str == "" || str == ",") return "";
            string[] yy = str.Split(new char[] { ',' });
            byte[] bytes = new byte[yy.Length];
            // The final piece after the last comma is skipped, so the array keeps one unused
            // element.
            for (int i = 0; i < yy.Length - 1; i++) {
                bytes[i] = (byte)Convert.ToInt32(yy[i]);

            }

            // Only the converted values are decoded; the unused last element is excluded by the
            // count.
            string gstr = Encoding.GetEncoding("GBK").GetString(bytes, 0, yy.Length - 1);
            return gstr;

        }

        /// <summary>
        /// Alternative accept loop bound to the host's first IPv4 address on port 9100, serving one
        /// client at a time with a 1 KiB buffer. Each non-empty read is answered with the GBK byte
        /// for "1" and passed to getData0. The inner loop keeps reading until another client is
        /// waiting, then closes the current one. Any exception ends the method and is shown with
        /// Form1.lstAddItem.
        /// </summary>
        private void Listen2() {
            try {
                // When getIPAddress returns "", IPAddress.Parse throws, and the general catch
                // below shows the message.
                listenerRun = true;
                // 得到自己IP  
                IPAddress ip = IPAddress.Parse(getIPAddress());

                // 初始化tcpListener 
                tcpl = new TcpListener(ip, 9100);
                // 开始监听  
                tcpl.Start();
                // 监听数据流的缓冲区  
                byte[] b = new byte[1024];
                // 监听过程中不断监听的循环
                while (listenerRun) {
                    // A one-second pause precedes each accept, and another precedes each read in
                    // the inner loop.
                    System.Threading.Thread.Sleep(1000);
                    Form1.lstAddItem("sdfsdf", true);
                    // socket连接  
                    TcpClient c = tcpl.AcceptTcpClient();

                    // 得到网络数据流 
                    NetworkStream stream = c.GetStream();

                    // 循环判断是否还有连接请求在队列中 
                    while (!tcpl.Pending()) {
                        // 线程休眠1秒，不让它一直占用cpu
                        System.Threading.Thread.Sleep(1000);
                        // 读取网络流 
                        int size = stream.Read(b, 0, b.Length);
                        // A read of 0 bytes sends nothing and calls no parser; the loop then
                        // continues until Pending reports a waiting client.
                        if (size != 0) {
                            Byte[] sendBytes = Encoding.GetEncoding("GBK").GetBytes("1");
                            stream.Write(sendBytes, 0, sendBytes.Length);
                            getData0(b, size);

                        }
                    }

                    // 当有连接的时候，线程脱离，然后断开 客户端连接 
                    Form1.lstAddItem("断开连接", true);
                    // The current client is closed only once a new connection is pending.
                    c.Close();
                }

            } catch (SecurityException e) {
                // SecurityException is caught first; both handlers show the exception text and end
                // the listener.
                Form1.lstAddItem(e.ToString(), true);
            } catch (Exception e) {
                Form1.lstAddItem(e.ToString(), true);
            }
        }

        /// <summary>
        /// Signature of getDataMT and getDataKRY so Listen can start them with BeginInvoke; no
        /// callback or state is passed, so each parser handles its own exceptions.
        /// </summary>
        private delegate void AsyncGetData(byte[] bytes, int len);
        /// <summary>
        /// Signature of the OrderOne methods of DataBLL, DataSHBLL and DataCmomoBLL as queued here.
        /// The first two string slots receive whatever each parser extracts, such as an area,
        /// number, item name or time, and every call in this class passes 0 for cishu.
        /// </summary>
        private delegate void AsyncOrderOne(string bs_code, string datetime, string ordertype, int cishu);
        private delegate void AsyncOrderOneMT(string ordertype, Dictionary<string, object> info);
    }
}
