/*
 * Provides the business operations for four tables: db_area, db_leixin, db_paytype and
 * db_jinianritype. Each operation follows the same path. When sessionid is non-empty, it first
 * checks authorization through BLLBase.CheckUserAuthorization and stops with that result on a
 * non-zero code. It then calls the DALHelp, TSHelper or PageHelp data helpers, and on success
 * passes a description to LoginBLL.RiziInsert using loginInfo. The *Where builders turn a filter
 * dictionary into a WhereModel, which the Select and Page methods hand to the data layer.
 * AreaUpdate is the only method that runs its writes inside a TSHelper transaction and also
 * maintains a reverse link list on other area rows.
 */
using CyriFen;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using System.Text.RegularExpressions;
using System.Data;
namespace BLL
{
    public partial class BaseBLL
    {
        /// <summary>
        /// Updates one db_area row and keeps other rows' area_areas2 lists consistent with this
        /// row's area_areas list, all in one transaction. info must hold area_id and area_iscate.
        /// It must also hold area_cate when area_iscate is 1, because those keys are read before
        /// the try block. A missing key there throws to the caller instead of returning code -1.
        /// The result has code 0 on commit, or -1 with a message on validation failure or
        /// exception.
        /// </summary>
        public static ReturnModel AreaUpdate(int datas_index, Dictionary<string, object> info, string sessionid)
        {
            ReturnModel return_model = new ReturnModel();
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            // An empty sessionid skips authorization entirely, and loginInfo stays an empty
            // dictionary, so the RiziInsert call at the end is skipped as well.
            if (sessionid != "")
            {
                BLLBase bllBase = new BLLBase(datas_index);
                return_model = bllBase.CheckUserAuthorization(sessionid);
                loginInfo = bllBase.loginInfo;
                if (return_model.code != 0)
                {
                    return return_model;
                }
            }
            //原来数据
            var yuanlaiInfo = DALHelp.SelectKey(datas_index, "area_id", info["area_id"].ToString(), "db_area with (nolock)", "area_name,area_areas,area_company,area_iscate,area_cate");

            // When this row is being marked with area_iscate=1, no other row with the same
            // area_cate may already carry that flag. The area_id<>@area_id condition lets a row
            // that is already flagged be saved again without failing against itself.
            if (Convert.ToInt16(info["area_iscate"]) == 1)
            {
                var listInfo = DALHelp.SelectOne(datas_index, "select area_id from db_area where area_cate=@area_cate and area_iscate=1 and area_id<>@area_id", DBHelper.CreateParameter("area_cate", DbType.Int32, info["area_cate"]), DBHelper.CreateParameter("area_id", DbType.Int32, info["area_id"]));
                if (listInfo.Count > 0)
                {
                    return_model.code = -1;
                    return_model.msg = "区域整厅已经存在";
                    return return_model;
                }
            }
            // All writes from here to TSCommit go through tsHelper, so the row update and every
            // area_areas2 change commit or roll back together.
            TSHelper tsHelper = new TSHelper(datas_index);
            try
            {
                // The row is updated from info keyed on area_id, before the link lists of other
                // rows are adjusted.
                tsHelper.Update(info, "db_area", "area_id");

                // Link maintenance runs only when the caller sends area_areas. An update without
                // that key leaves every area_areas2 untouched.
                if (info.ContainsKey("area_areas"))
                {
                    string areas = info["area_areas"].ToString();
                    string area_id = info["area_id"].ToString();
                    // First pass: every id in the new list must have this area_id in its own
                    // area_areas2. Empty pieces from doubled or trailing commas are skipped.
                    string[] area_idsarr = areas.Split(',');
                    for (int i = 0; i < area_idsarr.Length; i++)
                    {
                        if (area_idsarr[i].Length == 0) continue;
                        // This read goes through DBHelper.DBNList rather than tsHelper.
                        string area_areas2 = DBHelper.DBNList[datas_index].ExecuteScalar("select area_areas2 from db_area with (nolock) where area_id=@area_id", DBHelper.CreateParameter("area_id", DbType.Int32, area_idsarr[i]));
                        // Both sides are wrapped in commas so whole ids are compared. With
                        // area_areas2 "3,12" and area_id "2", the check is whether ",3,12,"
                        // contains ",2,". It does not, so the value becomes "3,12,2". A bare
                        // Contains("2") would have matched inside "12".
                        if (!("," + area_areas2 + ",").Contains("," + area_id + ","))
                        {
                            // An empty list takes the id alone, so the stored value never starts
                            // with a comma.
                            if (area_areas2 == "")
                            {
                                area_areas2 = area_id;
                            }
                            else
                            {
                                area_areas2 = area_areas2 + "," + area_id;
                            }
                            tsHelper.ExecuteScalar("update db_area set area_areas2=@area_areas2 where area_id=@area_id",
                                 DBHelper.CreateParameter("area_id", DbType.Int32, area_idsarr[i]),
                                 DBHelper.CreateParameter("area_areas2", DbType.String, area_areas2));
                        }
                    }

                    // Second pass: ids that were in the stored list but are absent from the new
                    // list must lose this area_id from their area_areas2. This relies on
                    // yuanlaiInfo holding area_areas.
                    string[] area_areas = yuanlaiInfo["area_areas"].ToString().Split(',');
                    for (int i = 0; i < area_areas.Length; i++)
                    {
                        if (area_areas[i].Length == 0) continue;

                        // The same comma wrapping is used, so id "1" is not treated as present in
                        // a new list "11,21".
                        if (!("," + areas + ",").Contains("," + area_areas[i] + ","))
                        {
                            string area_areas2 = DBHelper.DBNList[datas_index].ExecuteScalar("select area_areas2 from db_area with (nolock) where area_id=@area_id", DBHelper.CreateParameter("area_id", DbType.Int32, area_areas[i]));
                            if (("," + area_areas2 + ",").Contains("," + area_id + ","))
                            {
                                // Wrapping, replacing and then trimming removes the id wherever it
                                // sits. With area_areas2 "5,7,9" and area_id "7", ",5,7,9,"
                                // becomes ",5,9,", and the Substring trims it to "5,9".
                                area_areas2 = ("," + area_areas2 + ",").Replace("," + area_id + ",", ",");
                                // If the removed id was the only entry, for example "7", the
                                // wrapped ",7," reduces to ",", and the column is cleared to an
                                // empty string.
                                if (area_areas2 == ",")
                                {
                                    area_areas2 = "";
                                }
                                else
                                {
                                    area_areas2 = area_areas2.Substring(1, area_areas2.Length - 2);
                                }
                                tsHelper.ExecuteScalar("update db_area set area_areas2=@area_areas2 where area_id=@area_id",
                                     DBHelper.CreateParameter("area_id", DbType.Int32, area_areas[i]),
                                     DBHelper.CreateParameter("area_areas2", DbType.String, area_areas2));
                            }
                        }
                    }

                }

                // Runs only on the transition from area_iscate 1 to 0. It sets areacate_showarea=1
                // on the category the row belonged to before the update, which is taken from the
                // stored area_cate rather than from info.
                if (Convert.ToInt16(info["area_iscate"]) == 0 && Convert.ToInt16(yuanlaiInfo["area_iscate"]) == 1)
                {
                    tsHelper.ExecuteNonQuery("update db_areacate set areacate_showarea=1 where areacate_id=@areacate_id", DBHelper.CreateParameter("areacate_id", DbType.Int32, yuanlaiInfo["area_cate"]));
                }

                // The commit comes after every write above. Any exception before this point
                // reaches the catch and rolls all of them back.
                tsHelper.TSCommit();

                return_model.code = 0;
                return_model.msg = "操作成功";

                // The RiziInsert call happens after the commit and needs a session, a logged-in
                // user and a found stored row. Its text uses the new area_name when info carries
                // one, otherwise the stored name.
                if (sessionid != "" && loginInfo.Count > 0 && yuanlaiInfo.Count > 0)
                {
                    LoginBLL.RiziInsert(datas_index, 1, yuanlaiInfo["area_company"].ToString(), loginInfo["login_id"].ToString(), "修改桌台 " + (info.ContainsKey("area_name") ? info["area_name"] : yuanlaiInfo["area_name"]).ToString(), "桌台", loginInfo["login_store1"].ToString());
                }
                return return_model;
            }
            catch (Exception)
            {
                // Rolls back the row update and any area_areas2 or db_areacate changes already
                // made. The exception itself is not written anywhere.
                tsHelper.TSRollback();
                return_model.code = -1;
                return_model.msg = "系统错误";
                return return_model;
            }
        }
        /// <summary>
        /// Applies several db_area updates in one DALHelp.Updates call keyed on area_id. list must
        /// contain at least one element, because list[0] is read for the description. Only the
        /// first row's name is used, followed by "等". Success means Updates returned more than
        /// zero. There is no try block, so exceptions reach the caller. Unlike AreaUpdate, no
        /// area_areas2 links and no area_iscate uniqueness are maintained here.
        /// </summary>
        public static ReturnModel AreaUpdates(int datas_index, List<Dictionary<string, object>> list, string sessionid)
        {
            ReturnModel return_model = new ReturnModel();
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            
            if (sessionid != "")
            {
                BLLBase bllBase = new BLLBase(datas_index);
                return_model = bllBase.CheckUserAuthorization(sessionid);
                loginInfo = bllBase.loginInfo;
                if (return_model.code != 0)
                {
                    return return_model;
                }
            }

            var yuanlaiInfo = DALHelp.SelectKey(datas_index, "area_id", list[0]["area_id"].ToString(), "db_area with (nolock)", "area_name,area_areas,area_company");

            if (DALHelp.Updates(datas_index, list, "db_area", "area_id") > 0)
            {
                return_model.code = 0;
                return_model.msg = "操作成功";

                // This call does not test yuanlaiInfo.Count. If the first area_id is not found,
                // indexing area_company depends on what SelectKey returned.
                if (sessionid != "" && loginInfo.Count > 0)
                {
                    LoginBLL.RiziInsert(datas_index, 1, yuanlaiInfo["area_company"].ToString(), loginInfo["login_id"].ToString(), "批量修改桌台 " + yuanlaiInfo["area_name"].ToString()+"等", "桌台", loginInfo["login_store1"].ToString());
                }

            }
            else
            {
                return_model.code = -1;
                return_model.msg = "操作失败";
            }
            return return_model;
        }
        #region 用餐类型
        /// <summary>
        /// Builds the filter for db_leixin queries. Every condition is appended as " and ...", with
        /// values passed as parameters in para. Keys that are absent or hold an empty string add
        /// nothing. The result's where is either "" or a string starting with "where".
        /// </summary>
        public static WhereModel LeixinWhere(Dictionary<string, object> whereObj)
        {
            WhereModel return_whereModel = new WhereModel();
            StringBuilder sqlWhere = new StringBuilder();
            if (whereObj.ContainsKey("leixin_company") && whereObj["leixin_company"].ToString() != "")
            {
                sqlWhere.Append(" and leixin_company=@leixin_company");
                return_whereModel.para.Add(DBHelper.CreateParameter("leixin_company", DbType.Int32, whereObj["leixin_company"]));
            }
            if (whereObj.ContainsKey("leixin_isok") && whereObj["leixin_isok"].ToString() != "")
            {
                sqlWhere.Append(" and leixin_isok=@leixin_isok");
                return_whereModel.para.Add(DBHelper.CreateParameter("leixin_isok", DbType.Int16, whereObj["leixin_isok"]));
            }

            // keyfield is concatenated into the SQL text as a column name, so it must match an
            // identifier pattern of letters, digits, underscores and dots. A keyword without a
            // keyfield key throws when the regex reads whereObj["keyfield"]. If keyfield fails the
            // pattern, the keyword filter is dropped silently.
            if (whereObj.ContainsKey("keyword") && whereObj["keyword"].ToString() != "" && Regex.IsMatch(whereObj["keyfield"].ToString(), @"^[A-Za-z_][A-Za-z0-9_.]*$"))
            {
                // leixin_name is matched as a substring with charindex. Any other column is
                // compared for equality against the keyword, which is sent as a string parameter.
                if (whereObj["keyfield"].ToString() == "leixin_name")
                {
                    sqlWhere.Append(" and charindex(@keyword," + whereObj["keyfield"].ToString() + ")>0");
                }
                else
                {
                    sqlWhere.Append(" and " + whereObj["keyfield"].ToString() + "=@keyword");
                }
                return_whereModel.para.Add(DBHelper.CreateParameter("keyword", DbType.String, whereObj["keyword"]));
            }
            // Turns the first " and" into "where". For example, " and leixin_isok=@leixin_isok"
            // loses its first four characters to become " leixin_isok=@leixin_isok", which then
            // becomes "where leixin_isok=@leixin_isok". Every condition is longer than five
            // characters, so an empty builder stays "" and no bare "where" is produced.
            if (sqlWhere.Length > 5)
            {
                sqlWhere.Remove(0, 4);
                sqlWhere.Insert(0, "where");
            }
            return_whereModel.where = sqlWhere.ToString();

            return return_whereModel;
        }
        /// <summary>
        /// Returns all matching db_leixin rows without paging, in the order given by orderStr,
        /// inside return_model.list.
        /// </summary>
        public static ReturnModel LeixinSelect(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            ReturnModel return_model = new ReturnModel();
            if (sessionid != "")
            {
                BLLBase bllBase = new BLLBase(datas_index);
                return_model = bllBase.CheckUserAuthorization(sessionid);
                var loginInfo = bllBase.loginInfo;
                if (return_model.code != 0)
                {
                    return return_model;
                }
            }

            var _where = LeixinWhere(whereObj);
            // The left join keeps types whose leixin_yqhmb matches no db_yqhmb row. Their
            // yqhmb_name is null, which includes the default 0 set by LeixinInsert unless a yqhmb
            // row has id 0.
            var e_datafrom = @"db_leixin with (nolock) left join db_yqhmb with (nolock) on yqhmb_id=leixin_yqhmb";
            // leixin_children is a constant 0 column in every returned row.
            var e_column = @"leixin_id,leixin_company,leixin_name,leixin_parent,leixin_path,leixin_depth,leixin_order,leixin_isok,leixin_type,leixin_moren,leixin_yqhmb,0 as leixin_children,yqhmb_name";
            return_model.list = DALHelp.SelectBy(datas_index, _where.where, e_datafrom, e_column, orderStr, _where.para.ToArray());

            return_model.code = 0;
            return_model.msg = "";

            return return_model;
        }

