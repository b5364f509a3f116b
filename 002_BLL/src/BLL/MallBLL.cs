using CyriFen;
using SqlDao;
using System;
using System.Collections.Generic;
using System.Data;

namespace BLL
{
	/// <summary>
	/// 商城订单
	/// </summary>
	public class MallBLL
	{
		/// <summary>
		/// 字段名是否可以安全拼入SQL
		/// </summary>
		/// <param name="field"></param>
		/// <returns></returns>
		private static bool IsSafeField(string field)
		{
			// Accepts only a leading letter or underscore followed by letters, digits, underscores
			// or dots. So "mall_adddate" and "db_member.member_name" pass, while anything
			// containing spaces, quotes, commas or parentheses fails. An empty string fails
			// because the pattern needs at least one character. MallWhere and MallItemWhere call
			// it before concatenating a caller-supplied column name into SQL.
			return System.Text.RegularExpressions.Regex.IsMatch(field, @"^[A-Za-z_][A-Za-z0-9_\.]*$");
		}
		/// <summary>
		/// 组合SQL查询
		/// </summary>
		/// <param name="whereObj"></param>
		/// <returns></returns>
		public static WhereModel MallWhere(Dictionary<string, object> whereObj)
		{
			// Each filter becomes a " and ..." fragment plus a matching named parameter in
			// where.para. A clause is added only when its key is present in whereObj and its
			// value's ToString is non-empty, so an empty dictionary yields an empty where string
			// and no parameters.
			WhereModel where = new WhereModel();
			System.Text.StringBuilder whereStr = new System.Text.StringBuilder();
			// Date filters default to mall_adddate. A datefield value replaces the default only if
			// it passes IsSafeField; otherwise the default is kept without any error.
			string datefield = "mall_adddate";
			if (whereObj.ContainsKey("datefield") && whereObj["datefield"].ToString() != "" && IsSafeField(whereObj["datefield"].ToString()))
			{
				datefield = whereObj["datefield"].ToString();
			}
			// startdate and enddate are each optional and both bounds are inclusive, so passing
			// only one of them gives an open-ended range on the chosen date column.
			if (whereObj.ContainsKey("startdate") && whereObj["startdate"].ToString() != "")
			{
				whereStr.Append(" and " + datefield + ">=@startdate");
				where.para.Add(DBHelper.CreateParameter("startdate", DbType.DateTime, whereObj["startdate"]));
			}
			if (whereObj.ContainsKey("enddate") && whereObj["enddate"].ToString() != "")
			{
				whereStr.Append(" and " + datefield + "<=@enddate");
				where.para.Add(DBHelper.CreateParameter("enddate", DbType.DateTime, whereObj["enddate"]));
			}
			// The keyword filter is an exact equality on the column named by keyfield, not a
			// partial match. It is added only when keyword is non-empty and keyfield passes
			// IsSafeField.
			if (whereObj.ContainsKey("keyword") && whereObj["keyword"].ToString() != "" && IsSafeField(whereObj["keyfield"].ToString()))
			{
				whereStr.Append(" and " + whereObj["keyfield"].ToString() + "=@keyword");
				where.para.Add(DBHelper.CreateParameter("keyword", DbType.String, whereObj["keyword"]));
			}
			if (whereObj.ContainsKey("mall_member") && whereObj["mall_member"].ToString() != "")
			{
				whereStr.Append(" and mall_member=@mall_member");
				where.para.Add(DBHelper.CreateParameter("mall_member", DbType.Int32, whereObj["mall_member"]));
			}
			// member_member is qualified with db_member because the select joins db_member twice
			// (the second time as db_member2), and an unqualified name would be ambiguous.
			if (whereObj.ContainsKey("member_member") && whereObj["member_member"].ToString() != "")
			{
				whereStr.Append(" and db_member.member_member=@member_member");
				where.para.Add(DBHelper.CreateParameter("member_member", DbType.Int32, whereObj["member_member"]));
			}
			if (whereObj.ContainsKey("mall_type") && whereObj["mall_type"].ToString() != "")
			{
				whereStr.Append(" and mall_type=@mall_type");
				where.para.Add(DBHelper.CreateParameter("mall_type", DbType.Int16, whereObj["mall_type"]));
			}
			if (whereObj.ContainsKey("mall_company") && whereObj["mall_company"].ToString() != "")
			{
				whereStr.Append(" and mall_company=@mall_company");
				where.para.Add(DBHelper.CreateParameter("mall_company", DbType.Int32, whereObj["mall_company"]));
			}
			// company_jt has no mall_ prefix, so it resolves only when the FROM clause in use
			// supplies that column through one of its joins.
			if (whereObj.ContainsKey("company_jt") && whereObj["company_jt"].ToString() != "")
			{
				whereStr.Append(" and company_jt=@company_jt");
				where.para.Add(DBHelper.CreateParameter("company_jt", DbType.Int32, whereObj["company_jt"]));
			}
			if (whereObj.ContainsKey("mall_store") && whereObj["mall_store"].ToString() != "")
			{
				whereStr.Append(" and mall_store=@mall_store");
				where.para.Add(DBHelper.CreateParameter("mall_store", DbType.Int32, whereObj["mall_store"]));
			}
			if (whereObj.ContainsKey("mall_songtype") && whereObj["mall_songtype"].ToString() != "")
			{
				whereStr.Append(" and mall_songtype=@mall_songtype");
				where.para.Add(DBHelper.CreateParameter("mall_songtype", DbType.Int16, whereObj["mall_songtype"]));
			}
			if (whereObj.ContainsKey("mall_paytype") && whereObj["mall_paytype"].ToString() != "")
			{
				whereStr.Append(" and mall_paytype=@mall_paytype");
				where.para.Add(DBHelper.CreateParameter("mall_paytype", DbType.Int16, whereObj["mall_paytype"]));
			}
			if (whereObj.ContainsKey("mall_statu") && whereObj["mall_statu"].ToString() != "")
			{
				// The value "3" is special: it becomes mall_statu>2 with no parameter, matching
				// every status from 3 upward, including the 5 and 7 set by MallAfter and
				// MallComplete. Any other value is an exact match on the status.
				if (whereObj["mall_statu"].ToString() == "3")
				{
					whereStr.Append(" and mall_statu>2");
				}
				else
				{
					whereStr.Append(" and mall_statu=@mall_statu");
					where.para.Add(DBHelper.CreateParameter("mall_statu", DbType.Int16, whereObj["mall_statu"]));
				}
			}
			if (whereObj.ContainsKey("mall_ispay") && whereObj["mall_ispay"].ToString() != "")
			{
				whereStr.Append(" and mall_ispay=@mall_ispay");
				where.para.Add(DBHelper.CreateParameter("mall_ispay", DbType.Int16, whereObj["mall_ispay"]));
			}
			if (whereObj.ContainsKey("mall_isok") && whereObj["mall_isok"].ToString() != "")
			{
				whereStr.Append(" and mall_isok=@mall_isok");
				where.para.Add(DBHelper.CreateParameter("mall_isok", DbType.Int16, whereObj["mall_isok"]));
			}
			if (whereObj.ContainsKey("mall_isafter") && whereObj["mall_isafter"].ToString() != "")
			{
				whereStr.Append(" and mall_isafter=@mall_isafter");
				where.para.Add(DBHelper.CreateParameter("mall_isafter", DbType.Int16, whereObj["mall_isafter"]));
			}
			if (whereObj.ContainsKey("mall_iscommission") && whereObj["mall_iscommission"].ToString() != "")
			{
				whereStr.Append(" and mall_iscommission=@mall_iscommission");
				where.para.Add(DBHelper.CreateParameter("mall_iscommission", DbType.Int16, whereObj["mall_iscommission"]));
			}
			// Removes the leading " and" (four characters) and prefixes "where". Example:
			// startdate plus mall_member gives " and mall_adddate>=@startdate and
			// mall_member=@mall_member", which becomes "where mall_adddate>=@startdate and
			// mall_member=@mall_member". Every clause is longer than five characters, so this test
			// only tells empty from non-empty.
			if (whereStr.Length > 5)
			{
				whereStr.Remove(0, 4);
				whereStr.Insert(0, "where");
			}
			where.where = whereStr.ToString();
			return where;
		}
		/// <summary>
		/// 分页查询
		/// </summary>
		/// <param name="page"></param>
		/// <param name="limit"></param>
		/// <param name="whereObj"></param>
		/// <param name="orderStr"></param>
		/// <param name="type"></param>
		/// <param name="sessionid"></param>
		/// <returns></returns>
		public static PageModel MallPage(int datas_index,
			int page,
			int limit,
			Dictionary<string, object> whereObj,
			string orderStr,
			string type,
			string sessionid)
		{
			PageModel retuObj = new PageModel();
			ReturnModel reObj;
			// An empty sessionid skips the back-office check entirely. A failed check copies its
			// code and msg into the PageModel and returns before any query runs.
			if (sessionid != "")
			{
				BLLBase bll = new BLLBase(datas_index);
				reObj = bll.CheckUserAuthorization(sessionid);

				if (reObj.code != 0)
				{
					retuObj.code = reObj.code;
					retuObj.msg = reObj.msg;
					return retuObj;
				}
			}
			WhereModel where = MallWhere(whereObj);
			// The FROM clause joins db_member twice: once on mall_member for the order's member,
			// and again as db_member2 on mall_commission_m, whose name, code and face come back as
			// member_name2, member_code2 and member_face2. All joins are left joins, so an order
			// without a matching company, member or store still appears, with nulls in those
			// columns.
			var m_ctype_abiao = "db_mall with (nolock) left join db_company with (nolock) on company_id=mall_company left join db_member with (nolock) on db_member.member_id=mall_member left join db_store with (nolock) on store_id=mall_store left join db_member as db_member2 with (nolock) on db_member2.member_id=mall_commission_m";
			// mall_paymoney is derived: below status 3 it is
			// mall_total-mall_youhui+mall_songmoney, otherwise the stored column. Example: total
			// 100, youhui 10, songmoney 5 at status 1 gives 95. mall_money subtracts
			// mall_aftermoney from the stored mall_paymoney column, not from the derived alias,
			// because an alias is not visible inside the same select list.
			string m_ctype_selestr = "mall_id,mall_type,mall_bianhao,mall_company,mall_statu,mall_adddate,mall_paydate,mall_total,mall_totalp,case when mall_statu<3 then mall_total-mall_youhui+mall_songmoney else mall_paymoney end as mall_paymoney,mall_youhui,mall_songtype,mall_songmoney,mall_paymoney - mall_aftermoney as mall_money,mall_prepayid,mall_commission,mall_memo,mall_isafter,mall_iscommission,mall_aftermoney,mall_commission_m,mall_afterdate,mall_ispay,mall_isok,mall_iscancel,db_member.member_name,db_member.member_code,db_member.member_face,db_member2.member_name as member_name2,db_member2.member_code as member_code2,db_member2.member_face as member_face2,store_name,company_pinpai";
			var m_ctype_tableId = "mall_id";
			var m_ctype_groupStr = "";
			// Each entry is a column that PageHelp sums over the whole filtered set, not just the
			// current page. Every key is read back from SumInfo by name below, so adding or
			// renaming a sum means changing both places.
			Dictionary<string, string> sumField = new Dictionary<string, string>();
			sumField.Add("mall_total", "mall_total");
			sumField.Add("mall_totalp", "mall_totalp");
			sumField.Add("mall_paymoney", "mall_paymoney");
			sumField.Add("mall_youhui", "mall_youhui");
			sumField.Add("mall_money", "mall_money");
			sumField.Add("mall_commission", "mall_commission");
			sumField.Add("mall_songmoney", "mall_songmoney");
			sumField.Add("mall_aftermoney", "mall_aftermoney");
			PageHelp pageHelp = new PageHelp(datas_index);
			pageHelp.PageIndex = page;
			pageHelp.PageSize = limit;
			pageHelp.PageSelectBy(where.where,
				m_ctype_abiao,
				m_ctype_selestr,
				orderStr, 
				sumField, 
				m_ctype_tableId, 
				m_ctype_groupStr,
				where.para.ToArray());
			// Each total is converted to decimal and then to a string: money totals use "F2" (two
			// decimals, e.g. 1234.5 becomes "1234.50"), and mall_totalp uses "G0". The same
			// dictionary object is rewritten in place, which is why data below shows the formatted
			// values.
			Dictionary<string, object> sumInfo = (Dictionary<string, object>)pageHelp.SumInfo;
			sumInfo["mall_total"] = Convert.ToDecimal(sumInfo["mall_total"]).ToString("F2");
			sumInfo["mall_totalp"] = Convert.ToDecimal(sumInfo["mall_totalp"]).ToString("G0");
			sumInfo["mall_paymoney"] = Convert.ToDecimal(sumInfo["mall_paymoney"]).ToString("F2");
			sumInfo["mall_youhui"] = Convert.ToDecimal(sumInfo["mall_youhui"]).ToString("F2");
			sumInfo["mall_money"] = Convert.ToDecimal(sumInfo["mall_money"]).ToString("F2");
			sumInfo["mall_commission"] = Convert.ToDecimal(sumInfo["mall_commission"]).ToString("F2");
			sumInfo["mall_songmoney"] = Convert.ToDecimal(sumInfo["mall_songmoney"]).ToString("F2");
			sumInfo["mall_aftermoney"] = Convert.ToDecimal(sumInfo["mall_aftermoney"]).ToString("F2");
			retuObj.code = 0;
			retuObj.msg = "";
			retuObj.page = pageHelp.PageIndex;
			retuObj.count = pageHelp.RecordCount;
			retuObj.list = pageHelp.rows;
			// list carries the current page's rows and data carries the formatted totals for all
			// matching rows.
			retuObj.data = pageHelp.SumInfo;
			// With type "getitem", each order row on the page gets a goodsList of its mallitem
			// rows joined to db_goods, fetched with one extra query per order. Any other type
			// value leaves the rows unchanged.
			if (type == "getitem")
			{
				List<Dictionary<string, object>> mallList = (List<Dictionary<string, object>>)retuObj.list;
				for (int i = 0; i < mallList.Count; i++)
				{
					// mallitem_goodsitem comes back as mallitem_goodsitem and mallitem_goodsitem2
					// concatenated into a single display name.
					List<Dictionary<string, object>> goodsList = DALHelp.Selects(datas_index,@"select mallitem_id,mallitem_type,mallitem_mall,mallitem_company,mallitem_statu,mallitem_sellnumber,mallitem_price,mallitem_pricep,mallitem_goodsitem+mallitem_goodsitem2 as mallitem_goodsitem,mallitem_aftercan,mallitem_afternumber,mallitem_goods,mallitem_songtype,goods_id,goods_name,goods_pic1,goods_pic2,goods_class from db_mallitem with (nolock) left join db_goods with (nolock) on goods_id=mallitem_goods where mallitem_mall=@mallitem_mall",
					DBHelper.CreateParameter("mallitem_mall", DbType.Int32, mallList[i]["mall_id"]));
					mallList[i].Add("goodsList", goodsList);
				}
			}

			return retuObj;
		}
		/// <summary>
		/// 查询订单
		/// </summary>
		/// <param name="whereObj"></param>
		/// <param name="orderStr"></param>
		/// <param name="sessionid"></param>
		/// <param name="type"></param>
		/// <returns></returns>
		public static ReturnModel MallSelect(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid, string type = "")
		{
			// Uses the same filters, joins and select list as MallPage but without paging or
			// totals: DALHelp.SelectBy returns every matching row in orderStr order. When
			// authorization runs, retuObj is the object CheckUserAuthorization returned, and its
			// code and msg are reset at the end.
			ReturnModel retuObj = new ReturnModel();
			if (sessionid != "")
			{
				BLLBase bll = new BLLBase(datas_index);
				retuObj = bll.CheckUserAuthorization(sessionid);

				if (retuObj.code != 0)
				{
					return retuObj;
				}
			}
			WhereModel where = MallWhere(whereObj);
			var ctype_abiao = "db_mall with (nolock) left join db_company with (nolock) on company_id=mall_company left join db_member with (nolock) on db_member.member_id=mall_member left join db_store with (nolock) on store_id=mall_store left join db_member as db_member2 with (nolock) on db_member2.member_id=mall_commission_m";
			string ctype_selestr = "mall_id,mall_type,mall_bianhao,mall_company,mall_statu,mall_adddate,mall_paydate,mall_total,mall_totalp,case when mall_statu<3 then mall_total-mall_youhui+mall_songmoney else mall_paymoney end as mall_paymoney,mall_youhui,mall_songtype,mall_songmoney,mall_paymoney - mall_aftermoney as mall_money,mall_prepayid,mall_commission,mall_memo,mall_isafter,mall_iscommission,mall_aftermoney,mall_commission_m,mall_afterdate,mall_ispay,mall_isok,mall_iscancel,db_member.member_name,db_member.member_code,db_member.member_face,db_member2.member_name as member_name2,db_member2.member_code as member_code2,db_member2.member_face as member_face2,store_name,company_pinpai";
			retuObj.list = DALHelp.SelectBy(datas_index, where.where, ctype_abiao, ctype_selestr, orderStr, where.para.ToArray());
			if (type == "getitem")
			{
				List<Dictionary<string, object>> mallList = (List<Dictionary<string, object>>)retuObj.list;
				for (int i = 0; i < mallList.Count; i++)
				{
					List<Dictionary<string, object>> goodsList = DALHelp.Selects(datas_index,@"select mallitem_id,mallitem_type,mallitem_mall,mallitem_company,mallitem_statu,mallitem_sellnumber,mallitem_price,mallitem_pricep,mallitem_goodsitem+mallitem_goodsitem2 as mallitem_goodsitem,mallitem_aftercan,mallitem_afternumber,mallitem_goods,mallitem_songtype,goods_id,goods_name,goods_pic1,goods_pic2,goods_class from db_mallitem with (nolock) left join db_goods with (nolock) on goods_id=mallitem_goods where mallitem_mall=@mallitem_mall",
					DBHelper.CreateParameter("mallitem_mall", DbType.Int32, mallList[i]["mall_id"]));
					mallList[i].Add("goodsList", goodsList);
				}
			}
			retuObj.code = 0;
			retuObj.msg = "";
			return retuObj;
		}
		/// <summary>
		/// 查询一个
		/// </summary>
		/// <param name="mall_id"></param>
		/// <param name="type"></param>
		/// <returns></returns>
		public static ReturnModel MallOne(int datas_index, int mall_id, string type)
		{
			// Reads one db_mall row by primary key with all its columns and no authorization
			// check. code is set to 0 whatever SelectKey returns, so callers have to inspect data.
			// With "getitem", the items go into list rather than being nested in data, and they
			// also carry goods_ismoneyf.
			ReturnModel retuObj = new ReturnModel();
			retuObj.code = 0;
			retuObj.data = BLLHelp.SelectKey(datas_index, "mall_id", mall_id, "db_mall with (nolock)", "*");
			if (type == "getitem")
			{
				retuObj.list = DALHelp.Selects(datas_index,"select mallitem_id,mallitem_mall,mallitem_company,mallitem_sellnumber,mallitem_price,mallitem_pricep,mallitem_goodsitem+mallitem_goodsitem2 as mallitem_goodsitem,mallitem_aftercan,mallitem_afternumber,goods_id,goods_name,goods_pic1,goods_pic2,goods_class,goods_ismoneyf from db_mallitem with (nolock) left join db_goods with (nolock) on goods_id=mallitem_goods where mallitem_mall=@mallitem_mall",
					DBHelper.CreateParameter("mallitem_mall", DbType.Int32, mall_id));
			}
			return retuObj;
		}
		/// <summary>
		/// 下单
		/// </summary>
		/// <param name="store_id"></param>
		/// <param name="member_id"></param>
		/// <param name="mall_total"></param>
		/// <param name="mall_totalp"></param>
		/// <param name="list"></param>
		/// <param name="mall_memo"></param>
		/// <param name="mall_paytype"></param>
		/// <returns></returns>
		public static ReturnModel MallInsert(int datas_index, 
			string store_id,
			string member_id,
			decimal mall_total,
			decimal mall_totalp, 
			List<Dictionary<string,object>> list,
			string mall_memo,
			string mall_paytype,
			string mall_type,
			string member_member)
		{
			// Works in two phases. It first validates and prices the cart without writing
			// anything, then applies the stock changes, an optional points sale, the header, its
			// items and the juanstock entries in one TSHelper transaction. Both the member and the
			// store must exist, and mall_company is taken from the store, not from the caller.
			ReturnModel reObj = new ReturnModel();
			Dictionary<string, object> member = MemberDao.MemberLoginById(datas_index, member_id, true);
			if (member.Count == 0)
			{
				reObj.code = -1;
				reObj.msg = "会员不存在！";
				return reObj;
			}
			Dictionary<string, object> store = StoreDao.StoreByID(datas_index, store_id, true);
			if (store.Count == 0)
			{
				reObj.code = -1;
				reObj.msg = "门店不存在！";
				return reObj;
			}
			string mall_company = store["store_company"].ToString();
			// bianhao from Utils.CreateID is shared by the header and every item (as
			// mallitem_bianhao). dateStr keeps milliseconds and is reused for adddate and, when
			// the order is paid, for paydate on both the header and the items.
			string bianhao = Utils.CreateID;
			string dateStr = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
			short mall_ispay = 0;
			int mall_statu = 1;
			// A non-positive total for a member other than "0" makes the order paid at creation:
			// mall_ispay becomes 1, status becomes 3, and pay type "3" overrides the caller's
			// mall_paytype. Example: a total of 0 for member 15 is paid immediately, while a total
			// of 0 for member_id "0" stays unpaid at status 1.
			if (mall_total <= 0 && member_id!="0"){
				mall_ispay = 1;
				mall_statu = 3; 
				mall_paytype = "3";
			}
			// Header columns start from fixed values. mall_commission and mall_commission_m are
			// added only after the item loop, and mall_order is overwritten if a points sale is
			// created.
			Dictionary<string, object> mallData = new Dictionary<string, object>();
			if (mall_ispay == 1)
			{
				mallData.Add("mall_paydate", dateStr);
			}
			mallData.Add("mall_type", mall_type);
			mallData.Add("mall_company", mall_company);

			mallData.Add("mall_store", store_id);

			mallData.Add("mall_statu", mall_statu);
			mallData.Add("mall_ispay", mall_ispay);
			mallData.Add("mall_iscancel", 0);
			mallData.Add("mall_isok", 0);

			mallData.Add("mall_bianhao", bianhao);

			mallData.Add("mall_member", member_id);

			mallData.Add("mall_adddate", dateStr);

			mallData.Add("mall_paytype", mall_paytype);

			mallData.Add("mall_total", mall_total);
			mallData.Add("mall_totalp", mall_totalp);
			mallData.Add("mall_paymoney", 0);
			mallData.Add("mall_youhui", 0);
			mallData.Add("mall_prepayid", "");
			mallData.Add("mall_jsapi", "");
			mallData.Add("mall_wxid", "");
			mallData.Add("mall_memo", mall_memo);

			mallData.Add("mall_isafter", 0);

			mallData.Add("mall_iscommission", 0);
			mallData.Add("mall_songtype", 1);
			mallData.Add("mall_songmoney", 0);

			mallData.Add("mall_aftermoney", 0);
			mallData.Add("mall_order", 0);
			// mall_commission_m stays "0" unless a commission member is found below, and while it
			// is "0" every item's commission is forced to zero.
			decimal mall_commission = 0;
			string mall_commission_m = "0";
			List<Dictionary<string, object>> malliteminsert = new List<Dictionary<string, object>>();
			try
			{
				// The member's own member_member field supplies a default commission member. A
				// non-empty member_member argument that resolves to an existing member then
				// replaces it, so the argument takes precedence over the stored link.
				if (member.Count > 0 && Convert.ToInt32(member["member_member"]) != 0) {
					Dictionary<string, object> member_me = MemberDao.MemberLoginById(datas_index, member["member_member"].ToString(), true);
					if (member_me.Count > 0) {
						mall_commission_m = member_me["member_id"].ToString();	
					}
				} 
				if (member_member != "")
				{
					Dictionary<string, object> member_me = MemberDao.MemberLoginById(datas_index, member_member, true);
					if (member_me.Count > 0) {
						mall_commission_m = member_me["member_id"].ToString();
					}
				} 
				// First pass over the cart: checks each entry against db_goods and builds its item
				// row without writing to the database. Any failed check returns immediately with a
				// message naming the 1-based position or the goods name. An exception in this
				// phase returns its full text in msg.
				for (int i = 0; i < list.Count; i++)
				{
					// goods_stocktype is preset to "1" and then replaced from the goods row. The
					// second pass reads it back from the same dictionary. This means the caller's
					// list entries are modified: goods_stocktype and goods_name are written into
					// them.
					list[i]["goods_stocktype"]="1";
					int goodsId = Convert.ToInt32(list[i]["goods_id"]);
					decimal buyNum = Convert.ToDecimal(list[i]["buy_num"]);
					decimal goodsPrice = Convert.ToDecimal(list[i]["goods_price"]);
					decimal goodsPricep = 0;
					if (list[i].ContainsKey("goods_pricep")) {
						goodsPricep = Convert.ToDecimal(list[i]["goods_pricep"]);	
					} 
					string goodsName = list[i]["goodsitem_name"].ToString();
					string goodsItemName2 = list[i].ContainsKey("goodsitem_name2") ? list[i]["goodsitem_name2"].ToString() : "";
					
					// goodsitem_id is optional, and a missing or empty value becomes 0. With 0,
					// stock is checked and deducted at goods level; with a positive id, at spec
					// level.
					int goodsItemId = (list[i].ContainsKey("goodsitem_id") && list[i]["goodsitem_id"].ToString()!="") ? Convert.ToInt32(list[i]["goodsitem_id"]) : 0;
					if (buyNum <= 0)
					{
						reObj.code = -1;
						reObj.msg = "第【"+ (i+1).ToString() + "】个商品购买数量格式不正确！"+goodsId.ToString();
						return reObj;
					}
					// Only goods with goods_type 8, goods_isok 1 and goods_isdel 0 are found here.
					// Any other goods row yields null and the order is rejected as delisted.
					DataRow goodsRow = DBHelper.DBNList[datas_index].ExecuteReader("select goods_id,goods_company,goods_name,goods_stocktype,goods_stock,goods_stockx,goods_stockxmin,goods_price,goods_commissiontype,goods_commission,goods_class,goods_startdate,goods_enddate from db_goods with (nolock) where goods_id=@goods_id and goods_type=8 and goods_isok=1 and goods_isdel=0",true, DBHelper.CreateParameter("goods_id", DbType.Int32, goodsId));
					if (goodsRow != null)
					{
						list[i]["goods_stocktype"]=goodsRow["goods_stocktype"].ToString();
					}
					else
					{
						reObj.code = -1;
						reObj.msg = "第【" + (i + 1).ToString() + "】个商品已下架！"+goodsId.ToString();
						return reObj;
					}
					list[i]["goods_name"] = goodsRow["goods_name"];
					// A null goods_startdate or goods_enddate means that side of the sale window
					// is open. Otherwise the current time must lie between the two dates.
					if (goodsRow["goods_startdate"] != DBNull.Value && Convert.ToDateTime(goodsRow["goods_startdate"])>DateTime.Now)
					{
						reObj.code = -1;
						reObj.msg = "【" + list[i]["goods_name"].ToString() + "】还没到售卖时间！";
						return reObj;
					}
					if (goodsRow["goods_enddate"] != DBNull.Value && Convert.ToDateTime(goodsRow["goods_enddate"]) < DateTime.Now)
					{
						reObj.code = -1;
						reObj.msg = "【" + list[i]["goods_name"].ToString() + "】已结束售卖！";
						return reObj;
					}
					
					// goodsStock stays null when a goodsitem_id is given but no goodsitem row
					// exists, and that fails the stock check below for stock-tracked goods.
					string goodsStock = null;
					decimal goodsstockx = Convert.ToDecimal(goodsRow["goods_stockx"]);
					decimal goodsstockxmin = Convert.ToDecimal(goodsRow["goods_stockxmin"]);
					decimal goodsItemStockx = 0;
					if (goodsItemId > 0) {
						DataRow goodsItemRow = DBHelper.DBNList[datas_index].ExecuteReader("select goodsitem_stock,goodsitem_stockx from db_goodsitem with (nolock) where goodsitem_id=@goodsitem_id",true, DBHelper.CreateParameter("goodsitem_id", DbType.Int32, goodsItemId));
						if (goodsItemRow != null)
						{
							goodsStock = goodsItemRow["goodsitem_stock"].ToString();
							goodsItemStockx = Convert.ToDecimal(goodsItemRow["goodsitem_stockx"]);
						}
					} else {
						goodsStock = goodsRow["goods_stock"].ToString();
					}

					// Only stock type 1 is checked here. This check reads with nolock and compares
					// a single cart line's quantity. The decrement in the second pass tests the
					// stock again against the value the update actually produced.
					if (Convert.ToInt16(list[i]["goods_stocktype"]) == 1 && (goodsStock ==null || Convert.ToDecimal(goodsStock)<buyNum))
					{
						reObj.code = 20002;
						reObj.msg = "【" + list[i]["goods_name"].ToString() + "】库存不足！";
						return reObj;
					}
					// thisgoDatNum totals buy_num over every cart line with the same goods_id, so
					// two specs of one product count together against goods-level limits.
					decimal thisgoDatNum = 0;
					for (int ic = 0; ic < list.Count; ic++)
					{
						if (Convert.ToInt32(list[ic]["goods_id"]) == goodsId)
						{
							thisgoDatNum += Convert.ToDecimal(list[ic]["buy_num"]);
						}
					}
					// Per-member limits. sellNum is the member's earlier net quantity of this
					// goods (sold minus returned, across all their items). The spec limit compares
					// only this line's buyNum, while the goods limit compares the cart total.
					// Example: goods_stockx 5, sellNum 3 and cart lines of 1 and 2 give 3+3=6>5,
					// so the order is rejected and the message says 2 may still be bought.
					if ((goodsstockx>0 || goodsItemStockx>0) && member.Count>0) {
						decimal sellNum = Convert.ToDecimal(DBHelper.DBNList[datas_index].ExecuteScalar("select isnull(sum(mallitem_sellnumber-mallitem_afternumber),0) from db_mallitem with (nolock) where mallitem_member=@mallitem_member and mallitem_goods=@mallitem_goods", DBHelper.CreateParameter("mallitem_member", DbType.Int32, member["member_id"]), DBHelper.CreateParameter("mallitem_goods", DbType.Int32, goodsId)));
						if (goodsItemStockx > 0 && buyNum + sellNum > goodsItemStockx)
						{
							reObj.code = -1;
							reObj.msg = "【" + list[i]["goods_name"].ToString() +"】【"+goodsName+ goodsItemName2 + "】限购" + goodsItemStockx.ToString() + "份，你还可购买" + (goodsItemStockx - sellNum).ToString() + "份！";
							return reObj;
						}

						if (goodsstockx > 0 && thisgoDatNum + sellNum > goodsstockx)
						{
							reObj.code = -1;
							reObj.msg = "【" + list[i]["goods_name"].ToString() + "】限购" + goodsstockx.ToString() + "份，你还可购买" + (goodsstockx - sellNum).ToString() + "份！";
							return reObj;
						}
					}
					// The minimum quantity applies to the cart total for the goods, not to each
					// line. Example: goods_stockxmin 2 with a single line of 1 is rejected, but
					// two lines of 1 each pass.
					if (goodsstockxmin > 0)
					{
						if (thisgoDatNum < goodsstockxmin)
						{
							reObj.code = -1;
							reObj.msg = "【" + list[i]["goods_name"].ToString() + "】最少限购" + goodsstockxmin.ToString() + "份！";
							return reObj;
						}
					}
					decimal goodsCommission = Convert.ToDecimal(goodsRow["goods_commission"]);
					short goodsCommissionType = Convert.ToInt16(goodsRow["goods_commissiontype"]);
					if (mall_commission_m == "0")
					{
						goodsCommission = 0;
					}
					// Commission type 0 uses goods_commission as a fixed amount per unit. Any
					// other type keeps two decimals of goods_commission and divides by 100.
					// Example: goods_commission 12.345 with type 1 gives floor(1234.5)/10000 =
					// 0.1234 per unit.
					decimal itemCommission = goodsCommissionType == 0 ? goodsCommission : Math.Floor(goodsCommission * 100) / 10000;
					 
					// The commission accumulates unrounded and is floored to cents only after the
					// loop. Example: 0.1234 per unit × 3 units = 0.3702, stored on the header as
					// 0.37.
					mall_commission += itemCommission * buyNum;

					// Each item row copies the header's company, store, type, pay type, status and
					// dates. mallitem_mall is unknown until the header is inserted and is added
					// afterwards.
					Dictionary<string, object> malliteminItem = new Dictionary<string, object>();
					
					if (mall_ispay == 1)
					{
						malliteminItem.Add("mallitem_paydate", dateStr);
					}
					malliteminItem.Add("mallitem_company", mall_company);
					
					malliteminItem.Add("mallitem_store", store_id);
					malliteminItem.Add("mallitem_type", mall_type);
					malliteminItem.Add("mallitem_paytype", mall_paytype);

					malliteminItem.Add("mallitem_openid", member["member_openid"]);

					malliteminItem.Add("mallitem_bianhao", bianhao);

					malliteminItem.Add("mallitem_goods", goodsId);

					malliteminItem.Add("mallitem_member", member_id);

					malliteminItem.Add("mallitem_statu", mall_statu);
					malliteminItem.Add("mallitem_ispay", mall_ispay);
					malliteminItem.Add("mallitem_iscancel", 0);
					malliteminItem.Add("mallitem_isok", 0);

					malliteminItem.Add("mallitem_adddate", dateStr);

					malliteminItem.Add("mallitem_sellnumber", buyNum);
					malliteminItem.Add("mallitem_price", goodsPrice);

					malliteminItem.Add("mallitem_pricep", goodsPricep);
					malliteminItem.Add("mallitem_youhuiprice", 0);

					malliteminItem.Add("mallitem_goodsitem", goodsName);
					malliteminItem.Add("mallitem_goodsitem2", goodsItemName2);
					malliteminItem.Add("mallitem_goodsitemid", goodsItemId);

					malliteminItem.Add("mallitem_commission", itemCommission);

					malliteminItem.Add("mallitem_songtype", 1);
					malliteminItem.Add("mallitem_aftercan", 1);
					malliteminItem.Add("mallitem_afternumber", 0);
					
					malliteminsert.Add(malliteminItem);
				}
			}
			catch (Exception ex)
			{
				Log.WriteSysLog(ex.ToString()+"b");
				reObj.code = -1;
				reObj.msg = ex.ToString();
				return reObj;
			}
			mall_commission = Math.Floor(mall_commission * 100) / 100;
			mallData.Add("mall_commission", mall_commission);
			mallData.Add("mall_commission_m", mall_commission_m);
			// issellDate has second precision, unlike dateStr, and is used only for
			// member_selldate.
			string issellDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
			TSHelper tsh = new TSHelper(datas_index);
			try
			{
				// Second pass, inside the transaction. Stock is decremented with OUTPUT inserted
				// so the post-update value can be tested, and a negative result rolls everything
				// back with code 20002. For a spec line the goods row is decremented first, then
				// row is replaced by the spec's result, so the negative test applies to the spec
				// stock. Goods that do not track stock only have goods_sellnumber increased.
				for (int ic = 0; ic < list.Count; ic++)
				{
					string goodsId = list[ic]["goods_id"].ToString();
					decimal buyNum = Convert.ToDecimal(list[ic]["buy_num"]);
					string goodsName = list[ic]["goodsitem_name"].ToString();
					string goodsItemName2 = list[ic].ContainsKey("goodsitem_name2") ? list[ic]["goodsitem_name2"].ToString() : "";
					int goodsItemId = (list[ic].ContainsKey("goodsitem_id") && list[ic]["goodsitem_id"].ToString() != "") ? Convert.ToInt32(list[ic]["goodsitem_id"]) : 0;
					if (Convert.ToInt16(list[ic]["goods_stocktype"]) == 1)
					{
						DataRow row = tsh.ExecuteReader("update db_goods set goods_stock=goods_stock-@sellnumber,goods_sellnumber=goods_sellnumber+@sellnumber output inserted.goods_stock where goods_id=@goods_id", true, DBHelper.CreateParameter("goods_id", DbType.Int32, goodsId), DBHelper.CreateParameter("sellnumber", DbType.Decimal, buyNum));
						if (goodsItemId > 0)
						{
							row = tsh.ExecuteReader("update db_goodsitem set goodsitem_stock=goodsitem_stock-@sellnumber output inserted.goodsitem_stock as goods_stock where goodsitem_id=@goodsitem_id", true, DBHelper.CreateParameter("goodsitem_id", DbType.Int32, goodsItemId), DBHelper.CreateParameter("sellnumber", DbType.Decimal, buyNum));

						}
						if (row != null && Convert.ToDecimal(row["goods_stock"]) < 0)
						{
							tsh.TSRollback();
							reObj.code = 20002;
							reObj.msg = "【" + list[ic]["goods_name"].ToString() + "】库存不足！";
							return reObj;
						}
					}
					else
					{
						tsh.ExecuteNonQuery("update db_goods set goods_sellnumber=goods_sellnumber+@sellnumber where goods_id=@goods_id", DBHelper.CreateParameter("goods_id", DbType.Int32, goodsId), DBHelper.CreateParameter("sellnumber", DbType.Decimal, buyNum));
					}
				}
				// A paid order carrying points (mall_totalp > 0) first creates a sale through
				// OrderBLL.SellSave on the same transaction, with zero money and the points as
				// order_pointf. Its order_id is stored in mall_order. A non-zero code from
				// SellSave rolls back and is returned to the caller as is.
				if (mall_ispay == 1 && member.Count > 0 && mall_totalp>0)
				{
					Dictionary<string, object> orderobj = new Dictionary<string, object>();
					orderobj["order_company"] = mall_company;
					orderobj["order_store"] = store_id;
					orderobj["order_member"] = member_id;
					orderobj["order_money"] = 0;
					orderobj["order_moneyf"] = 0;
					orderobj["order_pointf"] = mall_totalp;
					orderobj["order_memo"] = "在线商城";
					orderobj["order_issms"] = 0;
					orderobj["order_isline"] = 1;
					reObj = OrderBLL.SellSave(datas_index, orderobj, new List<Dictionary<string, object>>(), "", tsh);
					if (reObj.code != 0)
					{
						tsh.TSRollback();
						return reObj;
					}
					mallData["mall_order"] = ((Dictionary<string, object>)reObj.data)["order_id"];
				}
				// The header insert returns mall_id, which is linked into every item row before
				// the bulk insert. It is also added to mallData, so the caller receives it in
				// data.
				string mall_id= tsh.Insert(mallData, "db_mall", "mall_id");
				mallData.Add("mall_id", mall_id);
				for (int i = 0; i < malliteminsert.Count; i++)
				{
					malliteminsert[i].Add("mallitem_mall", mall_id);
				}
				tsh.Inserts(malliteminsert, "db_mallitem");
				// For a paid order this stamps member_selldate, then reads back the new item rows
				// to get their ids and creates juanstock entries for each item through
				// OrderBLL.JuansInsert. Any failure there rolls back the whole order.
				if (mall_ispay == 1 && member.Count > 0)
				{
					tsh.ExecuteNonQuery("update db_member set member_selldate=@member_selldate where member_id=@member_id", DBHelper.CreateParameter("member_id", DbType.Int32, member["member_id"]), DBHelper.CreateParameter("member_selldate", DbType.DateTime, issellDate));
					List<Dictionary<string, object>> mallitemList = DALHelp.Selects(datas_index, @"select mallitem_id,mallitem_sellnumber,mallitem_goods from db_mallitem with (nolock) left join db_goods with (nolock) on goods_id=mallitem_goods where mallitem_mall=@mallitem_mall",
					DBHelper.CreateParameter("mallitem_mall", DbType.Int32, mall_id));
					//生成券出库
					for (int ic = 0; ic < mallitemList.Count; ic++)
					{
						string goodsId = mallitemList[ic]["mallitem_goods"].ToString();
						int buyNum = Convert.ToInt16(mallitemList[ic]["mallitem_sellnumber"]);
						Dictionary<string, object> juanstockInsert = new Dictionary<string, object>();
						juanstockInsert["juanstock_company"] = mallData["mall_company"];

						juanstockInsert["juanstock_store"] = mallData["mall_store"];

						juanstockInsert["juanstock_member"] = mallData["mall_member"];

						juanstockInsert["juanstock_goods"] = goodsId;
						juanstockInsert["number"] = buyNum;
						juanstockInsert["juanstock_mallitem"] = mallitemList[ic]["mallitem_id"];
						juanstockInsert["juanstock_memo2"] = "";
						juanstockInsert["juanstock_login"] = 0;
						reObj = OrderBLL.JuansInsert(datas_index, juanstockInsert, "", tsh);
						if (reObj.code != 0)
						{
							tsh.TSRollback();
							return reObj;
						}
					}
				}
				// Commit happens only after every write above has succeeded. Any early return
				// before this point has already called TSRollback.
				tsh.TSCommit();
				if (member.Count > 0 && mall_ispay == 1)
				{
					// For paid orders the member is loaded again by id with the last argument
					// false, after the commit, as MallPay and MallComplete also do.
					MemberDao.MemberLoginById(datas_index, member["member_id"].ToString(), false);
				}
				reObj.code = 0;
				reObj.msg = "操作成功";
				reObj.data = mallData;
			}
			catch (Exception ex)
			{
				Log.WriteSysLog(ex.ToString() + "a");
				tsh.TSRollback();
				reObj.code = -1;
				reObj.msg = "系统错误，请重试";
				return reObj;
			}
			return reObj;
		}
		/// <summary>
		/// 修改备注
		/// </summary>
		/// <param name="mall_id"></param>
		/// <param name="mall_memo"></param>
		/// <param name="sessionid"></param>
		/// <returns></returns>
		public static ReturnModel MallUpdateMemo(int datas_index, string mall_id, string mall_memo, string sessionid)
		{
			// Overwrites mall_memo outside any transaction and without a status check. An id that
			// matches no row still reports success.
			ReturnModel reObj = new ReturnModel();
			Dictionary<string, object> login = new Dictionary<string, object>();
			if (sessionid != "")
			{
				BLLBase bll = new BLLBase(datas_index);
				reObj = bll.CheckUserAuthorization(sessionid);
				login = bll.loginInfo;
				if (reObj.code != 0)
				{
					return reObj;
				}
			}
			DBHelper.DBNList[datas_index].ExecuteNonQuery("update db_mall set mall_memo=@mall_memo where mall_id=@mall_id", DBHelper.CreateParameter("mall_id", DbType.Int32, mall_id), DBHelper.CreateParameter("mall_memo", DbType.String, mall_memo));
			reObj.code = 0;
			reObj.msg = "操作成功";
			return reObj;
		}

