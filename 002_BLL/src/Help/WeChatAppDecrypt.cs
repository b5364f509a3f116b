/*
 * Decrypts a mini-program payload with AES-CBC, using the session key and IV, then parses the
 * UTF-8 JSON plaintext into a dictionary. Any failure in Base64 decoding, decryption or parsing
 * yields an empty dictionary instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace BLL
{
    /// <summary>
    /// 小程序加密数据解密 (如手机号): AES-128-CBC, PKCS7, 密钥为 session_key, 三者皆 Base64
    /// </summary>
    public class WeChatAppDecrypt
    {
        private readonly string appid;
        private readonly string secret;

        public WeChatAppDecrypt(string appid, string secret)
        {
            this.appid = appid;
            this.secret = secret;
        }

        /// <summary>
        /// 解密为字典, 数据不对时为空字典
        /// </summary>
        public Dictionary<string, object> Decrypt(string encryptedData, string iv, string sessionKey)
        {
            try
            {
                using (Aes aes = Aes.Create())
                {
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;
                    // The key size follows the decoded session key's length, so a 16-byte key
                    // gives AES-128.
                    aes.Key = Convert.FromBase64String(sessionKey);
                    aes.IV = Convert.FromBase64String(iv);
                    byte[] data = Convert.FromBase64String(encryptedData);
                    byte[] plain = aes.CreateDecryptor().TransformFinalBlock(data, 0, data.Length);
                    // A JSON "null" plaintext deserializes to null, and that is replaced too, so
                    // callers never receive null.
                    return JsonConvert.DeserializeObject<Dictionary<string, object>>(Encoding.UTF8.GetString(plain)) ?? new Dictionary<string, object>();
                }
            }
            catch (Exception)
            {
                return new Dictionary<string, object>();
            }
        }
    }
}
