/*
 * Loads per-store lists for the kds displays from the database chosen by datas_index: screens,
 * their goods links, staff links, logins, persons, goods and goods categories, plus a per-company
 * gongxu list. Every method follows one path. An empty store or company returns an empty list. A
 * cached list is returned when iscache is true and one exists. Otherwise DALHelp.Selects runs one
 * query and its result is cached whether or not it has rows. Cache keys join a per-method prefix,
 * datas_index and the id with underscores, for example goodsList_3_12, which keeps databases,
 * stores and methods apart.
 */
using System;
using System.Collections.Generic;
using System.Data;
using CyriFen;

namespace SqlDao
{
    public class KdsDao
    {
        #region Kds
        /// <summary>
        /// 显示屏列表
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="store"></param>
        /// <returns></returns>
        public static List<Dictionary<string, object>> SelectkdsList(int datas_index, string store, bool iscache = true)
        {
            // store is the store id as a string; it is bound as Int32 in the query, and an empty
            // string returns an empty list before any cache or database access.
            if (store == "")
            {
                return new List<Dictionary<string, object>>();
            }
            object obj = null;
            // iscache false forces a fresh query, and its result then overwrites the cached list,
            // so later cached calls see the new data.
            if (iscache)
            {
                // For datas_index 2 and store "15" the key is kdsList_2_15.
                obj = Utils.GetCache("kdsList_" + datas_index.ToString() + "_" + store);
            }
            List<Dictionary<string, object>> regLists;
            if (obj != null)
            {
                regLists = (List<Dictionary<string, object>>)obj;
            }
            else
            {
                // Only screens with kds_isok=1 are listed, highest kds_order first, with kds_id
                // breaking ties in ascending order.
                regLists = DALHelp.Selects(datas_index, "select kds_id,kds_catetype,kds_goodstype,kds_methodtype from db_kds with (nolock) " +
                    "where kds_store=@kds_store and kds_isok=1 order by kds_order desc,kds_id", DBHelper.CreateParameter("kds_store", DbType.Int32, store));
                // The list is cached even when empty, so a store with no screens is not queried
                // again by cached calls.
                Utils.SetCache("kdsList_" + datas_index.ToString() + "_" + store, regLists);
            }
            return regLists;
        }
        #endregion Kds

        #region Kds商品1
        /// <summary>
        /// 显示屏商品列表1
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="store"></param>
        /// <returns></returns>
        public static List<Dictionary<string, object>> Selectkdsgoods1List(int datas_index, string store, bool iscache = true)
        {
            // Same empty-store rule as SelectkdsList.
            if (store == "")
            {
                return new List<Dictionary<string, object>>();
            }
            object obj = null;
            if (iscache)
            {
                // The kdsgoods1List_ prefix keeps this list apart from the type 1 and type 3 link
                // lists of the same store.
                obj = Utils.GetCache("kdsgoods1List_" + datas_index.ToString() + "_" + store);
            }
            List<Dictionary<string, object>> regLists;
            if (obj != null)
            {
                regLists = (List<Dictionary<string, object>>)obj;
            }
            else
            {
                // Goods list 1 reads kdsgoods_type 2 links, while list 2 reads type 1; the number
                // in the method name is not the type value.
                regLists = DALHelp.Selects(datas_index, "select kdsgoods_kds,kdsgoods_goods from db_kdsgoods with (nolock) " +
                    "where kdsgoods_store=@kdsgoods_store and kdsgoods_type=2", DBHelper.CreateParameter("kdsgoods_store", DbType.Int32, store));
                Utils.SetCache("kdsgoods1List_" + datas_index.ToString() + "_" + store, regLists);
            }
            return regLists;
        }

        #endregion Kds商品1

        #region Kds商品2
        /// <summary>
        /// 显示屏商品列表2
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="store"></param>
        /// <returns></returns>
        public static List<Dictionary<string, object>> Selectkdsgoods2List(int datas_index, string store, bool iscache = true)
        {
            // Empty store gives an empty list without touching cache or database.
            if (store == "")
            {
                return new List<Dictionary<string, object>>();
            }
            object obj = null;
            if (iscache)
            {
                obj = Utils.GetCache("kdsgoods2List_" + datas_index.ToString() + "_" + store);
            }
            List<Dictionary<string, object>> regLists;
            if (obj != null)
            {
                regLists = (List<Dictionary<string, object>>)obj;
            }
            else
            {
                // kdsgoods_type 1 rows, each pairing a screen id with a goods id.
                regLists = DALHelp.Selects(datas_index, "select kdsgoods_kds,kdsgoods_goods from db_kdsgoods with (nolock) " +
                    "where kdsgoods_store=@kdsgoods_store and kdsgoods_type=1", DBHelper.CreateParameter("kdsgoods_store", DbType.Int32, store));
                Utils.SetCache("kdsgoods2List_" + datas_index.ToString() + "_" + store, regLists);
            }
            return regLists;
        }

