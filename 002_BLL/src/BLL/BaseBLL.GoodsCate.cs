/*
 * Builds SQL filters and runs queries and writes for goods categories (db_goodscate) and goods
 * (db_goods), returning results as ReturnModel or PageModel objects. The two *Where builders turn
 * a dictionary of optional filters into a WHERE string plus a matching parameter list, and the
 * select and page methods pass both to the DALHelp or PageHelp query helpers. Each public
 * operation can first call CheckUserAuthorization with the session id and returns that result
 * unchanged when its code is non-zero. The insert, delete and update methods record an operation
 * log through LoginBLL.RiziInsert only after the write succeeds and only when a session produced
 * login info.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Text.RegularExpressions;
using CyriFen;


namespace BLL
{
    /// <summary>
    /// 基础BLL类，包含通用的查询和操作方法
    /// </summary>
    public partial class BaseBLL
    {
        /// <summary>
        /// Accepts a column name only if it is non-null and matches an identifier pattern: a letter
        /// or underscore first, then letters, digits, underscores or dots. For example
        /// "goodscate_code" and "t.col" pass, while "a b" or "x;y" fail.
        /// </summary>
        private static bool IsSafeField(string field)
        {
            return field != null && Regex.IsMatch(field, "^[A-Za-z_][A-Za-z0-9_.]*$");
        }

        /// <summary>
        /// Each filter key is applied only when it is present and its ToString() is not empty, and
        /// each adds an " and ..." fragment, usually with one named parameter. The leading " and"
        /// is turned into "where" at the end, so an empty dictionary yields an empty where string
        /// and no parameters.
        /// </summary>
        public static WhereModel GoodsCateWhere(Dictionary<string, object> whereObj)
        {
            WhereModel wmodel = new WhereModel();
            StringBuilder wheresb = new StringBuilder();
            // Filter values are passed as DB parameters typed Int32, String or Int16 and are not
            // inserted into the SQL text. Only keyfield is concatenated, and it is checked against
            // a fixed name or IsSafeField first.
            if (whereObj.ContainsKey("goodscate_company") && whereObj["goodscate_company"].ToString() != "")
            {
                wheresb.Append(" and goodscate_company=@goodscate_company");
                wmodel.para.Add(DBHelper.CreateParameter("goodscate_company", DbType.Int32, whereObj["goodscate_company"]));
            }
            if (whereObj.ContainsKey("goodscate_store") && whereObj["goodscate_store"].ToString() != "")
            {
                wheresb.Append(" and goodscate_store=@goodscate_store");
                wmodel.para.Add(DBHelper.CreateParameter("goodscate_store", DbType.Int32, whereObj["goodscate_store"]));
            }
            if (whereObj.ContainsKey("goodscate_parent") && whereObj["goodscate_parent"].ToString() != "")
            {
                wheresb.Append(" and goodscate_parent=@goodscate_parent");
                wmodel.para.Add(DBHelper.CreateParameter("goodscate_parent", DbType.Int32, whereObj["goodscate_parent"]));
            }
            if (whereObj.ContainsKey("goodscate_api") && whereObj["goodscate_api"].ToString() != "")
            {
                wheresb.Append(" and goodscate_api=@goodscate_api");
                wmodel.para.Add(DBHelper.CreateParameter("goodscate_api", DbType.String, whereObj["goodscate_api"]));
            }
            // Only the value "1" adds a condition (parent greater than 0). Any other non-empty
            // value for goodscate_istop adds nothing.
            if (whereObj.ContainsKey("goodscate_istop") && whereObj["goodscate_istop"].ToString() != "")
            {
                if (whereObj["goodscate_istop"].ToString() == "1")
                {
                    wheresb.Append(" and goodscate_parent>0");
                }
            }
            if (whereObj.ContainsKey("goodscate_isok") && whereObj["goodscate_isok"].ToString() != "")
            {
                wheresb.Append(" and goodscate_isok=@goodscate_isok");
                wmodel.para.Add(DBHelper.CreateParameter("goodscate_isok", DbType.Int16, whereObj["goodscate_isok"]));
            }
            // When keyword is non-empty, the dictionary must also hold keyfield, because it is
            // read without a ContainsKey check.
            if (whereObj.ContainsKey("keyword") && whereObj["keyword"].ToString() != "")
            {
                // A goodscate_name keyfield gets a substring match through charindex. For example,
                // keyword "tea" matches "milk tea".
                if (whereObj["keyfield"].ToString() == "goodscate_name")
                {
                    wheresb.Append(" and charindex(@keyword," + whereObj["keyfield"].ToString() + ")>0");
                }
                else if (IsSafeField(whereObj["keyfield"].ToString()))
                {
                    // Any other keyfield that passes IsSafeField is compared for exact equality,
                    // with the field name written into the SQL text.
                    wheresb.Append(" and " + whereObj["keyfield"].ToString() + "=@keyword");
                }
                else
                {
                    // A keyfield that fails the pattern check forces a false condition, so the
                    // query returns no rows instead of dropping the filter.
                    wheresb.Append(" and 1=2");
                }
                // The keyword parameter is added in all three branches, including the 1=2 one,
                // where it goes unused but does no harm.
                wmodel.para.Add(DBHelper.CreateParameter("keyword", DbType.String, whereObj["keyword"]));
            }
            // A comma-separated id list such as "3,7,9" is split on the server with STRING_SPLIT
            // and each piece is cast to INT. An empty list selects nothing through 1=2.
            if (whereObj.ContainsKey("goodscate_ids"))
            {
                if (whereObj["goodscate_ids"].ToString() != "")
                {
                    wheresb.Append(" and goodscate_id in (SELECT CAST(value AS INT) FROM STRING_SPLIT(@goodscate_ids, ','))");
                    wmodel.para.Add(DBHelper.CreateParameter("goodscate_ids", DbType.String, whereObj["goodscate_ids"]));
                }
                else
                {
                    wheresb.Append(" and 1=2");
                }
            }
            // Unlike goodscate_ids, an empty exclusion list adds no condition, so nothing is
            // excluded.
            if (whereObj.ContainsKey("goodscate_idsno"))
            {
                if (whereObj["goodscate_idsno"].ToString() != "")
                {
                    wheresb.Append(" and goodscate_id not in (SELECT CAST(value AS INT) FROM STRING_SPLIT(@goodscate_idsno, ','))");
                    wmodel.para.Add(DBHelper.CreateParameter("goodscate_idsno", DbType.String, whereObj["goodscate_idsno"]));
                }
            }
            // kds_id "0" keeps categories with no type-2 db_kdsgoods link to any kds. Any other
            // value keeps categories linked to that kds id.
            if (whereObj.ContainsKey("kds_id") && whereObj["kds_id"].ToString() != "")
            {
                if (whereObj["kds_id"].ToString() == "0")
                {
                    wheresb.Append(" and (select count(kdsgoods_id) from db_kdsgoods with (nolock) where kdsgoods_goods=goodscate_id and kdsgoods_type=2)=0");
                }
                else
                {
                    wheresb.Append(" and (select count(kdsgoods_id) from db_kdsgoods with (nolock) where kdsgoods_goods=goodscate_id and kdsgoods_kds=@kds_id and kdsgoods_type=2)>0");
                    wmodel.para.Add(DBHelper.CreateParameter("kds_id", DbType.Int32, whereObj["kds_id"]));
                }
            }
            // kdscount ">0" keeps categories with at least one type-2 kds link. Any other value
            // must be an integer, and it is compared with the number of links to kds other than
            // kdsgoods_kds.
            if (whereObj.ContainsKey("kdscount") && whereObj["kdscount"].ToString() != "")
            {
                if (whereObj["kdscount"].ToString() == ">0")
                {
                    wheresb.Append(" and (select count(kdsgoods_id) from db_kdsgoods with (nolock) where kdsgoods_goods=goodscate_id and kdsgoods_type=2)>0");
                }
                else
                {
                    // This branch also reads whereObj["kdsgoods_kds"] without a ContainsKey check,
                    // so the caller has to supply it together with kdscount. For example, kdscount
                    // 0 and kdsgoods_kds 5 keep categories linked to no kds except possibly 5.
                    wheresb.Append(" and (select count(kdsgoods_id) from db_kdsgoods with (nolock) where kdsgoods_goods=goodscate_id and kdsgoods_kds<>@kdsgoods_kds and kdsgoods_type=2)=@kdscount");
                    wmodel.para.Add(DBHelper.CreateParameter("kdscount", DbType.Int32, whereObj["kdscount"]));
                    wmodel.para.Add(DBHelper.CreateParameter("kdsgoods_kds", DbType.Int32, whereObj["kdsgoods_kds"]));
                }
            }
            // This works like kds_id, but against db_persongoods: "0" means no type-2 person
            // links, and any other value means linked to that person id.
            if (whereObj.ContainsKey("person_id") && whereObj["person_id"].ToString() != "")
            {
                if (whereObj["person_id"].ToString() == "0")
                {
                    wheresb.Append(" and (select count(persongoods_id) from db_persongoods with (nolock) where persongoods_goods=goodscate_id and persongoods_type=2)=0");
                }
                else
                {
                    wheresb.Append(" and (select count(persongoods_id) from db_persongoods with (nolock) where persongoods_goods=goodscate_id and persongoods_person=@person_id and persongoods_type=2)>0");
                    wmodel.para.Add(DBHelper.CreateParameter("person_id", DbType.Int32, whereObj["person_id"]));
                }
            }
            // This mirrors kdscount for persons. A value other than ">0" needs persongoods_person
            // to be supplied as well.
            if (whereObj.ContainsKey("personcount") && whereObj["personcount"].ToString() != "")
            {
                if (whereObj["personcount"].ToString() == ">0")
                {
                    wheresb.Append(" and (select count(persongoods_id) from db_persongoods with (nolock) where persongoods_goods=goodscate_id and persongoods_type=2)>0");
                }
                else
                {
                    wheresb.Append(" and (select count(persongoods_id) from db_persongoods with (nolock) where persongoods_goods=goodscate_id and persongoods_person<>@persongoods_person and persongoods_type=2)=@personcount");
                    wmodel.para.Add(DBHelper.CreateParameter("personcount", DbType.Int32, whereObj["personcount"]));
                    wmodel.para.Add(DBHelper.CreateParameter("persongoods_person", DbType.Int32, whereObj["persongoods_person"]));
                }
            }
            // Every fragment starts with " and", which is longer than 5 characters, so any applied
            // filter passes this test. Removing the first 4 characters of " and
            // goodscate_isok=@goodscate_isok" and inserting "where" gives "where
            // goodscate_isok=@goodscate_isok".
            if (wheresb.Length > 5)
            {
                wheresb.Remove(0, 4);
                wheresb.Insert(0, "where");
            }
            wmodel.where = wheresb.ToString();
            return wmodel;
        }

        /// <summary>
        /// Lists categories without paging. When sessionid is empty, the authorization check is
        /// skipped entirely. whereObj can also carry "abiaotype" and "type", which change the
        /// selected columns instead of filtering.
        /// </summary>
        public static ReturnModel GoodsCateSelect(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            ReturnModel outModel = new ReturnModel();
            if (sessionid != "")
            {
                BLLBase dbb = new BLLBase(datas_index);
                outModel = dbb.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = dbb.loginInfo;
                if (outModel.code != 0)
                {
                    return outModel;
                }
            }
            WhereModel wmodel = GoodsCateWhere(whereObj);
            string tname = "db_goodscate with (nolock)";
            // goodscate_children is selected as the constant 0 in this query.
            string fieldstr = "goodscate_id,goodscate_company,goodscate_name,goodscate_code,goodscate_parent,goodscate_path,goodscate_depth,goodscate_order,goodscate_isok,goodscate_pinyin,goodscate_idapi,goodscate_api,0 as goodscate_children";
            // Each stuff(... for xml path('')) column joins matching names as ",A,B" and then
            // strips the first character to give "A,B". It yields NULL when nothing matches.
            // kdsstr1 and kdsstr0 split the linked kds by kds_catetype 1 and 0.
            fieldstr += ",stuff((select ','+kds_name from db_kds with (nolock) where (select count(kdsgoods_id) from db_kdsgoods with (nolock) where kds_catetype=1 and kdsgoods_goods=goodscate_id and kdsgoods_kds=kds_id and kdsgoods_type=2)>0 for xml path('')),1,1,'') as kdsstr1";
            fieldstr += ",stuff((select ','+kds_name from db_kds with (nolock) where (select count(kdsgoods_id) from db_kdsgoods with (nolock) where kds_catetype=0 and kdsgoods_goods=goodscate_id and kdsgoods_kds=kds_id and kdsgoods_type=2)>0 for xml path('')),1,1,'') as kdsstr0";
            // personstr1 and personstr0 do the same for persons linked to the category, split by
            // person_goodstype.
            fieldstr += ",stuff((select ','+person_name from db_person with (nolock) where (select count(persongoods_id) from db_persongoods with (nolock) where person_goodstype=1 and persongoods_goods=goodscate_id and persongoods_person=person_id and persongoods_type=2)>0 for xml path('')),1,1,'') as personstr1";
            fieldstr += ",stuff((select ','+person_name from db_person with (nolock) where (select count(persongoods_id) from db_persongoods with (nolock) where person_goodstype=0 and persongoods_goods=goodscate_id and persongoods_person=person_id and persongoods_type=2)>0 for xml path('')),1,1,'') as personstr0";
            // abiaotype "1" drops the four name-list subqueries and keeps only the plain category
            // columns.
            if (whereObj.ContainsKey("abiaotype") && whereObj["abiaotype"].ToString() == "1")
            {
                tname = "db_goodscate with (nolock)";
                fieldstr = "goodscate_id,goodscate_company,goodscate_name,goodscate_code,goodscate_parent,goodscate_path,goodscate_depth,goodscate_order,goodscate_isok,goodscate_pinyin,goodscate_idapi,goodscate_api";
            }
            // This is checked after abiaotype, so type "tongbu" wins when both are set and selects
            // every column.
            if (whereObj.ContainsKey("type") && whereObj["type"].ToString() == "tongbu")
            {
                tname = "db_goodscate with (nolock)";
                fieldstr = "*";
            }
            // The where string already starts with "where" or is empty, and the parameter array
            // matches the @names it contains.
            outModel.list = DALHelp.SelectBy(datas_index, wmodel.where, tname, fieldstr, orderStr, wmodel.para.ToArray());
            outModel.code = 0;
            outModel.msg = "";
            return outModel;
        }

        /// <summary>
        /// Reads one category by id. The authorization check always runs here, so an empty session
        /// id is not treated as a skip.
        /// </summary>
        public static ReturnModel GoodsCateOne(int datas_index, int goodscate_id, string sessionid)
        {
            BLLBase dbb = new BLLBase(datas_index);
            ReturnModel outModel = dbb.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = dbb.loginInfo;
            if (outModel.code != 0)
            {
                return outModel;
            }
            // Only the stored columns are returned; the kds and person name lists built in
            // GoodsCateSelect are not included.
            outModel.data = BLLHelp.SelectKey(datas_index, "goodscate_id", goodscate_id, "db_goodscate with (nolock)", "*");//明细
            return outModel;
        }
        /// <summary>
        /// Inserts the info dictionary as a db_goodscate row. Any exception is logged and reported
        /// as code -1 with a generic message.
        /// </summary>
        public static ReturnModel GoodsCateInsert(int datas_index, Dictionary<string, object> info, string sessionid)
        {
            ReturnModel outModel = new ReturnModel();
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase dbb = new BLLBase(datas_index);
                outModel = dbb.CheckUserAuthorization(sessionid);
                loginInfo = dbb.loginInfo;
                if (outModel.code != 0)
                {
                    return outModel;
                }
            }
            try
            {
                DALHelp.Insert(datas_index, info, "db_goodscate");
                outModel.code = 0;
                outModel.msg = "操作成功";
                // The log entry needs info to hold goodscate_company and goodscate_name, and
                // loginInfo to hold login_id and login_store1.
                if (sessionid != "" && loginInfo.Count > 0)
                {
                    LoginBLL.RiziInsert(datas_index, 1, info["goodscate_company"].ToString(), loginInfo["login_id"].ToString(), "添加商品分类 " + info["goodscate_name"].ToString(), "商品分类", loginInfo["login_store1"].ToString());
                }
                return outModel;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                outModel.code = -1;
                outModel.msg = "系统错误";
                return outModel;
            }
        }
        /// <summary>
        /// Deletes one category together with its type-2 kds and person links, all in one
        /// transaction.
        /// </summary>
        public static ReturnModel GoodsCateDelete(int datas_index, string goodscate_id, string sessionid)
        {
            ReturnModel outModel = new ReturnModel();
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase dbb = new BLLBase(datas_index);
                outModel = dbb.CheckUserAuthorization(sessionid);
                loginInfo = dbb.loginInfo;
                if (outModel.code != 0)
                {
                    return outModel;
                }
            }
            // Name and company are read before the delete so the log entry can still describe the
            // row after it is gone.
            Dictionary<string, object> delInfo = DALHelp.SelectKey(datas_index, "goodscate_id", goodscate_id, "db_goodscate with (nolock)", "goodscate_name,goodscate_company");

            // Both link-table deletes and the category delete run through the same TSHelper, so
            // TSCommit or TSRollback applies to all three together.
            TSHelper ts = new TSHelper(datas_index);
            try
            {
                // The link rows are removed before the category row, and each is limited to
                // kdsgoods_type or persongoods_type 2, which are the category-level links.
                // Goods-level links of type 1 are left in place.
                ts.ExecuteNonQuery("delete from db_kdsgoods where kdsgoods_goods=@kdsgoods_goods and kdsgoods_type=2", new IDbDataParameter[] { DBHelper.CreateParameter("kdsgoods_goods", DbType.Int32, goodscate_id) });
                ts.ExecuteNonQuery("delete from db_persongoods where persongoods_goods=@persongoods_goods and persongoods_type=2", new IDbDataParameter[] { DBHelper.CreateParameter("persongoods_goods", DbType.Int32, goodscate_id) });
                ts.Delete("goodscate_id", goodscate_id, "db_goodscate");
                ts.TSCommit();
                outModel.code = 0;
                outModel.msg = "操作成功";
                // delInfo is empty when the id did not exist, and then no log entry is written
                // even though the deletes ran without error.
                if (sessionid != "" && loginInfo.Count > 0 && delInfo.Count > 0)
                {
                    LoginBLL.RiziInsert(datas_index, 1, delInfo["goodscate_company"].ToString(), loginInfo["login_id"].ToString(), "删除商品分类 " + delInfo["goodscate_name"].ToString(), "商品分类", loginInfo["login_store1"].ToString());
                }
                return outModel;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                // On any failure the rollback undoes whichever of the three deletes already ran.
                ts.TSRollback();
                outModel.code = -1;
                outModel.msg = "系统错误";
                return outModel;
            }
        }
        /// <summary>
        /// Updates one category from info, which must contain goodscate_id; that column is used as
        /// the update key.
        /// </summary>
        public static ReturnModel GoodsCateUpdate(int datas_index, Dictionary<string, object> info, string sessionid)
        {
            ReturnModel outModel = new ReturnModel();
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase dbb = new BLLBase(datas_index);
                outModel = dbb.CheckUserAuthorization(sessionid);
                loginInfo = dbb.loginInfo;
                if (outModel.code != 0)
                {
                    return outModel;
                }
            }
            // The old name and company are read before the update, so the log keeps the original
            // company even if info changes it.
            Dictionary<string, object> updaInfo = DALHelp.SelectKey(datas_index, "goodscate_id", info["goodscate_id"].ToString(), "db_goodscate with (nolock)", "goodscate_name,goodscate_company");
            try
            {
                DALHelp.Update(datas_index, info, "db_goodscate", "goodscate_id");
                outModel.code = 0;
                outModel.msg = "操作成功";
                if (sessionid != "" && loginInfo.Count > 0 && updaInfo.Count > 0)
                {
                    // The log shows the new name when info supplies one, and the stored name
                    // otherwise.
                    LoginBLL.RiziInsert(datas_index, 1, updaInfo["goodscate_company"].ToString(), loginInfo["login_id"].ToString(), "修改商品分类 " + (info.ContainsKey("goodscate_name") ? info["goodscate_name"] : updaInfo["goodscate_name"]).ToString(), "商品分类", loginInfo["login_store1"].ToString());
                }
                return outModel;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                outModel.code = -1;
                outModel.msg = "系统错误";
                return outModel;
            }
        }

        /// <summary>
        /// Batch-updates categories and then, when given, goods rows. The authorization check
        /// always runs here. list must contain at least one item, because list[0] is read for the
        /// log entry.
        /// </summary>
        public static ReturnModel GoodsCateUpdates(int datas_index, List<Dictionary<string, object>> list, List<Dictionary<string, object>> goodsList1, List<Dictionary<string, object>> goodsList2, string sessionid)
        {
            BLLBase dbb = new BLLBase(datas_index);
            ReturnModel outModel = dbb.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = dbb.loginInfo;
            if (outModel.code != 0)
            {
                return outModel;
            }
            // Only the first category in the batch is looked up, to name it in the summary log
            // message.
            Dictionary<string, object> updaInfo = DALHelp.SelectKey(datas_index, "goodscate_id", list[0]["goodscate_id"].ToString(), "db_goodscate with (nolock)", "goodscate_name,goodscate_company");
            // The goods updates run only when the category update reports more than zero affected
            // rows. These calls are separate and are not wrapped in a shared transaction here.
            if (DALHelp.Updates(datas_index, list, "db_goodscate", "goodscate_id") > 0)
            {
                // goodsList1 is passed with goods_cate1 as the key column and goodsList2 with
                // goods_cate2, so the caller builds each list around those columns.
                if (goodsList1.Count > 0)
                {
                    DALHelp.Updates(datas_index, goodsList1, "db_goods", "goods_cate1");
                }
                if (goodsList2.Count > 0)
                {
                    DALHelp.Updates(datas_index, goodsList2, "db_goods", "goods_cate2");
                }

                outModel.code = 0;
                outModel.msg = "操作成功";
                if (loginInfo.Count > 0 && updaInfo.Count > 0)
                {
                    // For example, a batch of 3 whose first item is named "Drinks" is logged as
                    // "批量修改商品分类 Drinks等3个".
                    LoginBLL.RiziInsert(datas_index, 1, updaInfo["goodscate_company"].ToString(), loginInfo["login_id"].ToString(), "批量修改商品分类 " + updaInfo["goodscate_name"].ToString() + "等" + list.Count.ToString() + "个", "商品分类", loginInfo["login_store1"].ToString());
                }

            }
            else
            {
                // A result of zero rows from the category update is reported as a failure, without
                // an exception or a log entry.
                outModel.code = -1;
                outModel.msg = "操作失败";
            }
            return outModel;
        }


        //商品
        public static WhereModel GoodsWhere(Dictionary<string, object> whereObj)
        {
            // Builds the goods filter in the same way as GoodsCateWhere: optional keys, parameters
            // for values, and a " and" prefix replaced by "where". Some clauses refer to joined
            // aliases, so the FROM text that uses them must define those aliases.
            WhereModel wmodel = new WhereModel();
            StringBuilder wheresb = new StringBuilder();
            if (whereObj.ContainsKey("goods_company") && whereObj["goods_company"].ToString() != "")
            {
                wheresb.Append(" and goods_company=@goods_company");
                wmodel.para.Add(DBHelper.CreateParameter("goods_company", DbType.Int32, whereObj["goods_company"]));
            }
            if (whereObj.ContainsKey("goods_store") && whereObj["goods_store"].ToString() != "")
            {
                wheresb.Append(" and goods_store=@goods_store");
                wmodel.para.Add(DBHelper.CreateParameter("goods_store", DbType.Int32, whereObj["goods_store"]));
            }
            // The store id is wrapped in commas, so "5" becomes ",5,", which matches inside
            // ",3,5,8," but not inside ",15,". Rows with an empty goods_stores match every store.
            if (whereObj.ContainsKey("goods_stores") && whereObj["goods_stores"].ToString() != "")//参与门店 含具体门店名称
            {
                wheresb.Append(" and (goods_stores='' or charindex(@goods_stores,goods_stores)>0)");
                wmodel.para.Add(DBHelper.CreateParameter("goods_stores", DbType.String, "," + whereObj["goods_stores"].ToString() + ","));
            }
            if (whereObj.ContainsKey("goods_type") && whereObj["goods_type"].ToString() != "")
            {
                wheresb.Append(" and goods_type=@goods_type");
                wmodel.para.Add(DBHelper.CreateParameter("goods_type", DbType.Int16, whereObj["goods_type"]));
            }
            // The category id is wrapped the same way, so ",12," matches a path such as
            // ",1,12,40,", and goods in category 12 or any category under it are included.
            if (whereObj.ContainsKey("goods_cate") && whereObj["goods_cate"].ToString() != "")//递归商品分类包含子分类
            {
                wheresb.Append(" and charindex(@goods_catepath, db_goods.goods_catepath)>0");
                wmodel.para.Add(DBHelper.CreateParameter("goods_catepath", DbType.String, "," + whereObj["goods_cate"].ToString() + ","));
            }
            if (whereObj.ContainsKey("goods_cate1") && whereObj["goods_cate1"].ToString() != "")
            {
                wheresb.Append(" and goods_cate1=@goods_cate1");
                wmodel.para.Add(DBHelper.CreateParameter("goods_cate1", DbType.Int32, whereObj["goods_cate1"]));
            }
            if (whereObj.ContainsKey("goods_cate2") && whereObj["goods_cate2"].ToString() != "")
            {
                wheresb.Append(" and goods_cate2=@goods_cate2");
                wmodel.para.Add(DBHelper.CreateParameter("goods_cate2", DbType.Int32, whereObj["goods_cate2"]));
            }
            if (whereObj.ContainsKey("goods_isdel") && whereObj["goods_isdel"].ToString() != "")
            {
                wheresb.Append(" and goods_isdel=@goods_isdel");
                wmodel.para.Add(DBHelper.CreateParameter("goods_isdel", DbType.Int16, whereObj["goods_isdel"]));
            }
            if (whereObj.ContainsKey("goods_isok") && whereObj["goods_isok"].ToString() != "")
            {
                wheresb.Append(" and goods_isok=@goods_isok");
                wmodel.para.Add(DBHelper.CreateParameter("goods_isok", DbType.Int16, whereObj["goods_isok"]));
            }
            if (whereObj.ContainsKey("goods_tiqianz") && whereObj["goods_tiqianz"].ToString() != "")
            {
                wheresb.Append(" and goods_tiqianz=@goods_tiqianz");
                wmodel.para.Add(DBHelper.CreateParameter("goods_tiqianz", DbType.Int16, whereObj["goods_tiqianz"]));
            }
            // Values other than "1", "2" and "3" add no date condition. The comparisons use the
            // database server's getdate(), not the application's clock.
            if (whereObj.ContainsKey("goods_statu") && whereObj["goods_statu"].ToString() != "")//0全部 1未开始 2活动中 3已结束
            {
                if (whereObj["goods_statu"].ToString() == "1")
                {
                    wheresb.Append(" and goods_startdate>getdate()");
                }
                else if (whereObj["goods_statu"].ToString() == "2")
                {
                    wheresb.Append(" and goods_startdate<=getdate() and goods_enddate>=getdate()");
                }
                else if (whereObj["goods_statu"].ToString() == "3")
                {
                    wheresb.Append(" and goods_enddate<getdate()");
                }
            }
            // "no0" keeps goods with goods_pricep above zero. Any other non-empty value keeps only
            // goods where it equals zero.
            if (whereObj.ContainsKey("goods_pricep") && whereObj["goods_pricep"].ToString() != "")
            {
                if (whereObj["goods_pricep"].ToString() == "no0")
                {
                    wheresb.Append(" and goods_pricep>0");
                }
                else
                {
                    wheresb.Append(" and goods_pricep=0");
                }
            }
            // This follows the same keyfield rules as the category filter, so keyfield must be
            // present with a non-empty keyword. Here the substring case names goods_name directly
            // instead of concatenating keyfield.
            if (whereObj.ContainsKey("keyword") && whereObj["keyword"].ToString() != "")
            {
                if (whereObj["keyfield"].ToString() == "goods_name")
                {
                    wheresb.Append(" and charindex(@keyword,goods_name)>0");
                }
                else if (IsSafeField(whereObj["keyfield"].ToString()))
                {
                    wheresb.Append(" and " + whereObj["keyfield"].ToString() + "=@keyword");
                }
                else
                {
                    wheresb.Append(" and 1=2");
                }
                wmodel.para.Add(DBHelper.CreateParameter("keyword", DbType.String, whereObj["keyword"]));
            }
            // An empty goods_ids selects nothing through 1=2, while an empty goods_idsno below
            // adds no condition.
            if (whereObj.ContainsKey("goods_ids"))
            {
                if (whereObj["goods_ids"].ToString() != "")
                {
                    wheresb.Append(" and goods_id in (SELECT CAST(value AS INT) FROM STRING_SPLIT(@goods_ids, ','))");
                    wmodel.para.Add(DBHelper.CreateParameter("goods_ids", DbType.String, whereObj["goods_ids"]));
                }
                else
                {
                    wheresb.Append(" and 1=2");
                }
            }
            if (whereObj.ContainsKey("goods_idsno"))
            {
                if (whereObj["goods_idsno"].ToString() != "")
                {
                    wheresb.Append(" and goods_id not in (SELECT CAST(value AS INT) FROM STRING_SPLIT(@goods_idsno, ','))");
                    wmodel.para.Add(DBHelper.CreateParameter("goods_idsno", DbType.String, whereObj["goods_idsno"]));
                }
            }
            // These kds conditions add the goods-level links (type 1) to the links of the goods'
            // second category, reached through the db_goodscate2 alias. They therefore work only
            // with a FROM that joins db_goodscate2, as GoodsPage's default table string does.
            if (whereObj.ContainsKey("kds_id") && whereObj["kds_id"].ToString() != "")
            {
                if (whereObj["kds_id"].ToString() == "0")
                {
                    // "0" keeps goods with no kds link either directly or through their second
                    // category.
                    wheresb.Append(" and (select count(kdsgoods_id) from db_kdsgoods with (nolock) where kdsgoods_goods=goods_id and kdsgoods_type=1)+(select count(kdsgoods_id) from db_kdsgoods with (nolock) where kdsgoods_goods=db_goodscate2.goodscate_id and kdsgoods_type=2)=0");
                }
                else if (whereObj["kds_id"].ToString() == ">1")
                {
                    // ">1" keeps goods whose direct and category kds links add up to two or more.
                    wheresb.Append(" and (select count(kdsgoods_id) from db_kdsgoods with (nolock) where kdsgoods_goods=goods_id and kdsgoods_type=1)+(select count(kdsgoods_id) from db_kdsgoods with (nolock) where kdsgoods_goods=db_goodscate2.goodscate_id and kdsgoods_type=2)>1");
                }
                else
                {
                    // Any other value is a kds id. @kds_id appears in both subqueries but is added
                    // once, since both refer to the same named parameter.
                    wheresb.Append(" and (select count(kdsgoods_id) from db_kdsgoods with (nolock) where kdsgoods_goods=goods_id and kdsgoods_kds=@kds_id and kdsgoods_type=1)+(select count(kdsgoods_id) from db_kdsgoods with (nolock) where kdsgoods_goods=db_goodscate2.goodscate_id and kdsgoods_kds=@kds_id and kdsgoods_type=2)>0");
                    wmodel.para.Add(DBHelper.CreateParameter("kds_id", DbType.Int32, whereObj["kds_id"]));
                }
            }
            // Unlike kds_id, kdscount counts only direct goods links (type 1) and ignores category
            // links. A value other than ">0" also needs kdsgoods_kds to be present.
            if (whereObj.ContainsKey("kdscount") && whereObj["kdscount"].ToString() != "")
            {
                if (whereObj["kdscount"].ToString() == ">0")
                {
                    wheresb.Append(" and (select count(kdsgoods_id) from db_kdsgoods with (nolock) where kdsgoods_goods=goods_id and kdsgoods_type=1)>0");
                }
                else
                {
                    wheresb.Append(" and (select count(kdsgoods_id) from db_kdsgoods with (nolock) where kdsgoods_goods=goods_id and kdsgoods_kds<>@kdsgoods_kds and kdsgoods_type=1)=@kdscount");
                    wmodel.para.Add(DBHelper.CreateParameter("kdscount", DbType.Int32, whereObj["kdscount"]));
                    wmodel.para.Add(DBHelper.CreateParameter("kdsgoods_kds", DbType.Int32, whereObj["kdsgoods_kds"]));
                }
            }
            // Person filters use only direct goods links (persongoods_type 1). "0" means the goods
            // has none, and any other value is a person id.
            if (whereObj.ContainsKey("person_id") && whereObj["person_id"].ToString() != "")
            {
                if (whereObj["person_id"].ToString() == "0")
                {
                    wheresb.Append(" and (select count(persongoods_id) from db_persongoods with (nolock) where persongoods_goods=goods_id and persongoods_type=1)=0");
                }
                else
                {
                    wheresb.Append(" and (select count(persongoods_id) from db_persongoods with (nolock) where persongoods_goods=goods_id and persongoods_person=@person_id and persongoods_type=1)>0");
                    wmodel.para.Add(DBHelper.CreateParameter("person_id", DbType.Int32, whereObj["person_id"]));
                }
            }
            // A value other than ">0" compares the number of links to persons other than
            // persongoods_person with personcount. The caller must supply both keys.
            if (whereObj.ContainsKey("personcount") && whereObj["personcount"].ToString() != "")
            {
                if (whereObj["personcount"].ToString() == ">0")
                {
                    wheresb.Append(" and (select count(persongoods_id) from db_persongoods with (nolock) where persongoods_goods=goods_id and persongoods_type=1)>0");
                }
                else
                {
                    wheresb.Append(" and (select count(persongoods_id) from db_persongoods with (nolock) where persongoods_goods=goods_id and persongoods_person<>@persongoods_person and persongoods_type=1)=@personcount");
                    wmodel.para.Add(DBHelper.CreateParameter("personcount", DbType.Int32, whereObj["personcount"]));
                    wmodel.para.Add(DBHelper.CreateParameter("persongoods_person", DbType.Int32, whereObj["persongoods_person"]));
                }
            }
            // This produces the same "where ..." result as in GoodsCateWhere, or an empty string
            // when no filter applied.
            if (wheresb.Length > 5)
            {
                wheresb.Remove(0, 4);
                wheresb.Insert(0, "where");
            }
            wmodel.where = wheresb.ToString();
            return wmodel;
        }
        //page
        public static PageModel GoodsPage(int datas_index,int page, int limit, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            // Returns one page of goods joined with store, both category levels and the adding
            // login. The authorization result is copied into the PageModel because the check
            // returns a ReturnModel.
            PageModel outModel = new PageModel();
            ReturnModel tmpModel = new ReturnModel();
            // As in GoodsCateSelect, an empty sessionid skips authorization.
            if (sessionid != "")
            {
                BLLBase dbb = new BLLBase(datas_index);
                tmpModel = dbb.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = dbb.loginInfo;
                if (tmpModel.code != 0)
                {
                    outModel.code = tmpModel.code;
                    outModel.msg = tmpModel.msg;
                    return outModel;
                }
            }
            // The filter is built before the table and columns are chosen. abiaotype later narrows
            // tname to db_goods alone, which lacks the db_goodscate2 alias that GoodsWhere's
            // kds_id clause refers to.
            WhereModel wmodel = GoodsWhere(whereObj);
            // db_goodscate is joined twice, under the aliases db_goodscate1 and db_goodscate2, so
            // that both category names can be selected as goodscate_name1 and goodscate_name2.
            string tname = "db_goods with (nolock) left join db_store with (nolock) on store_id=goods_store left join db_goodscate as db_goodscate1 with (nolock) on db_goodscate1.goodscate_id=goods_cate1 left join db_goodscate as db_goodscate2 with (nolock) on db_goodscate2.goodscate_id=goods_cate2 left join db_login with (nolock) on login_id=goods_login";
            string fieldstr = "goods_id, goods_company,goods_store, goods_name, goods_startdate, goods_enddate, goods_adddate, goods_type, goods_login, goods_memo, goods_order, goods_isok,goods_ismoneyf, goods_sendsms, goods_sendwx, goods_sendauto,goods_idapi,goods_api,goods_pinyin,goods_cate1,goods_cate2,goods_code,goods_unit1,goods_unit2,goods_ispkg,goods_shunxu,goods_time,goods_timestr,goods_tiqianz,goods_pointstr,goods_price,goods_pricep,goods_pricey,goods_stock,goods_stocktype,goods_sellnumber,goods_sellnumberx,goods_commission,goods_commissiontype,goods_pic1,goods_pic5,login_name,store_name,db_goodscate1.goodscate_name as goodscate_name1,db_goodscate2.goodscate_name as goodscate_name2";
            // Extra computed columns depend on goods_type. "1" adds kds and person name lists, "8"
            // or "9" adds a store name list, and other types add nothing.
            if (whereObj.ContainsKey("goods_type"))
            {
                if (whereObj["goods_type"].ToString() == "1")
                {
                    // Each kds list combines kds linked to the goods itself, filtered by
                    // kds_goodstype, with kds linked to its second category, filtered by
                    // kds_catetype. union all keeps both sources before the names are joined with
                    // commas.
                    fieldstr += ",stuff((select ','+kds_name from (select kds_name from db_kds with (nolock) where (select count(kdsgoods_id) from db_kdsgoods with (nolock) where kds_goodstype=1 and kdsgoods_goods=goods_id and kdsgoods_kds=kds_id and kdsgoods_type=1)>0 union all select kds_name from db_kds with (nolock) where (select count(kdsgoods_id) from db_kdsgoods with (nolock) where kds_catetype=1 and kdsgoods_goods=db_goodscate2.goodscate_id and kdsgoods_kds=kds_id and kdsgoods_type=2)>0) as tmp2 for xml path('')),1,1,'') as kdsstr1";
                    fieldstr += ",stuff((select ','+kds_name from (select kds_name from db_kds with (nolock) where (select count(kdsgoods_id) from db_kdsgoods with (nolock) where kds_goodstype=0 and kdsgoods_goods=goods_id and kdsgoods_kds=kds_id and kdsgoods_type=1)>0 union all select kds_name from db_kds with (nolock) where (select count(kdsgoods_id) from db_kdsgoods with (nolock) where kds_catetype=0 and kdsgoods_goods=db_goodscate2.goodscate_id and kdsgoods_kds=kds_id and kdsgoods_type=2)>0) as tmp2 for xml path('')),1,1,'') as kdsstr0";
                    fieldstr += ",stuff((select ','+person_name from db_person with (nolock) where (select count(persongoods_id) from db_persongoods with (nolock) where person_goodstype=1 and persongoods_goods=goods_id and persongoods_person=person_id and persongoods_type=1)>0 for xml path('')),1,1,'') as personstr1";
                    fieldstr += ",stuff((select ','+person_name from db_person with (nolock) where (select count(persongoods_id) from db_persongoods with (nolock) where person_goodstype=0 and persongoods_goods=goods_id and persongoods_person=person_id and persongoods_type=1)>0 for xml path('')),1,1,'') as personstr0";
                }
                else if (whereObj["goods_type"].ToString() == "9" || whereObj["goods_type"].ToString() == "8")
                {
                    // An empty goods_stores shows as "所有门店". Otherwise each comma-separated id is
                    // cast to INT, matched to db_store, and the store names are joined with
                    // commas.
                    fieldstr += ",case when goods_stores='' then '所有门店' else stuff((select ','+store_name from db_store with (nolock) where store_id in (SELECT CAST(value AS INT) FROM STRING_SPLIT(goods_stores, ',')) for xml path('')),1,1,'') end as goods_storestr";
                }
            }
            // abiaotype "1" replaces both the table and the columns, so any goods_type extra
            // columns added above are discarded.
            if (whereObj.ContainsKey("abiaotype") && whereObj["abiaotype"].ToString() == "1")
            {
                tname = "db_goods with (nolock)";
                fieldstr = "goods_id,goods_name,goods_idapi";
            }
            // goods_id is the key that PageHelp receives. The empty orderdatype and the empty
            // sumList are passed as they are.
            string mainkey = "goods_id";
            string orderdatype = "";
            Dictionary<string, string> sumList = new Dictionary<string, string>();
            // PageIndex and PageSize are set before PageSelectBy, which runs the query using them
            // and fills rows, RecordCount and SumInfo.
            PageHelp pageHelp = new PageHelp(datas_index);
            pageHelp.PageIndex = page;
            pageHelp.PageSize = limit;
            pageHelp.PageSelectBy(wmodel.where, tname, fieldstr, orderStr, sumList, mainkey, orderdatype, wmodel.para.ToArray());
            outModel.code = 0;
            outModel.msg = "";
            // The page number is read back from pageHelp after the query rather than copied from
            // the page argument.
            outModel.page = pageHelp.PageIndex;
            outModel.count = pageHelp.RecordCount;
            outModel.list = pageHelp.rows;
            outModel.data = pageHelp.SumInfo;
            return outModel;
        }
    }
}
