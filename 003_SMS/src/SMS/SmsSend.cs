using System;
using System.Collections.Generic;
using System.Data;
using CyriFen;

namespace Sms
{
    /// <summary>
    /// 短信发送: 经 SmsZthy 发出, 记入 db_sms, 成功后扣减门店(无门店时公司)短信条数
    /// </summary>
    public class SmsSend
    {
        /// <summary>
        /// 预订/通知类短信 (验证码、提醒等)
        /// </summary>
        /// <param name="numbe">每条计费倍数</param>
        public static bool SmsYuDingSend(int datas_index, string company, string store, string member, string mobile, string sign, string msg, decimal numbe)
        {
            string msgId = SmsZthy.SmsYuDingSend(mobile, sign, msg);
            return Record(datas_index, company, store, member, mobile, sign, msg, numbe, msgId);
        }

        /// <summary>
        /// 卡券/营销类短信
        /// </summary>
        /// <param name="numbe">每条计费倍数</param>
        public static bool SmsJuanSend(int datas_index, string company, string store, string member, string mobile, string sign, string msg, decimal numbe)
        {
            string msgId = SmsZthy.SmsSend(mobile, sign, msg);
            return Record(datas_index, company, store, member, mobile, sign, msg, numbe, msgId);
        }

        /// <summary>
        /// 群发短信, 签名为空时用品牌名
        /// </summary>
        public static bool SmsGroupSend(int datas_index, string company, string store, string member, List<string> telList, string companyPinpai, string companySign, string msg)
        {
            string sign = string.IsNullOrEmpty(companySign) ? companyPinpai : companySign;
            string msgId = SmsZthy.SmsGroupSend(telList, sign, msg);
            return Record(datas_index, company, store, member, string.Join(",", telList), sign, msg, telList.Count, msgId);
        }

        /// <summary>
        /// 计费条数: 含签名 70 字以内 1 条, 超出按 67 字一条
        /// </summary>
        public static decimal SmsNumbe(string sign, string msg)
        {
            int len = ("【" + sign + "】" + msg).Length;
            return len <= 70 ? 1 : (len + 66) / 67;
        }

        private static bool Record(int datas_index, string company, string store, string member, string tel, string sign, string msg, decimal numbe, string msgId)
        {
            bool ok = msgId != "";
            decimal sms_numbe = SmsNumbe(sign, msg) * numbe;
            try
            {
                Dictionary<string, object> info = new Dictionary<string, object>();
                info.Add("sms_company", company);
                info.Add("sms_store", store);
                info.Add("sms_member", member);
                info.Add("sms_tel", tel);
                info.Add("sms_msg", "【" + sign + "】" + msg);
                info.Add("sms_statu", ok ? 1 : 0);
                info.Add("sms_api", "zthy");
                info.Add("sms_numbe", sms_numbe);
                info.Add("sms_bizid", msgId);
                info.Add("sms_adddate", DateTime.Now);
                DALHelp.Insert(datas_index, info, "db_sms");
                if (ok)
                {
                    if (store != "" && store != "0")
                        DBHelper.DBNList[datas_index].ExecuteNonQuery("update db_store set store_smsnumbe=store_smsnumbe-@numbe where store_id=@id", DBHelper.CreateParameter("numbe", DbType.Decimal, sms_numbe), DBHelper.CreateParameter("id", DbType.Int32, store));
                    else
                        DBHelper.DBNList[datas_index].ExecuteNonQuery("update db_company set company_smsnumbe=company_smsnumbe-@numbe where company_id=@id", DBHelper.CreateParameter("numbe", DbType.Decimal, sms_numbe), DBHelper.CreateParameter("id", DbType.Int32, company));
                }
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
            }
            return ok;
        }
    }
}
