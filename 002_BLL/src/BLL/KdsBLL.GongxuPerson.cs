using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Text.RegularExpressions;
using CyriFen;
using SqlDao;
using Newtonsoft.Json;

namespace BLL
{
    public partial class KdsBLL
    {
        public static ReturnModel PosUpdate(int datas_index, Dictionary<string, object> info, string sessionid)
        {
            ReturnModel returnModel = new ReturnModel();
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase bllBase = new BLLBase(datas_index);
                returnModel = bllBase.CheckUserAuthorization(sessionid);
                loginInfo = bllBase.loginInfo;
                if (returnModel.code != 0)
                {
                    return returnModel;
                }
            }
            Dictionary<string, object> posinit = DALHelp.SelectKey(datas_index, "pos_id", info["pos_id"].ToString(), "db_pos with (nolock)", "pos_name,pos_company");
            TSHelper tsHelp = new TSHelper(datas_index);
            try
            {
                tsHelp.Update(info, "db_pos", "pos_id");
                tsHelp.TSCommit();
                returnModel.code = 0;
                returnModel.msg = "操作成功";
                if (sessionid != "" && loginInfo.Count > 0 && posinit.Count > 0)
                {
                    LoginBLL.RiziInsert(datas_index, 1, posinit["pos_company"].ToString(), loginInfo["login_id"].ToString(), "修改POS " + (info.ContainsKey("pos_name") ? info["pos_name"] : posinit["pos_name"]).ToString(), "POS", loginInfo["login_store1"].ToString());
                }

                return returnModel;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                tsHelp.TSRollback();
                returnModel.code = -1;
                returnModel.msg = "系统错误";
                return returnModel;
            }
        }

        public static WhereModel KdspersonWhere(Dictionary<string, object> whereObj)
        {
            WhereModel whereModel = new WhereModel();
            StringBuilder sbWhere = new StringBuilder();
            if (whereObj.ContainsKey("kdsperson_company") && whereObj["kdsperson_company"].ToString() != "")
            {
                sbWhere.Append(" and kdsperson_company=@kdsperson_company");
                whereModel.para.Add(DBHelper.CreateParameter("kdsperson_company", DbType.Int32, whereObj["kdsperson_company"]));
            }
            //门店
            if (whereObj.ContainsKey("kdsperson_store") && whereObj["kdsperson_store"].ToString() != "")
            {
                sbWhere.Append(" and kdsperson_store=@kdsperson_store");
                whereModel.para.Add(DBHelper.CreateParameter("kdsperson_store", DbType.Int32, whereObj["kdsperson_store"]));
            }
            if (sbWhere.Length > 5)
            {
                sbWhere.Remove(0, 4);
                sbWhere.Insert(0, "where");
            }
            whereModel.where = sbWhere.ToString();
            return whereModel;
        }
        public static ReturnModel KdspersonSelect(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            ReturnModel returnModel = new ReturnModel();
            if (sessionid != "")
            {
                BLLBase bllBase = new BLLBase(datas_index);
                returnModel = bllBase.CheckUserAuthorization(sessionid);
                Dictionary<string, object> userlogin = bllBase.loginInfo;
                if (returnModel.code != 0)
                {
                    return returnModel;
                }
            }
            WhereModel whereModel = KdspersonWhere(whereObj);
            string tables = "db_kdsperson with (nolock)";
            string fields = "kdsperson_id,kdsperson_company,kdsperson_store,kdsperson_person,kdsperson_login,kdsperson_kds,kdsperson_gongxu,kdsperson_saletype,kdsperson_isfinish";
            if (whereObj.ContainsKey("type") && whereObj["type"].ToString() == "tongbu")
            {
                tables = "db_kdsperson with (nolock)";
                fields = "*";
            }
            returnModel.list = DALHelp.SelectBy(datas_index, whereModel.where, tables, fields, orderStr, whereModel.para.ToArray());
            returnModel.code = 0;
            returnModel.msg = "";
            return returnModel;
        }

