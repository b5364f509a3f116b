/*
 * Draws Code 128 barcodes as bitmaps. GetEncodeString turns the value into symbol values (start,
 * data, checksum, stop) and joins each symbol's module widths from patterns. GetCodeImage sums
 * those widths times Magnify for the image width, paints every even-indexed width as a black bar,
 * and can write the value centred underneath. The caller's Graphics is used only to measure that
 * text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;

namespace Print
{
    /// <summary>
    /// Code128 条码图片
    /// </summary>
    public class Code128
    {
        /// <summary>
        /// 编码方式 (字符集)
        /// </summary>
        public enum Encode
        {
            Code128A,
            Code128B,
            Code128C
        }

        /// <summary>
        /// 条码高度 (像素, 不含文字)
        /// </summary>
        public int Height = 40;

        /// <summary>
        /// 每个模块的宽度 (像素)
        /// </summary>
        public int Magnify = 2;

        /// <summary>
        /// 条码下方的文字字体, 为 null 时不显示
        /// </summary>
        public Font ValueFont = new Font("Arial", 8);

        // 0~106 各符号的条空宽度 (条空相间, 首个为条)
        static readonly string[] patterns = {
            "212222","222122","222221","121223","121322","131222","122213","122312","132212","221213",
            "221312","231212","112232","122132","122231","113222","123122","123221","223211","221132",
            "221231","213212","223112","312131","311222","321122","321221","312212","322112","322211",
            "212123","212321","232121","111323","131123","131321","112313","132113","132311","211313",
            "231113","231311","112133","112331","132131","113123","113321","133121","313121","211331",
            "231131","213113","213311","213131","311123","311321","331121","312113","312311","332111",
            "314111","221411","431111","111224","111422","121124","121421","141122","141221","112214",
            "112412","122114","122411","142112","142211","241211","221114","413111","241112","134111",
            "111242","121142","121241","114212","124112","124211","411212","421112","421211","212141",
            "214121","412121","111143","111341","131141","114113","114311","411113","411311","113141",
            "114131","311141","411131","211412","211214","211232","2331112" };

        /// <summary>
        /// 编码为条空宽度串 (起始符、数据、校验符、终止符)
        /// </summary>
        private static string GetEncodeString(string value, Encode type)
        {
            List<int> codes = new List<int>();
            // The start symbols 103, 104 and 105 follow the enum order A, B, C, so adding the enum
            // value selects the right one.
            codes.Add(103 + (int)type);//起始符 A/B/C
            if (type == Encode.Code128C)
            {
                // An empty string passes this check and encodes as just start, checksum and stop.
                if (value.Length % 2 != 0 || !System.Text.RegularExpressions.Regex.IsMatch(value, "^[0-9]*$"))
                    throw new ArgumentException("Code128C 只能编码偶数位数字: " + value);
                // Each symbol carries two digits; for example, "0599" gives the values 5 and 99.
                for (int i = 0; i < value.Length; i += 2)
                    codes.Add(Convert.ToInt32(value.Substring(i, 2)));
            }
            else
            {
                foreach (char c in value)
                {
                    // In set A, control characters 0–31 map to 64–95 and characters 32–95 map to
                    // 0–63. Set B maps 32–127 to 0–95. For example, 'A' (65) becomes 33 in both
                    // sets.
                    if (type == Encode.Code128A && c >= 0 && c < 32)
                        codes.Add(c + 64);
                    else if (c >= 32 && c <= (type == Encode.Code128A ? 95 : 127))
                        codes.Add(c - 32);
                    else
                        throw new ArgumentException(type + " 不能编码字符: " + c);
                }
            }
            // The checksum is the start value plus each later symbol times its position, mod 103.
            // For Code128C "12": 105 + 12×1 = 117, and 117 % 103 = 14.
            int check = codes[0];
            for (int i = 1; i < codes.Count; i++)
                check += codes[i] * i;
            codes.Add(check % 103);//校验符
            codes.Add(106);//终止符
            StringBuilder sb = new StringBuilder();
            foreach (int code in codes)
                sb.Append(patterns[code]);
            return sb.ToString();
        }

        /// <summary>
        /// 生成条码图片, g 用于量取文字大小
        /// </summary>
        public Bitmap GetCodeImage(string value, Encode type, Graphics g)
        {
            string encode = GetEncodeString(value, type);
            int width = 0;
            foreach (char c in encode)
                width += (c - '0') * Magnify;
            int textHeight = 0;
            if (ValueFont != null)
                textHeight = (int)Math.Ceiling(g.MeasureString(value, ValueFont).Height);
            Bitmap bitmap = new Bitmap(width, Height + textHeight);
            using (Graphics bg = Graphics.FromImage(bitmap))
            {
                bg.Clear(Color.White);
                int x = 0;
                for (int i = 0; i < encode.Length; i++)
                {
                    int w = (encode[i] - '0') * Magnify;
                    if (i % 2 == 0)
                        bg.FillRectangle(Brushes.Black, x, 0, w, Height);
                    x += w;
                }
                if (ValueFont != null)
                {
                    float textWidth = g.MeasureString(value, ValueFont).Width;
                    bg.DrawString(value, ValueFont, Brushes.Black, (width - textWidth) / 2, Height);
                }
            }
            return bitmap;
        }
    }
}
