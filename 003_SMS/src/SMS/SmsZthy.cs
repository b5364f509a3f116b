/*
 * Sends SMS messages and manages message signatures through a JSON-over-HTTPS service. Each public
 * method reads the current UTC time as whole seconds since the Unix epoch and builds a per-request
 * password as md5hex(md5hex(password) + seconds). It then posts a payload of username, that
 * password, tKey and request fields through Post and returns either the raw response or the
 * extracted msgId. Any exception is written to Log.WriteSysLog and turned into an empty string, so
 * callers see "" both for failures and for responses without a msgId.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using CyriFen;

namespace Sms
{
    enum EBodyType : uint
    {        
        EType_XML = 0,
        EType_JSON = 1
    };

    /// <summary>
    /// Stateless static helper: every call rebuilds its timestamp and hashed password, so calls may
    /// run in any order.
    /// </summary>
    public class SmsZthy
    {
        /// <summary>
        /// Account used by SmsSend and SmsGroupSend.
        /// </summary>
        const string Username  = "YOUR_USERNAME";
        const string MyPasswd  = "YOUR_PASSWORD";

        /// <summary>
        /// Account used by SignSend, SignSearch and SmsYuDingSend; a change here does not affect
        /// the other two send methods.
        /// </summary>
        const string Username2 = "YOUR_USERNAME_2";
        const string MyPasswd2 = "YOUR_PASSWORD_2";

        // 接口地址: 配置 SmsZthyHost 可指向他处, 默认服务商地址
        static readonly string host   = System.Configuration.ConfigurationManager.AppSettings["SmsZthyHost"] ?? "https://api-shss.zthysms.com";
        /// <summary>
        /// Target of all three send methods; the signature methods instead append their own paths
        /// to host.
        /// </summary>
        static readonly string url    = host + "/v2/sendSms";
        static readonly string urlTp  = host + "/v2/sendSmsTp";


        /// <summary>
        /// Registers signatures and returns the service's raw response text, or "" on any
        /// exception; an empty companySignList still posts an empty signatureList.
        /// </summary>
        public static string SignSend(List<string> companySignList)
        {
            try
            {
                // UTC时间戳
                DateTime startTime   = DateTime.Now;
                DateTime stampTime   = startTime.ToUniversalTime();
                // 621355968000000000 is the tick count of the Unix epoch, and there are 10,000,000
                // ticks per second, so epoch ticks plus 25,000,000 give 2; integer division drops
                // the partial second.
                long     timestamp   = (stampTime.Ticks - 621355968000000000) / 10000000;
                // Double MD5: the password is hashed, the decimal seconds are appended to that
                // 32-char hex string, and the result is hashed again, so the value changes every
                // second.
                string   pwdstr      = SmsZthy.Encode(SmsZthy.Encode(MyPasswd2) + Convert.ToString(timestamp));

                List<Dictionary<string, string>> signatureList = new List<Dictionary<string, string>> { };
                // Each name is wrapped in 【】 both as the signature and inside a sample
                // verification-code text, so callers pass the bare name without brackets.
                foreach (string companySign in companySignList)
                {
                    signatureList.Add(new Dictionary<string, string>
                    {
                        { "signature", "【" + companySign + "】" },
                        { "contentExample", "【" + companySign + "】您的验证码是：12345。" }
                    });
                }


                // 组合提交参数
                Dictionary<string, object> payload = new Dictionary<string, object>();
                payload["username"]        = Username2;
                payload["password"]        = pwdstr;
                payload["signatureList"]   = signatureList;
                // tKey and pwdstr come from the same timestamp variable; reading the clock again
                // for either would let them disagree across a second boundary.
                payload["tKey"]            = timestamp;

                string responseString = Post(host + "/sms/v1/sign/report", payload, Username2, pwdstr);
                return responseString;
            }
            catch (Exception ex)
            { 
                // Logs the full exception text, including the stack trace, and hides the failure
                // behind an empty return value.
                Log.WriteSysLog(ex.ToString());
                return "";
            }
        }

        public static string SignSearch(string companySign)
        {
            try
            {
                // UTC时间戳
                DateTime startTime   = DateTime.Now;
                DateTime stampTime   = startTime.ToUniversalTime();
                long     timestamp   = (stampTime.Ticks - 621355968000000000) / 10000000;
                string   pwdstr      = SmsZthy.Encode(SmsZthy.Encode(MyPasswd2) + Convert.ToString(timestamp));

                // 组合提交参数                
                Dictionary<string, object> payload = new Dictionary<string, object>();
                payload["username"] = Username2;
                payload["password"] = pwdstr;
                // Queries one signature, bracketed the same way SignSend registered it, and
                // returns the raw response.
                payload["sign"] = "【" + companySign + "】";
                payload["tKey"] = timestamp;

                string responseString = Post(host + "/sms/v1/sign/query", payload, Username2, pwdstr);
                return responseString;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                return "";
            }
        }

        /// <summary>
        /// Prefixes the bracketed signature to msg and sends it to one number, returning the
        /// service's msgId or "".
        /// </summary>
        public static string SmsSend(string tel, string companySign, string msg)
        {
            try
            {
                // UTC时间戳
                DateTime startTime   = DateTime.Now;
                DateTime stampTime   = startTime.ToUniversalTime();
                long     timestamp   = (stampTime.Ticks - 621355968000000000) / 10000000;
                string   pwdstr      = SmsZthy.Encode(SmsZthy.Encode(MyPasswd) + Convert.ToString(timestamp));

                // 组合发送内容
                string   tempMsg     = "【" + companySign + "】" + msg;

                // 组合提交参数
                JObject payload  = new JObject();
                payload["username"] = Username;
                payload["password"] = pwdstr;
                payload["content"]  = tempMsg;
                payload["mobile"]   = tel;
                payload["tKey"]     = timestamp;

                string responseString = Post(url, payload, Username, pwdstr);
                string msgId = "";
                // A response that is not a JSON object fails here and is caught below; an object
                // without msgId yields "".
                Dictionary<string, object> retData = JsonConvert.DeserializeObject<Dictionary<string, object>>(responseString);
                if (retData.ContainsKey("msgId"))
                {
                    msgId = retData["msgId"].ToString();
                }
                return msgId;

            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                return "";
            }
        }

        /// <summary>
        /// Same flow as SmsSend but authenticated with the second account, so the message is billed
        /// to and visible under that account.
        /// </summary>
        public static string SmsYuDingSend(string tel, string companySign, string msg)
        {
            try
            {
                // UTC时间戳
                DateTime startTime   = DateTime.Now;
                DateTime stampTime   = startTime.ToUniversalTime();
                long     timestamp   = (stampTime.Ticks - 621355968000000000) / 10000000;
                string   pwdstr      = SmsZthy.Encode(SmsZthy.Encode(MyPasswd2) + Convert.ToString(timestamp));

                // 组合发送内容
                string   tempMsg     = "【" + companySign + "】" + msg;

                // 组合提交参数
                JObject payload  = new JObject();
                payload["username"] = Username2;
                payload["password"] = pwdstr;
                payload["content"]  = tempMsg;
                payload["mobile"]   = tel;
                payload["tKey"]     = timestamp;

                string responseString = Post(url, payload, Username2, pwdstr);
                string msgId = "";
                Dictionary<string, object> retData = JsonConvert.DeserializeObject<Dictionary<string, object>>(responseString);
                if (retData.ContainsKey("msgId"))
                {
                    msgId = retData["msgId"].ToString();
                }
                return msgId;

            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                return "";
            }
        }


        /// <summary>
        /// Sends one message to many numbers in a single request; the numbers travel as one
        /// comma-separated mobile field.
        /// </summary>
        public static string SmsGroupSend(List<string> telList, string companySign, string msg)
        {
            try
            {
                // 组合发送内容
                string tempTel = "";
                // Joins with commas and no trailing separator: ["a","b","c"] gives "a,b,c", one
                // item gives "a", and an empty list gives "", which is still posted.
                for (int i = 0; i < telList.Count; i++)
                {
                    if (i == 0)
                    {
                        tempTel = tempTel + telList[i];
                    }
                    else
                    {
                        tempTel = tempTel + "," + telList[i];
                    }
                }

                // UTC时间戳
                DateTime startTime = DateTime.Now;
                DateTime stampTime = startTime.ToUniversalTime();
                long timestamp = (stampTime.Ticks - 621355968000000000) / 10000000;
                string pwdstr = SmsZthy.Encode(SmsZthy.Encode(MyPasswd) + Convert.ToString(timestamp));

                // 组合发送内容
                string tempMsg = "【" + companySign + "】" + msg;

                // 组合提交参数
                JObject payload = new JObject();
                payload["username"] = Username;
                payload["password"] = pwdstr;
                payload["content"] = tempMsg;
                payload["mobile"] = tempTel;
                payload["tKey"] = timestamp;

                string responseString = Post(url, payload, Username, pwdstr);
                string msgId = "";
                Dictionary<string, object> retData = JsonConvert.DeserializeObject<Dictionary<string, object>>(responseString);
                if (retData.ContainsKey("msgId"))
                {
                    msgId = retData["msgId"].ToString();
                }
                return msgId;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                return "";
            }
        }

        /// <summary>
        /// Serializes postData to JSON, POSTs it and returns the body read as UTF-8; network and
        /// HTTP errors are not caught here and reach the caller's catch.
        /// </summary>
        private static string Post(string url, object postData, string username, string pwd)
        {
            // ServicePointManager is process-wide, so this assignment also changes the allowed
            // protocols for every other request in the process.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            HttpWebRequest httpWebRequest = WebRequest.Create(url) as HttpWebRequest;
            if (httpWebRequest == null)
                return "";

            httpWebRequest.Method      = "POST";
            httpWebRequest.ContentType = "application/json";
            // 15 seconds for the request; exceeding it throws a WebException.
            httpWebRequest.Timeout     = 15 * 1000;

            // Works for both the Dictionary payload in the signature methods and the JObject
            // payloads in the send methods, since JsonConvert serializes either to a JSON object.
            byte[] postDataBytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(postData));
            using (Stream reqStream = httpWebRequest.GetRequestStream())
            {
                reqStream.Write(postDataBytes, 0, postDataBytes.Length);
            }

            // HttpWebRequest throws a WebException for error status codes, so reaching the next
            // line means the server returned a success status.
            HttpWebResponse response = httpWebRequest.GetResponse() as HttpWebResponse;
            if (response == null)
                return "";

            using (Stream stream = response.GetResponseStream())
            {
                using (StreamReader sr = new StreamReader(stream, Encoding.UTF8))
                {
                    return sr.ReadToEnd();
                }
            }
        }




        /// <summary>
        /// Returns the lowercase hex MD5 of txt's bytes in the system default encoding, so
        /// non-ASCII input can hash differently across machines.
        /// </summary>
        private static string Encode(string txt)
        {
            using (MD5 md5Hash = MD5.Create())
            {
                // 将输入字符串转换为字节数组并计算哈希数据
                byte[] data = md5Hash.ComputeHash(Encoding.Default.GetBytes(txt));

                // 创建一个 Stringbuilder 来收集字节并创建字符串
                StringBuilder sBuilder = new StringBuilder();

                // 循环遍历哈希数据的每一个字节并格式化为十六进制字符串
                for (int i = 0; i < data.Length; i++)
                {
                    // "x2" yields two lowercase hex digits per byte, so the 16-byte digest becomes
                    // a 32-character string.
                    sBuilder.Append(data[i].ToString("x2"));
                }

                return sBuilder.ToString();
            }
        }
    }
}
