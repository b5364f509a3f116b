/*
 * Prints small receipt and label slips through System.Drawing.Printing, either straight to a named
 * printer or in an on-screen preview. A caller sets printName (and optionally Left or any of the
 * public fonts), then calls PrintDataTable with a layout name, a dictionary of field values and an
 * optional barcode text. PrintDataTable stores the dictionary and code in fields, reads the page
 * width from the printer's default page settings, and attaches one private PrintPage handler
 * picked by the layout name. That handler reads the stored fields and draws the slip top-down,
 * moving a running Y coordinate past each row with spacing values it assigns to shared fields
 * itself.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Drawing;
using System.Windows.Forms;

namespace Print
{
    /// <summary>
    /// 小票打印函数类
    /// </summary>
    public class PrintFunction
    {
        /// <summary>
        /// Target printer name; PrintDataTable returns false without printing while this is still
        /// empty, so it must be set first.
        /// </summary>
        public string printName = string.Empty;
        /// <summary>
        /// Public fonts are read by the page handlers at draw time, so a caller can swap them
        /// between jobs; every row height below comes from the chosen font's Height.
        /// </summary>
        public Font prtTitleFont = new Font("宋体", 13);
        public Font prtTitle2Font = new Font("黑体", 15, FontStyle.Bold);
        public Font prtTextFont = new Font("宋体", 10, FontStyle.Bold);
        public Font prtTextFont2 = new Font("宋体", 10, FontStyle.Bold);
        public Font prtTextFont3 = new Font("黑体", 10);
        public Font prtTextSmallFont = new Font("Arial", 8);
        public Font prtJiesuanFont = new Font("宋体", 9);
        public Font prtwupinFont = new Font("宋体", 10, FontStyle.Bold);
        /// <summary>
        /// Field values for the slip, stored by PrintDataTable and read by key inside the page
        /// handlers; each handler indexes fixed keys, so a missing key throws KeyNotFoundException
        /// and a null value fails on ToString.
        /// </summary>
        private Dictionary<string, object> printedInfo;
        private List<Dictionary<string, object>> printedList;

        /// <summary>
        /// 打印的左偏移量
        /// </summary>
        public int Left { set { left = value; } get { return left; } }
        /// <summary>
        /// Horizontal start for the label/value layout; only the wupin2 handler reads it, for its
        /// label column and separator lines.
        /// </summary>
        private int left = (int)(0);

        /// <summary>
        /// 打印的顶端偏移量
        /// </summary>
        public int Top { set { top = value; } get { return top; } }
        private int top = (int)(0);

        /// <summary>
        /// Barcode text for the current job; an empty string means no barcode is drawn.
        /// </summary>
        private string printCode = "";
        /// <summary>
        /// Gap added below each row; every page handler assigns both this and rowOfUpDistance
        /// before drawing, so the initial values of 4 never reach a layout drawn by this class.
        /// </summary>
        private int rowOfDownDistance = 4;//每行的距离
        private int rowOfUpDistance = 4;
        /// <summary>
        /// Offset from the label column to the value column; the wupin2 handler sets it to 90 and
        /// leaves it there for later jobs.
        /// </summary>
        private int leftWidth = 110;
        private int pheight;
        /// <summary>
        /// Right edge of the printer's default page bounds; every handler centres text against it
        /// with (pWidth - textWidth) / 2.
        /// </summary>
        private int pWidth;
        private int[] width;

        public PrintFunction()
        {
        }

        /******************************************************************
         * 功能：按指定格式打印小票
         * 参数：
         *     action --打印格式名称
         *     info--当前单据头相关的信息
         *     code--条码内容
         *     act--行为方式：2--直接打印
         *                    其它--打印预览
         * 返回值：打印成功返回True，失败返回False,没有设置打印机也返回False
        *********************************************************************/
        public bool PrintDataTable(string action, Dictionary<string, object> info, string code,int act = 2)
        {
            // A fresh document per call, so handlers attached to earlier jobs are not raised
            // again.
            PrintDocument Document = new PrintDocument();
            try
            {
                // StandardPrintController sends pages without the progress dialog that Windows
                // Forms shows by default.
                Document.PrintController = new StandardPrintController();
                // The name check comes before anything else, so an unset printer returns false
                // before any state is stored.
                if (printName != string.Empty)
                    Document.PrinterSettings.PrinterName = printName;
                else
                    return false;
                // The handlers run later, while Print or the preview raises PrintPage, so the data
                // they need is parked in fields here beforehand.
                printedInfo = info;
                printCode = code;
                // Bounds are read from the printer's default page settings; an unknown printer
                // name can raise InvalidPrinterException here or at Print, which the first catch
                // handles.
                pheight = Document.PrinterSettings.DefaultPageSettings.Bounds.Bottom;
                pWidth = Document.PrinterSettings.DefaultPageSettings.Bounds.Right;

                // Picks the one layout handler for this job; each handler draws a single page
                // because none of them sets HasMorePages.
                switch (action)
                {
                    case "test":
                        Document.PrintPage += new PrintPageEventHandler(Document_PrintTest);
                        break;
                    case "kdsone":
                        Document.PrintPage += new PrintPageEventHandler(Document_PrintKdsOne);
                        break;
                    case "wupin":
                        Document.PrintPage += new PrintPageEventHandler(Document_PrintWupin);
                        break;
                    case "wupinout":
                        Document.PrintPage += new PrintPageEventHandler(Document_PrintWupinOut);
                        break;
                    case "wupin2":
                        Document.PrintPage += new PrintPageEventHandler(Document_PrintWupin2);
                        break;
                    default:
                        // An unknown layout name returns false with nothing printed or previewed.
                        return false;

                }

               // act defaults to 2, meaning print directly; any other value opens the preview
               // instead.
               if (act == 2)
                {
                    // Print raises PrintPage on this thread, so an exception thrown while drawing,
                    // such as a missing dictionary key, surfaces here and lands in the general
                    // catch.
                    Document.Print();
                }
               else
                {
                    // The preview renders pages by raising the same PrintPage handler, so the
                    // preview uses the same layout code as the printed slip.
                    PrintPreviewDialog PrintDialog = new PrintPreviewDialog();
                    PrintDialog.Document = Document;
                    // Zoom 1 shows the page at 100 percent rather than fitted to the window.
                    PrintDialog.PrintPreviewControl.Zoom = 1;
                    Form PrintForm = (Form)PrintDialog;

                    // The dialog is a Form, so the cast gives access to WindowState to open it
                    // maximized.
                    PrintForm.WindowState = FormWindowState.Maximized;
                    PrintDialog.ShowDialog();
                 }
            }
            catch (System.Drawing.Printing.InvalidPrinterException ex)
            {
                // A missing or invalid printer is logged with its own message and reported as
                // false.
                CyriFen.Log.WriteSysLog("Temp\\debug", "没有安装打印机" + ex.ToString());

                return false;   
            }

            catch (Exception ex)
            {
                // Any other failure, including one thrown inside a page handler during Print, is
                // logged and reported as false.
                CyriFen.Log.WriteSysLog("Temp\\debug", "打印错误"+ex.ToString());
                return false;
            }
            // Reached only when printing or the preview finished without an exception.
            Document.Dispose();
            return true;
        }

        /******************************************************************
         * 功能：测试打印
         * 参数：sender：触发对象，PrintPageEventArgs ev ：打印参数
        *********************************************************************/
        private void Document_PrintTest(object sender, PrintPageEventArgs ev)
        {
            // Test page: sets the shared spacing so each row advances by 10 plus the font height.
            rowOfDownDistance = 0;
            rowOfUpDistance = 10;
            int prtLineY = 0, prtLineX = 0;
            prtLineY = 30;
            // Centres the text: MeasureString gives a float width, Convert.ToInt16 rounds it, and
            // the halved remainder is the left margin; for example pWidth 280 and width 60 give X
            // = 110.
            prtLineX = (pWidth - Convert.ToInt16(ev.Graphics.MeasureString("测试单", prtTextFont).Width)) / 2;

            ev.Graphics.DrawString("测试单", prtTextFont, Brushes.Black, prtLineX, prtLineY);
            // Next baseline is the current Y plus the gap above, the font height and the gap
            // below.
            prtLineY += rowOfUpDistance + prtTextFont.Height + rowOfDownDistance;

            prtLineX = (pWidth - Convert.ToInt16(ev.Graphics.MeasureString("测试单测试单", prtTextFont).Width)) / 2;
            ev.Graphics.DrawString("测试单测试单", prtTextFont, Brushes.Black, prtLineX, prtLineY);
            prtLineY += rowOfUpDistance + prtTextFont.Height + rowOfDownDistance;


            // The barcode is drawn only when a code was passed; GetCodeImage is asked for Code128C
            // encoding with the page Graphics.
            if (printCode != "")
            {
                Code128 codeTxt = new Code128();
                Bitmap codeTxtbit = codeTxt.GetCodeImage(printCode, Code128.Encode.Code128C, ev.Graphics);
                // Math.Max(0, ...) keeps the image at the left edge when it is wider than the page
                // instead of starting off-page.
                ev.Graphics.DrawImage(codeTxtbit, Math.Max(0, (pWidth - codeTxtbit.Width) / 2), prtLineY);
            }
        }

        /******************************************************************
         * 功能：开单 供应商检查标签打印1
         * 参数：sender：触发对象，PrintPageEventArgs ev ：打印参数
        *********************************************************************/
        private void Document_PrintKdsOne(object sender, PrintPageEventArgs ev)
        {
            // Supplier check label: area name centred at the top, then goods name, optional method
            // line and optional barcode.
            rowOfDownDistance = 0;
            rowOfUpDistance = 5;
            int prtLineY = 0, prtLineX = 0;
            Int16 linecount = 1;
            RectangleF rec;
            prtLineY = 30;
            int pewwidth = pWidth;
            string areaname = printedInfo["cygoods_areaname"].ToString();
            // Goods name is followed by " ×" and the count; a non-empty size is then put in
            // brackets in front, so "Tea", size "L", count 2 becomes "[L]Tea ×2".
            string goodsname = printedInfo["cygoods_goodsname"].ToString()+" ×"+ printedInfo["cygongxu_numbetrue"].ToString();
            string sizename = printedInfo["cygoods_sizename"].ToString(); 
            if(sizename != "")
            {
                goodsname=new StringBuilder().Append("[").Append(sizename).Append("]").Append(goodsname).ToString();
            }
            string method = printedInfo["cygoods_method"].ToString();

            // Centred like the test page, but clamped to 0 so text wider than the page starts at
            // the left edge.
            prtLineX = (pWidth - Convert.ToInt16(ev.Graphics.MeasureString(areaname, prtTextFont).Width)) / 2;
            if (prtLineX < 0)
                prtLineX = 0;
            ev.Graphics.DrawString(areaname, prtTextFont, Brushes.Black, prtLineX, prtLineY);
            prtLineY += rowOfUpDistance + prtTextFont.Height + rowOfDownDistance;

            //菜品名称，一行10个汉字
            linecount = (Int16)(Math.Ceiling((decimal)goodsname.Length / 10));
            // linecount is the character count divided by 10, rounded up: 23 characters give 3
            // lines, 10 or fewer give 1, and an empty name gives 0, which also takes the
            // single-line branch.
            if (linecount <= 1)
            {
                prtLineX = (pWidth - Convert.ToInt16(ev.Graphics.MeasureString(goodsname, prtTextFont).Width)) / 2;
                if (prtLineX < 0)
                {
                    prtLineX = 0;
                }
                ev.Graphics.DrawString(goodsname, prtTextFont, Brushes.Black, prtLineX, prtLineY);
                prtLineY += 5 + prtTextFont.Height;
            }
            else
            {
                prtLineX = 10;
                // Longer names are drawn into a rectangle from x 10 to 20 short of the page width,
                // where DrawString wraps the text inside the rectangle's width.
                rec = new RectangleF(prtLineX, prtLineY, pewwidth - 20, prtLineY + (prtTextFont.Height * linecount));
                ev.Graphics.DrawString(goodsname, prtTextFont, Brushes.Black, rec);
                // Y advances by 5 plus one font height per estimated line, so the estimate from
                // the character count decides where the next row starts, not the wrapped text's
                // real height.
                prtLineY += 5 + (prtTextFont.Height * linecount);
            }

            //打印加工手法
            if (method != "")
            {
                // The method line uses the smaller settlement font and is skipped entirely when
                // empty, so the barcode moves up.
                prtLineX = (pWidth - Convert.ToInt16(ev.Graphics.MeasureString(method, prtJiesuanFont).Width)) / 2;
                if (prtLineX < 0)
                    prtLineX = 0;
                ev.Graphics.DrawString(method, prtJiesuanFont, Brushes.Black, prtLineX, prtLineY);
                prtLineY += 5 + prtJiesuanFont.Height;
            }

            //生成条码
            if (printCode != "")
            {
                Code128 codeTxt = new Code128();
                Bitmap codeTxtbit = codeTxt.GetCodeImage(printCode, Code128.Encode.Code128C, ev.Graphics);
                // The barcode goes directly below the last drawn row at the current Y.
                ev.Graphics.DrawImage(codeTxtbit, Math.Max(0, (pWidth - codeTxtbit.Width) / 2), prtLineY);
            }

 
        }

        /******************************************************************
         * 功能：存取酒单打印
         * 参数：sender：触发对象，PrintPageEventArgs ev ：打印参数
        *********************************************************************/
        private void Document_PrintWupin(object sender, PrintPageEventArgs ev)
        {
            // Storage slip: store name centred, then fixed-label rows at x 3, then an optional
            // wrapped memo.
            rowOfDownDistance = 0;
            rowOfUpDistance = 5;
            int prtLineY = 0, prtLineX = 0;
            prtLineY = 10;
           RectangleF rec;
           int pewwidth = pWidth;

            // Every key is read before drawing, so a missing key stops the page before anything is
            // drawn.
            string storename = printedInfo["store_name"].ToString();
           string areaname = printedInfo["wupinorder_areaname"].ToString();
           string memo = printedInfo["wupinorder_memo"].ToString();
           string wupinname = printedInfo["wupin_name"].ToString();
           string housename = printedInfo["house_name"].ToString();
           string membername = printedInfo["member_name"].ToString();
           string membercode = printedInfo["member_code"].ToString();

            string personname = printedInfo["person_name"].ToString();
            string loginname = printedInfo["login_name"].ToString();
            string  loginname2 = printedInfo["login_name2"].ToString();


            // Date is shown with two-digit year and minutes only; this layout differs from the
            // wupinout and wupin2 layouts, which print the full year and seconds.
            string adddate =  Convert.ToDateTime(printedInfo["wupinorder_adddate"]).ToString("yy-MM-dd HH:mm");
            // Quantity is converted to decimal and formatted with "G0"; a value that cannot be
            // converted throws here.
            string numberInto = Convert.ToDecimal(printedInfo["wupinorder_numberinto"]).ToString("G0");


            prtLineX = (pWidth - Convert.ToInt16(ev.Graphics.MeasureString(storename, prtTextFont).Width)) / 2;
            if (prtLineX < 0)
                prtLineX = 0;
            ev.Graphics.DrawString(storename, prtTextFont, Brushes.Black, prtLineX, prtLineY);
            prtLineY += rowOfUpDistance + prtTextFont.Height + rowOfDownDistance;

            prtLineX = 3;
            // Extra 5 units of space between the centred header and the labelled rows.
            prtLineY += 5;
            ev.Graphics.DrawString("包 厢 号：" + areaname, prtwupinFont, Brushes.Black, prtLineX, prtLineY);
            prtLineY += rowOfUpDistance + prtwupinFont.Height + rowOfDownDistance;

            ev.Graphics.DrawString("顾客姓名：" + membername, prtwupinFont, Brushes.Black, prtLineX, prtLineY);
            prtLineY += rowOfUpDistance + prtwupinFont.Height + rowOfDownDistance;

            ev.Graphics.DrawString("联系电话：" + membercode, prtwupinFont, Brushes.Black, prtLineX, prtLineY);
            prtLineY += rowOfUpDistance + prtwupinFont.Height + rowOfDownDistance;

            ev.Graphics.DrawString("存酒名称：" + wupinname, prtwupinFont, Brushes.Black, prtLineX, prtLineY);
            prtLineY += rowOfUpDistance + prtwupinFont.Height + rowOfDownDistance;


            ev.Graphics.DrawString("存酒数量：" + numberInto, prtwupinFont, Brushes.Black, prtLineX, prtLineY);
            prtLineY += rowOfUpDistance + prtwupinFont.Height + rowOfDownDistance;


            ev.Graphics.DrawString("经 手 人：" + personname, prtwupinFont, Brushes.Black, prtLineX, prtLineY);
            prtLineY += rowOfUpDistance + prtwupinFont.Height + rowOfDownDistance;


            ev.Graphics.DrawString("库 管 员：" + loginname2, prtwupinFont, Brushes.Black, prtLineX, prtLineY);
            prtLineY += rowOfUpDistance + prtwupinFont.Height + rowOfDownDistance;

            ev.Graphics.DrawString("操 作 员：" + loginname, prtwupinFont, Brushes.Black, prtLineX, prtLineY);
            prtLineY += rowOfUpDistance + prtwupinFont.Height + rowOfDownDistance;


            ev.Graphics.DrawString("存酒日期：" + adddate, prtwupinFont, Brushes.Black, prtLineX, prtLineY);
            prtLineY += rowOfUpDistance + prtwupinFont.Height + rowOfDownDistance;


            if (memo != "")
            {
                 // Memo is drawn into a rectangle starting at x 3 and reaching the page's right
                 // edge, where DrawString wraps it within that width.
                 rec = new RectangleF(prtLineX, prtLineY, pewwidth - prtLineX, prtLineY + (prtwupinFont.Height * 2));
                ev.Graphics.DrawString("备注："+memo, prtwupinFont, Brushes.Black, rec);
            }
        }

        /******************************************************************
         * 功能：取酒凭条
         * 参数：sender：触发对象，PrintPageEventArgs ev ：打印参数
        *********************************************************************/
        private void Document_PrintWupinOut(object sender, PrintPageEventArgs ev)
        {
            // Withdrawal slip: same row layout as the storage slip, but a fixed title replaces the
            // store name and the quantity row also carries the balance.
            rowOfDownDistance = 0;
            rowOfUpDistance = 5;
            int prtLineY = 0, prtLineX = 0;
            prtLineY = 10;
            RectangleF rec;
            int pewwidth = pWidth;

            string wupinType = "取酒凭条";
            string areaname = printedInfo["wupinorder_areaname"].ToString();
            string memo = printedInfo["wupinorder_memo"].ToString();
            string wupinname = printedInfo["wupin_name"].ToString();
            string housename = printedInfo["house_name"].ToString();
            string membername = printedInfo["member_name"].ToString();
            string membercode = printedInfo["member_code"].ToString();
            string personname = printedInfo["person_name"].ToString();
            string loginname = printedInfo["login_name"].ToString();
            string loginname2 = printedInfo["login_name2"].ToString();
            string adddate = Convert.ToDateTime(printedInfo["wupinorder_adddate"]).ToString("yyyy-MM-dd HH:mm:ss");
            // Both the withdrawn amount and the remaining balance are required keys, each
            // converted to decimal before formatting.
            string numberInto = Convert.ToDecimal(printedInfo["wupinorder_numberout"]).ToString("G0");
            string numberInto2 = Convert.ToDecimal(printedInfo["wupinorder_numberjie"]).ToString("G0");
            // Builds the quantity text as the withdrawn amount followed by the balance in
            // full-width brackets, for example out 2 and balance 5 give "2（结余:5）".
            numberInto = new StringBuilder().Append(numberInto).Append("（结余:").Append(numberInto2).Append("）").ToString();



            // Title is centred and clamped to 0 like the other headers.
            prtLineX = (pWidth - Convert.ToInt16(ev.Graphics.MeasureString(wupinType, prtTextFont).Width)) / 2;
            if (prtLineX < 0)
                prtLineX = 0;
            ev.Graphics.DrawString(wupinType, prtTextFont, Brushes.Black, prtLineX, prtLineY);
            prtLineY += rowOfUpDistance + prtTextFont.Height + rowOfDownDistance;

            // Label rows start at x 3 with an extra 5 units below the title, matching the storage
            // slip.
            prtLineX = 3;
            prtLineY += 5;
            ev.Graphics.DrawString("包 厢 号：" + areaname, prtwupinFont, Brushes.Black, prtLineX, prtLineY);
            prtLineY += rowOfUpDistance + prtwupinFont.Height + rowOfDownDistance;

            ev.Graphics.DrawString("顾客姓名：" + membername, prtwupinFont, Brushes.Black, prtLineX, prtLineY);
            prtLineY += rowOfUpDistance + prtwupinFont.Height + rowOfDownDistance;

            ev.Graphics.DrawString("联系电话：" + membercode, prtwupinFont, Brushes.Black, prtLineX, prtLineY);
            prtLineY += rowOfUpDistance + prtwupinFont.Height + rowOfDownDistance;

            ev.Graphics.DrawString("取酒名称：" + wupinname, prtwupinFont, Brushes.Black, prtLineX, prtLineY);
            prtLineY += rowOfUpDistance + prtwupinFont.Height + rowOfDownDistance;


            ev.Graphics.DrawString("取酒数量：" + numberInto, prtwupinFont, Brushes.Black, prtLineX, prtLineY);
            prtLineY += rowOfUpDistance + prtwupinFont.Height + rowOfDownDistance;


            ev.Graphics.DrawString("经 手 人：" + personname, prtwupinFont, Brushes.Black, prtLineX, prtLineY);
            prtLineY += rowOfUpDistance + prtwupinFont.Height + rowOfDownDistance;


            ev.Graphics.DrawString("库 管 员：" + loginname2, prtwupinFont, Brushes.Black, prtLineX, prtLineY);
            prtLineY += rowOfUpDistance + prtwupinFont.Height + rowOfDownDistance;

            ev.Graphics.DrawString("操 作 员：" + loginname, prtwupinFont, Brushes.Black, prtLineX, prtLineY);
            prtLineY += rowOfUpDistance + prtwupinFont.Height + rowOfDownDistance;


            ev.Graphics.DrawString("取酒日期：" + adddate, prtwupinFont, Brushes.Black, prtLineX, prtLineY);
            prtLineY += rowOfUpDistance + prtwupinFont.Height + rowOfDownDistance;

            if (memo != "")
            {
                // Optional memo wraps inside a rectangle from x 3 to the page's right edge, as on
                // the storage slip.
                rec = new RectangleF(prtLineX, prtLineY, pewwidth - prtLineX, prtLineY + (prtwupinFont.Height * 2));
                ev.Graphics.DrawString("备注：" + memo, prtwupinFont, Brushes.Black, rec);
            }
        }


        /******************************************************************
        * 功能：取酒凭条打印
        * 参数：sender：触发对象，PrintPageEventArgs ev ：打印参数
       *********************************************************************/
        private void Document_PrintWupin2(object sender, PrintPageEventArgs ev)
        {
            // Two-column withdrawal slip: labels at Left, values at Left + leftWidth, framed by
            // dashed separator lines.
            rowOfDownDistance = 0;
            rowOfUpDistance = 5;
            int prtLineY = 0, prtLineX = left;
            prtLineY = 10;
            // Sets the shared value-column offset to 90; with Left at 0 every value starts at x
            // 90.
            leftWidth=90;

            RectangleF rec;
            int pewwidth = pWidth;

            Pen pen1 = new Pen(Brushes.Black, 1);
            // Dash pattern lengths are multiples of the pen width, so with width 1 each dash is 5
            // units long and each gap 1 unit.
            float[] dashValues = { 5, 1 };
            pen1.DashPattern = dashValues;

            string storename = printedInfo["store_name"].ToString();
            string areaname = printedInfo["wupinorder_areaname"].ToString();
            string memo = printedInfo["wupinorder_memo"].ToString();
            string wupinname = printedInfo["wupin_name"].ToString();
            string housename = printedInfo["house_name"].ToString();
            string membername = printedInfo["member_name"].ToString();
            string membercode = printedInfo["member_code"].ToString();
            string personname = printedInfo["person_name"].ToString();
            string loginname = printedInfo["login_name"].ToString();
            string loginname2 = printedInfo["login_name2"].ToString();
            string adddate = Convert.ToDateTime(printedInfo["wupinorder_adddate"]).ToString("yyyy-MM-dd HH:mm:ss");
            string numberOut = Convert.ToDecimal(printedInfo["wupinorder_numberout"]).ToString("G0");
            string numberjie = Convert.ToDecimal(printedInfo["wupinorder_numberjie"]).ToString("G0");

            // Title is centred with the title font and, unlike the other layouts, is not clamped
            // to 0.
            prtLineX = (pWidth - Convert.ToInt16(ev.Graphics.MeasureString("取酒凭条", prtTitleFont).Width)) / 2;
            ev.Graphics.DrawString("取酒凭条", prtTitleFont, Brushes.Black, prtLineX, prtLineY);
            prtLineY += rowOfUpDistance + prtTitleFont.Height + rowOfDownDistance;


            // Separator runs from the Left offset to the right page edge.
            ev.Graphics.DrawLine(pen1, left, prtLineY, pWidth, prtLineY);
            // After a line Y moves only by the two gaps, 5 units here, since a line has no font
            // height.
            prtLineY += rowOfUpDistance + rowOfDownDistance;
            prtLineX = left;
            ev.Graphics.DrawString("取酒门店:", prtTextFont2, Brushes.Black, prtLineX, prtLineY); 
            // Each row draws its label at Left, then shifts X by leftWidth for the value; values
            // are not wrapped, so a long value can run past the right edge.
            prtLineX += leftWidth;
            ev.Graphics.DrawString(storename, prtTextFont2, Brushes.Black, prtLineX, prtLineY);
            prtLineY += rowOfUpDistance + prtTextFont2.Height + rowOfDownDistance;

            prtLineX = left;
            ev.Graphics.DrawString("包 厢 号:", prtTextFont2, Brushes.Black, prtLineX, prtLineY);
            prtLineX += leftWidth;
            ev.Graphics.DrawString(areaname, prtTextFont2, Brushes.Black, prtLineX, prtLineY);
            prtLineY += rowOfUpDistance + prtTextFont2.Height + rowOfDownDistance;

            prtLineX = left;
            ev.Graphics.DrawString("顾客姓名:", prtTextFont2, Brushes.Black, prtLineX, prtLineY);
            prtLineX += leftWidth;
            ev.Graphics.DrawString(membername, prtTextFont2, Brushes.Black, prtLineX, prtLineY);
            prtLineY += rowOfUpDistance + prtTextFont2.Height + rowOfDownDistance;

            prtLineX = left;
            ev.Graphics.DrawString("手 机 号:", prtTextFont2, Brushes.Black, prtLineX, prtLineY);
            prtLineX += leftWidth;
            ev.Graphics.DrawString(membercode, prtTextFont2, Brushes.Black, prtLineX, prtLineY);
            prtLineY += rowOfUpDistance + prtTextFont2.Height + rowOfDownDistance;

            prtLineX = left;
            ev.Graphics.DrawString("取酒名称:", prtTextFont2, Brushes.Black, prtLineX, prtLineY);
            prtLineX += leftWidth;
            ev.Graphics.DrawString( wupinname, prtTextFont2, Brushes.Black, prtLineX, prtLineY);
            prtLineY += rowOfUpDistance + prtTextFont2.Height + rowOfDownDistance;

            prtLineX = left;
            ev.Graphics.DrawString("取酒数量:", prtTextFont2, Brushes.Black, prtLineX, prtLineY);
            prtLineX += leftWidth;
            ev.Graphics.DrawString(numberOut, prtTextFont2, Brushes.Black, prtLineX, prtLineY);
            prtLineY += rowOfUpDistance + prtTextFont2.Height + rowOfDownDistance;

            prtLineX = left;
            ev.Graphics.DrawString("结    余:", prtTextFont2, Brushes.Black, prtLineX, prtLineY);
            prtLineX += leftWidth;
            ev.Graphics.DrawString(numberjie, prtTextFont2, Brushes.Black, prtLineX, prtLineY);
            prtLineY += rowOfUpDistance + prtTextFont2.Height + rowOfDownDistance;

            prtLineX = left;
            ev.Graphics.DrawString("经 手 人:", prtTextFont2, Brushes.Black, prtLineX, prtLineY);
            prtLineX += leftWidth;
            ev.Graphics.DrawString(personname, prtTextFont2, Brushes.Black, prtLineX, prtLineY);
            prtLineY += rowOfUpDistance + prtTextFont2.Height + rowOfDownDistance;

            prtLineX = left;
            ev.Graphics.DrawString("库 管 员:", prtTextFont2, Brushes.Black, prtLineX, prtLineY);
            prtLineX += leftWidth;
            ev.Graphics.DrawString(loginname2, prtTextFont2, Brushes.Black, prtLineX, prtLineY);
            prtLineY += rowOfUpDistance + prtTextFont2.Height + rowOfDownDistance;

            prtLineX = left;
            ev.Graphics.DrawString("操 作 员:", prtTextFont2, Brushes.Black, prtLineX, prtLineY);
            prtLineX += leftWidth;
            ev.Graphics.DrawString(loginname, prtTextFont2, Brushes.Black, prtLineX, prtLineY);
            prtLineY += rowOfUpDistance + prtTextFont2.Height + rowOfDownDistance;

            prtLineX = left;
            ev.Graphics.DrawString("取酒日期:", prtTextFont2, Brushes.Black, prtLineX, prtLineY);
            prtLineX += leftWidth;
            ev.Graphics.DrawString(adddate, prtTextFont2, Brushes.Black, prtLineX, prtLineY);
            prtLineY += rowOfUpDistance + prtTextFont2.Height + rowOfDownDistance;


            // Memo row appears only when the memo is non-empty, and then shifts every later row
            // down by one row height.
            if (memo != "")
            {
                prtLineX = left;
                ev.Graphics.DrawString("备    注:", prtTextFont2, Brushes.Black, prtLineX, prtLineY);
                prtLineX += leftWidth;
                ev.Graphics.DrawString(memo, prtTextFont2, Brushes.Black, prtLineX, prtLineY);
                prtLineY += rowOfUpDistance + prtTextFont2.Height + rowOfDownDistance;
            }

            prtLineX = left;
            ev.Graphics.DrawString("打印时间:", prtTextFont2, Brushes.Black, prtLineX, prtLineY);
            prtLineX += leftWidth;
            // Print time is taken from the local clock when the page is drawn, so a preview and
            // its printed copy can show different times.
            ev.Graphics.DrawString(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), prtTextFont2, Brushes.Black, prtLineX, prtLineY);
            prtLineY += rowOfUpDistance + prtTextFont2.Height + rowOfDownDistance;

            // Closing separator under the data rows, above the signature area.
            ev.Graphics.DrawLine(pen1, left, prtLineY, pWidth, prtLineY);
            prtLineY += rowOfUpDistance + rowOfDownDistance;

            prtLineX = left;
            ev.Graphics.DrawString("签    字:", prtTextFont2, Brushes.Black, prtLineX, prtLineY);
            prtLineY += rowOfUpDistance + prtTextFont2.Height + rowOfDownDistance;

            // Extra 15 units of blank space for the signature, then a final dashed line marks
            // where to sign.
            prtLineY += 15;
            ev.Graphics.DrawLine(pen1, left, prtLineY, pWidth, prtLineY);
            prtLineY += rowOfUpDistance + rowOfDownDistance;
        }


 
    }
}
