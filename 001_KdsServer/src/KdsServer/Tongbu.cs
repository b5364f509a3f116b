/*
 * Pulls one store's reference data from the central web service into the local database selected
 * by Form1.datas_indexlocal, one table per public static method. Each method builds a JSON body
 * with an action name, and usually the remote data index plus a whereObj filter scoped to
 * Form1.config.company and store, then POSTs it with NetHelper to a path under Form1.wklurl.
 * Single-record calls (config, company, store) read a "data" object and update the matching local
 * row or insert a new one. List calls read a "list" array and mirror it into the table: matched
 * ids are flagged and mostly updated, new ids are inserted, unflagged local rows are deleted, and
 * many then reload cached lists through SqlDao. Every method reports through a ReturnModel, with
 * code 0 on success and -1 on a service error or any exception.
 */
using Microsoft.AspNet.SignalR.Client;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Npgsql;
using CyriFen;
using System;
using System.Collections.Generic;
using System.Data;
using System.Net.NetworkInformation;
using System.Security.AccessControl;
using System.Windows.Forms;
using static CyriFen.NetHelper;

namespace KdsServer
{
	/// <summary>
	/// Holds no fields; all state comes from Form1 statics (wklurl, datas_index, datas_indexlocal,
	/// config), which must be set before any call, otherwise the null access is caught and reported
	/// as code -1.
	/// </summary>
	public class Tongbu
	{
		/// <summary>
		///  同步客户端配置数据
		/// </summary>
		public static ReturnModel TongbuConfig()
		{
			// Returned to the caller in every path; only code and msg are filled.
			var returnModel = new ReturnModel();
			try
			{
				var nh = new NetHelper();
				nh.Method = RequestMethod.POST;
				// Unlike the other methods, this request sends no datas_index or filter, so the
				// service decides which config record comes back.
				nh.Url = Form1.wklurl + "Api/Admin/System.ashx";
				var datas = new Dictionary<string, object>();
				datas["action"] = "ConfigOne";
				nh.PostData = JsonConvert.SerializeObject(datas);
				// A reply beginning with "-1" is treated as a service-side failure, and the raw
				// reply text is passed back as msg so the caller sees the server's reason.
				string msg = nh.SendRequest();
				if (msg.StartsWith("-1"))
				{
					returnModel.code = -1;
					returnModel.msg = msg;
					return returnModel;
				}
				// Any reply that is not a JSON object throws here and lands in the catch below, so
				// a malformed reply becomes code -1 rather than a partial write.
				var response = JsonConvert.DeserializeObject<Dictionary<string, object>>(msg);
				if (response.ContainsKey("data"))
				{
					// With Dictionary<string, object>, Json.NET stores the nested object as a
					// JObject; its ToString gives the JSON text, which is parsed a second time
					// into a flat column-to-value map that DALHelp can write.
					var queryDictionary = JsonConvert.DeserializeObject<Dictionary<string, object>>(response["data"].ToString());
					if (queryDictionary.Count > 0)
					{
						// Removing the key keeps the timestamp column out of both the UPDATE and
						// the INSERT built from this map.
						if (queryDictionary.ContainsKey("timestamp"))
						{
							queryDictionary.Remove("timestamp");
						}
						// These five keys are forced to empty strings before storage, so the local
						// db_config row holds empty values in these columns instead of the values
						// the service sent, whether the row is updated or newly inserted.
						queryDictionary["config_secret2"] = "";
						queryDictionary["config_opensecret"] = "";
						queryDictionary["config_openticket"] = "";
						queryDictionary["config_openkey"] = "";
						queryDictionary["config_mchkey"] = "";
						// Existence is checked by primary key on the local database only;
						// queryDictionary must contain config_id or the indexer throws and the
						// whole sync is reported as failed.
						var num = DBHelper.DBNList[Form1.datas_indexlocal].ExecuteScalar("select count(*) from db_config with (nolock) where config_id=@config_id", DBHelper.CreateParameter("config_id", DbType.Int32, queryDictionary["config_id"]));
						// A count above zero means the row already exists locally, so it is
						// updated in place; zero means first sync for this id, so it is inserted.
						if (Convert.ToInt16(num) > 0)
						{
							// Update matches on config_id; the ConfigOne call right after it
							// reloads the config through SqlDao with false as its last argument,
							// run only on this update path.
							DALHelp.Update(Form1.datas_indexlocal, queryDictionary, "db_config", "config_id");
							SqlDao.ConfigDao.ConfigOne(Form1.datas_indexlocal, false);
						}
						else
						{
							// On first insert no ConfigOne reload follows.
							DALHelp.Insert(Form1.datas_indexlocal, queryDictionary, "db_config");
						}

					}
				}
				// Success is reported even when the reply has no "data" key or an empty object, in
				// which case nothing was written locally.
				returnModel.code = 0;
				returnModel.msg = "数据下发成功";
			}
			catch (Exception ex)
			{
				// The full exception text goes to the system log while the caller receives only
				// the generic failure message.
				Log.WriteSysLog(ex.ToString());
				returnModel.code = -1;
				returnModel.msg = "系统错误，数据下发失败";
			}
			return returnModel;
		}
		/// <summary>
		///  同步客户端客户数据
		/// </summary>
		public static ReturnModel TongbuCompany()
		{
			var returnModel = new ReturnModel();
			try
			{
				var nh = new NetHelper();
				nh.Method = RequestMethod.POST;
				nh.Url = Form1.wklurl + "Api/Gest/Gest.ashx";
				var datas = new Dictionary<string, object>();
				datas["action"] = "CompanyOne";
				// datas_index tells the service which remote data set to read, while
				// datas_indexlocal picks the local connection in DBHelper.DBNList; the two are
				// separate settings.
				datas["datas_index"] = Form1.datas_index;
				// The company id comes from the local config, so TongbuConfig normally needs to
				// have loaded Form1.config first.
				datas["company_id"] = Form1.config.company;
				nh.PostData = JsonConvert.SerializeObject(datas);
				string msg = nh.SendRequest();
				if (msg.StartsWith("-1"))
				{
					returnModel.code = -1;
					returnModel.msg = msg;
					return returnModel;
				}
				var response = JsonConvert.DeserializeObject<Dictionary<string, object>>(msg);
				if (response.ContainsKey("data"))
				{
					var queryDictionary = JsonConvert.DeserializeObject<Dictionary<string, object>>(response["data"].ToString());
					if (queryDictionary.Count > 0)
					{
						// The id used for the lookup is the one in the reply, not
						// Form1.config.company, so the local row written is whatever company the
						// service returned.
						var num = DBHelper.DBNList[Form1.datas_indexlocal].ExecuteScalar("select count(*) from db_company with (nolock) where company_id=@company_id", DBHelper.CreateParameter("company_id", DbType.Int32, queryDictionary["company_id"]));
						if (Convert.ToInt16(num) > 0)
						{
							DALHelp.Update(Form1.datas_indexlocal, queryDictionary, "db_company", "company_id");
							// After an update, CompanyById reloads that company by its id string
							// through SqlDao, with false passed as the last argument.
							SqlDao.GestDao.CompanyById(Form1.datas_indexlocal, queryDictionary["company_id"].ToString(), false);
						}
						else
						{
							// A new company row is inserted with every column the service sent; no
							// columns are removed first as they are in TongbuConfig.
							DALHelp.Insert(Form1.datas_indexlocal, queryDictionary, "db_company");
						}
					}
				}
				returnModel.code = 0;
				returnModel.msg = "数据下发成功";
			}
			catch (Exception ex)
			{
				Log.WriteSysLog(ex.ToString());
				returnModel.code = -1;
				returnModel.msg = "系统错误，数据下发失败";
			}
			return returnModel;
		}
		/// <summary>
		///  同步客户端门店数据
		/// </summary>
		public static ReturnModel TongbuStore()
		{
			var returnModel = new ReturnModel();
			try
			{
				var nh = new NetHelper();
				nh.Method = RequestMethod.POST;
				nh.Url = Form1.wklurl + "Api/Gest/Gest.ashx";
				var datas = new Dictionary<string, object>();
				datas["action"] = "StoreOne";
				datas["datas_index"] = Form1.datas_index;
				// Same shape as TongbuCompany but keyed on the store: the request names
				// Form1.config.store and the reply is matched on store_id.
				datas["store_id"] = Form1.config.store;
				nh.PostData = JsonConvert.SerializeObject(datas);
				string msg = nh.SendRequest();
				if (msg.StartsWith("-1"))
				{
					returnModel.code = -1;
					returnModel.msg = msg;
					return returnModel;
				}
				var response = JsonConvert.DeserializeObject<Dictionary<string, object>>(msg);
				if (response.ContainsKey("data"))
				{
					var queryDictionary = JsonConvert.DeserializeObject<Dictionary<string, object>>(response["data"].ToString());
					if (queryDictionary.Count > 0)
					{
						// The count query and the later Update both key on store_id from the reply
						// map; a reply without that key throws and returns code -1.
						var num = DBHelper.DBNList[Form1.datas_indexlocal].ExecuteScalar("select count(*) from db_store with (nolock) where store_id=@store_id", DBHelper.CreateParameter("store_id", DbType.Int32, queryDictionary["store_id"]));
						if (Convert.ToInt16(num) > 0)
						{
							DALHelp.Update(Form1.datas_indexlocal, queryDictionary, "db_store", "store_id");
							// Reloads the single store through StoreByID after the update; inserts
							// are not followed by a reload.
							SqlDao.StoreDao.StoreByID(Form1.datas_indexlocal, queryDictionary["store_id"].ToString(), false);
						}
						else
						{
							DALHelp.Insert(Form1.datas_indexlocal, queryDictionary, "db_store");
						}
					}
				}
				returnModel.code = 0;
				returnModel.msg = "数据下发成功";
			}
			catch (Exception ex)
			{
				Log.WriteSysLog(ex.ToString());
				returnModel.code = -1;
				returnModel.msg = "系统错误，数据下发失败";
			}
			return returnModel;
		}
		/// <summary>
		///  同步后台账号数据
		/// </summary>
		public static ReturnModel TongbuLogin()
		{
			var returnModel = new ReturnModel();
			try
			{
				// Filter sent as whereObj: company and store from local config, fixed login_iskds
				// and login_type values, and the type marker "tongbu" that every list request in
				// this class includes.
				var queryDictionary1 = new Dictionary<string, object>();
				queryDictionary1["login_company"] = Form1.config.company;
				queryDictionary1["login_store1"] = Form1.config.store;
				queryDictionary1["login_iskds"] = 1;
				queryDictionary1["login_type"] = 1;
				queryDictionary1["type"] = "tongbu";
				// A fixed shouquanname value is part of the filter the service receives; it is
				// sent as it stands.
				queryDictionary1["shouquanname"] = "cyrifen";
				var nh = new NetHelper();
				nh.Method = RequestMethod.POST;
				nh.Url = Form1.wklurl + "Api/Admin/Login.ashx";
				var datas = new Dictionary<string, object>();
				datas["action"] = "LoginSelect";
				datas["datas_index"] = Form1.datas_index;
				datas["whereObj"] = queryDictionary1;
				// The sort clause is passed as SQL text for the service to apply to the returned
				// list.
				datas["sort"] = "order by login_id";
				nh.PostData = JsonConvert.SerializeObject(datas);
				string msg = nh.SendRequest();
				if (msg.StartsWith("-1"))
				{
					returnModel.code = -1;
					returnModel.msg = msg;
					return returnModel;
				}
				var response = JsonConvert.DeserializeObject<Dictionary<string, object>>(msg);
				// Local changes happen only when the reply carries a "list" key; without it the
				// method still returns code 0 with nothing synced.
				if (response.ContainsKey("list"))
				{
					// The extra "0 as flag" column gives every local row a marker starting at 0;
					// rows the service still returns are set to 1 below, and rows left at 0 are
					// deleted at the end.
					var list_local = DALHelp.Selects(Form1.datas_indexlocal, "select *,0 as flag from db_login with (nolock)");
					// Parsed into one column map per remote row, which is then written to db_login
					// column by column.
					var list_dalrinix = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(response["list"].ToString());
					foreach (var item in list_dalrinix)
					{
						// Ids are compared as strings so a number read from the database matches
						// the same number parsed from JSON even when their boxed types differ;
						// FindIndex returns -1 when no local row has the id.
						var i = list_local.FindIndex(a => a["login_id"].ToString() == item["login_id"].ToString());
						if (i > -1)
						{

							// The session id is read before the update and then passed to
							// LoginBySessionId to reload that login by session.
							string sessionid = item["login_sessionid"].ToString();
							list_local[i]["flag"] = 1;
							// Dropping login_opedate from the map keeps the local value of that
							// column untouched by the update.
							item.Remove("login_opedate");
							DALHelp.Update(Form1.datas_indexlocal, item, "db_login", "login_id");
							SqlDao.LoginDao.LoginBySessionId(Form1.datas_indexlocal, sessionid, "", false);
						}
						else
						{
							// Inserted rows are not added to list_local, so if the service lists
							// the same absent id twice, it is inserted on each occurrence.
							DALHelp.Insert(Form1.datas_indexlocal, item, "db_login");
						}
					}
					// This loop must run after the whole server list has been walked, since a row
					// is only known to be kept once every remote item has had the chance to flag
					// it. Example: local ids 1, 2, 3 and remote ids 2, 3, 4 give updates for 2 and
					// 3, an insert for 4, and a delete for 1. An empty remote list deletes every
					// local row.
					foreach (var item in list_local)
					{
						if (item["flag"].ToString() == "0")
						{
							DALHelp.Delete(Form1.datas_indexlocal, "login_id", item["login_id"], "db_login");
							// The cache entry for the deleted login's session is cleared by
							// setting it to null; with local index 0 and session "abc" the key is
							// "login_0_abc".
							Utils.SetCache("login_" + Form1.datas_indexlocal.ToString() + "_" + item["login_sessionid"].ToString(), null);
						}
					}
					// Both login lists for the store are reloaded only after all inserts, updates
					// and deletes are done, so they reflect the final table.
					SqlDao.KdsDao.SelectloginList(Form1.datas_indexlocal, Form1.config.store, false);
					SqlDao.KdsDao.SelecttvloginList(Form1.datas_indexlocal, Form1.config.store, false);
				}
				returnModel.code = 0;
				returnModel.msg = "数据下发成功";
			}
			catch (Exception ex)
			{
				Log.WriteSysLog(ex.ToString());
				returnModel.code = -1;
				returnModel.msg = "系统错误，数据下发失败";
			}
			return returnModel;
		}
		/// <summary>
		///  同步工序数据
		/// </summary>
		public static ReturnModel TongbuGongxu()
		{
			var returnModel = new ReturnModel();
			try
			{
				// Only the company is used as a filter here; no store is sent for this table.
				var queryDictionary1 = new Dictionary<string, object>();
				queryDictionary1["gongxu_company"] = Form1.config.company;
				queryDictionary1["type"] = "tongbu";
				var nh = new NetHelper();
				nh.Method = RequestMethod.POST;
				nh.Url = Form1.wklurl + "Api/Admin/Kds.ashx";
				var datas = new Dictionary<string, object>();
				datas["action"] = "GongxuSelect";
				datas["datas_index"] = Form1.datas_index;
				datas["whereObj"] = queryDictionary1;
				datas["sort"] = "order by gongxu_id";
				nh.PostData = JsonConvert.SerializeObject(datas);
				string msg = nh.SendRequest();
				if (msg.StartsWith("-1"))
				{
					returnModel.code = -1;
					returnModel.msg = msg;
					return returnModel;
				}
				var response = JsonConvert.DeserializeObject<Dictionary<string, object>>(msg);
				if (response.ContainsKey("list"))
				{
					// Every row of the local table is read, not only the ones for this company, so
					// local rows the service does not return for the current company are deleted
					// below.
					var list_local = DALHelp.Selects(Form1.datas_indexlocal, "select *,0 as flag from db_gongxu with (nolock)");
					var list_dalrinix = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(response["list"].ToString());
					foreach (var item in list_dalrinix)
					{
						// Matched rows get flag 1 and are updated with every column from the
						// service row, including the id used as the update key.
						var i = list_local.FindIndex(a => a["gongxu_id"].ToString() == item["gongxu_id"].ToString());
						if (i > -1)
						{
							list_local[i]["flag"] = 1;
							DALHelp.Update(Form1.datas_indexlocal, item, "db_gongxu", "gongxu_id");
						}
						else
						{
							DALHelp.Insert(Form1.datas_indexlocal, item, "db_gongxu");
						}
					}
					// Removes local rows the service no longer lists, using the flag set in the
					// loop above.
					foreach (var item in list_local)
					{
						if (item["flag"].ToString() == "0")
						{
							DALHelp.Delete(Form1.datas_indexlocal, "gongxu_id", item["gongxu_id"], "db_gongxu");
						}
					}
					// The list is reloaded per company, matching the company-only filter of the
					// request.
					SqlDao.KdsDao.SelectgongxuList(Form1.datas_indexlocal, Form1.config.company, false);
				}
				returnModel.code = 0;
				returnModel.msg = "数据下发成功";
			}
			catch (Exception ex)
			{
				Log.WriteSysLog(ex.ToString());
				returnModel.code = -1;
				returnModel.msg = "系统错误，数据下发失败";
			}
			return returnModel;
		}
		/// <summary>
		///  同步服务人员数据
		/// </summary>
		public static ReturnModel TongbuPerson()
		{
			var returnModel = new ReturnModel();
			try
			{
				var queryDictionary1 = new Dictionary<string, object>();
				queryDictionary1["type"] = "tongbu";
				queryDictionary1["person_company"] = Form1.config.company;
				queryDictionary1["person_store"] = Form1.config.store;
				// person_type is sent as a fixed value of 4, so only people of that type come
				// back; local people of other types are not in the reply and so are deleted by the
				// flag loop below.
				queryDictionary1["person_type"] = 4;
				var nh = new NetHelper();
				nh.Method = RequestMethod.POST;
				nh.Url = Form1.wklurl + "Api/Admin/Kds.ashx";
				var datas = new Dictionary<string, object>();
				datas["action"] = "PersonSelect";
				datas["datas_index"] = Form1.datas_index;
				datas["whereObj"] = queryDictionary1;
				datas["sort"] = "order by person_id";
				nh.PostData = JsonConvert.SerializeObject(datas);
				string msg = nh.SendRequest();
				if (msg.StartsWith("-1"))
				{
					returnModel.code = -1;
					returnModel.msg = msg;
					return returnModel;
				}
				var response = JsonConvert.DeserializeObject<Dictionary<string, object>>(msg);
				if (response.ContainsKey("list"))
				{
					var list_local = DALHelp.Selects(Form1.datas_indexlocal, "select *,0 as flag from db_person with (nolock)");
					var list_dalrinix = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(response["list"].ToString());
					foreach (var item in list_dalrinix)
					{
						var i = list_local.FindIndex(a => a["person_id"].ToString() == item["person_id"].ToString());
						if (i > -1)
						{
							list_local[i]["flag"] = 1;
							// person_login is removed before updating, so an existing local row
							// keeps its own value of that column; newly inserted rows still take
							// it from the service.
							item.Remove("person_login");
							DALHelp.Update(Form1.datas_indexlocal, item, "db_person", "person_id");
						}
						else
						{
							DALHelp.Insert(Form1.datas_indexlocal, item, "db_person");
						}
					}
					foreach (var item in list_local)
					{
						if (item["flag"].ToString() == "0")
						{
							DALHelp.Delete(Form1.datas_indexlocal, "person_id", item["person_id"], "db_person");
						}
					}
					// The cached person list is reloaded for the store once the table matches the
					// service.
					SqlDao.KdsDao.SelectpersonList(Form1.datas_indexlocal, Form1.config.store, false);
				}
				returnModel.code = 0;
				returnModel.msg = "数据下发成功";
			}
			catch (Exception ex)
			{
				Log.WriteSysLog(ex.ToString());
				returnModel.code = -1;
				returnModel.msg = "系统错误，数据下发失败";
			}
			return returnModel;
		}
		/// <summary>
		///  同步人员功能授权数据
		/// </summary>
		public static ReturnModel TongbuPersongoods()
		{
			var returnModel = new ReturnModel();
			try
			{
				var queryDictionary1 = new Dictionary<string, object>();
				queryDictionary1["type"] = "tongbu";
				queryDictionary1["persongoods_company"] = Form1.config.company;
				queryDictionary1["persongoods_store"] = Form1.config.store;
				var nh = new NetHelper();
				nh.Method = RequestMethod.POST;
				nh.Url = Form1.wklurl + "Api/Admin/Kds.ashx";
				var datas = new Dictionary<string, object>();
				datas["action"] = "PersongoodsSelect";
				datas["datas_index"] = Form1.datas_index;
				datas["whereObj"] = queryDictionary1;
				datas["sort"] = "order by persongoods_id";
				nh.PostData = JsonConvert.SerializeObject(datas);
				string msg = nh.SendRequest();
				if (msg.StartsWith("-1"))
				{
					returnModel.code = -1;
					returnModel.msg = msg;
					return returnModel;
				}
				var response = JsonConvert.DeserializeObject<Dictionary<string, object>>(msg);
				if (response.ContainsKey("list"))
				{
					var list_local = DALHelp.Selects(Form1.datas_indexlocal, "select *,0 as flag from db_persongoods with (nolock)");
					var list_dalrinix = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(response["list"].ToString());
					foreach (var item in list_dalrinix)
					{
						// Matched rows are only flagged and not updated, so an existing row keeps
						// its local values; this table changes only through inserts of new ids and
						// deletes of ids the service no longer returns.
						var i = list_local.FindIndex(a => a["persongoods_id"].ToString() == item["persongoods_id"].ToString());
						if (i > -1)
						{
							list_local[i]["flag"] = 1;
						}
						else
						{
							// A new row is written exactly as the service sent it.
							DALHelp.Insert(Form1.datas_indexlocal, item, "db_persongoods");
						}
					}
					foreach (var item in list_local)
					{
						if (item["flag"].ToString() == "0")
						{
							DALHelp.Delete(Form1.datas_indexlocal, "persongoods_id", item["persongoods_id"], "db_persongoods");
						}
					}
					// All three persongoods lists for the store are reloaded after the table
					// changes; TongbuMethod reloads the same three.
					SqlDao.KdsDao.Selectpersongoods1List(Form1.datas_indexlocal, Form1.config.store, false);
					SqlDao.KdsDao.Selectpersongoods2List(Form1.datas_indexlocal, Form1.config.store, false);
					SqlDao.KdsDao.Selectpersongoods3List(Form1.datas_indexlocal, Form1.config.store, false);

				}
				returnModel.code = 0;
				returnModel.msg = "数据下发成功";
			}
			catch (Exception ex)
			{
				Log.WriteSysLog(ex.ToString());
				returnModel.code = -1;
				returnModel.msg = "系统错误，数据下发失败";
			}
			return returnModel;
		}
		/// <summary>
		///  同步客显屏数据
		/// </summary>
		public static ReturnModel TongbuKds()
		{
			var returnModel = new ReturnModel();
			try
			{
				var queryDictionary1 = new Dictionary<string, object>();
				queryDictionary1["type"] = "tongbu";
				queryDictionary1["kds_company"] = Form1.config.company;
				queryDictionary1["kds_store"] = Form1.config.store;
				var nh = new NetHelper();
				nh.Method = RequestMethod.POST;
				nh.Url = Form1.wklurl + "Api/Admin/Kds.ashx";
				var datas = new Dictionary<string, object>();
				datas["action"] = "KdsSelect";
				datas["datas_index"] = Form1.datas_index;
				datas["whereObj"] = queryDictionary1;
				datas["sort"] = "order by kds_id";
				nh.PostData = JsonConvert.SerializeObject(datas);
				string msg = nh.SendRequest();
				if (msg.StartsWith("-1"))
				{
					returnModel.code = -1;
					returnModel.msg = msg;
					return returnModel;
				}
				var response = JsonConvert.DeserializeObject<Dictionary<string, object>>(msg);
				if (response.ContainsKey("list"))
				{
					// The local read covers the whole db_kds table while the request is filtered
					// by company and store, so rows outside that scope are removed by the delete
					// loop.
					var list_local = DALHelp.Selects(Form1.datas_indexlocal, "select *,0 as flag from db_kds with (nolock)");
					var list_dalrinix = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(response["list"].ToString());
					foreach (var item in list_dalrinix)
					{
						var i = list_local.FindIndex(a => a["kds_id"].ToString() == item["kds_id"].ToString());
						if (i > -1)
						{
							list_local[i]["flag"] = 1;
							DALHelp.Update(Form1.datas_indexlocal, item, "db_kds", "kds_id");
						}
						else
						{
							DALHelp.Insert(Form1.datas_indexlocal, item, "db_kds");
						}
					}
					foreach (var item in list_local)
					{
						if (item["flag"].ToString() == "0")
						{
							DALHelp.Delete(Form1.datas_indexlocal, "kds_id", item["kds_id"], "db_kds");
						}
					}
					// Reloads the kds list for the store after the mirror finishes.
					SqlDao.KdsDao.SelectkdsList(Form1.datas_indexlocal, Form1.config.store, false);
				}
				returnModel.code = 0;
				returnModel.msg = "数据下发成功";
			}
			catch (Exception ex)
			{
				Log.WriteSysLog(ex.ToString());
				returnModel.code = -1;
				returnModel.msg = "系统错误，数据下发失败";
			}
			return returnModel;
		}
		/// <summary>
		///  同步客显屏功能授权数据
		/// </summary>
		public static ReturnModel TongbuKdsgoods()
		{
			var returnModel = new ReturnModel();
			try
			{
				var queryDictionary1 = new Dictionary<string, object>();
				queryDictionary1["type"] = "tongbu";
				queryDictionary1["kdsgoods_company"] = Form1.config.company;
				queryDictionary1["kdsgoods_store"] = Form1.config.store;
				var nh = new NetHelper();
				nh.Method = RequestMethod.POST;
				nh.Url = Form1.wklurl + "Api/Admin/Kds.ashx";
				var datas = new Dictionary<string, object>();
				datas["action"] = "KdsgoodsSelect";
				datas["datas_index"] = Form1.datas_index;
				datas["whereObj"] = queryDictionary1;
				datas["sort"] = "order by kdsgoods_id";
				nh.PostData = JsonConvert.SerializeObject(datas);
				string msg = nh.SendRequest();
				if (msg.StartsWith("-1"))
				{
					returnModel.code = -1;
					returnModel.msg = msg;
					return returnModel;
				}
				var response = JsonConvert.DeserializeObject<Dictionary<string, object>>(msg);
				if (response.ContainsKey("list"))
				{
					var list_local = DALHelp.Selects(Form1.datas_indexlocal, "select *,0 as flag from db_kdsgoods with (nolock)");
					var list_dalrinix = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(response["list"].ToString());
					foreach (var item in list_dalrinix)
					{
						var i = list_local.FindIndex(a => a["kdsgoods_id"].ToString() == item["kdsgoods_id"].ToString());
						if (i > -1)
						{
							// As in TongbuPersongoods, matched rows are only flagged; existing
							// rows are never updated by this method.
							list_local[i]["flag"] = 1;
						}
						else
						{
							DALHelp.Insert(Form1.datas_indexlocal, item, "db_kdsgoods");
						}
					}
					foreach (var item in list_local)
					{
						if (item["flag"].ToString() == "0")
						{
							DALHelp.Delete(Form1.datas_indexlocal, "kdsgoods_id", item["kdsgoods_id"], "db_kdsgoods");
						}
					}
					// The three kdsgoods lists are reloaded in turn for the store, as TongbuMethod
					// also does.
					SqlDao.KdsDao.Selectkdsgoods1List(Form1.datas_indexlocal, Form1.config.store, false);
					SqlDao.KdsDao.Selectkdsgoods2List(Form1.datas_indexlocal, Form1.config.store, false);
					SqlDao.KdsDao.Selectkdsgoods3List(Form1.datas_indexlocal, Form1.config.store, false);
				}
				returnModel.code = 0;
				returnModel.msg = "数据下发成功";
			}
			catch (Exception ex)
			{
				Log.WriteSysLog(ex.ToString());
				returnModel.code = -1;
				returnModel.msg = "系统错误，数据下发失败";
			}
			return returnModel;
		}
		/// <summary>
		///  同步客显屏展示人员数据
		/// </summary>
		public static ReturnModel TongbuKdsperson()
		{
			var returnModel = new ReturnModel();
			try
			{
				var queryDictionary1 = new Dictionary<string, object>();
				queryDictionary1["type"] = "tongbu";
				queryDictionary1["kdsperson_company"] = Form1.config.company;
				queryDictionary1["kdsperson_store"] = Form1.config.store;
				var nh = new NetHelper();
				nh.Method = RequestMethod.POST;
				nh.Url = Form1.wklurl + "Api/Admin/Kds.ashx";
				var datas = new Dictionary<string, object>();
				datas["action"] = "KdspersonSelect";
				datas["datas_index"] = Form1.datas_index;
				datas["whereObj"] = queryDictionary1;
				datas["sort"] = "order by kdsperson_id";
				nh.PostData = JsonConvert.SerializeObject(datas);
				string msg = nh.SendRequest();
				if (msg.StartsWith("-1"))
				{
					returnModel.code = -1;
					returnModel.msg = msg;
					return returnModel;
				}
				var response = JsonConvert.DeserializeObject<Dictionary<string, object>>(msg);
				if (response.ContainsKey("list"))
				{
					// Same mirror pattern keyed on kdsperson_id: update matched rows, insert new
					// ones, then delete unflagged ones.
					var list_local = DALHelp.Selects(Form1.datas_indexlocal, "select *,0 as flag from db_kdsperson with (nolock)");
					var list_dalrinix = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(response["list"].ToString());
					foreach (var item in list_dalrinix)
					{
						var i = list_local.FindIndex(a => a["kdsperson_id"].ToString() == item["kdsperson_id"].ToString());
						if (i > -1)
						{
							list_local[i]["flag"] = 1;
							DALHelp.Update(Form1.datas_indexlocal, item, "db_kdsperson", "kdsperson_id");
						}
						else
						{
							DALHelp.Insert(Form1.datas_indexlocal, item, "db_kdsperson");
						}
					}
					foreach (var item in list_local)
					{
						if (item["flag"].ToString() == "0")
						{
							DALHelp.Delete(Form1.datas_indexlocal, "kdsperson_id", item["kdsperson_id"], "db_kdsperson");
						}
					}
					// Reloads the kdsperson list for the store once the table is final.
					SqlDao.KdsDao.SelectkdspersonList(Form1.datas_indexlocal, Form1.config.store, false);
				}
				returnModel.code = 0;
				returnModel.msg = "数据下发成功";
			}
			catch (Exception ex)
			{
				Log.WriteSysLog(ex.ToString());
				returnModel.code = -1;
				returnModel.msg = "系统错误，数据下发失败";
			}
			return returnModel;
		}
		/// <summary>
		///  同步打印数据
		/// </summary>
		public static ReturnModel TongbuPrint()
		{
			var returnModel = new ReturnModel();
			try
			{
				var queryDictionary1 = new Dictionary<string, object>();
				queryDictionary1["type"] = "tongbu";
				queryDictionary1["print_company"] = Form1.config.company;
				queryDictionary1["print_store"] = Form1.config.store;
				var nh = new NetHelper();
				nh.Method = RequestMethod.POST;
				nh.Url = Form1.wklurl + "Api/Admin/Kds.ashx";
				var datas = new Dictionary<string, object>();
				datas["action"] = "PrintSelect";
				datas["datas_index"] = Form1.datas_index;
				datas["whereObj"] = queryDictionary1;
				datas["sort"] = "order by print_id";
				nh.PostData = JsonConvert.SerializeObject(datas);
				string msg = nh.SendRequest();
				if (msg.StartsWith("-1"))
				{
					returnModel.code = -1;
					returnModel.msg = msg;
					return returnModel;
				}
				var response = JsonConvert.DeserializeObject<Dictionary<string, object>>(msg);
				if (response.ContainsKey("list"))
				{
					// Mirrors db_print by print_id; unlike most list methods, no SqlDao list is
					// reloaded afterwards.
					var list_local = DALHelp.Selects(Form1.datas_indexlocal, "select *,0 as flag from db_print with (nolock)");
					var list_dalrinix = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(response["list"].ToString());
					foreach (var item in list_dalrinix)
					{
						var i = list_local.FindIndex(a => a["print_id"].ToString() == item["print_id"].ToString());
						if (i > -1)
						{
							list_local[i]["flag"] = 1;
							DALHelp.Update(Form1.datas_indexlocal, item, "db_print", "print_id");
						}
						else
						{
							DALHelp.Insert(Form1.datas_indexlocal, item, "db_print");
						}
					}
					// Any local print row the service did not return is deleted here, including
					// when the returned list is empty.
					foreach (var item in list_local)
					{
						if (item["flag"].ToString() == "0")
						{
							DALHelp.Delete(Form1.datas_indexlocal, "print_id", item["print_id"], "db_print");
						}
					}
				}
				returnModel.code = 0;
				returnModel.msg = "数据下发成功";
			}
			catch (Exception ex)
			{
				Log.WriteSysLog(ex.ToString());
				returnModel.code = -1;
				returnModel.msg = "系统错误，数据下发失败";
			}
			return returnModel;
		}
		/// <summary>
		///  同步打印明细数据
		/// </summary>
		public static ReturnModel TongbuPrintD()
		{
			var returnModel = new ReturnModel();
			try
			{
				var queryDictionary1 = new Dictionary<string, object>();
				queryDictionary1["type"] = "tongbu";
				queryDictionary1["printd_company"] = Form1.config.company;
				queryDictionary1["printd_store"] = Form1.config.store;
				var nh = new NetHelper();
				nh.Method = RequestMethod.POST;
				nh.Url = Form1.wklurl + "Api/Admin/Kds.ashx";
				var datas = new Dictionary<string, object>();
				datas["action"] = "PrintDSelect";
				datas["datas_index"] = Form1.datas_index;
				datas["whereObj"] = queryDictionary1;
				datas["sort"] = "order by printd_id";
				nh.PostData = JsonConvert.SerializeObject(datas);
				string msg = nh.SendRequest();
				if (msg.StartsWith("-1"))
				{
					returnModel.code = -1;
					returnModel.msg = msg;
					return returnModel;
				}
				var response = JsonConvert.DeserializeObject<Dictionary<string, object>>(msg);
				if (response.ContainsKey("list"))
				{
					// Mirrors db_printd by printd_id with update, insert and delete, and reloads
					// no cached list afterwards.
					var list_local = DALHelp.Selects(Form1.datas_indexlocal, "select *,0 as flag from db_printd with (nolock)");
					var list_dalrinix = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(response["list"].ToString());
					foreach (var item in list_dalrinix)
					{
						var i = list_local.FindIndex(a => a["printd_id"].ToString() == item["printd_id"].ToString());
						if (i > -1)
						{
							list_local[i]["flag"] = 1;
							DALHelp.Update(Form1.datas_indexlocal, item, "db_printd", "printd_id");
						}
						else
						{
							DALHelp.Insert(Form1.datas_indexlocal, item, "db_printd");
						}
					}
					foreach (var item in list_local)
					{
						if (item["flag"].ToString() == "0")
						{
							DALHelp.Delete(Form1.datas_indexlocal, "printd_id", item["printd_id"], "db_printd");
						}
					}
				}
				returnModel.code = 0;
				returnModel.msg = "数据下发成功";
			}
			catch (Exception ex)
			{
				Log.WriteSysLog(ex.ToString());
				returnModel.code = -1;
				returnModel.msg = "系统错误，数据下发失败";
			}
			return returnModel;
		}
		/// <summary>
		/// Mirrors the local db_pditem table from the service's PditemSelect list, scoped by
		/// company and store, with update, insert and delete by pditem_id and no reload afterwards.
		/// </summary>
		public static ReturnModel TongbuPditem()
		{
			var returnModel = new ReturnModel();
			try
			{
				var queryDictionary1 = new Dictionary<string, object>();
				queryDictionary1["type"] = "tongbu";
				queryDictionary1["pditem_company"] = Form1.config.company;
				queryDictionary1["pditem_store"] = Form1.config.store;
				var nh = new NetHelper();
				nh.Method = RequestMethod.POST;
				nh.Url = Form1.wklurl + "Api/Admin/Kds.ashx";
				var datas = new Dictionary<string, object>();
				datas["action"] = "PditemSelect";
				datas["datas_index"] = Form1.datas_index;
				datas["whereObj"] = queryDictionary1;
				datas["sort"] = "order by pditem_id";
				nh.PostData = JsonConvert.SerializeObject(datas);
				string msg = nh.SendRequest();
				if (msg.StartsWith("-1"))
				{
					returnModel.code = -1;
					returnModel.msg = msg;
					return returnModel;
				}
				var response = JsonConvert.DeserializeObject<Dictionary<string, object>>(msg);
				if (response.ContainsKey("list"))
				{
					var list_local = DALHelp.Selects(Form1.datas_indexlocal, "select *,0 as flag from db_pditem with (nolock)");
					var list_dalrinix = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(response["list"].ToString());
					foreach (var item in list_dalrinix)
					{
						// The string form of pditem_id is the match key; a remote row without that
						// key throws and returns code -1, possibly after some rows were already
						// written.
						var i = list_local.FindIndex(a => a["pditem_id"].ToString() == item["pditem_id"].ToString());
						if (i > -1)
						{
							list_local[i]["flag"] = 1;
							DALHelp.Update(Form1.datas_indexlocal, item, "db_pditem", "pditem_id");
						}
						else
						{
							DALHelp.Insert(Form1.datas_indexlocal, item, "db_pditem");
						}
					}
					foreach (var item in list_local)
					{
						if (item["flag"].ToString() == "0")
						{
							DALHelp.Delete(Form1.datas_indexlocal, "pditem_id", item["pditem_id"], "db_pditem");
						}
					}
				}
				returnModel.code = 0;
				returnModel.msg = "数据下发成功";
			}
			catch (Exception ex)
			{
				Log.WriteSysLog(ex.ToString());
				returnModel.code = -1;
				returnModel.msg = "系统错误，数据下发失败";
			}
			return returnModel;
		}
		/// <summary>
		///  同步商品数据
		/// </summary>
		public static ReturnModel TongbuGoods()
		{
			var returnModel = new ReturnModel();
			try
			{
				var queryDictionary1 = new Dictionary<string, object>();
				queryDictionary1["type"] = "tongbu";
				queryDictionary1["goods_company"] = Form1.config.company;
				queryDictionary1["goods_store"] = Form1.config.store;
				// goods_type is sent as a fixed value of 1, narrowing what the service returns;
				// local goods rows of any other type are then deleted by the flag loop.
				queryDictionary1["goods_type"] = 1;
				var nh = new NetHelper();
				nh.Method = RequestMethod.POST;
				nh.Url = Form1.wklurl + "Api/Admin/Base.ashx";
				var datas = new Dictionary<string, object>();
				datas["action"] = "GoodsSelect";
				datas["datas_index"] = Form1.datas_index;
				datas["whereObj"] = queryDictionary1;
				datas["sort"] = "order by goods_id";
				nh.PostData = JsonConvert.SerializeObject(datas);
				string msg = nh.SendRequest();
				if (msg.StartsWith("-1"))
				{
					returnModel.code = -1;
					returnModel.msg = msg;
					return returnModel;
				}
				var response = JsonConvert.DeserializeObject<Dictionary<string, object>>(msg);
				if (response.ContainsKey("list"))
				{
					// The request goes to Base.ashx rather than Kds.ashx, but the local handling
					// is the same flag-based mirror.
					var list_local = DALHelp.Selects(Form1.datas_indexlocal, "select *,0 as flag from db_goods with (nolock)");
					var list_dalrinix = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(response["list"].ToString());
					foreach (var item in list_dalrinix)
					{
						var i = list_local.FindIndex(a => a["goods_id"].ToString() == item["goods_id"].ToString());
						if (i > -1)
						{
							list_local[i]["flag"] = 1;
							DALHelp.Update(Form1.datas_indexlocal, item, "db_goods", "goods_id");
						}
						else
						{
							DALHelp.Insert(Form1.datas_indexlocal, item, "db_goods");
						}
					}
					foreach (var item in list_local)
					{
						if (item["flag"].ToString() == "0")
						{
							DALHelp.Delete(Form1.datas_indexlocal, "goods_id", item["goods_id"], "db_goods");
						}
					}
					// Reloads the goods list for the store after the table matches the service.
					SqlDao.KdsDao.SelectgoodsList(Form1.datas_indexlocal, Form1.config.store, false);
				}
				returnModel.code = 0;
				returnModel.msg = "数据下发成功";
			}
			catch (Exception ex)
			{
				Log.WriteSysLog(ex.ToString());
				returnModel.code = -1;
				returnModel.msg = "系统错误，数据下发失败";
			}
			return returnModel;
		}
		/// <summary>
		///  同步商品分类数据
		/// </summary>
		public static ReturnModel TongbuGoodscate()
		{
			var returnModel = new ReturnModel();
			try
			{
				var queryDictionary1 = new Dictionary<string, object>();
				queryDictionary1["type"] = "tongbu";
				queryDictionary1["goodscate_company"] = Form1.config.company;
				queryDictionary1["goodscate_store"] = Form1.config.store;
				// goodscate_type is sent as a fixed value of 1, the same kind of narrowing as
				// goods_type in TongbuGoods.
				queryDictionary1["goodscate_type"] = 1;
				var nh = new NetHelper();
				nh.Method = RequestMethod.POST;
				nh.Url = Form1.wklurl + "Api/Admin/Base.ashx";
				var datas = new Dictionary<string, object>();
				datas["action"] = "GoodsCateSelect";
				datas["datas_index"] = Form1.datas_index;
				datas["whereObj"] = queryDictionary1;
				datas["sort"] = "order by goodscate_id";
				nh.PostData = JsonConvert.SerializeObject(datas);
				string msg = nh.SendRequest();
				if (msg.StartsWith("-1"))
				{
					returnModel.code = -1;
					returnModel.msg = msg;
					return returnModel;
				}
				var response = JsonConvert.DeserializeObject<Dictionary<string, object>>(msg);
				if (response.ContainsKey("list"))
				{
					var list_local = DALHelp.Selects(Form1.datas_indexlocal, "select *,0 as flag from db_goodscate with (nolock)");
					var list_dalrinix = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(response["list"].ToString());
					foreach (var item in list_dalrinix)
					{
						var i = list_local.FindIndex(a => a["goodscate_id"].ToString() == item["goodscate_id"].ToString());
						if (i > -1)
						{
							list_local[i]["flag"] = 1;
							DALHelp.Update(Form1.datas_indexlocal, item, "db_goodscate", "goodscate_id");
						}
						else
						{
							DALHelp.Insert(Form1.datas_indexlocal, item, "db_goodscate");
						}
					}
					foreach (var item in list_local)
					{
						if (item["flag"].ToString() == "0")
						{
							DALHelp.Delete(Form1.datas_indexlocal, "goodscate_id", item["goodscate_id"], "db_goodscate");
						}
					}
					// Reloads the goods category list for the store after the mirror.
					SqlDao.KdsDao.SelectgoodscateList(Form1.datas_indexlocal, Form1.config.store, false);
				}
				returnModel.code = 0;
				returnModel.msg = "数据下发成功";
			}
			catch (Exception ex)
			{
				Log.WriteSysLog(ex.ToString());
				returnModel.code = -1;
				returnModel.msg = "系统错误，数据下发失败";
			}
			return returnModel;
		}
		/// <summary>
		///  同步料理做法数据
		/// </summary>
		public static ReturnModel TongbuMethod()
		{
			var returnModel = new ReturnModel();
			try
			{
				var queryDictionary1 = new Dictionary<string, object>();
				queryDictionary1["type"] = "tongbu";
				queryDictionary1["method_company"] = Form1.config.company;
				queryDictionary1["method_store"] = Form1.config.store;
				var nh = new NetHelper();
				nh.Method = RequestMethod.POST;
				nh.Url = Form1.wklurl + "Api/Admin/Base.ashx";
				var datas = new Dictionary<string, object>();
				datas["action"] = "MethodSelect";
				datas["datas_index"] = Form1.datas_index;
				datas["whereObj"] = queryDictionary1;
				datas["sort"] = "order by method_id";
				nh.PostData = JsonConvert.SerializeObject(datas);
				string msg = nh.SendRequest();
				if (msg.StartsWith("-1"))
				{
					returnModel.code = -1;
					returnModel.msg = msg;
					return returnModel;
				}
				var response = JsonConvert.DeserializeObject<Dictionary<string, object>>(msg);
				if (response.ContainsKey("list"))
				{
					var list_local = DALHelp.Selects(Form1.datas_indexlocal, "select *,0 as flag from db_method with (nolock)");
					var list_dalrinix = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(response["list"].ToString());
					foreach (var item in list_dalrinix)
					{
						var i = list_local.FindIndex(a => a["method_id"].ToString() == item["method_id"].ToString());
						if (i > -1)
						{
							list_local[i]["flag"] = 1;
							DALHelp.Update(Form1.datas_indexlocal, item, "db_method", "method_id");
						}
						else
						{
							DALHelp.Insert(Form1.datas_indexlocal, item, "db_method");
						}
					}
					foreach (var item in list_local)
					{
						if (item["flag"].ToString() == "0")
						{
							DALHelp.Delete(Form1.datas_indexlocal, "method_id", item["method_id"], "db_method");
						}
					}
					// After method rows change, the three kdsgoods lists and the three persongoods
					// lists are reloaded, and no method list is reloaded here.
					SqlDao.KdsDao.Selectkdsgoods1List(Form1.datas_indexlocal, Form1.config.store, false);
					SqlDao.KdsDao.Selectkdsgoods2List(Form1.datas_indexlocal, Form1.config.store, false);
					SqlDao.KdsDao.Selectkdsgoods3List(Form1.datas_indexlocal, Form1.config.store, false);
					SqlDao.KdsDao.Selectpersongoods1List(Form1.datas_indexlocal, Form1.config.store, false);
					SqlDao.KdsDao.Selectpersongoods2List(Form1.datas_indexlocal, Form1.config.store, false);
					SqlDao.KdsDao.Selectpersongoods3List(Form1.datas_indexlocal, Form1.config.store, false);
				}
				returnModel.code = 0;
				returnModel.msg = "数据下发成功";
			}
			catch (Exception ex)
			{
				Log.WriteSysLog(ex.ToString());
				returnModel.code = -1;
				returnModel.msg = "系统错误，数据下发失败";
			}
			return returnModel;
		}
		/// <summary>
		///  同步区域数据
		/// </summary>
		public static ReturnModel TongbuArea()
		{
			var returnModel = new ReturnModel();
			try
			{
				var queryDictionary1 = new Dictionary<string, object>();
				// Area rows are filtered by company and store; the order of keys in whereObj does
				// not affect the request, since the service receives them as a JSON object.
				queryDictionary1["area_company"] = Form1.config.company;
				queryDictionary1["area_store"] = Form1.config.store;
				queryDictionary1["type"] = "tongbu";
				var nh = new NetHelper();
				nh.Method = RequestMethod.POST;
				nh.Url = Form1.wklurl + "Api/Admin/Base.ashx";
				var datas = new Dictionary<string, object>();
				datas["action"] = "AreaSelect";
				datas["datas_index"] = Form1.datas_index;
				datas["whereObj"] = queryDictionary1;
				datas["sort"] = "order by area_id";
				nh.PostData = JsonConvert.SerializeObject(datas);
				string msg = nh.SendRequest();
				if (msg.StartsWith("-1"))
				{
					returnModel.code = -1;
					returnModel.msg = msg;
					return returnModel;
				}
				var response = JsonConvert.DeserializeObject<Dictionary<string, object>>(msg);
				if (response.ContainsKey("list"))
				{
					// The local area table is mirrored by area_id; no cached list is reloaded
					// afterwards.
					var list_local = DALHelp.Selects(Form1.datas_indexlocal, "select *,0 as flag from db_area with (nolock)");
					var list_dalrinix = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(response["list"].ToString());
					foreach (var item in list_dalrinix)
					{
						var i = list_local.FindIndex(a => a["area_id"].ToString() == item["area_id"].ToString());
						if (i > -1)
						{
							list_local[i]["flag"] = 1;
							DALHelp.Update(Form1.datas_indexlocal, item, "db_area", "area_id");
						}
						else
						{
							DALHelp.Insert(Form1.datas_indexlocal, item, "db_area");
						}
					}
					foreach (var item in list_local)
					{
						if (item["flag"].ToString() == "0")
						{
							DALHelp.Delete(Form1.datas_indexlocal, "area_id", item["area_id"], "db_area");
						}
					}
				}
				returnModel.code = 0;
				returnModel.msg = "数据下发成功";
			}
			catch (Exception ex)
			{
				Log.WriteSysLog(ex.ToString());
				returnModel.code = -1;
				returnModel.msg = "系统错误，数据下发失败";
			}
			return returnModel;
		}
		/// <summary>
		///  同步区域分类数据
		/// </summary>
		public static ReturnModel TongbuAreaCate()
		{
			var returnModel = new ReturnModel();
			try
			{
				// Same filter shape as TongbuArea, on areacate fields, posted to Base.ashx.
				var queryDictionary1 = new Dictionary<string, object>();
				queryDictionary1["areacate_company"] = Form1.config.company;
				queryDictionary1["areacate_store"] = Form1.config.store;
				queryDictionary1["type"] = "tongbu";
				var nh = new NetHelper();
				nh.Method = RequestMethod.POST;
				nh.Url = Form1.wklurl + "Api/Admin/Base.ashx";
				var datas = new Dictionary<string, object>();
				datas["action"] = "AreaCateSelect";
				datas["datas_index"] = Form1.datas_index;
				datas["whereObj"] = queryDictionary1;
				datas["sort"] = "order by areacate_id";
				nh.PostData = JsonConvert.SerializeObject(datas);
				string msg = nh.SendRequest();
				if (msg.StartsWith("-1"))
				{
					returnModel.code = -1;
					returnModel.msg = msg;
					return returnModel;
				}
				var response = JsonConvert.DeserializeObject<Dictionary<string, object>>(msg);
				if (response.ContainsKey("list"))
				{
					var list_local = DALHelp.Selects(Form1.datas_indexlocal, "select *,0 as flag from db_areacate with (nolock)");
					var list_dalrinix = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(response["list"].ToString());
					foreach (var item in list_dalrinix)
					{
						var i = list_local.FindIndex(a => a["areacate_id"].ToString() == item["areacate_id"].ToString());
						if (i > -1)
						{
							list_local[i]["flag"] = 1;
							DALHelp.Update(Form1.datas_indexlocal, item, "db_areacate", "areacate_id");
						}
						else
						{
							DALHelp.Insert(Form1.datas_indexlocal, item, "db_areacate");
						}
					}
					// Deletes local area categories the service did not return, which clears the
					// table when the returned list is empty.
					foreach (var item in list_local)
					{
						if (item["flag"].ToString() == "0")
						{
							DALHelp.Delete(Form1.datas_indexlocal, "areacate_id", item["areacate_id"], "db_areacate");
						}
					}
				}
				returnModel.code = 0;
				returnModel.msg = "数据下发成功";
			}
			catch (Exception ex)
			{
				Log.WriteSysLog(ex.ToString());
				returnModel.code = -1;
				returnModel.msg = "系统错误，数据下发失败";
			}
			return returnModel;
		}
	}
}