		/// <summary>
		/// 确认付款
		/// </summary>
		/// <param name="mall_id"></param>
		/// <returns></returns>
		public static ReturnModel MallPay(int datas_index, string mall_id, string mall_paytype, string mall_wxid, string sessionid)
		{
			// Marks an unpaid order as paid. Code 99 is returned when the order is missing or
			// mall_ispay is already 1, so a second call for the same order changes nothing.
			ReturnModel reObj = new ReturnModel();
			Dictionary<string, object> login = new Dictionary<string, object>();
			if (sessionid != "")
			{
				BLLBase bll = new BLLBase(datas_index);
				reObj = bll.CheckUserAuthorization(sessionid);
				login = bll.loginInfo;
				if (reObj.code != 0)
				{
					return reObj;
				}
			}
			// The amount due is computed here as mall_total-mall_youhui+mall_songmoney, the same
			// expression MallPage shows as mall_paymoney for orders below status 3.
			Dictionary<string, object> mallRow = DALHelp.SelectKey(datas_index, "mall_id", mall_id, "db_mall with (nolock)", "mall_company,mall_store,mall_member,mall_bianhao,mall_total-mall_youhui+mall_songmoney as mall_paymoney,mall_totalp,mall_ispay,mall_iscancel");
			if (mallRow.Count == 0 || Convert.ToInt16(mallRow["mall_ispay"])==1)
			{
				reObj.code = 99;
				reObj.msg = "订单状态发生改变，请刷新数据！";
				return reObj;
			}
			// The item rows, with goods_stocktype taken from the current goods row, and the member
			// are read before the transaction starts.
			List<Dictionary<string, object>> malliteminList = DALHelp.Selects(datas_index, @"select mallitem_id,mallitem_sellnumber,mallitem_goods,mallitem_goodsitemid,goods_stocktype from db_mallitem with (nolock) left join db_goods with (nolock) on goods_id=mallitem_goods where mallitem_mall=@mallitem_mall",
					DBHelper.CreateParameter("mallitem_mall", DbType.Int32, mall_id));
			string dateStr = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
			Dictionary<string, object> member = MemberDao.MemberLoginById(datas_index, mallRow["mall_member"].ToString(), true);
			TSHelper ts = new TSHelper(datas_index);
			try
			{
				string orderidsql = "";
				// Pay type "3" with a non-zero amount creates a sale through SellSave that carries
				// the amount as both order_money and order_moneyf, plus the points, with
				// order_issms 1. Otherwise, if the order has points, a points-only sale is created
				// with zero money and order_issms 0. Otherwise only member_selldate is stamped.
				// The first two cases append ",mall_order=<id>" to the header update.
				if (mall_paytype == "3" && Convert.ToDecimal(mallRow["mall_paymoney"]) != 0)
				{
					Dictionary<string, object> orderobj = new Dictionary<string, object>();
					orderobj["order_company"] = mallRow["mall_company"];
					orderobj["order_store"] = mallRow["mall_store"];
					orderobj["order_member"] = mallRow["mall_member"];
					orderobj["order_money"] = mallRow["mall_paymoney"];
					orderobj["order_moneyf"] = mallRow["mall_paymoney"];
					orderobj["order_pointf"] = mallRow["mall_totalp"];
					orderobj["order_memo"] = "在线商城";
					orderobj["order_issms"] = 1;
					orderobj["order_isline"] = 1;
					reObj = OrderBLL.SellSave(datas_index, orderobj, new List<Dictionary<string, object>>(), "", ts);
					if (reObj.code != 0)
					{
						ts.TSRollback();
						return reObj;
					}
					orderidsql = ",mall_order="+((Dictionary<string, object>)reObj.data)["order_id"].ToString();
				}
				else if (Convert.ToDecimal(mallRow["mall_totalp"]) > 0)
				{
					Dictionary<string, object> orderobj = new Dictionary<string, object>();
					orderobj["order_company"] = mallRow["mall_company"];
					orderobj["order_store"] = mallRow["mall_store"];
					orderobj["order_member"] = mallRow["mall_member"];
					orderobj["order_money"] = 0;
					orderobj["order_moneyf"] = 0;
					orderobj["order_pointf"] = mallRow["mall_totalp"];
					orderobj["order_memo"] = "在线商城";
					orderobj["order_issms"] = 0;
					orderobj["order_isline"] = 1;
					reObj = OrderBLL.SellSave(datas_index, orderobj, new List<Dictionary<string, object>>(), "", ts);
					if (reObj.code != 0)
					{
						ts.TSRollback();
						return reObj;
					}
					orderidsql = ",mall_order=" + ((Dictionary<string, object>)reObj.data)["order_id"].ToString();
				}
				else
				{
					ts.ExecuteNonQuery("update db_member set member_selldate=@member_selldate where member_id=@member_id", DBHelper.CreateParameter("member_id", DbType.Int32, mallRow["mall_member"]), DBHelper.CreateParameter("member_selldate", DbType.DateTime, dateStr));
				}

				// The header gets status 3, the paid flag, the new pay type, mall_wxid, a paymoney
				// recomputed from its own columns, and dateStr as paydate. All of its items then
				// get the same status, paid flag, pay type and date.
				ts.ExecuteNonQuery("update db_mall set mall_statu=3,mall_ispay=1,mall_paytype=@mall_paytype,mall_wxid=@mall_wxid,mall_paymoney=mall_total-mall_youhui+mall_songmoney,mall_paydate='" + dateStr + "'" + orderidsql + " where mall_id=@mall_id", DBHelper.CreateParameter("mall_id", DbType.Int32, mall_id), DBHelper.CreateParameter("mall_paytype", DbType.Int16, mall_paytype), DBHelper.CreateParameter("mall_wxid", DbType.String, mall_wxid));

				ts.ExecuteNonQuery("update db_mallitem set mallitem_statu=3,mallitem_ispay=1,mallitem_paytype=@mallitem_paytype,mallitem_paydate='" + dateStr + "' where mallitem_mall=@mall_id", DBHelper.CreateParameter("mall_id", DbType.Int32, mall_id), DBHelper.CreateParameter("mallitem_paytype", DbType.Int16, mall_paytype));
				// An order cancelled earlier had its stock returned by MallCancel, so paying it
				// applies the same deductions again: spec stock and goods stock for stock type 1,
				// and the sold count for every item.
				if (Convert.ToInt16(mallRow["mall_iscancel"]) == 1)
				{
					for (int i = 0; i < malliteminList.Count; i++)
					{
						string goodsId = malliteminList[i]["mallitem_goods"].ToString();
						// orderidsql is reused here as the goods update fragment: either empty or
						// ",goods_stock=goods_stock-@sellnumber".
						orderidsql = "";
						if (Convert.ToInt16(malliteminList[i]["goods_stocktype"]) == 1)
						{
							orderidsql = ",goods_stock=goods_stock-@sellnumber";
							if (Convert.ToInt32(malliteminList[i]["mallitem_goodsitemid"]) > 0)
							{
								ts.ExecuteNonQuery("update db_goodsitem set goodsitem_stock=goodsitem_stock-@sellnumber where goodsitem_id=@goodsitem_id", DBHelper.CreateParameter("goodsitem_id", DbType.Int32, malliteminList[i]["mallitem_goodsitemid"]), DBHelper.CreateParameter("sellnumber", DbType.Decimal, malliteminList[i]["mallitem_sellnumber"]));
							}
						}
						ts.ExecuteNonQuery("update db_goods set goods_sellnumber=goods_sellnumber+@sellnumber" + orderidsql + " where goods_id=@goods_id", DBHelper.CreateParameter("goods_id", DbType.Int32, goodsId), DBHelper.CreateParameter("sellnumber", DbType.Decimal, malliteminList[i]["mallitem_sellnumber"]));
					}
				}
				// Every item gets juanstock entries through OrderBLL.JuansInsert, as in a paid
				// MallInsert, and any failure rolls back the whole payment.
				for (int i = 0; i < malliteminList.Count; i++)
				{
					string goodsId = malliteminList[i]["mallitem_goods"].ToString();
					int buyNum = Convert.ToInt16(malliteminList[i]["mallitem_sellnumber"]);
					Dictionary<string, object> juanstockInsert = new Dictionary<string, object>();
					juanstockInsert["juanstock_company"] = mallRow["mall_company"];

					juanstockInsert["juanstock_store"] = mallRow["mall_store"];

					juanstockInsert["juanstock_member"] = mallRow["mall_member"];

					juanstockInsert["juanstock_goods"] = goodsId;
					juanstockInsert["number"] = buyNum;
					juanstockInsert["juanstock_mallitem"] = malliteminList[i]["mallitem_id"];
					juanstockInsert["juanstock_memo2"] = "";
					juanstockInsert["juanstock_login"] = 0;
					reObj = OrderBLL.JuansInsert(datas_index, juanstockInsert, "", ts);
					if (reObj.code != 0)
					{
						ts.TSRollback();
						return reObj;
					}
				}
				ts.TSCommit();
				if (member.Count > 0)
				{
					MemberDao.MemberLoginById(datas_index, member["member_id"].ToString(), false);
				}
				reObj.code = 0;
				reObj.msg = "操作成功";
			}
			catch (Exception ex)
			{
				Log.WriteSysLog(ex.ToString());
				ts.TSRollback();
				reObj.code = -1;
				reObj.msg = "系统错误";
				return reObj;
			}
			// The log entry is written only for back-office calls with pay type "9", after the
			// commit and outside the transaction.
			if (sessionid != "" && login!=null && login.Count>0 && mallRow.Count > 0 && mall_paytype == "9")
			{
				LoginBLL.RiziInsert(datas_index, 1, mallRow["mall_company"].ToString(), login["login_id"].ToString(),  "订单手工收款 " + mallRow["mall_bianhao"].ToString(), "订单", "0");
			}
			return reObj;
		}
		/// <summary>
		/// 删除
		/// </summary>
		/// <param name="mall_id"></param>
		/// <param name="member_sessionid"></param>
		/// <param name="sessionid"></param>
		/// <returns></returns>
		public static ReturnModel MallDelete(int datas_index,
			string mall_id,
			string member_sessionid,
			string sessionid)
		{
			// Deletes only orders already cancelled (mall_iscancel not 0). A back-office session
			// must pass authorization. Otherwise a member session id is required, must not be
			// blank or "0", and the order's mall_member must equal that member's id.
			ReturnModel reObj = new ReturnModel();
			Dictionary<string, object> login = new Dictionary<string, object>();
			Dictionary<string, object> member = new Dictionary<string, object>();
			if (sessionid != "")
			{
				BLLBase bll = new BLLBase(datas_index);
				reObj = bll.CheckUserAuthorization(sessionid);
				login = bll.loginInfo;
				if (reObj.code != 0)
				{
					return reObj;
				}
			}
			else
			{
				if (member_sessionid.Trim() == "" || member_sessionid.Trim() == "0")
				{
					reObj.code = -1;
					reObj.msg = "请先登陆";
					return reObj;
				}
				member = MemberDao.MemberLoginBySessionId(datas_index, member_sessionid);
				if (member.Count == 0)
				{
					reObj.code = -1;
					reObj.msg = "请先登陆";
					return reObj;
				}
			}
			Dictionary<string, object> mallRow = DALHelp.SelectKey(datas_index, "mall_id", mall_id, "db_mall with (nolock)", "mall_company,mall_bianhao,mall_iscancel,mall_member");
			if (mallRow.Count == 0 || Convert.ToInt16(mallRow["mall_iscancel"]) == 0 || (member.Count > 0 && mallRow["mall_member"].ToString() != member["member_id"].ToString()))
			{
				reObj.code = -1;
				reObj.msg = "订单状态发生改变，请刷新数据！";
				return reObj;
			}
			TSHelper tsh = new TSHelper(datas_index);
			try
			{
				// The header and its items are deleted in the same transaction. Stock is not
				// touched here, because MallCancel already returned it.
				tsh.Delete("mall_id", mall_id, "db_mall");
				tsh.ExecuteNonQuery("delete from db_mallitem where mallitem_mall=@mallitem_mall", DBHelper.CreateParameter("mallitem_mall", DbType.Int32, mall_id));
				tsh.TSCommit();
				reObj.code = 0;
				reObj.msg = "操作成功";
				if (sessionid != "" && login != null && login.Count > 0 && mallRow.Count > 0)
				{
					LoginBLL.RiziInsert(datas_index, 1, mallRow["mall_company"].ToString(), login["login_id"].ToString(), "订单删除 " + mallRow["mall_bianhao"].ToString(), "订单", "0");
				}
				return reObj;
			}
			catch (Exception ex)
			{
				tsh.TSRollback();
				Log.WriteSysLog(ex.ToString());
				reObj.code = -1;
				reObj.msg = "系统错误";
				return reObj;
			}
		}
		/// <summary>
		/// 取消订单
		/// </summary>
		/// <param name="mall_id"></param>
		/// <param name="member_sessionid"></param>
		/// <param name="sessionid"></param>
		/// <returns></returns>
		public static ReturnModel MallCancel(int datas_index,
			string mall_id,
			string member_sessionid,
			string sessionid)
		{
			// The value "system" for member_sessionid skips the member lookup, so memberRow stays
			// empty and no ownership test applies. A blank or "0" member session is logged with
			// the client IP and rejected.
			ReturnModel reObj = new ReturnModel();
			Dictionary<string, object> login = new Dictionary<string, object>();
			Dictionary<string, object> memberRow = new Dictionary<string, object>();
			if (sessionid != "")
			{
				BLLBase bll = new BLLBase(datas_index);
				reObj = bll.CheckUserAuthorization(sessionid);
				login = bll.loginInfo;
				if (reObj.code != 0)
				{
					return reObj;
				}
			}
			else
			{
				if (member_sessionid != "system")
				{
					if (member_sessionid.Trim() == "" || member_sessionid.Trim() == "0")
					{
						Log.WriteSysLog("取消订单未成功没有sessionid "+ mall_id + "|" + member_sessionid + "|" + Utils.GetClientIP());
						reObj.code = -1;
						reObj.msg = "请先登陆";
						return reObj;
					}
					memberRow = MemberDao.MemberLoginBySessionId(datas_index, member_sessionid);
					if (memberRow.Count == 0)
					{
						Log.WriteSysLog("取消订单未成功未找到会员 " + mall_id + "|" + member_sessionid + "|" + Utils.GetClientIP());
						reObj.code = -1;
						reObj.msg = "请先登陆";
						return reObj;
					}
				}
			}
			Dictionary<string, object> mallRow = DALHelp.SelectKey(datas_index, "mall_id", mall_id, "db_mall with (nolock)", "mall_company,mall_bianhao,mall_statu,mall_member,mall_prepayid");
			// Only status 1 can be cancelled. Orders already paid (status 3 and above) or already
			// cancelled (0) are refused, as is a member cancelling another member's order.
			if (mallRow.Count == 0 || Convert.ToInt16(mallRow["mall_statu"]) != 1 || (memberRow.Count > 0 && mallRow["mall_member"].ToString() != memberRow["member_id"].ToString()))
			{
				reObj.code = -1;
				reObj.msg = "订单状态发生改变，请刷新数据！";
				return reObj;
			}
			List<Dictionary<string, object>> malliteminList = DALHelp.Selects(datas_index, @"select mallitem_id,mallitem_company,mallitem_sellnumber,mallitem_goods,mallitem_goodsitemid,goods_stocktype from db_mallitem with (nolock) left join db_goods with (nolock) on goods_id=mallitem_goods where mallitem_mall=@mallitem_mall",
					DBHelper.CreateParameter("mallitem_mall", DbType.Int32, mall_id));
			TSHelper tsh = new TSHelper(datas_index);
			try
			{
				// Sets status 0 and iscancel 1 on the header and its items, then undoes
				// MallInsert's stock work for each item: spec stock and goods stock go back up for
				// stock type 1, and goods_sellnumber goes down for every item.
				tsh.ExecuteNonQuery("update db_mall set mall_statu=0,mall_iscancel=1 where mall_id=@mall_id", DBHelper.CreateParameter("mall_id", DbType.Int32, mall_id));
				tsh.ExecuteNonQuery("update db_mallitem set mallitem_statu=0,mallitem_iscancel=1 where mallitem_mall=@mallitem_mall", DBHelper.CreateParameter("mallitem_mall", DbType.Int32, mall_id));
				for (int i = 0; i < malliteminList.Count; i++)
				{
					string goodsId = malliteminList[i]["mallitem_goods"].ToString();
					string orderidsql = "";
					if (Convert.ToInt16(malliteminList[i]["goods_stocktype"]) == 1)
					{
						orderidsql = ",goods_stock=goods_stock+@sellnumber";
						if (Convert.ToInt32(malliteminList[i]["mallitem_goodsitemid"]) > 0){
							tsh.ExecuteNonQuery("update db_goodsitem set goodsitem_stock=goodsitem_stock+@sellnumber where goodsitem_id=@goodsitem_id", DBHelper.CreateParameter("goodsitem_id", DbType.Int32, malliteminList[i]["mallitem_goodsitemid"]), DBHelper.CreateParameter("sellnumber", DbType.Decimal, malliteminList[i]["mallitem_sellnumber"]));
						 
						}
					}
					
					tsh.ExecuteNonQuery("update db_goods set goods_sellnumber=goods_sellnumber-@sellnumber" + orderidsql + " where goods_id=@goods_id", DBHelper.CreateParameter("goods_id", DbType.Int32, goodsId), DBHelper.CreateParameter("sellnumber", DbType.Decimal, malliteminList[i]["mallitem_sellnumber"]));
				}
				tsh.TSCommit();
				if (memberRow.Count > 0)
				{
					// After the commit, the member row loaded from the session is stored in the
					// cache under "member_<datas_index>_<member_id>". This runs only for
					// member-initiated cancels.
					Utils.SetCache("member_" + datas_index.ToString() + "_" + memberRow["member_id"].ToString(), memberRow);
				}
				reObj.code = 0;
				reObj.msg = "操作成功";
				if (sessionid != "" && login != null && login.Count > 0 && mallRow.Count > 0)
				{
					LoginBLL.RiziInsert(datas_index, 1, mallRow["mall_company"].ToString(), login["login_id"].ToString(), "订单取消 " + mallRow["mall_bianhao"].ToString(), "订单", "0");
				}
				return reObj;
			}
			catch (Exception ex)
			{
				Log.WriteSysLog(ex.ToString());
				tsh.TSRollback();
				reObj.code = -1;
				reObj.msg = "系统错误";
				return reObj;
			}
		}

