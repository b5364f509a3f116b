/*
 * Business logic for print schemes (db_printd rows with child items in db_pditem) and printers
 * (db_print rows that reference schemes). Each entity has a Where builder that turns a filter
 * dictionary into a parameterised SQL condition, and the paged and list queries feed that into
 * PageHelp or DALHelp. Writes first run CheckUserAuthorization, then change rows inside one
 * TSHelper transaction, commit, and only then write an activity record through
 * LoginBLL.RiziInsert. Scheme deletion is refused while any printer's comma-wrapped print_printd
 * list still names the scheme id, and printer queries rebuild that list into readable scheme
 * names.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using CyriFen;
using System.Text;
using System.Text.RegularExpressions;

namespace BLL
{
    public partial class KdsBLL
    {
        /// <summary>
        /// A field name that will be concatenated into SQL must match this pattern: a letter or
        /// underscore first, then letters, digits, underscores or dots. For example "printd_name"
        /// and "a.b" pass, while "x;y", "1abc", an empty string and null fail.
        /// </summary>
        private static bool IsSafeField(string field)
        {
            return field != null && Regex.IsMatch(field, @"^[A-Za-z_][A-Za-z0-9_\.]*$");
        }
        /// <summary>
        /// Only keys that are present and non-empty add a clause, so an empty dictionary produces
        /// an empty where string and an unfiltered query.
        /// </summary>
        public static WhereModel PrintDWhere(Dictionary<string, object> whereObj)
        {
            WhereModel whereModel = new WhereModel();
            StringBuilder whereSql = new StringBuilder();
            // The parameter is typed Int32, so the value's text must convert to an integer when
            // the command runs.
            if (whereObj.ContainsKey("printd_company") && whereObj["printd_company"].ToString() != "")
            {
                whereSql.Append(" and printd_company=@printd_company");
                whereModel.para.Add(DBHelper.CreateParameter("printd_company", DbType.Int32, whereObj["printd_company"]));
            }
            if (whereObj.ContainsKey("printd_store") && whereObj["printd_store"].ToString() != "")
            {
                // Rows with printd_store 0 also match. A store filter therefore returns that
                // store's own schemes together with every store-0 scheme.
                whereSql.Append(" and (printd_store=@printd_store or printd_store=0)");
                whereModel.para.Add(DBHelper.CreateParameter("printd_store", DbType.Int32, whereObj["printd_store"]));
            }
            // keyfield is read only after keyword has proved non-empty, so callers must supply
            // keyfield whenever they send a keyword. Rows are matched when the keyword appears
            // anywhere inside the named column.
            if (whereObj.ContainsKey("keyword") && whereObj["keyword"].ToString() != "" && IsSafeField(whereObj["keyfield"].ToString()))
            {
                whereSql.Append(" and charindex(@keyword," + whereObj["keyfield"].ToString() + ")>0");
                whereModel.para.Add(DBHelper.CreateParameter("keyword", DbType.String, whereObj["keyword"]));
            }

            // Every clause begins with " and". Dropping the first four characters and prepending
            // "where" turns " and printd_company=@printd_company" into "where
            // printd_company=@printd_company". The length test leaves an empty builder empty.
            if (whereSql.Length > 5) { whereSql.Remove(0, 4); whereSql.Insert(0, "where"); }
            whereModel.where = whereSql.ToString();
            return whereModel;
        }
        /// <summary>
        /// Returns one page of schemes joined to their company and store names. The authorization
        /// check runs only when sessionid is non-empty, so an empty session id reads without a
        /// login.
        /// </summary>
        public static PageModel PrintDPage(int datas_index, int page, int limit, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            PageModel pageModel = new PageModel();

            ReturnModel checkBack = new ReturnModel();
            if (sessionid != "")
            {
                BLLBase bllBase = new BLLBase(datas_index);
                checkBack = bllBase.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = bllBase.loginInfo;
                if (checkBack.code != 0)
                {
                    // The failure code and message from the authorization check are copied into
                    // the page result so the caller sees why access was refused.
                    pageModel.code = checkBack.code; pageModel.msg = checkBack.msg;
                    return pageModel;
                }
            }

            WhereModel find_where = PrintDWhere(whereObj);
            string table_name = "db_printd with (nolock) left join db_company with (nolock) on company_id=printd_company left join db_store with (nolock) on store_id=printd_store";
            string select_field = "printd_id, printd_company, printd_name, printd_modidate,printd_store,printd_times,printd_type,printd_isok,printd_iscode,printd_ishead,printd_isfoot,company_pinpai,store_name";
            // printd_id is passed as the column PageHelp pages by. The isSum dictionary is empty,
            // so no totals are requested and SumInfo is returned as PageHelp leaves it.
            string select_by_field = "printd_id";
            string select_by_where = "";
            Dictionary<string, string> isSum = new Dictionary<string, string>();

            PageHelp help = new PageHelp(datas_index);
            help.PageIndex = page; help.PageSize = limit;
            help.PageSelectBy(find_where.where, table_name, select_field, orderStr, isSum, select_by_field, select_by_where, find_where.para.ToArray());

            pageModel.code = 0; pageModel.msg = "";
            // page, count and list come from the helper after the query, so the page number
            // reported is the one PageHelp settled on, not necessarily the one requested.
            pageModel.page = help.PageIndex; pageModel.count = help.RecordCount; pageModel.list = help.rows;
            pageModel.data = help.SumInfo;
            return pageModel;
        }
        /// <summary>
        /// Unpaged scheme list. It uses the same filter as PrintDPage and the same optional
        /// authorization rule.
        /// </summary>
        public static ReturnModel PrintDSelect(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            ReturnModel returnModel = new ReturnModel();
            if (sessionid != "")
            {
                BLLBase bllBase = new BLLBase(datas_index);
                returnModel = bllBase.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = bllBase.loginInfo;
                if (returnModel.code != 0)
                {
                    return returnModel;
                }
            }

            WhereModel find_where = PrintDWhere(whereObj);
            string table_name = "db_printd with (nolock) left join db_company with (nolock) on company_id=printd_company left join db_store with (nolock) on store_id=printd_store";
            string select_field = "printd_id, printd_company, printd_name, printd_modidate,printd_store,printd_times,printd_type,printd_isok,printd_iscode,printd_ishead,printd_isfoot,company_pinpai,store_name";
            // When type is "tongbu", the joins are dropped and every db_printd column is returned.
            // Join-only columns such as company_pinpai and store_name are then absent from the
            // rows.
            if (whereObj.ContainsKey("type") && whereObj["type"].ToString() == "tongbu")
            {
                table_name = "db_printd with (nolock)";
                select_field = "*";
            }
            returnModel.list = DALHelp.SelectBy(datas_index, find_where.where, table_name, select_field, orderStr, find_where.para.ToArray());
            returnModel.code = 0; returnModel.msg = "";
            return returnModel;
        }
        /// <summary>
        /// Loads one scheme header plus all its items ordered by pditem_id, with no session check.
        /// An unknown id still returns code 0, with whatever SelectKey gives for a missing row and
        /// an empty item list.
        /// </summary>
        public static ReturnModel PrintDOne(int datas_index, int printd_id)
        {
            ReturnModel returnModel = new ReturnModel();
            returnModel.code = 0; returnModel.msg = "";
            returnModel.data = BLLHelp.SelectKey(datas_index, "printd_id", printd_id, "db_printd with (nolock)");
            returnModel.list = DALHelp.Selects(datas_index, "select * from db_pditem with (nolock) where pditem_printd=@pditem_printd order by pditem_id asc", DBHelper.CreateParameter("pditem_printd", DbType.Int32, printd_id));
            return returnModel;
        }
        /// <summary>
        /// Creates a scheme and its items in a single transaction. Authorization is always required
        /// here, even for an empty session id.
        /// </summary>
        public static ReturnModel PrintDInsert(int datas_index, Dictionary<string, object> info, List<Dictionary<string, object>> list, string sessionid)
        {
            BLLBase bllBase = new BLLBase(datas_index);
            ReturnModel backinfo = bllBase.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = bllBase.loginInfo;
            if (backinfo.code != 0)
            {
                return backinfo;
            }
            // The modification time is always overwritten with the server's local time, replacing
            // any value the caller sent.
            info["printd_modidate"] = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // The three print flags default to 1 only when the caller omitted them. A value the
            // caller sends explicitly, including 0, is kept.
            if (!info.ContainsKey("printd_iscode"))
            {
                info["printd_iscode"] = 1;
            }
            if (!info.ContainsKey("printd_ishead"))
            {
                info["printd_ishead"] = 1;
            }
            if (!info.ContainsKey("printd_isfoot"))
            {
                info["printd_isfoot"] = 1;
            }

            TSHelper tsHelp = new TSHelper(datas_index);
            try
            {
                // The new printd_id returned by the header insert is needed before any item can be
                // linked, so the header must be inserted first.
                string insertid = tsHelp.Insert(info, "db_printd", "printd_id");

                foreach (Dictionary<string, object> onelist in list)
                {
                    // Any client-side pditem_id is removed so the database assigns the id. Each
                    // item is then pointed at the new header through pditem_printd.
                    onelist.Remove("pditem_id");
                    onelist["pditem_printd"] = insertid;
                    // Missing value columns are filled with empty strings, so every item row
                    // carries all three value columns.
                    if (!onelist.ContainsKey("pditem_value1"))
                    {
                        onelist["pditem_value1"] = "";
                    }
                    if (!onelist.ContainsKey("pditem_value2"))
                    {
                        onelist["pditem_value2"] = "";
                    }
                    if (!onelist.ContainsKey("pditem_value3"))
                    {
                        onelist["pditem_value3"] = "";
                    }
                }
                // All items are written through the same transaction, so a failure on any item
                // also undoes the header insert.
                tsHelp.Inserts(list, "db_pditem");

                tsHelp.TSCommit();
                // The activity record is written only after commit and only when the authorization
                // check filled loginInfo. It uses the scheme's company and name from the inserted
                // data.
                if (loginInfo.Count > 0) {
                    LoginBLL.RiziInsert(datas_index, 1, info["printd_company"].ToString(), loginInfo["login_id"].ToString(), "添加打印方案 " + info["printd_name"].ToString(),"打印方案", loginInfo["login_store1"].ToString());
                }

                backinfo.code = 0; backinfo.msg = "操作成功";
                return backinfo;
            }
            catch (Exception e1)
            {
                // On any exception the transaction is rolled back, the exception is logged, and
                // the caller gets code -1 with a generic error message.
                tsHelp.TSRollback();
                Log.WriteSysLog(e1.ToString());
                backinfo.code = -1; backinfo.msg = "系统错误";
                return backinfo;
            }
        }
        /// <summary>
        /// Deletes a scheme and all its items, unless a printer still uses the scheme.
        /// </summary>
        public static ReturnModel PrintDDelete(int datas_index, int printd_id, string sessionid)
        {
            BLLBase bllBase = new BLLBase(datas_index);
            ReturnModel backinfo = bllBase.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = bllBase.loginInfo;
            if (backinfo.code != 0)
            {
                return backinfo;
            }

            // The name and company are read before deletion because the activity record written
            // after commit needs them.
            Dictionary<string, object> oldInfo = DALHelp.SelectKey(datas_index, "printd_id", printd_id, "db_printd with (nolock)", "printd_name,printd_company");
            // Printers keep scheme ids as a comma-wrapped list, so the search wraps the id the
            // same way. For id 5 it looks for ",5," which is found in ",3,5," but not in ",15,".
            // Any matching printer row blocks the delete.
            DataRow isprint = DBHelper.DBNList[datas_index].ExecuteReader("select top 1 print_id from db_print where charindex(@print_printd, print_printd)>0", true, DBHelper.CreateParameter("print_printd", DbType.String, "," + printd_id.ToString() + ","));
            if (isprint != null)
            {
                backinfo.code = -1; backinfo.msg = "该方案有应用于打印机，不能删除！";
                return backinfo;
            }

            TSHelper tsHelp = new TSHelper(datas_index);
            try
            {
                // The header and its items are removed in the same transaction, so either both are
                // deleted or neither is.
                tsHelp.Delete("printd_id", printd_id, "db_printd");
                tsHelp.ExecuteNonQuery("delete from db_pditem where pditem_printd=@pditem_printd", DBHelper.CreateParameter("pditem_printd", DbType.Int32, printd_id));
                tsHelp.TSCommit();
                // The log is skipped when there was no login info or when the scheme row was not
                // found before the delete.
                if (loginInfo.Count > 0 && oldInfo.Count > 0)
                {
                    LoginBLL.RiziInsert(datas_index, 1, oldInfo["printd_company"].ToString(), loginInfo["login_id"].ToString(), "删除打印方案 " + oldInfo["printd_name"].ToString(), "打印方案", loginInfo["login_store1"].ToString());
                }
                backinfo.code = 0; backinfo.msg = "操作成功";
                return backinfo;
            }
            catch (Exception e1)
            {
                tsHelp.TSRollback();
                Log.WriteSysLog(e1.ToString());
                backinfo.code = -1; backinfo.msg = "系统错误";
                return backinfo;
            }
        }
        /// <summary>
        /// info must contain printd_id. The header is updated from info, and each item in list is
        /// either inserted or updated according to its pditem_id.
        /// </summary>
        public static ReturnModel PrintDUpdate(int datas_index, Dictionary<string, object> info, List<Dictionary<string, object>> list, string sessionid)
        {
            BLLBase bllBase = new BLLBase(datas_index);
            ReturnModel backinfo = bllBase.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = bllBase.loginInfo;
            if (backinfo.code != 0)
            {
                return backinfo;
            }

            // The old company and name are fetched before the update. The log uses them so that
            // the entry is still filed under the original company.
            Dictionary<string, object> oldInfo = DALHelp.SelectKey(datas_index, "printd_id", (info["printd_id"].ToString()), "db_printd with (nolock)","printd_company,printd_name");
            info["printd_modidate"] = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            TSHelper tsHelp = new TSHelper(datas_index);
            try
            {
                tsHelp.Update(info, "db_printd", "printd_id");

                // Items missing from list are left in place. Items are removed one at a time
                // through PditemDelete.
                foreach (Dictionary<string, object> onelist in list)
                {
                    // A pditem_id of "0" marks a new item. It gets the same defaults and header
                    // link as in PrintDInsert. Any other id updates that existing item row.
                    if (onelist["pditem_id"].ToString() == "0")
                    {
                        onelist.Remove("pditem_id");
                        onelist["pditem_printd"] = info["printd_id"];
                        if (!onelist.ContainsKey("pditem_value1"))
                        {
                            onelist["pditem_value1"] = "";
                        }
                        if (!onelist.ContainsKey("pditem_value2"))
                        {
                            onelist["pditem_value2"] = "";
                        }
                        if (!onelist.ContainsKey("pditem_value3"))
                        {
                            onelist["pditem_value3"] = "";
                        }
                        tsHelp.Insert(onelist, "db_pditem");
                    }
                    else
                    {
                        tsHelp.Update(onelist, "db_pditem", "pditem_id");
                    }
                }

                tsHelp.TSCommit();
                if (loginInfo.Count > 0 && oldInfo.Count > 0)
                {
                    // The log names the scheme by the new printd_name when info carries one,
                    // otherwise by the stored name.
                    LoginBLL.RiziInsert(datas_index, 1, oldInfo["printd_company"].ToString(), loginInfo["login_id"].ToString(), "修改打印方案 " + (info.ContainsKey("printd_name") ? info["printd_name"] : oldInfo["printd_name"]).ToString(),"打印方案", loginInfo["login_store1"].ToString());
                }
                backinfo.code = 0; backinfo.msg = "操作成功";
                return backinfo;
            }
            catch (Exception e1)
            {
                tsHelp.TSRollback();
                Log.WriteSysLog(e1.ToString());
                backinfo.code = -1; backinfo.msg = "系统错误";
                return backinfo;
            }
        }


        /// <summary>
        /// Deletes one item directly, outside any transaction, and writes no activity record. The
        /// success code and message are set only when DALHelp.Delete reports true.
        /// </summary>
        public static ReturnModel PditemDelete(int datas_index, int pditem_id, string sessionid)
        {
            BLLBase bllBase = new BLLBase(datas_index);
            ReturnModel backinfo = bllBase.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = bllBase.loginInfo;
            if (backinfo.code != 0)
            {
                return backinfo;
            }
            if (DALHelp.Delete(datas_index, "pditem_id", pditem_id, "db_pditem"))
            {
                backinfo.code = 0; backinfo.msg = "操作成功";
            }
            return backinfo;
        }
        /// <summary>
        /// Builds the item filter the same way as PrintDWhere. Here the store filter is an exact
        /// match, with no store-0 fallback.
        /// </summary>
        public static WhereModel PditemWhere(Dictionary<string, object> whereObj)
        {
            WhereModel whereModel = new WhereModel();
            StringBuilder whereSql = new StringBuilder();
            if (whereObj.ContainsKey("pditem_company") && whereObj["pditem_company"].ToString() != "")
            {
                whereSql.Append(" and pditem_company=@pditem_company");
                whereModel.para.Add(DBHelper.CreateParameter("pditem_company", DbType.Int32, whereObj["pditem_company"]));
            }
            if (whereObj.ContainsKey("pditem_store") && whereObj["pditem_store"].ToString() != "")
            {
                whereSql.Append(" and pditem_store=@pditem_store");
                whereModel.para.Add(DBHelper.CreateParameter("pditem_store", DbType.Int32, whereObj["pditem_store"]));
            }

            if (whereSql.Length > 5) { whereSql.Remove(0, 4); whereSql.Insert(0, "where"); }
            whereModel.where = whereSql.ToString();
            return whereModel;
        }
        /// <summary>
        /// Lists items with all columns and no session check.
        /// </summary>
        public static ReturnModel PditemSelect(int datas_index, Dictionary<string, object> whereObj, string orderStr)
        {
            ReturnModel returnModel = new ReturnModel();
            WhereModel find_where = PditemWhere(whereObj);
            string table_name = "db_pditem with (nolock)";
            string select_field = "*";
            returnModel.list = DALHelp.SelectBy(datas_index, find_where.where, table_name, select_field, orderStr, find_where.para.ToArray());
            returnModel.code = 0; returnModel.msg = "";
            return returnModel;
        }
       /// <summary>
       /// Printer filter. print_isok and print_type are bound as Int16. The keyword search depends
       /// on which column is named in keyfield.
       /// </summary>
       public static WhereModel PrintWhere(Dictionary<string, object> whereObj)
        {
            WhereModel whereModel = new WhereModel();
            StringBuilder whereSql = new StringBuilder();
            if (whereObj.ContainsKey("print_company") && whereObj["print_company"].ToString() != "")
            {
                whereSql.Append(" and print_company=@print_company");
                whereModel.para.Add(DBHelper.CreateParameter("print_company", DbType.Int32, whereObj["print_company"]));
            }
            if (whereObj.ContainsKey("print_store") && whereObj["print_store"].ToString() != "")
            {
                whereSql.Append(" and print_store=@print_store");
                whereModel.para.Add(DBHelper.CreateParameter("print_store", DbType.Int32, whereObj["print_store"]));
            }
            if (whereObj.ContainsKey("print_isok") && whereObj["print_isok"].ToString() != "")
            {
                whereSql.Append(" and print_isok=@print_isok");
                whereModel.para.Add(DBHelper.CreateParameter("print_isok", DbType.Int16, whereObj["print_isok"]));
            }
            if (whereObj.ContainsKey("print_type") && whereObj["print_type"].ToString() != "")
            {
                whereSql.Append(" and print_type=@print_type");
                whereModel.para.Add(DBHelper.CreateParameter("print_type", DbType.Int16, whereObj["print_type"]));
            }
            if (whereObj.ContainsKey("keyword") && whereObj["keyword"].ToString() != "" && IsSafeField(whereObj["keyfield"].ToString()))
            {
                // Only print_name is searched by containment. For any other permitted column name
                // the keyword must equal the column value exactly.
                if (whereObj["keyfield"].ToString() == "print_name")
                {
                    whereSql.Append(" and charindex(@keyword," + whereObj["keyfield"].ToString() + ")>0");
                }
                else
                {
                    whereSql.Append(" and " + whereObj["keyfield"].ToString() + "=@keyword");
                }
                
                whereModel.para.Add(DBHelper.CreateParameter("keyword", DbType.String, whereObj["keyword"]));
            }

            if (whereSql.Length > 5) { whereSql.Remove(0, 4); whereSql.Insert(0, "where"); }
            whereModel.where = whereSql.ToString();
            return whereModel;
        }
        /// <summary>
        /// Paged printer list with the same optional authorization rule as PrintDPage.
        /// </summary>
        public static PageModel PrintPage(int datas_index, int page, int limit, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            PageModel pageModel = new PageModel();

            ReturnModel checkBack = new ReturnModel();
            if (sessionid != "")
            {
                BLLBase bllBase = new BLLBase(datas_index);
                checkBack = bllBase.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = bllBase.loginInfo;
                if (checkBack.code != 0)
                {
                    pageModel.code = checkBack.code; pageModel.msg = checkBack.msg;
                    return pageModel;
                }
            }

            WhereModel find_where = PrintWhere(whereObj);
            string table_name = "db_print with (nolock) left join db_store with (nolock) on store_id=print_store";
            // For each printer, the subquery splits print_printd on commas, looks up the matching
            // scheme names and joins them with leading commas. stuff then removes the first
            // character, so names A and B give ",A,B" and then "A,B" in print_printdstr.
            // STRING_SPLIT needs a SQL Server version that supports it.
            string select_field = "print_id,print_company,print_name,print_ip,print_port,print_isok,print_printd,print_type,store_name,stuff((select ','+printd_name from db_printd with (nolock) where printd_id in (SELECT CAST(value AS INT) FROM STRING_SPLIT(print_printd, ',')) for xml path('')),1,1,'') as print_printdstr";
            string select_by_field = "print_id";
            string select_by_where = "";
            Dictionary<string, string> isSum = new Dictionary<string, string>();

            PageHelp help = new PageHelp(datas_index);
            help.PageIndex = page; help.PageSize = limit;
            help.PageSelectBy(find_where.where, table_name, select_field, orderStr, isSum, select_by_field, select_by_where, find_where.para.ToArray());

            pageModel.code = 0; pageModel.msg = "";
            pageModel.page = help.PageIndex; pageModel.count = help.RecordCount; pageModel.list = help.rows;
            pageModel.data = help.SumInfo;
            return pageModel;
        }
        /// <summary>
        /// Unpaged printer list. It returns fewer columns than PrintPage and has no scheme-name
        /// column.
        /// </summary>
        public static ReturnModel PrintSelect(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            ReturnModel returnModel = new ReturnModel();
            if (sessionid != "")
            {
                BLLBase bllBase = new BLLBase(datas_index);
                returnModel = bllBase.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = bllBase.loginInfo;
                if (returnModel.code != 0)
                {
                    return returnModel;
                }
            }

            WhereModel find_where = PrintWhere(whereObj);
            string table_name = "db_print with (nolock) left join db_store with (nolock) on store_id=print_store";
            string select_field = "print_id,print_company,print_name,print_isok,print_printd,print_type,store_name";
            // As in PrintDSelect, "tongbu" switches to the bare db_print table with all columns.
            if (whereObj.ContainsKey("type") && whereObj["type"].ToString() == "tongbu")
            {
                table_name = "db_print with (nolock)";
                select_field = "*";
            }
            returnModel.list = DALHelp.SelectBy(datas_index, find_where.where, table_name, select_field, orderStr, find_where.para.ToArray());
            returnModel.code = 0; returnModel.msg = "";
            return returnModel;
        }
        /// <summary>
        /// Unlike PrintDOne, reading a single printer always requires a successful authorization
        /// check. The row is attached to the authorization result.
        /// </summary>
        public static ReturnModel PrintOne(int datas_index, int print_id, string sessionid)
        {
            BLLBase bllBase = new BLLBase(datas_index);
            ReturnModel backinfo = bllBase.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = bllBase.loginInfo;
            if (backinfo.code != 0)
            {
                return backinfo;
            }

            backinfo.data = BLLHelp.SelectKey(datas_index, "print_id", print_id, "db_print with (nolock)");
            return backinfo;
        }
        /// <summary>
        /// Authorization is checked only for a non-empty session id. loginInfo starts empty, so no
        /// activity record is written when the call has no session.
        /// </summary>
        public static ReturnModel PrintInsert(int datas_index, Dictionary<string, object> info, string sessionid)
        {
            ReturnModel backinfo = new ReturnModel();
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase bllBase = new BLLBase(datas_index);
                backinfo = bllBase.CheckUserAuthorization(sessionid);
                loginInfo = bllBase.loginInfo;
                if (backinfo.code != 0)
                {
                    return backinfo;
                }
            }

            // Defaults fill any omitted columns: store 0, an empty scheme list, and 1 for
            // print_isok and print_type. Values the caller supplied are kept.
            if (!info.ContainsKey("print_store"))
            {
                info["print_store"] = 0;
            }
            if (!info.ContainsKey("print_printd"))
            {
                info["print_printd"] = "";
            }
            if (!info.ContainsKey("print_isok"))
            {
                info["print_isok"] = 1;
            }
            if (!info.ContainsKey("print_type"))
            {
                info["print_type"] = 1;
            }

            TSHelper tsHelp = new TSHelper(datas_index);
            try
            {
                string insertId = tsHelp.Insert(info, "db_print", "print_id");

                tsHelp.TSCommit();
                backinfo.code = 0; backinfo.msg = "操作成功";
                // The log entry reads print_company and print_name from info, so those keys must
                // be present when a logged-in session inserts a printer.
                if (sessionid != "" && loginInfo.Count > 0)
                {
                    LoginBLL.RiziInsert(datas_index, 1, info["print_company"].ToString(), loginInfo["login_id"].ToString(), "添加打印机 " + info["print_name"].ToString(), "打印机", loginInfo["login_store1"].ToString());
                }

                return backinfo;
            }
            catch (Exception e1)
            {
                Log.WriteSysLog(e1.ToString());
                tsHelp.TSRollback();
                backinfo.code = -1; backinfo.msg = "系统错误";
                return backinfo;
            }
        }
        /// <summary>
        /// print_id is taken as a string here and passed straight to the key lookup and the delete.
        /// Printers are removed without any check against schemes, because schemes do not reference
        /// printers.
        /// </summary>
        public static ReturnModel PrintDelete(int datas_index, string print_id, string sessionid)
        {
            ReturnModel backinfo = new ReturnModel();
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase bllBase = new BLLBase(datas_index);
                backinfo = bllBase.CheckUserAuthorization(sessionid);
                loginInfo = bllBase.loginInfo;
                if (backinfo.code != 0)
                {
                    return backinfo;
                }
            }
            // The old row is read before the delete so that its name and company can be logged
            // afterwards.
            Dictionary<string, object> oldInfo = DALHelp.SelectKey(datas_index, "print_id", print_id, "db_print with (nolock)", "print_name,print_company");

            TSHelper tsHelp = new TSHelper(datas_index);
            try
            {
                tsHelp.Delete("print_id", print_id, "db_print");

                tsHelp.TSCommit();
                backinfo.code = 0; backinfo.msg = "操作成功";
                if (sessionid != "" && loginInfo.Count > 0 && oldInfo.Count>0)
                {
                    LoginBLL.RiziInsert(datas_index, 1, oldInfo["print_company"].ToString(), loginInfo["login_id"].ToString(), "删除打印机 " +oldInfo["print_name"].ToString(), "打印机", loginInfo["login_store1"].ToString());
                }
                return backinfo;
            }
            catch (Exception e1)
            {
                Log.WriteSysLog(e1.ToString());
                tsHelp.TSRollback();
                backinfo.code = -1; backinfo.msg = "系统错误";
                return backinfo;
            }
        }
        /// <summary>
        /// info must contain print_id. The row is updated only with the columns that info carries.
        /// </summary>
        public static ReturnModel PrintUpdate(int datas_index, Dictionary<string, object> info, string sessionid)
        {
            ReturnModel backinfo = new ReturnModel();
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase bllBase = new BLLBase(datas_index);
                backinfo = bllBase.CheckUserAuthorization(sessionid);
                loginInfo = bllBase.loginInfo;
                if (backinfo.code != 0)
                {
                    return backinfo;
                }
            }

            Dictionary<string, object> oldInfo = DALHelp.SelectKey(datas_index, "print_id", (info["print_id"].ToString()), "db_print with (nolock)", "print_name,print_company");
            TSHelper tsHelp = new TSHelper(datas_index);
            try
            {
                tsHelp.Update(info, "db_print", "print_id");
                tsHelp.TSCommit();
                backinfo.code = 0; backinfo.msg = "操作成功";
                if (sessionid != "" && loginInfo.Count > 0 && oldInfo.Count > 0)
                {
                    // As with schemes, the log uses the new name when one was sent and files the
                    // entry under the printer's original company.
                    LoginBLL.RiziInsert(datas_index, 1, oldInfo["print_company"].ToString(), loginInfo["login_id"].ToString(), "修改打印机 " + (info.ContainsKey("print_name") ? info["print_name"] : oldInfo["print_name"]).ToString(), "打印机", loginInfo["login_store1"].ToString());
                }
                return backinfo;
            }
            catch (Exception e1)
            {
                Log.WriteSysLog(e1.ToString());
                tsHelp.TSRollback();
                backinfo.code = -1; backinfo.msg = "系统错误";
                return backinfo;
            }
        }
        
    }


}
