/*
 * Builds raw byte buffers for receipt printers from dictionaries of order data, and lists the
 * printers installed on the machine. Each layout method fills three lists of byte arrays: head,
 * content and foot. The lists mix shared printer command sequences with GBK-encoded text, and
 * PrintCopy joins them in that order into one buffer. PrintType picks a layout from a type string
 * and falls back to the production slip. Every builder writes any exception to the same log path
 * and rethrows it, so callers still see the failure. Cprinter stands apart: it reports the default
 * printer name and the installed printers, with the default first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CyriFen;
using System.Windows.Forms;
using System.Drawing.Printing;


namespace Print
{
    /// <summary>
    /// Holds no state apart from the static command arrays below. Each public method returns a
    /// fresh byte buffer, and nothing here sends the bytes to a device.
    /// </summary>
    public class PrintService
    {
        #region 字符串转换
        /// <summary>
        /// The command sequences are built once, when the type is first used, and the same array
        /// instances go into every receipt. Changing the contents of any of them would alter all
        /// later output.
        /// </summary>
        static byte[] b_init = PrinterCmdUtils.init_printer();//设置为缺省值
        static byte[] b_nextLine = PrinterCmdUtils.nextLine(1);//向前走1行
        static byte[] b_next2Line = PrinterCmdUtils.nextLine(2);//向前走2行
        static byte[] b_center = PrinterCmdUtils.alignCenter();//居中
        static byte[] b_left = PrinterCmdUtils.alignLeft();//左对齐
        static byte[] b_right = PrinterCmdUtils.alignRight();//右对齐
        /// <summary>
        /// The layouts use three sizes: 3 for titles, 2 for the main readable lines and 1 for small
        /// print. To leave a larger size, they add a size array again, for example right after the
        /// goods line.
        /// </summary>
        static byte[] b_fontsize3 = PrinterCmdUtils.fontSizeSetBig(3);//字体大小3
        static byte[] b_fontsize2 = PrinterCmdUtils.fontSizeSetBig(2);//字体大小2
        static byte[] b_fontsize1 = PrinterCmdUtils.fontSizeSetBig(1);//字体大小1
        /// <summary>
        /// This is the last piece of every layout except the pass slip, so the cut comes after all
        /// text and codes.
        /// </summary>
        static byte[] b_breakPartial = PrinterCmdUtils.feedPaperCutPartial();//切纸
        #endregion

        //打印分配
        public static byte[] PrintType(string printtype, Dictionary<string,object> info, Dictionary<string, object> item, string code, string url = "")
        {
            // Uses plain string comparison. A null or unknown type goes to the final else and gets
            // the production slip, the same as "1".
            if (printtype == "1") {//出品小票
                return PrintKdsOne(info, item, code, url);
            } else if (printtype == "2") {//起菜单
                // For type 2, item supplies only the barcode switch.
                return PrintType2(info, item, code, url);
            } else if (printtype == "3") {//传菜单
                // Uses only info; item, code and url are ignored.
                return PrintType3(info);
            } else if (printtype == "wupin2") {//物品取用凭条
                // code goes into PrintWupin2's second parameter, which that method treats as QR
                // data. A non-empty code therefore prints as a QR code at the foot, not a barcode.
                // item is ignored.
                return PrintWupin2(info, code);
            } else {//默认
                return PrintKdsOne(info, item, code, url);
            }
        }

        #region 出品小票
        /// <summary>
        /// 打印一行小票
        /// </summary>
        /// <param name="info"></param>
        /// <param name="item"></param>
        /// <returns></returns>
        public static byte[] PrintKdsOne(Dictionary<string, object> info, Dictionary<string, object> item, string code, string url ="")
        {
            // The whole build is wrapped, so a missing key, a null value or a failed conversion is
            // logged and then rethrown unchanged by throw.
            try
            {
                // Each of the three switches counts as on unless item holds the key with text
                // other than "1". A key that is present with a null value throws.
                string print_iscode = item.ContainsKey("print_iscode") ? item["print_iscode"].ToString():"1";
                string print_ishead = item.ContainsKey("print_ishead") ? item["print_ishead"].ToString():"1";
                string print_isfoot = item.ContainsKey("print_isfoot") ? item["print_isfoot"].ToString() : "1";
                // The reset sequence goes first, so each slip sends it before any alignment or
                // size command.
                List<byte[]> headList = new List<byte[]>();
                headList.Add(b_init);
                // The process-name title prints only when the head switch is on and the name is
                // non-empty. Otherwise the slip starts directly with the seat line.
                if (print_ishead == "1" && info.ContainsKey("gongxu_name") && info["gongxu_name"].ToString().Length > 0)
                {
                    headList.Add(b_center);//居中
                    headList.Add(b_fontsize3);//中字体大小
                    headList.Add(Encoding.GetEncoding("gbk").GetBytes(info["gongxu_name"].ToString()));//工序名字
                    headList.Add(b_nextLine);//向前走1行
                }
                headList.Add(b_fontsize2);//2字体大小
                headList.Add(b_left);//向左
                // Builds "客位:" plus an optional parent area and dash, the area name, and the
                // second area name in brackets when it differs. For example, parent "二楼", name
                // "A01" and name2 "A02" give "客位:二楼-A01 (A02)". With no parent and equal names it
                // is just "客位:A01". cygoods_areaname and cygoods_areaname2 must both exist.
                headList.Add(Encoding.GetEncoding("gbk").GetBytes("客位:"+(info.ContainsKey("cygoods_areaparent")&&info["cygoods_areaparent"].ToString()!="" ? info["cygoods_areaparent"].ToString() + "-" : "") + info["cygoods_areaname"].ToString()+ (info["cygoods_areaname"].ToString() != info["cygoods_areaname2"].ToString() ? " (" + info["cygoods_areaname2"].ToString() + ")" : "")));//客位
                headList.Add(b_nextLine);//向前走1行
                headList.Add(b_fontsize1);//1字体大小
                // The time text goes through PrintHelp.getFixedWidthString with width 27 before
                // the guest count is appended. cygoods_adddate must be convertible by
                // Convert.ToDateTime, or this throws.
                headList.Add(Encoding.GetEncoding("gbk").GetBytes(PrintHelp.getFixedWidthString("时间：" + Convert.ToDateTime(info["cygoods_adddate"]).ToString("yyyy-MM-dd HH:mm:ss"),27)+"人数："+info["cygoods_renshu"].ToString()));//时间
                // The second staff line needs both keys present and both values non-empty.
                if (info.ContainsKey("gongxu_name2") && info.ContainsKey("person_name2") && info["gongxu_name2"].ToString().Length > 0 && info["person_name2"].ToString().Length > 0)
                {
                    headList.Add(b_nextLine);//向前走1行
                    headList.Add(Encoding.GetEncoding("gbk").GetBytes(info["gongxu_name2"].ToString() + "：" + info["person_name2"].ToString()));//服务员
                }
                headList.Add(b_next2Line);//向前走2行

                //中间段
                List<byte[]> contentList = new List<byte[]>();
                // Column header; its spacing sets where the quantity column sits relative to the
                // goods line below.
                contentList.Add(Encoding.GetEncoding("gbk").GetBytes("名称                                    数量  "));
                contentList.Add(b_nextLine);//向前走1行
                contentList.Add(Encoding.GetEncoding("gbk").GetBytes("----------------------------------------------"));
                contentList.Add(b_nextLine);//向前走1行
                string goodsTitle = info["cygoods_goodsname"].ToString();
                string goodsSize = info["cygoods_sizename"].ToString();
                // This is the width passed to getFixedWidthString for the name column: 10
                // normally, 11 when a size prefix is added.
                int goodstitlesize = 10;
                if (goodsSize.Length > 0)
                {
                    // The size appears as a bracketed prefix. For example, size "大" and name "牛肉饭"
                    // become "[大]牛肉饭".
                    goodsTitle = "["+ info["cygoods_sizename"].ToString()+"]" + info["cygoods_goodsname"].ToString();
                    goodstitlesize = 11;
                }
                // Names longer than nine characters are split: the first nine go on the line with
                // quantity and unit, and the rest go on the next line. For example, "[大]红烧牛肉饭套餐"
                // has ten characters, so "[大]红烧牛肉饭套" is padded and followed by the quantity, and
                // "餐" prints alone below. Lengths count UTF-16 characters, not printed width.
                if (goodsTitle.Length > 9)
                {
                    contentList.Add(b_fontsize2);//2字体大小
                    contentList.Add(Encoding.GetEncoding("gbk").GetBytes(PrintHelp.getFixedWidthString(goodsTitle.Substring(0,9), goodstitlesize) + info["cygongxu_numbetrue"].ToString() + info["cygoods_unitname"].ToString()));//名称
                    contentList.Add(b_nextLine);//向前走1行
                    // Prints the rest of the name without padding, still at size 2.
                    contentList.Add(Encoding.GetEncoding("gbk").GetBytes(goodsTitle.Substring(9, goodsTitle.Length -9)));//名称
                    contentList.Add(b_nextLine);//向前走1行
                }
                else
                {
                    contentList.Add(b_fontsize2);//2字体大小
                    contentList.Add(Encoding.GetEncoding("gbk").GetBytes(PrintHelp.getFixedWidthString(goodsTitle, goodstitlesize) + info["cygongxu_numbetrue"].ToString() + info["cygoods_unitname"].ToString()));//名称                
                    contentList.Add(b_nextLine);//向前走1行
                }
                
                // Returns to small print after the large goods line; everything below in this
                // section uses size 1.
                contentList.Add(b_fontsize1);//1字体大小

                // The package key is required, but an empty value skips the bracketed line.
                string pkgname = info["cygoods_pkgname"].ToString();
                if (pkgname.Length > 0)
                {
                    contentList.Add(Encoding.GetEncoding("gbk").GetBytes("[" + pkgname + "]"));
                    contentList.Add(b_nextLine);//向前走1行
                }

                contentList.Add(Encoding.GetEncoding("gbk").GetBytes("----------------------------------------------"));
                contentList.Add(b_nextLine);//向前走1行

                List<byte[]> footList = new List<byte[]>();

                footList.Add(b_fontsize2);//2字体大小
                footList.Add(b_right);//右对齐
                // Collects cooking method, memo, the wait flag and the auxiliary quantity into one
                // right-aligned remark line. For example, method "少辣", memo "打包", serveway "1" and
                // auxiliary 2 with unit "斤" give "少辣 | 打包  等叫  辅助数:2斤".
                string remarktitle = "";
                if (info["cygoods_method"].ToString().Length > 0)
                {
                    remarktitle += info["cygoods_method"].ToString();
                }
                if (info["cygoods_memo"].ToString().Length > 0)
                {
                    // The " | " separator is added only when a method came first, so a memo on its
                    // own has no leading bar.
                    remarktitle += (info["cygoods_method"].ToString().Length>0?" | ":"")+ info["cygoods_memo"].ToString();
                }
                if (info["cygoods_serveway"].ToString() == "1")
                {
                    remarktitle += "  等叫";
                }
                // The auxiliary quantity is optional. When present it must convert to decimal, or
                // non-numeric text throws; zero or negative values add nothing.
                if(info.ContainsKey("cygongxu_unitnumbe") && Convert.ToDecimal(info["cygongxu_unitnumbe"])>0)
                {
                    remarktitle += "  辅助数:" + info["cygongxu_unitnumbe"].ToString()+ info["cygoods_unitname2"].ToString();
                }

                // When nothing was collected, both the remark line and its line feed are skipped.
                if (remarktitle.Length > 0)
                {
                    footList.Add(Encoding.GetEncoding("gbk").GetBytes(remarktitle));//备注
                    footList.Add(b_nextLine);//向前走1行
                }
                footList.Add(b_left);//左对齐
                footList.Add(b_fontsize1);//1字体大小
                // The print time is the local clock when the buffer is built, not the order time
                // shown in the head.
                footList.Add(Encoding.GetEncoding("gbk").GetBytes("打印时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")));//时间
                footList.Add(b_nextLine);//向前走1行

                // A null code throws here; an empty one simply omits the barcode.
                if (print_iscode == "1" && code.Length>0)
                {
                    footList.Add(b_fontsize1);//1字体大小
                    footList.Add(PrinterCmdUtils.codeheight(120));//设置条码高度120
                    footList.Add(PrinterCmdUtils.code128());//设置条码为code128
                    // The count passed is the code length plus two, cast to byte, so it fits only
                    // while the code has at most 253 characters.
                    footList.Add(PrinterCmdUtils.codestrnum((byte)(code.Length+2)));//设置条码包含的字节数
                    footList.Add(PrinterCmdUtils.codecodeb());//设置条码内容
                    footList.Add(Encoding.GetEncoding("gbk").GetBytes(code));//内容
                    footList.Add(b_nextLine);//向前走1行
                }

                // Prints the staff name right-aligned at size 2, only when the foot switch is on
                // and person_name exists and is non-empty.
                if (print_isfoot == "1" && info.ContainsKey("person_name") && info["person_name"].ToString().Length > 0)
                {
                    footList.Add(b_right);//右对齐
                    footList.Add(b_fontsize2);//2字体大小
                    footList.Add(Encoding.GetEncoding("gbk").GetBytes(info["person_name"].ToString()));//服务员
                    footList.Add(b_nextLine);//向前走1行
                }
                // The QR block is optional. url defaults to an empty string, and a null url throws
                // here.
                if (url.Length > 0)
                {
                    // Sets the QR options, stores the url as the data and adds the print request.
                    // getCommand then returns the collected bytes as an ArrayList.
                    EscCommand esc=new EscCommand();
                    esc.addSelectErrorCorrectionLevelForQRCode(49);
                    esc.addSelectSizeOfModuleForQRCode(8);
                    esc.addStoreQRCodeData(url);
                    esc.addPrintQRCode();
                    System.Collections.ArrayList ar = esc.getCommand();
                    byte[] buffs = new byte[ar.Count];
                    // Each element is unboxed to byte, so the list must hold boxed bytes or the
                    // cast throws InvalidCastException.
                    for (var i = 0; i < ar.Count; i++)
                    {
                        buffs[i] = (byte)ar[i];
                    }
                    // The result of toPrimitive is what gets added after the centering command.
                    byte[] bbuffs = EscCommand.toPrimitive(buffs);
                    footList.Add(b_center);//居中
                    footList.Add(bbuffs);
                }
                footList.Add(b_breakPartial);//切纸
                // Joins head, content and foot, in that order, into a single buffer.
                return PrintCopy(headList, contentList, footList);
            }catch(Exception e)
            {
                // Logs before rethrowing. PrintCopy also logs and rethrows, so a failure inside it
                // is written to the log twice.
                Log.WriteSysLog("Temp\\debug", e.ToString());
                throw;
            }
        }
        #endregion

        #region 起菜单
        /// <summary>
        /// 起菜单
        /// </summary>
        /// <param name="info"></param>
        /// <param name="item"></param>
        /// <param name="code"></param>
        /// <param name="url"></param>
        /// <returns></returns>
        public static byte[] PrintType2(Dictionary<string, object> info, Dictionary<string, object> item, string code, string url = "")
        {
            try
            {
                // Reads only the barcode switch from item; the head and foot switches used by the
                // production slip have no effect here.
                string print_iscode = item.ContainsKey("print_iscode") ? item["print_iscode"].ToString() : "1";
                List<byte[]> headList = new List<byte[]>();
                headList.Add(b_init);
                headList.Add(b_center);
                headList.Add(b_fontsize2);
                // The title prints at size 2; size 3 then applies to the area name, which sits two
                // line feeds lower.
                headList.Add(Encoding.GetEncoding("gbk").GetBytes("起菜单"));
                headList.Add(b_fontsize3);
                headList.Add(b_next2Line);
                headList.Add(Encoding.GetEncoding("gbk").GetBytes(info["cygoods_areaname"].ToString()));
                headList.Add(b_next2Line);
                headList.Add(b_next2Line);
                headList.Add(b_fontsize2);
                // Shows only the hours and minutes of the current local time, with no date. No
                // line feed follows before the foot.
                headList.Add(Encoding.GetEncoding("gbk").GetBytes(DateTime.Now.ToString("HH:mm")));
                //中间段
                List<byte[]> contentList = new List<byte[]>();
                //尾
                List<byte[]> footList = new List<byte[]>();

                // Same barcode block as the production slip, but it sets left alignment first
                // because the head ended centered.
                if (print_iscode == "1" && code.Length > 0)
                {
                    footList.Add(b_left);//居左对齐
                    footList.Add(b_fontsize1);//1字体大小
                    footList.Add(PrinterCmdUtils.codeheight(120));//设置条码高度120
                    footList.Add(PrinterCmdUtils.code128());//设置条码为code128
                    footList.Add(PrinterCmdUtils.codestrnum((byte)(code.Length + 2)));//设置条码包含的字节数
                    footList.Add(PrinterCmdUtils.codecodeb());//设置条码内容
                    footList.Add(Encoding.GetEncoding("gbk").GetBytes(code));//内容
                    footList.Add(b_nextLine);//向前走1行
                }
                // Same QR block as the production slip.
                if (url.Length > 0)
                {
                    EscCommand esc = new EscCommand();
                    esc.addSelectErrorCorrectionLevelForQRCode(49);
                    esc.addSelectSizeOfModuleForQRCode(8);
                    esc.addStoreQRCodeData(url);
                    esc.addPrintQRCode();
                    System.Collections.ArrayList ar = esc.getCommand();
                    byte[] buffs = new byte[ar.Count];
                    for (var i = 0; i < ar.Count; i++)
                    {
                        buffs[i] = (byte)ar[i];
                    }
                    byte[] bbuffs = EscCommand.toPrimitive(buffs);
                    footList.Add(b_center);//居中
                    footList.Add(bbuffs);
                }
                // Adds two more line feeds after the codes, then the cut.
                footList.Add(b_next2Line);//向前走2行

                footList.Add(b_breakPartial);//切纸

                // The content list stays empty, so the buffer is just head followed by foot.
                return PrintCopy(headList, contentList, footList);
            }
            catch (Exception e)
            {
                Log.WriteSysLog("Temp\\debug", e.ToString());
                throw;
            }
        }
        #endregion

        #region 传菜单(后厨打印小菜名)
        /// <summary>
        /// 传菜单(后厨打印小菜名)
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        public static byte[] PrintType3(Dictionary<string, object> info)
        {
            // Wrapped like the others, so a missing key is logged and rethrown.
            try
            {
                //头
                List<byte[]> headList = new List<byte[]>();
                // Unlike the other layouts there is no reset, font size or cut command. The result
                // is only a centering command and two text lines, each followed by a line feed.
                headList.Add(b_center);
                // Both cygoods_areaname and cygoods_goodsname must be present in info.
                headList.Add(Encoding.GetEncoding("gbk").GetBytes(info["cygoods_areaname"].ToString()));
                headList.Add(b_nextLine);
                headList.Add(Encoding.GetEncoding("gbk").GetBytes(info["cygoods_goodsname"].ToString()));
                headList.Add(b_nextLine);
                //中间段
                List<byte[]> contentList = new List<byte[]>();
                //尾
                List<byte[]> footList = new List<byte[]>();

                // Content and foot are empty lists and add nothing.
                return PrintCopy(headList, contentList, footList);
            }
            catch (Exception e)
            {
                Log.WriteSysLog("Temp\\debug", e.ToString());
                throw;
            }
        }
        #endregion

        #region 物品取用
        /// <summary>
        /// 物品取用凭条
        /// </summary>
        /// <param name="printedInfo"></param>
        /// <returns></returns>
        public static byte[] PrintWupin2(Dictionary<string, object> printedInfo, string url = "")
        {
            try
            {
                int contentLength = 10;
                // Every field is read up front, so any missing key or null value fails before any
                // bytes are built. Every key read here must exist, even memo, which may be empty.
                string shopname = printedInfo["store_name"].ToString();
                string wupinorder_areaname = printedInfo["wupinorder_areaname"].ToString();
                string wupinorder_memo = printedInfo["wupinorder_memo"].ToString();
                string wupin_name = printedInfo["wupin_name"].ToString();
                string house_name = printedInfo["house_name"].ToString();
                string member_name = printedInfo["member_name"].ToString();
                string member_code = printedInfo["member_code"].ToString();
                string person_name = printedInfo["person_name"].ToString();
                string login_name = printedInfo["login_name"].ToString();
                string login_name2 = printedInfo["login_name2"].ToString();
                string wupinorder_adddate = Convert.ToDateTime(printedInfo["wupinorder_adddate"]).ToString("yyyy-MM-dd HH:mm:ss");
                // Quantities go through Convert.ToDecimal, so non-numeric values throw
                // FormatException before the "G0" formatting.
                string wupinorder_numberout = Convert.ToDecimal(printedInfo["wupinorder_numberout"]).ToString("G0");
                string wupinorder_numberjie = Convert.ToDecimal(printedInfo["wupinorder_numberjie"]).ToString("G0");
                //头
                List<byte[]> headList = new List<byte[]>();
                headList.Add(b_init);
                headList.Add(b_center);//居中
                headList.Add(b_fontsize1);//1字体大小
                headList.Add(Encoding.GetEncoding("gbk").GetBytes("取酒凭条"));
                headList.Add(b_nextLine);//向前走1行
                headList.Add(Encoding.GetEncoding("gbk").GetBytes("----------------------------------------------"));
                headList.Add(b_nextLine);//向前走1行
                headList.Add(b_fontsize1);//1字体大小
                headList.Add(b_left);//左对齐
                //中间段
                List<byte[]> contentList = new List<byte[]>();
                // Each row is a fixed label followed by its value as a separate byte array, then a
                // line feed. The labels are padded with spaces so the values start in the same
                // column.
                contentList.Add(Encoding.GetEncoding("gbk").GetBytes(" 取酒门店: "));
                contentList.Add(Encoding.GetEncoding("gbk").GetBytes(shopname));
                contentList.Add(b_nextLine);//向前走1行
                contentList.Add(Encoding.GetEncoding("gbk").GetBytes(" 包 厢 号: "));
                contentList.Add(Encoding.GetEncoding("gbk").GetBytes(wupinorder_areaname));
                contentList.Add(b_nextLine);//向前走1行
                contentList.Add(Encoding.GetEncoding("gbk").GetBytes(" 顾客姓名: "));
                contentList.Add(Encoding.GetEncoding("gbk").GetBytes(member_name));
                contentList.Add(b_nextLine);//向前走1行
                contentList.Add(Encoding.GetEncoding("gbk").GetBytes(" 手 机 号: "));
                contentList.Add(Encoding.GetEncoding("gbk").GetBytes(member_code));
                contentList.Add(b_nextLine);//向前走1行
                contentList.Add(Encoding.GetEncoding("gbk").GetBytes(" 取酒名称: "));
                contentList.Add(Encoding.GetEncoding("gbk").GetBytes(wupin_name));
                contentList.Add(b_nextLine);//向前走1行
                contentList.Add(Encoding.GetEncoding("gbk").GetBytes(" 取酒数量: "));
                contentList.Add(Encoding.GetEncoding("gbk").GetBytes(wupinorder_numberout));
                contentList.Add(b_nextLine);//向前走1行
                contentList.Add(Encoding.GetEncoding("gbk").GetBytes(" 结    余: "));
                contentList.Add(Encoding.GetEncoding("gbk").GetBytes(wupinorder_numberjie));
                contentList.Add(b_nextLine);//向前走1行
                contentList.Add(Encoding.GetEncoding("gbk").GetBytes(" 经 手 人: "));
                contentList.Add(Encoding.GetEncoding("gbk").GetBytes(person_name));
                contentList.Add(b_nextLine);//向前走1行
                contentList.Add(Encoding.GetEncoding("gbk").GetBytes(" 库 管 员: "));
                contentList.Add(Encoding.GetEncoding("gbk").GetBytes(login_name2));
                contentList.Add(b_nextLine);//向前走1行
                contentList.Add(Encoding.GetEncoding("gbk").GetBytes(" 操 作 员: "));
                contentList.Add(Encoding.GetEncoding("gbk").GetBytes(login_name));
                contentList.Add(b_nextLine);//向前走1行
                contentList.Add(Encoding.GetEncoding("gbk").GetBytes(" 取酒日期: "));
                contentList.Add(Encoding.GetEncoding("gbk").GetBytes(wupinorder_adddate));
                contentList.Add(b_nextLine);//向前走1行
                // The memo row is the only optional row; it is left out when the memo is empty.
                if (wupinorder_memo != "")
                {
                    contentList.Add(Encoding.GetEncoding("gbk").GetBytes(" 备    注: "));
                    contentList.Add(Encoding.GetEncoding("gbk").GetBytes(wupinorder_memo));
                    contentList.Add(b_nextLine);//向前走1行
                }
                // The print time is the current local time, separate from the order date above.
                contentList.Add(Encoding.GetEncoding("gbk").GetBytes(" 打印时间: "));
                contentList.Add(Encoding.GetEncoding("gbk").GetBytes(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")));
                contentList.Add(b_nextLine);//向前走1行

                List<byte[]> footList = new List<byte[]>();
                footList.Add(b_fontsize1);//1字体大小
                footList.Add(b_left);//左对齐
                footList.Add(Encoding.GetEncoding("gbk").GetBytes("----------------------------------------------"));
                footList.Add(b_nextLine);//向前走1行
                // The two line feeds after the label leave blank space for a signature between the
                // dividers.
                footList.Add(Encoding.GetEncoding("gbk").GetBytes(" 签    字: "));
                footList.Add(b_nextLine);//向前走1行
                footList.Add(b_nextLine);//向前走1行
                footList.Add(Encoding.GetEncoding("gbk").GetBytes("----------------------------------------------"));
                footList.Add(b_nextLine);//向前走1行

                // url here receives whatever PrintType passed as code. When it is non-empty, the
                // QR block goes in before the cut.
                if (url.Length > 0)
                {
                    EscCommand esc = new EscCommand();
                    esc.addSelectErrorCorrectionLevelForQRCode(49);
                    esc.addSelectSizeOfModuleForQRCode(8);
                    esc.addStoreQRCodeData(url);
                    esc.addPrintQRCode();
                    System.Collections.ArrayList ar = esc.getCommand();
                    byte[] buffs = new byte[ar.Count];
                    for (var i = 0; i < ar.Count; i++)
                    {
                        buffs[i] = (byte)ar[i];
                    }
                    byte[] bbuffs = EscCommand.toPrimitive(buffs);
                    footList.Add(b_center);//居中
                    footList.Add(bbuffs);
                }
                footList.Add(b_breakPartial);//切纸

                return PrintCopy(headList, contentList, footList);
            }
            catch (Exception e)
            {
                Log.WriteSysLog("Temp\\debug", e.ToString());
                throw;
            }
        }
        #endregion


        #region 打印测试
        /// <summary>
        /// 打印测试
        /// </summary>
        /// <returns></returns>
        public static byte[] PrintTest()
        {
            // Builds a fixed sample slip that needs no input: a centered title, a size-2 line
            // between dividers, then the cut.
            try
            {
                List<byte[]> headList = new List<byte[]>();
                headList.Add(b_init);
                headList.Add(b_center);//居中
                headList.Add(b_fontsize3);//中字体大小
                headList.Add(Encoding.GetEncoding("gbk").GetBytes("示例门店"));
                headList.Add(b_nextLine);//向前走1行
                headList.Add(b_fontsize1);//1字体大小
                List<byte[]> contentList = new List<byte[]>();
                contentList.Add(Encoding.GetEncoding("gbk").GetBytes("------------------------------------------------"));
                contentList.Add(b_nextLine);//向前走1行
                contentList.Add(b_fontsize2);//2字体大小
                contentList.Add(Encoding.GetEncoding("gbk").GetBytes("打印测试"));
                contentList.Add(b_nextLine);//向前走1行
                contentList.Add(b_fontsize1);//1字体大小
                contentList.Add(Encoding.GetEncoding("gbk").GetBytes("------------------------------------------------"));
                contentList.Add(b_nextLine);//向前走1行

                List<byte[]> footList = new List<byte[]>();
                // The foot holds only the cut command.
                footList.Add(b_breakPartial);//切纸
                return PrintCopy(headList, contentList, footList);
            }catch(Exception e)
            {
                Log.WriteSysLog("Temp\\debug", e.ToString());
                throw;
            }
        }

        #endregion

        /// <summary>
        /// 拼接数据
        /// </summary>
        /// <param name="headList"></param>
        /// <param name="contentList"></param>
        /// <param name="footList"></param>
        /// <returns></returns>
        public static byte[] PrintCopy(List<byte[]>headList, List<byte[]>contentList, List<byte[]>footList)
        {
            // Flattens the three lists into one jagged array in head, content, foot order, then
            // hands it to PrinterCmdUtils.byteMerger for the final buffer.
            try
            {
                //头
                byte[][] headarr = new byte[headList.Count][];
                // Copies references only; the byte arrays themselves, including the shared static
                // commands, are not duplicated.
                for (int i = 0; i < headList.Count; i++)
                {
                    headarr[i] = headList[i];
                }
                //中间段
                byte[][] contentarr = new byte[contentList.Count][];
                for (int i = 0; i < contentList.Count; i++)
                {
                    contentarr[i] = contentList[i];
                }
                //尾
                byte[][] footarr = new byte[footList.Count][];
                for (int i = 0; i < footList.Count; i++)
                {
                    footarr[i] = footList[i];
                }

                //合并
                byte[][] arr = new byte[headarr.Length + contentarr.Length + footarr.Length][];
                // The head fills the start, the content goes right after the head's length, and
                // the foot goes after both, so an empty list adds nothing. For example, counts of
                // 10, 8 and 12 put content at index 10 and foot at index 18 in a 30-element array.
                Array.Copy(headarr, arr, headarr.Length);
                Array.Copy(contentarr, 0, arr, headarr.Length, contentarr.Length);
                Array.Copy(footarr, 0, arr, headarr.Length + contentarr.Length, footarr.Length);
                // byteMerger receives the segments in the order the layout built them.
                return PrinterCmdUtils.byteMerger(arr);
            }
            catch (Exception e)
            {
                // A null list fails here and is logged and rethrown; every builder that calls this
                // method then logs it again.
                Log.WriteSysLog("Temp\\debug", e.ToString());
                throw;
            }
        }
    }

    /// <summary>
    /// 打印机管理类
    /// </summary>
    public class Cprinter
    {
        /// <summary>
        /// 默认打印机
        /// </summary>
        public static String DefaultPrinter { get { return fPrintDocument.PrinterSettings.PrinterName; } }

        /// <summary>
        /// 获取本台电脑装有的打印机
        /// </summary>
        /// <returns></returns>
        public static List<string> GetLocalPrinter()
        {
            // The list starts with the default printer's name, read from a new PrintDocument whose
            // settings refer to the system default printer.
            List<string> printlist = new List<string>();
            printlist.Add(DefaultPrinter);
            // Installed printers follow in enumeration order. The Contains check skips the one
            // already added as the default, so it appears only once, at the front.
            foreach (string strPrinterName in PrinterSettings.InstalledPrinters)//打印机对象中遍历打印机
            {
                // Contains uses ordinary string equality, so names that differ only in letter case
                // would both be kept.
                if (!printlist.Contains(strPrinterName))
                    printlist.Add(strPrinterName);
            }
            return printlist;
        }
        /// <summary>
        /// A single shared PrintDocument, created when the class is first used, serves only to read
        /// the default printer name.
        /// </summary>
        private static PrintDocument fPrintDocument = new PrintDocument();
    }
}
