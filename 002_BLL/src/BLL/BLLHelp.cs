/*
 * Shared business-layer helpers: they remove uploaded image files under the Upload folder, fetch a
 * remote image into a local folder under a random name, and wrap DALHelp and PageHelp calls in
 * ReturnModel or PageModel results. The print-template and field-setting writes for db_print and
 * db_field pass the same gate first: BLLBase.CheckUserAuthorization on the session id, then a
 * check for bit 2 of login_quanxian5 or a nonzero login_adminsuper. GetPage and SelectBy turn a
 * dictionary of column/value pairs into a parameterised where clause. They keep only keys that
 * pass IsFieldName and values that are not empty strings. BaseBLL calls SelectKey and IsFieldName
 * from here.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Text;
using System.Text.RegularExpressions;
using CyriFen;
namespace BLL
{
    public class BLLHelp
    {
        /// <summary>
        /// Deletes up to five files from Upload\company_id\mulu\. An empty company_id or mulu drops
        /// that folder level, because the backslash is appended only to non-empty parts. Example:
        /// company_id "12", mulu "goods" and pic "a.jpg" map Upload\12\goods\a.jpg. Empty names are
        /// skipped and files that do not exist are ignored, so a repeated call does nothing
        /// further.
        /// </summary>
        public static void PicDelete(string company_id, string mulu, string pic, string pic2 = "", string pic3 = "", string pic4 = "", string pic5 = "")
        {
            if (company_id != "") { company_id += "\\"; }
            if (mulu != "") { mulu += "\\"; }
            if (pic != "")
            {
                string path = Utils.GetMapPath("Upload\\" + company_id + mulu + pic);
                if (System.IO.File.Exists(path))
                {
                    System.IO.File.Delete(path);
                }
            }
            if (pic2 != "")
            {
                string path = Utils.GetMapPath("Upload\\" + company_id + mulu + pic2);
                if (System.IO.File.Exists(path))
                {
                    System.IO.File.Delete(path);
                }
            }
            if (pic3 != "")
            {
                string path = Utils.GetMapPath("Upload\\" + company_id + mulu + pic3);
                if (System.IO.File.Exists(path))
                {
                    System.IO.File.Delete(path);
                }
            }
            if (pic4 != "")
            {
                string path = Utils.GetMapPath("Upload\\" + company_id + mulu + pic4);
                if (System.IO.File.Exists(path))
                {
                    System.IO.File.Delete(path);
                }
            }
            if (pic5 != "")
            {
                string path = Utils.GetMapPath("Upload\\" + company_id + mulu + pic5);
                if (System.IO.File.Exists(path))
                {
                    System.IO.File.Delete(path);
                }
            }
        }
        /// <summary>
        /// Downloads downloadPath into the mapped uploadPath folder, creating the folder first. It
        /// returns the stored file name, or "" if the download throws. The name is a 32-hex-digit
        /// GUID plus the text after the last dot of the URL, and that text is kept only if it is a
        /// dot followed by letters and digits.
        /// </summary>
        public static string DownRemotePic(string downloadPath, string uploadPath)
        {          
            string abUploadPath = Utils.GetMapPath(uploadPath);
            if (!System.IO.Directory.Exists(abUploadPath))
                System.IO.Directory.CreateDirectory(abUploadPath);

            WebClient client = new WebClient();
            string name = Guid.NewGuid().ToString("N");
            // Example: ".../photo.jpg" keeps ".jpg". ".../a.b/c" gives ".b/c" and ".../p.png?x=1"
            // gives ".png?x=1"; both fail the pattern below, so the file is saved with no
            // extension.
            int dot = downloadPath.LastIndexOf('.');
            string n = dot >= 0 ? downloadPath.Substring(dot) : "";
            if (!Regex.IsMatch(n, "^\\.[A-Za-z0-9]+$")) n = "";
            try
            {
                // The mapped folder string and the file name are joined with no separator added,
                // so where the file lands depends on whether the mapped folder ends with one.
                client.DownloadFile(downloadPath, abUploadPath + name + n);
                return name + n;
            }
            catch
            {
                return  "";
            }
        }
        /// <summary>
        /// Lists every print template of one company for one table, ordered by print_id.
        /// print_company is bound as an Int32 parameter.
        /// </summary>
        public static ReturnModel SelectPrint(int datas_index, string print_company, string print_table)
        {
            ReturnModel returnModel = new ReturnModel();

            returnModel.list = DALHelp.Selects(datas_index, "select * from db_print with (nolock) where print_company=@company and print_table=@print_table order by print_id", DBHelper.CreateParameter("company", DbType.Int32, print_company), DBHelper.CreateParameter("print_table", DbType.String, print_table));
            returnModel.code = 0;
            returnModel.msg = "";
            return returnModel;
        }
        /// <summary>
        /// Reads one template row by print_id with all columns. code is set to 0 whatever SelectKey
        /// returns, including when no row matches.
        /// </summary>
        public static ReturnModel SelectPrintByID(int datas_index,string print_id)
        {
            ReturnModel returnModel = new ReturnModel();
            returnModel.data = SelectKey(datas_index, "print_id", print_id, "db_print with (nolock)", "*");
            returnModel.code = 0;
            returnModel.msg = "";
            return returnModel;
        }
        /// <summary>
        /// Rejects with code -1 and 没有权限 (no permission) unless login_quanxian5 has bit 2 set or
        /// login_adminsuper is nonzero. For example, 6 passes (6 &amp; 2 = 2), while 5 fails (5
        /// &amp; 2 = 0) unless the user is a super admin. After the check, the update uses print_id
        /// as the key column.
        /// </summary>
        public static ReturnModel PrintUpdate(int datas_index,Dictionary<string, object> info, string sessionid)
        {
            BLLBase bll = new BLLBase(datas_index);
            ReturnModel returnModel = bll.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = bll.loginInfo;
            if (returnModel.code != 0)
            {
                return returnModel;
            }
            if ((Convert.ToInt64(loginInfo["login_quanxian5"]) & 2)!=2 && Convert.ToInt16(loginInfo["login_adminsuper"])==0)
            {
                returnModel.code = -1;
                returnModel.msg = "没有权限";
                return returnModel;
            }
            returnModel = Update(datas_index, info, "db_print", "print_id");
            return returnModel;
        }
        /// <summary>
        /// Duplicates one template inside db_print with an insert...select that copies every listed
        /// column except print_id, so the copy keeps the same company and table. When no row is
        /// copied, the model from the authorization check is returned unchanged.
        /// </summary>
        public static ReturnModel PrintCopy(int datas_index, string print_id, string sessionid)
        {
            BLLBase bll = new BLLBase(datas_index);
            ReturnModel returnModel = bll.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = bll.loginInfo;
            if (returnModel.code != 0)
            {
                return returnModel;
            }
            if ((Convert.ToInt64(loginInfo["login_quanxian5"]) & 2) != 2 && Convert.ToInt16(loginInfo["login_adminsuper"]) == 0)
            {
                returnModel.code = -1;
                returnModel.msg = "没有权限";
                return returnModel;
            }
            string sql = "insert into db_print(print_company,print_table,print_content,print_headtext,print_headstyle,print_head2style,print_head3style,print_head4style,print_foottext,print_footstyle,print_pagesize,print_titlestyle,print_bodystyle,print_tableheadstyle,print_tablehead1,print_tablehead2,print_tablehead3,print_tablehead4,print_tablehead5,print_tablehead6,print_tablehead7,print_tablehead8,print_tablehead9,print_tablehead10,print_tablefootstyle,print_tablefoot1,print_tablefoot2,print_tablefoot3,print_tablefoot4,print_tablefoot5,print_tablefoot6,print_tablefoot7,print_tablefoot8,print_tablefoot9,print_tablefoot10) select print_company,print_table,print_content,print_headtext,print_headstyle,print_head2style,print_head3style,print_head4style,print_foottext,print_footstyle,print_pagesize,print_titlestyle,print_bodystyle,print_tableheadstyle,print_tablehead1,print_tablehead2,print_tablehead3,print_tablehead4,print_tablehead5,print_tablehead6,print_tablehead7,print_tablehead8,print_tablehead9,print_tablehead10,print_tablefootstyle,print_tablefoot1,print_tablefoot2,print_tablefoot3,print_tablefoot4,print_tablefoot5,print_tablefoot6,print_tablefoot7,print_tablefoot8,print_tablefoot9,print_tablefoot10 from db_print where print_id=@print_id";
            if (DBHelper.DBNList[datas_index].ExecuteNonQuery(sql, DBHelper.CreateParameter("print_id", DbType.Int32, print_id)) > 0)
            {
                returnModel.code = 0;
                returnModel.msg = "操作成功";
                return returnModel;
            }
            return returnModel;
        }
        /// <summary>
        /// Refuses to delete the only template a company has for a table. It reads the row's
        /// print_company and print_table, counts templates with that pair, and returns 最后一个不能删除
        /// (the last one cannot be deleted) when the count is 1. With two templates the count is 2
        /// and the row is deleted.
        /// </summary>
        public static ReturnModel PrintDelete(int datas_index, string print_id, string sessionid)
        {
            BLLBase bll = new BLLBase(datas_index);
            ReturnModel returnModel = bll.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = bll.loginInfo;
            if (returnModel.code != 0)
            {
                return returnModel;
            }
            if ((Convert.ToInt64(loginInfo["login_quanxian5"]) & 2) != 2 && Convert.ToInt16(loginInfo["login_adminsuper"]) == 0)
            {
                returnModel.code = -1;
                returnModel.msg = "没有权限";
                return returnModel;
            }
            Dictionary<string, object> printInfo = DALHelp.SelectKey(datas_index, "print_id", print_id, "db_print with (nolock)", "print_company,print_table");
            if (int.Parse(DBHelper.DBNList[datas_index].ExecuteScalar("select count(print_id) from db_print with (nolock) where print_company=@print_company and print_table=@print_table", DBHelper.CreateParameter("print_company", DbType.Int32, printInfo["print_company"].ToString()), DBHelper.CreateParameter("print_table", DbType.String, printInfo["print_table"].ToString()))) == 1)
            {
                returnModel.code = -1;
                returnModel.msg = "最后一个不能删除！";
                return returnModel;
            }
            if (DALHelp.Delete(datas_index,"print_id", print_id, "db_print"))
            {
                returnModel.code = 0;
                returnModel.msg = "删除成功";
            }
            return returnModel;
        }
        /// <summary>
        /// Returns the first db_field row for the company and table via top 1 with no order by.
        /// When several rows match, this query does not fix which one comes back.
        /// </summary>
        public static ReturnModel SelectField(int datas_index, string field_company, string field_table)
        {
            ReturnModel returnModel = new ReturnModel();
            
            returnModel.data =DALHelp.SelectOne(datas_index, "select top 1 * from db_field with (nolock) where field_company=@company and field_table=@field_table", DBHelper.CreateParameter("company", DbType.Int32, field_company), DBHelper.CreateParameter("field_table", DbType.String, field_table));
            returnModel.code = 0;
            returnModel.msg = "";
            return returnModel;
        }
        public static ReturnModel SelectFieldByID(int datas_index,string field_id)
        {
            ReturnModel returnModel = new ReturnModel();
            returnModel.data = SelectKey(datas_index, "field_id", field_id, "db_field with (nolock)", "*");
            returnModel.code = 0;
            returnModel.msg = "";
            return returnModel;
        }
        /// <summary>
        /// Applies the same authorization and bit-2 permission gate as PrintUpdate, then updates
        /// db_field keyed on field_id.
        /// </summary>
        public static ReturnModel FieldUpdate(int datas_index, Dictionary<string, object> info, string sessionid)
        {
            BLLBase bll = new BLLBase(datas_index);
            ReturnModel returnModel = bll.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = bll.loginInfo;
            if (returnModel.code != 0)
            {
                return returnModel;
            }
            if ((Convert.ToInt64(loginInfo["login_quanxian5"]) & 2) != 2 && Convert.ToInt16(loginInfo["login_adminsuper"]) == 0)
            {
                returnModel.code = -1;
                returnModel.msg = "没有权限";
                return returnModel;
            }
            returnModel = Update(datas_index,info, "db_field", "field_id");
            return returnModel;
        }
        /// <summary>
        /// Builds the where clause from whereObj, then lets PageHelp run the paged query and copies
        /// page index, total count, rows and SumInfo into a PageModel. abiao, ziduanStr, orderStr,
        /// sumObj, keyName and groupStr are passed to PageSelectBy unchanged.
        /// </summary>
        public static PageModel GetPage(int datas_index, int page, int limit, Dictionary<string, object> whereObj, string abiao, string ziduanStr, string orderStr, Dictionary<string, string> sumObj,string keyName, string groupStr)
        {
            StringBuilder stringBuilder = new StringBuilder();
            List<IDbDataParameter> paraList = new List<IDbDataParameter>();
            foreach (var item in whereObj)
            {
                // Entries with an empty value or a key that fails IsFieldName are skipped, so an
                // empty filter value adds no condition on that column.
                if (item.Value.ToString() != "" && IsFieldName(item.Key))
                {
                    stringBuilder.Append(" and " + item.Key + "=@" + item.Key);
                    paraList.Add(DBHelper.CreateParameter(item.Key, item.Value));
                }
            }
            // Turns " and a=@a and b=@b" into "where a=@a and b=@b": Remove(0, 4) drops " and",
            // and "where" is prefixed before the remaining space. Any single clause is longer than
            // 5 characters, so this step is skipped only when nothing was added, which leaves an
            // empty where string.
            if (stringBuilder.Length > 5)
            {
                stringBuilder.Remove(0, 4);
                stringBuilder.Insert(0, "where");
            }
            PageHelp ph = new PageHelp(datas_index);
            ph.PageIndex = page;
            ph.PageSize = limit;
            ph.PageSelectBy(stringBuilder.ToString(), abiao, ziduanStr, orderStr, sumObj, keyName, groupStr, paraList.ToArray());
            PageModel pm = new PageModel();
            pm.code = 0;
            pm.msg = "";
            pm.page = ph.PageIndex;
            pm.count = ph.RecordCount;
            pm.list = ph.rows;
            pm.data = ph.SumInfo;
            return pm;
        }
        
        public static string CreateID()
        {
            return Utils.CreateID;
        }
        /// <summary>
        /// Takes a new GUID in its default hyphenated form and removes the hyphens, giving 32 hex
        /// digits, the same text Guid.ToString("N") produces.
        /// </summary>
        public static string CreateKey()
        {
            string key = Guid.NewGuid().ToString();
            return key.Replace("-", "");
        }
        /// <summary>
        /// Passes the password and a fixed salt string to AES.SHA258 and returns its result.
        /// </summary>
        public static string DESEncrypt(string pass)
        {
            return AES.SHA258(pass, "SALT_PLACEHOLDER");
        }
        /// <summary>
        /// Delete, Insert and Update set code 0 and 操作成功 (operation succeeded) only when DALHelp
        /// reports true. Otherwise the model keeps the values a new ReturnModel starts with.
        /// </summary>
        public static ReturnModel Delete(int datas_index, string bzhu, object key, string abiao)
        {
            ReturnModel returnModel = new ReturnModel();
            if (DALHelp.Delete(datas_index, bzhu, key, abiao))
            {
                returnModel.code = 0;
                returnModel.msg = "操作成功";
            }
            return returnModel;
        }
        public static ReturnModel Insert(int datas_index, Dictionary<string, object> info, string abiao)
        {
            ReturnModel returnModel = new ReturnModel();
            if (DALHelp.Insert(datas_index, info, abiao))
            {
                returnModel.code = 0;
                returnModel.msg = "操作成功";
            }
            return returnModel;
        }
        public static ReturnModel Update(int datas_index, Dictionary<string, object> info, string abiao, string bzhu)
        {
            ReturnModel returnModel = new ReturnModel();
            if (DALHelp.Update(datas_index, info, abiao, bzhu))
            {
                returnModel.code = 0;
                returnModel.msg = "操作成功";
            }
            return returnModel;
        }
        /// <summary>
        /// ziduanStr defaults to every column.
        /// </summary>
        public static Dictionary<string, object> SelectKey(int datas_index, string bzhu, object key, string abiao, string ziduanStr = "*")
        {
            return DALHelp.SelectKey(datas_index, bzhu, key, abiao, ziduanStr);
        }
        public static List<Dictionary<string, object>> SelectAll(int datas_index, string abiao, string orderStr, string ziduanStr)
        {
            return DALHelp.SelectAll(datas_index, abiao, orderStr, ziduanStr);
        }
        /// <summary>
        /// Builds the where clause the same way as GetPage, but returns all matching rows unpaged.
        /// </summary>
        public static List<Dictionary<string, object>> SelectBy(int datas_index, Dictionary<string, object> whereObj, string abiao, string ziduanStr, string orderStr)
        {
            StringBuilder stringBuilder = new StringBuilder();
            List<IDbDataParameter> paraList = new List<IDbDataParameter>();
            foreach (var item in whereObj)
            {
                if (item.Value.ToString() != "" && IsFieldName(item.Key))
                {
                    stringBuilder.Append(" and " + item.Key + "=@" + item.Key);
                    paraList.Add(DBHelper.CreateParameter(item.Key, item.Value));
                }
            }
            if (stringBuilder.Length > 5)
            {
                stringBuilder.Remove(0, 4);
                stringBuilder.Insert(0, "where");
            }
            return DALHelp.SelectBy(datas_index, stringBuilder.ToString(), abiao, ziduanStr, orderStr, paraList.ToArray());
        }
        /// <summary>
        /// Accepts only a letter or underscore followed by letters, digits or underscores. For
        /// example, print_id passes, while 1abc and a.b fail. Callers apply it before splicing a
        /// key into SQL text as a column name; values still go in as parameters.
        /// </summary>
        internal static bool IsFieldName(string name)
        {
            return name != null && Regex.IsMatch(name, "^[A-Za-z_][A-Za-z0-9_]*$");
        }
    }
}
