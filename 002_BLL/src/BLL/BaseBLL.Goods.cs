/*
 * Business operations for goods records in the database that datas_index selects. They list goods
 * with extra columns that depend on the goods type, read one goods or one of its items for price
 * and stock, insert goods with defaults, an optional category pair and attached acjuan rows, and
 * delete goods either by marking them or permanently. Most write methods follow one pattern. A
 * non-empty sessionid is checked with BLLBase.CheckUserAuthorization, and a non-zero code is
 * returned at once. The work then runs in a TSHelper transaction that is committed or rolled back.
 * Only after commit are KdsDao calls made for goods_type 1 and an operation log written through
 * LoginBLL.RiziInsert when login info exists. Results come back in ReturnModel: code 0 on success,
 * or -1 with a fixed message after a logged exception.
 */
namespace BLL
{
    using CyriFen;
    using SqlDao;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Web.Script.Serialization;

    public partial class BaseBLL
    {
        /// <summary>
        /// Lists goods that match whereObj, ordered by orderStr. GoodsWhere builds the where clause
        /// and its parameters, while the table and column lists are chosen here from flags in
        /// whereObj, so the filter and the shape of each row are decided separately.
        /// </summary>
        public static ReturnModel GoodsSelect(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            ReturnModel model = new ReturnModel();
            // An empty sessionid skips authorization entirely. Otherwise a failed check returns
            // its own model, and on success that same model is reused and filled below.
            if (sessionid != "")
            {
                BLLBase base2 = new BLLBase(datas_index);
                model = base2.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = base2.loginInfo;
                if (model.code != 0)
                {
                    return model;
                }
            }
            WhereModel model2 = GoodsWhere(whereObj);
            // The goods row is left-joined to its store, to the category table twice under two
            // aliases (one for goods_cate1, one for goods_cate2) and to its login. Goods with
            // missing links are therefore still listed, with null names. with (nolock) is the SQL
            // Server hint that reads without taking shared locks.
            string tablename = "db_goods with (nolock) left join db_store with (nolock) on store_id=goods_store left join db_goodscate as db_goodscate1 with (nolock) on db_goodscate1.goodscate_id=goods_cate1 left join db_goodscate as db_goodscate2 with (nolock) on db_goodscate2.goodscate_id=goods_cate2 left join db_login with (nolock) on login_id=goods_login";
            string columns = "goods_id, goods_company,goods_store, goods_name, goods_startdate, goods_enddate, goods_adddate, goods_type, goods_login, goods_memo, goods_order, goods_isok,goods_ismoneyf, goods_sendsms, goods_sendwx, goods_sendauto,goods_idapi,goods_api,goods_pinyin,goods_cate1,goods_cate2,goods_code,goods_unit1,goods_unit2,goods_ispkg,goods_shunxu,goods_time,goods_timestr,goods_tiqianz,goods_pointstr,goods_price,login_name,store_name,db_goodscate1.goodscate_name as goodscate_name1,db_goodscate2.goodscate_name as goodscate_name2";
            // For goods_type 1 the extra columns list linked KDS and person names. For types 9 and
            // 8 they list stores and a member total from db_acjuan. Other types, or no goods_type
            // key, get only the base columns.
            if (whereObj.ContainsKey("goods_type"))
            {
                if (whereObj["goods_type"].ToString() == "1")
                {
                    // Each stuff(... for xml path('')) builds a comma-joined list of names and
                    // strips the leading comma: names A and B give ',A,B' and then 'A,B', and no
                    // match gives null. kdsstr1 takes KDS entries with kds_goodstype 1 that are
                    // linked to this goods directly (kdsgoods_type 1). It adds entries with
                    // kds_catetype 1 that are linked to the goods' second-level category
                    // (kdsgoods_type 2). union all keeps a KDS linked both ways twice.
                    columns = columns + ",stuff((select ','+kds_name from (select kds_name from db_kds with (nolock) where (select count(kdsgoods_id) from db_kdsgoods with (nolock) where kds_goodstype=1 and kdsgoods_goods=goods_id and kdsgoods_kds=kds_id and kdsgoods_type=1)>0 union all select kds_name from db_kds with (nolock) where (select count(kdsgoods_id) from db_kdsgoods with (nolock) where kds_catetype=1 and kdsgoods_goods=db_goodscate2.goodscate_id and kdsgoods_kds=kds_id and kdsgoods_type=2)>0) as tmp2 for xml path('')),1,1,'') as kdsstr1";
                    // Built the same way as kdsstr1, but for KDS entries whose goods and category
                    // flags are 0.
                    columns = columns + ",stuff((select ','+kds_name from (select kds_name from db_kds with (nolock) where (select count(kdsgoods_id) from db_kdsgoods with (nolock) where kds_goodstype=0 and kdsgoods_goods=goods_id and kdsgoods_kds=kds_id and kdsgoods_type=1)>0 union all select kds_name from db_kds with (nolock) where (select count(kdsgoods_id) from db_kdsgoods with (nolock) where kds_catetype=0 and kdsgoods_goods=db_goodscate2.goodscate_id and kdsgoods_kds=kds_id and kdsgoods_type=2)>0) as tmp2 for xml path('')),1,1,'') as kdsstr0";
                    // Person names come only from direct goods links (persongoods_type 1), split
                    // by person_goodstype 1 here and 0 in personstr0. Unlike the KDS columns,
                    // there is no category branch.
                    columns = columns + ",stuff((select ','+person_name from db_person with (nolock) where (select count(persongoods_id) from db_persongoods with (nolock) where person_goodstype=1 and persongoods_goods=goods_id and persongoods_person=person_id and persongoods_type=1)>0 for xml path('')),1,1,'') as personstr1";
                    columns = columns + ",stuff((select ','+person_name from db_person with (nolock) where (select count(persongoods_id) from db_persongoods with (nolock) where person_goodstype=0 and persongoods_goods=goods_id and persongoods_person=person_id and persongoods_type=1)>0 for xml path('')),1,1,'') as personstr0";
                }
                else if ((whereObj["goods_type"].ToString() == "9") || (whereObj["goods_type"].ToString() == "8"))
                {
                    // goods_stores holds comma-separated store ids. An empty value yields the
                    // fixed all-stores label. Otherwise STRING_SPLIT turns '3,7' into ids 3 and 7,
                    // and the names of those stores are joined with commas.
                    columns = columns + ",case when goods_stores='' then '所有门店' else stuff((select ','+store_name from db_store with (nolock) where store_id in (SELECT CAST(value AS INT) FROM STRING_SPLIT(goods_stores, ',')) for xml path('')),1,1,'') end as goods_storestr";
                    // isnull turns the sum into 0 when the goods has no db_acjuan rows, so this
                    // column is never null.
                    columns = columns + ",(select isnull(sum(acjuan_numbermember),0) from db_acjuan with (nolock) where acjuan_goods=goods_id) as acjuan_numbermember";
                }
            }

            // abiaotype 1 replaces the joined query with a three-column read of db_goods alone and
            // drops every column added above.
            if (whereObj.ContainsKey("abiaotype") && (whereObj["abiaotype"].ToString() == "1"))
            {
                tablename = "db_goods with (nolock)";
                columns = "goods_id,goods_name,goods_idapi";
            }
            // tongbu returns every raw db_goods column without joins. Because it is checked last,
            // it wins when abiaotype is also 1.
            if (whereObj.ContainsKey("type") && (whereObj["type"].ToString() == "tongbu"))
            {
                tablename = "db_goods with (nolock)";
                columns = "*";
            }
            // model2.para must match the placeholders in model2.where, which is why both come from
            // the same GoodsWhere result.
            model.list = DALHelp.SelectBy(datas_index, model2.where, tablename, columns, orderStr, model2.para.ToArray());
            model.code = 0;
            model.msg = "";
            return model;
        }