        public static ReturnModel KdspersonDelete(int datas_index, int kdsperson_id, string sessionid)
        {
            BLLBase bllBase = new BLLBase(datas_index);
            ReturnModel returnData = bllBase.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = bllBase.loginInfo;
            if (returnData.code != 0)
            {
                return returnData;
            }
            Dictionary<string, object> kdspersoninit = DALHelp.SelectKey(datas_index, "kdsperson_id", kdsperson_id, "db_kdsperson with (nolock)", "kdsperson_store");


            if (DALHelp.Delete(datas_index, "kdsperson_id", kdsperson_id, "db_kdsperson"))
            {
                string store = kdspersoninit["kdsperson_store"].ToString();
                KdsDao.SelectkdspersonList(datas_index, store, false);
                returnData.code = 0;
                returnData.msg = "操作成功";
            }
            return returnData;
        }

        public static WhereModel KdsgoodsWhere(Dictionary<string, object> whereObj)
        {
            WhereModel whereModel = new WhereModel();
            StringBuilder sbWhere = new StringBuilder();
            if (whereObj.ContainsKey("kdsgoods_company") && whereObj["kdsgoods_company"].ToString() != "")
            {
                sbWhere.Append(" and kdsgoods_company=@kdsgoods_company");
                whereModel.para.Add(DBHelper.CreateParameter("kdsgoods_company", DbType.Int32, whereObj["kdsgoods_company"]));
            }
            //门店
            if (whereObj.ContainsKey("kdsgoods_store") && whereObj["kdsgoods_store"].ToString() != "")
            {
                sbWhere.Append(" and kdsgoods_store=@kdsgoods_store");
                whereModel.para.Add(DBHelper.CreateParameter("kdsgoods_store", DbType.Int32, whereObj["kdsgoods_store"]));
            }
            if (sbWhere.Length > 5)
            {
                sbWhere.Remove(0, 4);
                sbWhere.Insert(0, "where");
            }
            whereModel.where = sbWhere.ToString();
            return whereModel;
        }
        public static ReturnModel KdsgoodsSelect(int datas_index, Dictionary<string, object> whereObj, string orderStr)
        {
            ReturnModel returnModel = new ReturnModel();
            WhereModel whereModel = KdsgoodsWhere(whereObj);
            string tables = "db_kdsgoods with (nolock)";
            string fields = "*";
            returnModel.list = DALHelp.SelectBy(datas_index, whereModel.where, tables, fields, orderStr, whereModel.para.ToArray());
            returnModel.code = 0;
            returnModel.msg = "";
            return returnModel;
        }

#if false
        private static bool IsSafeField(string field)
        {
            return field != null && Regex.IsMatch(field, @"^[A-Za-z_][A-Za-z0-9_\.]*$");
        }
#endif

        /// <summary>
        /// 条件
        /// </summary>
        /// <param name="whereObj"></param>
        /// <returns></returns>
        public static WhereModel GongxuWhere(Dictionary<string, object> whereObj)
        {
            WhereModel whereModel = new WhereModel();
            StringBuilder sbWhere = new StringBuilder();
            if (whereObj.ContainsKey("gongxu_company") && whereObj["gongxu_company"].ToString() != "")
            {
                sbWhere.Append(" and gongxu_company=@gongxu_company");
                whereModel.para.Add(DBHelper.CreateParameter("gongxu_company", DbType.Int32, whereObj["gongxu_company"]));
            }
            if (whereObj.ContainsKey("gongxu_isok") && whereObj["gongxu_isok"].ToString() != "")
            {
                sbWhere.Append(" and gongxu_isok=@gongxu_isok");
                whereModel.para.Add(DBHelper.CreateParameter("gongxu_isok", DbType.Int16, whereObj["gongxu_isok"]));
            }
            //关键字查询
            if (whereObj.ContainsKey("keyword") && whereObj["keyword"].ToString() != "" && IsSafeField(whereObj["keyfield"].ToString()))
            {
                if (whereObj["keyfield"].ToString() == "gongxu_name")
                {
                    sbWhere.Append(" and charindex(@keyword," + whereObj["keyfield"].ToString() + ")>0");
                }
                else
                {
                    sbWhere.Append(" and " + whereObj["keyfield"].ToString() + "=@keyword");
                }
                whereModel.para.Add(DBHelper.CreateParameter("keyword", DbType.String, whereObj["keyword"]));
            }
            if (sbWhere.Length > 5)
            {
                sbWhere.Remove(0, 4);
                sbWhere.Insert(0, "where");
            }
            whereModel.where = sbWhere.ToString();
            return whereModel;
        }