		/// <summary>
		/// 商城总订单完成
		/// </summary>
		/// <param name="mall_id"></param>
		/// <param name="sessionid"></param>
		/// <returns></returns>
		public static ReturnModel MallComplete(int datas_index,
			string mall_id,
			string sessionid)
		{
			// Finishes a paid order that is not yet complete (mall_ispay 1, mall_isok 0), setting
			// status 7 and mall_isok 1 on the header and its items. A header at return status 5
			// also has its return settled here.
			ReturnModel reObj = new ReturnModel();
			Dictionary<string, object> login = new Dictionary<string, object>();
			if (sessionid != "")
			{
				BLLBase bll = new BLLBase(datas_index);
				reObj = bll.CheckUserAuthorization(sessionid);
				login = bll.loginInfo;
				if (reObj.code != 0)
				{
					return reObj;
				}
			}
			Dictionary<string, object> mallRow= DALHelp.SelectKey(datas_index, "mall_id", mall_id, "db_mall with (nolock)", "mall_id,mall_company,mall_bianhao,mall_paytype,mall_member,mall_paymoney,mall_paymoney-mall_aftermoney as mall_money,mall_adddate,mall_statu,mall_ispay,mall_isok,mall_order");
			if (mallRow.Count==0 || Convert.ToInt16(mallRow["mall_ispay"])==0 || Convert.ToInt16(mallRow["mall_isok"]) == 1)
			{
				reObj.code = -1;
				reObj.msg = "订单状态发生改变，请刷新数据！";
				return reObj;
			}
			Dictionary<string, object> member = new Dictionary<string, object>();
			string dateStr = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
			TSHelper tsh = new TSHelper(datas_index);
			try
			{
				decimal returnMoney = 0;
				if (Convert.ToInt16(mallRow["mall_statu"]) == 5)
				{
					// One statement updates every item and, through OUTPUT deleted, returns each
					// item's values from before the update, so mallitem_statu still shows 5 for
					// items under return. The refund is the sum of afternumber × (price −
					// youhuiprice), capped at mall_money (amount paid minus earlier refunds).
					// Example: 2 units at 30 with 5 off gives 50, and with mall_money 40 the
					// refund becomes 40.
					DataTable malliteminList = tsh.ExecuteReader("update db_mallitem set mallitem_statu=7,mallitem_isok=1,mallitem_afterdate=@afterdate output deleted.mallitem_id,deleted.mallitem_sellnumber,deleted.mallitem_afternumber,deleted.mallitem_price,deleted.mallitem_youhuiprice,deleted.mallitem_songtype,deleted.mallitem_goods,deleted.mallitem_goodsitemid,deleted.mallitem_statu,db_goods.goods_stocktype from db_mallitem left join db_goods with (nolock) on goods_id=mallitem_goods where mallitem_mall=@mallitem_mall", DBHelper.CreateParameter("mallitem_mall", DbType.Int32, mall_id),
					DBHelper.CreateParameter("afterdate", DbType.DateTime, dateStr));
					foreach (DataRow row in malliteminList.Rows)
					{
						returnMoney += Convert.ToDecimal(row["mallitem_afternumber"]) *(Convert.ToDecimal(row["mallitem_price"])- Convert.ToDecimal(row["mallitem_youhuiprice"]));
					}
					if (returnMoney> Convert.ToDecimal(mallRow["mall_money"])) {
						returnMoney = Convert.ToDecimal(mallRow["mall_money"]); 
					}
					// The capped refund is added to mall_aftermoney in the same transaction that
					// closes the header.
					tsh.ExecuteNonQuery("update db_mall set mall_statu=7,mall_isok=1,mall_aftermoney=mall_aftermoney+@mall_aftermoney,mall_afterdate=@afterdate where mall_id=@mall_id", DBHelper.CreateParameter("mall_id", DbType.Int32, mall_id), DBHelper.CreateParameter("mall_aftermoney", DbType.Decimal, returnMoney), DBHelper.CreateParameter("afterdate", DbType.DateTime, dateStr));
					// Stock and sold counts are returned only for items whose pre-update status
					// was 5 and whose afternumber is positive. For stock type 1, goods stock and,
					// when a spec id is set, spec stock are restored as well.
					for (int i = 0; i < malliteminList.Rows.Count; i++)
					{
						if (Convert.ToInt16(malliteminList.Rows[i]["mallitem_statu"]) == 5 && Convert.ToDecimal(malliteminList.Rows[i]["mallitem_afternumber"])>0)
						{
							string goodsId = malliteminList.Rows[i]["mallitem_goods"].ToString();
							string orderidsql = "";
							if (Convert.ToInt16(malliteminList.Rows[i]["goods_stocktype"]) == 1)
							{
								orderidsql = ",goods_stock=goods_stock+@sellnumber";
								if (Convert.ToInt32(malliteminList.Rows[i]["mallitem_goodsitemid"]) > 0)
								{
									tsh.ExecuteNonQuery("update db_goodsitem set goodsitem_stock=goodsitem_stock+@sellnumber where goodsitem_id=@goodsitem_id", DBHelper.CreateParameter("goodsitem_id", DbType.Int32, malliteminList.Rows[i]["mallitem_goodsitemid"]), DBHelper.CreateParameter("sellnumber", DbType.Decimal, malliteminList.Rows[i]["mallitem_afternumber"]));

								}
							}
							tsh.ExecuteNonQuery("update db_goods set goods_sellnumber=goods_sellnumber-@sellnumber" + orderidsql + " where goods_id=@goods_id", DBHelper.CreateParameter("goods_id", DbType.Int32, goodsId), DBHelper.CreateParameter("sellnumber", DbType.Decimal,malliteminList.Rows[i]["mallitem_afternumber"]));
						}
					}
					// The refund route depends on mall_paytype. Types 1 and 2 call
					// WeixinPayBLL.MallRefund with the original paid amount, the refund, a new
					// number from Utils.CreateID and mode 1, and a failure rolls everything back
					// with a message advising an offline refund. Type 3 reverses the linked sale
					// through OrderBLL.SellAfter when the member exists and mall_order is not "0".
					// Other pay types move no money.
					if (returnMoney > 0)
					{
						if (Convert.ToInt16(mallRow["mall_paytype"]) == 1 || Convert.ToInt16(mallRow["mall_paytype"]) == 2) {
							decimal orderMoneyot = Convert.ToDecimal(mallRow["mall_paymoney"]);
							ReturnModel reObj1 =  WeixinPayBLL.MallRefund(datas_index, 
								mallRow["mall_company"].ToString(),
								mallRow["mall_bianhao"].ToString(),
								Utils.CreateID,
								orderMoneyot, returnMoney, 
								Convert.ToInt16(mallRow["mall_paytype"]), 1);
							if (reObj1.code != 0)
							{
								reObj.code = -1;
								reObj.msg = reObj1.msg + "\n\n建议使用线下退款处理";
								tsh.TSRollback();
								return reObj;
							}
						} else  if (Convert.ToInt16(mallRow["mall_paytype"]) == 3)
						{
							member = MemberDao.MemberLoginById(datas_index, mallRow["mall_member"].ToString(), true);
							if (member.Count > 0 && mallRow["mall_order"].ToString() !="0") {
								reObj = OrderBLL.SellAfter(datas_index, mallRow["mall_order"].ToString(), "", tsh);
								if (reObj.code != 0)
								{
									tsh.TSRollback();
									return reObj;
								}
							}
						}
						// juanAllBuyNum goes down by the number of unused (juanstock_statu 0)
						// juanstock rows deleted for each returned item, and member_juannumber is
						// then adjusted by that negative total. Example: 3 rows deleted across two
						// items gives −3, so member_juannumber drops by 3. Used rows are left in
						// place.
						int juanAllBuyNum = 0; 
						for (int i = 0; i < malliteminList.Rows.Count; i++)
						{
							if (Convert.ToInt16(malliteminList.Rows[i]["mallitem_statu"]) == 5 && Convert.ToDecimal(malliteminList.Rows[i]["mallitem_afternumber"]) > 0)
							{
								int delj = tsh.ExecuteNonQuery("delete from db_juanstock where juanstock_mallitem=@juanstock_mallitem and juanstock_statu=0", DBHelper.CreateParameter("juanstock_mallitem", DbType.Int32, malliteminList.Rows[i]["mallitem_id"]));
								juanAllBuyNum -= delj;
							}
						}
						if (juanAllBuyNum != 0)
						{
							tsh.ExecuteNonQuery("update db_member set member_juannumber=member_juannumber+@member_juannumber where member_id=@member_id", DBHelper.CreateParameter("member_id", DbType.Int32, mallRow["mall_member"]), DBHelper.CreateParameter("member_juannumber", DbType.Int32, juanAllBuyNum));
						}
					}
				}
				else
				{
					// Without a pending return, the header and its items are only marked status 7
					// and isok 1.
					tsh.ExecuteNonQuery("update db_mallitem set mallitem_statu=7,mallitem_isok=1 where mallitem_mall=@mallitem_mall", DBHelper.CreateParameter("mallitem_mall", DbType.Int32, mall_id));
					tsh.ExecuteNonQuery("update db_mall set mall_statu=7,mall_isok=1 where mall_id=@mall_id", DBHelper.CreateParameter("mall_id", DbType.Int32, mall_id));
				}
				tsh.TSCommit();
				// member is loaded only in the pay type 3 refund branch, so this reload after
				// commit runs only in that case.
				if (member.Count > 0)
				{
					MemberDao.MemberLoginById(datas_index, member["member_id"].ToString(), false);
				}
				reObj.code = 0;
				reObj.msg = "操作成功";
				if (sessionid != "" && login != null && login.Count > 0 && mallRow.Count > 0)
				{
					LoginBLL.RiziInsert(datas_index, 1, mallRow["mall_company"].ToString(), login["login_id"].ToString(), "订单完成 " + mallRow["mall_bianhao"].ToString(), "订单", "0");
				}
				return reObj;
			}
			catch (Exception ex)
			{
				// The rollback path reloads the same member as well, so the reload happens whether
				// or not the transaction succeeded.
				tsh.TSRollback();
				if (member.Count > 0)
				{
					MemberDao.MemberLoginById(datas_index, member["member_id"].ToString(), false);
				}
				Log.WriteSysLog(ex.ToString());
				reObj.code = -1;
				reObj.msg = "系统错误";
				return reObj;
			}
		}