        /// <summary>
        /// Unlike the Select methods, this always checks authorization, even for an empty
        /// sessionid. It returns the whole db_leixin row in data on the same ReturnModel that the
        /// check produced.
        /// </summary>
        public static ReturnModel LeixinOne(int datas_index, int leixin_id, string sessionid)
        {
            BLLBase bllBase = new BLLBase(datas_index);
            var return_model = bllBase.CheckUserAuthorization(sessionid);
            var loginInfo = bllBase.loginInfo;
            if (return_model.code != 0)
            {
                return return_model;
            }

            return_model.data = BLLHelp.SelectKey(datas_index, "leixin_id", leixin_id, "db_leixin with (nolock)", "*");
            return return_model;
        }

        /// <summary>
        /// Inserts a db_leixin row from info. Missing leixin_moren and leixin_yqhmb are defaulted
        /// to 0 in the caller's own dictionary, so they are included in the insert. leixin_company
        /// and leixin_name must be present when the new row is a default or when a logged-in user
        /// triggers the RiziInsert call.
        /// </summary>
        public static ReturnModel LeixinInsert(int datas_index, Dictionary<string, object> info, string sessionid)
        {
            ReturnModel return_model = new ReturnModel();
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase bllBase = new BLLBase(datas_index);
                return_model = bllBase.CheckUserAuthorization(sessionid);
                loginInfo = bllBase.loginInfo;
                if (return_model.code != 0)
                {
                    return return_model;
                }
            }
            if (!info.ContainsKey("leixin_moren"))
            {
                info["leixin_moren"] = 0;
            }
            if (!info.ContainsKey("leixin_yqhmb"))
            {
                info["leixin_yqhmb"] = 0;
            }
            try
            {
                // A new default (leixin_moren=1) first clears the flag on the company's other
                // rows, keeping at most one default per leixin_company on this path. The clear and
                // the insert are separate statements outside any transaction.
                if (Convert.ToInt16(info["leixin_moren"]) == 1)
                {
                    //更新以前默认值
                    DBHelper.DBNList[datas_index].ExecuteNonQuery("update db_leixin set leixin_moren=0" +
                      " where leixin_company=@leixin_company and leixin_moren=1", DBHelper.CreateParameter("leixin_company", DbType.Int32, info["leixin_company"]));
                }

                DALHelp.Insert(datas_index, info, "db_leixin");
                return_model.code = 0;
                return_model.msg = "操作成功";

                if (sessionid != "" && loginInfo.Count > 0)
                {
                    LoginBLL.RiziInsert(datas_index, 1, info["leixin_company"].ToString(), loginInfo["login_id"].ToString(), "添加用餐类型 " + info["leixin_name"].ToString(), "用餐类型", loginInfo["login_store1"].ToString());
                }
                return return_model;
            }
            catch (Exception e)
            {
                Log.WriteSysLog(e.ToString());
                return_model.code = -1;
                return_model.msg = "系统错误";
                return return_model;
            }
        }