        #endregion Kds商品2

        #region Kds商品3
        /// <summary>
        /// 显示屏商品列表3
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="store"></param>
        /// <returns></returns>
        public static List<Dictionary<string, object>> Selectkdsgoods3List(int datas_index, string store, bool iscache = true)
        {
            // Empty store short-circuits as in the other list methods.
            if (store == "")
            {
                return new List<Dictionary<string, object>>();
            }
            object obj = null;
            if (iscache)
            {
                obj = Utils.GetCache("kdsgoods3List_" + datas_index.ToString() + "_" + store);
            }
            List<Dictionary<string, object>> regLists;
            if (obj != null)
            {
                regLists = (List<Dictionary<string, object>>)obj;
            }
            else
            {
                // For type 3 rows kdsgoods_goods holds a db_method id; the left join swaps it for
                // method_name, which is null when no method matches.
                regLists = DALHelp.Selects(datas_index, "select kdsgoods_kds,method_name from db_kdsgoods with (nolock) " +
                    "left join db_method with (nolock) on method_id=kdsgoods_goods " +
                    "where kdsgoods_store=@kdsgoods_store and kdsgoods_type=3", DBHelper.CreateParameter("kdsgoods_store", DbType.Int32, store));
                Utils.SetCache("kdsgoods3List_" + datas_index.ToString() + "_" + store, regLists);
            }
            return regLists;
        }

        #endregion Kds商品3

        #region Kds员工
        /// <summary>
        /// 显示屏员工列表
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="store"></param>
        /// <returns></returns>
        public static List<Dictionary<string, object>> SelectkdspersonList(int datas_index, string store, bool iscache = true)
        {
            // Empty store short-circuits to an empty list.
            if (store == "")
            {
                return new List<Dictionary<string, object>>();
            }
            object obj = null;
            if (iscache)
            {
                obj = Utils.GetCache("kdspersonList_" + datas_index.ToString() + "_" + store);
            }
            List<Dictionary<string, object>> regLists;
            if (obj != null)
            {
                regLists = (List<Dictionary<string, object>>)obj;
            }
            else
            {
                // Every kdsperson row of the store is returned, with no active filter, ordered by
                // kdsperson_id.
                regLists = DALHelp.Selects(datas_index, "select kdsperson_id,kdsperson_kds,kdsperson_person,kdsperson_login,kdsperson_gongxu,kdsperson_saletype,kdsperson_isfinish from db_kdsperson with (nolock) " +
                    "where kdsperson_store=@kdsperson_store order by kdsperson_id", DBHelper.CreateParameter("kdsperson_store", DbType.Int32, store));
                Utils.SetCache("kdspersonList_" + datas_index.ToString() + "_" + store, regLists);
            }
            return regLists;
        }

        #endregion Kds员工

        #region Kds登录
        /// <summary>
        /// 显示屏登录列表
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="store"></param>
        /// <returns></returns>
        public static List<Dictionary<string, object>> SelectloginList(int datas_index, string store, bool iscache = true)
        {
            // Empty store short-circuits to an empty list.
            if (store == "")
            {
                return new List<Dictionary<string, object>>();
            }
            object obj = null;
            if (iscache)
            {
                // The loginList_ prefix separates these mode 1 logins from the mode 2 list cached
                // by SelecttvloginList.
                obj = Utils.GetCache("loginList_" + datas_index.ToString() + "_" + store);
            }
            List<Dictionary<string, object>> regLists;
            if (obj != null)
            {
                regLists = (List<Dictionary<string, object>>)obj;
            }
            else
            {
                // Only active kds logins of type 1 with login_kdsmode 1 are read; the store is
                // matched on login_store1.
                regLists = DALHelp.Selects(datas_index, "select login_id,login_saletype,login_areas,login_kdsset from db_login with (nolock) " +
                    "where login_store1=@login_store1 and login_iskds=1 and login_isok=1 and login_type=1 and login_kdsmode=1", DBHelper.CreateParameter("login_store1", DbType.Int32, store));
                Utils.SetCache("loginList_" + datas_index.ToString() + "_" + store, regLists);
            }
            return regLists;
        }