		/// <summary>
		/// 总订单退货
		/// </summary>
		/// <param name="mall_id"></param>
		/// <param name="sessionid"></param>
		/// <param name="member_sessionid"></param>
		/// <returns></returns>
		public static ReturnModel MallAfter(int datas_index,
			string mall_id,
			string sessionid,
			string member_sessionid,
			string api_code = "")
		{
			// Starts a whole-order return. It proceeds for a back-office session that passes
			// authorization, for any non-empty api_code, or for a member session that resolves to
			// a member.
			ReturnModel reObj = new ReturnModel();
			Dictionary<string, object> login = new Dictionary<string, object>();
			if (sessionid != "")
			{
				BLLBase bll = new BLLBase(datas_index);
				reObj = bll.CheckUserAuthorization(sessionid);
				login = bll.loginInfo;
				if (reObj.code != 0)
				{
					return reObj;
				}
			}
			else if (api_code == "")
			{
				if (member_sessionid.Trim() == "" || member_sessionid.Trim() == "0")
				{
					reObj.code = -1;
					reObj.msg = "请先登陆";
					return reObj;
				}
				Dictionary<string, object> member = MemberDao.MemberLoginBySessionId(datas_index, member_sessionid);
				if (member.Count == 0)
				{
					reObj.code = -1;
					reObj.msg = "请先登陆";
					return reObj;
				}
			}
			Dictionary<string, object> mallRow = DALHelp.SelectKey(datas_index, "mall_id", mall_id, "db_mall", "mall_company,mall_bianhao,mall_statu,mall_adddate,mall_isafter");
			// Allowed only at status 3 or above, when the order is not already at 5 and
			// mall_isafter is not 1, so an order can enter this flow only once.
			if (mallRow.Count == 0 || Convert.ToInt16(mallRow["mall_statu"]) < 3 || Convert.ToInt16(mallRow["mall_statu"]) == 5 || Convert.ToInt16(mallRow["mall_isafter"]) == 1)
			{
				reObj.code = -1;
				reObj.msg = "订单状态发生改变，请刷新数据！";
				return reObj;
			}
			List<Dictionary<string, object>> malliteminList = DALHelp.Selects(datas_index, @"select mallitem_id,mallitem_company,mallitem_adddate from db_mallitem with (nolock) where mallitem_mall=@mallitem_mall",
					DBHelper.CreateParameter("mallitem_mall", DbType.Int32, mall_id));
			TSHelper ts = new TSHelper(datas_index);
			try
			{
				string dateStr = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
				ts.ExecuteNonQuery("update db_mall set mall_statu=5,mall_isafter=1,mall_afterdate=@afterdate where mall_id=@mall_id", DBHelper.CreateParameter("mall_id", DbType.Int32, mall_id), DBHelper.CreateParameter("afterdate", DbType.DateTime, dateStr));
				// The header goes to status 5. Items above status 2 and not already at 5 are set
				// to 5 with afternumber equal to their full sellnumber, so a whole-order return
				// always covers every unit. MallComplete later refunds from these numbers.
				ts.ExecuteNonQuery("update db_mallitem set mallitem_statu=5,mallitem_afternumber=mallitem_sellnumber,mallitem_afterdate=@afterdate where mallitem_mall=@mallitem_mall and mallitem_statu>2 and mallitem_statu<>5", DBHelper.CreateParameter("mallitem_mall", DbType.Int32, mall_id), DBHelper.CreateParameter("afterdate", DbType.DateTime, dateStr));
				ts.TSCommit();
				// issubmit is always 0 here. data carries it in the same shape MallItemAfter
				// returns, and attr carries the company id.
				int issubmit = 0;
				reObj.code = 0;
				reObj.attr = mallRow["mall_company"].ToString();
				reObj.data = new Dictionary<string, object>() { { "issubmit", issubmit } };
				reObj.msg = "操作成功";
				if (sessionid != "" && login != null && login.Count > 0 && mallRow.Count > 0)
				{
					LoginBLL.RiziInsert(datas_index, 1, mallRow["mall_company"].ToString(), login["login_id"].ToString(),"订单申请退货 " + mallRow["mall_bianhao"].ToString(), "订单", "0");
				}
				return reObj;
			}
			catch (Exception ex)
			{
				Log.WriteSysLog(ex.ToString());
				ts.TSRollback();
				reObj.code = -1;
				reObj.msg = "系统错误";
				return reObj;
			}
		}
		/// <summary>
		/// 总订单取消退货
		/// </summary>
		/// <param name="mall_id"></param>
		/// <param name="sessionid"></param>
		/// <returns></returns>
		public static ReturnModel MallAfterCancel(int datas_index,
			string mall_id,
			string sessionid,
			string api_code = "")
		{
			// Reverts a whole-order return. The header must still be at status 5, and the items
			// are read before that check.
			ReturnModel reObj = new ReturnModel();
			Dictionary<string, object> login = new Dictionary<string, object>();
			if (sessionid != "")
			{
				BLLBase bll = new BLLBase(datas_index);
				reObj = bll.CheckUserAuthorization(sessionid);
				login = bll.loginInfo;
				if (reObj.code != 0)
				{
					return reObj;
				}
			}
			Dictionary<string, object> mallRow = DALHelp.SelectKey(datas_index, "mall_id", mall_id, "db_mall with (nolock)", "mall_company,mall_bianhao,mall_statu,mall_isafter");
			List<Dictionary<string, object>> itemList= DALHelp.Selects(datas_index, @"select mallitem_afternumber,mallitem_statu from db_mallitem with (nolock) where mallitem_mall=@mallitem_mall",
					DBHelper.CreateParameter("mallitem_mall", DbType.Int32, mall_id));
			if (mallRow.Count == 0 || Convert.ToInt16(mallRow["mall_statu"]) != 5)
			{
				reObj.code = -1;
				reObj.msg = "订单状态发生改变，请刷新数据！";
				return reObj;
			}
			TSHelper ts = new TSHelper(datas_index);
			try
			{
				string isafter = "";
				// mall_isafter is cleared only if no item shows a completed return (afternumber
				// above 0 at status 7). Items still at 5 go back to 3 with afternumber 0, and
				// items at 7 are left as they are.
				if (itemList.FindIndex(delegate (Dictionary<string, object> item) { return Convert.ToInt16(item["mallitem_afternumber"]) > 0 && Convert.ToInt16(item["mallitem_statu"]) == 7; }) == -1)
				{
					isafter = ",mall_isafter=0";
				}
				ts.ExecuteNonQuery("update db_mall set mall_statu=3"+isafter+" where mall_id=@mall_id", DBHelper.CreateParameter("mall_id", DbType.Int32, mall_id));
				ts.ExecuteNonQuery("update db_mallitem set mallitem_statu=3,mallitem_afternumber=0 where mallitem_mall=@mallitem_mall and mallitem_statu=5", DBHelper.CreateParameter("mallitem_mall", DbType.Int32, mall_id));
				ts.TSCommit();
				reObj.code = 0;
				reObj.msg = "操作成功";
				if (sessionid != "" && login != null && login.Count > 0 && mallRow.Count > 0)
				{
					LoginBLL.RiziInsert(datas_index, 1, mallRow["mall_company"].ToString(), login["login_id"].ToString(), "订单取消退货 " + mallRow["mall_bianhao"].ToString(), "订单", "0");
				}
				return reObj;
			}
			catch (Exception ex)
			{
				Log.WriteSysLog(ex.ToString());
				ts.TSRollback();
				reObj.code = -1;
				reObj.msg = "系统错误";
				return reObj;
			}
		}
		/// <summary>
		/// 明细完成
		/// </summary>
		/// <param name="orderitem_order"></param>
		/// <param name="orderitem_id"></param>
		/// <param name="sessionid"></param>
		/// <param name="api_code"></param>
		/// <returns></returns>
		public static ReturnModel MallItemComplete(int datas_index,
			string orderitem_order,
			string orderitem_id,
			string sessionid,
			string api_code = "",
			bool isauto = true)
		{
			// Works on db_orderitem and db_order, not the mall tables. Back-office callers need
			// bit 32 of login_quanxian3 or a non-zero login_adminsuper; an empty sessionid, as
			// passed by MallItemAfter, skips both checks. Example: login_quanxian3 = 40 has bit 32
			// set (40 = 32 + 8), while 8 does not.
			ReturnModel reObj = new ReturnModel();
			Dictionary<string, object> login = new Dictionary<string, object>();
			if (sessionid != "")
			{
				BLLBase bll = new BLLBase(datas_index);
				reObj = bll.CheckUserAuthorization(sessionid);
				login = bll.loginInfo;
				if (reObj.code != 0)
				{
					return reObj;
				}
				if ((Convert.ToInt64(login["login_quanxian3"]) & 32) != 32 && Convert.ToInt16(login["login_adminsuper"]) == 0)
				{
					reObj.code = -1;
					reObj.msg = "没有权限";
					return reObj;
				}
			}
			Dictionary<string, object> itemorderRow = DALHelp.SelectKey(datas_index,"orderitem_id", orderitem_id, "db_orderitem left join db_goods with (nolock) on goods_id=orderitem_idapi", "orderitem_api,orderitem_company,orderitem_statu,orderitem_bianhao,orderitem_goods,orderitem_goodsitem,orderitem_goodsitemid,orderitem_sellnumber,orderitem_member,orderitem_paytype,orderitem_afternumber,orderitem_songtype,orderitem_idapi,orderitem_apiw,orderitem_apiin,orderitem_idapiin,orderitem_acgoodstype,goods_stocktype");
			// Only items at status 3, 4 or 5 can be completed. Status 5 takes the refund path
			// below, and 3 or 4 just close the item.
			if (itemorderRow.Count == 0 || (Convert.ToInt16(itemorderRow["orderitem_statu"]) != 3 && Convert.ToInt16(itemorderRow["orderitem_statu"]) != 4 && Convert.ToInt16(itemorderRow["orderitem_statu"]) != 5))
			{
				reObj.code = -1;
				reObj.msg = "订单状态发生改变，请刷新数据！";
				return reObj;
			}

			// For callers without super admin, an item under return with a non-empty
			// orderitem_apiw can be completed only when api_code is supplied.
			if (sessionid == "" || (sessionid != "" && Convert.ToInt16(login["login_adminsuper"]) == 0))
			{
				if (itemorderRow["orderitem_apiw"].ToString() != "" && Convert.ToInt16(itemorderRow["orderitem_statu"]) == 5 && api_code == "")
				{
					reObj.code = -1;
					reObj.msg = "此API商品不支持同意退货";
					return reObj;
				}
			}
			Dictionary<string, object> orderRow =DALHelp.SelectKey(datas_index, "order_id", orderitem_order, "db_order with (nolock)", "order_id,order_company,order_member,order_paytype,order_bianhao,order_paymoney,order_songmoney,order_songmoneykd,order_paymode,order_commissioncz,order_commissionc,order_commissionf,order_commissionp,order_commission,order_commission2,order_commission3,order_commission4,order_commission5,order_commission6,order_commission7,order_commission_m3,order_adddate,order_juanstock,order_moneyf,order_moneysongf,order_store2,order_jxcorder");
			// The list holds every item of the order as read before this method changes anything,
			// including this item with its old status. That is why each test below excludes
			// orderitem_id.
			List<Dictionary<string, object>> itemorderitemList = DALHelp.Selects(datas_index,@"select orderitem_id,orderitem_api,orderitem_idapi,orderitem_sellnumber,orderitem_sendnumber,orderitem_songtype,orderitem_statu,orderitem_goods,orderitem_price,orderitem_pricec,orderitem_goodsitemid,orderitem_afternumber,orderitem_unitvalue,goods_unit1,goods_unit2,goods_unitnum,goods_stocktype,goods_company from db_orderitem left join db_goods with (nolock) on goods_id=orderitem_idapi where orderitem_order=@orderitem_order",
				DBHelper.CreateParameter("orderitem_order", DbType.Int32, orderitem_order));
			Dictionary<string, object> member = new Dictionary<string, object>();
			string dateStr = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
			
			TSHelper ts = new TSHelper(datas_index); 
			
			try
			{
				decimal returnMoney = 0;
				if (Convert.ToInt16(itemorderRow["orderitem_statu"]) == 5)
				{
					// Sets this item to status 7 and, through OUTPUT deleted, returns its per-unit
					// commission columns and quantities. Each commission taken back is
					// floor(afternumber × per-unit × 100)/100. Example: afternumber 3 at 1.237
					// gives 3.711, taken back as 3.71. returnMoney is afternumber × (price −
					// youhuiprice).
					DataRow row = ts.ExecuteReader("update db_orderitem set orderitem_statu=7,orderitem_afterdate=@afterdate output deleted.orderitem_commissioncz,deleted.orderitem_commissionc,deleted.orderitem_commissionf,deleted.orderitem_commissionp,deleted.orderitem_commission,deleted.orderitem_commission2,deleted.orderitem_commission3,deleted.orderitem_commission4,deleted.orderitem_commission5,deleted.orderitem_commission6,deleted.orderitem_commission7,deleted.orderitem_sellnumber,deleted.orderitem_afternumber,deleted.orderitem_price,deleted.orderitem_youhuiprice where orderitem_id=@orderitem_id", true, DBHelper.CreateParameter("orderitem_id", DbType.Int32, orderitem_id), DBHelper.CreateParameter("afterdate", DbType.DateTime, dateStr));
					decimal order_commissioncz = Math.Floor(Convert.ToDecimal(row["orderitem_afternumber"]) * Convert.ToDecimal(row["orderitem_commissioncz"]) * 100) / 100;
					decimal order_commissionc = Math.Floor(Convert.ToDecimal(row["orderitem_afternumber"]) * Convert.ToDecimal(row["orderitem_commissionc"]) * 100) / 100;
					decimal order_commissionf = Math.Floor(Convert.ToDecimal(row["orderitem_afternumber"]) * Convert.ToDecimal(row["orderitem_commissionf"]) * 100) / 100;
					decimal order_commissionp = Math.Floor(Convert.ToDecimal(row["orderitem_afternumber"]) * Convert.ToDecimal(row["orderitem_commissionp"]) * 100) / 100;
					decimal order_commission = Math.Floor(Convert.ToDecimal(row["orderitem_afternumber"]) * Convert.ToDecimal(row["orderitem_commission"]) * 100) / 100;
					decimal order_commission2 = Math.Floor(Convert.ToDecimal(row["orderitem_afternumber"]) * Convert.ToDecimal(row["orderitem_commission2"]) * 100) / 100;
					decimal order_commission3 = Math.Floor(Convert.ToDecimal(row["orderitem_afternumber"]) * Convert.ToDecimal(row["orderitem_commission3"]) * 100) / 100;
					decimal order_commission4 = Math.Floor(Convert.ToDecimal(row["orderitem_afternumber"]) * Convert.ToDecimal(row["orderitem_commission4"]) * 100) / 100;
					decimal order_commission5 = Math.Floor(Convert.ToDecimal(row["orderitem_afternumber"]) * Convert.ToDecimal(row["orderitem_commission5"]) * 100) / 100;
					decimal order_commission6 = Math.Floor(Convert.ToDecimal(row["orderitem_afternumber"]) * Convert.ToDecimal(row["orderitem_commission6"]) * 100) / 100;
					decimal order_commission7 = Math.Floor(Convert.ToDecimal(row["orderitem_afternumber"]) * Convert.ToDecimal(row["orderitem_commission7"]) * 100) / 100;
					returnMoney = Convert.ToDecimal(row["orderitem_afternumber"]) * (Convert.ToDecimal(row["orderitem_price"]) - Convert.ToDecimal(row["orderitem_youhuiprice"]));
					string istui = "";
					string orderitemsql = "";
					// When every other item is already at 7, this is the last one. The order's
					// remaining commission totals are then taken back in full instead of the
					// per-unit amounts, order_statu becomes 7, and istui records the full return.
					if (itemorderitemList.FindIndex(delegate (Dictionary<string, object> item) { return Convert.ToInt16(item["orderitem_statu"]) != 7 && item["orderitem_id"].ToString() != orderitem_id; }) == -1)
					{
						order_commissioncz = Convert.ToDecimal(orderRow["order_commissioncz"]);
						order_commissionc = Convert.ToDecimal(orderRow["order_commissionc"]);
						order_commissionf = Convert.ToDecimal(orderRow["order_commissionf"]);
						order_commissionp = Convert.ToDecimal(orderRow["order_commissionp"]);
						order_commission = Convert.ToDecimal(orderRow["order_commission"]);
						order_commission2 = Convert.ToDecimal(orderRow["order_commission2"]);
						order_commission3 = Convert.ToDecimal(orderRow["order_commission3"]);
						order_commission4 = Convert.ToDecimal(orderRow["order_commission4"]);
						order_commission5 = Convert.ToDecimal(orderRow["order_commission5"]);
						order_commission6 = Convert.ToDecimal(orderRow["order_commission6"]);
						order_commission7 = Convert.ToDecimal(orderRow["order_commission7"]);
						orderitemsql = ",order_statu=7";
						istui = "7";
						// Delivery fees are refunded only with the last item, and only if no item
						// of the matching delivery type still has units sent or kept: song types 3
						// and 11 for order_songmoney, type 2 for order_songmoneykd. Each refunded
						// fee is added to returnMoney and set to 0 on the order.
						if (Convert.ToDecimal(orderRow["order_songmoney"]) > 0)
						{
							if (itemorderitemList.FindIndex(delegate (Dictionary<string, object> item) { return (Convert.ToDecimal(item["orderitem_songtype"]) == 3 || Convert.ToDecimal(item["orderitem_songtype"]) == 11) && (Convert.ToDecimal(item["orderitem_sendnumber"])>0 || Convert.ToDecimal(item["orderitem_afternumber"]) < Convert.ToDecimal(item["orderitem_sellnumber"])); }) == -1)
							{
								returnMoney += Convert.ToDecimal(orderRow["order_songmoney"]);
								orderitemsql += ",order_songmoney=0";
							}
						}
						if (Convert.ToDecimal(orderRow["order_songmoneykd"]) > 0)
						{
							if (itemorderitemList.FindIndex(delegate (Dictionary<string, object> item) { return Convert.ToDecimal(item["orderitem_songtype"]) == 2 && (Convert.ToDecimal(item["orderitem_sendnumber"])>0 || Convert.ToDecimal(item["orderitem_afternumber"]) < Convert.ToDecimal(item["orderitem_sellnumber"])); }) == -1)
							{
								returnMoney += Convert.ToDecimal(orderRow["order_songmoneykd"]);
								orderitemsql += ",order_songmoneykd=0";
							}
						}

					}
					else if (itemorderitemList.FindIndex(delegate (Dictionary<string, object> item) { return Convert.ToInt16(item["orderitem_statu"]) == 5 && item["orderitem_id"].ToString() != orderitem_id; }) == -1)
					{
						//判断是否全部都是退货中的
						if (itemorderitemList.FindIndex(delegate (Dictionary<string, object> item) { return Convert.ToInt16(item["orderitem_statu"]) == 3 && item["orderitem_id"].ToString() != orderitem_id; }) == -1)
						{
							// Reached when no other item is still at status 5: the order becomes 4
							// if no other item is at 3, and 3 otherwise. While another item is
							// still at 5, order_statu is left unchanged.
							orderitemsql = ",order_statu=4";
						}
						else
						{
							orderitemsql = ",order_statu=3";
						}
					}
					// For orderitem_acgoodstype "9", only the cz, c and f commissions are reduced.
					// Every other type also reduces commissionp and commission through
					// commission7.
					if (itemorderRow["orderitem_acgoodstype"].ToString() != "9")
					{
						orderitemsql += ",order_commissionp=order_commissionp-@order_commissionp,order_commission=order_commission-@order_commission,order_commission2=order_commission2-@order_commission2,order_commission3=order_commission3-@order_commission3,order_commission4=order_commission4-@order_commission4,order_commission5=order_commission5-@order_commission5,order_commission6=order_commission6-@order_commission6,order_commission7=order_commission7-@order_commission7";
					}
					// The order update adds returnMoney to order_aftermoney, subtracts the
					// commissions computed above, and appends the status and fee fragments
					// collected in orderitemsql.
					ts.ExecuteNonQuery("update db_order set order_aftermoney=order_aftermoney+@order_aftermoney,order_afterdate=@afterdate,order_commissioncz=order_commissioncz-@order_commissioncz,order_commissionc=order_commissionc-@order_commissionc,order_commissionf=order_commissionf-@order_commissionf" + orderitemsql + " where order_id=@order_id", DBHelper.CreateParameter("order_id", DbType.Int32, orderitem_order), DBHelper.CreateParameter("order_commissioncz", DbType.Decimal, order_commissioncz), DBHelper.CreateParameter("order_commissionc", DbType.Decimal, order_commissionc), DBHelper.CreateParameter("order_commissionf", DbType.Decimal, order_commissionf), DBHelper.CreateParameter("order_commissionp", DbType.Decimal, order_commissionp), DBHelper.CreateParameter("order_commission", DbType.Decimal, order_commission), DBHelper.CreateParameter("order_commission2", DbType.Decimal, order_commission2), DBHelper.CreateParameter("order_commission3", DbType.Decimal, order_commission3), DBHelper.CreateParameter("order_commission4", DbType.Decimal, order_commission4), DBHelper.CreateParameter("order_commission5", DbType.Decimal, order_commission5), DBHelper.CreateParameter("order_commission6", DbType.Decimal, order_commission6), DBHelper.CreateParameter("order_commission7", DbType.Decimal, order_commission7), DBHelper.CreateParameter("order_aftermoney", DbType.Decimal, returnMoney), DBHelper.CreateParameter("afterdate", DbType.DateTime, dateStr));

					string goodsid = itemorderRow["orderitem_goods"].ToString();
					// For "jt" items whose orderitem_idapi differs from orderitem_goods, stock is
					// restored on the goods in idapi, and the sold count of orderitem_goods is
					// reduced separately here. goods_stocktype comes from the db_goods join on
					// orderitem_idapi.
					if (itemorderRow["orderitem_api"].ToString() == "jt" && itemorderRow["orderitem_idapi"].ToString() != itemorderRow["orderitem_goods"].ToString())
					{
						goodsid = itemorderRow["orderitem_idapi"].ToString();
						ts.ExecuteNonQuery("update db_goods set goods_sellnumber=goods_sellnumber-@sellnumber where goods_id=@goods_id", DBHelper.CreateParameter("goods_id", DbType.Int32, itemorderRow["orderitem_goods"]), DBHelper.CreateParameter("sellnumber", DbType.Decimal, itemorderRow["orderitem_afternumber"]));
					}
					// orderitemsql is cleared and reused as the goods update fragment.
					orderitemsql = "";
					if (Convert.ToInt16(itemorderRow["goods_stocktype"]) == 1)
					{
						orderitemsql = ",goods_stock=goods_stock+@sellnumber";
						// Spec stock is restored by goodsitem id when one is stored, otherwise by
						// goods id and spec name.
						if (itemorderRow["orderitem_goodsitem"].ToString() != "" || Convert.ToInt32(itemorderRow["orderitem_goodsitemid"]) > 0)
						{
							if (Convert.ToInt32(itemorderRow["orderitem_goodsitemid"]) > 0)
							{
								ts.ExecuteNonQuery("update db_goodsitem set goodsitem_stock=goodsitem_stock+@sellnumber where goodsitem_id=@goodsitem_id", DBHelper.CreateParameter("goodsitem_id", DbType.Int32, itemorderRow["orderitem_goodsitemid"]), DBHelper.CreateParameter("sellnumber", DbType.Decimal, itemorderRow["orderitem_afternumber"]));
							}
							else
							{
								ts.ExecuteNonQuery("update db_goodsitem set goodsitem_stock=goodsitem_stock+@sellnumber where goodsitem_goods=@goods_id and goodsitem_name=@goodsitem_name", DBHelper.CreateParameter("goods_id", DbType.Int32,goodsid), DBHelper.CreateParameter("goodsitem_name", DbType.String, itemorderRow["orderitem_goodsitem"]), DBHelper.CreateParameter("sellnumber", DbType.Decimal, itemorderRow["orderitem_afternumber"]));
							}
						}
					}

					ts.ExecuteNonQuery("update db_goods set goods_sellnumber=goods_sellnumber-@sellnumber" + orderitemsql + " where goods_id=@goods_id", DBHelper.CreateParameter("goods_id", DbType.Int32, goodsid), DBHelper.CreateParameter("sellnumber", DbType.Decimal, itemorderRow["orderitem_afternumber"]));

					// When the last item is returned and the order used a juanstock entry, that
					// entry is reset to unused. member_juannumber is increased here unless a pay
					// type 3 refund follows; in that case the increment is folded into that member
					// update, so it is applied once.
					if (orderRow["order_juanstock"].ToString() != "0" && istui == "7")
					{
						ts.ExecuteNonQuery("update db_juanstock set juanstock_statu=0,juanstock_usedate=null where juanstock_id=@juanstock_id", DBHelper.CreateParameter("juanstock_id", DbType.Int32, orderRow["order_juanstock"]));
						if (Convert.ToInt16(itemorderRow["orderitem_paytype"]) != 3 || returnMoney <= 0)
						{ 
							member = MemberDao.MemberLoginById(datas_index, itemorderRow["orderitem_member"].ToString(), true);
							if (member.Count > 0)
							{
								ts.ExecuteNonQuery("update db_member set member_juannumber=member_juannumber+1 where member_id=@member_id", DBHelper.CreateParameter("member_id", DbType.Int32, member["member_id"]));
								member["member_juannumber"] = Convert.ToDecimal(member["member_juannumber"]) + 1;
							}
						} 
					}
					if (returnMoney>0)
					{
						// Pay types 1 and 2: order_moneyf and order_moneysongf are taken out of
						// both the original amount and the refund. Example: paymoney 100, moneyf
						// 20, moneysongf 5 and returnMoney 50 give an original of 75 and a refund
						// of 25. A failed refund rolls everything back.
						if (Convert.ToInt16(itemorderRow["orderitem_paytype"]) == 1 || Convert.ToInt16(itemorderRow["orderitem_paytype"]) == 2)
						{
							decimal orderMoneyot = Convert.ToDecimal(orderRow["order_paymoney"]) - Convert.ToDecimal(orderRow["order_moneyf"])- Convert.ToDecimal(orderRow["order_moneysongf"]);
							ReturnModel reObj1 = WeixinPayBLL.MallRefund(datas_index,
								itemorderRow["orderitem_company"].ToString(),
								orderRow["order_bianhao"].ToString(),
								Utils.CreateID,
								orderMoneyot, 
								returnMoney- Convert.ToDecimal(orderRow["order_moneyf"])- Convert.ToDecimal(orderRow["order_moneysongf"]), 
								Convert.ToInt16(orderRow["order_paytype"]), 
								Convert.ToInt16(orderRow["order_paymode"]));
							if (reObj1.code != 0)
							{
								reObj.code = -1;
								reObj.msg = reObj1.msg + "\n\n建议使用线下退款处理";
								ts.TSRollback();
								return reObj;
							}
						} else  if (Convert.ToInt16(itemorderRow["orderitem_paytype"]) == 3)
						{
							// Pay type 3: returnMoney goes back to member_money. member_moneylock
							// is written as the loaded value plus the refund, as an absolute value
							// rather than an increment. A money record with the new balance is
							// added through MoneyBLL.MoneyInsert in the same transaction.
							member = MemberDao.MemberLoginById(datas_index, itemorderRow["orderitem_member"].ToString(), true);
							if (member.Count > 0)
							{
								decimal memberMoneyLock = Convert.ToDecimal(member["member_moneylock"]);
								decimal memberMoney = Convert.ToDecimal(member["member_money"]);
								decimal memberMoneysong = Convert.ToDecimal(member["member_moneysong"]);
								decimal member_money = returnMoney;
								member["member_money"] = memberMoney + member_money;
								member["member_moneylock"] = memberMoneyLock + member_money;
								orderitemsql = "";
								if (orderRow["order_juanstock"].ToString() != "0" && istui == "7")
								{
									orderitemsql = ",member_juannumber=member_juannumber+1";
									member["member_juannumber"] = Convert.ToDecimal(member["member_juannumber"]) + 1;
								}
								ts.ExecuteNonQuery("update db_member set member_money=member_money+@member_money,member_moneylock=@member_moneylock" + orderitemsql + " where member_id=@member_id", DBHelper.CreateParameter("member_id", DbType.Int32, member["member_id"]), DBHelper.CreateParameter("member_money", DbType.Decimal, member_money), DBHelper.CreateParameter("member_moneylock", DbType.Decimal, member["member_moneylock"]));

								Dictionary<string, object> moneyobj = new Dictionary<string, object>();
								moneyobj.Add("money_company", itemorderRow["orderitem_company"]);
								moneyobj.Add("money_bianhao", Utils.CreateID);
								moneyobj.Add("money_orderbianhao", orderRow["order_bianhao"]);
								moneyobj.Add("money_member", member["member_id"]);
								moneyobj.Add("money_gys", 0);
								moneyobj.Add("money_login", 0);
								moneyobj.Add("money_class", "消费");
								moneyobj.Add("money_money", member_money);
								moneyobj.Add("money_feiyong", 0);
								moneyobj.Add("money_moneysong", 0);
								moneyobj.Add("money_point", 0);
								moneyobj.Add("money_moneyy", member["member_money"]);
								moneyobj.Add("money_moneysongy", member["member_moneysong"]);
								moneyobj.Add("money_pointy", member["member_point"]);
								moneyobj.Add("money_adddate", dateStr);
								moneyobj.Add("money_paydate", dateStr);
								moneyobj.Add("money_memo", "消费退款");
								moneyobj.Add("money_statu", 1);
								MoneyBLL.MoneyInsert(datas_index, moneyobj, ts);
							}
						}
					}
				}
				else
				{ 
					// Without a pending return only this item is closed. The order is closed too
					// when every other item is already at 7.
					ts.ExecuteNonQuery("update db_orderitem set orderitem_statu=7 where orderitem_id=@orderitem_id", DBHelper.CreateParameter("orderitem_id", DbType.Int32, orderitem_id)); 
					if (itemorderitemList.FindIndex(delegate (Dictionary<string, object> item) { return Convert.ToInt16(item["orderitem_statu"]) != 7 && item["orderitem_id"].ToString() != orderitem_id; }) == -1)
					{
						ts.ExecuteNonQuery("update db_order set order_statu=7 where order_id=@order_id", DBHelper.CreateParameter("order_id", DbType.Int32, orderitem_order)); 
					}
				}
				ts.TSCommit();
				// The in-memory member, with the balance and counts updated above, goes back into
				// the cache only after the commit.
				if (member.Count > 0)
				{
					Utils.SetCache("member_" + datas_index.ToString() + "_" + member["member_id"].ToString(), member);
				}
				// Commission settlement runs after the commit and outside the transaction, using
				// the order re-read with its reduced totals. commType is 2 when order_iscommission
				// is 1 and 0 otherwise, and company_tihuostr comes from GestDao.CompanyById.
				if (Convert.ToInt16(itemorderRow["orderitem_statu"]) == 5)
				{
					Dictionary<string, object> orderItemRow = DALHelp.SelectKey(datas_index, "order_id", orderitem_order, "db_order with (nolock)", "order_company,order_bianhao,order_member,order_statu,order_commissioncz,order_commissionc,order_commissionp,order_commission,order_commission2,order_commission3,order_commission4,order_commission5,order_commission6,order_commission7,order_commission_m,order_commission_m2,order_commission_m3,order_commission_m4,order_commission_m5,order_commission_m6,order_commission_m7,order_songmoney,order_store,order_store2,order_commgoto,order_adddate,order_paymode,order_memberpath,order_paytype,order_iscommission,order_iscommissionp");

					short commType = 0;
					if (Convert.ToInt16(orderItemRow["order_iscommission"]) == 1)
					{
						commType = 2;
					}

					Dictionary<string, object> comp = GestDao.CompanyById(datas_index, orderItemRow["order_company"].ToString(), true);
					CommissionBLL.CommissionInserts(datas_index,
						orderItemRow["order_company"].ToString(),
						comp["company_tihuostr"].ToString(),
						orderItemRow["order_store"].ToString(),
						orderItemRow["order_store2"].ToString(),
						orderitem_order,
						orderItemRow["order_bianhao"].ToString(),
						Convert.ToDecimal(orderItemRow["order_commissioncz"]),
						Convert.ToDecimal(orderItemRow["order_commissionc"]),
						Convert.ToDecimal(orderItemRow["order_commissionp"]),
						Convert.ToDecimal(orderItemRow["order_commission"]),
						Convert.ToDecimal(orderItemRow["order_commission2"]),
						Convert.ToDecimal(orderItemRow["order_commission3"]),
						Convert.ToDecimal(orderItemRow["order_commission4"]),
						Convert.ToDecimal(orderItemRow["order_commission5"]),
						Convert.ToDecimal(orderItemRow["order_commission6"]),
						Convert.ToDecimal(orderItemRow["order_commission7"]),
						orderItemRow["order_commission_m"].ToString(),
						orderItemRow["order_commission_m2"].ToString(),
						orderItemRow["order_commission_m3"].ToString(),
						orderItemRow["order_commission_m4"].ToString(),
						orderItemRow["order_commission_m5"].ToString(),
						orderItemRow["order_commission_m6"].ToString(),
						orderItemRow["order_commission_m7"].ToString(),
						Convert.ToDecimal(orderItemRow["order_songmoney"]),
						orderItemRow["order_member"].ToString(), 
						Convert.ToInt16(orderItemRow["order_commgoto"]), 
						orderItemRow["order_adddate"],
						Convert.ToInt16(orderItemRow["order_paytype"]),
						commType,
						Convert.ToInt16(orderItemRow["order_paymode"]),
						orderItemRow["order_memberpath"].ToString(),
						Convert.ToInt16(orderItemRow["order_iscommissionp"]));
				}
				reObj.code = 0;
				reObj.msg = "操作成功";
				if (sessionid != "" && login != null && login.Count > 0 && itemorderRow.Count > 0)
				{
					LoginBLL.RiziInsert(datas_index, 1, itemorderRow["orderitem_company"].ToString(), login["login_id"].ToString(), "订单完成 明细ID " + orderitem_id, "订单", "0");
				}
				return reObj;
			}
			catch (Exception ex)
			{
				Log.WriteSysLog(ex.ToString());
				ts.TSRollback();
				reObj.code = -1;
				reObj.msg = "系统错误";
				return reObj;
			}
		}
		/// <summary>
		/// 明细退货
		/// </summary>
		/// <param name="orderitem_order"></param>
		/// <param name="orderitem_id"></param>
		/// <param name="sessionid"></param>
		/// <param name="member_sessionid"></param>
		/// <param name="api_code"></param>
		/// <returns></returns>
		public static ReturnModel MallItemAfter(int datas_index,
			string orderitem_order,
			string orderitem_id,
			string sessionid,
			string member_sessionid,
			string api_code = "",
			bool isauto=true)
		{
			// Back-office callers need bit 8 of login_quanxian3 or super admin. Without a
			// sessionid, a member session is required unless api_code is set or member_sessionid
			// is "system".
			ReturnModel reObj = new ReturnModel();
			Dictionary<string, object> login = new Dictionary<string, object>();
			if (sessionid != "")
			{
				BLLBase bll = new BLLBase(datas_index);
				reObj = bll.CheckUserAuthorization(sessionid);
				login = bll.loginInfo;
				if (reObj.code != 0)
				{
					return reObj;
				}
				if ((Convert.ToInt64(login["login_quanxian3"]) & 8) != 8 && Convert.ToInt16(login["login_adminsuper"]) == 0)
				{
					reObj.code = -1;
					reObj.msg = "没有权限";
					return reObj;
				}
			}
			else if (api_code == "")
			{
				if (member_sessionid != "system")
				{
					if (member_sessionid.Trim() == "" || member_sessionid.Trim() == "0")
					{
						Log.WriteSysLog("退货没有member_sessionid，" + orderitem_id + "，" +Utils.GetClientIP());
						reObj.code = -1;
						reObj.msg = "请先登陆";
						return reObj;
					}
					Dictionary<string, object> member = MemberDao.MemberLoginBySessionId(datas_index, member_sessionid);
					if (member.Count == 0)
					{
						Log.WriteSysLog("退货member_sessionid不存在，" + orderitem_id + "，" + Utils.GetClientIP());
						reObj.code = -1;
						reObj.msg = "请先登陆";
						return reObj;
					}
				}
			}
			Dictionary<string, object> itemorderRow = DALHelp.SelectKey(datas_index, "orderitem_id", orderitem_id,"db_orderitem with (nolock)", "orderitem_id,orderitem_company,orderitem_statu,orderitem_bianhao,orderitem_apiin,orderitem_idapiin,orderitem_apiw,orderitem_idapiw,orderitem_idapiworder,orderitem_bianhao2,orderitem_adddate,orderitem_sendnumber,orderitem_afternumber,orderitem_sellnumber,orderitem_workpic,orderitem_price");
			// Allowed at status 3 or above, when the item is not already at 5, and only while some
			// units remain unreturned (sellnumber greater than afternumber).
			if (itemorderRow.Count == 0 || Convert.ToInt16(itemorderRow["orderitem_statu"]) < 3 || Convert.ToInt16(itemorderRow["orderitem_statu"]) == 5 || Convert.ToDecimal(itemorderRow["orderitem_sellnumber"]) <= Convert.ToDecimal(itemorderRow["orderitem_afternumber"]))
			{
				reObj.code = -1;
				reObj.msg = "订单状态发生改变，请刷新数据！"+ orderitem_id+"|"+itemorderRow.Count.ToString()+"|"+itemorderRow["orderitem_statu"].ToString()+"|"+ itemorderRow["orderitem_sellnumber"].ToString()+"|"+ itemorderRow["orderitem_afternumber"].ToString();
				return reObj;
			}
			int issubmit = 0;
			TSHelper ts = new TSHelper(datas_index);
			try
			{
				string dateStr = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
				// The order and the item are put into return status and committed before any
				// completion is attempted. The whole sellnumber becomes afternumber, and the item
				// gets isok 1.
				ts.ExecuteNonQuery("update db_order set order_statu=5,order_isafter=1,order_afterdate=@afterdate where order_id=@order_id", DBHelper.CreateParameter("order_id", DbType.Int32, orderitem_order), DBHelper.CreateParameter("afterdate", DbType.DateTime, dateStr));  
				ts.ExecuteNonQuery("update db_orderitem set orderitem_statu=5,orderitem_afternumber=orderitem_sellnumber,orderitem_afterdate=@afterdate,orderitem_isok=1 where orderitem_id=@orderitem_id", DBHelper.CreateParameter("orderitem_id", DbType.Int32, orderitem_id), DBHelper.CreateParameter("afterdate", DbType.DateTime, dateStr));
				ts.TSCommit();
				// Auto-completes the return when nothing has been sent, the item is less than 24
				// hours old and it has no orderitem_apiw. Example: added at 10:00 yesterday and
				// called at 09:00 today passes. api_code "aftersubmit" completes with "callback".
				// MallItemComplete runs its own transaction with an empty sessionid; its result is
				// not inspected, and issubmit only reports that it was called.
				if (Convert.ToDecimal(itemorderRow["orderitem_sendnumber"]) == 0 && Convert.ToDateTime(itemorderRow["orderitem_adddate"]).AddHours(24) > DateTime.Now && itemorderRow["orderitem_apiw"].ToString() == "")
				{
					issubmit = 1;
					MallItemComplete(datas_index, orderitem_order, itemorderRow["orderitem_id"].ToString(), "", api_code, isauto);
				}
				else if (itemorderRow["orderitem_apiw"].ToString() == "self" && issubmit == 1)
				{
					MallItemComplete(datas_index, orderitem_order, itemorderRow["orderitem_id"].ToString(), "", "self", isauto);
				}
				else if (api_code == "aftersubmit")
				{
					issubmit = 1;
					MallItemComplete(datas_index, orderitem_order, itemorderRow["orderitem_id"].ToString(), "", "callback", isauto);
				}
				// attr carries the company id and data carries issubmit, the same shape MallAfter
				// returns.
				reObj.code = 0;
				reObj.attr = itemorderRow["orderitem_company"].ToString();
				reObj.data = new Dictionary<string, object>() { {"issubmit",issubmit} };
				reObj.msg = "操作成功";
				if (sessionid != "" && login != null && login.Count > 0 && itemorderRow.Count > 0)
				{
					LoginBLL.RiziInsert(datas_index, 1, itemorderRow["orderitem_company"].ToString(), login["login_id"].ToString(), "订单申请退货 明细ID " + orderitem_id, "订单", "0");
				}
				return reObj;
			}
			catch (Exception ex)
			{
				Log.WriteSysLog(ex.ToString());
				ts.TSRollback();
				reObj.code = -1;
				reObj.msg = "系统错误";
				return reObj;
			}
		}
		/// <summary>
		/// 明细取消退货
		/// </summary>
		/// <param name="orderitem_order"></param>
		/// <param name="orderitem_id"></param>
		/// <param name="sessionid"></param>
		/// <returns></returns>
		public static ReturnModel MallItemAfterCancel(int datas_index,
			string orderitem_order,
			string orderitem_id,
			string sessionid,
			string api_code = "")
		{
			// Back-office callers again need bit 8 of login_quanxian3 or super admin. The item
			// must be at status 5, and an item whose orderitem_apiw is "self" can be reverted only
			// with an api_code.
			ReturnModel reObj = new ReturnModel();
			Dictionary<string, object> login = new Dictionary<string, object>();
			if (sessionid != "")
			{
				BLLBase bll = new BLLBase(datas_index);
				reObj = bll.CheckUserAuthorization(sessionid);
				login = bll.loginInfo;
				if (reObj.code != 0)
				{
					return reObj;
				}
				if ((Convert.ToInt64(login["login_quanxian3"]) & 8) != 8 && Convert.ToInt16(login["login_adminsuper"]) == 0)
				{
					reObj.code = -1;
					reObj.msg = "没有权限";
					return reObj;
				}
			}
			Dictionary<string, object> itemorderRow = DALHelp.SelectKey(datas_index, "orderitem_id", orderitem_id,"db_orderitem with (nolock)", "orderitem_company,orderitem_statu,orderitem_bianhao,orderitem_acgoods,orderitem_api,orderitem_apiw,orderitem_idapiworder,orderitem_apiin,orderitem_idapiin,orderitem_workbianhaow");
			// This list excludes the item being reverted, so the tests below look only at the
			// order's other items.
			List<Dictionary<string, object>> itemorderitemList= DALHelp.Selects(datas_index, @"select orderitem_statu,orderitem_afternumber from db_orderitem with (nolock) where orderitem_order=@orderitem_order and orderitem_id<>@orderitem_id",
					DBHelper.CreateParameter("orderitem_order", DbType.Int32, orderitem_order), DBHelper.CreateParameter("orderitem_id", DbType.Int32, orderitem_id));
			if (itemorderRow.Count == 0 || Convert.ToInt16(itemorderRow["orderitem_statu"]) != 5)
			{
				reObj.code = -1;
				reObj.msg = "订单状态发生改变，请刷新数据！";
				return reObj;
			}
			if (itemorderRow["orderitem_apiw"].ToString() == "self" && api_code == "")
			{
				reObj.code = -1;
				reObj.msg = "此API商品不支持取消退货";
				return reObj;
			}
			TSHelper ts = new TSHelper(datas_index);
			try
			{
				// The order goes back to status 3 only when no other item is still under return.
				// order_isafter is also cleared if no other item has any returned units. The item
				// itself always goes back to 3 with afternumber 0.
				if (itemorderitemList.FindIndex(delegate (Dictionary<string, object> item) { return Convert.ToInt16(item["orderitem_statu"]) == 5; }) == -1)
				{
					string isafter = "";
					if (itemorderitemList.FindIndex(delegate (Dictionary<string, object> item) { return Convert.ToInt16(item["orderitem_afternumber"])>0; }) == -1)
					{
						isafter = ",order_isafter=0";
					}
					ts.ExecuteNonQuery("update db_order set order_statu=3" + isafter + " where order_id=@order_id", DBHelper.CreateParameter("order_id", DbType.Int32, orderitem_order));
				}
				ts.ExecuteNonQuery("update db_orderitem set orderitem_statu=3,orderitem_afternumber=0 where orderitem_id=@orderitem_id", DBHelper.CreateParameter("orderitem_id", DbType.Int32, orderitem_id));
				ts.TSCommit();
				reObj.code = 0;
				reObj.msg = "操作成功";
				if (sessionid != "" && login != null && login.Count > 0 && itemorderRow.Count > 0)
				{
					LoginBLL.RiziInsert(datas_index, 1, itemorderRow["orderitem_company"].ToString(), login["login_id"].ToString(), "订单取消退货 明细ID " + orderitem_id, "订单", "0");
				}
				return reObj;
			}
			catch (Exception ex)
			{
				ts.TSRollback();
				Log.WriteSysLog(ex.ToString());
				reObj.code = -1;
				reObj.msg = "系统错误";
				return reObj;
			}
		}

