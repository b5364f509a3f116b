/*
 * Unit tests for standalone BLL helpers, without a database: lunar calendar conversion, pinyin
 * initials, AES payload decryption, and the where clause KdsBLL builds for print definitions.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using BLL;
using Xunit;

namespace Tests
{
    public class BllTests
    {
        [Fact]
        public void ChinaDate_SolarDateToLunar_LeapMonthAndNames()
        {
            // 2024-02-10 春节 = 农历 2024 正月初一; 2023-09-29 中秋 = 八月十五
            Assert.Equal(new DateTime(2024, 1, 1), ChinaDate.GetSunYearDate(new DateTime(2024, 2, 10)));
            Assert.Equal("正月初一", ChinaDate.GetMonth(new DateTime(2024, 2, 10)) + ChinaDate.GetDay(new DateTime(2024, 2, 10)));
            Assert.Equal("八月十五", ChinaDate.GetMonth(new DateTime(2023, 9, 29)) + ChinaDate.GetDay(new DateTime(2023, 9, 29)));
            // 2023 闰二月 (2023-03-22 起), 其后三月 (2023-04-20 起)
            Assert.Equal("闰二月", ChinaDate.GetMonth(new DateTime(2023, 4, 1)));
            // A leap month keeps its plain number, so a day in leap month two comes back as month
            // 2, day 11, and the following month as 3.
            Assert.Equal(new DateTime(2023, 2, 11), ChinaDate.GetSunYearDate(new DateTime(2023, 4, 1)));
            Assert.Equal(new DateTime(2023, 3, 1), ChinaDate.GetSunYearDate(new DateTime(2023, 4, 20)));
        }

        [Fact]
        public void PinYinHelp_FirstLetters()
        {
            // Each Chinese character becomes its uppercase pinyin initial; latin letters are
            // uppercased and digits kept.
            Assert.Equal("GBJD", PinYinHelp.GetFirstLetterOfChinese("宫保鸡丁"));
            Assert.Equal("AQ1H", PinYinHelp.GetFirstLetterOfChinese("a区1号"));
        }

        [Fact]
        public void WeChatAppDecrypt_PayloadComesBack()
        {
            // Fixed Random seeds give the same key and IV on every run.
            byte[] key = new byte[16], iv = new byte[16];
            new Random(7).NextBytes(key);
            new Random(8).NextBytes(iv);
            byte[] plain = Encoding.UTF8.GetBytes("{\"purePhoneNumber\":\"13800138000\"}");
            string data;
            using (Aes aes = Aes.Create())
            {
                // Encrypts with the Aes defaults, CBC with PKCS7 padding, so Decrypt must use the
                // same mode for the JSON to come back.
                data = Convert.ToBase64String(aes.CreateEncryptor(key, iv).TransformFinalBlock(plain, 0, plain.Length));
            }
            var dec = new WeChatAppDecrypt("appid", "secret");
            // Arguments are base64 data, IV and key in that order; the result maps JSON field
            // names to values.
            Assert.Equal("13800138000", dec.Decrypt(data, Convert.ToBase64String(iv), Convert.ToBase64String(key))["purePhoneNumber"]);
            Assert.Empty(dec.Decrypt(data, Convert.ToBase64String(iv), Convert.ToBase64String(new byte[16])));
        }

        [Fact]
        public void KdsBLL_PrintDWhere_DropsUnsafeKeyfield()
        {
            var where = new Dictionary<string, object> { { "printd_company", 3 }, { "keyword", "热菜" }, { "keyfield", "printd_name" } };
            // Known keys become parameterised conditions, and keyword with keyfield becomes a
            // charindex match on that column.
            Assert.Equal("where printd_company=@printd_company and charindex(@keyword,printd_name)>0", KdsBLL.PrintDWhere(where).where);
            where["keyfield"] = "printd_name)>0;drop table db_printd--";
            // A keyfield that is not a plain column name is ignored, dropping the keyword
            // condition and leaving only the company filter.
            Assert.Equal("where printd_company=@printd_company", KdsBLL.PrintDWhere(where).where);
        }
    }
}