        public static PageModel GongxuPage(int datas_index, int page, int limit, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            PageModel pageModel = new PageModel();
            ReturnModel returnModel = new ReturnModel();
            if (sessionid != "")
            {
                BLLBase bllBase = new BLLBase(datas_index);
                returnModel = bllBase.CheckUserAuthorization(sessionid);
                Dictionary<string, object> userlogin = bllBase.loginInfo;
                if (returnModel.code != 0)
                {
                    pageModel.code = returnModel.code;
                    pageModel.msg = returnModel.msg;
                    return pageModel;
                }
            }
            WhereModel whereModel = GongxuWhere(whereObj);
            string tables = "db_gongxu with (nolock)";
            string fields = "gongxu_id,gongxu_company,gongxu_name,gongxu_type,gongxu_type1,gongxu_type2,gongxu_type3,gongxu_order,gongxu_isok";
            string keyfield = "gongxu_id";
            string sumfields = "";
            Dictionary<string, string> aliasObj = new Dictionary<string, string>();

            PageHelp pageHelper = new PageHelp(datas_index);

            pageHelper.PageIndex = page;
            pageHelper.PageSize = limit;
            pageHelper.PageSelectBy(whereModel.where, tables, fields, orderStr, aliasObj, keyfield, sumfields, whereModel.para.ToArray());
            pageModel.code = 0;
            pageModel.msg = "";
            pageModel.page = pageHelper.PageIndex;
            pageModel.count = pageHelper.RecordCount;
            pageModel.list = pageHelper.rows;
            pageModel.data = pageHelper.SumInfo;
            return pageModel;
        }

        public static ReturnModel GongxuSelect(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            ReturnModel returnModel = new ReturnModel();
            if (sessionid != "")
            {
                BLLBase bllBase = new BLLBase(datas_index);
                returnModel = bllBase.CheckUserAuthorization(sessionid);
                Dictionary<string, object> userlogin = bllBase.loginInfo;
                if (returnModel.code != 0)
                {
                    return returnModel;
                }
            }
            WhereModel whereModel = GongxuWhere(whereObj);
            string tables = "db_gongxu with (nolock)";
            string fields = "gongxu_id,gongxu_company,gongxu_name,gongxu_type,gongxu_type1,gongxu_type2,gongxu_type3,gongxu_order,gongxu_isok";
            if (whereObj.ContainsKey("type") && whereObj["type"].ToString() == "tongbu")
            {
                tables = "db_gongxu with (nolock)";
                fields = "*";
            }
            returnModel.list = DALHelp.SelectBy(datas_index, whereModel.where, tables, fields, orderStr, whereModel.para.ToArray());
            returnModel.code = 0;
            returnModel.msg = "";
            return returnModel;
        }

        public static ReturnModel GongxuOne(int datas_index, int gongxu_id, string sessionid)
        {
            BLLBase bllBase = new BLLBase(datas_index);
            ReturnModel returnData = bllBase.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = bllBase.loginInfo;
            if (returnData.code != 0)
            {
                return returnData;
            }
            returnData.data = BLLHelp.SelectKey(datas_index, "gongxu_id", gongxu_id, "db_gongxu with (nolock)", "*");
            return returnData;
        }

