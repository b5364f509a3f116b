/*
 * Loads one kitchen-display order event from the PostgreSQL database, sends it on for processing,
 * and turns the reply into SignalR screen messages and print jobs. OrderOne reads the bill's
 * sub-order header rows, then detail rows chosen by the order-type string, and packs them into one
 * JSON argument object for KdsOrderBLL.KdsOrder or a POST to Form1.wklurl. When data is missing or
 * the POST reply starts with "-1", the request is appended to the static queue bsList2 with a
 * higher attempt count, and KdsTime_Tick2 replays one queued entry per tick. CreateText builds the
 * text pushed to each screen.
 */
using BLL;
using Microsoft.AspNet.SignalR;
using Newtonsoft.Json;
using Npgsql;
using Print;
using CyriFen;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;

namespace KdsServer
{
    /// <summary>
    /// 订单类
    /// </summary>
    public class DataBLL
    {
        #region 延迟刷新
        /// <summary>
        /// 单品订单缓存
        /// </summary>
        public static List<Dictionary<string, object>> bsList2 = new List<Dictionary<string, object>>();
        /// <summary>
        /// 网络请求
        /// </summary>
        public static CyriFen.NetHelper net = new CyriFen.NetHelper();
        /// <summary>
        /// 延迟刷新
        /// </summary>
        public static System.Threading.Timer KdsTime3;
        /// <summary>
        /// Timer callback that replays the oldest queued request. It disables the timer before
        /// calling OrderOne, so the database and network work of one replay cannot overlap with
        /// another tick. It re-arms the timer with a 10000 ms due time and period once the entry
        /// has been handled.
        /// </summary>
        public static void KdsTime_Tick2(Object o)
        {
            // Read without the lock as a cheap early exit. An empty queue leaves the timer running
            // on its current schedule.
            if (bsList2.Count > 0)
            {
                KdsTime3.Change(Timeout.Infinite, 0);
                lock (bsList2)
                {
                    // Checked again under the lock because the first count was read unlocked. The
                    // timer has to be re-armed before this return, otherwise it would stay
                    // disabled.
                    if (bsList2.Count == 0)
                    {
                        KdsTime3.Change(10000, 10000);
                        return;
                    }
                    // Entries are handled first in, first out, so index 0 is the oldest. The
                    // stored cishu is the attempt number that OrderOne compares against 10 before
                    // it queues the request again.
                    string bs_code = bsList2[0]["bs_code"].ToString();
                    string datetime = bsList2[0]["datetime"].ToString();
                    string ordertype = bsList2[0]["ordertype"].ToString();
                    int cishu = Convert.ToInt16(bsList2[0]["cishu"]);
                    bsList2.RemoveAt(0);
                    // OrderOne runs while this lock is still held. Its own re-queue blocks lock
                    // bsList2 again on the same thread, which Monitor allows because the lock is
                    // re-entrant. Other threads adding to the queue wait until this replay
                    // finishes.
                    DataBLL.OrderOne(bs_code, datetime, ordertype, cishu);
                }
                KdsTime3.Change(10000, 10000);
            }
        }
        #endregion

        private delegate void AsyncOrderOne(string bs_code, string datetime, string ordertype, int cishu);

        /// <summary>
        /// 添加时间参数
        /// </summary>
        private static void AddTimeParameters(NpgsqlCommand comm, string sqlPart, string time1, string time2)
        {
            // A parameter is added only when the SQL fragment names it. Commands built with an
            // empty fragment therefore get no time parameters, and Convert.ToDateTime is never
            // applied to an empty datetime string.
            if (sqlPart.Contains("@time1"))
            {
                comm.Parameters.AddWithValue("time1", Convert.ToDateTime(time1));
            }
            if (sqlPart.Contains("@time2"))
            {
                comm.Parameters.AddWithValue("time2", Convert.ToDateTime(time2));
            }
        }

