using System;
using System.Collections;
using System.Text;

namespace Print
{
    /// <summary>
    /// ESC/POS 指令拼装 (二维码)
    /// </summary>
    public class EscCommand
    {
        private ArrayList command = new ArrayList();

        private void add(params byte[] data)
        {
            foreach (byte b in data)
                command.Add(b);
        }

        /// <summary>
        /// 二维码纠错等级 GS ( k 3 0 49 69 n, n=48~51 (L/M/Q/H)
        /// </summary>
        public void addSelectErrorCorrectionLevelForQRCode(byte n)
        {
            add(0x1D, 0x28, 0x6B, 3, 0, 49, 69, n);
        }

        /// <summary>
        /// 二维码模块大小 GS ( k 3 0 49 67 n (点)
        /// </summary>
        public void addSelectSizeOfModuleForQRCode(byte n)
        {
            add(0x1D, 0x28, 0x6B, 3, 0, 49, 67, n);
        }

        /// <summary>
        /// 存入二维码数据 GS ( k pL pH 49 80 48 d1...dk
        /// </summary>
        public void addStoreQRCodeData(string content)
        {
            byte[] data = Encoding.GetEncoding("gbk").GetBytes(content);
            int len = data.Length + 3;
            add(0x1D, 0x28, 0x6B, (byte)(len % 256), (byte)(len / 256), 49, 80, 48);
            add(data);
        }

        /// <summary>
        /// 打印存入的二维码 GS ( k 3 0 49 81 48
        /// </summary>
        public void addPrintQRCode()
        {
            add(0x1D, 0x28, 0x6B, 3, 0, 49, 81, 48);
        }

        /// <summary>
        /// 取已拼装的指令 (每项一个 byte)
        /// </summary>
        public ArrayList getCommand()
        {
            return command;
        }

        /// <summary>
        /// 转为 byte 数组
        /// </summary>
        public static byte[] toPrimitive(byte[] data)
        {
            byte[] result = new byte[data.Length];
            Array.Copy(data, result, data.Length);
            return result;
        }
    }
}