        public static ReturnModel GongxuInsert(int datas_index, Dictionary<string, object> info, string sessionid)
        {
            ReturnModel returnModel = new ReturnModel();
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase bllBase = new BLLBase(datas_index);
                returnModel = bllBase.CheckUserAuthorization(sessionid);
                loginInfo = bllBase.loginInfo;
                if (returnModel.code != 0)
                {
                    return returnModel;
                }
            }
            TSHelper tsHelp = new TSHelper(datas_index);
            try
            {
                string gongxu_id = tsHelp.Insert(info, "db_gongxu", "gongxu_id");
                tsHelp.TSCommit();

                string company = info["gongxu_company"].ToString();
                KdsDao.SelectgongxuList(datas_index, company, false);

                returnModel.code = 0;
                returnModel.msg = "操作成功";
                if (sessionid != "" && loginInfo.Count > 0)
                {
                    LoginBLL.RiziInsert(datas_index, 1, info["gongxu_company"].ToString(), loginInfo["login_id"].ToString(), "添加制作工序 " + info["gongxu_name"].ToString(), "制作工序", loginInfo["login_store1"].ToString());
                }

                return returnModel;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                tsHelp.TSRollback();
                returnModel.code = -1;
                returnModel.msg = "系统错误";
                return returnModel;
            }
        }

        public static ReturnModel GongxuDelete(int datas_index, string gongxu_id, string sessionid)
        {
            ReturnModel returnModel = new ReturnModel();
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase bllBase = new BLLBase(datas_index);
                returnModel = bllBase.CheckUserAuthorization(sessionid);
                loginInfo = bllBase.loginInfo;
                if (returnModel.code != 0)
                {
                    return returnModel;
                }
            }
            Dictionary<string, object> gongxuinit = DALHelp.SelectKey(datas_index, "gongxu_id", gongxu_id, "db_gongxu with (nolock)", "gongxu_name,gongxu_company");
            TSHelper tsHelp = new TSHelper(datas_index);
            try
            {
                tsHelp.Delete("gongxu_id", gongxu_id, "db_gongxu");
                tsHelp.TSCommit();

                string company = gongxuinit["gongxu_company"].ToString();
                KdsDao.SelectgongxuList(datas_index, company, false);

                returnModel.code = 0;
                returnModel.msg = "操作成功";
                if (sessionid != "" && loginInfo.Count > 0 && gongxuinit.Count > 0)
                {
                    LoginBLL.RiziInsert(datas_index, 1, gongxuinit["gongxu_company"].ToString(), loginInfo["login_id"].ToString(), "删除制作工序 " + gongxuinit["gongxu_name"].ToString(), "制作工序", loginInfo["login_store1"].ToString());
                }
                return returnModel;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                tsHelp.TSRollback();
                returnModel.code = -1;
                returnModel.msg = "系统错误";
                return returnModel;
            }
        }

        public static ReturnModel GongxuUpdate(int datas_index, Dictionary<string, object> info, string sessionid)
        {
            ReturnModel returnModel = new ReturnModel();
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase bllBase = new BLLBase(datas_index);
                returnModel = bllBase.CheckUserAuthorization(sessionid);
                loginInfo = bllBase.loginInfo;
                if (returnModel.code != 0)
                {
                    return returnModel;
                }
            }
            Dictionary<string, object> gongxuinit = DALHelp.SelectKey(datas_index, "gongxu_id", info["gongxu_id"].ToString(), "db_gongxu with (nolock)", "gongxu_name,gongxu_company");
            TSHelper tsHelp = new TSHelper(datas_index);
            try
            {
                tsHelp.Update(info, "db_gongxu", "gongxu_id");
                tsHelp.TSCommit();

                string company = gongxuinit["gongxu_company"].ToString();
                KdsDao.SelectgongxuList(datas_index, company, false);

                returnModel.code = 0;
                returnModel.msg = "操作成功";
                if (sessionid != "" && loginInfo.Count > 0 && gongxuinit.Count > 0)
                {
                    LoginBLL.RiziInsert(datas_index, 1, gongxuinit["gongxu_company"].ToString(), loginInfo["login_id"].ToString(), "修改制作工序 " + (info.ContainsKey("gongxu_name") ? info["gongxu_name"] : gongxuinit["gongxu_name"]).ToString(), "制作工序", loginInfo["login_store1"].ToString());
                }

                return returnModel;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                tsHelp.TSRollback();
                returnModel.code = -1;
                returnModel.msg = "系统错误";
                return returnModel;
            }
        }
        public static List<Dictionary<string,object>> CreatePersonList(List<Dictionary<string, object>> personList2)
        {
            List<Dictionary<string, object>> personList = new List<Dictionary<string, object>>();
            for (var j = 0; j < personList2.Count; j++)
            {
                Dictionary<string, object> person = personList2[j];
                string person_login = person["person_login"].ToString();
                if (person_login.Length > 0)
                {
                    string[] arr_personlogin = person_login.Split(',');
                    for (var k = 1; k < arr_personlogin.Length - 1; k++)
                    {
                        Dictionary<string, object> newperson = new Dictionary<string, object>();
                        foreach (string key in person.Keys)
                        {
                            object val = person[key];
                            newperson.Add(key, val);
                        }
                        newperson["person_login"] = Convert.ToInt32(arr_personlogin[k]);
                        personList.Add(newperson);
                    }
                }
                else
                {
                    person["person_login"] = 0;
                    personList.Add(person);
                }
            }
            return personList;
        }

        public static WhereModel PersonWhere(Dictionary<string, object> whereObj)
        {
            WhereModel whereModel = new WhereModel();
            StringBuilder sbWhere = new StringBuilder();
            if (whereObj.ContainsKey("person_company") && whereObj["person_company"].ToString() != "")
            {
                sbWhere.Append(" and person_company=@person_company");
                whereModel.para.Add(DBHelper.CreateParameter("person_company", DbType.Int32, whereObj["person_company"]));
            }
            //门店
            if (whereObj.ContainsKey("person_store") && whereObj["person_store"].ToString() != "")
            {
                sbWhere.Append(" and person_store=@person_store");
                whereModel.para.Add(DBHelper.CreateParameter("person_store", DbType.Int32, whereObj["person_store"]));
            }
            if (whereObj.ContainsKey("person_isok") && whereObj["person_isok"].ToString() != "")
            {
                sbWhere.Append(" and person_isok=@person_isok");
                whereModel.para.Add(DBHelper.CreateParameter("person_isok", DbType.Int16, whereObj["person_isok"]));
            }
            if (whereObj.ContainsKey("person_type") && whereObj["person_type"].ToString() != "")
            {
                sbWhere.Append(" and person_type=@person_type");
                whereModel.para.Add(DBHelper.CreateParameter("person_type", DbType.Int16, whereObj["person_type"]));
            }
            if (whereObj.ContainsKey("person_gongxu") && whereObj["person_gongxu"].ToString() != "")
            {
                sbWhere.Append(" and charindex(@person_gongxu, person_gongxu)>0");
                whereModel.para.Add(DBHelper.CreateParameter("person_gongxu", DbType.String, "," + whereObj["person_gongxu"].ToString() + ","));
            }
            if (whereObj.ContainsKey("person_login") && whereObj["person_login"].ToString() != "")
            {
                sbWhere.Append(" and charindex(@person_login,person_login)>0");
                whereModel.para.Add(DBHelper.CreateParameter("person_login", DbType.String, "," + whereObj["person_login"].ToString() + ","));
            }
            //关键字查询
            if (whereObj.ContainsKey("keyword") && whereObj["keyword"].ToString() != "" && IsSafeField(whereObj["keyfield"].ToString()))
            {
                if (whereObj["keyfield"].ToString() == "person_name")
                {
                    sbWhere.Append(" and charindex(@keyword," + whereObj["keyfield"].ToString() + ")>0");
                }
                else
                {
                    sbWhere.Append(" and " + whereObj["keyfield"].ToString() + "=@keyword");
                }
                whereModel.para.Add(DBHelper.CreateParameter("keyword", DbType.String, whereObj["keyword"]));
            }
            if (sbWhere.Length > 5)
            {
                sbWhere.Remove(0, 4);
                sbWhere.Insert(0, "where");
            }
            whereModel.where = sbWhere.ToString();
            return whereModel;
        }

        public static PageModel PersonPage(int datas_index, int page, int limit, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            PageModel pageModel = new PageModel();
            ReturnModel returnModel = new ReturnModel();
            if (sessionid != "")
            {
                BLLBase bllBase = new BLLBase(datas_index);
                returnModel = bllBase.CheckUserAuthorization(sessionid);
                Dictionary<string, object> userlogin = bllBase.loginInfo;
                if (returnModel.code != 0)
                {
                    pageModel.code = returnModel.code;
                    pageModel.msg = returnModel.msg;
                    return pageModel;
                }
            }
            WhereModel whereModel = PersonWhere(whereObj);
            string tables = "db_person with (nolock) left join db_keshi with (nolock) on keshi_id=person_keshi left join db_store with (nolock) on store_id=person_store";
            string fields = "person_id,person_code,person_name,person_isok,person_adddate,person_sex,person_pinyin,person_type,person_store,person_goodstype,person_catetype,person_methodtype,person_inline,person_login,person_gongxu,person_order,store_name,keshi_name,stuff((select ','+cast(login_name as varchar) from db_login with (nolock) where login_id in (SELECT CAST(value AS INT) FROM STRING_SPLIT(person_login, ',')) for xml path('')),1,1,'') as login_name,stuff((select ','+gongxu_name from db_gongxu with (nolock) where gongxu_id in (SELECT CAST(value AS INT) FROM STRING_SPLIT(person_gongxu, ',')) for xml path('')),1,1,'') as person_gongxustr";
            string keyfield = "person_id";
            string sumfields = "";
            Dictionary<string, string> aliasObj = new Dictionary<string, string>();

            PageHelp pageHelper = new PageHelp(datas_index);

            pageHelper.PageIndex = page;
            pageHelper.PageSize = limit;
            pageHelper.PageSelectBy(whereModel.where, tables, fields, orderStr, aliasObj, keyfield, sumfields, whereModel.para.ToArray());
            pageModel.code = 0;
            pageModel.msg = "";
            pageModel.page = pageHelper.PageIndex;
            pageModel.count = pageHelper.RecordCount;
            pageModel.list = pageHelper.rows;
            pageModel.data = pageHelper.SumInfo;
            return pageModel;
        }

        public static ReturnModel PersonSelect(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            ReturnModel returnModel = new ReturnModel();
            if (sessionid != "")
            {
                BLLBase bllBase = new BLLBase(datas_index);
                returnModel = bllBase.CheckUserAuthorization(sessionid);
                Dictionary<string, object> userlogin = bllBase.loginInfo;
                if (returnModel.code != 0)
                {
                    return returnModel;
                }
            }
            try
            {
                WhereModel whereModel = PersonWhere(whereObj);
                string tables = "db_person with (nolock) left join db_keshi with (nolock) on keshi_id=person_keshi left join db_store with (nolock) on store_id=person_store";
                string fields = "person_id,person_code,person_name,person_isok,person_adddate,person_sex,person_pinyin,person_type,person_store,person_goodstype,person_catetype,person_methodtype,person_inline,person_login,person_gongxu,person_order,store_name,keshi_name";
                if (whereObj.ContainsKey("type") && whereObj["type"].ToString() == "tongbu")
                {
                    tables = "db_person with (nolock)";
                    fields = "*";
                }
                returnModel.list = DALHelp.SelectBy(datas_index, whereModel.where, tables, fields, orderStr, whereModel.para.ToArray());
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
            }

            returnModel.code = 0;
            returnModel.msg = "";

            return returnModel;
        }

        public static ReturnModel PersonOne(int datas_index, int person_id, string sessionid)
        {
            BLLBase bllBase = new BLLBase(datas_index);
            ReturnModel returnData = bllBase.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = bllBase.loginInfo;
            if (returnData.code != 0)
            {
                return returnData;
            }
            returnData.data = BLLHelp.SelectKey(datas_index, "person_id", person_id, "db_person with (nolock)", "*");
            //菜品
            returnData.list = DALHelp.Selects(datas_index, "select persongoods_id,goods_id,goods_name,0 as flag from db_persongoods with (nolock) left join db_goods with (nolock) on goods_id=persongoods_goods where persongoods_person=@person_id and persongoods_type=1", new IDbDataParameter[] { DBHelper.CreateParameter("person_id", DbType.Int32, person_id) });
            returnData.list2 = DALHelp.Selects(datas_index, "select persongoods_id,goodscate_id,goodscate_name,0 as flag from db_persongoods with (nolock) left join db_goodscate with (nolock) on goodscate_id=persongoods_goods where persongoods_person=@person_id and persongoods_type=2", new IDbDataParameter[] { DBHelper.CreateParameter("person_id", DbType.Int32, person_id) });
            returnData.list3 = DALHelp.Selects(datas_index, "select persongoods_id,method_id,method_name,0 as flag from db_persongoods with (nolock) left join db_method with (nolock) on method_id=persongoods_goods where persongoods_person=@person_id and persongoods_type=3", new IDbDataParameter[] { DBHelper.CreateParameter("person_id", DbType.Int32, person_id) });
            return returnData;
        }

        public static ReturnModel PersonInsert(int datas_index, Dictionary<string, object> info, List<Dictionary<string, object>> goodsList, List<Dictionary<string, object>> cateList, List<Dictionary<string, object>> methodlist, List<Dictionary<string, object>> persongoodslist, List<Dictionary<string, object>> personcatelist, List<Dictionary<string, object>> personmethodlist, string sessionid)
        {
            ReturnModel returnModel = new ReturnModel();
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase bllBase = new BLLBase(datas_index);
                returnModel = bllBase.CheckUserAuthorization(sessionid);
                loginInfo = bllBase.loginInfo;
                if (returnModel.code != 0)
                {
                    return returnModel;
                }
            }

            if (!info.ContainsKey("person_store"))
            {
                info["person_store"] = 0;
            }
            if (!info.ContainsKey("person_isok"))
            {
                info["person_isok"] = 1;
            }
            if (!info.ContainsKey("person_goodstype"))
            {
                info["person_goodstype"] = 1;
            }
            if (!info.ContainsKey("person_catetype"))
            {
                info["person_catetype"] = 1;
            }
            if (!info.ContainsKey("person_methodtype"))
            {
                info["person_methodtype"] = 1;
            }
            if (!info.ContainsKey("person_gongxu"))
            {
                info["person_gongxu"] = "";
            }
            if (!info.ContainsKey("person_login"))
            {
                info["person_login"] = "";
            }
            if (!info.ContainsKey("person_inline"))
            {
                info["person_inline"] = 0;
            }
            if (!info.ContainsKey("person_order"))
            {
                info["person_order"] = 0;
            }
            if (!info.ContainsKey("person_saletype"))
            {
                info["person_saletype"] = "";
            }
            TSHelper tsHelp = new TSHelper(datas_index);
            try
            {
                string person_id = tsHelp.Insert(info, "db_person", "person_id");
                List<Dictionary<string, object>> persongoodsNewList = new List<Dictionary<string, object>>();
                List<Dictionary<string, object>> persongoodsOldList = new List<Dictionary<string, object>>();
                List<object> deleteList = new List<object>();
                if (goodsList.Count > 0)
                {
                    foreach (Dictionary<string, object> item in goodsList)
                    {
                        if (item.ContainsKey("persongoods_id"))
                        {
                            persongoodsOldList.Add(item);
                        }
                        else
                        {
                            item["persongoods_person"] = person_id;
                            persongoodsNewList.Add(item);
                        }
                    }
                }
                //分类
                if (cateList.Count > 0)
                {
                    foreach (Dictionary<string, object> item in cateList)
                    {
                        if (item.ContainsKey("persongoods_id"))
                        {
                            persongoodsOldList.Add(item);
                        }
                        else
                        {
                            item["persongoods_person"] = person_id;
                            persongoodsNewList.Add(item);
                        }
                    }
                }
                //做法
                if (methodlist.Count > 0)
                {
                    foreach (Dictionary<string, object> item in methodlist)
                    {
                        if (item.ContainsKey("persongoods_id"))
                        {
                            persongoodsOldList.Add(item);
                        }
                        else
                        {
                            item["persongoods_person"] = person_id;
                            persongoodsNewList.Add(item);
                        }
                    }
                }
                if (persongoodslist.Count > 0)
                {
                    foreach (Dictionary<string, object> item in persongoodslist)
                    {
                        if (item["flag"].ToString() == "0")
                        {
                            deleteList.Add(item["persongoods_id"]);
                        }
                    }
                }
                if (personcatelist.Count > 0)
                {
                    foreach (Dictionary<string, object> item in personcatelist)
                    {
                        if (item["flag"].ToString() == "0")
                        {
                            deleteList.Add(item["persongoods_id"]);
                        }
                    }
                }
                if (personmethodlist.Count > 0)
                {
                    foreach (Dictionary<string, object> item in personmethodlist)
                    {
                        if (item["flag"].ToString() == "0")
                        {
                            deleteList.Add(item["persongoods_id"]);
                        }
                    }
                }
                tsHelp.Deletes("persongoods_id", deleteList, "db_persongoods");
                tsHelp.Updates(persongoodsOldList, "db_persongoods", "persongoods_id");
                tsHelp.Inserts(persongoodsNewList, "db_persongoods");
                tsHelp.TSCommit();

                string store = info["person_store"].ToString();
                KdsDao.SelectpersonList(datas_index, store, false);
                KdsDao.Selectpersongoods1List(datas_index, store, false);
                KdsDao.Selectpersongoods2List(datas_index, store, false);
                KdsDao.Selectpersongoods3List(datas_index, store, false);

                returnModel.code = 0;
                returnModel.msg = "操作成功";
                if (sessionid != "" && loginInfo.Count > 0)
                {
                    LoginBLL.RiziInsert(datas_index, 1, info["person_company"].ToString(), loginInfo["login_id"].ToString(), "添加厨师 " + info["person_name"].ToString(), "厨师", loginInfo["login_store1"].ToString());
                }

                return returnModel;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                tsHelp.TSRollback();
                returnModel.code = -1;
                returnModel.msg = "系统错误";
                return returnModel;
            }
        }
    }
}
