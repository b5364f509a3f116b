/*
 * Takes a JSON request for an order from the "cmomo" source and returns a JSON reply telling KDS
 * screens and logins what to refresh, announce or print. It first parses the request and checks
 * the store. For the checkout type "结账单" it only closes the open order. Otherwise it finds or
 * creates the order row in db_cyorder in one transaction. It then loads the store's KDS, person,
 * goods and process configuration and, in a second transaction, applies dish transfer, table move,
 * fire, hurry, order-entry and return changes to db_cygoods and db_cygongxu. After that commit it
 * builds print jobs; every exit jumps to exJson, so the reply is always serialized from returnDic.
 */
using System;
using System.Collections.Generic;
using CyriFen;
using System.Data;
using System.Linq;
using Weixin;
using Newtonsoft.Json;
using System.Web;
namespace BLL
{
	//kds云接口
    public class KdsOrderCmomoBLL
	{
	
		/// <summary>
		/// Result codes written to returnDic: "0" on success, 42002 when the request cannot be
		/// parsed, 40004/40007/42006 when the store is closed, expired or lacks the KDS module, and
		/// 42005 when a database step or print lookup throws. Steps that sit outside the try
		/// blocks, such as reading ssList[0], can still throw out of the method.
		/// </summary>
		public static string KdsOrderCmomo(string requestStr)
		{
			

			// The reply starts as success; each failure path overwrites code and message before
			// jumping to exJson, and the success paths add textlist, loginlist, tvloginlist and,
			// for non-checkout types, gongxulist and num2.
			Dictionary<string, object> returnDic = new Dictionary<string, object>();
            returnDic.Add("code", "0");
            returnDic.Add("message", "SUCCESS");

			// Each request field keeps this default when its key is absent; the six list variables
			// stay null in that case.
			int datas_index = 0;
			string store_company = "";
            string store_id = "";
			string ordertype = "";
			string cyorder_areaname = "";
			string cyorder_idapi = "";
			List<Dictionary<string, object>> ssList = null;
			List<Dictionary<string, object>> list = null;
			List<Dictionary<string, object>> list2 = null;
			List<Dictionary<string, object>> list3 = null;
			List<Dictionary<string, object>> list4 = null;
			List<Dictionary<string, object>> list5 = null;

			try
			{
				// Newtonsoft turns nested arrays into JSON token objects inside a
				// Dictionary<string, object>, so each list value is turned back into JSON text
				// with ToString and deserialized again into a list of dictionaries.
				Dictionary<string, object> requestDic = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, object>>(requestStr);
				if (requestDic.ContainsKey("datas_index"))
				{
					// Convert.ToInt16 throws for values outside the Int16 range or non-numeric
					// text; the catch below then answers 42002.
					datas_index = Convert.ToInt16(requestDic["datas_index"]);//数据库index
				}
				if (requestDic.ContainsKey("company"))
				{
					store_company = requestDic["company"].ToString();
				}
				if (requestDic.ContainsKey("store"))
				{
					store_id = requestDic["store"].ToString();
				}
				if (requestDic.ContainsKey("ordertype"))
				{
					ordertype = requestDic["ordertype"].ToString();
				}
				if (requestDic.ContainsKey("ssList"))
				{
					ssList = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(requestDic["ssList"].ToString());
				}
				if (requestDic.ContainsKey("list"))
				{
					list = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(requestDic["list"].ToString());
				}
				if (requestDic.ContainsKey("list2"))
				{
					list2 = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(requestDic["list2"].ToString());
				}
				if (requestDic.ContainsKey("list3"))
				{
					list3 = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(requestDic["list3"].ToString());
				}
				if (requestDic.ContainsKey("list4"))
				{
					list4 = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(requestDic["list4"].ToString());
				}
				if (requestDic.ContainsKey("list5"))
				{
					list5 = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(requestDic["list5"].ToString());
				}

			}
			catch (Exception ex)
			{
				// store_id may still be empty here when parsing failed before the "store" key was
				// read.
				Log.WriteSysLog(ex.ToString() + "|" + store_id);
				returnDic["code"] = "42002";
				returnDic["message"] = "网关接口参数验证失败,不是有效的JSON数据格式";
				goto exJson;
			}
			//查询门店
			Dictionary<string, object> storeInfo = DALHelp.SelectKey(datas_index, "store_id", store_id, "db_store", "store_id,store_kdsdate,store_cyordertime,store_name,store_mokuai,store_isok,store_enddate,store_setting");

			try
			{
				//判定门店是否有效
				if (Convert.ToInt16(storeInfo["store_isok"]) == 0)
				{
					// A store_isok value of 0 marks the store as closed; any other value passes.
					returnDic["code"] = "40004";
					returnDic["message"] = "门店已关闭";
					goto exJson;
				}
				//判定门店是否到期
				if (Convert.ToDateTime(storeInfo["store_enddate"]) < DateTime.Now)
				{
					// store_enddate is compared with the server's local time, so a store expiring
					// earlier today is already rejected.
					returnDic["code"] = "40007";
					returnDic["message"] = "门店已到期";
					goto exJson;
				}
				//判定门店是否开通kds平板
				if ((Convert.ToInt64(storeInfo["store_mokuai"]) & 16L) != 16L)
				{
					returnDic["code"] = "42006";
					returnDic["message"] = "没有开通KDS模块";
					goto exJson;
				}
			}
			catch (Exception ex)
			{
				// If a store check throws (missing key, unparsable date or number), the error is
				// only logged and processing continues as if the store were valid.
				Log.WriteSysLog(ex.ToString() + "|" + store_id);
			}

			// KDS screen logins for the store; each has comma-wrapped filter strings
			// login_saletype, login_areas and login_kds that decide which dishes it shows, and an
			// empty filter matches everything.
			List<Dictionary<string, object>> sskdsList = SqlDao.KdsDao.SelecttvloginList(datas_index, store_id, true);
			// textloginList collects logins whose process rows were touched; tvloginList collects
			// screen logins whose filters match a changed dish. Both are de-duplicated with
			// FindIndex before Add.
			List<string> textloginList = new List<string>();
			List<string> tvloginList = new List<string>();



			// Checkout path: closes the open order and all its open dishes and process rows, then
			// returns without loading any KDS configuration.
			if (ordertype == "结账单")
			{
				// Only open orders (cyorder_statu=0) of this store with the request's idapi
				// qualify, newest first; ssList must therefore hold at least one element with an
				// "idapi" key.
				List<Dictionary<string, object>> cyorderCheckList = DALHelp.Selects(datas_index, "select cyorder_id,cyorder_area,cyorder_saletype from db_cyorder where cyorder_idapi=@cyorder_idapi and cyorder_api='cmomo' and cyorder_store=@cyorder_store and cyorder_statu=0 order by cyorder_id desc", DBHelper.CreateParameter("cyorder_idapi", DbType.String, ssList[0]["idapi"]), DBHelper.CreateParameter("cyorder_store", DbType.Int32, store_id));
				if (cyorderCheckList.Count>0)
                {
					// All three closing updates run in one transaction, so a failure in any of
					// them rolls back the others.
					TSHelper tshelper = new TSHelper(datas_index);
					try
					{
						var cyorderInfo = cyorderCheckList[0];
						// The OUTPUT clause returns one row per process row being closed, giving
						// the logins whose screens must drop those rows.
						var cygongxuUpdate = tshelper.Selects("update db_cygongxu set cygongxu_statu=1,cygongxu_fdatetrue=getdate() output inserted.cygongxu_login where cygongxu_cyorder=@cygongxu_cyorder and cygongxu_statu=0", DBHelper.CreateParameter("cygongxu_cyorder", DbType.Int32, cyorderInfo["cyorder_id"]));
						tshelper.ExecuteNonQuery("update db_cygoods set cygoods_statu=1,cygoods_fdatetrue=getdate() where cygoods_cyorder=@cygoods_cyorder and cygoods_statu=0", DBHelper.CreateParameter("cygoods_cyorder", DbType.Int32, cyorderInfo["cyorder_id"]));
						// The order itself is closed last, after its process rows and dishes, all
						// stamped with the database time via getdate().
						tshelper.ExecuteNonQuery("update db_cyorder set cyorder_statu=1,cyorder_fdatetrue=getdate() where cyorder_id=@cyorder_id", DBHelper.CreateParameter("cyorder_id", DbType.Int32, cyorderInfo["cyorder_id"]));

						foreach(var dic in cygongxuUpdate)
                        {
							var cygongxu_login=dic["cygongxu_login"].ToString();
							if (textloginList.FindIndex(a => a == cygongxu_login) == -1)
							{
								textloginList.Add(cygongxu_login.ToString());
							}
						}
						foreach (var loginInfo in sskdsList)
						{
							// Filter strings are matched with commas on both sides: login_saletype
							// ",堂食,外送," matches sale type 堂食 because it contains ",堂食,". An order
							// area of "0" matches every area filter.
							if (loginInfo["login_saletype"].ToString() == "" || loginInfo["login_saletype"].ToString().Contains("," + cyorderInfo["cyorder_saletype"].ToString() + ","))
							{
								if (loginInfo["login_areas"].ToString() == "" || cyorderInfo["cyorder_area"].ToString() == "0" || loginInfo["login_areas"].ToString().Contains("," + cyorderInfo["cyorder_area"] + ","))
								{
									if (tvloginList.FindIndex(a => a == loginInfo["login_id"].ToString()) == -1)
									{
										tvloginList.Add(loginInfo["login_id"].ToString());
									}
								}
							}
						}
						// Commit happens only after the login lists are built, so an exception
						// while reading login fields also rolls back the closing updates.
						tshelper.TSCommit();
					}
					catch (Exception ex)
                    {
						Log.WriteSysLog("42005\t" + ex.ToString() + "|" + store_id);
						tshelper.TSRollback();
						returnDic["code"] = "42005";
						returnDic["message"] = "API网关调用接口失败";
						goto exJson;
					}
				}
				
				// When no open order matches, the method still answers success with empty lists;
				// textlist is always empty on checkout.
				returnDic["textlist"] = new List<Dictionary<string, object>>();
				returnDic["loginlist"] = textloginList;
				returnDic["tvloginlist"] = tvloginList;
				returnDic["message"] = "同步成功";
				goto exJson;
			}

			
			// Defaults for the order fields; they are replaced either by values chosen for a new
			// order or by the stored values of an existing one.
			string cyorder_id = "0";
			TSHelper ts = new TSHelper(datas_index);
			string shiduan = "";
			string cyorder_member = "0";
			string cyorder_area = "0";
			int cyorder_areacatetime = 0;
			int cyorder_time = 0;
			DateTime cyorder_adddate = DateTime.Now;
			object cyorder_servewaydate = DBNull.Value;
			string cyorder_areaparent = "";
			string cyorder_renshu = "";
			string cyorder_saletype = "堂食";
			List<Dictionary<string, object>> cyorderList = null;

			// These reads sit outside any try block, so an empty ssList or a missing key throws
			// out of the method instead of producing an error code.
			cyorder_areaname = ssList[0]["area_name"].ToString();
			cyorder_areaparent = ssList[0]["area_parent"].ToString();
			cyorder_idapi = ssList[0]["idapi"].ToString();
			// An area name containing either marker switches the sale type from 堂食 to 外送; the
			// value is kept only for new orders, since an existing order's stored sale type
			// overwrites it below.
			if (cyorder_areaname.Contains("美团#") || cyorder_areaname.Contains("饿#"))
            {
				cyorder_saletype = "外送";
            }
			// The order's add date comes from the request, not from the server clock, and it
			// decides the meal period below.
			cyorder_adddate = Convert.ToDateTime(ssList[0]["datetime"]);

			try
			{
				//查询是否已有订单
				cyorderList = ts.Selects("select cyorder_id,cyorder_idapi,cyorder_servewaydate,cyorder_time,cyorder_shiduan,cyorder_member,cyorder_area,cyorder_areacatetime,cyorder_adddate,cyorder_renshu,cyorder_saletype from db_cyorder where cyorder_idapi=@cyorder_idapi and cyorder_api='cmomo' and cyorder_store=@cyorder_store order by cyorder_id desc", DBHelper.CreateParameter("cyorder_idapi", DbType.String, cyorder_idapi), DBHelper.CreateParameter("cyorder_store", DbType.Int32, store_id));
				// The lookup ignores cyorder_statu, so a closed order with the same idapi is
				// reused rather than creating a new one.
				if (cyorderList.Count == 0)
				{
					

					// The head count is read from the request only when a new order is created.
					cyorder_renshu = ssList[0]["renshu"].ToString();
					Dictionary<string, object> dic = new Dictionary<string, object>();
					dic["cyorder_company"] = store_company;
					dic["cyorder_store"] = store_id;
					dic["cyorder_api"] = "cmomo";
					dic["cyorder_idapi"] = cyorder_idapi;
					dic["cyorder_adddate"] = cyorder_adddate;
					dic["cyorder_statu"] = 0;
					dic["cyorder_areaparent"] = cyorder_areaparent;
					dic["cyorder_areaname"] = cyorder_areaname;
					dic["cyorder_areaname2"] = cyorder_areaname;
					dic["cyorder_renshu"] = cyorder_renshu;
					dic["cyorder_saletype"] = cyorder_saletype;
					dic["cyorder_time"] = 0;
					dic["cyorder_person"] = 0;
					dic["cyorder_isupload"] = 0;
				




					// Meal period boundary is 16:30: 16:29 gives 午餐, 16:30 and 17:05 give 晚餐.
					if (cyorder_adddate.Hour > 16 || (cyorder_adddate.Hour == 16 && cyorder_adddate.Minute >= 30))
					{
						shiduan = "晚餐";
					}
					else
					{
						shiduan = "午餐";
					}
					dic["cyorder_shiduan"] = shiduan;

					// Areas are matched by area_nameapi equal to the request's area name; with no
					// match the order keeps area "0" and both times 0, and area "0" later matches
					// every screen's area filter.
					var areaList = DALHelp.Selects(datas_index, "select area_id,area_nameapi,areacate_time,areacate_cyordertime from db_area with (nolock) left join db_areacate with (nolock) on areacate_id=area_cate where area_company=@area_company and area_store=@area_store", DBHelper.CreateParameter("area_company", DbType.Int32, store_company), DBHelper.CreateParameter("area_store", DbType.Int32, store_id));
					var areaIndex = areaList.FindIndex(areaInfo => areaInfo["area_nameapi"].ToString() == cyorder_areaname);
					if (areaIndex > -1)
					{
						cyorder_area = areaList[areaIndex]["area_id"].ToString();
						cyorder_areacatetime = Convert.ToInt16(areaList[areaIndex]["areacate_time"]);
						cyorder_time = Convert.ToInt16(areaList[areaIndex]["areacate_cyordertime"]);
					}
					dic["cyorder_areacatetime"] = cyorder_areacatetime;
					dic["cyorder_member"] = cyorder_member;
					dic["cyorder_area"] = cyorder_area;
					// Insert returns the new id as a string; null is treated as a failed insert.
					cyorder_id = ts.Insert(dic, "db_cyorder", "cyorder_id");
					// On a failed insert the order is looked up again outside this transaction
					// and, if a row with the idapi now exists, its stored values are adopted
					// exactly as in the existing-order branch; otherwise the transaction is rolled
					// back with 42005.
					if (cyorder_id == null)
					{
						cyorderList = DALHelp.Selects(datas_index, "select cyorder_id,cyorder_idapi,cyorder_servewaydate,cyorder_time,cyorder_shiduan,cyorder_member,cyorder_area,cyorder_areacatetime,cyorder_adddate,cyorder_renshu,cyorder_saletype from db_cyorder where cyorder_idapi=@cyorder_idapi and cyorder_api='cmomo' and cyorder_store=@cyorder_store", DBHelper.CreateParameter("cyorder_idapi", DbType.String, cyorder_idapi), DBHelper.CreateParameter("cyorder_store", DbType.Int32, store_id));
						if (cyorderList.Count > 0)
						{
							cyorder_id = cyorderList[0]["cyorder_id"].ToString();
							shiduan = cyorderList[0]["cyorder_shiduan"].ToString();
							cyorder_member = cyorderList[0]["cyorder_member"].ToString();
							cyorder_area = cyorderList[0]["cyorder_area"].ToString();
							cyorder_areacatetime = Convert.ToInt16(cyorderList[0]["cyorder_areacatetime"]);
							cyorder_time = Convert.ToInt16(cyorderList[0]["cyorder_time"]);
							cyorder_adddate = Convert.ToDateTime(cyorderList[0]["cyorder_adddate"]);
							cyorder_servewaydate = cyorderList[0]["cyorder_servewaydate"];
							cyorder_renshu = cyorderList[0]["cyorder_renshu"].ToString();
							cyorder_saletype = cyorderList[0]["cyorder_saletype"].ToString();
						}
						else
						{
							Log.WriteSysLog("42005\t订单添加错误|" + store_id + "|" + cyorder_idapi.ToString());
							ts.TSRollback();
							returnDic["code"] = "42005";
							returnDic["message"] = "订单添加错误";
							goto exJson;
						}
					}
				}
				else
				{
					// For an existing order the stored area, times, head count and sale type win
					// over the request, while cyorder_areaname and cyorder_areaparent keep the
					// request's values for the transfer and table-move steps.
					cyorder_id = cyorderList[0]["cyorder_id"].ToString();
					shiduan = cyorderList[0]["cyorder_shiduan"].ToString();
					cyorder_member = cyorderList[0]["cyorder_member"].ToString();
					cyorder_area = cyorderList[0]["cyorder_area"].ToString();
					cyorder_areacatetime = Convert.ToInt16(cyorderList[0]["cyorder_areacatetime"]);
					cyorder_time = Convert.ToInt16(cyorderList[0]["cyorder_time"]);
					cyorder_adddate = Convert.ToDateTime(cyorderList[0]["cyorder_adddate"]);
					cyorder_servewaydate = cyorderList[0]["cyorder_servewaydate"];
					cyorder_renshu = cyorderList[0]["cyorder_renshu"].ToString();
					cyorder_saletype = cyorderList[0]["cyorder_saletype"].ToString();
				}
				// The order row is committed on its own, so it stays saved even when the later
				// dish processing fails and rolls back.
				ts.TSCommit();
			}
			catch (Exception ex)
			{
				Log.WriteSysLog("42005\t" + ex.ToString() + "|" + store_id);
				ts.TSRollback();
				returnDic["code"] = "42005";
				returnDic["message"] = "API网关调用接口失败";
				goto exJson;
			}


			// Start time for the duration log; debugstr collects timestamps and is written to the
			// log only when processing takes over 2000 ms or fails.
			DateTime time22 = DateTime.Now;
			string debugstr = time22.ToString("mm:ss.fff") + "开始 | ";

			#region 准备
			// Store configuration used to route new dishes to KDS stations and persons; all of it
			// is read outside the transactions.
			List<Dictionary<string, object>> kdsList = SqlDao.KdsDao.SelectkdsList(datas_index, store_id, true);
			List<Dictionary<string, object>> kdsgoods1List = SqlDao.KdsDao.Selectkdsgoods1List(datas_index, store_id, true);
			List<Dictionary<string, object>> kdsgoods2List = SqlDao.KdsDao.Selectkdsgoods2List(datas_index, store_id, true);
			List<Dictionary<string, object>> kdsgoods3List = SqlDao.KdsDao.Selectkdsgoods3List(datas_index, store_id, true);
			List<Dictionary<string, object>> kdspersonList = SqlDao.KdsDao.SelectkdspersonList(datas_index, store_id, true);

			List<Dictionary<string, object>> loginList = SqlDao.KdsDao.SelectloginList(datas_index, store_id, true);
			List<Dictionary<string, object>> personList = SqlDao.KdsDao.SelectpersonList(datas_index, store_id, true);
			// personList2 is the person list passed through KdsBLL.CreatePersonList; it is the one
			// narrowed by sale type and searched for person names when printing.
			List<Dictionary<string, object>> personList2 = KdsBLL.CreatePersonList(personList);
			List<Dictionary<string, object>> persongoods1List = SqlDao.KdsDao.Selectpersongoods1List(datas_index, store_id, true);
			List<Dictionary<string, object>> persongoods2List = SqlDao.KdsDao.Selectpersongoods2List(datas_index, store_id, true);
			List<Dictionary<string, object>> persongoods3List = SqlDao.KdsDao.Selectpersongoods3List(datas_index, store_id, true);

			List<Dictionary<string, object>> goodsList = SqlDao.KdsDao.SelectgoodsList(datas_index, store_id, true);
			List<Dictionary<string, object>> goodscateList = SqlDao.KdsDao.SelectgoodscateList(datas_index, store_id, true);

			// Process definitions are loaded per company, not per store; they supply gongxu_type1
			// and gongxu_name.
			List<Dictionary<string, object>> gongxuList = SqlDao.KdsDao.SelectgongxuList(datas_index, store_company, true);

			//订单已有菜品
			List<Dictionary<string, object>> cygoodsResult = new List<Dictionary<string, object>>();
			// The order's existing dishes are loaded only when both list4 and list5 are empty; a
			// transfer request (list5) loads the old order's dishes itself instead.
			if (list5.Count<=0 && list4.Count<=0)
            {
				cygoodsResult = DALHelp.Selects(datas_index, "select cygoods_id,cygoods_idapi,cygoods_type,cygoods_goodsname,cygoods_haston_numbe,cygoods_serveway,cygoods_area,cygoods_areaname,cygoods_saletype,cygoods_kds,cygoods_shunxu,cygoods_servewaydate,cygoods_numbetrue,cygoods_goodsbianhao,cygoods_goodsflg from db_cygoods with (nolock) where cygoods_cyorder=@cygoods_cyorder and cygoods_store=@cygoods_store", DBHelper.CreateParameter("cygoods_cyorder", DbType.Int32, cyorder_id), DBHelper.CreateParameter("cygoods_store", DbType.Int32, store_id));
			}

			//未完成工序
			List<Dictionary<string, object>> cygongxuResult = new List<Dictionary<string, object>>();
			// With new or changed dishes (list non-empty) all of the store's open process rows
			// from the last three hours are loaded, since the least-loaded-person choice below
			// counts rows across the store. Otherwise only this order's open rows are loaded,
			// unless list5 is non-empty.
			if (list.Count > 0)
			{
				// The cut-off is passed as formatted text with DbType.DateTime; for example a
				// request at 14:20 loads rows added after 11:20 the same day.
				cygongxuResult = DALHelp.Selects(datas_index, "select cygongxu_id,cygongxu_person,cygongxu_login,cygongxu_cygoods,cygongxu_cyorder from db_cygongxu with (nolock) where cygongxu_adddate>@cygongxu_adddate and cygongxu_store=@cygongxu_store and cygongxu_statu=0", DBHelper.CreateParameter("cygongxu_adddate", DbType.DateTime, DateTime.Now.AddHours(-3).ToString("yyyy-MM-dd HH:mm:ss")), DBHelper.CreateParameter("cygongxu_store", DbType.Int32, store_id));
			}
			else if (list5.Count <= 0)
			{
				cygongxuResult = DALHelp.Selects(datas_index, "select cygongxu_id,cygongxu_person,cygongxu_login,cygongxu_cygoods,cygongxu_cyorder from db_cygongxu with (nolock) where cygongxu_cyorder=@cygongxu_cyorder and cygongxu_store=@cygongxu_store and cygongxu_statu=0", DBHelper.CreateParameter("cygongxu_cyorder", DbType.Int32, cyorder_id), DBHelper.CreateParameter("cygongxu_store", DbType.Int32, store_id));
			}


			debugstr += DateTime.Now.ToString("mm:ss.fff") + "工序 | ";
			#endregion
		

			#region 先执行一次变量
			int dcnum = 0;
			int dcnum2 = 0;
			string ssstr1 = "";
			// dcResult becomes the reply's textlist: entries with areanameold, areaname,
			// goodsname, login and goodsvideo, where per-login entries are followed by one entry
			// with login "-1" that the existing comments call the voice push.
			List<Dictionary<string, object>> dcResult = new List<Dictionary<string, object>>();
			// gongxuPrintList becomes the reply's gongxulist of print jobs built after the commit.
			List<Dictionary<string, object>> gongxuPrintList = new List<Dictionary<string, object>>();
			// cygongxuListAdd holds process rows waiting for one bulk insert; cygongxuListAdd2
			// holds the matching dish dictionaries extended with process fields for printing;
			// dcResult2 holds fired dishes for the fire print.
			List<Dictionary<string, object>> cygongxuListAdd = new List<Dictionary<string, object>>();
			List<Dictionary<string, object>> cygongxuListAdd2 = new List<Dictionary<string, object>>();
			List<Dictionary<string, object>> dcResult2 = new List<Dictionary<string, object>>();
			// Second transaction: every change from the transfer, table-move, fire, hurry and
			// order-entry steps below commits or rolls back together.
			TSHelper ts2 = new TSHelper(datas_index);
			#endregion



			try
			{
				#region 转菜单
				// Dish transfer: each list5 item names a dish of the order identified by
				// ssList[0]["idapiold"], which is moved onto the current order.
				if (ordertype == "转菜单" && list5.Count > 0)
				{
					// The old order is matched by idapi and store only, regardless of its status.
					var cyorderoldList = ts2.Selects("select cyorder_id from db_cyorder where cyorder_idapi=@cyorder_idapi and cyorder_store=@cyorder_store and cyorder_api='cmomo'", DBHelper.CreateParameter("cyorder_idapi", DbType.String, ssList[0]["idapiold"]), DBHelper.CreateParameter("cyorder_store", DbType.Int32, store_id));
					if (cyorderoldList.Count > 0)
					{
						// cygongxuResult is replaced by the old order's open process rows so the
						// moved dishes' assigned logins can be found.
						cygongxuResult = ts2.Selects("select cygongxu_id,cygongxu_person,cygongxu_login,cygongxu_cygoods,cygongxu_cyorder from db_cygongxu where cygongxu_cyorder=@cygongxu_cyorder and cygongxu_store=@cygongxu_store and cygongxu_statu=0", DBHelper.CreateParameter("cygongxu_cyorder", DbType.Int32, cyorderoldList[0]["cyorder_id"]), DBHelper.CreateParameter("cygongxu_store", DbType.Int32, store_id));
						var cygoodsoldList = ts2.Selects("select cygoods_id,cygoods_idapi,cygoods_type,cygoods_goodsname,cygoods_haston_numbe,cygoods_serveway,cygoods_goodsbianhao,cygoods_goodsflg from db_cygoods where cygoods_cyorder=@cygoods_cyorder and cygoods_store=@cygoods_store", DBHelper.CreateParameter("cygoods_cyorder", DbType.Int32, cyorderoldList[0]["cyorder_id"]), DBHelper.CreateParameter("cygoods_store", DbType.Int32, store_id));
						foreach (var item in list5)
						{
							string cygoods_idapi = item["idapi"].ToString();//菜品上传的唯一ID
							// Only ordered rows (cygoods_type 1) can be transferred; an item whose
							// idapi is not found is skipped.
							int ssindex = cygoodsoldList.FindIndex(a => a["cygoods_idapi"].ToString() == cygoods_idapi && Convert.ToInt16(a["cygoods_type"]) == 1);
							if (ssindex > -1)
							{
								string cygoods_goodsbianhao = cygoodsoldList[ssindex]["cygoods_goodsbianhao"].ToString();
								// Rows are selected by the shared goodsbianhao and goodsflg 1; new
								// dishes flag only their first row with goodsflg 1, so for those
								// this normally picks just that row.
								var cygoodsList22 = cygoodsoldList.FindAll(a => a["cygoods_goodsbianhao"].ToString() == cygoods_goodsbianhao && Convert.ToInt16(a["cygoods_type"]) == 1 && Convert.ToInt16(a["cygoods_goodsflg"]) == 1);
								DataTable areaTable = new DataTable();
								for (int c = 0; c < cygoodsList22.Count; c++)
								{
									// Moves the row to the current order and copies its previous
									// area name into cygoods_areaname2; the OUTPUT returns old
									// name, new name, area id and KDS id. areaTable is reassigned
									// on every pass, so after the loop it holds the last moved
									// row's output, and an empty group leaves it an empty table.
									areaTable = ts2.ExecuteReader("update db_cygoods set cygoods_cyorder=@cygoods_cyorder,cygoods_areaname2=cygoods_areaname,cygoods_areaname=@cygoods_areaname,cygoods_areaparent=@cygoods_areaparent,cygoods_renshu=@cygoods_renshu,cygoods_saletype=@cygoods_saletype output inserted.cygoods_areaname2,inserted.cygoods_areaname,inserted.cygoods_area,inserted.cygoods_kds where cygoods_id=@cygoods_id", DBHelper.CreateParameter("cygoods_id", DbType.Int32, cygoodsList22[c]["cygoods_id"]), DBHelper.CreateParameter("cygoods_cyorder", DbType.Int32, cyorder_id), DBHelper.CreateParameter("cygoods_areaname", DbType.String, cyorder_areaname), DBHelper.CreateParameter("cygoods_areaparent", DbType.String, cyorder_areaparent), DBHelper.CreateParameter("cygoods_renshu", DbType.Int16, cyorder_renshu), DBHelper.CreateParameter("cygoods_saletype", DbType.String, cyorder_saletype));
									// Only the first open process row of the dish is used to find
									// the login whose screen shows it.
									var ssindex2 = cygongxuResult.FindIndex(a => a["cygongxu_cygoods"].ToString() == cygoodsList22[c]["cygoods_id"].ToString());//有没有对应工序
									if (ssindex2 > -1)
									{
										string cygongxu_login = cygongxuResult[ssindex2]["cygongxu_login"].ToString();
										if (textloginList.FindIndex(a => a == cygongxu_login) == -1)
										{
											textloginList.Add(cygongxu_login.ToString());
										}
										if (areaTable.Rows.Count > 0)
										{
											int cctime = 1;
											var ssindex3 = loginList.FindIndex(a => a["login_id"].ToString() == cygongxu_login);
											if (ssindex3 > -1)
											{
												// login_kdsset is split on '@' and the ninth field
												// becomes goodsvideo: "a@b@c@d@e@f@g@h@2" gives 2;
												// with fewer than nine fields it stays 1, and a
												// non-numeric ninth field throws.
												var cygonduoArr = loginList[ssindex3]["login_kdsset"].ToString().Split('@');
												if (cygonduoArr.Length > 8)
												{
													cctime = Convert.ToInt16(cygonduoArr[8]);
												}
											}
											dcResult.Add(new Dictionary<string, object>() {
													{ "areanameold", areaTable.Rows[0]["cygoods_areaname2"] },
													{ "areaname", areaTable.Rows[0]["cygoods_areaname"] },
													{ "goodsname", cygoodsList22[c]["cygoods_goodsname"] },
													{ "login", cygongxu_login },
													{ "goodsvideo", cctime},
													});
										}
									}
								}
								// Screens are notified through the same three filters as elsewhere
								// (sale type, area, KDS station), using the moved row's stored
								// area and KDS id, which the move itself does not change.
								if (areaTable.Rows.Count > 0)
								{
									//遍历KDS平板账号
									foreach (var loginInfo in sskdsList)
									{
										if (loginInfo["login_saletype"].ToString() == "" || loginInfo["login_saletype"].ToString().Contains("," + cyorder_saletype + ","))
										{
											if (loginInfo["login_areas"].ToString() == "" || areaTable.Rows[0]["cygoods_area"].ToString() == "0" || loginInfo["login_areas"].ToString().Contains("," + areaTable.Rows[0]["cygoods_area"] + ","))
											{
												if (loginInfo["login_kds"].ToString() == "" || loginInfo["login_kds"].ToString().Contains("," + areaTable.Rows[0]["cygoods_kds"].ToString() + ","))
												{
													if (tvloginList.FindIndex(a => a == loginInfo["login_id"].ToString()) == -1)
													{
														tvloginList.Add(loginInfo["login_id"].ToString());
													}
													int cctime = 1;
													var cygonduoArr = loginInfo["login_kdsset"].ToString().Split('@');
													if (cygonduoArr.Length > 8)
													{
														cctime = Convert.ToInt16(cygonduoArr[8]);
													}
													dcResult.Add(new Dictionary<string, object>() {
													{ "areanameold", areaTable.Rows[0]["cygoods_areaname2"] },
													{ "areaname", areaTable.Rows[0]["cygoods_areaname"] },
													{ "goodsname", cygoodsoldList[ssindex]["cygoods_goodsname"] },
													{ "login", loginInfo["login_id"].ToString() },
													{ "goodsvideo", cctime},
													});
												}
											}
										}
									}
									//最后插入语音推送菜品信息
									dcResult.Add(new Dictionary<string, object>() {
													{ "areanameold", areaTable.Rows[0]["cygoods_areaname2"] },
													{ "areaname", areaTable.Rows[0]["cygoods_areaname"] },
													{ "goodsname", cygoodsoldList[ssindex]["cygoods_goodsname"] },
													{ "login", "-1" },
													{ "goodsvideo", 1}
													});
								}
							}
						}
					}
				}
				#endregion

				#region 转台单
				// Table move: renames the order and all its dishes; only applies when the order
				// already existed, since a freshly created order leaves cyorderList empty.
				if (ordertype == "转台单")
				{
					int index = cyorderList.FindIndex(a => a["cyorder_idapi"].ToString() == cyorder_idapi);
					if (index > -1)
					{
						// Only the names and parent area change; cyorder_area keeps its id, and
						// the previous name is kept in cyorder_areaname2 and returned by OUTPUT.
						DataTable areaTable = ts2.ExecuteReader("update db_cyorder set cyorder_areaname2=cyorder_areaname,cyorder_areaname=@cyorder_areaname,cyorder_areaparent=@cyorder_areaparent output inserted.cyorder_areaname2,inserted.cyorder_areaname,inserted.cyorder_area where cyorder_id=@cyorder_id", DBHelper.CreateParameter("cyorder_id", DbType.Int32, cyorderList[index]["cyorder_id"]), DBHelper.CreateParameter("cyorder_areaname", DbType.String, cyorder_areaname), DBHelper.CreateParameter("cyorder_areaparent", DbType.String, cyorder_areaparent));
						// Dishes are renamed regardless of their status.
						ts2.ExecuteNonQuery("update db_cygoods set cygoods_areaname2=cygoods_areaname,cygoods_areaname=@cygoods_areaname,cygoods_areaparent=@cygoods_areaparent where cygoods_cyorder=@cygoods_cyorder", DBHelper.CreateParameter("cygoods_cyorder", DbType.Int32, cyorderList[index]["cyorder_id"]), DBHelper.CreateParameter("cygoods_areaname", DbType.String, cyorder_areaname), DBHelper.CreateParameter("cygoods_areaparent", DbType.String, cyorder_areaparent));
						// The open process rows come from cygongxuResult, which holds either this
						// order's rows or the store's last three hours, and are narrowed to this
						// order here.
						var cygongxuList = cygongxuResult.FindAll(a => a["cygongxu_cyorder"].ToString() == cyorderList[index]["cyorder_id"].ToString());
						foreach (var cygongxuInfo in cygongxuList)
						{
							string cygongxu_login = cygongxuInfo["cygongxu_login"].ToString();
							if (textloginList.FindIndex(a => a == cygongxu_login) == -1)
							{
								textloginList.Add(cygongxu_login.ToString());
							}
							if (areaTable.Rows.Count > 0)
							{
								// Table-move entries carry an empty goodsname and goodsvideo 0.
								dcResult.Add(new Dictionary<string, object>() {
													{ "areanameold", areaTable.Rows[0]["cyorder_areaname2"] },
													{ "areaname", areaTable.Rows[0]["cyorder_areaname"] },
													{ "goodsname", "" },
													{ "login", cygongxu_login },
													{ "goodsvideo", 0},
													});
							}
						}
						if (areaTable.Rows.Count > 0)
						{
							foreach (var loginInfo in sskdsList)
							{
								// For a table move screens are matched by area only; sale type and
								// KDS filters are not checked.
								if (loginInfo["login_areas"].ToString() == "" || areaTable.Rows[0]["cyorder_area"].ToString() == "0" || loginInfo["login_areas"].ToString().Contains("," + areaTable.Rows[0]["cyorder_area"] + ","))
								{
									if (tvloginList.FindIndex(a => a == loginInfo["login_id"].ToString()) == -1)
									{
										tvloginList.Add(loginInfo["login_id"].ToString());
									}
									dcResult.Add(new Dictionary<string, object>() {
													{ "areanameold", areaTable.Rows[0]["cyorder_areaname2"] },
													{ "areaname", areaTable.Rows[0]["cyorder_areaname"] },
													{ "goodsname", "" },
													{ "login", loginInfo["login_id"].ToString() },
													{ "goodsvideo", 0},
													});
								}
							}
							//最后插入语音推送信息
							dcResult.Add(new Dictionary<string, object>() {
													{ "areanameold", areaTable.Rows[0]["cyorder_areaname2"] },
													{ "areaname", areaTable.Rows[0]["cyorder_areaname"] },
													{ "goodsname", "" },
													{ "login", "-1" },
													{ "goodsvideo", 0}
													});
						}
					}
				}
				#endregion

                #region 起菜操作
                // Fire: each list3 item releases a dish held with serveway 1, which new dishes get
                // for "等叫" and "凉起热等".
                if ((ordertype == "起菜单" || ordertype == "整桌起菜") && list3.Count > 0)
                {
                    foreach (var item in list3)
                    {
                        string goods_idapi = item["idapi"].ToString();//菜品上传的唯一ID
                        int ssindex = cygoodsResult.FindIndex(a => a["cygoods_idapi"].ToString() == goods_idapi && Convert.ToInt16(a["cygoods_serveway"]) == 1 && Convert.ToInt16(a["cygoods_type"]) == 1);//判断菜品是否等叫
                        if (ssindex > -1)
                        {
                            // Only the first matching row goes to dcResult2; it feeds the fire
                            // print and the order's serve-date check below, and its area name
                            // becomes the print's area.
                            dcResult2.Add(cygoodsResult[ssindex]);
                            ssstr1 = cygoodsResult[ssindex]["cygoods_areaname"].ToString();
                            string bianhao = cygoodsResult[ssindex]["cygoods_goodsbianhao"].ToString();
                            // All rows sharing the dish's goodsbianhao and still held are released
                            // together.
                            var cygoodsList2 = cygoodsResult.FindAll(a => a["cygoods_goodsbianhao"].ToString() == bianhao && Convert.ToInt16(a["cygoods_serveway"]) == 1 && Convert.ToInt16(a["cygoods_type"]) == 1);
                            for (int c = 0; c < cygoodsList2.Count; c++)
                            {
                                // The dish is released at the request's datetime and its finish
                                // time becomes that time plus cygoods_time minutes, for example
                                // 12:00 with 15 gives 12:15; with cygoods_time 0 it is set to
                                // null.
                                ts2.ExecuteNonQuery("update db_cygoods set cygoods_serveway=0,cygoods_servewaydate=@cygoods_servewaydate,cygoods_fdate=(case when cygoods_time>0 then DATEADD(mi,cygoods_time,@cygoods_servewaydate) else null end) where cygoods_id=@cygoods_id", DBHelper.CreateParameter("cygoods_id", DbType.Int32, cygoodsList2[c]["cygoods_id"]), DBHelper.CreateParameter("cygoods_servewaydate", DbType.DateTime, item["datetime"]));
                                //当前工序底数加上菜品所需底数
                                ts2.ExecuteNonQuery("update db_cygongxu set cygongxu_fdate=DATEADD(mi,cygongxu_time*cygoods_shunxutrue,@cygongxu_fdate) from db_cygongxu left join db_cygoods with (nolock) on cygoods_id=cygongxu_cygoods left join db_gongxu with (nolock) on gongxu_id=cygongxu_gongxu where cygongxu_cygoods=@cygongxu_cygoods and cygoods_shunxutrue>0 and cygongxu_time>0 and gongxu_type1=1", DBHelper.CreateParameter("cygongxu_cygoods", DbType.Int32, cygoodsList2[c]["cygoods_id"]), DBHelper.CreateParameter("cygongxu_fdate", DbType.DateTime, item["datetime"]));
                                // The preceding update handles processes with gongxu_type1=1,
                                // multiplying cygongxu_time by the dish's cygoods_shunxutrue (5
                                // minutes at position 3 gives fire time + 15); this one adds
                                // cygongxu_time once for gongxu_type1=0.
                                ts2.ExecuteNonQuery("update db_cygongxu set cygongxu_fdate=DATEADD(mi,cygongxu_time,@cygongxu_fdate) from db_cygongxu left join db_cygoods with (nolock) on cygoods_id=cygongxu_cygoods left join db_gongxu with (nolock) on gongxu_id=cygongxu_gongxu where cygongxu_cygoods=@cygongxu_cygoods and cygongxu_time>0 and gongxu_type1=0", DBHelper.CreateParameter("cygongxu_cygoods", DbType.Int32, cygoodsList2[c]["cygoods_id"]), DBHelper.CreateParameter("cygongxu_fdate", DbType.DateTime, item["datetime"]));
                                var ssindex2 = cygongxuResult.FindIndex(a => a["cygongxu_cygoods"].ToString() == cygoodsList2[c]["cygoods_id"].ToString());//有没有对应工序
                                if (ssindex2 > -1)
                                {
                                    var cygongxu_login = cygongxuResult[ssindex2]["cygongxu_login"].ToString();
                                    if (textloginList.FindIndex(a => a == cygongxu_login) == -1)
                                    {
                                        textloginList.Add(cygongxu_login.ToString());
                                    }
                                    int cctime = 1;
                                    var ssindex3 = loginList.FindIndex(a => a["login_id"].ToString() == cygongxu_login);
                                    if (ssindex3 > -1)
                                    {
                                        var cygonduoArr = loginList[ssindex3]["login_kdsset"].ToString().Split('@');
                                        if (cygonduoArr.Length > 8)
                                        {
                                            cctime = Convert.ToInt16(cygonduoArr[8]);
                                        }
                                    }

                                    dcResult.Add(new Dictionary<string, object>() {
													{ "areanameold", cygoodsList2[c]["cygoods_areaname"] },
													{ "areaname", cygoodsList2[c]["cygoods_areaname"] },
													{ "goodsname", cygoodsList2[c]["cygoods_goodsname"] },
													{ "login", cygongxu_login },
													{ "goodsvideo", cctime},
													});
                                }
                            }
                            //遍历KDS平板账号
                            foreach (var loginInfo in sskdsList)
                            {
                                // The dish's stored sale type, area and KDS id are matched against
                                // each screen login's filters; matches get a text entry and join
                                // tvloginList.
                                if (loginInfo["login_saletype"].ToString() == "" || loginInfo["login_saletype"].ToString().Contains("," + cygoodsResult[ssindex]["cygoods_saletype"].ToString() + ","))
                                {
                                    if (loginInfo["login_areas"].ToString() == "" || cygoodsResult[ssindex]["cygoods_area"].ToString() == "0" || loginInfo["login_areas"].ToString().Contains("," + cygoodsResult[ssindex]["cygoods_area"] + ","))
                                    {
                                        if (loginInfo["login_kds"].ToString() == "" || loginInfo["login_kds"].ToString().Contains("," + cygoodsResult[ssindex]["cygoods_kds"].ToString() + ","))
                                        {
                                            if (tvloginList.FindIndex(a => a == loginInfo["login_id"].ToString()) == -1)
                                            {
                                                tvloginList.Add(loginInfo["login_id"].ToString());
                                            }
                                            int cctime = 1;
                                            var cygonduoArr = loginInfo["login_kdsset"].ToString().Split('@');
                                            if (cygonduoArr.Length > 8)
                                            {
                                                cctime = Convert.ToInt16(cygonduoArr[8]);
                                            }
                                            dcResult.Add(new Dictionary<string, object>() {
											{ "areanameold", cygoodsResult[ssindex]["cygoods_areaname"] },
											{ "areaname", cygoodsResult[ssindex]["cygoods_areaname"] },
											{ "goodsname", cygoodsResult[ssindex]["cygoods_goodsname"] },
											{ "login", loginInfo["login_id"].ToString() },
											{ "goodsvideo", cctime},
											});
                                        }
                                    }
                                }
                            }
                            //最后插入语音推送菜品信息
                            dcResult.Add(new Dictionary<string, object>() {
													{ "areanameold", cygoodsResult[ssindex]["cygoods_areaname"] },
													{ "areaname", cygoodsResult[ssindex]["cygoods_areaname"] },
													{ "goodsname", cygoodsResult[ssindex]["cygoods_goodsname"] },
													{ "login", "-1" },
													{ "goodsvideo", 1}
													});
                        }
                    }
                    // The order's serve date is set only once: when still null and at least one
                    // fired dish has cygoods_shunxu above -1, using the first list3 item's
                    // datetime.
                    if (cyorder_servewaydate == DBNull.Value && dcResult2.FindIndex(a => Convert.ToInt16(a["cygoods_shunxu"]) > -1) > -1)
                    {
                        ts2.ExecuteNonQuery("update db_cyorder set cyorder_servewaydate=@cyorder_servewaydate where cyorder_id=@cyorder_id", DBHelper.CreateParameter("cyorder_id", DbType.Int32, cyorder_id), DBHelper.CreateParameter("cyorder_servewaydate", DbType.DateTime, list3[0]["datetime"].ToString()));
                    }

                }
                #endregion

				#region 催菜单
				// Hurry: any ordered dish (cygoods_type 1) matches regardless of serveway, and
				// every row in its goodsbianhao group gets its hurry count raised.
				if ((ordertype == "催菜单" || ordertype == "整桌催菜") && list2.Count > 0)
				{
					foreach (var item in list2)
					{
						string goods_idapi = item["idapi"].ToString();//菜品上传的唯一ID
						int ssindex = cygoodsResult.FindIndex(a => a["cygoods_idapi"].ToString() == goods_idapi && Convert.ToInt16(a["cygoods_type"]) == 1);//判断菜品是否下单
						if (ssindex > -1)
						{
							string bianhao = cygoodsResult[ssindex]["cygoods_goodsbianhao"].ToString();
							var cygoodsList2 = cygoodsResult.FindAll(a => a["cygoods_goodsbianhao"].ToString() == bianhao && Convert.ToInt16(a["cygoods_type"]) == 1);
							for (int c = 0; c < cygoodsList2.Count; c++)
							{
								//计算出单催菜次数+1
								string datetmpstr = "";
								// The count comes from the dishes loaded at the start of the
								// request; when it is 0 the first-hurry date is also set, to the
								// same request datetime as the last-hurry date.
								var haston_numbed = Convert.ToInt16(cygoodsList2[c]["cygoods_haston_numbe"]);
								if(haston_numbed == 0)
                                {
									datetmpstr = ",cygoods_hanton_adddate=@cygoods_hanton_modidate";
                                }
								ts2.ExecuteNonQuery("update db_cygoods set cygoods_haston_numbe=cygoods_haston_numbe+1" +datetmpstr+ ",cygoods_hanton_modidate=@cygoods_hanton_modidate where cygoods_id=@cygoods_id", DBHelper.CreateParameter("cygoods_id", DbType.Int32, cygoodsList2[c]["cygoods_id"]), DBHelper.CreateParameter("cygoods_hanton_modidate", DbType.DateTime, item["datetime"]));
								var ssindex2 = cygongxuResult.FindIndex(a => a["cygongxu_cygoods"].ToString() == cygoodsList2[c]["cygoods_id"].ToString());//有没有对应工序
								if (ssindex2 > -1)
								{
									// The first open process row of the dish has its own hurry
									// counter raised.
									ts2.ExecuteReader("update db_cygongxu set cygongxu_haston_numbe=cygongxu_haston_numbe+1 where cygongxu_id=@cygongxu_id", DBHelper.CreateParameter("cygongxu_id", DbType.Int32, cygongxuResult[ssindex2]["cygongxu_id"]));
									var cygongxu_login = cygongxuResult[ssindex2]["cygongxu_login"].ToString();
									if (textloginList.FindIndex(a => a == cygongxu_login) == -1)
									{
										textloginList.Add(cygongxu_login.ToString());
									}
									int cctime = 1;
									var ssindex3 = loginList.FindIndex(a => a["login_id"].ToString() == cygongxu_login);
									if (ssindex3 > -1)
									{
										var cygonduoArr = loginList[ssindex3]["login_kdsset"].ToString().Split('@');
										if (cygonduoArr.Length > 8)
										{
											cctime = Convert.ToInt16(cygonduoArr[8]);
										}
									}

									dcResult.Add(new Dictionary<string, object>() {
													{ "areanameold", cygoodsList2[c]["cygoods_areaname"] },
													{ "areaname", cygoodsList2[c]["cygoods_areaname"] },
													{ "goodsname", cygoodsList2[c]["cygoods_goodsname"] },
													{ "login", cygongxu_login },
													{ "goodsvideo", cctime},
													});
								}
							}

							//遍历KDS平板账号
							foreach (var loginInfo in sskdsList)
							{
								if (loginInfo["login_saletype"].ToString() == "" || loginInfo["login_saletype"].ToString().Contains("," + cygoodsResult[ssindex]["cygoods_saletype"].ToString() + ","))
                                {
									if (loginInfo["login_areas"].ToString() == "" || cygoodsResult[ssindex]["cygoods_area"].ToString() == "0" || loginInfo["login_areas"].ToString().Contains("," + cygoodsResult[ssindex]["cygoods_area"] + ","))
									{
										if (loginInfo["login_kds"].ToString() == "" || loginInfo["login_kds"].ToString().Contains("," + cygoodsResult[ssindex]["cygoods_kds"].ToString() + ","))
										{
											if (tvloginList.FindIndex(a => a == loginInfo["login_id"].ToString()) == -1) 
											{
												tvloginList.Add(loginInfo["login_id"].ToString());
											}
											int cctime = 1;
											var cygonduoArr = loginInfo["login_kdsset"].ToString().Split('@');
											if (cygonduoArr.Length > 8)
											{
												cctime = Convert.ToInt16(cygonduoArr[8]);
											}
											dcResult.Add(new Dictionary<string, object>() {
											{ "areanameold", cygoodsResult[ssindex]["cygoods_areaname"] },
											{ "areaname", cygoodsResult[ssindex]["cygoods_areaname"] },
											{ "goodsname", cygoodsResult[ssindex]["cygoods_goodsname"] },
											{ "login", loginInfo["login_id"].ToString() },
											{ "goodsvideo", cctime},
											});
										}
									}
								}
							}
							//最后插入语音推送菜品信息
							dcResult.Add(new Dictionary<string, object>() {
													{ "areanameold", cygoodsResult[ssindex]["cygoods_areaname"] },
													{ "areaname", cygoodsResult[ssindex]["cygoods_areaname"] },
													{ "goodsname", cygoodsResult[ssindex]["cygoods_goodsname"] },
													{ "login", "-1" },
													{ "goodsvideo", 1}
													});
						}
					}
				}
				#endregion

				#region 点单
				// Order entry runs for every request type that carries list items, not only "点单";
				// items with cygoods_type 1 are additions or quantity changes, any other type is a
				// return.
				foreach (var item in list)
				{
					int goods_shunxu = 0;
					decimal goods_price = 0;
					string goods_timestr = "";
					int goods_time = 0;
					string goods_pointstr = "";
					int cygoods_type = Convert.ToInt16(item["cygoods_type"]);
					if (cygoods_type == 1)
					{
						// Goods are matched by goods_idapi; an unknown goods keeps id "0" with the
						// category resolved from goods_cate2api (or "0"), and sequence, price and
						// times stay at their zero defaults.
						int goodsIndex = goodsList.FindIndex(a => a["goods_idapi"].ToString() == item["goods_idapi"].ToString());
						string goods_id = "0";
						string goods_cate2 = "0";
						if (goodsIndex == -1)
						{
							int cateIndex = goodscateList.FindIndex(a => a["goodscate_idapi"].ToString() == item["goods_cate2api"].ToString());
							if (cateIndex > -1)
							{
								goods_cate2 = goodscateList[cateIndex]["goodscate_id"].ToString();
							}
						}
						else
						{
							goods_id = goodsList[goodsIndex]["goods_id"].ToString();
							goods_cate2 = goodsList[goodsIndex]["goods_cate2"].ToString();
							goods_shunxu = Convert.ToInt16(goodsList[goodsIndex]["goods_shunxu"]);
							goods_price = Convert.ToDecimal(goodsList[goodsIndex]["goods_price"]);
							goods_timestr = goodsList[goodsIndex]["goods_timestr"].ToString();
							goods_time = Convert.ToInt16(goodsList[goodsIndex]["goods_time"]);
							goods_pointstr = goodsList[goodsIndex]["goods_pointstr"].ToString();
						}
						// Dish memo followed by order memo, joined with "|" only when both are
						// non-empty: "少辣" and "快" give "少辣|快"; the result is cut to 50 characters
						// below.
						string order_memo = ssList[0]["memo"].ToString();
						string goods_memo = item["goods_memo"].ToString().Trim();
						if (goods_memo.Length > 0 && order_memo.Length > 0)
						{
							goods_memo += "|";
						}
						// Add type and method stay empty strings on every path here; the empty
						// method is also passed to the KDS and person matching.
						object goods_addtype = "";
						object goods_method = "";
						int cygoods_pkgflg = Convert.ToInt16(item["cygoods_pkgflg"]);
						string cygoods_pkgparentapi = item["cygoods_pkgparentapi"].ToString();
						object cygoods_unitnumbe = item["goods_numbe"];
						string cygoods_pkgparent = "0";
						string cygoods_pkgname = "";
						// A package child looks up its parent among the dishes known so far,
						// including parents added earlier in this loop.
						if (cygoods_pkgparentapi != "")
						{
							int parentIndex = cygoodsResult.FindIndex(a => a["cygoods_idapi"].ToString() == cygoods_pkgparentapi.ToString() && Convert.ToInt16(a["cygoods_type"]) == cygoods_type);
							if (parentIndex > -1)
							{
								cygoods_pkgparent = cygoodsResult[parentIndex]["cygoods_id"].ToString();
								cygoods_pkgname = cygoodsResult[parentIndex]["cygoods_goodsname"].ToString();
							}
						}
						string cygoods_idapi = item["idapi"].ToString();
						// FindLastIndex picks the most recent row with this idapi and type.
						int lastIndex = cygoodsResult.FindLastIndex(a => a["cygoods_idapi"].ToString() == cygoods_idapi && Convert.ToInt16(a["cygoods_type"]) == cygoods_type);
						if (lastIndex > -1)
						{
							//已下单菜品修改数量
							if (cygoods_pkgflg == 1)
							{
								continue;
							}
							if (Convert.ToDecimal(cygoodsResult[lastIndex]["cygoods_numbetrue"]) == Convert.ToDecimal(item["goods_numbe"]))
							{
								continue;
							}
							string cygoods_goodsbianhao = cygoodsResult[lastIndex]["cygoods_goodsbianhao"].ToString();
							var bianhaoList = cygoodsResult.FindAll(a => a["cygoods_goodsbianhao"].ToString() == cygoods_goodsbianhao && Convert.ToInt16(a["cygoods_type"]) == 1);
							for (int n = 0; n < bianhaoList.Count; n++)
							{
								string cygoods_id = bianhaoList[n]["cygoods_id"].ToString();
								ts2.ExecuteNonQuery("update db_cygoods set cygoods_numbe=@goods_numbe,cygoods_numbetrue=@goods_numbetrue,cygoods_unitnumbe=@cygoods_unitnumbe where cygoods_id=@cygoods_id", DBHelper.CreateParameter("cygoods_id", DbType.Int32, cygoods_id), DBHelper.CreateParameter("goods_numbe", DbType.Decimal, item["goods_numbe"]), DBHelper.CreateParameter("goods_numbetrue", DbType.Decimal, item["goods_numbe"]), DBHelper.CreateParameter("cygoods_unitnumbe", DbType.Decimal, cygoods_unitnumbe));
								// The OUTPUT returns the dish's process rows; only the first open
								// one (statu 0) adds its login to the refresh list, then the loop
								// breaks.
								DataTable gongxuTable = ts2.ExecuteReader("update db_cygongxu set cygongxu_numbe=@goods_numbe,cygongxu_numbetrue=@goods_numbetrue,cygongxu_unitnumbe=@cygongxu_unitnumbe output inserted.cygongxu_id,inserted.cygongxu_person,inserted.cygongxu_login,inserted.cygongxu_gongxu,inserted.cygongxu_step,inserted.cygongxu_statu where cygongxu_cygoods=@cygongxu_cygoods", DBHelper.CreateParameter("cygongxu_cygoods", DbType.Int32, cygoods_id), DBHelper.CreateParameter("goods_numbe", DbType.Decimal, item["goods_numbe"]), DBHelper.CreateParameter("goods_numbetrue", DbType.Decimal, item["goods_numbe"]), DBHelper.CreateParameter("cygongxu_unitnumbe", DbType.Decimal, cygoods_unitnumbe));
								foreach (DataRow row in gongxuTable.Rows)
								{
									if (row["cygongxu_statu"].ToString() == "0")
									{
										string cygongxu_login = row["cygongxu_login"].ToString();
										if (cygongxu_login != "0" && textloginList.FindIndex(a => a == cygongxu_login.ToString()) == -1)
										{
											textloginList.Add(cygongxu_login.ToString());
										}
										break;
									}
								}
							}
						}
						else
						{
							//新增菜品
							string cygoods_serveway = "0";
							// Serve-way codes: "等叫" and "凉起热等" give "1" (held until fired), "加急"
							// gives "3", anything else "0".
							if (item["serveway"].ToString() == "等叫")
							{
								cygoods_serveway = "1";
							}
							else if (item["serveway"].ToString() == "凉起热等")
							{
								cygoods_serveway = "1";
							}
							else if (item["serveway"].ToString() == "加急")
							{
								cygoods_serveway = "3";
							}
							object cygoods_servewaydate = DBNull.Value;
							// This serve date is used only for the package placeholder below;
							// inserted rows take theirs from their own add date.
							if (cygoods_serveway != "1")
							{
								cygoods_servewaydate = Convert.ToDateTime(item["datetime"]).ToString("yyyy-MM-dd HH:mm:ss.fff");
							}
							// Package headers are not written to the database; a placeholder with
							// cygoods_id 0 is added to cygoodsResult so later children find it,
							// taking parent id "0" and the header's name as their package name.
							if (cygoods_pkgflg == 1)
							{
								cygoodsResult.Add(new Dictionary<string, object>() {
									{ "cygoods_id", 0 },
									{ "cygoods_idapi", cygoods_idapi },
									{ "cygoods_type", 1 },
									{ "cygoods_goodsname", item["goods_name"] },
									{ "cygoods_shunxu", goods_shunxu },
									{ "cygoods_serveway", cygoods_serveway },
									{ "cygoods_servewaydate", cygoods_servewaydate },
									{ "goods_timestr", goods_timestr },
									{ "goods_pointstr", goods_pointstr },
									{ "cygoods_numbetrue", item["goods_numbe"] },
									{ "cygoods_goodsbianhao", "" },
									{ "cygoods_cyorder", 0 },
									{ "cygoods_area", "" },
									{ "cygoods_saletype", "" },
									{ "cygoods_kds", 0 }
								});
							}
							else
							{
								object cygongxu_person = "0";
								object cygongxu_login = "0";
								object cygongxu_gongxu = "0";
								string new_cygoods_id = "0";
								List<Dictionary<string, object>> isokpersonList = new List<Dictionary<string, object>>();
								// loginList and personList2 are narrowed in place by the order's
								// sale type (and area when known), so the narrowed lists stay in
								// effect for every later item, including the return handling.
								loginList = loginList.FindAll(a => a["login_saletype"].ToString() == "" || a["login_saletype"].ToString().Contains("," + cyorder_saletype + ","));
								if (cyorder_area != "0")
								{
									loginList = loginList.FindAll(a => a["login_areas"].ToString() == "" || a["login_areas"].ToString().Contains("," + cyorder_area + ","));
								}
								personList2 = personList2.FindAll(a => a["person_saletype"].ToString() == "" || a["person_saletype"].ToString().Contains("," + cyorder_saletype + ","));
								// One ReturnModel per KDS station that should make the dish; with
								// none the dish is skipped and nothing is inserted for it.
								List<ReturnModel> kdsResultList = KdsFBLL.PersonFindByKds3(kdsList, kdsgoods1List, kdsgoods2List, kdsgoods3List, goods_id, goods_cate2, goods_method.ToString(), loginList, personList2, kdspersonList, 0, cyorder_saletype);
								if (kdsResultList.Count == 0)
								{
									continue;
								}
								// The group id shared by every row created for this dish; quantity
								// changes, hurries, fires and returns later expand to the whole
								// group through it.
								string goodsbianhao = CyriFen.Utils.CreateID;
								int kdsIndex = 0;
								foreach (ReturnModel kdsInfo in kdsResultList)
								{
									kdsIndex++;
									dcnum++;
									cygongxu_person = "0";
									cygongxu_login = "0";
									cygongxu_gongxu = "0";
									Dictionary<string, object> cygoodsInfo = new Dictionary<string, object>();
									cygoodsInfo["cygoods_company"] = store_company;
									cygoodsInfo["cygoods_store"] = store_id;
									// The first row keeps the request idapi and later rows get a
									// suffix: idapi "A1" over three stations gives A1, A1_2 and
									// A1_3, so idapi lookups find the first row.
									cygoodsInfo["cygoods_idapi"] = kdsIndex == 1 ? cygoods_idapi : cygoods_idapi + "_" + kdsIndex.ToString();
									cygoodsInfo["cygoods_api"] = "cmomo";
									cygoodsInfo["cygoods_cyorder"] = cyorder_id;
									cygoodsInfo["cygoods_adddate"] = Convert.ToDateTime(item["datetime"]).ToString("yyyy-MM-dd HH:mm:ss.fff");
									cygoodsInfo["cygoods_type"] = 1;
									cygoodsInfo["cygoods_goodsapi"] = item["goods_idapi"];
									cygoodsInfo["cygoods_goods"] = goods_id;
									cygoodsInfo["cygoods_goodscate2"] = goods_cate2;
									cygoodsInfo["cygoods_goodsname"] = item["goods_name"];
									// istemp 1 stores goods type 2, anything else type 1.
									cygoodsInfo["cygoods_goodstype"] = Convert.ToInt16(item["istemp"]) == 1 ? 2 : 1;
									cygoodsInfo["cygoods_numbe"] = item["goods_numbe"];
									cygoodsInfo["cygoods_numbetrue"] = item["goods_numbe"];
									cygoodsInfo["cygoods_unitnumbe"] = cygoods_unitnumbe;
									cygoodsInfo["cygoods_backorder"] = 0;
									cygoodsInfo["cygoods_memo"] = goods_memo + order_memo;
									cygoodsInfo["cygoods_method"] = goods_method;
									cygoodsInfo["cygoods_unitname"] = item["unit_name"];
									cygoodsInfo["cygoods_unitname2"] = "";
									cygoodsInfo["cygoods_sizename"] = "";
									cygoodsInfo["cygoods_addtype"] = goods_addtype;
									cygoodsInfo["cygoods_addbianhao"] = "";
									cygoodsInfo["cygoods_pkgflg"] = cygoods_pkgflg;
									cygoodsInfo["cygoods_pkgparent"] = cygoods_pkgparent;
									cygoodsInfo["cygoods_pkgname"] = cygoods_pkgname;
									cygoodsInfo["cygoods_order"] = item["cygoods_order"];
									cygoodsInfo["cygoods_haston_numbe"] = 0;
									cygoodsInfo["cygoods_serveway"] = cygoods_serveway;
									cygoodsInfo["cygoods_servewaydate"] = DBNull.Value;
									// A dish not held gets its serve date equal to its add date
									// and, when goods_time is positive, a finish time that many
									// minutes later: 12:00:00.000 with 20 gives 12:20:00.000.
									if (cygoodsInfo["cygoods_serveway"].ToString() != "1")
									{
										cygoodsInfo["cygoods_servewaydate"] = cygoodsInfo["cygoods_adddate"];
										if (goods_time > 0)
										{
											cygoodsInfo["cygoods_fdate"] = Convert.ToDateTime(cygoodsInfo["cygoods_adddate"]).AddMinutes(goods_time).ToString("yyyy-MM-dd HH:mm:ss.fff");
										}
									}
									cygoodsInfo["cygoods_areaparent"] = cyorder_areaparent;
									cygoodsInfo["cygoods_areaname"] = cyorder_areaname;
									cygoodsInfo["cygoods_areaname2"] = cyorder_areaname;
									cygoodsInfo["cygoods_renshu"] = cyorder_renshu;
									cygoodsInfo["cygoods_saletype"] = cyorder_saletype;
									cygoodsInfo["cygoods_area"] = cyorder_area;
									cygoodsInfo["cygoods_statu"] = 0;
									cygoodsInfo["cygoods_barcode"] = item.ContainsKey("barcode") ? item["barcode"] : "";
									cygoodsInfo["cygoods_shiduan"] = shiduan;
									cygoodsInfo["cygoods_member"] = cyorder_member;
									cygoodsInfo["cygoods_shunxu"] = goods_shunxu;
									cygoodsInfo["cygoods_areacatetime"] = cyorder_areacatetime;
									cygoodsInfo["cygoods_time"] = goods_time;
									cygoodsInfo["cygoods_shunxutrue"] = 0;
									cygoodsInfo["cygoods_goodsbianhao"] = goodsbianhao;
									cygoodsInfo["cygoods_goodsflg"] = kdsIndex == 1 ? 1 : 0;
									cygoodsInfo["cygoods_price"] = item["cygoods_price"];
									cygoodsInfo["cygoods_pingjia"] = 0;
									cygoodsInfo["cygoods_pingjiamemo"] = "";
									// Dish number built from a fresh CyriFen id followed by
									// fillZero of the store id with length 6.
									string cygoods_bianhao = CyriFen.Utils.CreateID + CyriFen.Utils.fillZero(storeInfo["store_id"].ToString(), 6);
									cygoodsInfo["cygoods_bianhao"] = cygoods_bianhao;
									cygoodsInfo["cygoods_isupload"] = 0;
									// Text fields are cut before insert: unit name, second unit
									// name and size name to 5 characters, method and memo to 50.
									if (cygoodsInfo["cygoods_unitname"].ToString().Length > 5)
									{
										cygoodsInfo["cygoods_unitname"] = cygoodsInfo["cygoods_unitname"].ToString().Substring(0, 5);
									}
									if (cygoodsInfo["cygoods_unitname2"].ToString().Length > 5)
									{
										cygoodsInfo["cygoods_unitname2"] = cygoodsInfo["cygoods_unitname2"].ToString().Substring(0, 5);
									}
									if (cygoodsInfo["cygoods_sizename"].ToString().Length > 5)
									{
										cygoodsInfo["cygoods_sizename"] = cygoodsInfo["cygoods_sizename"].ToString().Substring(0, 5);
									}
									if (cygoodsInfo["cygoods_method"].ToString().Length > 50)
									{
										cygoodsInfo["cygoods_method"] = cygoodsInfo["cygoods_method"].ToString().Substring(0, 50);
									}
									if (cygoodsInfo["cygoods_memo"].ToString().Length > 50)
									{
										cygoodsInfo["cygoods_memo"] = cygoodsInfo["cygoods_memo"].ToString().Substring(0, 50);
									}
									// The station id comes from kdsInfo.attr; the process id comes
									// from kdsInfo.data only when code is not 999 and data is
									// non-empty, otherwise 0.
									cygoodsInfo["cygoods_kds"] = kdsInfo.attr;
									cygoodsInfo["cygoods_gongxu"] = kdsInfo.code != 999 && ((Dictionary<string, object>)kdsInfo.data).Count > 0 ? ((Dictionary<string, object>)kdsInfo.data)["kdsperson_gongxu"] : 0;
									new_cygoods_id = ts2.Insert(cygoodsInfo, "db_cygoods", "cygoods_id");
									// When the insert yields null, no process row, refresh entry
									// or screen match is produced for this station.
									if (new_cygoods_id != null)
									{
										cygoodsInfo["cygoods_id"] = new_cygoods_id;
										// The new row is mirrored into cygoodsResult so later
										// items, the sequence pass and package children see it;
										// goods_timestr marks it as created in this request.
										cygoodsResult.Add(new Dictionary<string, object>() {
											{ "cygoods_id", new_cygoods_id },
											{ "cygoods_idapi", kdsIndex == 1 ? cygoods_idapi : cygoods_idapi + "_" + kdsIndex.ToString() },
											{ "cygoods_type", 1 },
											{ "cygoods_goodsname", cygoodsInfo["cygoods_goodsname"] },
											{ "cygoods_shunxu", cygoodsInfo["cygoods_shunxu"] },
											{ "cygoods_serveway", cygoodsInfo["cygoods_serveway"] },
											{ "cygoods_servewaydate", cygoodsInfo["cygoods_servewaydate"] },
											{ "goods_timestr", goods_timestr },
											{ "goods_pointstr", goods_pointstr },
											{ "cygoods_numbetrue", cygoodsInfo["cygoods_numbetrue"] },
											{ "cygoods_goodsbianhao", cygoodsInfo["cygoods_goodsbianhao"] },
											{ "cygoods_area", cygoodsInfo["cygoods_area"] },
											{ "cygoods_saletype", cygoodsInfo["cygoods_saletype"] },
											{ "cygoods_kds", cygoodsInfo["cygoods_kds"] },
											{ "cygoods_cyorder", cyorder_id },
											{ "cygoods_areaname", cygoodsInfo["cygoods_areaname"] }
										});
										bool isfinish = false;
										isokpersonList = kdsInfo.list;
										// Code 999 means no process applies: the dish is inserted
										// and then closed at once with status 1.
										if (kdsInfo.code != 999)
										{
											isokpersonList = KdsFBLL.PersonFindByPerson(isokpersonList, persongoods1List, persongoods2List, persongoods3List, goods_id, goods_cate2, goods_method.ToString());
											// When no person at this step may make the goods and
											// the step's kdsperson_isfinish is "1", later steps
											// are tried with kdsStep 0, 1, 2 and so on, stopping
											// when one yields persons or has kdsperson_isfinish
											// "0", when code 999 comes back, or after 20 tries.
											if (isokpersonList.Count == 0 && ((Dictionary<string, object>)kdsInfo.data)["kdsperson_isfinish"].ToString() == "1")
											{
												int kdsStep = 0;
												int tryCount = 0;
												while (true)
												{
													tryCount++;
													ReturnModel nextKds = KdsFBLL.PersonFindByKds2(kdsInfo.attr, loginList, personList2, kdspersonList, 0, kdsStep, cyorder_saletype);
													isokpersonList = nextKds.list;
													if (nextKds.code != 999)
													{
														isokpersonList = KdsFBLL.PersonFindByPerson(isokpersonList, persongoods1List, persongoods2List, persongoods3List, goods_id, goods_cate2, goods_method.ToString());
														if (isokpersonList.Count > 0 || ((Dictionary<string, object>)nextKds.data)["kdsperson_isfinish"].ToString() == "0")
														{
															kdsInfo.data = nextKds.data;
															break;
														}
													}
													else
													{
														break;
													}
													if (tryCount >= 20)
													{
														break;
													}
													kdsStep++;
												}
											}
											if (isokpersonList.Count > 0)
											{
												//选择当前工序最少的人员
												int minIndex = 0;
												// Chooses the eligible person with the fewest rows
												// in cygongxuResult, the earliest index winning
												// ties: counts [3, 1, 1] choose index 1. Rows added
												// below during this request count too.
												int minCount = -1;
												for (int i = 0; i < isokpersonList.Count; i++)
												{
													int personCount = cygongxuResult.FindAll(a => a["cygongxu_person"].ToString() == isokpersonList[i]["person_id"].ToString()).Count;
													if (personCount < minCount || minCount == -1)
													{
														minCount = personCount;
														minIndex = i;
													}
												}
												cygongxu_person = isokpersonList[minIndex]["person_id"];
												cygongxu_login = isokpersonList[minIndex]["person_login"];
												cygongxu_gongxu = ((Dictionary<string, object>)kdsInfo.data)["kdsperson_gongxu"];
											}
											else if (((Dictionary<string, object>)kdsInfo.data).Count > 0)
											{
												cygongxu_gongxu = ((Dictionary<string, object>)kdsInfo.data)["kdsperson_gongxu"];
											}
											Dictionary<string, object> cygongxuInfo = new Dictionary<string, object>();
											cygongxuInfo["cygongxu_company"] = store_company;
											cygongxuInfo["cygongxu_store"] = store_id;
											cygongxuInfo["cygongxu_cyorder"] = cyorder_id;
											cygongxuInfo["cygongxu_cygoods"] = new_cygoods_id;
											cygongxuInfo["cygongxu_cygoodsbianhao"] = cygoods_bianhao;
											cygongxuInfo["cygongxu_adddate"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
											cygongxuInfo["cygongxu_numbe"] = item["goods_numbe"];
											cygongxuInfo["cygongxu_numbetrue"] = item["goods_numbe"];
											cygongxuInfo["cygongxu_unitnumbe"] = cygoods_unitnumbe;
											cygongxuInfo["cygongxu_step"] = ((Dictionary<string, object>)kdsInfo.data)["index"];
											cygongxuInfo["cygongxu_person"] = cygongxu_person;
											cygongxuInfo["cygongxu_login"] = cygongxu_login;
											cygongxuInfo["cygongxu_gongxu"] = cygongxu_gongxu;
											// A process row without a person is stored with status
											// 2; with a person, status 0.
											cygongxuInfo["cygongxu_statu"] = cygongxu_person.ToString() == "0" ? 2 : 0;
											// A placeholder holding only the person, so the
											// least-loaded count sees this assignment for the
											// following dishes.
											cygongxuResult.Add(new Dictionary<string, object>() { { "cygongxu_person", cygongxu_person } });
											// Process rows are only collected here; they are
											// written in one bulk insert in the "点单" block below.
											cygongxuListAdd.Add(cygongxuInfo);
											cygoodsInfo["cygongxu_numbetrue"] = cygongxuInfo["cygongxu_numbetrue"];
											cygoodsInfo["cygongxu_unitnumbe"] = cygongxuInfo["cygongxu_unitnumbe"];
											cygoodsInfo["cygongxu_person"] = cygongxuInfo["cygongxu_person"];
											cygoodsInfo["cygongxu_login"] = cygongxuInfo["cygongxu_login"];
											cygoodsInfo["cygongxu_gongxu"] = cygongxuInfo["cygongxu_gongxu"];
											cygoodsInfo["cygongxu_gongxu2"] = 0;
											// The dish dictionary, now carrying its process
											// fields, is kept for the print lookup after the
											// commit.
											cygongxuListAdd2.Add(cygoodsInfo);
										}
										else
										{
											isfinish = true;
										}
										if (isfinish)
										{
											ts2.ExecuteNonQuery("update db_cygoods set cygoods_statu=1,cygoods_fdatetrue=getdate() where cygoods_id=@cygoods_id", DBHelper.CreateParameter("cygoods_id", DbType.Int32, new_cygoods_id));
										}
										if (cygongxu_login.ToString() != "0" && textloginList.FindIndex(a => a == cygongxu_login.ToString()) == -1)
										{
											textloginList.Add(cygongxu_login.ToString());
										}
										// New dishes add matching screen logins to tvloginList but
										// produce no textlist entry.
										foreach (var loginInfo in sskdsList)
										{
											if (loginInfo["login_saletype"].ToString() == "" || loginInfo["login_saletype"].ToString().Contains("," + cygoodsInfo["cygoods_saletype"].ToString() + ","))
											{
												if (loginInfo["login_areas"].ToString() == "" || cygoodsInfo["cygoods_area"].ToString() == "0" || loginInfo["login_areas"].ToString().Contains("," + cygoodsInfo["cygoods_area"] + ","))
												{
													if (loginInfo["login_kds"].ToString() == "" || loginInfo["login_kds"].ToString().Contains("," + cygoodsInfo["cygoods_kds"].ToString() + ","))
													{
														if (tvloginList.FindIndex(a => a == loginInfo["login_id"].ToString()) == -1)
														{
															tvloginList.Add(loginInfo["login_id"].ToString());
														}
													}
												}
											}
										}
									}
								}
							}
						}
					}
					else
					{
						//退菜
						int cygoods_pkgflg = Convert.ToInt16(item["cygoods_pkgflg"]);
						// Returns for package headers are skipped, since headers have no database
						// rows.
						if (cygoods_pkgflg == 1)
						{
							continue;
						}
						// Matches the first ordered row with this idapi that still has a positive
						// true quantity.
						int backIndex = cygoodsResult.FindIndex(a => a["cygoods_idapi"].ToString() == item["idapi"].ToString() && Convert.ToDecimal(a["cygoods_numbetrue"]) > 0 && Convert.ToInt16(a["cygoods_type"]) == 1);
						if (backIndex > -1)
						{
							// The request quantity becomes the new true quantity and the
							// difference is recorded as returned: stored 3 and request 1 give
							// backnumbe 2 and a new quantity of 1. A request quantity equal to or
							// above the stored one changes nothing.
							decimal backnumbe = Convert.ToDecimal(cygoodsResult[backIndex]["cygoods_numbetrue"]) - Convert.ToDecimal(item["goods_numbe"]);
							if (backnumbe > 0)
							{
								string cygoods_goodsbianhao = cygoodsResult[backIndex]["cygoods_goodsbianhao"].ToString();
								var backList = cygoodsResult.FindAll(a => a["cygoods_goodsbianhao"].ToString() == cygoods_goodsbianhao && Convert.ToDecimal(a["cygoods_numbetrue"]) > 0 && Convert.ToInt16(a["cygoods_type"]) == 1);
								for (int n = 0; n < backList.Count; n++)
								{
									string cygoods_id = backList[n]["cygoods_id"].ToString();
									// The in-memory row is updated too, so a later item in the
									// same request sees the reduced quantity.
									backList[n]["cygoods_numbetrue"] = Convert.ToDecimal(item["goods_numbe"]);
									ts2.ExecuteNonQuery("update db_cygoods set cygoods_numbetrue=@cygoods_numbetrue where cygoods_id=@cygoods_id", DBHelper.CreateParameter("cygoods_id", DbType.Int32, cygoods_id), DBHelper.CreateParameter("cygoods_numbetrue", DbType.Decimal, item["goods_numbe"]));
									DataTable gongxuTable = ts2.ExecuteReader("update db_cygongxu set cygongxu_numbetrue=@cygongxu_numbetrue output inserted.cygongxu_id,inserted.cygongxu_person,inserted.cygongxu_login,inserted.cygongxu_gongxu,inserted.cygongxu_step,inserted.cygongxu_statu where cygongxu_cygoods=@cygongxu_cygoods", DBHelper.CreateParameter("cygongxu_cygoods", DbType.Int32, cygoods_id), DBHelper.CreateParameter("cygongxu_numbetrue", DbType.Decimal, item["goods_numbe"]));
									foreach (DataRow row in gongxuTable.Rows)
									{
										if (row["cygongxu_statu"].ToString() == "0")
										{
											// The returned amount is written only on the first
											// open process row of each dish row, whose login then
											// gets a refresh and a text entry.
											ts2.ExecuteReader("update db_cygongxu set cygongxu_numbebackongx=@cygongxu_numbebackongx where cygongxu_id=@cygongxu_id", DBHelper.CreateParameter("cygongxu_id", DbType.Int32, row["cygongxu_id"]), DBHelper.CreateParameter("cygongxu_numbebackongx", DbType.Decimal, backnumbe));
											string cygongxu_login = row["cygongxu_login"].ToString();
											if (cygongxu_login != "0" && textloginList.FindIndex(a => a == cygongxu_login.ToString()) == -1)
											{
												textloginList.Add(cygongxu_login.ToString());
											}
											int cctime = 1;
											var loginIndex = loginList.FindIndex(a => a["login_id"].ToString() == cygongxu_login);
											if (loginIndex > -1)
											{
												var cygonduoArr = loginList[loginIndex]["login_kdsset"].ToString().Split('@');
												if (cygonduoArr.Length > 8)
												{
													cctime = Convert.ToInt16(cygonduoArr[8]);
												}
											}
											dcResult.Add(new Dictionary<string, object>() {
													{ "areanameold", backList[n]["cygoods_areaname"] },
													{ "areaname", backList[n]["cygoods_areaname"] },
													{ "goodsname", backList[n]["cygoods_goodsname"] },
													{ "login", cygongxu_login },
													{ "goodsvideo", cctime},
													});
											break;
										}
									}
								}
								foreach (var loginInfo in sskdsList)
								{
									if (loginInfo["login_saletype"].ToString() == "" || loginInfo["login_saletype"].ToString().Contains("," + cygoodsResult[backIndex]["cygoods_saletype"].ToString() + ","))
									{
										if (loginInfo["login_areas"].ToString() == "" || cygoodsResult[backIndex]["cygoods_area"].ToString() == "0" || loginInfo["login_areas"].ToString().Contains("," + cygoodsResult[backIndex]["cygoods_area"] + ","))
										{
											if (loginInfo["login_kds"].ToString() == "" || loginInfo["login_kds"].ToString().Contains("," + cygoodsResult[backIndex]["cygoods_kds"].ToString() + ","))
											{
												if (tvloginList.FindIndex(a => a == loginInfo["login_id"].ToString()) == -1)
												{
													tvloginList.Add(loginInfo["login_id"].ToString());
												}
												int cctime = 1;
												var cygonduoArr = loginInfo["login_kdsset"].ToString().Split('@');
												if (cygonduoArr.Length > 8)
												{
													cctime = Convert.ToInt16(cygonduoArr[8]);
												}
												dcResult.Add(new Dictionary<string, object>() {
											{ "areanameold", cygoodsResult[backIndex]["cygoods_areaname"] },
											{ "areaname", cygoodsResult[backIndex]["cygoods_areaname"] },
											{ "goodsname", cygoodsResult[backIndex]["cygoods_goodsname"] },
											{ "login", loginInfo["login_id"].ToString() },
											{ "goodsvideo", cctime},
											});
											}
										}
									}
								}
								//最后插入语音推送菜品信息
								dcResult.Add(new Dictionary<string, object>() {
													{ "areanameold", cygoodsResult[backIndex]["cygoods_areaname"] },
													{ "areaname", cygoodsResult[backIndex]["cygoods_areaname"] },
													{ "goodsname", cygoodsResult[backIndex]["cygoods_goodsname"] },
													{ "login", "-1" },
													{ "goodsvideo", 1}
													});
							}
						}
					}
				}
				#endregion
	
				#region 点单过程(转菜徐)
				// Sequence pass, only for "点单": all of the order's dishes, old and new, are
				// renumbered and the order's time is recomputed.
				if (list.Count > 0 && ordertype == "点单")
                {
					// Sorted by serve date (null counts as now, so held dishes follow already
					// released ones), then cygoods_shunxu, then id.
					cygoodsResult = cygoodsResult.OrderBy(a => a["cygoods_servewaydate"] == DBNull.Value ? DateTime.Now : Convert.ToDateTime(a["cygoods_servewaydate"])).ThenBy(a => Convert.ToInt16(a["cygoods_shunxu"])).ThenBy(a => Convert.ToInt32(a["cygoods_id"])).ToList();
					int cygoods_shunxutrue = 0;//排序次数
					int cygoods_numbebu = 0;//不排序次数
					int cygoods_numbetrue = 0;//总次数
					int cyordercatetimeTMP = 0;
					string ssstr2 = "";
					List<IDbDataParameter> insertsitem = new List<IDbDataParameter>();
                    foreach (var item in cygoodsResult)
                    {
                        cygoods_numbetrue++;
						int cygoods_shunxutrueITEM = 0;
						//排序
						if (Convert.ToInt16(item["cygoods_shunxu"]) > 0)
                        {
							cygoods_shunxutrue++;
							cygoods_shunxutrueITEM = cygoods_shunxutrue;
							cyordercatetimeTMP = cygoods_shunxutrueITEM * cyorder_areacatetime;
							ts2.ExecuteNonQuery("update db_cygoods set cygoods_shunxutrue=@cygoods_shunxutrue where cygoods_id=@cygoods_id", DBHelper.CreateParameter("cygoods_id", DbType.Int32, item["cygoods_id"]), DBHelper.CreateParameter("cygoods_shunxutrue", DbType.Int16, cygoods_shunxutrueITEM));
						}
						else if (Convert.ToInt16(item["cygoods_shunxu"]) == -1)
						{
							cygoods_numbebu++;
							cygoods_shunxutrueITEM = 1;
							ts2.ExecuteNonQuery("update db_cygoods set cygoods_shunxutrue=@cygoods_shunxutrue,cygoods_areacatetime=10 where cygoods_id=@cygoods_id", DBHelper.CreateParameter("cygoods_id", DbType.Int32, item["cygoods_id"]), DBHelper.CreateParameter("cygoods_shunxutrue", DbType.Int16, cygoods_shunxutrueITEM));
						}

						// Only rows created in this request carry goods_timestr, so only their
						// pending process rows are rebuilt with the dish's serve way, time text,
						// point text and position.
						if (item.ContainsKey("goods_timestr"))
						{
							var ssindex = cygongxuListAdd.FindIndex(a => a["cygongxu_cygoods"].ToString() == item["cygoods_id"].ToString());
							if (ssindex > -1)
							{
								var gongxu_type1 = 0;
								var ssindex2 = gongxuList.FindIndex(a => a["gongxu_id"].ToString() == cygongxuListAdd[ssindex]["cygongxu_gongxu"].ToString());
								if (ssindex2 > -1)
								{
									gongxu_type1 = Convert.ToInt16(gongxuList[ssindex2]["gongxu_type1"]);
								}
								// Processes with gongxu_type1 1 receive the dish's position; other
								// processes receive 1 for any positioned dish and 0 otherwise.
								cygongxuListAdd[ssindex] = KdsBLL.CreateCygongxuInfo(cygongxuListAdd[ssindex], item["cygoods_serveway"].ToString(), item["goods_timestr"].ToString(), item["goods_pointstr"].ToString(), gongxu_type1 == 1 ? cygoods_shunxutrueITEM : cygoods_shunxutrueITEM == 0 ? 0 : 1);
							}
						}
					}
					// Order time falls back from the sequence result to the area category order
					// time and then to the store's store_cyordertime.
					if (cyordercatetimeTMP == 0)
					{
						cyordercatetimeTMP = cyorder_time;
					}
					if (cyordercatetimeTMP == 0)
					{
						cyordercatetimeTMP = Convert.ToInt16(storeInfo["store_cyordertime"]);
					}
					insertsitem.Add(DBHelper.CreateParameter("cyorder_id", DbType.Int32, cyorder_id));
					insertsitem.Add(DBHelper.CreateParameter("cyorder_time", DbType.Int16, cyordercatetimeTMP));
					// The order's serve date is set once, from the first list item's datetime,
					// when it is still null and an inserted dish (id above 0) with shunxu above -1
					// is not held.
					if (cyorder_servewaydate == DBNull.Value && cygoodsResult.FindIndex(a => Convert.ToInt32(a["cygoods_id"]) > 0 && Convert.ToInt16(a["cygoods_shunxu"]) > -1 && a["cygoods_serveway"].ToString() != "1") > -1)
					{
						cyorder_servewaydate = list[0]["datetime"];
						ssstr2 += ",cyorder_servewaydate=@cyorder_servewaydate";
						insertsitem.Add(DBHelper.CreateParameter("cyorder_servewaydate", DbType.DateTime, list[0]["datetime"]));
					}
					ts2.ExecuteNonQuery("update db_cyorder set cyorder_time=@cyorder_time" + ssstr2 + " where cyorder_id=@cyorder_id", insertsitem.ToArray());

					if (cygongxuListAdd.Count > 0)
					{
						ts2.Inserts(cygongxuListAdd, "db_cygongxu");
					}
				}
				#endregion

	
                // Commits every change of the transfer, table-move, fire, hurry, entry and
                // sequence steps at once.
                ts2.TSCommit();

                TimeSpan ts64 = (DateTime.Now - time22);
				double i64 = ts64.TotalMilliseconds;
				// The count logged is the fire items when list3 has any, otherwise the entry
				// items.
				var tmpi = list3 != null && list3.Count > 0 ? list3.Count : list.Count();
				debugstr += DateTime.Now.ToString("mm:ss.fff") + "完成" + i64.ToString("F0") + " | " + ordertype + ":" + tmpi + " | ordertc:" + storeInfo["store_name"].ToString();
				if (i64 > 2000)
				{
					Log.WriteSysLog(debugstr);
				}
			}
			catch (Exception ex)
            {
				// Any exception rolls back all of the second transaction's changes and answers
				// 42005; the order row committed earlier stays.
				Log.WriteSysLog(debugstr);
				int allcount = list3 != null && list3.Count > 0 ? list3.Count : list.Count();
				Log.WriteSysLog("42005\t" + ex.ToString() + "|" + storeInfo["store_name"].ToString() + " | " + ordertype + ":" + allcount);
				ts2.TSRollback();
				returnDic["code"] = "42005";
				returnDic["message"] = "API网关调用接口失败";
				goto exJson;
			}
            #region 根据语音打印菜品
            try
            {
				// For each newly assigned dish the printers come from KdsBLL.PrintSearch; only
				// dishes with printers become print jobs of type "1", with code fillZero of the
				// dish id with length 8 and the process and person names when found.
				foreach (var item in cygongxuListAdd2)
				{
					List<Dictionary<string, object>> printList = KdsBLL.PrintSearch(datas_index, store_company, store_id, item, 1);
					if (printList.Count > 0)
					{
						item["code"] = CyriFen.Utils.fillZero(item["cygoods_id"].ToString(), 8);
						item["url"] = "";
						item["printtype"] = "1";
						item["printlist"] = printList;
						var ssindex = gongxuList.FindIndex(info => info["gongxu_id"].ToString() == item["cygongxu_gongxu"].ToString());
						if (ssindex > -1)
						{
							item["gongxu_name"] = gongxuList[ssindex]["gongxu_name"];
						}
						item["gongxu_name2"] = "";
						ssindex = personList2.FindIndex(info => info["person_id"].ToString() == item["cygongxu_person"].ToString());
						if (ssindex > -1)
						{
							item["person_name"] = personList2[ssindex]["person_name"];
						}
						item["person_name2"] = "";
						gongxuPrintList.Add(item);
					}
				}

				// The fire print of type "2" covers the dishes collected in dcResult2; for "类别起菜单"
				// that list stays empty because the fire step handles only "起菜单" and "整桌起菜".
				if ((ordertype == "起菜单" || ordertype == "类别起菜单") || ordertype == "整桌起菜")
				{
					List<Dictionary<string, object>> printList = KdsBLL.PrintSearch2(datas_index, store_company, store_id, dcResult2);
					if (printList.Count > 0)
					{
						Dictionary<string, object> printItem = new Dictionary<string, object>();
						printItem["code"] = "";
						printItem["url"] = "";
						printItem["printtype"] = "2";
						printItem["cygoods_areaname"] = ssstr1;
						printItem["printlist"] = printList;
						gongxuPrintList.Add(printItem);
					}
				}
			}
			catch (Exception ex)
			{
				// A print failure happens after the commit, so the data stays saved while the
				// reply reports 42005.
				Log.WriteSysLog("42005\t" + ex.ToString() + "|" + store_id);
				returnDic["code"] = "42005";
				returnDic["message"] = "API网关调用接口失败";
				goto exJson;
			}
			#endregion

			// num2 is the value of dcnum2, which stays 0 on every path here.
			returnDic["num2"] = dcnum2;
			returnDic["textlist"] = dcResult;
			returnDic["loginlist"] = textloginList;
			returnDic["tvloginlist"] = tvloginList;
			returnDic["gongxulist"] = gongxuPrintList;
			// The success message appends the number of dish rows created: three stations give
			// "同步成功3".
			returnDic["message"] = "同步成功" + dcnum;
		exJson:
			return Newtonsoft.Json.JsonConvert.SerializeObject(returnDic);
	}
}
}