        /// <summary>
        /// 获取单条订单
        /// </summary>
        public static void OrderOne(string bs_code, string datetime, string ordertype,int cishu)
        {
            // cishu is the attempt count. A request is queued for replay only while cishu is at
            // most 10, and each new entry carries cishu+1, so a call that starts at 0 can be
            // replayed up to 11 times. Every early return closes the connection before leaving.
            try
            { 
                Log.WriteSysLog(ordertype + "|" + bs_code+"|"+datetime);
                List<Dictionary<string, object>> ssList = new List<Dictionary<string, object>>();
                List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
                List<Dictionary<string, object>> list2 = new List<Dictionary<string, object>>();
                List<Dictionary<string, object>> list3 = new List<Dictionary<string, object>>();
                List<Dictionary<string, object>> list4 = new List<Dictionary<string, object>>();
                List<Dictionary<string, object>> list5 = new List<Dictionary<string, object>>();
                // Every type except 结账单 starts from the bill's sub-order rows. 结账单 only needs the
                // bill id and the item totals, which the else branch reads.
                if (ordertype != "结账单")
                {
                    // Port and encoding are appended directly after the configured base string, so
                    // that string has to end with a semicolon for the result to parse as a
                    // connection string.
                    string connectionString = Form1.config.connstr2 + "Port=5432;encoding=UTF8";
                    NpgsqlConnection conn = new NpgsqlConnection(connectionString);
                    conn.Open();
                    string sql4 = "";
                    string sql3 = "";
                    DateTime dt;
                    string datetime2 = "";
                    // An empty datetime leaves both sql3 and sql4 empty, so the later queries
                    // cover every sub-order and detail row of the bill.
                    if (datetime != "")
                    {
                        // datetime2 is the end of a 3-second window. For example, 10:00:00 gives
                        // 10:00:03, which sql3 uses as its exclusive upper bound.
                        dt = Convert.ToDateTime(datetime);
                        dt = dt.AddSeconds(3);
                        datetime2 = dt.ToString("yyyy-MM-dd HH:mm:ss");
                        // sql3 is appended to the type-specific query that runs later, and sql4 to
                        // the header query. The 起菜 types set neither, so they read every serve-way
                        // row of the bill.
                        if (ordertype == "单品转台")
                        {
                            sql3 = " and biz_ss.create_time>=@time1 and biz_ss.create_time<@time2";
                        }
                        else if (ordertype == "更换客位")
                        {
                            sql3 = " and biz_change_point.create_time>=@time1 and biz_change_point.create_time<@time2";
                        }
                        else if (ordertype == "起菜单" || ordertype == "类别起菜单" || ordertype == "整桌起菜")
                        {

                        }
                        else if (ordertype == "催单" || ordertype == "整桌催菜")
                        {
                            sql3 = " and biz_sc_hasten.modify_time>=@time1 and biz_sc_hasten.modify_time<@time2";
                        }
                        else
                        {
                            // 退单 and every remaining type, including 点单 and 加单, filter the header
                            // query instead. datetime is moved 3 seconds earlier and used only as
                            // a lower bound, so 10:00:00 becomes create_time >= 09:59:57.
                            // service_mode>1 is used for 退单 and service_mode=1 for the others. The
                            // shifted value is also what a retry queues, so each replay starts its
                            // bound a further 3 seconds back.
                            if (ordertype == "退单")
                            {
                                dt = Convert.ToDateTime(datetime);
                                dt = dt.AddSeconds(-3);
                                datetime = dt.ToString("yyyy-MM-dd HH:mm:ss");
                                sql4 = " and biz_ss.create_time>=@time1 and service_mode>1";
                            }
                            else
                            {
                                dt = Convert.ToDateTime(datetime);
                                dt = dt.AddSeconds(-3);
                                datetime = dt.ToString("yyyy-MM-dd HH:mm:ss");
                                sql4 = " and biz_ss.create_time>=@time1 and service_mode=1";
                            }
                        }
                    }
                    //查询订单信息
                    string sql = "select biz_ss.id as ss_id,biz_ss.bs_id,biz_ss.create_time,biz_ss.service_mode,biz_ss.ss_type,biz_ss.ss_remark,biz_bs.people_qty,biz_bs.open_time,arch_point.code as area_code,arch_point.name as area_name,arch_area.name as area_parent,o2o_takeout_from.name as area_name2_1,o2o_takeout_order.sn as area_name2_2,o2o_takeout_detail.xd_date,o2o_takeout_detail.de_date,o2o_takeout_detail.is_book,arch_sale_type.name as sale_type_name,arch_shift.name as shiduan from canyin.biz_bs left join canyin.arch_point on arch_point.id=biz_bs.point_id left join canyin.arch_area on arch_area.id=arch_point.area_id left join canyin.arch_sale_type on arch_sale_type.id=biz_bs.sale_type_id left join canyin.biz_ss on biz_ss.bs_id=biz_bs.id left join canyin.arch_shift on arch_shift.id=biz_bs.settle_shift_id left join canyin.o2o_takeout_order on o2o_takeout_order.bs_id=biz_bs.id left join canyin.o2o_takeout_from on o2o_takeout_from.id = o2o_takeout_order.de_from left join canyin.o2o_takeout_detail on o2o_takeout_detail.order_id=o2o_takeout_order.id where biz_bs.code=@bs_code"+sql4+" order by biz_ss.create_time asc";
                    NpgsqlCommand comm = new NpgsqlCommand(sql, conn);
                    comm.Parameters.AddWithValue("bs_code", bs_code);
                    AddTimeParameters(comm, sql4, datetime, datetime2);
                    NpgsqlDataReader dr = comm.ExecuteReader();
                    while (dr.Read())
                    {
                        // Each row becomes a dictionary keyed by column alias, with database nulls
                        // kept as DBNull.Value. Every list in this method is filled the same way.
                        Dictionary<string, object> aline = new Dictionary<string, object>();
                        for (int i = 0; i < dr.FieldCount; i++)
                        {
                            aline.Add(dr.GetName(i), dr[i]);
                        }
                        ssList.Add(aline);
                    }
                    dr.Close();
                    // No matching sub-order was found. The request goes back on the queue for the
                    // timer (while cishu <= 10), and this call ends without sending anything.
                    if (ssList.Count == 0)
                    {
                        if (cishu <= 10)
                        {
                            lock (DataBLL.bsList2)
                            {
                                Dictionary<string, object> aline = new Dictionary<string, object>();
                                aline.Add("bs_code", bs_code);
                                aline.Add("datetime", datetime);
                                aline.Add("ordertype", ordertype);
                                aline.Add("cishu", cishu + 1);
                                DataBLL.bsList2.Add(aline);
                            }
                        }
                        Log.WriteSysLog("Temp\\debug", ordertype + "1|" + bs_code + "|" + datetime);
                        conn.Close();
                        return;
                    }
                    // For 退单, the earliest matching sub-order must be no more than 30 seconds
                    // older than the current clock; otherwise the request is re-queued as in the
                    // empty case. Example: a create_time of 10:00:00 checked at 10:00:31 is
                    // re-queued, while the same row checked at 10:00:20 continues.
                    if (ordertype == "退单")
                    {
                        dt = Convert.ToDateTime(ssList[0]["create_time"]);
                        if (dt.AddSeconds(30) < DateTime.Now)
                        {
                            if (cishu <= 10)
                            {
                                lock (DataBLL.bsList2)
                                {
                                    Dictionary<string, object> aline = new Dictionary<string, object>();
                                    aline.Add("bs_code", bs_code);
                                    aline.Add("datetime", datetime);
                                    aline.Add("ordertype", ordertype);
                                    aline.Add("cishu", cishu + 1);
                                    DataBLL.bsList2.Add(aline);
                                }
                            }
                            Log.WriteSysLog("Temp\\debug", ordertype + "11|" + bs_code + "|" + datetime);
                            conn.Close();
                            return;
                        }
                    }
                    // The takeout source name and takeout order number come from left joins, and
                    // for bills without a takeout order they are DBNull. They are replaced with ""
                    // so ssList carries empty strings rather than nulls.
                    if (ssList[0]["area_name2_1"] == null || ssList[0]["area_name2_1"] == DBNull.Value)
                    {
                        ssList[0]["area_name2_1"] = "";
                    }
                    if (ssList[0]["area_name2_2"] == null || ssList[0]["area_name2_2"] == DBNull.Value)
                    {
                        ssList[0]["area_name2_2"] = "";
                    }
                    // If either part is present, their concatenation replaces area_name on the
                    // first row only. For example, source "A" with number "123" gives "A123".
                    // Bills without takeout data keep their table name.
                    string area_name3 = ssList[0]["area_name2_1"].ToString() + ssList[0]["area_name2_2"].ToString();
                    if (area_name3 != "")
                    {
                        ssList[0]["area_name"] = area_name3;
                    }
                    //商品信息查询
                    if (ordertype == "点单" || ordertype == "加单")
                    {
                        foreach (Dictionary<string, object> s in ssList)
                        {
                            sql = "select 1 as server_mode,biz_sc.id as sc_id,biz_sc.ss_id,arch_item.name as goods_name,biz_sc.item_id as goods_idapi,biz_sc.method_text as method_name,biz_sc.create_time,biz_sc.item_size_id,arch_size.name as size_name,biz_sc.item_type,biz_sc.temp_item_name,biz_sc.pkg_flg,biz_sc.pkg_sc_id,biz_sc.orig_qty as goods_numbe,biz_sc.last_qty as goods_numbetrue,biz_sc.sort_order,arch_item_unit.name as unit_name,arch_item_unit2.name as unit_name2,biz_sc.serve_way_id,arch_item_temp.small_class_id,biz_sc.barcode,biz_sc_expansion.auxiliary_unit_qty as unit_qty,biz_sc.last_subtotal as cygoods_money from canyin.biz_sc left join canyin.arch_item on arch_item.id=biz_sc.item_id left join canyin.arch_size on arch_size.id=biz_sc.item_size_id left join canyin.arch_item_unit on arch_item_unit.id=biz_sc.unit_id left join canyin.arch_item_temp on arch_item_temp.id=biz_sc.item_id left join canyin.biz_sc_expansion on biz_sc_expansion.sc_id=biz_sc.id left join canyin.arch_item_unit as arch_item_unit2 on arch_item_unit2.id=biz_sc_expansion.auxiliary_unit_id where biz_sc.ss_id=" + s["ss_id"].ToString() + " and disc_flg<>1 and source_sc_id is null order by biz_sc.sort_order";
                            comm = new NpgsqlCommand(sql, conn);
                            dr = comm.ExecuteReader();
                            while (dr.Read())
                            {
                                Dictionary<string, object> aline = new Dictionary<string, object>();
                                for (int i = 0; i < dr.FieldCount; i++)
                                {
                                    aline.Add(dr.GetName(i), dr[i]);
                                }
                                list.Add(aline);
                            }
                            dr.Close();

                        }
                        // An empty item list triggers DataMTBLL.Tingxing and a log line, but
                        // processing continues and the empty list is still sent.
                        if(list.Count==0)
                        {
                            DataMTBLL.Tingxing();
                            Log.WriteSysLog("Temp\\debug", ordertype + "2|" + bs_code + "|" + datetime);
                        }
                    }
                    else if (ordertype == "退单")
                    {
                        //退单
                        foreach (Dictionary<string, object> s in ssList)
                        {
                            // Reads the cancellation rows of each sub-order. Through biz_co_sc it
                            // returns the original item id as sc_id_back, and each row is tagged
                            // server_mode 2 so it can be told apart from ordered items.
                            sql = "select 2 as server_mode,0 as serve_way_id,biz_sc2.id as sc_id_back,biz_co.id as sc_id,biz_co.ss_id,arch_item.name as goods_name,biz_co.item_id as goods_idapi,biz_co.method_text as method_name,biz_co.create_time,biz_co.item_size_id,arch_size.name as size_name,biz_co.item_type,biz_co.temp_item_name,biz_co.pkg_flg,biz_co.pkg_sc_id,biz_co.qty as goods_numbeback,biz_co.sort_order,arch_item_unit.name as unit_name,biz_sc_expansion.auxiliary_unit_qty as unit_qty from canyin.biz_co left join canyin.biz_co_sc on biz_co_sc.co_id=biz_co.id left join canyin.biz_sc as biz_sc2 on biz_sc2.id=biz_co_sc.sc_id left join canyin.arch_item on arch_item.id=biz_co.item_id left join canyin.arch_size on arch_size.id=biz_co.item_size_id left join canyin.arch_item_unit on arch_item_unit.id=biz_co.unit_id left join canyin.biz_sc_expansion on biz_sc_expansion.sc_id=biz_co_sc.sc_id where biz_co.ss_id=" + s["ss_id"].ToString() + " order by biz_co.sort_order";
                            comm = new NpgsqlCommand(sql, conn);
                            dr = comm.ExecuteReader();
                            while (dr.Read())
                            {
                                Dictionary<string, object> aline = new Dictionary<string, object>();
                                for (int i = 0; i < dr.FieldCount; i++)
                                {
                                    aline.Add(dr.GetName(i), dr[i]);
                                }
                                list.Add(aline);
                            }
                            dr.Close();
                        }
                        // As with 点单, an empty result is logged and DataMTBLL.Tingxing is called,
                        // but the request still goes out.
                        if (list.Count == 0)
                        {
                            DataMTBLL.Tingxing();
                            Log.WriteSysLog("Temp\\debug", ordertype + "3|" + bs_code + "|" + datetime);
                        }
                    }
                    else if (ordertype == "催单" || ordertype == "整桌催菜")
                    {
                        // Hasten rows are read for the whole bill, identified by the bs_id of the
                        // first header row. They are limited by the 3-second modify_time window
                        // when a datetime was given, and go into list2.
                        sql = "select biz_sc_hasten.sc_id,biz_sc_hasten.times,biz_sc_hasten.modify_time,biz_sc_hasten.create_time from canyin.biz_sc_hasten where biz_sc_hasten.bs_id=" + ssList[0]["bs_id"].ToString() + sql3 + " order by biz_sc_hasten.modify_time";
                        comm = new NpgsqlCommand(sql, conn);
                        AddTimeParameters(comm, sql3, datetime, datetime2);
                        dr = comm.ExecuteReader();
                        while (dr.Read())
                        {
                            Dictionary<string, object> aline = new Dictionary<string, object>();
                            for (int i = 0; i < dr.FieldCount; i++)
                            {
                                aline.Add(dr.GetName(i), dr[i]);
                            }
                            list2.Add(aline);
                        }
                        dr.Close();
                    }
                    else if (ordertype == "起菜单" || ordertype == "类别起菜单" || ordertype == "整桌起菜")
                    {
                        // Serve-way rows of every item in the bill go into list3. sql3 is empty
                        // for these types, so there is no time limit.
                        sql = "select biz_sc_serve_way.sc_id,biz_sc_serve_way.serve_way_type,biz_sc_serve_way.create_time from canyin.biz_sc_serve_way left join canyin.biz_sc on biz_sc.id=biz_sc_serve_way.sc_id where biz_sc.bs_id=" + ssList[0]["bs_id"].ToString() + sql3 + " order by biz_sc_serve_way.create_time";
                        comm = new NpgsqlCommand(sql, conn);
                        AddTimeParameters(comm, sql3, datetime, datetime2);
                        dr = comm.ExecuteReader();
                        while (dr.Read())
                        {
                            Dictionary<string, object> aline = new Dictionary<string, object>();
                            for (int i = 0; i < dr.FieldCount; i++)
                            {
                                aline.Add(dr.GetName(i), dr[i]);
                            }
                            list3.Add(aline);
                        }
                        dr.Close();
                    }
                    else if (ordertype == "更换客位")
                    {
                        // Seat-change rows go into list4, newest first. The target seat's name and
                        // area are returned as area_name and area_parent.
                        sql = "select biz_change_point.bs_id,arch_point.name as area_name,arch_area.name as area_parent,biz_change_point.create_time from canyin.biz_change_point left join canyin.arch_point on arch_point.id=biz_change_point.target_point_id left join canyin.arch_area on arch_area.id=arch_point.area_id where biz_change_point.bs_id=" + ssList[0]["bs_id"].ToString()+" "+sql3+ " order by biz_change_point.create_time desc";
                        comm = new NpgsqlCommand(sql, conn);
                        AddTimeParameters(comm, sql3, datetime, datetime2);
                        dr = comm.ExecuteReader();
                        while (dr.Read())
                        {
                            Dictionary<string, object> aline = new Dictionary<string, object>();
                            for (int i = 0; i < dr.FieldCount; i++)
                            {
                                aline.Add(dr.GetName(i), dr[i]);
                            }
                            list4.Add(aline);
                        }
                        dr.Close();
                    }
                    else if (ordertype == "单品转台")
                    {
                        //查询是否只有单品转台
                        foreach (Dictionary<string, object> s in ssList)
                        {
                            sql = "select biz_sc.id as sc_id,biz_sc.source_sc_id as sc_id2,biz_sc.bs_id as bs_id,biz_sc2.bs_id as bs_id2 from canyin.biz_sc left join canyin.biz_sc as biz_sc2 on biz_sc2.id=biz_sc.source_sc_id where biz_sc2.ss_id='" + s["ss_id"].ToString() + "' and biz_sc.source_sc_id is not null order by biz_sc.sort_order";
                            comm = new NpgsqlCommand(sql, conn);
                            dr = comm.ExecuteReader();
                            while (dr.Read())
                            {
                                Dictionary<string, object> aline = new Dictionary<string, object>();
                                for (int i = 0; i < dr.FieldCount; i++)
                                {
                                    aline.Add(dr.GetName(i), dr[i]);
                                }
                                list5.Add(aline);
                            }
                            dr.Close();
                        }
                        if (list5.Count == 0)
                        {
                            conn.Close();
                            return;
                        }
                        // ssList is rebuilt from the sub-orders of the bill that holds the first
                        // moved item, limited to the 3-second create_time window, so the header
                        // sent describes the receiving bill. This query omits the takeout columns,
                        // and an empty result ends the call without re-queuing.
                        ssList.Clear();
                        //查询订单信息
                        sql = "select biz_ss.id as ss_id,biz_ss.bs_id,biz_ss.create_time,biz_ss.service_mode,biz_ss.ss_type,biz_ss.ss_remark,biz_bs.people_qty,biz_bs.open_time,arch_point.code as area_code,arch_point.name as area_name,arch_area.name as area_parent,arch_sale_type.name as sale_type_name from canyin.biz_bs left join canyin.arch_point on arch_point.id=biz_bs.point_id left join canyin.arch_area on arch_area.id=arch_point.area_id left join canyin.arch_sale_type on arch_sale_type.id=biz_bs.sale_type_id left join canyin.biz_ss on biz_ss.bs_id=biz_bs.id where biz_bs.id=" + list5[0]["bs_id"].ToString() + sql3 + " order by biz_ss.create_time asc";
                        comm = new NpgsqlCommand(sql, conn);
                        AddTimeParameters(comm, sql3, datetime, datetime2);
                        dr = comm.ExecuteReader();
                        while (dr.Read())
                        {
                            Dictionary<string, object> aline = new Dictionary<string, object>();
                            for (int i = 0; i < dr.FieldCount; i++)
                            {
                                aline.Add(dr.GetName(i), dr[i]);
                            }
                            ssList.Add(aline);
                        }
                        dr.Close();
                        if (ssList.Count == 0)
                        {
                            conn.Close();
                            return;
                        }
                    }
                    conn.Close();
                }
                else
                {
                    //查询挂单信息
                    string connectionString = Form1.config.connstr2 + "Port=5432;encoding=UTF8";
                    NpgsqlConnection conn = new NpgsqlConnection(connectionString);
                    conn.Open();
                    // Resolves the bill id from its code. An unknown code ends the call without
                    // re-queuing or sending anything.
                    string sql = "select biz_bs.id as idapi from canyin.biz_bs where biz_bs.code=@bs_code";
                    NpgsqlCommand comm = new NpgsqlCommand(sql, conn);
                    comm.Parameters.AddWithValue("bs_code", bs_code);
                    NpgsqlDataReader dr = comm.ExecuteReader();
                    while (dr.Read())
                    {
                        Dictionary<string, object> aline = new Dictionary<string, object>();
                        for (int i = 0; i < dr.FieldCount; i++)
                        {
                            aline.Add(dr.GetName(i), dr[i]);
                        }
                        ssList.Add(aline);
                    }
                    dr.Close();
                    if (ssList.Count == 0)
                    {
                        conn.Close();
                        return;
                    }
                    //查询商品信息
                    sql = "select biz_sc.id as sc_id,biz_sc.last_subtotal as cygoods_money,biz_sc.last_qty as cygoods_numbetrue from canyin.biz_sc where biz_sc.bs_id=" + ssList[0]["idapi"].ToString()+ " and disc_flg<>1 and source_sc_id is null order by biz_sc.sort_order";
                    comm = new NpgsqlCommand(sql, conn);
                    dr = comm.ExecuteReader();
                    while (dr.Read())
                    {
                        Dictionary<string, object> aline = new Dictionary<string, object>();
                        for (int i = 0; i < dr.FieldCount; i++)
                        {
                            aline.Add(dr.GetName(i), dr[i]);
                        }
                        list.Add(aline);
                    }
                    dr.Close();
                    conn.Close();
                }
                // All five lists are always included; lists left empty by the chosen branch are
                // serialized as empty JSON arrays. company, store and datas_index come from Form1.
                Dictionary<string, object> args = new Dictionary<string, object>();
                args.Add("company", Form1.config.company);
                args.Add("store", Form1.config.store);
                args.Add("ordertype", ordertype);
                args.Add("ssList", ssList);
                args.Add("list", list);
                args.Add("list2", list2);
                args.Add("list3", list3);
                args.Add("list4", list4);
                args.Add("list5", list5);
                args.Add("datas_index", Form1.datas_indexlocal);
                Dictionary<string, object> dicall = new Dictionary<string, object>();
                //api直连
                if (Form1.store_kdstype == "1")
                {
                    string json2 = KdsOrderBLL.KdsOrder(JsonConvert.SerializeObject(args));
                    dicall = JsonConvert.DeserializeObject<Dictionary<string, object>>(json2);
                }
                else
                {
                    // The single static net object is reconfigured field by field before each
                    // send.
                    net.Method = CyriFen.NetHelper.RequestMethod.POST;
                    net.Url = Form1.wklurl + "Api/Kds/Order.aspx";
                    net.Timeout = 300000;
                    net.PostData = JsonConvert.SerializeObject(args);
                    string json2 = net.SendRequest();
                    // A reply starting with "-1" counts as failure. It is logged, re-queued under
                    // the same cishu rule, and the call ends. Any other reply that does not parse
                    // as a JSON object ends in the catch.
                    if (json2.StartsWith("-1"))
                    {
                        Log.WriteSysLog("Temp\\debug", json2);
                        if (cishu <= 10)
                        {
                            lock (DataBLL.bsList2)
                            {
                                Dictionary<string, object> aline = new Dictionary<string, object>();
                                aline.Add("bs_code", bs_code);
                                aline.Add("datetime", datetime);
                                aline.Add("ordertype", ordertype);
                                aline.Add("cishu", cishu + 1);
                                DataBLL.bsList2.Add(aline);
                            }
                        }
                        return;
                    }
                    dicall = JsonConvert.DeserializeObject<Dictionary<string, object>>(json2);
                }
                // Either key requires a textlist entry in the reply. textlist is parsed once and
                // shared by both loops.
                if (dicall.ContainsKey("loginlist") || dicall.ContainsKey("tvloginlist"))
                {
                    IHubContext context = GlobalHost.ConnectionManager.GetHubContext<KdsHub>();
                    List<Dictionary<string, object>> textlist = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(dicall["textlist"].ToString());
                    if (dicall.ContainsKey("loginlist"))
                    {
                        string areaname = "";
                        List<string> loginlist = JsonConvert.DeserializeObject<List<string>>(dicall["loginlist"].ToString());
                        // A login may have several connections in KdsHub.db.Users, and each one
                        // receives the text. Logins without a connection are skipped. CreateText
                        // builds the text from this call's ordertype and the rows for that login.
                        foreach (string login in loginlist)
                        {
                            List<User> listUser = KdsHub.db.Users.FindAll(u => u.UserID == login);
                            if (listUser.Count > 0)
                            {
                                foreach (User user in listUser)
                                {
                                    areaname = CreateText(ordertype, textlist, login);
                                    context.Clients.Client(user.ConnectionId).showPerson(areaname);
                                }
                            }
                        }
                    }
                    // Logins in tvloginlist get their text through the showArea client method
                    // instead of showPerson.
                    if (dicall.ContainsKey("tvloginlist"))
                    {
                        string areaname = "";
                        List<string> loginlist = JsonConvert.DeserializeObject<List<string>>(dicall["tvloginlist"].ToString());
                        foreach (string login in loginlist)
                        {
                            List<User> listUser = KdsHub.db.Users.FindAll(u => u.UserID == login);
                            if (listUser.Count > 0)
                            {
                                foreach (User user in listUser)
                                {
                                    areaname = CreateText(ordertype, textlist, login);
                                    context.Clients.Client(user.ConnectionId).showArea(areaname);
                                }
                            }
                        }
                    }
                }
                if (dicall.ContainsKey("gongxulist"))
                {
                    // Each entry carries a printer code, a url and a printer list alongside the
                    // print data. The three control keys are read first and then removed, so what
                    // remains in gongxu is the payload handed to every printer in the list.
                    List<Dictionary<string, object>> gongxulist = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(dicall["gongxulist"].ToString());
                    foreach (Dictionary<string, object> gongxu in gongxulist)
                    {
                        string code = gongxu["code"].ToString();
                        string url = gongxu["url"].ToString();
                        List<Dictionary<string, object>> gongxulist2 = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(gongxu["printlist"].ToString());
                        gongxu.Remove("code");
                        gongxu.Remove("url");
                        gongxu.Remove("printlist");
                        foreach (Dictionary<string, object> print in gongxulist2)
                        {
                            // print_type "3" goes through PrintFunction with print_ip as the
                            // printer name, and its success flag is not used further. Other types
                            // get a byte array from PrintService.PrintType, sent with print_ip,
                            // print_port and print_times.
                            if (print["print_type"].ToString() == "3")
                            {
                                PrintFunction printFunction = new PrintFunction();
                                printFunction.printName = print["print_ip"].ToString();
                                bool isPrintSuccess = printFunction.PrintDataTable("kdsone", gongxu, code,2);
                            }
                            else
                            {
                                byte[] bytes = PrintService.PrintType(print["print_type"].ToString(), gongxu, print, code, url);
                                PrintHelp.Print(print["print_ip"].ToString(), Convert.ToInt32(print["print_port"]), Convert.ToInt32(print["print_times"]), bytes);
                            }
                        }
                    }
                }
            }
            catch(Exception e)
            {
                // Any exception from the queries, the network call, JSON parsing or printing lands
                // here. It is written to the debug log and to the form list, and the request is
                // not queued again.
                Log.WriteSysLog("Temp\\debug", e.ToString());
                Form1.lstAddItem(e.ToString(), true);
            }
        }
        /// <summary>
        /// 创建文字信息
        /// </summary>
        /// <param name="ordertype"></param>
        /// <param name="list"></param>
        /// <returns></returns>
        public static string CreateText(string ordertype,List<Dictionary<string,object>> list,string login)
        {
            // Builds the message for one login from the textlist rows whose login value matches
            // it. An empty textlist, or no rows for this login, gives an empty string.
            string aa = "";
            if (list.Count > 0)
            {
                List<Dictionary<string, object>> listone = list.FindAll(a => a["login"].ToString() == login);
                if (listone.Count == 0)
                {
                    return "";
                }
                // Order types not matched below return only this prefix.
                aa = "请注意,";
                if (ordertype == "退菜单" || ordertype == "退单")
                {
                    aa += listone[0]["areaname"] + "退单 ";
                    // goodsvideo is read from the first matching row only, and it decides whether
                    // item names are appended.
                    if (Convert.ToInt16(listone[0]["goodsvideo"]) == 1)
                    {
                        foreach (Dictionary<string, object> a in listone)
                        {
                            if (a["login"].ToString() == login)
                            {
                                aa += a["goodsname"] + "退单,";
                            }
                        }
                    }
                    // Drops the last character: the trailing comma when items were listed,
                    // otherwise the trailing space. With area A1 and items X and Y this gives
                    // "请注意,A1退单 X退单,Y退单"; without items it gives "请注意,A1退单".
                    aa = aa.Substring(0, aa.Length - 1);
                }
                else if (ordertype == "催菜单" || ordertype == "催单")
                {
                    aa += listone[0]["areaname"] + "催菜 ";
                    if (Convert.ToInt16(listone[0]["goodsvideo"]) == 1)
                    {
                        foreach (Dictionary<string, object> a in listone)
                        {
                            if (a["login"].ToString() == login)
                            {
                                aa += a["goodsname"] + "催菜,";
                            }
                        }
                    }
                    // Same trimming as for 退单, so the result ends either with the last item's 催菜
                    // or with the area name followed by 催菜.
                    aa = aa.Substring(0, aa.Length - 1);
                }
                else if (ordertype == "整桌催菜")
                {
                    aa += listone[0]["areaname"] + "整桌催菜";
                }
                else if (ordertype == "起菜单")
                {
                    aa += listone[0]["areaname"] + "起菜 ";
                    // Removes the trailing space, giving for area A1 "请注意,A1起菜".
                    aa = aa.Substring(0, aa.Length - 1);
                }
                else if (ordertype == "整桌起菜")
                {
                    aa += listone[0]["areaname"] + "整桌起菜";
                }
                else if (ordertype == "类别起菜单")
                {
                    string aaa = "类别";
                    aa += listone[0]["areaname"] + aaa + "起菜";
                }
                else if (ordertype == "转菜单" || ordertype == "单品转台")
                {
                    // With goodsvideo 1, each moved item is listed with its old and new area, and
                    // the final comma is trimmed.
                    if (Convert.ToInt16(listone[0]["goodsvideo"]) == 1)
                    {
                        foreach (Dictionary<string, object> a in listone)
                        {
                            if (a["login"].ToString() == login)
                            {
                                aa += a["goodsname"].ToString()+" 从" + a["areanameold"] + "换到" + a["areaname"] + ",";
                            }
                        }
                        aa = aa.Substring(0, aa.Length - 1);
                    }
                    else
                    {
                        // Here the whole text is replaced, so this form carries no 请注意 prefix.
                        aa = "有单品换台，从" + listone[0]["areanameold"] + "换台到" + listone[0]["areaname"];
                    }
                }else if (ordertype == "套餐换菜单")
                {
                    // Item names are listed here whatever goodsvideo holds, each as the old name,
                    // 换为, then the new name, with the final comma trimmed.
                    aa += listone[0]["areaname"] + "换菜 ";
                    foreach (Dictionary<string, object> a in listone)
                    {
                        if (a["login"].ToString() == login)
                        {
                            aa += a["goodsnameold"]+"换为"+a["goodsname"] + ",";
                        }
                    }
                    aa = aa.Substring(0, aa.Length - 1);
                }
                else if (ordertype == "转台单" || ordertype == "合台单" || ordertype == "更换客位" || ordertype=="并台")
                {
                    // Only the first matching row's old and new area names are used, however many
                    // rows match.
                    aa += listone[0]["areanameold"] + "换台到" + listone[0]["areaname"];
                }
            }
            return aa;
        }
    }
}
