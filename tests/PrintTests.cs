/*
 * Checks the printing path. PrintService.PrintType builds ticket bytes, which must contain the GBK
 * bytes of an expected text. PrintHelp.Print then sends them over TCP to a NetPrinter on loopback,
 * which must receive all copies as one job. Other tests cover a closed port, one new PDF from the
 * default system queue, GBK-width padding, and Code128 bars read back from pixels.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Print;
using Stubs;
using Xunit;

namespace Tests
{
    public class PrintTests
    {
        /// <summary>
        /// Builds the order record that the ticket types read. The comma-listed keys get empty
        /// strings, so they are present but blank; the rest hold sample text, dates and integer
        /// counts.
        /// </summary>
        static Dictionary<string, object> Ticket()
        {
            var info = new Dictionary<string, object>();
            foreach (string k in "cygoods_areaparent,cygoods_sizename,cygoods_pkgname,cygoods_method,cygoods_memo,wupinorder_memo,house_name".Split(','))
                info[k] = "";
            info["gongxu_name"] = "热菜"; info["cygoods_areaname"] = "A08"; info["cygoods_areaname2"] = "A08";
            info["cygoods_adddate"] = "2024-10-01 12:30:00"; info["cygoods_renshu"] = 4; info["cygoods_serveway"] = 0;
            info["cygoods_goodsname"] = "宫保鸡丁"; info["cygongxu_numbetrue"] = 2; info["cygoods_unitname"] = "份";
            info["person_name"] = "张三"; info["store_name"] = "示例门店"; info["wupinorder_areaname"] = "V1";
            info["wupin_name"] = "红酒"; info["member_name"] = "李四"; info["member_code"] = "13800138000";
            info["login_name"] = "王五"; info["login_name2"] = "赵六"; info["wupinorder_adddate"] = "2024-10-01 12:30:00";
            info["wupinorder_numberout"] = 1; info["wupinorder_numberjie"] = 2;
            return info;
        }

        [Theory]
        [InlineData("1", "宫保鸡丁")]
        [InlineData("2", "起菜单")]
        [InlineData("3", "宫保鸡丁")]
        [InlineData("wupin2", "红酒")]
        public void PrintType_Ticket_ArrivesAtPrinterByteForByte_TimesCopies(string type, string text)
        {
            var item = new Dictionary<string, object> { { "print_iscode", "1" } };
            byte[] ticket = PrintService.PrintType(type, Ticket(), item, "00001234", "");
            byte[] gbk = Encoding.GetEncoding("gbk").GetBytes(text);
            // Joining both arrays as comma-separated numbers lets a plain string Contains find the
            // GBK byte run inside the ticket.
            Assert.Contains(string.Join(",", gbk), string.Join(",", ticket));
            using (var printer = new NetPrinter())
            {
                Assert.True(PrintHelp.Print("127.0.0.1", printer.Port, 2, ticket));
                // A copy count of 2 means the ticket arrives twice, back to back, in one job.
                Assert.Equal(ticket.Concat(ticket).ToArray(), printer.NextJob());
            }
        }

        [Fact]
        public void Print_UnreachablePrinter_ReturnsFalse()
        {
            // Port 0 lets the OS pick a free port. Stopping the listener at once leaves that port
            // closed, so the connection fails and Print must return false.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            Assert.False(PrintHelp.Print("127.0.0.1", port, 1, PrintService.PrintTest()));
        }

        [Fact]
        public void PrintFunction_KdsOne_ToDefaultSystemPrinter_MakesPdf()
        {
            // 系统打印机: CUPS 的 cups-pdf 队列 (默认打印机), 输出到 ~/PDF
            string dir = Path.Combine(Environment.GetEnvironmentVariable("HOME"), "PDF");
            int before = Directory.Exists(dir) ? Directory.GetFiles(dir, "*.pdf").Length : 0;
            var pf = new PrintFunction { printName = Cprinter.DefaultPrinter };
            Assert.True(pf.PrintDataTable("kdsone", Ticket(), "00001234", 2));
            // Polls up to 100 times at 200 ms, about 20 seconds, until the folder holds more PDFs
            // than were counted before.
            for (int i = 0; i < 100 && (!Directory.Exists(dir) || Directory.GetFiles(dir, "*.pdf").Length == before); i++)
                System.Threading.Thread.Sleep(200);
            Assert.Equal(before + 1, Directory.GetFiles(dir, "*.pdf").Length);
        }

        [Fact]
        public void KitchenTicket_GoodsLineAlignsQuantityUnderHeader()
        {
            // 2 倍字宽的品名补到 20 列, 数量落在表头 "数量" 的第 40 列下
            Assert.Equal(20, Encoding.GetEncoding("gbk").GetByteCount(PrintHelp.getFixedWidthString("宫保鸡丁", 10)));
            Assert.Equal(20, Encoding.GetEncoding("gbk").GetByteCount(PrintHelp.getFixedWidthString("[大]宫保鸡丁", 11)));
        }

        [Fact]
        public void Code128_EncodesKnownCode()
        {
            // "1234" 以 Code128C: 起始C, 12, 34, 校验 82, 终止
            string expected = "11010011100" + "10110011100" + "10001011000" + "10010011110" + "1100011101011";
            var code = new Code128 { ValueFont = null };
            using (var g = Graphics.FromImage(new Bitmap(1, 1)))
            using (Bitmap bmp = code.GetCodeImage("1234", Code128.Encode.Code128C, g))
            {
                var bits = new StringBuilder();
                // Stepping x by Magnify samples one pixel per module in row 0; a red value below
                // 128 is a bar, read as '1'.
                for (int x = 0; x < bmp.Width; x += code.Magnify)
                    bits.Append(bmp.GetPixel(x, 0).R < 128 ? '1' : '0');
                Assert.Equal(expected, bits.ToString());
            }
            // Code128C encodes digit pairs, so an odd digit count such as "123" must throw.
            Assert.Throws<ArgumentException>(() => code.GetCodeImage("123", Code128.Encode.Code128C, null));
        }
    }
}
