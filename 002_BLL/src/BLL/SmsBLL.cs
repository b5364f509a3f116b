/*
 * Sends one promotional message to a list of phone numbers in asynchronous batches of up to 200.
 * It then logs how many were queued and writes the rejected numbers to a temp file. The company's
 * brand name and sign are looked up first. msgReplace strips a leading member greeting, and for
 * the generic greeting it also clears the brand passed on to the sender. Each batch is handed to
 * SmsSend.SmsGroupSend through a delegate's BeginInvoke with no callback, so SmsSends returns
 * without waiting for or checking send results.
 */
using CyriFen;
using Sms;
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace BLL
{
    public class SmsBLL
    {
        #region 短信发送

        /// <summary>
        /// 推广短信批量发送
        /// </summary>
        /// <param name="company"></param>
        /// <param name="store"></param>
        /// <param name="file"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        public static void SmsSends(int datas_index, List<string> file, string company, string store, string msg, string login_code, string rizi_ip)
        {
            Dictionary<string, object> dicCompany = CyriFen.DALHelp.SelectKey(datas_index, "company_id", company, "db_company", "company_pinpai,company_sign,company_smsnumbe");
            string companyPinPai = dicCompany["company_pinpai"].ToString();

            // Bulk messages carry no per-member data, so the name, sex and birthday placeholders
            // become empty. The out parameter overwrites companyPinPai with the brand to send,
            // which is empty after a generic greeting.
            msg = msgReplace(msg, companyPinPai, "", "", "", out companyPinPai);

            StringBuilder errorMsg = new StringBuilder();
            List<string> telList = new List<string>();
            int SendCount = 0;
            foreach (string tel in file)
            {
                // The pattern is anchored only at the start, so it accepts 11 leading digits
                // starting with 1 and then 3-9, even when more characters follow. Numbers that
                // fail are collected one per line.
                if (!Regex.IsMatch(tel, "^1[3-9]\\d{9}"))
                {
                    errorMsg.Append(tel + "\r\n");
                    continue;
                }
                telList.Add(tel);
                // A full batch is copied into a new list before telList is cleared, because the
                // asynchronous send keeps using the list it was given. The 200 ms pause spaces out
                // the batch submissions.
                if (telList.Count == 200)
                {
                    List<string> telSendList = new List<string>();
                    for (int i = 0; i < telList.Count; i++)
                        telSendList.Add(telList[i]);
                    new AsyncSmsSend(SmsSend.SmsGroupSend).BeginInvoke(datas_index, company, store, "0", telSendList, companyPinPai, dicCompany["company_sign"].ToString(), msg, null, null);
                    SendCount += telList.Count; //总数量计数
                    telList.Clear();
                    Thread.Sleep(200);
                }
            }
            // The remaining batch of fewer than 200 numbers is sent the same way, copied first and
            // followed by the same pause.
            if (telList.Count > 0)
            {
                List<string> telSendList = new List<string>();
                for (int i = 0; i < telList.Count; i++)
                    telSendList.Add(telList[i]);
                new AsyncSmsSend(SmsSend.SmsGroupSend).BeginInvoke(datas_index, company, store, "0", telSendList, companyPinPai, dicCompany["company_sign"].ToString(), msg, null, null);
                SendCount += telList.Count; //总数量计数
                telList.Clear();
                Thread.Sleep(200);
            }

            // One log row is written only if any number was queued. SendCount counts numbers
            // handed off, not messages confirmed as delivered.
            if (SendCount > 0)
            {
                //短信群发，记入日志
                Dictionary<string, object> dicRizi = new Dictionary<string, object>();
                dicRizi.Add("rizi_type", 1);
                dicRizi.Add("rizi_company", company);
                dicRizi.Add("rizi_store", store);
                dicRizi.Add("rizi_login", login_code);
                dicRizi.Add("rizi_class", "短信群发");
                dicRizi.Add("rizi_memo", "群发短信 " + SendCount + " 个号码");
                dicRizi.Add("rizi_ip", rizi_ip);
                dicRizi.Add("rizi_adddate", DateTime.Now);
                CyriFen.DALHelp.Insert(datas_index, dicRizi, "db_rizi");
            }

            // Rejected numbers go to a file named with the current time to the second.
            if (errorMsg.ToString().Length > 0)
            {
                Log.WriteFile("Temp\\Sms", System.DateTime.Now.ToString("yyyyMMddHHmmss"), errorMsg.ToString());
            }
        }

        /// <summary>
        /// The delegate's signature matches SmsSend.SmsGroupSend. Its bool result is never
        /// collected, because BeginInvoke is called with a null callback.
        /// </summary>
        private delegate bool AsyncSmsSend(int datas_index, string company, string store, string member, List<string> telList, string companyPinpai, string companySign, string msg);

        /// <summary>
        /// Four greeting forms are tested in order, with the comma variants ahead of the bare ones.
        /// The generic greeting clears the brand, and the brand-specific one keeps it. Example:
        /// with brand "ABC", "尊敬的ABC会员，欢迎" becomes "欢迎" and the brand stays "ABC". Replace removes
        /// every occurrence of the matched greeting, not just the leading one.
        /// </summary>
        public static string msgReplace(string msg, string companyPinPai, string member_sex, string member_name, string member_sdate, out string companyPinPaiOut)
        {
            companyPinPaiOut = companyPinPai;
            if (msg.StartsWith("尊敬的会员，") || msg.StartsWith("尊敬的会员,"))
            {
                companyPinPaiOut = "";
                msg = msg.Replace("尊敬的会员，", "").Replace("尊敬的会员,", "");
            }
            else if (msg.StartsWith("尊敬的" + companyPinPai + "会员，") || msg.StartsWith("尊敬的" + companyPinPai + "会员,"))
            {
                msg = msg.Replace("尊敬的" + companyPinPai + "会员，", "").Replace("尊敬的" + companyPinPai + "会员,", "");
            }
            else if (msg.StartsWith("尊敬的会员"))
            {
                companyPinPaiOut = "";
                msg = msg.Replace("尊敬的会员", "");
            }
            else if (msg.StartsWith("尊敬的" + companyPinPai + "会员"))
            {
                msg = msg.Replace("尊敬的" + companyPinPai + "会员", "");
            }

            // The placeholder becomes the name followed by the sex text. Both are empty when
            // called from SmsSends.
            msg = msg.Replace("[某先生/女士]", member_name + member_sex);
            msg = msg.Replace("[会员生日]", member_sdate);

            return msg;
        }

        #endregion
    }
}