        /// <summary>
        /// TV显示屏登录列表
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="store"></param>
        /// <returns></returns>
        public static List<Dictionary<string, object>> SelecttvloginList(int datas_index, string store, bool iscache = true)
        {
            // Empty store short-circuits to an empty list.
            if (store == "")
            {
                return new List<Dictionary<string, object>>();
            }
            object obj = null;
            if (iscache)
            {
                obj = Utils.GetCache("tvloginList_" + datas_index.ToString() + "_" + store);
            }
            List<Dictionary<string, object>> regLists;
            if (obj != null)
            {
                regLists = (List<Dictionary<string, object>>)obj;
            }
            else
            {
                // Differs from SelectloginList only by login_kdsmode 2 and the extra login_kds
                // column.
                regLists = DALHelp.Selects(datas_index, "select login_id,login_saletype,login_areas,login_kdsset,login_kds from db_login with (nolock) " +
                    "where login_store1=@login_store1 and login_iskds=1 and login_isok=1 and login_type=1 and login_kdsmode=2", DBHelper.CreateParameter("login_store1", DbType.Int32, store));
                Utils.SetCache("tvloginList_" + datas_index.ToString() + "_" + store, regLists);
            }
            return regLists;
        }
        #endregion KdsLogin

        #region 对应人员
        /// <summary>
        /// 当前人员
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="store"></param>
        /// <returns></returns>
        public static List<Dictionary<string, object>> SelectpersonList(int datas_index, string store, bool iscache = true)
        {
            // Empty store short-circuits to an empty list.
            if (store == "")
            {
                return new List<Dictionary<string, object>>();
            }
            object obj = null;
            if (iscache)
            {
                obj = Utils.GetCache("personList_" + datas_index.ToString() + "_" + store);
            }
            List<Dictionary<string, object>> regLists;
            if (obj != null)
            {
                regLists = (List<Dictionary<string, object>>)obj;
            }
            else
            {
                // Only rows with person_type 4 and person_isok 1 are read for the store.
                regLists = DALHelp.Selects(datas_index, "select person_id,person_name,person_login,person_gongxu,person_goodstype,person_catetype,person_methodtype,person_inline,person_saletype from db_person with (nolock) " +
                    "where person_store=@person_store and person_type=4 and person_isok=1", DBHelper.CreateParameter("person_store", DbType.Int32, store));
                Utils.SetCache("personList_" + datas_index.ToString() + "_" + store, regLists);
            }
            return regLists;
        }

        /// <summary>
        /// 当前员工商品列表1
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="store"></param>
        /// <returns></returns>
        public static List<Dictionary<string, object>> Selectpersongoods1List(int datas_index, string store, bool iscache = true)
        {
            // Empty store short-circuits to an empty list.
            if (store == "")
            {
                return new List<Dictionary<string, object>>();
            }
            object obj = null;
            if (iscache)
            {
                obj = Utils.GetCache("persongoods1List_" + datas_index.ToString() + "_" + store);
            }
            List<Dictionary<string, object>> regLists;
            if (obj != null)
            {
                regLists = (List<Dictionary<string, object>>)obj;
            }
            else
            {
                // As with the kdsgoods lists, person goods list 1 takes persongoods_type 2 rows.
                regLists = DALHelp.Selects(datas_index, "select persongoods_person,persongoods_goods from db_persongoods with (nolock) " +
                    "where persongoods_store=@persongoods_store and persongoods_type=2", DBHelper.CreateParameter("persongoods_store", DbType.Int32, store));
                Utils.SetCache("persongoods1List_" + datas_index.ToString() + "_" + store, regLists);
            }
            return regLists;
        }

        /// <summary>
        /// 当前员工商品列表2
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="store"></param>
        /// <returns></returns>
        public static List<Dictionary<string, object>> Selectpersongoods2List(int datas_index, string store, bool iscache = true)
        {
            // Empty store short-circuits to an empty list.
            if (store == "")
            {
                return new List<Dictionary<string, object>>();
            }
            object obj = null;
            if (iscache)
            {
                obj = Utils.GetCache("persongoods2List_" + datas_index.ToString() + "_" + store);
            }
            List<Dictionary<string, object>> regLists;
            if (obj != null)
            {
                regLists = (List<Dictionary<string, object>>)obj;
            }
            else
            {
                // Person goods list 2 takes persongoods_type 1 rows.
                regLists = DALHelp.Selects(datas_index, "select persongoods_person,persongoods_goods from db_persongoods with (nolock) " +
                    "where persongoods_store=@persongoods_store and persongoods_type=1", DBHelper.CreateParameter("persongoods_store", DbType.Int32, store));
                Utils.SetCache("persongoods2List_" + datas_index.ToString() + "_" + store, regLists);
            }
            return regLists;
        }

