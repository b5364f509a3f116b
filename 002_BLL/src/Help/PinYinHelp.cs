using System.Text;

namespace BLL
{
    /// <summary>
    /// 拼音首字母 (名称的拼音检索)
    /// </summary>
    public static class PinYinHelp
    {
        // GB2312 一级汉字按拼音排列: 每个声母的第一个字的编码 (啊 芭 擦 搭 蛾 发 噶 哈 击 喀 垃 妈 拿 哦 啪 期 然 撒 塌 挖 昔 压 匝)
        private static readonly int[] starts = { 0xB0A1, 0xB0C5, 0xB2C1, 0xB4EE, 0xB6EA, 0xB7A2, 0xB8C1, 0xB9FE, 0xBBF7, 0xBFA6, 0xC0AC, 0xC2E8,
            0xC4C3, 0xC5B6, 0xC5BE, 0xC6DA, 0xC8BB, 0xC8F6, 0xCBFA, 0xCDDA, 0xCEF4, 0xD1B9, 0xD4D1 };
        private const string letters = "ABCDEFGHJKLMNOPQRSTWXYZ";
        private const int end = 0xD7F9;

        /// <summary>
        /// 每个汉字取拼音首字母 (大写), 字母数字原样 (大写), 其他字符略去
        /// </summary>
        public static string GetFirstLetterOfChinese(string str)
        {
            Encoding gb = Encoding.GetEncoding("GB2312");
            StringBuilder sb = new StringBuilder();
            foreach (char c in str)
            {
                if (c < 128)
                {
                    if (char.IsLetterOrDigit(c)) sb.Append(char.ToUpper(c));
                    continue;
                }
                byte[] b = gb.GetBytes(c.ToString());
                if (b.Length < 2) continue;
                int code = b[0] * 256 + b[1];
                if (code < starts[0] || code > end) continue;
                int i = starts.Length - 1;
                while (code < starts[i]) i--;
                sb.Append(letters[i]);
            }
            return sb.ToString();
        }
    }
}
