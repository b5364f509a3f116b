/*
 * Static business methods for four catalogue tables (db_wupincate, db_wupin, db_housecate,
 * db_house) and for db_wupinorder stock records, which put a quantity of a wupin into a house for
 * a member and later take from it. Each entity has a Where builder that turns a filter dictionary
 * into parameterized WHERE text. The Select and Page methods pass that text, with a table/join
 * string and a column list, to DALHelp.SelectBy or PageHelp. Writes run through DALHelp or a
 * TSHelper transaction that is committed or rolled back, and only after the write succeeds is an
 * entry logged through LoginBLL.RiziInsert. A withdrawal links to its deposit through
 * wupinorder_idinto and adds its quantity to the deposit's wupinorder_numberback, which cancelling
 * reverses; deposits and withdrawals can also trigger an SMS rendered by GetWupinSms.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Timers;

using System.Data;

using CyriFen;

namespace BLL
{
	/// <summary>
	/// Public methods report through ReturnModel or PageModel: code 0 on success and -1 on a
	/// handled failure, with msg holding user-facing text. A failed CheckUserAuthorization result
	/// is returned to the caller as it came back. Most methods that take a sessionid skip
	/// authorization and logging when it is empty; the One and cate Updates methods authorize
	/// unconditionally.
	/// </summary>
	public class WupinBLL
	{
		
		/// <summary>
		/// Returns true only for a non-null value whose text starts with a letter or underscore and
		/// continues with letters, digits, underscores or dots. For example, "wupin_code" and
		/// "db_wupin.wupin_code" pass, while "a b" and "x=1" fail. The Where builders call it
		/// before pasting a caller-chosen keyfield into SQL text as a column name.
		/// </summary>
		private static bool IsSafeField(object field)
		{
			return field != null && Regex.IsMatch(field.ToString(), "^[A-Za-z_][A-Za-z0-9_.]*$");
		}
		
		#region wupincate
		
		/// <summary>
		/// Builds the category filter. Each non-empty key appends one " and ..." fragment plus its
		/// matching parameter, so the SQL text and the para list grow in step. A key that is
		/// absent, or whose ToString() is empty, adds nothing. An empty dictionary yields an empty
		/// where string and no parameters.
		/// </summary>
		public static WhereModel WupinCateWhere(Dictionary<string, object> whereObj)
		{
			WhereModel wm = new WhereModel();
			StringBuilder where = new StringBuilder();
			
			if(whereObj.ContainsKey("wupincate_company") && whereObj["wupincate_company"].ToString() != "")
			{
				where.Append(" and wupincate_company=@wupincate_company");
				wm.para.Add(DBHelper.CreateParameter("wupincate_company", DbType.Int32, whereObj["wupincate_company"]));
			}
			// The store filter also keeps rows whose store is -1, so store 7 returns rows of store
			// 7 plus all -1 rows. WupinInsert and HouseInsert give -1 as the default store.
			if(whereObj.ContainsKey("wupincate_store") && whereObj["wupincate_store"].ToString() != "")
			{
				where.Append(" and (wupincate_store=@wupincate_store or wupincate_store=-1)");
				wm.para.Add(DBHelper.CreateParameter("wupincate_store", DbType.Int32, whereObj["wupincate_store"]));
			}
			if(whereObj.ContainsKey("wupincate_parent") && whereObj["wupincate_parent"].ToString() != "")
			{
				where.Append(" and wupincate_parent=@wupincate_parent");
				wm.para.Add(DBHelper.CreateParameter("wupincate_parent", DbType.Int32, whereObj["wupincate_parent"]));
			}
			// Only the value "1" has an effect. It adds wupincate_parent>0, so rows with a parent
			// of 0 or less drop out; any other non-empty value adds no condition.
			if(whereObj.ContainsKey("wupincate_istop") && whereObj["wupincate_istop"].ToString() != "")
			{
				if(whereObj["wupincate_istop"].ToString() == "1")
				{
					where.Append(" and wupincate_parent>0");
				}
			}
			if(whereObj.ContainsKey("wupincate_isok") && whereObj["wupincate_isok"].ToString() != "")
			{
				where.Append(" and wupincate_isok=@wupincate_isok");
				wm.para.Add(DBHelper.CreateParameter("wupincate_isok", DbType.Int16, whereObj["wupincate_isok"]));
			}
			// A keyword requires a keyfield entry, which is read with the indexer, so a missing
			// key throws. For keyfield wupincate_name the match is containment via charindex. Any
			// other keyfield that passes IsSafeField is matched by exact equality. A keyfield that
			// fails the check adds no condition, yet the keyword parameter is still added.
			if(whereObj.ContainsKey("keyword") && whereObj["keyword"].ToString() != "")
			{
				if(whereObj["keyfield"].ToString() == "wupincate_name"){
					where.Append(" and charindex(@keyword," + whereObj["keyfield"] + ")>0");
				}else if(IsSafeField(whereObj["keyfield"])){
					where.Append(" and " + whereObj["keyfield"] + "=@keyword");
				}
				
				wm.para.Add(DBHelper.CreateParameter("keyword", DbType.String, whereObj["keyword"]));
			}
			// Every fragment starts with " and", so when anything was appended, the first four
			// characters are swapped for "where". For example, " and a=@a and b=@b" becomes "where
			// a=@a and b=@b". With nothing appended, the string stays empty and callers pass it on
			// as no filter.
			if(where.Length > 5)
			{
				where.Remove(0, 4);
				where.Insert(0, "where");
			}
			
			wm.where = where.ToString();
			return wm;
		}
		/// <summary>
		/// Returns all matching categories, without paging, in rem.list, each joined to its store
		/// for store_name. When sessionid is non-empty, an authorization failure is returned as is;
		/// with an empty sessionid the query runs without a check. orderStr goes to
		/// DALHelp.SelectBy unchanged.
		/// </summary>
		public static ReturnModel WupinCateSelect(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid)
		{
			ReturnModel rem = new ReturnModel();
			if(sessionid != "")
			{
				BLLBase bllbase = new BLLBase(datas_index);
				rem = bllbase.CheckUserAuthorization(sessionid);
				Dictionary<string, object> loginInfo = bllbase.loginInfo;
				if(rem.code != 0)
				{
					return rem;
				}
			}
			
			WhereModel wm = WupinCateWhere(whereObj);
			string tabler = "db_wupincate with (nolock) left join db_store with (nolock) on store_id=wupincate_store";
			string fileds = "wupincate_id,wupincate_company,wupincate_store,wupincate_name,wupincate_code,wupincate_parent,wupincate_path,wupincate_depth,wupincate_order,wupincate_isok,wupincate_pinyin,store_name";
			
			// wm.where and wm.para come from the same builder call, so every @name in the text has
			// its parameter in the array.
			rem.list = DALHelp.SelectBy(datas_index, wm.where, tabler, fileds, orderStr, wm.para.ToArray());
			rem.code = 0;
			rem.msg = "";
			return rem;
		}
		/// <summary>
		/// Unlike WupinCateSelect, this always runs CheckUserAuthorization, so an empty sessionid
		/// goes through that check too. On success rem keeps the code and msg from the check and
		/// gains the full row in rem.data.
		/// </summary>
		public static ReturnModel WupinCateOne(int datas_index, int wupincate_id, string sessionid)
		{
			BLLBase bllbase = new BLLBase(datas_index); 
			ReturnModel rem = bllbase.CheckUserAuthorization(sessionid);
			Dictionary<string, object> loginInfo=bllbase.loginInfo;
			if(rem.code!=0){return rem;}
			
			rem.data = BLLHelp.SelectKey(datas_index, "wupincate_id", wupincate_id, "db_wupincate with (nolock)", "*");

			return rem;
		}
		/// <summary>
		/// Inserts info exactly as given through DALHelp.Insert, with no defaults, no
		/// duplicate-name check and no TSHelper transaction. When logging runs, info must contain
		/// wupincate_company and wupincate_name, and loginInfo must contain login_id and
		/// login_store1.
		/// </summary>
		public static ReturnModel WupinCateInsert(int datas_index, Dictionary<string, object> info, string sessionid)
		{
			ReturnModel rem = new ReturnModel();
			Dictionary<string, object> loginInfo = new Dictionary<string, object>();
			if(sessionid != "")
			{
				BLLBase bllbase = new BLLBase(datas_index);
				rem = bllbase.CheckUserAuthorization(sessionid);
				loginInfo = bllbase.loginInfo;
				if(rem.code != 0){return rem;}
			}
			

			// Any exception from the insert or the log call is written to the system log and
			// reported as code -1 with a generic error message.
			try{
				DALHelp.Insert(datas_index, info, "db_wupincate");
				
				rem.code = 0;
				rem.msg = "操作成功";
				// Logging needs a session and a populated loginInfo. With an empty sessionid,
				// loginInfo stays the empty dictionary created above, so nothing is logged.
				if(sessionid != "" && loginInfo.Count > 0)
				{
					LoginBLL.RiziInsert(datas_index, 1, info["wupincate_company"].ToString(), loginInfo["login_id"].ToString(), "添加酒品分类 " + info["wupincate_name"].ToString(), "酒品分类", loginInfo["login_store1"].ToString());
				}	
				return rem;
			}catch(Exception ex){
				Log.WriteSysLog(ex.ToString());
				rem.code = -1;
				rem.msg = "系统错误";
				return rem;
			}
		}
		/// <summary>
		/// Removes a category together with every category whose path contains it, in one
		/// transaction. The name and company are read first so the log entry can still name the
		/// deleted row.
		/// </summary>
		public static ReturnModel WupinCateDelete(int datas_index, string wupincate_id, string sessionid)
		{
			ReturnModel rem = new ReturnModel();
			Dictionary<string, object> loginInfo = new Dictionary<string, object>();
			if(sessionid != "")
			{
				BLLBase bllbase = new BLLBase(datas_index);
				rem = bllbase.CheckUserAuthorization(sessionid);
				loginInfo = bllbase.loginInfo;
				if(rem.code != 0){return rem;}
			}
			
			// This read happens before the transaction opens, with nolock. If it returns no
			// fields, the later dic.Count check skips logging.
			Dictionary<string, object> dic = DALHelp.SelectKey(datas_index, "wupincate_id", wupincate_id, "db_wupincate with (nolock)", "wupincate_name,wupincate_company");
			TSHelper ts = new TSHelper(datas_index);
			try{
				// Paths are comma-delimited and wrapped at both ends, so for id 5 the search text
				// is ",5,". It matches ",1,5," or ",1,5,9," but not ",15,". The key delete that
				// follows removes the row itself whether or not its own path lists its id.
				ts.ExecuteNonQuery("delete from db_wupincate where charindex(@wupincate_path, wupincate_path)>0", DBHelper.CreateParameter("wupincate_path", DbType.String, "," + wupincate_id + ","));
				// Items whose first category is the deleted id lose both category ids. The next
				// statement clears only the second id on items that referenced the category there,
				// leaving their first id unchanged.
				ts.ExecuteNonQuery("update db_wupin set wupin_cate1=0,wupin_cate2=0 where wupin_cate1=@wupin_cate1", DBHelper.CreateParameter("wupin_cate1", DbType.Int32, wupincate_id));
				ts.ExecuteNonQuery("update db_wupin set wupin_cate2=0 where wupin_cate2=@wupin_cate2", DBHelper.CreateParameter("wupin_cate2", DbType.Int32, wupincate_id));
				ts.Delete("wupincate_id", wupincate_id , "db_wupincate");
				
				
				
				// All four statements become permanent together here. An exception before this
				// point rolls them all back in the catch.
				ts.TSCommit();
				rem.code = 0;
				rem.msg = "操作成功";
				if(sessionid != "" && loginInfo.Count > 0 && dic.Count > 0)
				{
					LoginBLL.RiziInsert(datas_index, 1, dic["wupincate_company"].ToString(), loginInfo["login_id"].ToString(), "删除酒品分类 " + dic["wupincate_name"].ToString(), "酒品分类", loginInfo["login_store1"].ToString());
				}
				return rem;
			}catch(Exception ex){
				Log.WriteSysLog(ex.ToString());
				ts.TSRollback();
				rem.code = -1;
				rem.msg = "系统错误";
				return rem;
			}
		}
		/// <summary>
		/// Updates the row keyed by info["wupincate_id"] with the other keys of info, through
		/// DALHelp.Update and without a transaction. The log names the new wupincate_name when info
		/// carries one, otherwise the name stored before the update.
		/// </summary>
		public static ReturnModel WupinCateUpdate(int datas_index, Dictionary<string, object> info, string sessionid)
		{
			ReturnModel rem = new ReturnModel();
			Dictionary<string, object> loginInfo = new Dictionary<string, object>();
			if(sessionid != "")
			{
				BLLBase bllbase = new BLLBase(datas_index);
				rem = bllbase.CheckUserAuthorization(sessionid);
				loginInfo = bllbase.loginInfo;
				if(rem.code != 0){return rem;}
			}
			
			// Read before the update so the logged company and the fallback name come from the
			// stored row. info must contain wupincate_id or the indexer throws.
			Dictionary<string, object> dic = DALHelp.SelectKey(datas_index, "wupincate_id", info["wupincate_id"].ToString(), "db_wupincate with (nolock)", "wupincate_name,wupincate_company");
			try{
				DALHelp.Update(datas_index, info, "db_wupincate", "wupincate_id");
				
				rem.code = 0;
				rem.msg = "操作成功";
				
				if(sessionid != "" && loginInfo.Count > 0 && dic.Count > 0)
				{
					LoginBLL.RiziInsert(datas_index, 1, dic["wupincate_company"].ToString(), loginInfo["login_id"].ToString(), "修改酒品分类 " + (info.ContainsKey("wupincate_name") ? info["wupincate_name"] : dic["wupincate_name"]).ToString(), "酒品分类", loginInfo["login_store1"].ToString());
				}
				
				return rem;
			}catch(Exception ex){
				Log.WriteSysLog(ex.ToString());
				
				rem.code = -1;
				rem.msg = "系统错误";
				return rem;
			}
		}
		/// <summary>
		/// Batch update that always runs CheckUserAuthorization, so an empty sessionid does not
		/// skip it. list needs at least one item, because list[0] supplies the name that the log
		/// entry pairs with the list count.
		/// </summary>
		public static ReturnModel WupinCateUpdates(int datas_index, List<Dictionary<string, object>> list, string sessionid)
		{
			BLLBase bllbase = new BLLBase ( datas_index );
			ReturnModel rem = bllbase.CheckUserAuthorization (sessionid);
			Dictionary<string, object> loginInfo=bllbase.loginInfo;
			if (rem.code != 0) { return rem; }
			
			Dictionary<string, object> dic = DALHelp.SelectKey(datas_index, "wupincate_id", list[0]["wupincate_id"].ToString(), "db_wupincate with (nolock)", "wupincate_name,wupincate_company");
			
			// Success depends only on DALHelp.Updates returning a positive number. Zero or less
			// gives code -1 with a failure message and no log entry.
			if(DALHelp.Updates(datas_index, list , "db_wupincate", "wupincate_id")>0){
				rem.code = 0;
				rem.msg = "操作成功";
				
				if(loginInfo.Count > 0 && dic.Count > 0)
				{
					LoginBLL.RiziInsert(datas_index, 1, dic["wupincate_company"].ToString(), loginInfo["login_id"].ToString(), "批量修改酒品分类 " + dic["wupincate_name"].ToString() + "等" + list.Count + "个", "酒品分类", loginInfo["login_store1"].ToString());
				}
			}	
			else
			{
				rem.code = -1;
				rem.msg = "操作失败";
			}
			return rem;
		}
		
		#endregion
		#region wupin
		
		/// <summary>
		/// Same construction and " and"-to-"where" rewrite as WupinCateWhere, for items, with extra
		/// category filters.
		/// </summary>
		public static WhereModel WupinWhere(Dictionary<string, object> whereObj)
		{
			WhereModel wm = new WhereModel();
			StringBuilder where = new StringBuilder();
			
			if(whereObj.ContainsKey("wupin_company") && whereObj["wupin_company"].ToString() != "")
			{
				where.Append(" and wupin_company=@wupin_company");
				wm.para.Add(DBHelper.CreateParameter("wupin_company", DbType.Int32, whereObj["wupin_company"]));
			}
			if(whereObj.ContainsKey("wupin_store") && whereObj["wupin_store"].ToString() != "")
			{
				where.Append(" and (wupin_store=@wupin_store or wupin_store=-1)");
				wm.para.Add(DBHelper.CreateParameter("wupin_store", DbType.Int32, whereObj["wupin_store"]));
			}
			// wupin_cate matches anywhere in the item's category path. For cate 3 the parameter is
			// ",3,", so paths ",1,3," and ",3,8," qualify. cate1 and cate2 below compare the two
			// stored category ids exactly. The column is written as db_wupin.wupin_catepath, so
			// the FROM text must name db_wupin without an alias, which both callers do.
			if(whereObj.ContainsKey("wupin_cate") && whereObj["wupin_cate"].ToString() != "")
			{
				where.Append(" and charindex(@wupin_catepath, db_wupin.wupin_catepath)>0");
				wm.para.Add(DBHelper.CreateParameter("wupin_catepath", DbType.String, "," + whereObj["wupin_cate"].ToString() + ","));
			}
			if(whereObj.ContainsKey("wupin_cate1") && whereObj["wupin_cate1"].ToString() != "")
			{
				where.Append(" and wupin_cate1=@wupin_cate1");
				wm.para.Add(DBHelper.CreateParameter("wupin_cate1", DbType.Int32, whereObj["wupin_cate1"]));
			}
			if(whereObj.ContainsKey("wupin_cate2") && whereObj["wupin_cate2"].ToString() != "")
			{
				where.Append(" and wupin_cate2=@wupin_cate2");
				wm.para.Add(DBHelper.CreateParameter("wupin_cate2", DbType.Int32, whereObj["wupin_cate2"]));
			}
			if(whereObj.ContainsKey("wupin_isok") && whereObj["wupin_isok"].ToString() != "")
			{
				where.Append(" and wupin_isok=@wupin_isok");
				wm.para.Add(DBHelper.CreateParameter("wupin_isok", DbType.Int16, whereObj["wupin_isok"]));
			}
			if(whereObj.ContainsKey("keyword") && whereObj["keyword"].ToString() != "")
			{
				// nameorpinyin matches the keyword inside either the name or the pinyin column,
				// and wupin_name matches inside the name only. Any other keyfield follows the
				// IsSafeField equality rule used for categories.
				if(whereObj["keyfield"].ToString() == "nameorpinyin"){
					where.Append(" and (charindex(@keyword,wupin_name)>0 or charindex(@keyword,wupin_pinyin)>0)");
				}else if(whereObj["keyfield"].ToString() == "wupin_name"){
					where.Append(" and charindex(@keyword,wupin_name)>0");
				}else if(IsSafeField(whereObj["keyfield"])){
					where.Append(" and " + whereObj["keyfield"] + "=@keyword");
				}
				
				wm.para.Add(DBHelper.CreateParameter("keyword", DbType.String, whereObj["keyword"]));
			}
			if(where.Length > 5)
			{
				where.Remove(0, 4);
				where.Insert(0, "where");
			}
			
			wm.where = where.ToString();
			return wm;
		}
		/// <summary>
		/// Paged item list. page and limit go into PageHelp.PageIndex and PageSize, and
		/// PageSelectBy fills rows, RecordCount and SumInfo. Those are copied into the PageModel
		/// together with the PageIndex read back after the query.
		/// </summary>
		public static PageModel WupinPage(int datas_index, int page, int limit, Dictionary<string, object> whereObj, string orderStr, string sessionid)
		{
			PageModel pm = new PageModel();
			ReturnModel rem = new ReturnModel();
			if(sessionid != "")
			{
				BLLBase bllbase = new BLLBase(datas_index);
				rem = bllbase.CheckUserAuthorization(sessionid);
				Dictionary<string, object> loginInfo = bllbase.loginInfo;
				if(rem.code != 0)
				{
					pm.code = rem.code;
					pm.msg = rem.msg;
					return pm;
				}
			}

			// Filters are built once and reused whether or not abiaotype narrows the query,
			// because WupinWhere only names db_wupin columns for its fixed filters.
			WhereModel wm = WupinWhere(whereObj);
			string tabler = "db_wupin with (nolock) left join db_store with (nolock) on store_id=wupin_store left join db_wupincate as db_wupincate1 with (nolock) on db_wupincate1.wupincate_id=wupin_cate1 left join db_wupincate as db_wupincate2 with (nolock) on db_wupincate2.wupincate_id=wupin_cate2";
			string fileds = "wupin_id, wupin_company,wupin_store,wupin_name,wupin_code,wupin_memo,wupin_order,wupin_isok,wupin_pinyin,wupin_cate1,wupin_cate2,store_name,db_wupincate1.wupincate_name as wupincate_name1,db_wupincate2.wupincate_name as wupincate_name2";
			// abiaotype "1" drops the store and category joins and returns only wupin_id and
			// wupin_name. Every other key of whereObj still filters.
			if(whereObj.ContainsKey("abiaotype") && whereObj["abiaotype"].ToString() == "1"){
				tabler = "db_wupin with (nolock)";
				fileds = "wupin_id,wupin_name";
			}
			string by = "wupin_id";
			string by_value = "";
			Dictionary<string, string> sum_dic = new Dictionary<string, string>();
			PageHelp ph = new PageHelp(datas_index);
			ph.PageIndex = page;
			ph.PageSize = limit;
			// by names wupin_id as the key column handed to PageHelp. sum_dic is empty, so no
			// totals are requested and SumInfo carries none.
			ph.PageSelectBy(wm.where, tabler, fileds, orderStr, sum_dic, by, by_value, wm.para.ToArray());
			pm.code = 0;
			pm.msg = "";
			pm.page = ph.PageIndex;
			pm.count = ph.RecordCount;
			pm.list = ph.rows;
			pm.data = ph.SumInfo;
			return pm;
		}
		/// <summary>
		/// Same joins, columns and abiaotype rule as WupinPage, without paging, returning every
		/// matching row in rem.list.
		/// </summary>
		public static ReturnModel WupinSelect(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid)
		{
			ReturnModel rem = new ReturnModel();
			if(sessionid != "")
			{
				BLLBase bllbase = new BLLBase(datas_index);
				rem = bllbase.CheckUserAuthorization(sessionid);
				Dictionary<string, object> loginInfo = bllbase.loginInfo;
				if(rem.code != 0)
				{
					return rem;
				}
			}
			
			WhereModel wm = WupinWhere(whereObj);
			string tabler = "db_wupin with (nolock) left join db_store with (nolock) on store_id=wupin_store left join db_wupincate as db_wupincate1 with (nolock) on db_wupincate1.wupincate_id=wupin_cate1 left join db_wupincate as db_wupincate2 with (nolock) on db_wupincate2.wupincate_id=wupin_cate2";
			string fileds = "wupin_id, wupin_company,wupin_store,wupin_name,wupin_code,wupin_memo,wupin_order,wupin_isok,wupin_pinyin,wupin_cate1,wupin_cate2,store_name,db_wupincate1.wupincate_name as wupincate_name1,db_wupincate2.wupincate_name as wupincate_name2";
			if(whereObj.ContainsKey("abiaotype") && whereObj["abiaotype"].ToString() == "1"){
				tabler = "db_wupin with (nolock)";
				fileds = "wupin_id,wupin_name";
			}
			rem.list = DALHelp.SelectBy(datas_index, wm.where, tabler, fileds, orderStr, wm.para.ToArray());
			rem.code = 0;
			rem.msg = "";
			return rem;
		}
		/// <summary>
		/// Reads one item by id with all columns. It takes no session, performs no authorization
		/// check, and reports code 0 whatever BLLHelp.SelectKey returns.
		/// </summary>
		public static ReturnModel WupinOne(int datas_index, int wupin_id)
		{
			ReturnModel rem = new ReturnModel();
			rem.data = BLLHelp.SelectKey(datas_index, "wupin_id", wupin_id, "db_wupin with (nolock)", "*");
			rem.code = 0;
			rem.msg = "操作成功";
			return rem;
		}
		/// <summary>
		/// Creates an item after filling any missing field with a default and refusing a name that
		/// already exists for the same company and store. Returns the new id in rem.attr.
		/// </summary>
		public static ReturnModel WupinInsert(int datas_index, Dictionary<string, object> info, List<Dictionary<string, object>> acjuanList, string sessionid)
		{
			ReturnModel rem = new ReturnModel();
			Dictionary<string, object> loginInfo = new Dictionary<string, object>();
			if(sessionid != "")
			{
				BLLBase bllbase = new BLLBase(datas_index);
				rem = bllbase.CheckUserAuthorization(sessionid);
				loginInfo = bllbase.loginInfo;
				if(rem.code != 0){return rem;}
			}
			

			// Defaults are an empty memo and code, order 0, isok 1, categories 0, store -1 and a
			// catepath of a single comma. Keys the caller set are kept, even when empty.
			if(!info.ContainsKey("wupin_memo")){info["wupin_memo"] = "";}
			if(!info.ContainsKey("wupin_order")){info["wupin_order"] = 0;}
			if(!info.ContainsKey("wupin_isok")){info["wupin_isok"] = 1;}
			// The pinyin default is derived from wupin_name by PinYinHelp.GetFirstLetterOfChinese,
			// so wupin_name must be present. It is also needed by the duplicate check and the log.
			if(!info.ContainsKey("wupin_pinyin")){info["wupin_pinyin"] = PinYinHelp.GetFirstLetterOfChinese(info["wupin_name"].ToString());}
			if(!info.ContainsKey("wupin_cate1")){info["wupin_cate1"] = 0;}
			if(!info.ContainsKey("wupin_cate2")){info["wupin_cate2"] = 0;}
			if(!info.ContainsKey("wupin_code")){info["wupin_code"] = "";}
			if(!info.ContainsKey("wupin_store")){info["wupin_store"] = -1;}
			if(!info.ContainsKey("wupin_catepath")){info["wupin_catepath"] = ",";}
			
			// Counts rows with the same company, store and exact name after defaults are applied,
			// so an item without a store is compared against other store -1 items. Any match
			// returns code -1 with the duplicate-name message before the transaction opens. info
			// must contain wupin_company.
			if(Convert.ToInt16(DBHelper.DBNList[datas_index].ExecuteScalar("select count(*) from db_wupin with (nolock) where wupin_company=@wupin_company and wupin_store=@wupin_store and wupin_name=@wupin_name",DBHelper.CreateParameter("wupin_company", DbType.Int32, info["wupin_company"]),DBHelper.CreateParameter("wupin_store", DbType.Int32, info["wupin_store"]),DBHelper.CreateParameter("wupin_name", DbType.String, info["wupin_name"]))) > 0){
				rem.code = -1;
				rem.msg = "名称重复";
				return rem;
			}
			
			TSHelper ts = new TSHelper(datas_index);
			try{
				// ts.Insert, given the key column name, returns the new wupin_id as a string,
				// which becomes rem.attr.
				string wupin_id = ts.Insert(info, "db_wupin", "wupin_id");
				
				ts.TSCommit();
				if(loginInfo.Count > 0)
				{
					LoginBLL.RiziInsert(datas_index, 1, info["wupin_company"].ToString(), loginInfo["login_id"].ToString(), "添加酒品 " + info["wupin_name"].ToString(), "酒品", loginInfo["login_store1"].ToString());
				}
				rem.code = 0;
				rem.msg = "操作成功";
				rem.attr = wupin_id;	
				return rem;
			}catch(Exception ex){
				Log.WriteSysLog(ex.ToString());
				ts.TSRollback();
				rem.code = -1;
				rem.msg = "系统错误";
				return rem;
			}
		}
		/// <summary>
		/// Deletes one item row by key inside a transaction and logs the name read before the
		/// delete.
		/// </summary>
		public static ReturnModel WupinDelete(int datas_index, int wupin_id, string sessionid)
		{
			ReturnModel rem = new ReturnModel();
			Dictionary<string, object> loginInfo = new Dictionary<string, object>();
			if(sessionid != "")
			{
				BLLBase bllbase = new BLLBase(datas_index);
				rem = bllbase.CheckUserAuthorization(sessionid);
				loginInfo = bllbase.loginInfo;
				if(rem.code != 0){return rem;}
			}
			
			// Read before the delete, since the row no longer exists afterwards. An empty result
			// only suppresses the log entry.
			Dictionary<string, object> dic = DALHelp.SelectKey(datas_index, "wupin_id", wupin_id, "db_wupin with (nolock)", "wupin_name,wupin_company");
			
			TSHelper ts = new TSHelper(datas_index);
			try{
				ts.Delete("wupin_id", wupin_id , "db_wupin");
				
				
				
				ts.TSCommit();
				if(loginInfo.Count > 0 && dic.Count > 0)
				{
					LoginBLL.RiziInsert(datas_index, 1, dic["wupin_company"].ToString(), loginInfo["login_id"].ToString(), "删除酒品 " + dic["wupin_name"].ToString(), "酒品", loginInfo["login_store1"].ToString());
				}

				
				rem.code = 0;
				rem.msg = "操作成功";
				return rem;
			}catch(Exception ex){
				Log.WriteSysLog(ex.ToString());
				ts.TSRollback();
				rem.code = -1;
				rem.msg = "系统错误";
				return rem;
			}
		}
		/// <summary>
		/// Deletes each id in list within one transaction, so either all deletes commit or an
		/// exception rolls all of them back. list[0] must exist, and its name plus the total count
		/// goes into a single log entry.
		/// </summary>
		public static ReturnModel WupinDeletes(int datas_index, List<object> list, string sessionid)
		{
			ReturnModel rem = new ReturnModel();
			Dictionary<string, object> loginInfo = new Dictionary<string, object>();
			if(sessionid != "")
			{
				BLLBase bllbase = new BLLBase(datas_index);
				rem = bllbase.CheckUserAuthorization(sessionid);
				loginInfo = bllbase.loginInfo;
				if(rem.code != 0){return rem;}
			}
			

			// Only the first id is looked up, for the log text; the other ids are deleted without
			// being read.
			Dictionary<string, object> dic = DALHelp.SelectKey(datas_index, "wupin_id", list[0].ToString(), "db_wupin with (nolock)", "wupin_name,wupin_company");
			TSHelper ts = new TSHelper(datas_index);
			
			try{
				for(int i=0;i<list.Count;i++)
				{
					ts.Delete("wupin_id", list[i], "db_wupin");
					
				}

				
				ts.TSCommit();
				rem.code = 0;
				rem.msg = "操作成功";
				if(loginInfo.Count > 0 && dic.Count > 0)
				{
					LoginBLL.RiziInsert(datas_index, 1, dic["wupin_company"].ToString(), loginInfo["login_id"].ToString(), "批量删除酒品 " + dic["wupin_name"].ToString() + "等" + list.Count + "个", "酒品", loginInfo["login_store1"].ToString());
				}
				return rem;
			}catch(Exception ex){
				Log.WriteSysLog(ex.ToString());
				ts.TSRollback();
				rem.code = -1;
				rem.msg = "系统错误";
				return rem;
			}
		}
		/// <summary>
		/// Updates an item with the keys present in info. When info carries wupin_name, a duplicate
		/// check runs against the stored company, the wupin_store given in info, and every other
		/// id, so info must then also contain wupin_store.
		/// </summary>
		public static ReturnModel WupinUpdate(int datas_index, Dictionary<string, object> info, List<Dictionary<string, object>> acjuanList, string sessionid)
		{
			ReturnModel rem = new ReturnModel();
			Dictionary<string, object> loginInfo = new Dictionary<string, object>();
			if(sessionid != "")
			{
				BLLBase bllbase = new BLLBase(datas_index);
				rem = bllbase.CheckUserAuthorization(sessionid);
				loginInfo = bllbase.loginInfo;
				if(rem.code != 0){return rem;}
			}
			
			// The stored company is used for both the duplicate check and the log, so a company
			// value in info does not affect either.
			Dictionary<string, object> dic = DALHelp.SelectKey(datas_index, "wupin_id", info["wupin_id"].ToString(), "db_wupin with (nolock)", "wupin_name,wupin_company");
			// Example: renaming item 12 to a name held by item 30 in the same company and store
			// counts 1 and is refused. Keeping its own name counts 0, because wupin_id<>@wupin_id
			// excludes item 12 itself.
			if(info.ContainsKey("wupin_name") && Convert.ToInt16(DBHelper.DBNList[datas_index].ExecuteScalar("select count(*) from db_wupin with (nolock) where wupin_company=@wupin_company and wupin_store=@wupin_store and wupin_name=@wupin_name and wupin_id<>@wupin_id",DBHelper.CreateParameter("wupin_company", DbType.Int32, dic["wupin_company"]),DBHelper.CreateParameter("wupin_store", DbType.Int32, info["wupin_store"]),DBHelper.CreateParameter("wupin_id", DbType.Int32, info["wupin_id"]),DBHelper.CreateParameter("wupin_name", DbType.String, info["wupin_name"]))) > 0){
				rem.code = -1;
				rem.msg = "名称重复";
				return rem;
			}
			
			TSHelper ts = new TSHelper(datas_index);
			try{
				ts.Update(info, "db_wupin", "wupin_id");
				
				ts.TSCommit();
				
				// A log entry is written only when the update included a name, and it uses the new
				// name.
				if(loginInfo.Count > 0 && dic.Count > 0 && info.ContainsKey("wupin_name"))
				{
					LoginBLL.RiziInsert(datas_index, 1, dic["wupin_company"].ToString(), loginInfo["login_id"].ToString(), "修改酒品 " + info["wupin_name"].ToString(), "酒品", loginInfo["login_store1"].ToString());
				}

				rem.code = 0;
				rem.msg = "操作成功";
				// The updated id is echoed back in rem.attr as text.
				rem.attr = info["wupin_id"].ToString();
				return rem;
			}catch(Exception ex){
				Log.WriteSysLog(ex.ToString());
				ts.TSRollback();
				rem.code = -1;
				rem.msg = "系统错误";
				return rem;
			}
		}
		/// <summary>
		/// Applies a list of partial rows in one transaction through ts.Updates keyed by wupin_id.
		/// The first item's stored name and the list count go into one log entry.
		/// </summary>
		public static ReturnModel WupinUpdates(int datas_index, List<Dictionary<string, object>> list, string sessionid)
		{
			ReturnModel rem = new ReturnModel();
			Dictionary<string, object> loginInfo = new Dictionary<string, object>();
			if(sessionid != "")
			{
				BLLBase bllbase = new BLLBase(datas_index);
				rem = bllbase.CheckUserAuthorization(sessionid);
				loginInfo = bllbase.loginInfo;
				if(rem.code != 0){return rem;}
			}
			
			Dictionary<string, object> dic = DALHelp.SelectKey(datas_index, "wupin_id", list[0]["wupin_id"].ToString(), "db_wupin with (nolock)", "wupin_name,wupin_company");
			TSHelper ts = new TSHelper(datas_index);
			
			try{
				// ts.Updates runs inside the same transaction as the commit below, so an exception
				// for any row leaves none of them changed.
				ts.Updates(list, "db_wupin", "wupin_id");
				
				ts.TSCommit();
				rem.code = 0;
				rem.msg = "操作成功";  
				if(loginInfo.Count > 0 && dic.Count > 0)
				{
					LoginBLL.RiziInsert(datas_index, 1, dic["wupin_company"].ToString(), loginInfo["login_id"].ToString(), "批量修改酒品 " + dic["wupin_name"].ToString() + "等" + list.Count + "个", "酒品", loginInfo["login_store1"].ToString());
				}
				return rem;
			}catch(Exception ex){
				Log.WriteSysLog(ex.ToString());
				ts.TSRollback();
				rem.code = -1;
				rem.msg = "系统错误";
				return rem;
			}
		}
		
		#endregion
		#region housecate
		
		/// <summary>
		/// Mirrors WupinCateWhere for db_housecate, with the same store -1 inclusion, the same
		/// istop rule, and keyword containment keyed on housecate_name.
		/// </summary>
		public static WhereModel HouseCateWhere(Dictionary<string, object> whereObj)
		{
			WhereModel wm = new WhereModel();
			StringBuilder where = new StringBuilder();
			
			if(whereObj.ContainsKey("housecate_company") && whereObj["housecate_company"].ToString() != "")
			{
				where.Append(" and housecate_company=@housecate_company");
				wm.para.Add(DBHelper.CreateParameter("housecate_company", DbType.Int32, whereObj["housecate_company"]));
			}
			if(whereObj.ContainsKey("housecate_store") && whereObj["housecate_store"].ToString() != "")
			{
				where.Append(" and (housecate_store=@housecate_store or housecate_store=-1)");
				wm.para.Add(DBHelper.CreateParameter("housecate_store", DbType.Int32, whereObj["housecate_store"]));
			}
			if(whereObj.ContainsKey("housecate_parent") && whereObj["housecate_parent"].ToString() != "")
			{
				where.Append(" and housecate_parent=@housecate_parent");
				wm.para.Add(DBHelper.CreateParameter("housecate_parent", DbType.Int32, whereObj["housecate_parent"]));
			}
			if(whereObj.ContainsKey("housecate_istop") && whereObj["housecate_istop"].ToString() != "")
			{
				if(whereObj["housecate_istop"].ToString() == "1")
				{
					where.Append(" and housecate_parent>0");
				}
			}
			if(whereObj.ContainsKey("housecate_isok") && whereObj["housecate_isok"].ToString() != "")
			{
				where.Append(" and housecate_isok=@housecate_isok");
				wm.para.Add(DBHelper.CreateParameter("housecate_isok", DbType.Int16, whereObj["housecate_isok"]));
			}
			if(whereObj.ContainsKey("keyword") && whereObj["keyword"].ToString() != "")
			{
				if(whereObj["keyfield"].ToString() == "housecate_name"){
					where.Append(" and charindex(@keyword," + whereObj["keyfield"] + ")>0");
				}else if(IsSafeField(whereObj["keyfield"])){
					where.Append(" and " + whereObj["keyfield"] + "=@keyword");
				}
				
				wm.para.Add(DBHelper.CreateParameter("keyword", DbType.String, whereObj["keyword"]));
			}
			if(where.Length > 5)
			{
				where.Remove(0, 4);
				where.Insert(0, "where");
			}
			
			wm.where = where.ToString();
			return wm;
		}
		/// <summary>
		/// Returns all matching house categories joined to their store, with the same optional
		/// authorization as WupinCateSelect.
		/// </summary>
		public static ReturnModel HouseCateSelect(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid)
		{
			ReturnModel rem = new ReturnModel();
			if(sessionid != "")
			{
				BLLBase bllbase = new BLLBase(datas_index);
				rem = bllbase.CheckUserAuthorization(sessionid);
				Dictionary<string, object> loginInfo = bllbase.loginInfo;
				if(rem.code != 0)
				{
					return rem;
				}
			}
			
			WhereModel wm = HouseCateWhere(whereObj);
			string tabler = "db_housecate with (nolock) left join db_store with (nolock) on store_id=housecate_store";
			string fileds = "housecate_id,housecate_company,housecate_store,housecate_name,housecate_code,housecate_parent,housecate_path,housecate_depth,housecate_order,housecate_isok,housecate_pinyin,store_name";
			
			rem.list = DALHelp.SelectBy(datas_index, wm.where, tabler, fileds, orderStr, wm.para.ToArray());
			rem.code = 0;
			rem.msg = "";
			return rem;
		}
		/// <summary>
		/// Always authorizes, then returns the full row for housecate_id in rem.data, keeping the
		/// code and msg from the check.
		/// </summary>
		public static ReturnModel HouseCateOne(int datas_index, int housecate_id, string sessionid)
		{
			BLLBase bllbase = new BLLBase(datas_index); 
			ReturnModel rem = bllbase.CheckUserAuthorization(sessionid);
			Dictionary<string, object> loginInfo=bllbase.loginInfo;
			if(rem.code!=0){return rem;}
			
			rem.data = BLLHelp.SelectKey(datas_index, "housecate_id", housecate_id, "db_housecate with (nolock)", "*");

			return rem;
		}
		/// <summary>
		/// Inserts a house category as given, without defaults or a duplicate check. Logging
		/// requires housecate_company and housecate_name in info.
		/// </summary>
		public static ReturnModel HouseCateInsert(int datas_index, Dictionary<string, object> info, string sessionid)
		{
			ReturnModel rem = new ReturnModel();
			Dictionary<string, object> loginInfo = new Dictionary<string, object>();
			if(sessionid != "")
			{
				BLLBase bllbase = new BLLBase(datas_index);
				rem = bllbase.CheckUserAuthorization(sessionid);
				loginInfo = bllbase.loginInfo;
				if(rem.code != 0){return rem;}
			}
			

			try{
				DALHelp.Insert(datas_index, info, "db_housecate");
				
				rem.code = 0;
				rem.msg = "操作成功";
				if(sessionid != "" && loginInfo.Count > 0)
				{
					LoginBLL.RiziInsert(datas_index, 1, info["housecate_company"].ToString(), loginInfo["login_id"].ToString(), "添加仓库分类 " + info["housecate_name"].ToString(), "仓库分类", loginInfo["login_store1"].ToString());
				}	
				return rem;
			}catch(Exception ex){
				Log.WriteSysLog(ex.ToString());
				rem.code = -1;
				rem.msg = "系统错误";
				return rem;
			}
		}
		/// <summary>
		/// Removes the category and every category whose housecate_path contains ",id,", clears the
		/// category ids on db_house rows that referenced it, then deletes the row by key, all in
		/// one transaction.
		/// </summary>
		public static ReturnModel HouseCateDelete(int datas_index, string housecate_id, string sessionid)
		{
			ReturnModel rem = new ReturnModel();
			Dictionary<string, object> loginInfo = new Dictionary<string, object>();
			if(sessionid != "")
			{
				BLLBase bllbase = new BLLBase(datas_index);
				rem = bllbase.CheckUserAuthorization(sessionid);
				loginInfo = bllbase.loginInfo;
				if(rem.code != 0){return rem;}
			}
			
			Dictionary<string, object> dic = DALHelp.SelectKey(datas_index, "housecate_id", housecate_id, "db_housecate with (nolock)", "housecate_name,housecate_company");
			TSHelper ts = new TSHelper(datas_index);
			try{
				// For id 4 the search text is ",4,", which matches ",2,4," but not ",14,".
				ts.ExecuteNonQuery("delete from db_housecate where charindex(@housecate_path, housecate_path)>0", DBHelper.CreateParameter("housecate_path", DbType.String, "," + housecate_id + ","));
				// A house_cate1 match clears both ids, and the next statement clears only
				// house_cate2 where that holds the id.
				ts.ExecuteNonQuery("update db_house set house_cate1=0,house_cate2=0 where house_cate1=@house_cate1", DBHelper.CreateParameter("house_cate1", DbType.Int32, housecate_id));
				ts.ExecuteNonQuery("update db_house set house_cate2=0 where house_cate2=@house_cate2", DBHelper.CreateParameter("house_cate2", DbType.Int32, housecate_id));
				ts.Delete("housecate_id", housecate_id , "db_housecate");
				
				
				
				ts.TSCommit();
				rem.code = 0;
				rem.msg = "操作成功";
				if(sessionid != "" && loginInfo.Count > 0 && dic.Count > 0)
				{
					LoginBLL.RiziInsert(datas_index, 1, dic["housecate_company"].ToString(), loginInfo["login_id"].ToString(), "删除仓库分类 " + dic["housecate_name"].ToString(), "仓库分类", loginInfo["login_store1"].ToString());
				}
				return rem;
			}catch(Exception ex){
				Log.WriteSysLog(ex.ToString());
				ts.TSRollback();
				rem.code = -1;
				rem.msg = "系统错误";
				return rem;
			}
		}
		/// <summary>
		/// Single house category update without a transaction. The log prefers the new name from
		/// info over the stored one.
		/// </summary>
		public static ReturnModel HouseCateUpdate(int datas_index, Dictionary<string, object> info, string sessionid)
		{
			ReturnModel rem = new ReturnModel();
			Dictionary<string, object> loginInfo = new Dictionary<string, object>();
			if(sessionid != "")
			{
				BLLBase bllbase = new BLLBase(datas_index);
				rem = bllbase.CheckUserAuthorization(sessionid);
				loginInfo = bllbase.loginInfo;
				if(rem.code != 0){return rem;}
			}
			
			Dictionary<string, object> dic = DALHelp.SelectKey(datas_index, "housecate_id", info["housecate_id"].ToString(), "db_housecate with (nolock)", "housecate_name,housecate_company");
			try{
				DALHelp.Update(datas_index, info, "db_housecate", "housecate_id");
				
				rem.code = 0;
				rem.msg = "操作成功";
				
				if(sessionid != "" && loginInfo.Count > 0 && dic.Count > 0)
				{
					LoginBLL.RiziInsert(datas_index, 1, dic["housecate_company"].ToString(), loginInfo["login_id"].ToString(), "修改仓库分类 " + (info.ContainsKey("housecate_name") ? info["housecate_name"] : dic["housecate_name"]).ToString(), "仓库分类", loginInfo["login_store1"].ToString());
				}
				
				return rem;
			}catch(Exception ex){
				Log.WriteSysLog(ex.ToString());
				
				rem.code = -1;
				rem.msg = "系统错误";
				return rem;
			}
		}
		/// <summary>
		/// Always authorizes, needs a non-empty list, and reports failure when DALHelp.Updates
		/// returns 0 or less.
		/// </summary>
		public static ReturnModel HouseCateUpdates(int datas_index, List<Dictionary<string, object>> list, string sessionid)
		{
			BLLBase bllbase = new BLLBase ( datas_index );
			ReturnModel rem = bllbase.CheckUserAuthorization (sessionid);
			Dictionary<string, object> loginInfo=bllbase.loginInfo;
			if (rem.code != 0) { return rem; }
			
			Dictionary<string, object> dic = DALHelp.SelectKey(datas_index, "housecate_id", list[0]["housecate_id"].ToString(), "db_housecate with (nolock)", "housecate_name,housecate_company");
			
			if(DALHelp.Updates(datas_index, list , "db_housecate", "housecate_id")>0){
				rem.code = 0;
				rem.msg = "操作成功";
				
				if(loginInfo.Count > 0 && dic.Count > 0)
				{
					LoginBLL.RiziInsert(datas_index, 1, dic["housecate_company"].ToString(), loginInfo["login_id"].ToString(), "批量修改仓库分类 " + dic["housecate_name"].ToString() + "等" + list.Count + "个", "仓库分类", loginInfo["login_store1"].ToString());
				}
			}	
			else
			{
				rem.code = -1;
				rem.msg = "操作失败";
			}
			return rem;
		}
		
		#endregion
		#region house
		
		/// <summary>
		/// Mirrors WupinWhere for db_house: company, store with -1 rows included, path containment
		/// through db_house.house_catepath, exact category ids, isok and keyword.
		/// </summary>
		public static WhereModel HouseWhere(Dictionary<string, object> whereObj)
		{
			WhereModel wm = new WhereModel();
			StringBuilder where = new StringBuilder();
			
			if(whereObj.ContainsKey("house_company") && whereObj["house_company"].ToString() != "")
			{
				where.Append(" and house_company=@house_company");
				wm.para.Add(DBHelper.CreateParameter("house_company", DbType.Int32, whereObj["house_company"]));
			}
			if(whereObj.ContainsKey("house_store") && whereObj["house_store"].ToString() != "")
			{
				where.Append(" and (house_store=@house_store or house_store=-1)");
				wm.para.Add(DBHelper.CreateParameter("house_store", DbType.Int32, whereObj["house_store"]));
			}
			// For house_cate 4 the parameter is ",4,", matched anywhere inside house_catepath.
			if(whereObj.ContainsKey("house_cate") && whereObj["house_cate"].ToString() != "")
			{
				where.Append(" and charindex(@house_catepath, db_house.house_catepath)>0");
				wm.para.Add(DBHelper.CreateParameter("house_catepath", DbType.String, "," + whereObj["house_cate"].ToString() + ","));
			}
			if(whereObj.ContainsKey("house_cate1") && whereObj["house_cate1"].ToString() != "")
			{
				where.Append(" and house_cate1=@house_cate1");
				wm.para.Add(DBHelper.CreateParameter("house_cate1", DbType.Int32, whereObj["house_cate1"]));
			}
			if(whereObj.ContainsKey("house_cate2") && whereObj["house_cate2"].ToString() != "")
			{
				where.Append(" and house_cate2=@house_cate2");
				wm.para.Add(DBHelper.CreateParameter("house_cate2", DbType.Int32, whereObj["house_cate2"]));
			}
			if(whereObj.ContainsKey("house_isok") && whereObj["house_isok"].ToString() != "")
			{
				where.Append(" and house_isok=@house_isok");
				wm.para.Add(DBHelper.CreateParameter("house_isok", DbType.Int16, whereObj["house_isok"]));
			}
			if(whereObj.ContainsKey("keyword") && whereObj["keyword"].ToString() != "")
			{
				if(whereObj["keyfield"].ToString() == "nameorpinyin"){
					where.Append(" and (charindex(@keyword,house_name)>0 or charindex(@keyword,house_pinyin)>0)");
				}else if(whereObj["keyfield"].ToString() == "house_name"){
					where.Append(" and charindex(@keyword,house_name)>0");
				}else if(IsSafeField(whereObj["keyfield"])){
					where.Append(" and " + whereObj["keyfield"] + "=@keyword");
				}
				
				wm.para.Add(DBHelper.CreateParameter("keyword", DbType.String, whereObj["keyword"]));
			}
			if(where.Length > 5)
			{
				where.Remove(0, 4);
				where.Insert(0, "where");
			}
			
			wm.where = where.ToString();
			return wm;
		}
		/// <summary>
		/// Paged house list with the same PageHelp flow as WupinPage and the same abiaotype "1"
		/// reduction to id and name. No totals are requested.
		/// </summary>
		public static PageModel HousePage(int datas_index, int page, int limit, Dictionary<string, object> whereObj, string orderStr, string sessionid)
		{
			PageModel pm = new PageModel();
			ReturnModel rem = new ReturnModel();
			if(sessionid != "")
			{
				BLLBase bllbase = new BLLBase(datas_index);
				rem = bllbase.CheckUserAuthorization(sessionid);
				Dictionary<string, object> loginInfo = bllbase.loginInfo;
				if(rem.code != 0)
				{
					pm.code = rem.code;
					pm.msg = rem.msg;
					return pm;
				}
			}

			WhereModel wm = HouseWhere(whereObj);
			string tabler = "db_house with (nolock) left join db_store with (nolock) on store_id=house_store left join db_housecate as db_housecate1 with (nolock) on db_housecate1.housecate_id=house_cate1 left join db_housecate as db_housecate2 with (nolock) on db_housecate2.housecate_id=house_cate2";
			string fileds = "house_id, house_company,house_store,house_name,house_code,house_memo,house_order,house_isok,house_pinyin,house_cate1,house_cate2,store_name,db_housecate1.housecate_name as housecate_name1,db_housecate2.housecate_name as housecate_name2";
			if(whereObj.ContainsKey("abiaotype") && whereObj["abiaotype"].ToString() == "1"){
				tabler = "db_house with (nolock)";
				fileds = "house_id,house_name";
			}
			string by = "house_id";
			string by_value = "";
			Dictionary<string, string> sum_dic = new Dictionary<string, string>();
			PageHelp ph = new PageHelp(datas_index);
			ph.PageIndex = page;
			ph.PageSize = limit;
			ph.PageSelectBy(wm.where, tabler, fileds, orderStr, sum_dic, by, by_value, wm.para.ToArray());
			pm.code = 0;
			pm.msg = "";
			pm.page = ph.PageIndex;
			pm.count = ph.RecordCount;
			pm.list = ph.rows;
			pm.data = ph.SumInfo;
			return pm;
		}
		/// <summary>
		/// Unpaged house list; every matching row goes into rem.list.
		/// </summary>
		public static ReturnModel HouseSelect(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid)
		{
			ReturnModel rem = new ReturnModel();
			if(sessionid != "")
			{
				BLLBase bllbase = new BLLBase(datas_index);
				rem = bllbase.CheckUserAuthorization(sessionid);
				Dictionary<string, object> loginInfo = bllbase.loginInfo;
				if(rem.code != 0)
				{
					return rem;
				}
			}
			
			WhereModel wm = HouseWhere(whereObj);
			string tabler = "db_house with (nolock) left join db_store with (nolock) on store_id=house_store left join db_housecate as db_housecate1 with (nolock) on db_housecate1.housecate_id=house_cate1 left join db_housecate as db_housecate2 with (nolock) on db_housecate2.housecate_id=house_cate2";
			string fileds = "house_id, house_company,house_store,house_name,house_code,house_memo,house_order,house_isok,house_pinyin,house_cate1,house_cate2,store_name,db_housecate1.housecate_name as housecate_name1,db_housecate2.housecate_name as housecate_name2";
			if(whereObj.ContainsKey("abiaotype") && whereObj["abiaotype"].ToString() == "1"){
				tabler = "db_house with (nolock)";
				fileds = "house_id,house_name";
			}
			rem.list = DALHelp.SelectBy(datas_index, wm.where, tabler, fileds, orderStr, wm.para.ToArray());
			rem.code = 0;
			rem.msg = "";
			return rem;
		}
		/// <summary>
		/// Reads a house by id with no session check and always reports code 0.
		/// </summary>
		public static ReturnModel HouseOne(int datas_index, int house_id)
		{
			ReturnModel rem = new ReturnModel();
			rem.data = BLLHelp.SelectKey(datas_index, "house_id", house_id, "db_house with (nolock)", "*");
			rem.code = 0;
			rem.msg = "操作成功";
			return rem;
		}
		/// <summary>
		/// Creates a house with defaults mirroring WupinInsert (store -1, isok 1, categories 0,
		/// catepath ",") and pinyin derived from house_name. A company, store and name duplicate
		/// check runs before the transaction.
		/// </summary>
		public static ReturnModel HouseInsert(int datas_index, Dictionary<string, object> info, List<Dictionary<string, object>> acjuanList, string sessionid)
		{
			ReturnModel rem = new ReturnModel();
			Dictionary<string, object> loginInfo = new Dictionary<string, object>();
			if(sessionid != "")
			{
				BLLBase bllbase = new BLLBase(datas_index);
				rem = bllbase.CheckUserAuthorization(sessionid);
				loginInfo = bllbase.loginInfo;
				if(rem.code != 0){return rem;}
			}
			

			if(!info.ContainsKey("house_memo")){info["house_memo"] = "";}
			if(!info.ContainsKey("house_order")){info["house_order"] = 0;}
			if(!info.ContainsKey("house_isok")){info["house_isok"] = 1;}
			if(!info.ContainsKey("house_pinyin")){info["house_pinyin"] = PinYinHelp.GetFirstLetterOfChinese(info["house_name"].ToString());}
			if(!info.ContainsKey("house_cate1")){info["house_cate1"] = 0;}
			if(!info.ContainsKey("house_cate2")){info["house_cate2"] = 0;}
			if(!info.ContainsKey("house_code")){info["house_code"] = "";}
			if(!info.ContainsKey("house_store")){info["house_store"] = -1;}
			if(!info.ContainsKey("house_catepath")){info["house_catepath"] = ",";}
			
			// Example: a second house with the same name in company 2 and store -1 counts 1 and is
			// refused. The same name under store 5 counts 0 and is allowed.
			if(Convert.ToInt16(DBHelper.DBNList[datas_index].ExecuteScalar("select count(*) from db_house with (nolock) where house_company=@house_company and house_store=@house_store and house_name=@house_name",DBHelper.CreateParameter("house_company", DbType.Int32, info["house_company"]),DBHelper.CreateParameter("house_store", DbType.Int32, info["house_store"]),DBHelper.CreateParameter("house_name", DbType.String, info["house_name"]))) > 0){
				rem.code = -1;
				rem.msg = "名称重复";
				return rem;
			}
			
			TSHelper ts = new TSHelper(datas_index);
			try{
				string house_id = ts.Insert(info, "db_house", "house_id");
				
				ts.TSCommit();
				if(loginInfo.Count > 0)
				{
					LoginBLL.RiziInsert(datas_index, 1, info["house_company"].ToString(), loginInfo["login_id"].ToString(), "添加仓库 " + info["house_name"].ToString(), "仓库", loginInfo["login_store1"].ToString());
				}
				rem.code = 0;
				rem.msg = "操作成功";
				rem.attr = house_id;	
				return rem;
			}catch(Exception ex){
				Log.WriteSysLog(ex.ToString());
				ts.TSRollback();
				rem.code = -1;
				rem.msg = "系统错误";
				return rem;
			}
		}
		/// <summary>
		/// Deletes one house row in a transaction, logging the name read before the delete.
		/// </summary>
		public static ReturnModel HouseDelete(int datas_index, int house_id, string sessionid)
		{
			ReturnModel rem = new ReturnModel();
			Dictionary<string, object> loginInfo = new Dictionary<string, object>();
			if(sessionid != "")
			{
				BLLBase bllbase = new BLLBase(datas_index);
				rem = bllbase.CheckUserAuthorization(sessionid);
				loginInfo = bllbase.loginInfo;
				if(rem.code != 0){return rem;}
			}
			
			Dictionary<string, object> dic = DALHelp.SelectKey(datas_index, "house_id", house_id, "db_house with (nolock)", "house_name,house_company");
			
			TSHelper ts = new TSHelper(datas_index);
			try{
				ts.Delete("house_id", house_id , "db_house");
				
				
				
				ts.TSCommit();
				if(loginInfo.Count > 0 && dic.Count > 0)
				{
					LoginBLL.RiziInsert(datas_index, 1, dic["house_company"].ToString(), loginInfo["login_id"].ToString(), "删除仓库 " + dic["house_name"].ToString(), "仓库", loginInfo["login_store1"].ToString());
				}

				
				rem.code = 0;
				rem.msg = "操作成功";
				return rem;
			}catch(Exception ex){
				Log.WriteSysLog(ex.ToString());
				ts.TSRollback();
				rem.code = -1;
				rem.msg = "系统错误";
				return rem;
			}
		}
		/// <summary>
		/// Deletes every id in list inside one transaction. The log names the first house and the
		/// count.
		/// </summary>
		public static ReturnModel HouseDeletes(int datas_index, List<object> list, string sessionid)
		{
			ReturnModel rem = new ReturnModel();
			Dictionary<string, object> loginInfo = new Dictionary<string, object>();
			if(sessionid != "")
			{
				BLLBase bllbase = new BLLBase(datas_index);
				rem = bllbase.CheckUserAuthorization(sessionid);
				loginInfo = bllbase.loginInfo;
				if(rem.code != 0){return rem;}
			}
			

			Dictionary<string, object> dic = DALHelp.SelectKey(datas_index, "house_id", list[0].ToString(), "db_house with (nolock)", "house_name,house_company");
			TSHelper ts = new TSHelper(datas_index);
			
			try{
				for(int i=0;i<list.Count;i++)
				{
					ts.Delete("house_id", list[i], "db_house");
					
				}

				
				ts.TSCommit();
				rem.code = 0;
				rem.msg = "操作成功";
				if(loginInfo.Count > 0 && dic.Count > 0)
				{
					LoginBLL.RiziInsert(datas_index, 1, dic["house_company"].ToString(), loginInfo["login_id"].ToString(), "批量删除仓库 " + dic["house_name"].ToString() + "等" + list.Count + "个", "仓库", loginInfo["login_store1"].ToString());
				}
				return rem;
			}catch(Exception ex){
				Log.WriteSysLog(ex.ToString());
				ts.TSRollback();
				rem.code = -1;
				rem.msg = "系统错误";
				return rem;
			}
		}
		/// <summary>
		/// House update. The duplicate-name check runs only when house_name is supplied, and then
		/// needs house_store in info as well; the company always comes from the stored row.
		/// </summary>
		public static ReturnModel HouseUpdate(int datas_index, Dictionary<string, object> info, List<Dictionary<string, object>> acjuanList, string sessionid)
		{
			ReturnModel rem = new ReturnModel();
			Dictionary<string, object> loginInfo = new Dictionary<string, object>();
			if(sessionid != "")
			{
				BLLBase bllbase = new BLLBase(datas_index);
				rem = bllbase.CheckUserAuthorization(sessionid);
				loginInfo = bllbase.loginInfo;
				if(rem.code != 0){return rem;}
			}
			
			Dictionary<string, object> dic = DALHelp.SelectKey(datas_index, "house_id", info["house_id"].ToString(), "db_house with (nolock)", "house_name,house_company");
			if(info.ContainsKey("house_name") && Convert.ToInt16(DBHelper.DBNList[datas_index].ExecuteScalar("select count(*) from db_house with (nolock) where house_company=@house_company and house_store=@house_store and house_name=@house_name and house_id<>@house_id",DBHelper.CreateParameter("house_company", DbType.Int32, dic["house_company"]),DBHelper.CreateParameter("house_store", DbType.Int32, info["house_store"]),DBHelper.CreateParameter("house_id", DbType.Int32, info["house_id"]),DBHelper.CreateParameter("house_name", DbType.String, info["house_name"]))) > 0){
				rem.code = -1;
				rem.msg = "名称重复";
				return rem;
			}
			
			TSHelper ts = new TSHelper(datas_index);
			try{
				ts.Update(info, "db_house", "house_id");
				
				ts.TSCommit();
				
				if(loginInfo.Count > 0 && dic.Count > 0 && info.ContainsKey("house_name"))
				{
					LoginBLL.RiziInsert(datas_index, 1, dic["house_company"].ToString(), loginInfo["login_id"].ToString(), "修改仓库 " + info["house_name"].ToString(), "仓库", loginInfo["login_store1"].ToString());
				}

				rem.code = 0;
				rem.msg = "操作成功";
				rem.attr = info["house_id"].ToString();
				return rem;
			}catch(Exception ex){
				Log.WriteSysLog(ex.ToString());
				ts.TSRollback();
				rem.code = -1;
				rem.msg = "系统错误";
				return rem;
			}
		}
		/// <summary>
		/// Batch house update in a single transaction through ts.Updates, keyed by house_id.
		/// </summary>
		public static ReturnModel HouseUpdates(int datas_index, List<Dictionary<string, object>> list, string sessionid)
		{
			ReturnModel rem = new ReturnModel();
			Dictionary<string, object> loginInfo = new Dictionary<string, object>();
			if(sessionid != "")
			{
				BLLBase bllbase = new BLLBase(datas_index);
				rem = bllbase.CheckUserAuthorization(sessionid);
				loginInfo = bllbase.loginInfo;
				if(rem.code != 0){return rem;}
			}
			
			Dictionary<string, object> dic = DALHelp.SelectKey(datas_index, "house_id", list[0]["house_id"].ToString(), "db_house with (nolock)", "house_name,house_company");
			TSHelper ts = new TSHelper(datas_index);
			
			try{
				ts.Updates(list, "db_house", "house_id");
				
				ts.TSCommit();
				rem.code = 0;
				rem.msg = "操作成功";  
				if(loginInfo.Count > 0 && dic.Count > 0)
				{
					LoginBLL.RiziInsert(datas_index, 1, dic["house_company"].ToString(), loginInfo["login_id"].ToString(), "批量修改仓库 " + dic["house_name"].ToString() + "等" + list.Count + "个", "仓库", loginInfo["login_store1"].ToString());
				}
				return rem;
			}catch(Exception ex){
				Log.WriteSysLog(ex.ToString());
				ts.TSRollback();
				rem.code = -1;
				rem.msg = "系统错误";
				return rem;
			}
		}
		
		#endregion
		#region wupinorder
		
		/// <summary>
		/// Builds filters for stock records. Several conditions name columns of joined tables
		/// (wupin_catepath, house_catepath, wupin_name, house_name), so the text only works with a
		/// FROM that joins db_wupin and db_house, as WupinOrderPage and WupinOrderSelect supply.
		/// </summary>
		public static WhereModel WupinOrderWhere(Dictionary<string, object> whereObj)
		{
			WhereModel wm = new WhereModel();
			StringBuilder where = new StringBuilder();
			
			// Both date bounds are inclusive on wupinorder_adddate, and either may be given alone.
			if(whereObj.ContainsKey("startdate") && whereObj["startdate"].ToString() != "")
			{
				where.Append(" and wupinorder_adddate>=@startdate");
				wm.para.Add(DBHelper.CreateParameter("startdate", DbType.DateTime, whereObj["startdate"]));
			}
			if(whereObj.ContainsKey("enddate") && whereObj["enddate"].ToString() != "")
			{
				where.Append(" and wupinorder_adddate<=@enddate");
				wm.para.Add(DBHelper.CreateParameter("enddate", DbType.DateTime, whereObj["enddate"]));
			}
			if(whereObj.ContainsKey("wupinorder_member") && whereObj["wupinorder_member"].ToString() != "")
			{
				where.Append(" and wupinorder_member=@wupinorder_member");
				wm.para.Add(DBHelper.CreateParameter("wupinorder_member", DbType.Int32, whereObj["wupinorder_member"]));
			}
			if(whereObj.ContainsKey("wupinorder_company") && whereObj["wupinorder_company"].ToString() != "")
			{
				where.Append(" and wupinorder_company=@wupinorder_company");
				wm.para.Add(DBHelper.CreateParameter("wupinorder_company", DbType.Int32, whereObj["wupinorder_company"]));
			}
			if(whereObj.ContainsKey("wupinorder_store") && whereObj["wupinorder_store"].ToString() != "")
			{
				where.Append(" and wupinorder_store=@wupinorder_store");
				wm.para.Add(DBHelper.CreateParameter("wupinorder_store", DbType.Int32, whereObj["wupinorder_store"]));
			}
			if(whereObj.ContainsKey("wupinorder_wupin") && whereObj["wupinorder_wupin"].ToString() != "")
			{
				where.Append(" and wupinorder_wupin=@wupinorder_wupin");
				wm.para.Add(DBHelper.CreateParameter("wupinorder_wupin", DbType.Int32, whereObj["wupinorder_wupin"]));
			}
			if(whereObj.ContainsKey("wupinorder_house") && whereObj["wupinorder_house"].ToString() != "")
			{
				where.Append(" and wupinorder_house=@wupinorder_house");
				wm.para.Add(DBHelper.CreateParameter("wupinorder_house", DbType.Int32, whereObj["wupinorder_house"]));
			}
			if(whereObj.ContainsKey("wupinorder_person") && whereObj["wupinorder_person"].ToString() != "")
			{
				where.Append(" and wupinorder_person=@wupinorder_person");
				wm.para.Add(DBHelper.CreateParameter("wupinorder_person", DbType.Int32, whereObj["wupinorder_person"]));
			}
			if(whereObj.ContainsKey("wupinorder_login2") && whereObj["wupinorder_login2"].ToString() != "")
			{
				where.Append(" and wupinorder_login2=@wupinorder_login2");
				wm.para.Add(DBHelper.CreateParameter("wupinorder_login2", DbType.Int32, whereObj["wupinorder_login2"]));
			}
			if(whereObj.ContainsKey("wupinorder_login") && whereObj["wupinorder_login"].ToString() != "")
			{
				where.Append(" and wupinorder_login=@wupinorder_login");
				wm.para.Add(DBHelper.CreateParameter("wupinorder_login", DbType.Int32, whereObj["wupinorder_login"]));
			}
			if(whereObj.ContainsKey("wupinorder_type") && whereObj["wupinorder_type"].ToString() != "")
			{
				where.Append(" and wupinorder_type=@wupinorder_type");
				wm.para.Add(DBHelper.CreateParameter("wupinorder_type", DbType.Int16, whereObj["wupinorder_type"]));
			}
			if(whereObj.ContainsKey("wupinorder_statu") && whereObj["wupinorder_statu"].ToString() != "")
			{
				where.Append(" and wupinorder_statu=@wupinorder_statu");
				wm.para.Add(DBHelper.CreateParameter("wupinorder_statu", DbType.Int16, whereObj["wupinorder_statu"]));
			}
			// The category filters use the path of the record's item or house. A record matches
			// when that path contains ",3,", e.g. ",1,3,7,".
			if(whereObj.ContainsKey("wupinorder_wupincate") && whereObj["wupinorder_wupincate"].ToString() != "")
			{
				where.Append(" and charindex(@wupinorder_wupincate, wupin_catepath)>0");
				wm.para.Add(DBHelper.CreateParameter("wupinorder_wupincate", DbType.String, "," + whereObj["wupinorder_wupincate"].ToString() + ","));
			}
			if(whereObj.ContainsKey("wupinorder_housecate") && whereObj["wupinorder_housecate"].ToString() != "")
			{
				where.Append(" and charindex(@wupinorder_housecate, house_catepath)>0");
				wm.para.Add(DBHelper.CreateParameter("wupinorder_housecate", DbType.String, "," + whereObj["wupinorder_housecate"].ToString() + ","));
			}
			if(whereObj.ContainsKey("keyword") && whereObj["keyword"].ToString() != "")
			{
				// wupin_name and house_name match by containment. The keyfield is pasted there
				// only after it equals one of those two exact strings.
				if(whereObj["keyfield"].ToString() == "wupin_name" || whereObj["keyfield"].ToString() == "house_name"){
					where.Append(" and charindex(@keyword," + whereObj["keyfield"] + ")>0");
				}else if(IsSafeField(whereObj["keyfield"])){
					where.Append(" and " + whereObj["keyfield"] + "=@keyword");
				}
				wm.para.Add(DBHelper.CreateParameter("keyword", DbType.String, whereObj["keyword"]));
			}
			// Any non-empty wupinorder_stock value restricts results to status 1 records with a
			// positive remainder, numberinto minus numberback. With into 10 and back 10 the row
			// drops out; with back 6 it stays, showing 4 left.
			if(whereObj.ContainsKey("wupinorder_stock") && whereObj["wupinorder_stock"].ToString() != "")
			{
				where.Append(" and wupinorder_statu=1 and wupinorder_numberinto-wupinorder_numberback>0");
			}
			if(where.Length > 5)
			{
				where.Remove(0, 4);
				where.Insert(0, "where");
			}
			
			wm.where = where.ToString();
			return wm;
		}
		/// <summary>
		/// Paged stock records joined to store, item, house, person, member and two logins,
		/// db_login and its alias db_login2. wupinorder_stock is computed in the column list as
		/// numberinto minus numberback.
		/// </summary>
		public static PageModel WupinOrderPage(int datas_index, int page, int limit, Dictionary<string, object> whereObj, string orderStr, string sessionid)
		{
			PageModel pm = new PageModel();
			ReturnModel rem = new ReturnModel();
			if(sessionid != "")
			{
				BLLBase bllbase = new BLLBase(datas_index);
				rem = bllbase.CheckUserAuthorization(sessionid);
				Dictionary<string, object> loginInfo = bllbase.loginInfo;
				if(rem.code != 0)
				{
					pm.code = rem.code;
					pm.msg = rem.msg;
					return pm;
				}
			}

			WhereModel wm = WupinOrderWhere(whereObj);
			string tabler = "db_wupinorder with (nolock) left join db_store with (nolock) on store_id=wupinorder_store left join db_wupin with (nolock) on wupin_id=wupinorder_wupin left join db_house with (nolock) on house_id=wupinorder_house left join db_person with (nolock) on person_id=wupinorder_person left join db_member with (nolock) on member_id=wupinorder_member left join db_login with (nolock) on db_login.login_id=wupinorder_login left join db_login as db_login2 with (nolock) on db_login2.login_id=wupinorder_login2";
			string fileds = "wupinorder_id,wupinorder_type,wupinorder_statu,wupinorder_adddate, wupinorder_company,wupinorder_store,wupinorder_numberinto,wupinorder_numberout,wupinorder_numberback,wupinorder_numberinto-wupinorder_numberback as wupinorder_stock,wupinorder_numberjie,wupinorder_areaname,wupinorder_memo,wupinorder_pic1,wupinorder_pic2,wupinorder_pic3,store_name,wupin_name,house_name,person_name,member_name,member_code,db_login.login_name,db_login2.login_name as login_name2";
			string by = "wupinorder_id";
			string by_value = "";
			Dictionary<string, string> sum_dic = new Dictionary<string, string>();
			// Each sum_dic entry asks PageHelp for a total over the filtered records.
			// wupinorder_stock is the computed alias, not a stored column.
			sum_dic.Add("wupinorder_numberinto", "wupinorder_numberinto");
			sum_dic.Add("wupinorder_numberout", "wupinorder_numberout");
			sum_dic.Add("wupinorder_numberback", "wupinorder_numberback");
			sum_dic.Add("wupinorder_stock", "wupinorder_stock");
			PageHelp ph = new PageHelp(datas_index);
			ph.PageIndex = page;
			ph.PageSize = limit;
			// After PageSelectBy, SumInfo must be a Dictionary<string, object> holding all four
			// totals. Each total is converted to decimal and rewritten as a string with the G0
			// format before being returned in pm.data.
			ph.PageSelectBy(wm.where, tabler, fileds, orderStr, sum_dic, by, by_value, wm.para.ToArray());
			((Dictionary<string, object>)ph.SumInfo)["wupinorder_numberinto"] = Convert.ToDecimal(((Dictionary<string, object>)ph.SumInfo)["wupinorder_numberinto"]).ToString("G0");
			((Dictionary<string, object>)ph.SumInfo)["wupinorder_numberout"] = Convert.ToDecimal(((Dictionary<string, object>)ph.SumInfo)["wupinorder_numberout"]).ToString("G0");
			((Dictionary<string, object>)ph.SumInfo)["wupinorder_numberback"] = Convert.ToDecimal(((Dictionary<string, object>)ph.SumInfo)["wupinorder_numberback"]).ToString("G0");
			((Dictionary<string, object>)ph.SumInfo)["wupinorder_stock"] = Convert.ToDecimal(((Dictionary<string, object>)ph.SumInfo)["wupinorder_stock"]).ToString("G0");
			pm.code = 0;
			pm.msg = "";
			pm.page = ph.PageIndex;
			pm.count = ph.RecordCount;
			pm.list = ph.rows;
			pm.data = ph.SumInfo;
			return pm;
		}
		/// <summary>
		/// Unpaged stock record list with the same joins and columns as WupinOrderPage but no
		/// totals.
		/// </summary>
		public static ReturnModel WupinOrderSelect(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid)
		{
			ReturnModel rem = new ReturnModel();
			if(sessionid != "")
			{
				BLLBase bllbase = new BLLBase(datas_index);
				rem = bllbase.CheckUserAuthorization(sessionid);
				Dictionary<string, object> loginInfo = bllbase.loginInfo;
				if(rem.code != 0)
				{
					return rem;
				}
			}
			
			WhereModel wm = WupinOrderWhere(whereObj);
			string tabler = "db_wupinorder with (nolock) left join db_store with (nolock) on store_id=wupinorder_store left join db_wupin with (nolock) on wupin_id=wupinorder_wupin left join db_house with (nolock) on house_id=wupinorder_house left join db_person with (nolock) on person_id=wupinorder_person left join db_member with (nolock) on member_id=wupinorder_member left join db_login with (nolock) on db_login.login_id=wupinorder_login left join db_login as db_login2 with (nolock) on db_login2.login_id=wupinorder_login2";
			string fileds = "wupinorder_id,wupinorder_type,wupinorder_statu,wupinorder_adddate, wupinorder_company,wupinorder_store,wupinorder_numberinto,wupinorder_numberout,wupinorder_numberback,wupinorder_numberinto-wupinorder_numberback as wupinorder_stock,wupinorder_numberjie,wupinorder_areaname,wupinorder_memo,wupinorder_pic1,wupinorder_pic2,wupinorder_pic3,store_name,wupin_name,house_name,person_name,member_name,member_code,db_login.login_name,db_login2.login_name as login_name2";
			
			rem.list = DALHelp.SelectBy(datas_index, wm.where, tabler, fileds, orderStr, wm.para.ToArray());
			rem.code = 0;
			rem.msg = "";
			return rem;
		}
		/// <summary>
		/// Records a deposit. The wupinorder_numberinto quantity starts fully remaining: numberjie
		/// equals it, while back and out are 0. Status is set to 1 and idinto to 0, linking the
		/// deposit to no earlier record.
		/// </summary>
		public static ReturnModel WupinOrderInto(int datas_index, Dictionary<string, object> info, int issms, string sessionid)
		{
			ReturnModel rem = new ReturnModel();
			Dictionary<string, object> loginInfo = new Dictionary<string, object>();
			if(sessionid != "")
			{
				BLLBase bllbase = new BLLBase(datas_index);
				rem = bllbase.CheckUserAuthorization(sessionid);
				loginInfo = bllbase.loginInfo;
				if(rem.code != 0){return rem;}
			}
			
			// The add date is stamped from the server clock as text, overriding any value the
			// caller sent; the counters and status below are overridden the same way.
			info["wupinorder_adddate"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
			info["wupinorder_numberback"] = 0;
			info["wupinorder_numberout"] = 0;
			// numberjie copies the deposit quantity, so depositing 6 stores numberjie 6.
			// Withdrawals later store their own remainder in this column instead.
			info["wupinorder_numberjie"] = info["wupinorder_numberinto"];
			info["wupinorder_issend"] = 0;
			info["wupinorder_statu"] = 1;
			info["wupinorder_idinto"] = 0;
			if(!info.ContainsKey("wupinorder_memo")){info["wupinorder_memo"] = "";}
			if(!info.ContainsKey("wupinorder_person")){info["wupinorder_person"] = 0;}
			if(!info.ContainsKey("wupinorder_login2")){info["wupinorder_login2"] = 0;}
			if(!info.ContainsKey("wupinorder_pic1")){info["wupinorder_pic1"] = "";}
			if(!info.ContainsKey("wupinorder_pic2")){info["wupinorder_pic2"] = "";}
			if(!info.ContainsKey("wupinorder_pic3")){info["wupinorder_pic3"] = "";}
			
			TSHelper ts = new TSHelper(datas_index);
			try{
				// info needs wupinorder_numberinto, plus wupinorder_company, wupinorder_store and
				// wupinorder_member when an SMS is sent. Type, wupin, house and the remaining
				// columns come from the caller.
				string wupinorder_id = ts.Insert(info, "db_wupinorder", "wupinorder_id");
				
				
				ts.TSCommit();
				// The SMS is attempted only after commit, only when issms is 1 and a session was
				// given, and with template type 1. Its result is not inspected, so a failed send
				// still reports success.
				if(issms == 1 && sessionid != ""){
					SendWupinSms(datas_index, info["wupinorder_company"].ToString(), info["wupinorder_store"].ToString(), info["wupinorder_member"].ToString(), wupinorder_id, 1);
				}
				rem.code = 0;
				rem.msg = "操作成功";
				// Re-reads the saved record with the same joins and columns as the list queries,
				// so the caller gets names and the computed stock.
				rem.data = DALHelp.SelectKey(datas_index, "wupinorder_id", wupinorder_id, "db_wupinorder with (nolock) left join db_store with (nolock) on store_id=wupinorder_store left join db_wupin with (nolock) on wupin_id=wupinorder_wupin left join db_house with (nolock) on house_id=wupinorder_house left join db_person with (nolock) on person_id=wupinorder_person left join db_member with (nolock) on member_id=wupinorder_member left join db_login with (nolock) on db_login.login_id=wupinorder_login left join db_login as db_login2 with (nolock) on db_login2.login_id=wupinorder_login2", "wupinorder_id,wupinorder_type,wupinorder_statu,wupinorder_adddate, wupinorder_company,wupinorder_store,wupinorder_numberinto,wupinorder_numberout,wupinorder_numberback,wupinorder_numberinto-wupinorder_numberback as wupinorder_stock,wupinorder_numberjie,wupinorder_areaname,wupinorder_memo,wupinorder_pic1,wupinorder_pic2,wupinorder_pic3,store_name,wupin_name,house_name,person_name,member_name,member_code,db_login.login_name,db_login2.login_name as login_name2");
				return rem;
			}catch(Exception ex){
				Log.WriteSysLog(ex.ToString());
				ts.TSRollback();
				rem.code = -1;
				rem.msg = "系统错误";
				return rem;
			}
		}
		
		/// <summary>
		/// Batch deposit. Every item gets the same defaults as in WupinOrderInto, all are inserted
		/// in one transaction, and only after commit is each one read back into rem.list and sent
		/// an SMS.
		/// </summary>
		public static ReturnModel WupinOrderInto2(int datas_index, List<Dictionary<string, object>> list, int issms, string sessionid)
		{
			ReturnModel rem = new ReturnModel();
			Dictionary<string, object> loginInfo = new Dictionary<string, object>();
			if(sessionid != "")
			{
				BLLBase bllbase = new BLLBase(datas_index);
				rem = bllbase.CheckUserAuthorization(sessionid);
				loginInfo = bllbase.loginInfo;
				if(rem.code != 0){return rem;}
			}
			

			// Defaults are written into the caller's dictionaries in place before any insert, so
			// they stay changed even if the transaction later fails.
			foreach(Dictionary<string, object> info in list)
			{
				info["wupinorder_adddate"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
				info["wupinorder_numberback"] = 0;
				info["wupinorder_numberout"] = 0;
				info["wupinorder_numberjie"] = info["wupinorder_numberinto"];
				info["wupinorder_issend"] = 0;
				info["wupinorder_statu"] = 1;
				info["wupinorder_idinto"] = 0;
				if(!info.ContainsKey("wupinorder_memo")){info["wupinorder_memo"] = "";}
				if(!info.ContainsKey("wupinorder_person")){info["wupinorder_person"] = 0;}
				if(!info.ContainsKey("wupinorder_login2")){info["wupinorder_login2"] = 0;}
				if(!info.ContainsKey("wupinorder_pic1")){info["wupinorder_pic1"] = "";}
				if(!info.ContainsKey("wupinorder_pic2")){info["wupinorder_pic2"] = "";}
				if(!info.ContainsKey("wupinorder_pic3")){info["wupinorder_pic3"] = "";}
			}
			TSHelper ts = new TSHelper(datas_index);
			
			try{
				foreach(Dictionary<string, object> info in list)
				{
					string wupinorder_id = ts.Insert(info, "db_wupinorder", "wupinorder_id");
					// The new id is written back into the same dictionary so the post-commit loop
					// can re-read each record.
					info["wupinorder_id"] = wupinorder_id;
					
				}

				
				ts.TSCommit();
				// rem.list is cast to List<Dictionary<string, object>>, so it must already hold
				// such a list. Re-read rows are appended in input order.
				foreach(Dictionary<string, object> ao in list)
				{
					((List<Dictionary<string, object>>)rem.list).Add((Dictionary<string, object>)DALHelp.SelectKey(datas_index, "wupinorder_id", ao["wupinorder_id"], "db_wupinorder with (nolock) left join db_store with (nolock) on store_id=wupinorder_store left join db_wupin with (nolock) on wupin_id=wupinorder_wupin left join db_house with (nolock) on house_id=wupinorder_house left join db_person with (nolock) on person_id=wupinorder_person left join db_member with (nolock) on member_id=wupinorder_member left join db_login with (nolock) on db_login.login_id=wupinorder_login left join db_login as db_login2 with (nolock) on db_login2.login_id=wupinorder_login2", "wupinorder_id,wupinorder_type,wupinorder_statu,wupinorder_adddate, wupinorder_company,wupinorder_store,wupinorder_numberinto,wupinorder_numberout,wupinorder_numberback,wupinorder_numberinto-wupinorder_numberback as wupinorder_stock,wupinorder_numberjie,wupinorder_areaname,wupinorder_memo,wupinorder_pic1,wupinorder_pic2,wupinorder_pic3,store_name,wupin_name,house_name,person_name,member_name,member_code,db_login.login_name,db_login2.login_name as login_name2"));
					if(issms == 1 && sessionid != ""){
						SendWupinSms(datas_index, ao["wupinorder_company"].ToString(), ao["wupinorder_store"].ToString(), ao["wupinorder_member"].ToString(), ao["wupinorder_id"].ToString(), 1);
					}
				}
				rem.code = 0;
				rem.msg = "操作成功";
				return rem;
			}catch(Exception ex){
				Log.WriteSysLog(ex.ToString());
				ts.TSRollback();
				rem.code = -1;
				rem.msg = "系统错误";
				return rem;
			}
		}
		/// <summary>
		/// Records withdrawals. Each list item names its source deposit in wupinorder_idinto and
		/// the quantity in wupinorder_numberout. The item and house are copied from that deposit,
		/// and the deposit's numberback grows by the quantity.
		/// </summary>
		public static ReturnModel WupinOrderOut(int datas_index, List<Dictionary<string, object>> list, int issms, string sessionid)
		{
			ReturnModel rem = new ReturnModel();
			Dictionary<string, object> loginInfo = new Dictionary<string, object>();
			if(sessionid != "")
			{
				BLLBase bllbase = new BLLBase(datas_index);
				rem = bllbase.CheckUserAuthorization(sessionid);
				loginInfo = bllbase.loginInfo;
				if(rem.code != 0){return rem;}
			}
			

			
			// First pass, outside any transaction: fills defaults and rejects the whole batch with
			// the out-of-stock message if any single withdrawal exceeds its deposit's stored
			// remainder. Nothing is written to the database when this returns.
			foreach(Dictionary<string, object> info in list)
			{
				info["wupinorder_adddate"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
				info["wupinorder_numberback"] = 0;
				info["wupinorder_numberinto"] = 0;
				info["wupinorder_numberjie"] = 0;
				info["wupinorder_issend"] = 0;
				info["wupinorder_statu"] = 1;
				if(!info.ContainsKey("wupinorder_memo")){info["wupinorder_memo"] = "";}
				if(!info.ContainsKey("wupinorder_person")){info["wupinorder_person"] = 0;}
				if(!info.ContainsKey("wupinorder_login2")){info["wupinorder_login2"] = 0;}
				if(!info.ContainsKey("wupinorder_pic1")){info["wupinorder_pic1"] = "";}
				if(!info.ContainsKey("wupinorder_pic2")){info["wupinorder_pic2"] = "";}
				if(!info.ContainsKey("wupinorder_pic3")){info["wupinorder_pic3"] = "";}
				// wupinorder_idinto is required. The deposit is read without nolock.
				string wupinorder_idinto = info["wupinorder_idinto"].ToString();
				Dictionary<string, object> f = DALHelp.SelectKey(datas_index, "wupinorder_id", wupinorder_idinto, "db_wupinorder", "wupinorder_numberinto,wupinorder_numberback,wupinorder_wupin,wupinorder_house");
				// Example: into 10, back 4 and a request of 7 gives 10 - 4 - 7 = -1, which is
				// refused; a request of 6 gives 0 and passes. This pass compares each item only
				// with stored values, so two items drawing on the same deposit both start from the
				// same remainder.
				if(Convert.ToDecimal(f["wupinorder_numberinto"]) - Convert.ToDecimal(f["wupinorder_numberback"]) - Convert.ToDecimal(info["wupinorder_numberout"]) < 0)
				{
					rem.code = -1;
					rem.msg = "库存不足";
					return rem;
				}
				// The withdrawal row takes its item and house from the deposit, overriding any
				// values the caller sent.
				info["wupinorder_wupin"] = f["wupinorder_wupin"];
				info["wupinorder_house"] = f["wupinorder_house"];
			}
			// Because every request passed the first check, the transaction opens only after the
			// input has been validated.
			TSHelper ts = new TSHelper(datas_index);
			
			try{
				foreach(Dictionary<string, object> info in list)
				{
					string wupinorder_idinto = info["wupinorder_idinto"].ToString();
					// Inside the transaction, the conditional UPDATE adds the quantity to the
					// deposit's numberback only if the current remainder still covers it, and
					// OUTPUT returns the new remainder. For into 10, back 4 and out 5, the deposit
					// ends with back 9 and g holds 1. Earlier items in the batch have already
					// raised numberback, so this catches a combined overdraw the first pass cannot
					// see.
					DataRow g = ts.ExecuteReader("update db_wupinorder set wupinorder_numberback=wupinorder_numberback+@wupinorder_numberback output inserted.wupinorder_numberinto-inserted.wupinorder_numberback as wupinorder_numberjie where wupinorder_id=@wupinorder_id and wupinorder_numberinto-wupinorder_numberback>=@wupinorder_numberback",true,DBHelper.CreateParameter("wupinorder_id", DbType.Int32, wupinorder_idinto),DBHelper.CreateParameter("wupinorder_numberback", DbType.Decimal, info["wupinorder_numberout"]));
					// A null row means the WHERE matched nothing, so too little was left. The
					// whole transaction is rolled back, including this batch's earlier inserts and
					// updates.
					if(g != null)
					{
						// The withdrawal record stores the deposit's remainder after this
						// withdrawal as its numberjie. GetWupinSms reports that value as stock for
						// records of type 2.
						info["wupinorder_numberjie"] = g["wupinorder_numberjie"];
					}
					else
					{
						ts.TSRollback();
						rem.code = -1;
						rem.msg = "库存不足";
						return rem;
					}
					// The insert follows the deposit update in the same transaction, so the stored
					// numberjie matches that update's result.
					string wupinorder_id = ts.Insert(info, "db_wupinorder", "wupinorder_id");
					info["wupinorder_id"] = wupinorder_id;
					
				}

				
				ts.TSCommit();
				// After commit, each new record is re-read into rem.list, which again must be a
				// List<Dictionary<string, object>>. An SMS with template type 2 is tried when
				// issms is 1 and a session was given.
				foreach(Dictionary<string, object> ap in list)
				{
					((List<Dictionary<string, object>>)rem.list).Add((Dictionary<string, object>)DALHelp.SelectKey(datas_index, "wupinorder_id", ap["wupinorder_id"], "db_wupinorder with (nolock) left join db_store with (nolock) on store_id=wupinorder_store left join db_wupin with (nolock) on wupin_id=wupinorder_wupin left join db_house with (nolock) on house_id=wupinorder_house left join db_person with (nolock) on person_id=wupinorder_person left join db_member with (nolock) on member_id=wupinorder_member left join db_login with (nolock) on db_login.login_id=wupinorder_login left join db_login as db_login2 with (nolock) on db_login2.login_id=wupinorder_login2", "wupinorder_id,wupinorder_type,wupinorder_statu,wupinorder_adddate, wupinorder_company,wupinorder_store,wupinorder_numberinto,wupinorder_numberout,wupinorder_numberback,wupinorder_numberinto-wupinorder_numberback as wupinorder_stock,wupinorder_numberjie,wupinorder_areaname,wupinorder_memo,wupinorder_pic1,wupinorder_pic2,wupinorder_pic3,store_name,wupin_name,house_name,person_name,member_name,member_code,db_login.login_name,db_login2.login_name as login_name2"));
					if(issms == 1 && sessionid != ""){
						SendWupinSms(datas_index, ap["wupinorder_company"].ToString(), ap["wupinorder_store"].ToString(), ap["wupinorder_member"].ToString(), ap["wupinorder_id"].ToString(), 2);
					}
				}
				rem.code = 0;
				rem.msg = "操作成功";
				return rem;
			}catch(Exception ex){
				Log.WriteSysLog(ex.ToString());
				ts.TSRollback();
				rem.code = -1;
				rem.msg = "系统错误";
				return rem;
			}
		}
		/// <summary>
		/// Cancels a record by setting its status to 2. A withdrawal (type "2") also returns its
		/// quantity to the deposit it drew from. A deposit (type "1") can be cancelled only while
		/// nothing has been withdrawn from it.
		/// </summary>
		public static ReturnModel WupinOrderCancel(int datas_index, string wupinorder_id, string sessionid)
		{
			ReturnModel rem = new ReturnModel();
			Dictionary<string, object> loginInfo = new Dictionary<string, object>();
			if(sessionid != "")
			{
				BLLBase bllbase = new BLLBase(datas_index);
				rem = bllbase.CheckUserAuthorization(sessionid);
				loginInfo = bllbase.loginInfo;
				if(rem.code != 0){return rem;}
			}
			
			// The record is read before the transaction, joined to item and member for the log
			// text. The type, status and quantity checks below all use this snapshot.
			Dictionary<string, object> dic = DALHelp.SelectKey(datas_index, "wupinorder_id", wupinorder_id, "db_wupinorder with (nolock) left join db_wupin with (nolock) on wupin_id=wupinorder_wupin left join db_member with (nolock) on member_id=wupinorder_member", "wupinorder_company,wupinorder_type,wupinorder_statu,wupinorder_numberout,wupinorder_numberback,wupinorder_idinto,member_name,member_code,wupin_name");
			decimal wupinorder_numberout = 0;
			// Only withdrawals carry a quantity to return. For any other type,
			// wupinorder_numberout stays 0 and the deposit update below is skipped.
			if(dic["wupinorder_type"].ToString() == "2")
			{
				wupinorder_numberout = Convert.ToDecimal(dic["wupinorder_numberout"]);
			}
			// Status 2 is the value this method writes, so cancelling the same record a second
			// time is refused.
			if(dic["wupinorder_statu"].ToString() == "2")
			{
				rem.code = -1;
				rem.msg = "当前状态不允许撤销";
				return rem;
			}else if(dic["wupinorder_type"].ToString() == "1" && Convert.ToDecimal(dic["wupinorder_numberback"]) > 0){
				rem.code = -1;
				rem.msg = "当前记录不允许撤销，请先撤销取酒记录";
				return rem;
			}
			
			TSHelper ts = new TSHelper(datas_index);
			try{
				ts.ExecuteNonQuery("update db_wupinorder set wupinorder_statu=2 where wupinorder_id=@wupinorder_id",DBHelper.CreateParameter("wupinorder_id", DbType.Int32, wupinorder_id));
				// Cancelling a withdrawal of 5 from a deposit whose numberback is 9 sets
				// numberback to 4, restoring the remainder of into minus back. Both updates share
				// the transaction, so neither is kept without the other.
				if(wupinorder_numberout>0){
					ts.ExecuteNonQuery("update db_wupinorder set wupinorder_numberback=wupinorder_numberback-@wupinorder_numberout where wupinorder_id=@wupinorder_id",DBHelper.CreateParameter("wupinorder_id", DbType.Int32, dic["wupinorder_idinto"]),DBHelper.CreateParameter("wupinorder_numberout", DbType.Decimal, wupinorder_numberout));
				}
				
				
				ts.TSCommit();
				if(sessionid != "" && loginInfo.Count > 0)
				{
					// Type "1" is logged with the deposit wording, and any other type with the
					// withdrawal wording.
					string opanme = dic["wupinorder_type"].ToString() == "1" ? "存酒" : "取酒";
					LoginBLL.RiziInsert(datas_index, 1, dic["wupinorder_company"].ToString(), loginInfo["login_id"].ToString(), "撤销" + opanme + " " + dic["member_name"] + " " + dic["member_code"] + " " + dic["wupin_name"], "存酒", loginInfo["login_store1"].ToString());
				}	
				rem.code = 0;
				rem.msg = "操作成功";
				return rem;
			}catch(Exception ex){
				Log.WriteSysLog(ex.ToString());
				ts.TSRollback();
				rem.code = -1;
				rem.msg = "系统错误";
				return rem;
			}
		}
		
		/// <summary>
		/// Sends a stock notice to the member's mobile. type picks the store template: 2 uses
		/// store_wupinmsg2, 3 uses store_wupinmsg3, and any other value store_wupinmsg1. Type 3
		/// goes through SmsJuanSend and all others through SmsYuDingSend. The outcome is reported
		/// in rem, and exceptions are caught here.
		/// </summary>
		public static ReturnModel SendWupinSms(int datas_index, string company_id, string store_id, string member_id, string wupinorder_id, int type)
		{
			ReturnModel rem = new ReturnModel();
			try{
				Dictionary<string, object> company_dic = SqlDao.GestDao.CompanyById(datas_index, company_id, true);
				Dictionary<string, object> store_dic = SqlDao.StoreDao.StoreByID(datas_index, store_id, true);
				// The signature is the company's company_sign unless the store has a non-empty
				// store_sign, which then takes precedence.
				string smsqianming = company_dic["company_sign"].ToString();	
				string smsmsg = store_dic["store_wupinmsg1"].ToString();
				if(type == 2){
					smsmsg = store_dic["store_wupinmsg2"].ToString();
				}else if(type == 3){
					smsmsg = store_dic["store_wupinmsg3"].ToString();
				}
				if(store_dic.Count>0 && store_dic["store_sign"].ToString() != "")
				{
					smsqianming = store_dic["store_sign"].ToString();	
				}
				string sendmobile = "";
				// The mobile number is the member's member_code. With no member row it stays
				// empty, and the length test below stops the send.
				Dictionary<string, object> member_dic = SqlDao.MemberDao.MemberLoginById(datas_index, member_id, true);
				if(member_dic.Count>0)
				{
					sendmobile = member_dic["member_code"].ToString();
				}
				// Sends only when the template is non-empty, the number is 11 characters long and
				// starts with "1", and store_smsnumbe converts to a positive integer. Otherwise
				// the result is code -1 with a generic failure message and nothing is sent.
				if(smsmsg != "" && sendmobile.Length==11 && sendmobile.Substring(0,1)=="1" && Convert.ToInt32(store_dic["store_smsnumbe"])>0)
				{
					// GetWupinSms fills the template's # tokens from the record. Only its msg is
					// used; the signature chosen above is passed to the sender separately.
					smsmsg = GetWupinSms(datas_index, company_id, store_id, smsmsg, wupinorder_id).msg;
					bool bo = false;
					if(type == 3)
					{
						bo = Sms.SmsSend.SmsJuanSend(datas_index, company_id, store_id, member_id, sendmobile, smsqianming, smsmsg, 1);
					}else{
						bo = Sms.SmsSend.SmsYuDingSend(datas_index, company_id, store_id, member_id, sendmobile, smsqianming, smsmsg, 1);
					}
					if(bo == true)
					{
						rem.code = 0;
						rem.msg = "发送成功";
					}
					else
					{
						rem.code = -1;
						rem.msg = "发送失败byapi";
					}
				}
				else
				{
					rem.code = -1;
					rem.msg = "发送失败";
				}
			}catch(Exception ex){
				// Any exception, such as a missing key in the company or store dictionary, is
				// logged. msg is set to the failure text, while code keeps the value a new
				// ReturnModel starts with.
				rem.msg = "发送失败";
				Log.WriteSysLog(ex.ToString());
			}
			return rem;
		}
		/// <summary>
		/// Renders an SMS template by replacing #-delimited tokens with store, member and record
		/// values. An empty template returns code 0 with empty msg and attr. A missing store
		/// returns the new ReturnModel unchanged. Otherwise msg holds the rendered text and attr
		/// the signature, chosen as in SendWupinSms.
		/// </summary>
		public static ReturnModel GetWupinSms(int datas_index, string company_id, string store_id, string smsmsg, string wupinorder_id)
		{
			ReturnModel rem = new ReturnModel();
			if(smsmsg != "")
			{
				try{
					Dictionary<string, object> company_dic = SqlDao.GestDao.CompanyById(datas_index, company_id, true);
					Dictionary<string, object> store_dic = SqlDao.StoreDao.StoreByID(datas_index, store_id, true);
					
					// Returns before any store field is read, since the name, phone and address
					// below come from store_dic.
					if(store_dic.Count==0){
						return rem;
					}
					string smsqianming = company_dic["company_sign"].ToString();
					if(store_dic.Count>0 && store_dic["store_sign"].ToString() != "")
					{
						smsqianming = store_dic["store_sign"].ToString();	
					}
					
					string store_name = store_dic["store_name"].ToString();
					string store_tel = store_dic["store_tel"].ToString();
					string store_address = store_dic["store_address"].ToString();
					// With an empty or "0" id, or no matching record, these initial values are the
					// ones substituted into the template.
					string wupin_name = "酒品名称";
					string house_name = "仓库名称";
					// The time defaults to the current moment, formatted to the minute.
					string msgadddate = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
					string msgphone = "18888888888";
					string member_name = "张三";
					string member_sex = "先生";
					string msgmembername = "张先生";
					string msgperson = "员工一";
					string msglogin = "李四";
					string msglogin2 = "王五";
					string msgroom = "包厢一";
					string msginto = "1";
					string msgout = "1";
					string msgstock = "1";
					Dictionary<string, object> wupinorder_dic = new Dictionary<string, object>();
					if(wupinorder_id != "" && wupinorder_id != "0"){
						// The stock column depends on type. For type 2 it is the remainder stored
						// at withdrawal (numberjie); otherwise it is into minus back, so a deposit
						// of 10 with 3 taken shows 7.
						wupinorder_dic = DALHelp.SelectKey(datas_index, "wupinorder_id", wupinorder_id, "db_wupinorder with (nolock) left join db_wupin with (nolock) on wupin_id=wupinorder_wupin left join db_house with (nolock) on house_id=wupinorder_house left join db_person with (nolock) on person_id=wupinorder_person left join db_member with (nolock) on member_id=wupinorder_member left join db_login with (nolock) on db_login.login_id=wupinorder_login left join db_login as db_login2 with (nolock) on db_login2.login_id=wupinorder_login2", "wupinorder_id,wupinorder_adddate, wupinorder_company,wupinorder_store,wupinorder_numberinto,wupinorder_numberout,wupinorder_numberback,case when wupinorder_type=2 then wupinorder_numberjie else wupinorder_numberinto-wupinorder_numberback end as wupinorder_stock,wupinorder_areaname,wupinorder_memo,wupin_name,house_name,person_name,member_name,member_code,member_sex,db_login.login_name,db_login2.login_name as login_name2");
					}
					// SelectKey may return an empty dictionary, in which case every initial value
					// above is kept.
					if(wupinorder_dic.Count>0){
						msgadddate = Convert.ToDateTime(wupinorder_dic["wupinorder_adddate"]).ToString("yyyy-MM-dd HH:mm");
						wupin_name = wupinorder_dic["wupin_name"].ToString();
						house_name = wupinorder_dic["house_name"].ToString();
						member_name = wupinorder_dic["member_name"].ToString();
						msgphone = wupinorder_dic["member_code"].ToString();
						member_sex = wupinorder_dic["member_sex"].ToString();
						// A sex value meaning unknown is blanked before use, so it neither follows
						// the name nor fills the sex token.
						if(member_sex == "未知")
						{
							member_sex = "";
						}
						// The greeting form starts from the stored name. When a sex is known, the
						// two title words are stripped from the name and the sex is appended, so a
						// name that already carries a title does not end up with two.
						msgmembername = member_name;
						if(member_sex != ""){
							msgmembername = msgmembername.Replace("先生","").Replace("女士","") + member_sex;
						}
						msgperson = wupinorder_dic["person_name"].ToString();
						msglogin = wupinorder_dic["login_name"].ToString();
						msglogin2 = wupinorder_dic["login_name2"].ToString();
						msgroom = wupinorder_dic["wupinorder_areaname"].ToString();
						// Quantities are converted to decimal and formatted with G0 before
						// substitution, like the totals in WupinOrderPage.
						msginto = Convert.ToDecimal(wupinorder_dic["wupinorder_numberinto"]).ToString("G0");
						msgout = Convert.ToDecimal(wupinorder_dic["wupinorder_numberout"]).ToString("G0");
						msgstock = Convert.ToDecimal(wupinorder_dic["wupinorder_stock"]).ToString("G0");
					}
					// Replacements run left to right, each applied to the previous result. Tokens
					// the template lacks are simply not found, and text between # marks that
					// matches no entry stays as written.
					string newsmsmsg = smsmsg.Replace("#门店名称#", store_name).Replace("#门店地址#", store_address).Replace("#门店电话#", store_tel).Replace("#某先生/女士#",msgmembername).Replace("#姓名#",member_name).Replace("#性别#",member_sex).Replace("#客户手机号#",msgphone).Replace("#包厢#", msgroom).Replace("#存入数量#", msginto).Replace("#取出数量#", msgout).Replace("#库存剩余#",msgstock).Replace("#酒品名称#",wupin_name).Replace("#仓库名称#",house_name).Replace("#时间#",msgadddate).Replace("#库管员#",msglogin2).Replace("#经手人#", msgperson).Replace("#操作员#",msglogin);
					rem.code = 0;
					rem.msg = newsmsmsg;
					rem.attr = smsqianming;
				}catch(Exception ex){
					// On an exception the error is logged, and the result is code -1 with an empty
					// msg.
					rem.code = -1;
					rem.msg = "";
					Log.WriteSysLog(ex.ToString());
				}
			}
			else
			{
				rem.code = 0;
				rem.msg = "";
				rem.attr = "";
			}
			return rem;
		}
		#endregion

		/// <summary>
		/// Instances carry no state, since every member of the class is static.
		/// </summary>
		public WupinBLL ()
		{
		}
	}
}