        /// <summary>
        /// 当前员工商品列表3
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="store"></param>
        /// <returns></returns>
        public static List<Dictionary<string, object>> Selectpersongoods3List(int datas_index, string store, bool iscache = true)
        {
            // Empty store short-circuits to an empty list.
            if (store == "")
            {
                return new List<Dictionary<string, object>>();
            }
            object obj = null;
            if (iscache)
            {
                obj = Utils.GetCache("persongoods3List_" + datas_index.ToString() + "_" + store);
            }
            List<Dictionary<string, object>> regLists;
            if (obj != null)
            {
                regLists = (List<Dictionary<string, object>>)obj;
            }
            else
            {
                // Type 3 rows resolve persongoods_goods to method_name through db_method; an id
                // with no method gives a null name.
                regLists = DALHelp.Selects(datas_index, "select persongoods_person,method_name from db_persongoods with (nolock) " +
                    "left join db_method with (nolock) on method_id=persongoods_goods " +
                    "where persongoods_store=@persongoods_store and persongoods_type=3", DBHelper.CreateParameter("persongoods_store", DbType.Int32, store));
                Utils.SetCache("persongoods3List_" + datas_index.ToString() + "_" + store, regLists);
            }
            return regLists;
        }
        #endregion 对应人员

        #region 对应商品
        /// <summary>
        /// 商品列表
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="store"></param>
        /// <returns></returns>
        public static List<Dictionary<string, object>> SelectgoodsList(int datas_index, string store, bool iscache = true)
        {
            // Empty store short-circuits to an empty list.
            if (store == "")
            {
                return new List<Dictionary<string, object>>();
            }
            object obj = null;
            if (iscache)
            {
                obj = Utils.GetCache("goodsList_" + datas_index.ToString() + "_" + store);
            }
            List<Dictionary<string, object>> regLists;
            if (obj != null)
            {
                regLists = (List<Dictionary<string, object>>)obj;
            }
            else
            {
                // Only goods_type 1 rows of the store are listed, with no order by, so row order
                // is whatever the database returns.
                regLists = DALHelp.Selects(datas_index, "select goods_id,goods_idapi,goods_name,goods_cate2,goods_timestr,goods_time,goods_shunxu,goods_price,goods_pointstr,goods_unit1 from db_goods with (nolock) " +
                    "where goods_store=@goods_store and goods_type=1", DBHelper.CreateParameter("goods_store", DbType.Int32, store));
                Utils.SetCache("goodsList_" + datas_index.ToString() + "_" + store, regLists);
            }
            return regLists;
        }
        #endregion 对应商品

        #region 对应商品类目
        /// <summary>
        /// 商品类目列表
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="store"></param>
        /// <returns></returns>
        public static List<Dictionary<string, object>> SelectgoodscateList(int datas_index, string store, bool iscache = true)
        {
            // Empty store short-circuits to an empty list.
            if (store == "")
            {
                return new List<Dictionary<string, object>>();
            }
            object obj = null;
            if (iscache)
            {
                obj = Utils.GetCache("goodscateList_" + datas_index.ToString() + "_" + store);
            }
            List<Dictionary<string, object>> regLists;
            if (obj != null)
            {
                regLists = (List<Dictionary<string, object>>)obj;
            }
            else
            {
                // goodscate_parent>0 keeps only categories with a positive parent id.
                regLists = DALHelp.Selects(datas_index, "select goodscate_id,goodscate_idapi from db_goodscate with (nolock) " +
                    "where goodscate_store=@goodscate_store and goodscate_parent>0", DBHelper.CreateParameter("goodscate_store", DbType.Int32, store));
                Utils.SetCache("goodscateList_" + datas_index.ToString() + "_" + store, regLists);
            }
            return regLists;
        }
        #endregion 对应商品类目

        #region 对应企业工序
        /// <summary>
        /// 企业工序
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="company"></param>
        /// <returns></returns>
        public static List<Dictionary<string, object>> SelectgongxuList(int datas_index, string company, bool iscache = true)
        {
            // Keyed by company rather than store: an empty company returns an empty list, and the
            // cache key ends in the company id.
            if (company == "")
            {
                return new List<Dictionary<string, object>>();
            }
            object obj = null;
            if (iscache)
            {
                obj = Utils.GetCache("gongxuList_" + datas_index.ToString() + "_" + company);
            }
            List<Dictionary<string, object>> regLists;
            if (obj != null)
            {
                regLists = (List<Dictionary<string, object>>)obj;
            }
            else
            {
                // Every gongxu row of the company is returned, unfiltered and unordered, with
                // company bound as Int32.
                regLists = DALHelp.Selects(datas_index, "select gongxu_id,gongxu_name,gongxu_type,gongxu_type1,gongxu_type2,gongxu_type3 from db_gongxu with (nolock) where gongxu_company=@gongxu_company", DBHelper.CreateParameter("gongxu_company", DbType.Int32, company));
                Utils.SetCache("gongxuList_" + datas_index.ToString() + "_" + company, regLists);
            }
            return regLists;
        }
        #endregion 对应企业工序
    }
}