		/// <summary>
		/// 组合SQL查询
		/// </summary>
		/// <param name="whereObj"></param>
		/// <returns></returns>
		public static WhereModel MallItemWhere(Dictionary<string, object> whereObj)
		{
			// Same mechanics as MallWhere over mallitem columns, with date filters defaulting to
			// mallitem_adddate and the same IsSafeField checks on datefield and keyfield.
			WhereModel where = new WhereModel();
			System.Text.StringBuilder whereStr = new System.Text.StringBuilder();
			string datefield = "mallitem_adddate";
			if (whereObj.ContainsKey("datefield") && whereObj["datefield"].ToString() != "" && IsSafeField(whereObj["datefield"].ToString()))
			{
				datefield = whereObj["datefield"].ToString();
			}
			if (whereObj.ContainsKey("startdate") && whereObj["startdate"].ToString() != "")
			{
				whereStr.Append(" and " + datefield + ">=@startdate");
				where.para.Add(DBHelper.CreateParameter("startdate", DbType.DateTime, whereObj["startdate"]));
			}
			if (whereObj.ContainsKey("enddate") && whereObj["enddate"].ToString() != "")
			{
				whereStr.Append(" and " + datefield + "<=@enddate");
				where.para.Add(DBHelper.CreateParameter("enddate", DbType.DateTime, whereObj["enddate"]));
			}
			if (whereObj.ContainsKey("keyword") && whereObj["keyword"].ToString() != "" && IsSafeField(whereObj["keyfield"].ToString()))
			{
				whereStr.Append(" and " + whereObj["keyfield"].ToString() + "=@keyword");
				where.para.Add(DBHelper.CreateParameter("keyword", DbType.String, whereObj["keyword"]));
			}
			if (whereObj.ContainsKey("mallitem_mall") && whereObj["mallitem_mall"].ToString() != "")
			{
				whereStr.Append(" and mallitem_mall=@mallitem_mall");
				where.para.Add(DBHelper.CreateParameter("mallitem_mall", DbType.Int32, whereObj["mallitem_mall"]));
			}
			if (whereObj.ContainsKey("mallitem_type") && whereObj["mallitem_type"].ToString() != "")
			{
				whereStr.Append(" and mallitem_type=@mallitem_type");
				where.para.Add(DBHelper.CreateParameter("mallitem_type", DbType.Int16, whereObj["mallitem_type"]));
			}
			if (whereObj.ContainsKey("mallitem_member") && whereObj["mallitem_member"].ToString() != "")
			{
				whereStr.Append(" and mallitem_member=@mallitem_member");
				where.para.Add(DBHelper.CreateParameter("mallitem_member", DbType.Int32, whereObj["mallitem_member"]));
			}
			if (whereObj.ContainsKey("mallitem_company") && whereObj["mallitem_company"].ToString() != "")
			{
				whereStr.Append(" and mallitem_company=@mallitem_company");
				where.para.Add(DBHelper.CreateParameter("mallitem_company", DbType.Int32, whereObj["mallitem_company"]));
			}
			if (whereObj.ContainsKey("company_jt") && whereObj["company_jt"].ToString() != "")
			{
				whereStr.Append(" and company_jt=@company_jt");
				where.para.Add(DBHelper.CreateParameter("company_jt", DbType.Int32, whereObj["company_jt"]));
			}
			if (whereObj.ContainsKey("mallitem_goods") && whereObj["mallitem_goods"].ToString() != "")
			{
				// mallitem_goods2 equal to "2" turns the goods filter into an exclusion (<>). The
				// same parameter is bound either way.
				if (whereObj.ContainsKey("mallitem_goods2") && whereObj["mallitem_goods2"].ToString()=="2")
				{
					whereStr.Append(" and mallitem_goods<>@mallitem_goods");
				}
				else
				{
					whereStr.Append(" and mallitem_goods=@mallitem_goods");
				}
				where.para.Add(DBHelper.CreateParameter("mallitem_goods", DbType.Int32, whereObj["mallitem_goods"]));
			}
			if (whereObj.ContainsKey("mallitem_store") && whereObj["mallitem_store"].ToString() != "")
			{
				whereStr.Append(" and mallitem_store=@mallitem_store");
				where.para.Add(DBHelper.CreateParameter("mallitem_store", DbType.Int32, whereObj["mallitem_store"]));
			}
			if (whereObj.ContainsKey("mallitem_songtype") && whereObj["mallitem_songtype"].ToString() != "")
			{
				whereStr.Append(" and mallitem_songtype=@mallitem_songtype");
				where.para.Add(DBHelper.CreateParameter("mallitem_songtype", DbType.Int16, whereObj["mallitem_songtype"]));
			}
			if (whereObj.ContainsKey("mallitem_paytype") && whereObj["mallitem_paytype"].ToString() != "")
			{
				whereStr.Append(" and mallitem_paytype=@mallitem_paytype");
				where.para.Add(DBHelper.CreateParameter("mallitem_paytype", DbType.Int16, whereObj["mallitem_paytype"]));
			}
			if (whereObj.ContainsKey("mallitem_statu") && whereObj["mallitem_statu"].ToString() != "")
			{
				// "3" again means any status above 2 and binds no parameter; any other value is an
				// exact match.
				if (whereObj["mallitem_statu"].ToString() == "3")
				{
					whereStr.Append(" and mallitem_statu>2");
				}
				else
				{
					whereStr.Append(" and mallitem_statu=@mallitem_statu");
					where.para.Add(DBHelper.CreateParameter("mallitem_statu", DbType.Int16, whereObj["mallitem_statu"]));
				}
			}
			if (whereObj.ContainsKey("mallitem_isafter") && whereObj["mallitem_isafter"].ToString() != "")
			{
				// mallitem_isafter adds no parameter: "0" selects items with nothing returned, and
				// any other non-empty value selects items with afternumber above zero.
				if (whereObj["mallitem_isafter"].ToString()=="0")
				{ 
					whereStr.Append(" and mallitem_afternumber=0"); 
				}
				else
				{
					whereStr.Append(" and mallitem_afternumber>0");
				}
			}
			if (whereStr.Length > 5)
			{
				whereStr.Remove(0, 4);
				whereStr.Insert(0, "where");
			}
			where.where = whereStr.ToString();
			return where;
		}
		/// <summary>
		/// 分页查询
		/// </summary>
		/// <param name="page"></param>
		/// <param name="limit"></param>
		/// <param name="whereObj"></param>
		/// <param name="orderStr"></param>
		/// <param name="sessionid"></param>
		/// <param name="selectStr"></param>
		/// <param name="abiao"></param>
		/// <returns></returns>
		public static PageModel MallItemPage(int datas_index,
			int page,
			int limit,
			Dictionary<string, object> whereObj,
			string orderStr,
			string sessionid,
			string selectStr = "",
			string abiao = "")
		{
			// Non-empty abiao and selectStr replace the default FROM and select strings. The five
			// summed names are still read back from SumInfo below, whatever select list is used.
			PageModel retuObj = new PageModel();
			ReturnModel reObj;
			Dictionary<string, object> login = new Dictionary<string, object>();
			if (sessionid != "")
			{
				BLLBase bll = new BLLBase(datas_index);
				reObj = bll.CheckUserAuthorization(sessionid);
				login = bll.loginInfo;
				if (reObj.code != 0)
				{
					retuObj.code = reObj.code;
					retuObj.msg = reObj.msg;
					return retuObj;
				}
			}
			WhereModel where = MallItemWhere(whereObj);
			var m_ctype_abiao = "db_mallitem with (nolock) left join db_company with (nolock) on company_id=mallitem_company left join db_member with (nolock) on member_id=mallitem_member left join db_goods with (nolock) on goods_id=mallitem_goods left join db_store with (nolock) on db_store.store_id=mallitem_store";
			if (abiao != "") m_ctype_abiao = abiao;
			// For items at status 5, the quantity and total show the full sellnumber; otherwise
			// returned units are subtracted. Example: sellnumber 5, afternumber 2, price 10 gives
			// 3 and 30 at status 3, but 5 and 50 at status 5. mallitem_youhui and mallitem_money
			// always use the net 3 units.
			string m_ctype_selestr = "mallitem_id,mallitem_mall,mallitem_bianhao,mallitem_company,mallitem_statu,mallitem_adddate,mallitem_afterdate,mallitem_paydate,mallitem_goods,case when mallitem_statu=5 then mallitem_sellnumber else (mallitem_sellnumber-mallitem_afternumber) end as mallitem_sellnumber,mallitem_price,case when mallitem_statu=5 then mallitem_price*mallitem_sellnumber else mallitem_price*(mallitem_sellnumber-mallitem_afternumber) end as mallitem_total,mallitem_youhuiprice,mallitem_youhuiprice*(mallitem_sellnumber-mallitem_afternumber) as mallitem_youhui,(mallitem_price-mallitem_youhuiprice)*(mallitem_sellnumber-mallitem_afternumber) as mallitem_money,mallitem_goodsitem+mallitem_goodsitem2 as mallitem_goodsitem,mallitem_aftercan,mallitem_afternumber,mallitem_songtype,mallitem_paytype,mallitem_isok,member_name,member_code,member_face,goods_name,goods_bianhao,goods_pic1,goods_class,store_name,company_pinpai";
			if (selectStr != "") m_ctype_selestr = selectStr;
			var m_ctype_tableId = "mallitem_id";
			var m_ctype_groupStr = "";
			Dictionary<string, string> sumField = new Dictionary<string, string>();
			sumField.Add("mallitem_money", "mallitem_money");
			sumField.Add("mallitem_youhui", "mallitem_youhui");
			sumField.Add("mallitem_total", "mallitem_total");
			sumField.Add("mallitem_afternumber", "mallitem_afternumber");
			sumField.Add("mallitem_sellnumber", "mallitem_sellnumber");
			PageHelp pageHelp = new PageHelp(datas_index);
			pageHelp.PageIndex = page;
			pageHelp.PageSize = limit;
			pageHelp.PageSelectBy(where.where,
				m_ctype_abiao,
				m_ctype_selestr,
				orderStr,
				sumField,
				m_ctype_tableId,
				m_ctype_groupStr,
				where.para.ToArray());
			// Money totals are formatted to two decimals and the quantity totals to whole numbers
			// ("F0"), rewriting the same dictionary that data returns.
			Dictionary<string, object> sumInfo = (Dictionary<string, object>)pageHelp.SumInfo;
			sumInfo["mallitem_money"] = Convert.ToDecimal(sumInfo["mallitem_money"]).ToString("F2");
			sumInfo["mallitem_youhui"] = Convert.ToDecimal(sumInfo["mallitem_youhui"]).ToString("F2");
			sumInfo["mallitem_total"] = Convert.ToDecimal(sumInfo["mallitem_total"]).ToString("F2");
			sumInfo["mallitem_afternumber"] = Convert.ToDecimal(sumInfo["mallitem_afternumber"]).ToString("F0");
			sumInfo["mallitem_sellnumber"] = Convert.ToDecimal(sumInfo["mallitem_sellnumber"]).ToString("F0");
			retuObj.code = 0;
			retuObj.msg = "";
			retuObj.page = pageHelp.PageIndex;
			retuObj.count = pageHelp.RecordCount;
			retuObj.list = pageHelp.rows;
			retuObj.data = pageHelp.SumInfo;
			return retuObj;
		}
		/// <summary>
		/// 查询订单
		/// </summary>
		/// <param name="whereObj"></param>
		/// <param name="orderStr"></param>
		/// <param name="sessionid"></param>
		/// <param name="selectStr"></param>
		/// <param name="abiao"></param>
		/// <returns></returns>
		public static ReturnModel MallItemSelect(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid, string selectStr = "", string abiao = "")
		{
			// Unpaged variant of MallItemPage with the same default strings and overrides: every
			// matching row is returned in orderStr order, with no totals.
			ReturnModel retuObj = new ReturnModel();
			Dictionary<string, object> login = new Dictionary<string, object>();
			if (sessionid != "")
			{
				BLLBase bll = new BLLBase(datas_index);
				retuObj = bll.CheckUserAuthorization(sessionid);
				login = bll.loginInfo;
				if (retuObj.code != 0)
				{
					return retuObj;
				}
			}
			WhereModel where = MallItemWhere(whereObj);
			var ctype_abiao = "db_mallitem with (nolock) left join db_company with (nolock) on company_id=mallitem_company left join db_member with (nolock) on member_id=mallitem_member left join db_goods with (nolock) on goods_id=mallitem_goods left join db_store with (nolock) on db_store.store_id=mallitem_store";
			if (abiao != "") ctype_abiao = abiao;
			string ctype_selestr = "mallitem_id,mallitem_mall,mallitem_bianhao,mallitem_company,mallitem_statu,mallitem_adddate,mallitem_afterdate,mallitem_paydate,mallitem_goods,case when mallitem_statu=5 then mallitem_sellnumber else (mallitem_sellnumber-mallitem_afternumber) end as mallitem_sellnumber,mallitem_price,case when mallitem_statu=5 then mallitem_price*mallitem_sellnumber else mallitem_price*(mallitem_sellnumber-mallitem_afternumber) end as mallitem_total,mallitem_youhuiprice,mallitem_youhuiprice*(mallitem_sellnumber-mallitem_afternumber) as mallitem_youhui,(mallitem_price-mallitem_youhuiprice)*(mallitem_sellnumber-mallitem_afternumber) as mallitem_money,mallitem_goodsitem+mallitem_goodsitem2 as mallitem_goodsitem,mallitem_aftercan,mallitem_afternumber,mallitem_songtype,mallitem_paytype,mallitem_isok,member_name,member_code,member_face,goods_name,goods_bianhao,goods_pic1,goods_class,store_name,company_pinpai";
			if (selectStr != "") ctype_selestr = selectStr;
			retuObj.list = DALHelp.SelectBy(datas_index, where.where, ctype_abiao, ctype_selestr, orderStr, where.para.ToArray());
			retuObj.code = 0;
			retuObj.msg = "";
			return retuObj;
		}
		/// <summary>
		/// 查询一个
		/// </summary>
		/// <param name="mallitem_id"></param>
		/// <returns></returns>
		public static ReturnModel MallItemOne(int datas_index, int mallitem_id)
		{
			// Reads one db_mallitem row by id with all its columns and no authorization check.
			// code is 0 whatever SelectKey returns.
			ReturnModel retuObj = new ReturnModel();
			retuObj.code = 0;
			retuObj.data = BLLHelp.SelectKey(datas_index, "mallitem_id", mallitem_id, "db_mallitem with (nolock)", "*");
			return retuObj;
		}
	}
}