        /// <summary>
        /// Reads one goods row by id. For types 9 and 8 it also lists the goods' db_acjuan rows
        /// with the joined juan name and money fields, highest acjuan_order first.
        /// </summary>
        public static ReturnModel GoodsOne(int datas_index, int goods_id)
        {
            ReturnModel model = new ReturnModel();
            model.data = BLLHelp.SelectKey(datas_index, "goods_id", goods_id, "db_goods with (nolock)", "*");
            // The cast and the goods_type lookup assume SelectKey found the row. data holds the
            // row as a dictionary, and list stays unset for other types.
            Dictionary<string, object> goodsInfo = (Dictionary<string, object>)model.data;
            if ((goodsInfo["goods_type"].ToString() == "9") || (goodsInfo["goods_type"].ToString() == "8"))
            {
                model.list = DALHelp.Selects(datas_index, "select db_acjuan.*,juan_name,juan_money,juan_moneyif from db_acjuan with (nolock) left join db_juan with (nolock) on juan_id=acjuan_juan where acjuan_goods=@acjuan_goods order by acjuan_order desc", new IDbDataParameter[] { DBHelper.CreateParameter("acjuan_goods", DbType.Int32, goods_id) });
            }
            model.code = 0;
            model.msg = "操作成功";
            return model;
        }

