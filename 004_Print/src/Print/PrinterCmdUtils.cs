using System;

namespace Print
{
    /// <summary>
    /// ESC/POS 打印机指令
    /// </summary>
    public class PrinterCmdUtils
    {
        const byte ESC = 0x1B, GS = 0x1D, LF = 0x0A;

        /// <summary>
        /// 初始化打印机 ESC @
        /// </summary>
        public static byte[] init_printer()
        {
            return new byte[] { ESC, 0x40 };
        }

        /// <summary>
        /// 换行, 走 lineNum 行
        /// </summary>
        public static byte[] nextLine(int lineNum)
        {
            byte[] result = new byte[lineNum];
            for (int i = 0; i < lineNum; i++)
                result[i] = LF;
            return result;
        }

        /// <summary>
        /// 左对齐 ESC a 0
        /// </summary>
        public static byte[] alignLeft()
        {
            return new byte[] { ESC, 0x61, 0 };
        }

        /// <summary>
        /// 居中 ESC a 1
        /// </summary>
        public static byte[] alignCenter()
        {
            return new byte[] { ESC, 0x61, 1 };
        }

        /// <summary>
        /// 右对齐 ESC a 2
        /// </summary>
        public static byte[] alignRight()
        {
            return new byte[] { ESC, 0x61, 2 };
        }

        /// <summary>
        /// 字体大小 GS ! n, num 为宽高倍数 (1-8)
        /// </summary>
        public static byte[] fontSizeSetBig(int num)
        {
            int n = Math.Max(1, Math.Min(8, num)) - 1;
            return new byte[] { GS, 0x21, (byte)((n << 4) | n) };
        }

        /// <summary>
        /// 进纸并半切 GS V 66 0
        /// </summary>
        public static byte[] feedPaperCutPartial()
        {
            return new byte[] { GS, 0x56, 66, 0 };
        }

        /// <summary>
        /// 条码高度 GS h n (点)
        /// </summary>
        public static byte[] codeheight(int height)
        {
            return new byte[] { GS, 0x68, (byte)height };
        }

        /// <summary>
        /// 打印 CODE128 条码 GS k 73, 后接字节数、字符集和内容
        /// </summary>
        public static byte[] code128()
        {
            return new byte[] { GS, 0x6B, 73 };
        }

        /// <summary>
        /// 条码数据字节数 (含字符集选择的 2 字节)
        /// </summary>
        public static byte[] codestrnum(byte num)
        {
            return new byte[] { num };
        }

        /// <summary>
        /// 选 CODE128 字符集 B: {B
        /// </summary>
        public static byte[] codecodeb()
        {
            return new byte[] { 0x7B, 0x42 };
        }

        /// <summary>
        /// 合并多段数据
        /// </summary>
        public static byte[] byteMerger(byte[][] byteList)
        {
            int length = 0;
            foreach (byte[] b in byteList)
                length += b.Length;
            byte[] result = new byte[length];
            int index = 0;
            foreach (byte[] b in byteList)
            {
                Array.Copy(b, 0, result, index, b.Length);
                index += b.Length;
            }
            return result;
        }
    }
}