        /// <summary>
        /// Deletes one db_leixin row by id. Name and company are read beforehand because the row is
        /// gone once the delete succeeds, and the RiziInsert text needs them.
        /// </summary>
        public static ReturnModel LeixinDelete(int datas_index, string leixin_id, string sessionid)
        {
            ReturnModel return_model = new ReturnModel();
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            
            if (sessionid != "")
            {
                BLLBase bllBase = new BLLBase(datas_index);
                return_model = bllBase.CheckUserAuthorization(sessionid);
                loginInfo = bllBase.loginInfo;
                if (return_model.code != 0)
                {
                    return return_model;
                }
            }

            var yuanlaiInfo = DALHelp.SelectKey(datas_index, "leixin_id", leixin_id, "db_leixin with (nolock)", "leixin_name,leixin_company");
            try
            {
                DALHelp.Delete(datas_index, "leixin_id", leixin_id, "db_leixin");
                return_model.code = 0;
                return_model.msg = "操作成功";

                // Requires a found stored row, so deleting an unknown id still returns code 0 but
                // makes no RiziInsert call.
                if (sessionid != "" && loginInfo.Count > 0 && yuanlaiInfo.Count > 0)
                {
                    LoginBLL.RiziInsert(datas_index, 1, yuanlaiInfo["leixin_company"].ToString(), loginInfo["login_id"].ToString(), "删除用餐类型 " + yuanlaiInfo["leixin_name"].ToString(), "用餐类型", loginInfo["login_store1"].ToString());
                }
                return return_model;
            }
            catch (Exception e)
            {
                Log.WriteSysLog(e.ToString());
                return_model.code = -1;
                return_model.msg = "系统错误";
                return return_model;
            }
        }

