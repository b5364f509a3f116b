using System;
using System.Security.Cryptography;
using System.Text;

namespace BLL
{
    /// <summary>
    /// 密码摘要
    /// </summary>
    public static class AES
    {
        /// <summary>
        /// 加盐 SHA256 摘要, Base64 (44 位, 存入 varchar(50) 的密码字段)
        /// </summary>
        public static string SHA258(string str, string salt)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(str + salt)));
            }
        }
    }
}