        /// <summary>
        /// 多个项目时使用
        /// </summary>
        public static ReturnModel GoodsForItem(int datas_index, List<Dictionary<string, object>> list, string member_cate)
        {
            // Builds one price-and-stock row per input entry through GoodsOneForItemNew and keeps
            // positions aligned. Entry i of the result always belongs to entry i of list, and an
            // entry without goodsitem_id gets an empty dictionary instead of being skipped.
            // Entries that do have goodsitem_id must also carry a goods_id that converts to int.
            ReturnModel model = new ReturnModel();
            model.code = 0;
            model.msg = "";
            var arrModel = new List<Dictionary<string, object>>();
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].ContainsKey("goodsitem_id"))
                {
                    arrModel.Add((Dictionary<string, object>)GoodsOneForItemNew(datas_index, Convert.ToInt32(list[i]["goods_id"]), list[i]["goodsitem_id"].ToString(), member_cate).data);
                }
                else
                {
                    arrModel.Add(new Dictionary<string, object>());
                }
            }
            model.list = arrModel;

            return model;
        }

        /// <summary>
        /// 兼容规格的商品
        /// </summary>
        public static ReturnModel GoodsOneForItemNew(int datas_index, int goods_id, string goodsitem_id, string member_cate = "0")
        {
           
                // Returns status, class, name, pictures, prices and stock for one goods,
                // optionally together with one of its items. goodsitem_id '0' means the goods
                // itself; any other value selects that db_goodsitem row.
                ReturnModel model = new ReturnModel();
            model.code = 0;
            model.msg = "";
            string goods_price = "";
            // With goodsitem_id '0' the plain goods row is read, including goods_pricey. The item
            // branch instead returns goodsitem_price and goodsitem_pricey plus the item's stock
            // columns.
            if (goodsitem_id == "0")
            {
                goods_price = ",goods_price,goods_pricep,goods_pricey";

                model.data = DALHelp.SelectOne(datas_index, "select goods_isok,goods_ismoneyf,goods_class,goods_name,goods_pic1,goods_pic2" + goods_price + ",goods_stock,goods_stocktype,goods_stockx,goods_stockxmin from db_goods with (nolock) where goods_id=@goods_id", new IDbDataParameter[] { DBHelper.CreateParameter("goods_id", goods_id) });
            }
            else
            {
                goods_price = ",goods_price,goods_pricep,goodsitem_price,goodsitem_pricey";

                // Both item conditions sit in the on clause of a left join. A goods_id with a
                // goodsitem_id that does not match therefore still returns the goods row, with
                // null item columns. goodsitem_id stays a string here and is passed as an Int32
                // parameter.
                model.data = DALHelp.SelectOne(datas_index, "select goods_isok,goods_ismoneyf,goods_class,goods_name,goods_pic1,goods_pic2" + goods_price + ",goods_stock,goods_stocktype,goods_stockx,goods_stockxmin,goodsitem_stock,goodsitem_stockx from db_goods with (nolock) left join db_goodsitem with (nolock) on goodsitem_goods=goods_id and goodsitem_id=@goodsitem_id where goods_id=@goods_id", new IDbDataParameter[] { DBHelper.CreateParameter("goods_id", DbType.Int32, goods_id), DBHelper.CreateParameter("goodsitem_id", DbType.Int32, goodsitem_id) });
            }
            return model;
        }

        /// <summary>
        /// Lists every column of every db_goodsitem row belonging to one goods, with no order by.
        /// </summary>
        public static ReturnModel GoodsItemSelect(int datas_index, int goods_id, string member_cate)
        {
            ReturnModel model = new ReturnModel();
            string tname = "*";

            model.list = DALHelp.Selects(datas_index, "select " + tname + " from db_goodsitem with (nolock) where goodsitem_goods=@goodsitem_goods", new IDbDataParameter[] { DBHelper.CreateParameter("goodsitem_goods", DbType.Int32, goods_id) });
            model.code = 0;
            model.msg = "";
            return model;
        }
        
        /// <summary>
        /// Inserts one goods row and its optional acjuan rows in one transaction. It first fills
        /// defaults for missing fields and, when catename is given, resolves a category pair by
        /// name. On success attr carries the new goods id, and data and data2 carry the category
        /// rows when categories were created.
        /// </summary>
        public static ReturnModel GoodsInsert(int datas_index, Dictionary<string, object> info, List<Dictionary<string, object>> acjuanList, string sessionid)
        {
            ReturnModel model = new ReturnModel();
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase base2 = new BLLBase(datas_index);
                model = base2.CheckUserAuthorization(sessionid);
                loginInfo = base2.loginInfo;
                if (model.code != 0)
                {
                    return model;
                }
            }
            // Each missing key gets a default, so every listed column has a value before the
            // insert. Keys already present are kept as given, even when their value is null.
            // Notable defaults are goods_isok 1, goods_ismoneyf 1, goods_class 2, goods_catepath
            // ',' and the current local time for goods_adddate.
            if (!info.ContainsKey("goods_adddate"))
            {
                info["goods_adddate"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            }
            if (!info.ContainsKey("goods_stores"))
            {
                info["goods_stores"] = "";
            }
            if (!info.ContainsKey("goods_login"))
            {
                info["goods_login"] = 0;
            }
            if (!info.ContainsKey("goods_memo"))
            {
                info["goods_memo"] = "";
            }
            if (!info.ContainsKey("goods_smsmemo"))
            {
                info["goods_smsmemo"] = "";
            }
            if (!info.ContainsKey("goods_order"))
            {
                info["goods_order"] = 0;
            }
            if (!info.ContainsKey("goods_isok"))
            {
                info["goods_isok"] = 1;
            }
            if (!info.ContainsKey("goods_content"))
            {
                info["goods_content"] = "";
            }
            if (!info.ContainsKey("goods_sendsms"))
            {
                info["goods_sendsms"] = 0;
            }
            if (!info.ContainsKey("goods_sendwx"))
            {
                info["goods_sendwx"] = 0;
            }
            if (!info.ContainsKey("goods_sendauto"))
            {
                info["goods_sendauto"] = 0;
            }
            if (!info.ContainsKey("goods_isdel"))
            {
                info["goods_isdel"] = 0;
            }
            if (!info.ContainsKey("goods_idapi"))
            {
                info["goods_idapi"] = "";
            }
            if (!info.ContainsKey("goods_api"))
            {
                info["goods_api"] = "";
            }
            if (!info.ContainsKey("goods_pinyin"))
            {
                info["goods_pinyin"] = "";
            }
            if (!info.ContainsKey("goods_cate1"))
            {
                info["goods_cate1"] = 0;
            }
            if (!info.ContainsKey("goods_cate2"))
            {
                info["goods_cate2"] = 0;
            }
            if (!info.ContainsKey("goods_code"))
            {
                info["goods_code"] = "";
            }
            if (!info.ContainsKey("goods_unit1"))
            {
                info["goods_unit1"] = "";
            }
            if (!info.ContainsKey("goods_unit2"))
            {
                info["goods_unit2"] = "";
            }
            if (!info.ContainsKey("goods_store"))
            {
                info["goods_store"] = 0;
            }
            if (!info.ContainsKey("goods_catepath"))
            {
                info["goods_catepath"] = ",";
            }
            if (!info.ContainsKey("goods_ispkg"))
            {
                info["goods_ispkg"] = 0;
            }
            if (!info.ContainsKey("goods_shunxu"))
            {
                info["goods_shunxu"] = 0;
            }
            if (!info.ContainsKey("goods_timestr"))
            {
                info["goods_timestr"] = "";
            }
            if (!info.ContainsKey("goods_time"))
            {
                info["goods_time"] = 0;
            }
            if (!info.ContainsKey("goods_tiqianz"))
            {
                info["goods_tiqianz"] = 0;
            }
            if (!info.ContainsKey("goods_pointstr"))
            {
                info["goods_pointstr"] = "";
            }
            if (!info.ContainsKey("goods_price"))
            {
                info["goods_price"] = 0;
            }
            if (!info.ContainsKey("goods_pricep"))
            {
                info["goods_pricep"] = 0;
            }
            if (!info.ContainsKey("goods_pricey"))
            {
                info["goods_pricey"] = 0;
            }
            if (!info.ContainsKey("goods_class"))
            {
                info["goods_class"] = 2;
            }
            if (!info.ContainsKey("goods_stocktype"))
            {
                info["goods_stocktype"] = 0;
            }
            if (!info.ContainsKey("goods_stock"))
            {
                info["goods_stock"] = 0;
            }
            if (!info.ContainsKey("goods_sellnumber"))
            {
                info["goods_sellnumber"] = 0;
            }
            if (!info.ContainsKey("goods_sellnumberx"))
            {
                info["goods_sellnumberx"] = 0;
            }
            if (!info.ContainsKey("goods_pic1"))
            {
                info["goods_pic1"] = "";
            }
            if (!info.ContainsKey("goods_pic2"))
            {
                info["goods_pic2"] = "";
            }
            if (!info.ContainsKey("goods_pic3"))
            {
                info["goods_pic3"] = "";
            }
            if (!info.ContainsKey("goods_pic4"))
            {
                info["goods_pic4"] = "";
            }
            if (!info.ContainsKey("goods_pic5"))
            {
                info["goods_pic5"] = "";
            }
            if (!info.ContainsKey("goods_stockx"))
            {
                info["goods_stockx"] = 0;
            }
            if (!info.ContainsKey("goods_stockxmin"))
            {
                info["goods_stockxmin"] = 0;
            }
            if (!info.ContainsKey("goods_commissiontype"))
            {
                info["goods_commissiontype"] = 0;
            }
            if (!info.ContainsKey("goods_commission"))
            {
                info["goods_commission"] = 0;
            }
            if (!info.ContainsKey("goods_ismoneyf"))
            {
                info["goods_ismoneyf"] = 1;
            }
            TSHelper helper = new TSHelper(datas_index);
            try
            {
                string nowId;

                // catename names a category expected at two levels: a top-level category (parent
                // 0) and a child with the same name under it. catename is removed from info so it
                // is not written as a goods column.
                if (info.ContainsKey("catename"))
                {
                    string catename = info["catename"].ToString();
                    info.Remove("catename");
                    // Candidates are limited to the goods' company and store. goods_company must
                    // therefore already be in info, while goods_store has been defaulted to 0
                    // above.
                    var goodscateList = DALHelp.Selects(datas_index, "select * from db_goodscate with (nolock) where goodscate_company=@goodscate_company and goodscate_store=@goodscate_store order by goodscate_id", new IDbDataParameter[] { DBHelper.CreateParameter("goodscate_company", DbType.Int32, info["goods_company"]), DBHelper.CreateParameter("goodscate_store", DbType.Int32, info["goods_store"]) });
                    // Finds the first top-level category named catename that also has a child with
                    // the same name. Example: rows 5 (Drinks, parent 0) and 9 (Drinks, parent 5)
                    // match at index of row 5. A top-level Drinks with no Drinks child does not
                    // count.
                    int thisindex = goodscateList.FindIndex(a => a["goodscate_name"].ToString() == catename && a["goodscate_parent"].ToString() == "0" && goodscateList.Exists(b => b["goodscate_name"].ToString() == catename && b["goodscate_parent"].ToString() == a["goodscate_id"].ToString()));

                    // When no such pair exists, a new top-level category is created, then a
                    // same-named child under it whose path ',id,' embeds the parent id. The goods
                    // then gets cate1 = parent and cate2 = child.
                    if (thisindex == -1)
                    {
                        Dictionary<string, object> valuesjuan = new Dictionary<string, object>();
                        valuesjuan["goodscate_api"] = "";
                        valuesjuan["goodscate_name"] = catename;
                        valuesjuan["goodscate_code"] = "";
                        valuesjuan["goodscate_pinyin"] = "";
                        valuesjuan["goodscate_parent"] = "0";
                        valuesjuan["goodscate_path"] = ",";
                        valuesjuan["goodscate_depth"] = 1;

                        valuesjuan["goodscate_company"] = info["goods_company"];
                        valuesjuan["goodscate_store"] = info["goods_store"];
                        valuesjuan["goodscate_order"] = 0;
                        valuesjuan["goodscate_isok"] = 1;
                        valuesjuan["goodscate_idapi"] = "";
                        // The new id comes back as a string and is stored as that string in
                        // goods_cate1 and in the child's parent and path.
                        string newId1 = DALHelp.Insert(datas_index, valuesjuan, "db_goodscate", "goodscate_id");
                        valuesjuan["goodscate_id"] = newId1;
                        model.data = valuesjuan;


                        info["goods_cate1"] = newId1;

                        Dictionary<string, object> valuesjuan2 = new Dictionary<string, object>();
                        valuesjuan2["goodscate_api"] = "";
                        valuesjuan2["goodscate_name"] = catename;
                        valuesjuan2["goodscate_code"] = "";
                        valuesjuan2["goodscate_pinyin"] = "";
                        valuesjuan2["goodscate_parent"] = newId1;
                        valuesjuan2["goodscate_path"] = "," + newId1 + ",";
                        valuesjuan2["goodscate_depth"] = 2;

                        valuesjuan2["goodscate_company"] = info["goods_company"];
                        valuesjuan2["goodscate_store"] = info["goods_store"];
                        valuesjuan2["goodscate_order"] = 0;
                        valuesjuan2["goodscate_isok"] = 1;
                        valuesjuan2["goodscate_idapi"] = "";
                        newId1 = DALHelp.Insert(datas_index, valuesjuan2, "db_goodscate", "goodscate_id");
                        valuesjuan2["goodscate_id"] = newId1;
                        model.data2 = valuesjuan2;

                        info["goods_cate2"] = newId1;
                    }
                    else
                    {
                        // The child lookup cannot miss, because the first search only accepted a
                        // parent that has a same-named child. In this branch data returns info
                        // itself rather than a category row.
                        info["goods_cate1"] = goodscateList[thisindex]["goodscate_id"];
                        thisindex = goodscateList.FindIndex(a => a["goodscate_name"].ToString() == catename && a["goodscate_parent"].ToString()== goodscateList[thisindex]["goodscate_id"].ToString());
                        info["goods_cate2"] = goodscateList[thisindex]["goodscate_id"];
                        model.data = info;
                    }

                }

                // The goods insert runs on the transaction helper and yields the new goods_id,
                // which each acjuan row needs as acjuan_goods.
                nowId = helper.Insert(info, "db_goods", "goods_id");

                if (acjuanList.Count > 0)
                {
                    foreach (var juanInfo in acjuanList)
                    {
                        // acjuan_id is dropped so the database assigns a new id even when rows
                        // were copied from another goods. Dictionary.Add throws if a row already
                        // has acjuan_active, acjuan_goods, acjuan_rule or acjuan_numbersend. That
                        // exception reaches the catch block, which rolls the transaction back.
                        juanInfo.Remove("acjuan_id");
                        juanInfo.Add("acjuan_active", 0);
                        juanInfo.Add("acjuan_goods", nowId);
                        juanInfo.Add("acjuan_rule", 0);
                        juanInfo.Add("acjuan_numbersend", 0);
                        if (!juanInfo.ContainsKey("acjuan_number"))
                        {
                            juanInfo["acjuan_number"] = 0 ;
                        }
                        if (!juanInfo.ContainsKey("acjuan_numberone"))
                        {
                            juanInfo["acjuan_numberone"] = 0;
                        }
                        if (!juanInfo.ContainsKey("acjuan_order"))
                        {
                            juanInfo["acjuan_order"] = 0;
                        }
                        if (!juanInfo.ContainsKey("acjuan_lv"))
                        {
                            juanInfo["acjuan_lv"] = 0;
                        }
                        if (!juanInfo.ContainsKey("acjuan_startdate"))
                        {
                            juanInfo["acjuan_startdate"] = "";
                        }
                        if (!juanInfo.ContainsKey("acjuan_enddate"))
                        {
                            juanInfo["acjuan_enddate"] = "";
                        }
                    }
                    // All acjuan rows are inserted in one call inside the same transaction as the
                    // goods row.
                    helper.Inserts(acjuanList, "db_acjuan");
                }
                // The KdsDao call and the log below run only after commit, once the goods row is
                // stored.
                helper.TSCommit();


                // Only goods_type 1 triggers the KdsDao goods-list call, which is given the goods'
                // store id as text.
                if (info.ContainsKey("goods_type") && info["goods_type"].ToString()=="1")
                {
                    string gstore = info["goods_store"].ToString();
           

                   KdsDao.SelectgoodsList(datas_index, gstore, false);
                }

                // loginInfo has entries only when a sessionid was checked, so calls with an empty
                // sessionid write no log. The check requires login_id and login_store1 in that
                // info.
                if (loginInfo.Count > 0)
                {
                    LoginBLL.RiziInsert(datas_index, 1, info["goods_company"].ToString(), loginInfo["login_id"].ToString(), "添加商品 " + info["goods_name"].ToString(), "商品", loginInfo["login_store1"].ToString());
                }
                model.code = 0;
                model.msg = "操作成功";
                model.attr = nowId;
                return model;
            }
            catch (Exception exception)
            {
                // Any exception raised in the try block is written to the system log, and the call
                // is answered with code -1 after a rollback.
                Log.WriteSysLog(exception.ToString());
                helper.TSRollback();
                model.code = -1;
                model.msg = "系统错误";
                return model;
            }
        }

        /// <summary>
        /// Marks one goods as deleted and disabled while keeping the row, so its acjuan, KDS and
        /// person links are left as they are.
        /// </summary>
        public static ReturnModel GoodsDelete(int datas_index, int goods_id, string sessionid)
        {
            ReturnModel model = new ReturnModel();
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase base2 = new BLLBase(datas_index);
                model = base2.CheckUserAuthorization(sessionid);
                loginInfo = base2.loginInfo;
                if (model.code != 0)
                {
                    return model;
                }
            }
            // Name and company are read before the update for the log text. An empty result skips
            // only the log.
            var modelRiZi = DALHelp.SelectKey(datas_index, "goods_id", goods_id, "db_goods with (nolock)", "goods_name,goods_company");
            TSHelper helper = new TSHelper(datas_index);
            try
            {
                // The dictionary supplies both the new values and the key, with goods_id naming
                // the row to update.
                helper.Update(new Dictionary<string, object> {
                    { "goods_id", goods_id },
                    { "goods_isdel", 1 },
                    { "goods_isok", 0 }
                }, "db_goods", "goods_id");
                helper.TSCommit();
                if ((loginInfo.Count > 0)&& (modelRiZi.Count > 0))
                {
                    LoginBLL.RiziInsert(datas_index, 1, modelRiZi["goods_company"].ToString(), loginInfo["login_id"].ToString(), "删除商品 " + modelRiZi["goods_name"].ToString(), "商品", loginInfo["login_store1"].ToString());
                }
                model.code = 0;
                model.msg = "操作成功";
                return model;
            }
            catch (Exception exception)
            {
                Log.WriteSysLog(exception.ToString());
                helper.TSRollback();
                model.code = -1;
                model.msg = "系统错误";
                return model;
            }
        }


        /// <summary>
        /// Marks several goods as deleted in one DALHelp.Updates call instead of a TSHelper
        /// transaction. list holds goods ids, and list[0] is read before the loop, so the list must
        /// not be empty.
        /// </summary>
        public static ReturnModel GoodsDeletes(int datas_index, List<object> list, string sessionid)
        {
            ReturnModel model = new ReturnModel();
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase base2 = new BLLBase(datas_index);
                model = base2.CheckUserAuthorization(sessionid);
                loginInfo = base2.loginInfo;
                if (model.code != 0)
                {
                    return model;
                }
            }
            // Only the first goods is named in the log, followed by the total count.
            var modelRiZi = DALHelp.SelectKey(datas_index, "goods_id", list[0].ToString(), "db_goods with (nolock)", "goods_name,goods_company");
            List<Dictionary<string, object>> valuesList = new List<Dictionary<string, object>>();
            for (int i = 0; i < list.Count; i++)
            {
                valuesList.Add(new Dictionary<string, object> {
                    { "goods_id", list[i] },
                    { "goods_isdel", 1 },
                    { "goods_isok", 0 }
                });
            }
            if (valuesList.Count > 0)
            {
                // rint counts updated rows. When it is 0, nothing is set here, and the returned
                // code and msg are those of the authorization model or of a fresh one.
                int rint = DALHelp.Updates(datas_index, valuesList, "db_goods", "goods_id");
                
                if (rint > 0)
                {
                    model.code = 0;
                    model.msg = "操作成功";
                    if ((loginInfo.Count > 0) && (modelRiZi.Count > 0))
                    {
                        // The log text joins the first name and the count. For three ids starting
                        // with a goods named Tea it reads '批量删除商品 Tea等3个'.
                        LoginBLL.RiziInsert(datas_index, 1, modelRiZi["goods_company"].ToString(), loginInfo["login_id"].ToString(), "批量删除商品 " + modelRiZi["goods_name"].ToString()+"等"+ list.Count.ToString()+"个", "商品", loginInfo["login_store1"].ToString());
                    }
                }
            }
            return model;
        }
        

        /// <summary>
        /// Permanently deletes one goods and its dependent rows in one transaction, then makes
        /// KdsDao calls for the store of a type-1 goods.
        /// </summary>
        public static ReturnModel GoodsDelete2(int datas_index, int goods_id, string sessionid)
        {
            ReturnModel model = new ReturnModel();
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase base2 = new BLLBase(datas_index);
                model = base2.CheckUserAuthorization(sessionid);
                loginInfo = base2.loginInfo;
                if (model.code != 0)
                {
                    return model;
                }
            }
            // Store and type are read before deletion, because the row is gone afterwards and the
            // follow-up KdsDao calls need them.
            var modelRiZi = DALHelp.SelectKey(datas_index, "goods_id", goods_id, "db_goods with (nolock)", "goods_name,goods_company,goods_store,goods_type");
            TSHelper helper = new TSHelper(datas_index);
            try
            {
                // Dependents go first: the goods' acjuan rows, then its direct KDS and person
                // links (type 1). Category links (kdsgoods_type 2) are kept, because their
                // kdsgoods_goods holds a category id, not this goods id.
                helper.ExecuteNonQuery("delete from db_acjuan where acjuan_goods=@acjuan_goods", new IDbDataParameter[] { DBHelper.CreateParameter("acjuan_goods", DbType.Int32, goods_id) });
                helper.ExecuteNonQuery("delete from db_kdsgoods where kdsgoods_goods=@kdsgoods_goods and kdsgoods_type=1", new IDbDataParameter[] { DBHelper.CreateParameter("kdsgoods_goods", DbType.Int32, goods_id) });
                helper.ExecuteNonQuery("delete from db_persongoods where persongoods_goods=@persongoods_goods and persongoods_type=1", new IDbDataParameter[] { DBHelper.CreateParameter("persongoods_goods", DbType.Int32, goods_id) });

                // The goods row itself is removed last, after the rows in these three tables that
                // refer to it are gone.
                helper.Delete("goods_id", goods_id, "db_goods");
                
                helper.TSCommit();

                // For type 1, three KdsDao calls run for the goods' store after commit.
                if (modelRiZi["goods_type"].ToString() == "1")
                {
                    string gstore = modelRiZi["goods_store"].ToString();


                    KdsDao.SelectgoodsList(datas_index, gstore, false);

                    KdsDao.Selectkdsgoods2List(datas_index, gstore, false);
                    KdsDao.Selectpersongoods2List(datas_index, gstore, false);
                }
                if ((loginInfo.Count > 0) && (modelRiZi.Count > 0))
                {
                    LoginBLL.RiziInsert(datas_index, 1, modelRiZi["goods_company"].ToString(), loginInfo["login_id"].ToString(), "彻底删除商品 " + modelRiZi["goods_name"].ToString(), "商品", loginInfo["login_store1"].ToString());
                }
                model.code = 0;
                model.msg = "操作成功";
                return model;
            }
            catch (Exception exception)
            {
                Log.WriteSysLog(exception.ToString());
                helper.TSRollback();
                model.code = -1;
                model.msg = "系统错误";
                return model;
            }
        }

        /// <summary>
        /// Permanent batch version of GoodsDelete2. Each id in list gets the same dependent deletes
        /// and row delete, all in one transaction, so a failure on any id rolls back the whole
        /// batch. list[0] is read first, so the list must not be empty.
        /// </summary>
        public static ReturnModel GoodsDeletes2(int datas_index, List<object> list, string sessionid)
        {
            ReturnModel model = new ReturnModel();
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase base2 = new BLLBase(datas_index);
                model = base2.CheckUserAuthorization(sessionid);
                loginInfo = base2.loginInfo;
                if (model.code != 0)
                {
                    return model;
                }
            }
            // Type and store come from the first id only. The KdsDao calls after commit therefore
            // target that goods' store, and they run only when that first goods has type 1.
            var modelRiZi = DALHelp.SelectKey(datas_index, "goods_id", list[0].ToString(), "db_goods with (nolock)", "goods_name,goods_company,goods_store,goods_type");
            TSHelper helper = new TSHelper(datas_index);
            try
            {
                for (int i = 0; i < list.Count; i++)
                {
                    // For each id the order is the same as in GoodsDelete2: dependents before the
                    // goods row.
                    helper.ExecuteNonQuery("delete from db_acjuan where acjuan_goods=@acjuan_goods", new IDbDataParameter[] { DBHelper.CreateParameter("acjuan_goods", DbType.Int32, list[i]) });
                    helper.ExecuteNonQuery("delete from db_kdsgoods where kdsgoods_goods=@kdsgoods_goods and kdsgoods_type=1", new IDbDataParameter[] { DBHelper.CreateParameter("kdsgoods_goods", DbType.Int32, list[i]) });
                    helper.ExecuteNonQuery("delete from db_persongoods where persongoods_goods=@persongoods_goods and persongoods_type=1", new IDbDataParameter[] { DBHelper.CreateParameter("persongoods_goods", DbType.Int32, list[i]) });

                    helper.Delete("goods_id", list[i], "db_goods");
                }
                helper.TSCommit();
                if (modelRiZi["goods_type"].ToString() == "1")
                {
                    string gstore = modelRiZi["goods_store"].ToString();


                    KdsDao.SelectgoodsList(datas_index, gstore, false);

                    KdsDao.Selectkdsgoods2List(datas_index, gstore, false);
                    KdsDao.Selectpersongoods2List(datas_index, gstore, false);
                }
                model.code = 0;
                model.msg = "操作成功";
                // Unlike GoodsDelete2, code and msg are set before the log write. The log text
                // names the first goods and the total count.
                if ((loginInfo.Count > 0) && (modelRiZi.Count > 0))
                {
                    LoginBLL.RiziInsert(datas_index, 1, modelRiZi["goods_company"].ToString(), loginInfo["login_id"].ToString(), "彻底批量删除商品 " + modelRiZi["goods_name"].ToString() + "等" + list.Count.ToString() + "个", "商品", loginInfo["login_store1"].ToString());
                }
                return model;
            }
            catch (Exception exception)
            {
                Log.WriteSysLog(exception.ToString());
                helper.TSRollback();
                model.code = -1;
                model.msg = "系统错误";
                return model;
            }
        }
    }
}