        /// <summary>
        /// Updates one db_leixin row keyed on info["leixin_id"], which must be present because it
        /// is read before the try block.
        /// </summary>
        public static ReturnModel LeixinUpdate(int datas_index, Dictionary<string, object> info, string sessionid)
        {
            ReturnModel return_model = new ReturnModel();
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            
            if (sessionid != "")
            {
                BLLBase bllBase = new BLLBase(datas_index);
                return_model = bllBase.CheckUserAuthorization(sessionid);
                loginInfo = bllBase.loginInfo;
                if (return_model.code != 0)
                {
                    return return_model;
                }
            }

            var yuanlaiInfo = DALHelp.SelectKey(datas_index, "leixin_id", info["leixin_id"].ToString(), "db_leixin with (nolock)", "leixin_name,leixin_company");
            try
            {
                // When the row becomes the default, other defaults of the same company are cleared
                // first. The company is taken from the stored row rather than from info.
                // leixin_id<>@leixin_id keeps the row being saved from clearing itself, although
                // the following Update sets its value anyway.
                if (info.ContainsKey("leixin_moren") && Convert.ToInt16(info["leixin_moren"]) == 1)
                {
                    //更新以前默认值
                    DBHelper.DBNList[datas_index].ExecuteNonQuery("update db_leixin set leixin_moren=0" +
                      " where leixin_company=@leixin_company and leixin_moren=1 and leixin_id<>@leixin_id", DBHelper.CreateParameter("leixin_company", DbType.Int32, yuanlaiInfo["leixin_company"]), DBHelper.CreateParameter("leixin_id", DbType.Int32, info["leixin_id"]));
                }
                DALHelp.Update(datas_index, info, "db_leixin", "leixin_id");
                return_model.code = 0;
                return_model.msg = "操作成功";
                if (sessionid != "" && loginInfo.Count > 0 && yuanlaiInfo.Count > 0)
                {
                    // Uses the new leixin_name if supplied, otherwise the stored one.
                    LoginBLL.RiziInsert(datas_index, 1, yuanlaiInfo["leixin_company"].ToString(), loginInfo["login_id"].ToString(), "修改用餐类型 " + (info.ContainsKey("leixin_name") ? info["leixin_name"] : yuanlaiInfo["leixin_name"]).ToString(), "用餐类型", loginInfo["login_store1"].ToString());
                }
                return return_model;
            }
            catch (Exception e)
            {
                Log.WriteSysLog(e.ToString());
                return_model.code = -1;
                return_model.msg = "系统错误";
                return return_model;
            }
        }
        
        /// <summary>
        /// Batch update for db_leixin. It always checks authorization, including for an empty
        /// sessionid, and needs a non-empty list because list[0] supplies the description row. The
        /// RiziInsert text names the first row plus the list count, for example "...等3个" for three
        /// entries.
        /// </summary>
        public static ReturnModel LeixinUpdates(int datas_index, List<Dictionary<string, object>> list, string sessionid)
        {
            BLLBase bllBase = new BLLBase(datas_index);
            var return_model = bllBase.CheckUserAuthorization(sessionid);
            var loginInfo = bllBase.loginInfo;
            if (return_model.code != 0)
            {
                return return_model;
            }
            var yuanlaiInfo = DALHelp.SelectKey(datas_index, "leixin_id", list[0]["leixin_id"].ToString(), "db_leixin with (nolock)", "leixin_name,leixin_company");
            if (DALHelp.Updates(datas_index, list, "db_leixin", "leixin_id") > 0)
            {
                return_model.code = 0;
                return_model.msg = "操作成功";
                if (loginInfo.Count > 0 && yuanlaiInfo.Count > 0)
                {
                    LoginBLL.RiziInsert(datas_index, 1, yuanlaiInfo["leixin_company"].ToString(), loginInfo["login_id"].ToString(), "批量修改用餐类型 " + yuanlaiInfo["leixin_name"].ToString()+"等"+list.Count.ToString()+"个", "用餐类型", loginInfo["login_store1"].ToString());
                }
            }
            else
            {
                return_model.code = -1;
                return_model.msg = "操作失败";
            }
            return return_model;
        }
        #endregion
        #region 支付方式
        /// <summary>
        /// Builds the filter for db_paytype. Rows with paytype_company=-1 are treated as shared
        /// across companies. Filtering by "-1" returns only those shared rows, while filtering by a
        /// real company returns the shared rows together with that company's own.
        /// </summary>
        public static WhereModel PaytypeWhere(Dictionary<string, object> whereObj)
        {
            WhereModel return_whereModel = new WhereModel();
            StringBuilder sqlWhere = new StringBuilder();
            if (whereObj.ContainsKey("paytype_company") && whereObj["paytype_company"].ToString() != "")
            {
                // The value is compared as a string, so "-1" is the only form taking the
                // shared-only branch. That branch adds no parameter because the constant is
                // written into the SQL.
                if (whereObj["paytype_company"].ToString() == "-1")
                {
                    sqlWhere.Append(" and paytype_company=-1");
                }
                else
                {
                    // For company 5 the final clause reads "where (paytype_company=-1 or
                    // paytype_company=@paytype_company)", with the parameter set to 5. The
                    // parentheses keep the or from absorbing later and conditions.
                    sqlWhere.Append(" and (paytype_company=-1 or paytype_company=@paytype_company)");
                    return_whereModel.para.Add(DBHelper.CreateParameter("paytype_company", DbType.Int32, whereObj["paytype_company"]));
                }
            }

            // keyfield has the same requirements as in LeixinWhere: it must exist when keyword is
            // non-empty and must match the identifier pattern, because it is concatenated into the
            // SQL.
            if (whereObj.ContainsKey("keyword") && whereObj["keyword"].ToString() != "" && Regex.IsMatch(whereObj["keyfield"].ToString(), @"^[A-Za-z_][A-Za-z0-9_.]*$"))
            {
                if (whereObj["keyfield"].ToString() == "paytype_name")
                {
                    sqlWhere.Append(" and charindex(@keyword," + whereObj["keyfield"].ToString() + ")>0");
                }
                else
                {
                    sqlWhere.Append(" and " + whereObj["keyfield"].ToString() + "=@keyword");
                }
                return_whereModel.para.Add(DBHelper.CreateParameter("keyword", DbType.String, whereObj["keyword"]));
            }
            
            // The same "and"-to-"where" rewrite as in LeixinWhere, leaving "" when no condition
            // applies.
            if (sqlWhere.Length > 5)
            {
                sqlWhere.Remove(0, 4);
                sqlWhere.Insert(0, "where");
            }
            return_whereModel.where = sqlWhere.ToString();

            return return_whereModel;
        }
                
        /// <summary>
        /// Returns one page of db_paytype rows. page and limit go to PageHelp, which receives
        /// paytype_id as the key, no sum expression and an empty extra-ordering dictionary. An
        /// authorization failure is copied into the PageModel's code and msg instead of returning a
        /// ReturnModel.
        /// </summary>
        public static PageModel PaytypePage(int datas_index, int page, int limit, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            var pageModel = new PageModel();
            ReturnModel return_model = new ReturnModel();
            if (sessionid != "")
            {
                BLLBase bllBase = new BLLBase(datas_index);
                return_model = bllBase.CheckUserAuthorization(sessionid);
                var loginInfo = bllBase.loginInfo;
                if (return_model.code != 0)
                {
                    pageModel.code = return_model.code;
                    pageModel.msg = return_model.msg;
                    return pageModel;
                }
            }
            var _where = PaytypeWhere(whereObj);

            var e_datafrom = "db_paytype with (nolock)";
            var e_column = @"paytype_id,paytype_company,paytype_name,paytype_order,paytype_isok,paytype_isactive";
            var key = "paytype_id";
            var sumstr = "";
            var dictorderby = new Dictionary<string, string>();
            var helper = new PageHelp(datas_index);
            helper.PageIndex = page;
            helper.PageSize = limit;
            helper.PageSelectBy(_where.where, e_datafrom, e_column, orderStr, dictorderby, key, sumstr, _where.para.ToArray());
            pageModel.code = 0;
            pageModel.msg = "";
            // page is read back from helper.PageIndex after the query rather than echoed from the
            // argument, and count comes from helper.RecordCount.
            pageModel.page = helper.PageIndex;
            pageModel.count = helper.RecordCount;
            pageModel.list = helper.rows;
            // sumstr is empty, so data carries whatever SumInfo PageHelp produces for no sum
            // expression.
            pageModel.data = helper.SumInfo;

            return pageModel;
        }

        /// <summary>
        /// Returns all matching db_paytype rows unpaged, with the same filter and columns as
        /// PaytypePage.
        /// </summary>
        public static ReturnModel PaytypeSelect(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            ReturnModel return_model = new ReturnModel();
            if (sessionid != "")
            {
                BLLBase bllBase = new BLLBase(datas_index);
                return_model = bllBase.CheckUserAuthorization(sessionid);
                var loginInfo = bllBase.loginInfo;
                if (return_model.code != 0)
                {
                    return return_model;
                }
            }

            var _where = PaytypeWhere(whereObj);
            var e_datafrom = "db_paytype with (nolock)";
            var e_column = @"paytype_id,paytype_company,paytype_name,paytype_order,paytype_isok,paytype_isactive";
            return_model.list = DALHelp.SelectBy(datas_index, _where.where, e_datafrom, e_column, orderStr, _where.para.ToArray());

            return_model.code = 0;
            return_model.msg = "";

            return return_model;
        }

        /// <summary>
        /// Always checks authorization, even for an empty sessionid, then returns the full
        /// db_paytype row in data.
        /// </summary>
        public static ReturnModel PaytypeOne(int datas_index, int paytype_id, string sessionid)
        {
            BLLBase bllBase = new BLLBase(datas_index);
            var return_model = bllBase.CheckUserAuthorization(sessionid);
            var loginInfo = bllBase.loginInfo;
            if (return_model.code != 0)
            {
                return return_model;
            }

            return_model.data = BLLHelp.SelectKey(datas_index, "paytype_id", paytype_id, "db_paytype with (nolock)", "*");
            return return_model;
        }

        /// <summary>
        /// Inserts a db_paytype row. A missing paytype_isactive defaults to 1 in the caller's
        /// dictionary. paytype_company and paytype_name must be present if the RiziInsert call
        /// runs.
        /// </summary>
        public static ReturnModel PaytypeInsert(int datas_index, Dictionary<string, object> info, string sessionid)
        {
            ReturnModel return_model = new ReturnModel();
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase bllBase = new BLLBase(datas_index);
                return_model = bllBase.CheckUserAuthorization(sessionid);
                loginInfo = bllBase.loginInfo;
                if (return_model.code != 0)
                {
                    return return_model;
                }
            }
            if (!info.ContainsKey("paytype_isactive"))
            {
                info["paytype_isactive"] = 1;
            }
             
            try
            {
                DALHelp.Insert(datas_index, info, "db_paytype");
                return_model.code = 0;
                return_model.msg = "操作成功";

                if (sessionid != "" && loginInfo.Count > 0)
                {
                    LoginBLL.RiziInsert(datas_index, 1, info["paytype_company"].ToString(), loginInfo["login_id"].ToString(), "添加支付方式 " + info["paytype_name"].ToString(), "支付方式", loginInfo["login_store1"].ToString());
                }
                return return_model;
            }
            catch (Exception e)
            {
                Log.WriteSysLog(e.ToString());
                return_model.code = -1;
                return_model.msg = "系统错误";
                return return_model;
            }
        }

        /// <summary>
        /// Deletes a db_paytype row by id. Name and company are read first so the RiziInsert text
        /// can name the deleted row. An unknown id still returns code 0 without a RiziInsert call.
        /// </summary>
        public static ReturnModel PaytypeDelete(int datas_index, string paytype_id, string sessionid)
        {
            ReturnModel return_model = new ReturnModel();
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            
            if (sessionid != "")
            {
                BLLBase bllBase = new BLLBase(datas_index);
                return_model = bllBase.CheckUserAuthorization(sessionid);
                loginInfo = bllBase.loginInfo;
                if (return_model.code != 0)
                {
                    return return_model;
                }
            }

            var yuanlaiInfo = DALHelp.SelectKey(datas_index, "paytype_id", paytype_id, "db_paytype with (nolock)", "paytype_name,paytype_company");
            try
            {
                DALHelp.Delete(datas_index, "paytype_id", paytype_id, "db_paytype");
                return_model.code = 0;
                return_model.msg = "操作成功";

                if (sessionid != "" && loginInfo.Count > 0 && yuanlaiInfo.Count > 0)
                {
                    LoginBLL.RiziInsert(datas_index, 1, yuanlaiInfo["paytype_company"].ToString(), loginInfo["login_id"].ToString(), "删除支付方式 " + yuanlaiInfo["paytype_name"].ToString(), "支付方式", loginInfo["login_store1"].ToString());
                }
                return return_model;
            }
            catch (Exception e)
            {
                Log.WriteSysLog(e.ToString());
                return_model.code = -1;
                return_model.msg = "系统错误";
                return return_model;
            }
        }

        /// <summary>
        /// Updates a db_paytype row keyed on info["paytype_id"]. That key is read before the try
        /// block, so a missing key throws to the caller. There is no default-flag handling as there
        /// is for db_leixin.
        /// </summary>
        public static ReturnModel PaytypeUpdate(int datas_index, Dictionary<string, object> info, string sessionid)
        {
            ReturnModel return_model = new ReturnModel();
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            
            if (sessionid != "")
            {
                BLLBase bllBase = new BLLBase(datas_index);
                return_model = bllBase.CheckUserAuthorization(sessionid);
                loginInfo = bllBase.loginInfo;
                if (return_model.code != 0)
                {
                    return return_model;
                }
            }

            var yuanlaiInfo = DALHelp.SelectKey(datas_index, "paytype_id", info["paytype_id"].ToString(), "db_paytype with (nolock)", "paytype_name,paytype_company");
            try
            {
                DALHelp.Update(datas_index, info, "db_paytype", "paytype_id");
                return_model.code = 0;
                return_model.msg = "操作成功";
                
                if (sessionid != "" && loginInfo.Count > 0 && yuanlaiInfo.Count > 0)
                {
                    // Uses the new paytype_name if supplied, otherwise the stored one.
                    LoginBLL.RiziInsert(datas_index, 1, yuanlaiInfo["paytype_company"].ToString(), loginInfo["login_id"].ToString(), "修改支付方式 " + (info.ContainsKey("paytype_name") ? info["paytype_name"] : yuanlaiInfo["paytype_name"]).ToString(), "支付方式", loginInfo["login_store1"].ToString());
                }

                return return_model;
            }
            catch (Exception e)
            {
                Log.WriteSysLog(e.ToString());
                return_model.code = -1;
                return_model.msg = "系统错误";
                return return_model;
            }
        }
        
        /// <summary>
        /// Batch update for db_paytype. It always checks authorization and needs a non-empty list
        /// for the description row. Success means DALHelp.Updates returned more than zero. The
        /// RiziInsert text carries the first row's name and the list count.
        /// </summary>
        public static ReturnModel PaytypeUpdates(int datas_index, List<Dictionary<string, object>> list, string sessionid)
        {
            BLLBase bllBase = new BLLBase(datas_index);
            var return_model = bllBase.CheckUserAuthorization(sessionid);
            var loginInfo = bllBase.loginInfo;
            if (return_model.code != 0)
            {
                return return_model;
            }
            var yuanlaiInfo = DALHelp.SelectKey(datas_index, "paytype_id", list[0]["paytype_id"].ToString(), "db_paytype with (nolock)", "paytype_name,paytype_company");
            if (DALHelp.Updates(datas_index, list, "db_paytype", "paytype_id") > 0)
            {
                return_model.code = 0;
                return_model.msg = "操作成功";

                if (loginInfo.Count > 0 && yuanlaiInfo.Count > 0)
                {
                    LoginBLL.RiziInsert(datas_index, 1, yuanlaiInfo["paytype_company"].ToString(),loginInfo["login_id"].ToString(), "批量修改支付方式 " + yuanlaiInfo["paytype_name"].ToString() + "等" + list.Count.ToString() + "个", "支付方式", loginInfo["login_store1"].ToString());
                }
            }
            else
            {
                return_model.code = -1;
                return_model.msg = "操作失败";
            }
            return return_model;
        }
        #endregion
        #region 纪念日类型
        /// <summary>
        /// Builds the db_jinianritype filter with the same shared-row rule as PaytypeWhere: "-1"
        /// returns only jinianritype_company=-1 rows, and any other company returns those plus its
        /// own.
        /// </summary>
        public static WhereModel JinianritypeWhere(Dictionary<string, object> whereObj)
        {
            WhereModel return_whereModel = new WhereModel();
            StringBuilder sqlWhere = new StringBuilder();
            if (whereObj.ContainsKey("jinianritype_company") && whereObj["jinianritype_company"].ToString() != "")
            {
                if (whereObj["jinianritype_company"].ToString() == "-1")
                {
                    sqlWhere.Append(" and jinianritype_company=-1");
                }
                else
                {
                    sqlWhere.Append(" and (jinianritype_company=-1 or jinianritype_company=@jinianritype_company)");
                    return_whereModel.para.Add(DBHelper.CreateParameter("jinianritype_company", DbType.Int32, whereObj["jinianritype_company"]));
                }
            }

            // keyfield must exist when keyword is non-empty and must match the identifier pattern
            // before it is concatenated into SQL. jinianritype_name is matched as a substring and
            // other columns by equality.
            if (whereObj.ContainsKey("keyword") && whereObj["keyword"].ToString() != "" && Regex.IsMatch(whereObj["keyfield"].ToString(), @"^[A-Za-z_][A-Za-z0-9_.]*$"))
            {
                if (whereObj["keyfield"].ToString() == "jinianritype_name")
                {
                    sqlWhere.Append(" and charindex(@keyword," + whereObj["keyfield"].ToString() + ")>0");
                }
                else
                {
                    sqlWhere.Append(" and " + whereObj["keyfield"].ToString() + "=@keyword");
                }
                return_whereModel.para.Add(DBHelper.CreateParameter("keyword", DbType.String, whereObj["keyword"]));
            }
            
            // Replaces the leading " and" with "where", or leaves "" when no condition was added.
            if (sqlWhere.Length > 5)
            {
                sqlWhere.Remove(0, 4);
                sqlWhere.Insert(0, "where");
            }
            return_whereModel.where = sqlWhere.ToString();

            return return_whereModel;
        }
                
        /// <summary>
        /// Pages db_jinianritype rows through PageHelp, with jinianritype_id as the key and no sum
        /// expression. An authorization failure returns only code and msg in the PageModel.
        /// </summary>
        public static PageModel JinianritypePage(int datas_index, int page, int limit, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            var pageModel = new PageModel();
            ReturnModel return_model = new ReturnModel();
            if (sessionid != "")
            {
                BLLBase bllBase = new BLLBase(datas_index);
                return_model = bllBase.CheckUserAuthorization(sessionid);
                var loginInfo = bllBase.loginInfo;
                if (return_model.code != 0)
                {
                    pageModel.code = return_model.code;
                    pageModel.msg = return_model.msg;
                    return pageModel;
                }
            }
            var _where = JinianritypeWhere(whereObj);

            var e_datafrom = "db_jinianritype with (nolock)";
            var e_column = @"jinianritype_id,jinianritype_company,jinianritype_name,jinianritype_order,jinianritype_isok";
            var key = "jinianritype_id";
            var sumstr = "";
            var dictorderby = new Dictionary<string, string>();
            var helper = new PageHelp(datas_index);
            helper.PageIndex = page;
            helper.PageSize = limit;
            helper.PageSelectBy(_where.where, e_datafrom, e_column, orderStr, dictorderby, key, sumstr, _where.para.ToArray());
            pageModel.code = 0;
            pageModel.msg = "";
            pageModel.page = helper.PageIndex;
            pageModel.count = helper.RecordCount;
            pageModel.list = helper.rows;
            pageModel.data = helper.SumInfo;

            return pageModel;
        }

        /// <summary>
        /// Returns every matching db_jinianritype row unpaged, in orderStr order.
        /// </summary>
        public static ReturnModel JinianritypeSelect(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            ReturnModel return_model = new ReturnModel();
            if (sessionid != "")
            {
                BLLBase bllBase = new BLLBase(datas_index);
                return_model = bllBase.CheckUserAuthorization(sessionid);
                var loginInfo = bllBase.loginInfo;
                if (return_model.code != 0)
                {
                    return return_model;
                }
            }

            var _where = JinianritypeWhere(whereObj);
            var e_datafrom = "db_jinianritype with (nolock)";
            var e_column = @"jinianritype_id,jinianritype_company,jinianritype_name,jinianritype_order,jinianritype_isok";
            return_model.list = DALHelp.SelectBy(datas_index, _where.where, e_datafrom, e_column, orderStr, _where.para.ToArray());

            return_model.code = 0;
            return_model.msg = "";

            return return_model;
        }

        /// <summary>
        /// Always checks authorization, then returns the full db_jinianritype row in data.
        /// </summary>
        public static ReturnModel JinianritypeOne(int datas_index, int jinianritype_id, string sessionid)
        {
            BLLBase bllBase = new BLLBase(datas_index);
            var return_model = bllBase.CheckUserAuthorization(sessionid);
            var loginInfo = bllBase.loginInfo;
            if (return_model.code != 0)
            {
                return return_model;
            }

            return_model.data = BLLHelp.SelectKey(datas_index, "jinianritype_id", jinianritype_id, "db_jinianritype with (nolock)", "*");
            return return_model;
        }

        /// <summary>
        /// Inserts a db_jinianritype row as given, with no defaults filled in. jinianritype_company
        /// and jinianritype_name must be present when a logged-in user triggers the RiziInsert
        /// call. Exceptions are written to the system log and returned as code -1.
        /// </summary>
        public static ReturnModel JinianritypeInsert(int datas_index, Dictionary<string, object> info, string sessionid)
        {
            ReturnModel return_model = new ReturnModel();
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase bllBase = new BLLBase(datas_index);
                return_model = bllBase.CheckUserAuthorization(sessionid);
                loginInfo = bllBase.loginInfo;
                if (return_model.code != 0)
                {
                    return return_model;
                }
            }
            
            try
            {
                DALHelp.Insert(datas_index, info, "db_jinianritype");
                return_model.code = 0;
                return_model.msg = "操作成功";

                if (sessionid != "" && loginInfo.Count > 0)
                {
                    LoginBLL.RiziInsert(datas_index, 1, info["jinianritype_company"].ToString(), loginInfo["login_id"].ToString(), "添加纪念日类型 " + info["jinianritype_name"].ToString(), "纪念日类型", loginInfo["login_store1"].ToString());
                }
                return return_model;
            }
            catch (Exception e)
            {
                Log.WriteSysLog(e.ToString());
                return_model.code = -1;
                return_model.msg = "系统错误";
                return return_model;
            }
        }
        #endregion
    }
}
