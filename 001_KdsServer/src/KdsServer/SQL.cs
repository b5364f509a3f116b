/*
 * Creates, on the connection that DBHelper.DBNList[Form1.datas_indexlocal] selects, each of 25
 * tables, skipping any that already exist. CreateDatabase first reads @@VERSION to decide whether
 * the server is SQL Server 2000, because that choice switches eleven large text columns between
 * the text type and (n)varchar(max). For every table it then asks OBJECT_ID for a user table of
 * that name and, only when the answer is null, builds a CREATE TABLE statement by string
 * concatenation and runs it. Three of the tables also get nonclustered indexes in a second batch.
 * The only state is the sql buffer and the version flag, both local to the call.
 */
using Npgsql;
using CyriFen;
using System;
using System.Data.SqlClient;

namespace KdsServer {
    /// <summary>
    /// Holds no fields, and its one static method needs no instance; calling it again only creates
    /// whichever tables the null test still finds missing.
    /// </summary>
    public class SQL {
        /// <summary>
        /// Returns nothing and reports nothing; its only effect is the DDL sent through DBHelper.
        /// The list entry is looked up again at every statement, so Form1.datas_indexlocal must
        /// name a valid DBNList entry for the whole call, or later tables would go elsewhere.
        /// Nothing here catches exceptions, so if a DBHelper call throws, the tables before it stay
        /// created and the tables after it are not attempted.
        /// </summary>
        public static void CreateDatabase() {
            // One buffer is reused for every statement. Each table block starts with a plain
            // assignment, which drops the previous statement; a block that began with += would
            // send the prior table's DDL again and fail on the duplicate name.
            string sql = "";
            object obj;
            // Kept as a string and only ever compared with == "2000", so any value other than
            // "2000" selects the (max) column types; the "2016" literal is never read as a number.
            string sqlversion = "2016";
            // @@VERSION returns one text banner describing the server. If the scalar comes back
            // null, the test below is skipped and the default stays in force.
            obj = DBHelper.DBNList[Form1.datas_indexlocal].ExecuteScalar("select @@VERSION");
            // The prefix must match exactly, including the two spaces before 2000, under the
            // current-culture comparison that StartsWith(string) uses. A banner starting with that
            // text sets "2000" and gives the large columns the text type; a banner for any other
            // release leaves "2016" and the (max) types.
            if (obj != null && obj.ToString().StartsWith("Microsoft SQL Server  2000")) {
                sqlversion = "2000";
            }

            // OBJECT_ID with type N'U' looks only for a user table of this name and yields NULL
            // when there is none. If an object of another kind already has the name, it also
            // yields NULL and the CREATE TABLE below then fails on the name clash. The same
            // lookup-then-create pattern repeats for every table in this method.
            obj = DBHelper.DBNList[Form1.datas_indexlocal].ExecuteScalar("select OBJECT_ID(N'db_area', N'U')");

            // Creation depends only on this null test. A table that already exists is left exactly
            // as it is, so columns added to a list below reach newly created databases only, not
            // installed ones.
            if (obj == null) {
                // The statement is built from fixed fragments. Each column fragment ends in a
                // comma, and the CONSTRAINT fragment closes both the column list and the
                // statement, so a new column must go above that last line and keep its trailing
                // comma.
                sql = "CREATE TABLE [dbo].[db_area](";
                // area_id has no IDENTITY, so the inserting code must provide ids, and a repeated
                // id is rejected by the primary key. area_id, area_company and area_name are the
                // only NOT NULL columns here, so an insert has to give all three.
                sql += "[area_id][int] NOT NULL,";
                sql += "[area_company] [int] NOT NULL,";
                sql += "[area_store] [int] NULL,";

                // nvarchar stores Unicode text and the 20 counts characters, so a name of 21
                // characters does not fit.
                sql += "[area_name][nvarchar] (20) NOT NULL,";
                sql += "[area_isok] [smallint] NULL,";
                sql += "[area_cate][int] NULL,";
                sql += "[area_seat][smallint] NULL,";
                sql += "[area_statu][smallint] NULL,";
                sql += "[area_order][smallint] NULL,";
                sql += "[area_work][int] NULL,";
                // varchar columns such as this one store non-Unicode text in the database
                // collation's code page, unlike the nvarchar columns beside them.
                sql += "[area_pinyin][varchar] (20) NULL,";
                sql += "[area_waimai][smallint] NULL,";
                sql += "[area_type][int] NULL,";
                sql += "[area_iscate][smallint] NULL,";
                // bigint gives this column a signed 64-bit range, unlike the smallint columns
                // around it, whose range is -32768 to 32767.
                sql += "[area_sheshi][bigint] NULL,";
                sql += "[area_zuoshu][smallint] NULL,";
                sql += "[area_nameapi][nvarchar] (20) NULL,";
                // At 1000 bytes this is the widest column in db_area. The table has no (max)
                // column, so it needs no version switch.
                sql += "[area_areas][varchar] (1000) NULL,";
                sql += "[area_areas2][varchar] (50) NULL,";
                sql += "[area_seat2][smallint] NULL,";
                sql += "[area_pic][varchar] (50) NULL,";
                sql += "[area_zuoave][int] NULL,";
                sql += "[area_renave][int] NULL,";
                sql += "[area_idapi][varchar] (50) NULL,";
                sql += "[area_api][varchar] (10) NULL,";

                // CLUSTERED stores the rows in area_id order. This fragment supplies the two
                // closing parentheses, one for the key list and one for the table body.
                sql += "CONSTRAINT[PK_db_area] PRIMARY KEY CLUSTERED([area_id] ASC))";

                // Sent as one batch through the same DBHelper entry used for the lookup. The
                // return value is not examined, so the method goes straight on to the next table.
                DBHelper.DBNList[Form1.datas_indexlocal].ExecuteNonQuery(sql);

            }

            // db_areacate uses the same lookup. areacate_id is its only NOT NULL column, so every
            // other field may be left out of an insert.
            obj = DBHelper.DBNList[Form1.datas_indexlocal].ExecuteScalar("select OBJECT_ID(N'db_areacate', N'U')");

            if (obj == null) {
                sql = "CREATE TABLE [dbo].[db_areacate](";
                sql += "[areacate_id][int] NOT NULL,";
                sql += "[areacate_company] [int] NULL,";
                sql += "[areacate_store][int] NULL,";

                sql += "[areacate_name][nvarchar] (20) NULL,";
                sql += "[areacate_order][smallint] NULL,";
                sql += "[areacate_isok][smallint] NULL,";
                sql += "[areacate_showarea][smallint] NULL,";
                sql += "[areacate_idapi][varchar] (50) NULL,";
                sql += "[areacate_api][varchar] (10) NULL,";
                sql += "[areacate_time][smallint] NULL,";
                sql += "[areacate_cyordertime][smallint] NULL,";

                sql += "CONSTRAINT[PK_db_areacate] PRIMARY KEY CLUSTERED([areacate_id] ASC))";

                DBHelper.DBNList[Form1.datas_indexlocal].ExecuteNonQuery(sql);

            }

            // db_company is the first table whose column types depend on sqlversion; two of its
            // columns switch.
            obj = DBHelper.DBNList[Form1.datas_indexlocal].ExecuteScalar("select OBJECT_ID(N'db_company', N'U')");

            if (obj == null) {
                sql = "CREATE TABLE [dbo].[db_company](";
                // company_id is the only NOT NULL column and has no IDENTITY, so the caller
                // chooses the id.
                sql += "[company_id][int] NOT NULL,";
                sql += "[company_isjt] [smallint] NULL,";
                sql += "[company_name][nvarchar] (30) NULL,";
                sql += "[company_pinpai][nvarchar] (10) NULL,";
                sql += "[company_pinyin][varchar] (10) NULL,";
                sql += "[company_user][nvarchar] (10) NULL,";
                sql += "[company_tel][varchar] (20) NULL,";
                sql += "[company_logo][varchar] (50) NULL,";
                sql += "[company_appid][varchar] (20) NULL,";
                sql += "[company_secret][varchar] (50) NULL,";
                sql += "[company_appid2][varchar] (20) NULL,";
                sql += "[company_secret2][varchar] (50) NULL,";
                sql += "[company_appid3][varchar] (20) NULL,";
                sql += "[company_mchid][varchar] (20) NULL,";
                sql += "[company_mchkey][varchar] (50) NULL,";
                sql += "[company_cert][varchar] (50) NULL,";
                // datetime keeps date and time rounded to about 3.33 ms steps and cannot hold
                // dates before 1753.
                sql += "[company_adddate][datetime] NULL,";
                sql += "[company_isok][smallint] NULL,";
                sql += "[company_login][int] NULL,";
                sql += "[company_admin][int] NULL,";
                sql += "[company_smsnumbe][int] NULL,";
                sql += "[company_memo][nvarchar] (200) NULL,";
                sql += "[company_enablesp][smallint] NULL,";
                // Start and end times are kept as varchar text of up to 20 characters, not as
                // datetime, so the database does not check their format.
                sql += "[company_starttime][varchar] (20) NULL,";
                sql += "[company_endtime][varchar] (20) NULL,";
                sql += "[company_paymode][smallint] NULL,";
                // decimal(18, 2) keeps 18 digits, 2 of them after the point, which leaves 16
                // digits before it; a value such as 12.345 is stored rounded to 12.35.
                sql += "[company_money][decimal](18, 2) NULL,";
                sql += "[company_joinpayid][varchar] (50) NULL,";
                sql += "[company_checking][smallint] NULL,";
                sql += "[company_authtoken][varchar] (100) NULL,";
                sql += "[company_version][varchar] (10) NULL,";
                sql += "[company_liveplugins][smallint] NULL,";
                sql += "[company_checkstatu][smallint] NULL,";
                sql += "[company_versioncheck][varchar] (10) NULL,";
                // SQL Server 2000 has no (max) types, so on that version the column is text; later
                // versions get nvarchar(max). text is non-Unicode and nvarchar(max) is Unicode, so
                // the two branches do not store characters outside the code page the same way.
                if (sqlversion == "2000") {
                    sql += "[company_checkmemo][text] NULL,";
                } else {
                    sql += "[company_checkmemo][nvarchar] (max)NULL,";
                }
                sql += "[company_jt][int] NULL,";
                sql += "[company_iszjt][smallint] NULL,";
                sql += "[company_jointype][smallint] NULL,";
                sql += "[company_yt][int] NULL,";
                sql += "[company_showtype1][smallint] NULL,";
                sql += "[company_isapi][smallint] NULL,";
                sql += "[company_callback][varchar] (200) NULL,";
                sql += "[company_code][varchar] (50) NULL,";
                sql += "[company_codetype][smallint] NULL,";
                sql += "[company_userwx][varchar] (50) NULL,";
                sql += "[company_telkefu][varchar] (20) NULL,";
                sql += "[company_copyright][nvarchar] (200) NULL,";
                sql += "[company_sign][nvarchar] (10) NULL,";
                sql += "[company_yudingmsg][nvarchar] (500) NULL,";
                sql += "[company_yudingmsg2][nvarchar] (200) NULL,";
                sql += "[company_yudingmsg0][nvarchar] (100) NULL,";
                sql += "[company_yudingmsg3][nvarchar] (200) NULL,";
                sql += "[company_apiid][varchar] (50) NULL,";
                sql += "[company_style][smallint] NULL,";
                sql += "[company_sharepic][varchar] (50) NULL,";
                sql += "[company_headpic][varchar] (50) NULL,";
                sql += "[company_sharebgpic][varchar] (50) NULL,";
                sql += "[company_yaoqingmsg1][nvarchar] (100) NULL,";
                // The same switch as company_checkmemo: text on 2000, nvarchar(max) elsewhere.
                if (sqlversion == "2000") {
                    sql += "[company_yaoqinghan][text] NULL,";
                } else {
                    sql += "[company_yaoqinghan][nvarchar] (max)NULL,";
                }
                sql += "[company_logintag][nvarchar] (10) NULL,";
                sql += "[company_model1][varchar] (50) NULL,";
                sql += "[company_model2][varchar] (50) NULL,";
                sql += "[company_model3][varchar] (50) NULL,";
                sql += "[company_model4][varchar] (50) NULL,";
                sql += "[company_model5][varchar] (50) NULL,";
                sql += "[company_model6][varchar] (50) NULL,";
                sql += "[company_mokuai][bigint] NULL,";
                sql += "[company_yudingmsg5][nvarchar] (200) NULL,";

                sql += "[company_commcount][decimal](18, 2) NULL,";
                sql += "[company_commok][decimal](18, 2) NULL,";
                sql += "[company_commgoto][smallint] NULL,";
                sql += "[company_index][smallint] NULL,";
                sql += "[company_id2][int] NULL,";
                sql += "[company_bankname][nvarchar] (100) NULL,";
                sql += "[company_bankcode][varchar] (100) NULL,";
                sql += "[company_banktype][smallint] NULL,";
                sql += "[company_bankno][varchar] (100) NULL,";
                sql += "[company_tihuostr][varchar] (1000) NULL,";
                sql += "[company_printstr][varchar] (1000) NULL,";
                // company_id is the key. No statement in this method declares a foreign key, so
                // nothing in the schema ties int columns such as company_jt or company_admin to
                // rows in other tables.
                sql += "CONSTRAINT[PK_db_company] PRIMARY KEY CLUSTERED([company_id] ASC))";

                DBHelper.DBNList[Form1.datas_indexlocal].ExecuteNonQuery(sql);

            }

            // None of db_config's columns goes through the version switch, so its statement is the
            // same on every server.
            obj = DBHelper.DBNList[Form1.datas_indexlocal].ExecuteScalar("select OBJECT_ID(N'db_config', N'U')");

            if (obj == null) {
                sql = "CREATE TABLE [dbo].[db_config](";
                sql += "[config_id][int] NOT NULL,";
                sql += "[config_website] [varchar] (50) NULL,";

                sql += "[config_appid2][varchar] (20) NULL,";
                sql += "[config_secret2][varchar] (50) NULL,";
                sql += "[config_mchid][varchar] (20) NULL,";
                sql += "[config_cert][varchar] (50) NULL,";
                sql += "[config_lockip][varchar] (50) NULL,";

                sql += "[config_openappid][varchar] (50) NULL,";
                sql += "[config_opensecret][varchar] (50) NULL,";
                sql += "[config_openticket][varchar] (200) NULL,";
                sql += "[config_openkey][varchar] (50) NULL,";

                sql += "[config_version][varchar] (10) NULL,";

                sql += "[config_yudingapi][varchar] (20) NULL,";
                sql += "[config_juanapi][varchar] (20) NULL,";
                sql += "[config_tixingapi][varchar] (20) NULL,";
                sql += "[config_jiaoyiapi][varchar] (20) NULL,";
                sql += "[config_regapi][varchar] (20) NULL,";
                sql += "[config_regttsapi][varchar] (20) NULL,";
                sql += "[config_passapi][varchar] (20) NULL,";
                sql += "[config_groupapi][varchar] (20) NULL,";

                sql += "[config_downloadurl][varchar] (200) NULL,";

                sql += "[config_mchkey][varchar] (50) NULL,";

                sql += "[config_version2][varchar] (10) NULL,";
                sql += "[config_version3][varchar] (10) NULL,";
                sql += "[config_version4][varchar] (10) NULL,";
                sql += "[config_downloadurl4][varchar] (200) NULL,";
                sql += "[config_version5][varchar] (10) NULL,";
                sql += "[config_downloadurl5][varchar] (200) NULL,";
                sql += "[config_version_ios][varchar] (10) NULL,";
                sql += "[config_downloadurl_ios][varchar] (200) NULL,";

                sql += "[config_paymode][smallint] NULL,";
                // These are four separate decimal(18, 2) columns, not a list, so a fifth amount
                // would need another column here.
                sql += "[config_moneytx][decimal](18, 2) NULL,";
                sql += "[config_moneytx2][decimal](18, 2) NULL,";
                sql += "[config_moneytx3][decimal](18, 2) NULL,";
                sql += "[config_moneytx4][decimal](18, 2) NULL,";
                sql += "[config_joinpay_mchid][varchar] (100) NULL,";
                sql += "[config_joinpay_mchkey][varchar] (100) NULL,";
                sql += "[config_commstrs][varchar] (1000) NULL,";
                sql += "[config_commissiontype][smallint] NULL,";
                sql += "[config_commissionaccount][varchar] (100) NULL,";
                sql += "[config_commissionname][nvarchar] (100) NULL,";
                sql += "CONSTRAINT[PK_db_config] PRIMARY KEY CLUSTERED([config_id] ASC))";

                DBHelper.DBNList[Form1.datas_indexlocal].ExecuteNonQuery(sql);

            }

            // db_cygongxu is the first of four tables whose key the server generates, and one of
            // three that get extra indexes after creation.
            obj = DBHelper.DBNList[Form1.datas_indexlocal].ExecuteScalar("select OBJECT_ID(N'db_cygongxu', N'U')");

            if (obj == null) {
                sql = "CREATE TABLE [dbo].[db_cygongxu](";
                // IDENTITY(1, 1) numbers rows 1, 2, 3 and so on. An insert has to leave
                // cygongxu_id out unless IDENTITY_INSERT is on, and a number taken by a failed
                // insert is not handed out again.
                sql += "[cygongxu_id][int] IDENTITY(1, 1) NOT NULL,";
                sql += "[cygongxu_company] [int] NULL,";
                sql += "[cygongxu_store][int] NULL,";
                sql += "[cygongxu_cyorder][int] NULL,";
                sql += "[cygongxu_cygoods][int] NULL,";
                sql += "[cygongxu_adddate][datetime] NULL,";
                // Quantities use decimal(18, 2), so fractional amounts such as 0.5 fit. Neither
                // column has a default, so both are NULL unless an insert sets them.
                sql += "[cygongxu_numbe][decimal](18, 2) NULL,";
                sql += "[cygongxu_numbetrue][decimal](18, 2) NULL,";
                sql += "[cygongxu_step][smallint] NULL,";
                sql += "[cygongxu_person][int] NULL,";
                sql += "[cygongxu_login][int] NULL,";
                sql += "[cygongxu_gongxu][int] NULL,";
                sql += "[cygongxu_statu][smallint] NULL,";
                sql += "[cygongxu_fdate][datetime] NULL,";
                sql += "[cygongxu_click][smallint] NULL,";
                sql += "[cygongxu_unitnumbe][decimal](18, 2) NULL,";
                sql += "[cygongxu_haston_numbe][smallint] NULL,";
                sql += "[cygongxu_numbebackongx][decimal](18, 2) NULL,";
                sql += "[cygongxu_fdatetrue][datetime] NULL,";
                sql += "[cygongxu_time][smallint] NULL,";
                sql += "[cygongxu_point][decimal](18, 2) NULL,";
                sql += "[cygongxu_pingjia][int] NULL,";
                sql += "[cygongxu_pingjiamemo][nvarchar] (50) NULL,";

                sql += "[cygongxu_cygoodsbianhao][varchar] (30) NULL,";
                sql += "[cygongxu_isupload][smallint] NULL,";//是否上传
                sql += "CONSTRAINT[PK_db_cygongxu] PRIMARY KEY CLUSTERED([cygongxu_id] ASC))";

                // The table must exist before the index batch below can run, which is why the two
                // ExecuteNonQuery calls are separate and in this order.
                DBHelper.DBNList[Form1.datas_indexlocal].ExecuteNonQuery(sql);

                // Three CREATE INDEX statements are joined with semicolons and sent as one batch.
                // They run only in the branch where the table was just created, so a database
                // whose db_cygongxu already existed without these indexes does not get them here.
                sql = "CREATE NONCLUSTERED INDEX [IX_db_cygongxu] ON [dbo].[db_cygongxu] ([cygongxu_adddate]);";
                sql += "CREATE NONCLUSTERED INDEX [IX_db_cygongxu_1] ON [dbo].[db_cygongxu] ([cygongxu_cygoods]);";
                sql += "CREATE NONCLUSTERED INDEX [IX_db_cygongxu_2] ON [dbo].[db_cygongxu] ([cygongxu_cyorder]);";

                DBHelper.DBNList[Form1.datas_indexlocal].ExecuteNonQuery(sql);
            }

            // db_cygoods has a server-generated key like db_cygongxu, and it also requires an
            // external id in cygoods_idapi.
            obj = DBHelper.DBNList[Form1.datas_indexlocal].ExecuteScalar("select OBJECT_ID(N'db_cygoods', N'U')");

            if (obj == null) {
                sql = "CREATE TABLE [dbo].[db_cygoods](";
                sql += "[cygoods_id][int] IDENTITY(1, 1) NOT NULL,";

                // cygoods_idapi is NOT NULL with no default, so every insert must supply it. It
                // carries no unique constraint, so the same value may appear on several rows.
                sql += "[cygoods_idapi] [varchar] (50) NOT NULL,";
                sql += "[cygoods_api] [varchar] (10) NULL,";
                sql += "[cygoods_company][int] NULL,";
                sql += "[cygoods_store][int] NULL,";
                sql += "[cygoods_cyorder][int] NULL,";
                sql += "[cygoods_adddate][datetime] NULL,";
                sql += "[cygoods_type][smallint] NULL,";
                sql += "[cygoods_goods][int] NULL,";
                sql += "[cygoods_goodstype][smallint] NULL,";
                sql += "[cygoods_numbe][decimal](18, 2) NULL,";
                sql += "[cygoods_numbetrue][decimal](18, 2) NULL,";
                sql += "[cygoods_memo][nvarchar] (50) NULL,";
                sql += "[cygoods_method][nvarchar] (50) NULL,";
                sql += "[cygoods_addtype][smallint] NULL,";
                sql += "[cygoods_addbianhao][varchar] (20) NULL,";
                sql += "[cygoods_pkgflg][smallint] NULL,";//套餐
                sql += "[cygoods_pkgparent][int] NULL,";
                sql += "[cygoods_order][smallint] NULL,";
                sql += "[cygoods_goodsname][nvarchar] (50) NULL,";
                // nvarchar(5) allows at most five characters for the unit name; cygoods_sizename
                // and cygoods_unitname2 have the same limit.
                sql += "[cygoods_unitname][nvarchar] (5) NULL,";
                sql += "[cygoods_haston_numbe][smallint] NULL,";
                sql += "[cygoods_hanton_adddate][datetime] NULL,";
                sql += "[cygoods_hanton_modidate][datetime] NULL,";
                sql += "[cygoods_areaname][nvarchar] (50) NULL,";
                sql += "[cygoods_sizename][nvarchar] (5) NULL,";
                sql += "[cygoods_pkgname][nvarchar] (50) NULL,";
                sql += "[cygoods_backorder][int] NULL,";

                sql += "[cygoods_serveway][smallint] NULL,";
                sql += "[cygoods_servewaydate][datetime] NULL,";

                sql += "[cygoods_kds][int] NULL,";
                sql += "[cygoods_statu][smallint] NULL,";
                sql += "[cygoods_fdate][datetime] NULL,";
                sql += "[cygoods_fdatetrue][datetime] NULL,";

                sql += "[cygoods_goodscate2][int] NULL,";
                sql += "[cygoods_goodsapi][varchar] (50) NULL,";
                sql += "[cygoods_renshu][smallint] NULL,";

                sql += "[cygoods_saletype][nvarchar] (50) NULL,";
                sql += "[cygoods_areaname2][nvarchar] (50) NULL,";
                sql += "[cygoods_areaparent][nvarchar] (50) NULL,";

                sql += "[cygoods_barcode][varchar] (30) NULL,";
                sql += "[cygoods_unitnumbe][decimal](18, 2) NULL,";
                sql += "[cygoods_unitname2][nvarchar] (5) NULL,";

                sql += "[cygoods_shiduan][nvarchar] (20) NULL,";

                sql += "[cygoods_member][int] NULL,";

                sql += "[cygoods_shunxu][smallint] NULL,";
                sql += "[cygoods_areacatetime][smallint] NULL,";
                sql += "[cygoods_time][smallint] NULL,";
                sql += "[cygoods_shunxutrue][smallint] NULL,";

                sql += "[cygoods_goodsbianhao][varchar] (20) NULL,";
                sql += "[cygoods_goodsflg][smallint] NULL,";
                // This is the only column in the table with four decimal places: 3.14159 is kept
                // as 3.1416, while the quantity columns keep two.
                sql += "[cygoods_price][decimal](18, 4) NULL,";

                sql += "[cygoods_pingjia][int] NULL,";
                sql += "[cygoods_pingjiamemo][nvarchar] (50) NULL,";

                sql += "[cygoods_gongxu][int] NULL,";
                sql += "[cygoods_area][int] NULL,";

                sql += "[cygoods_bianhao][varchar] (30) NULL,";

                sql += "[cygoods_isupload][smallint] NULL,";//是否上传
                sql += "CONSTRAINT[PK_db_cygoods] PRIMARY KEY CLUSTERED([cygoods_id] ASC))";

                DBHelper.DBNList[Form1.datas_indexlocal].ExecuteNonQuery(sql);

                // Indexes on cygoods_adddate, cygoods_idapi and cygoods_cyorder go in one batch,
                // again only when the table was created in this call. None is UNIQUE, so they do
                // not limit duplicate values.
                sql = "CREATE NONCLUSTERED INDEX [IX_db_cygoods] ON [dbo].[db_cygoods] ([cygoods_adddate]);";
                sql += "CREATE NONCLUSTERED INDEX [IX_db_cygoods_1] ON [dbo].[db_cygoods] ([cygoods_idapi]);";
                sql += "CREATE NONCLUSTERED INDEX [IX_db_cygoods_2] ON [dbo].[db_cygoods] ([cygoods_cyorder]);";

                DBHelper.DBNList[Form1.datas_indexlocal].ExecuteNonQuery(sql);
            }

            // db_cyorder is the third table with a server-generated key.
            obj = DBHelper.DBNList[Form1.datas_indexlocal].ExecuteScalar("select OBJECT_ID(N'db_cyorder', N'U')");

            if (obj == null) {
                sql = "CREATE TABLE [dbo].[db_cyorder](";
                sql += "[cyorder_id][int] IDENTITY(1, 1) NOT NULL,";
                sql += "[cyorder_company] [int] NULL,";
                sql += "[cyorder_store][int] NULL,";
                sql += "[cyorder_areaname][nvarchar] (50) NULL,";
                // cyorder_adddate and cyorder_idapi are the only NOT NULL columns besides the key,
                // and neither has a default, so an insert that omits either one fails.
                sql += "[cyorder_adddate][datetime] NOT NULL,";
                sql += "[cyorder_statu] [smallint] NULL,";
                sql += "[cyorder_idapi][varchar] (50) NOT NULL,";
                sql += "[cyorder_api] [varchar] (10) NULL,";
                sql += "[cyorder_fdate][datetime] NULL,";
                sql += "[cyorder_fdatetrue][datetime] NULL,";
                sql += "[cyorder_renshu][smallint] NULL,";
                sql += "[cyorder_saletype][nvarchar] (50) NULL,";
                sql += "[cyorder_areaname2][nvarchar] (50) NULL,";
                sql += "[cyorder_areaparent][nvarchar] (50) NULL,";

                sql += "[cyorder_servewaydate][datetime] NULL,";

                sql += "[cyorder_shiduan][nvarchar] (20) NULL,";

                sql += "[cyorder_member][int] NULL,";

                sql += "[cyorder_areacatetime][smallint] NULL,";
                sql += "[cyorder_time][smallint] NULL,";

                sql += "[cyorder_area][int] NULL,";
                sql += "[cyorder_person][int] NULL,";

                sql += "[cyorder_isupload][smallint] NULL,";//是否上传
                sql += "CONSTRAINT[PK_db_cyorder] PRIMARY KEY CLUSTERED([cyorder_id] ASC))";

                DBHelper.DBNList[Form1.datas_indexlocal].ExecuteNonQuery(sql);

                // Two nonclustered indexes this time, on the two required columns cyorder_adddate
                // and cyorder_idapi.
                sql = "CREATE NONCLUSTERED INDEX [IX_db_cyorder] ON [dbo].[db_cyorder] ([cyorder_adddate]);";
                sql += "CREATE NONCLUSTERED INDEX [IX_db_cyorder_1] ON [dbo].[db_cyorder] ([cyorder_idapi]);";

                DBHelper.DBNList[Form1.datas_indexlocal].ExecuteNonQuery(sql);
            }

            // db_field holds one large content column whose type depends on the server version;
            // field_table is at most 20 bytes of varchar.
            obj = DBHelper.DBNList[Form1.datas_indexlocal].ExecuteScalar("select OBJECT_ID(N'db_field', N'U')");

            if (obj == null) {
                sql = "CREATE TABLE [dbo].[db_field](";
                sql += "[field_id][int] NOT NULL,";
                sql += "[field_company] [int] NULL,";
                sql += "[field_table][varchar] (20) NULL,";
                // Here the newer type is varchar(max), which is non-Unicode like text, so both
                // branches store the same character set.
                if (sqlversion == "2000") {
                    sql += "[field_content][text] NULL,";
                } else {
                    sql += "[field_content][varchar] (max)NULL,";
                }

                sql += "CONSTRAINT[PK_db_field] PRIMARY KEY CLUSTERED([field_id] ASC))";

                DBHelper.DBNList[Form1.datas_indexlocal].ExecuteNonQuery(sql);

            }



            // db_gongxu has no version-dependent columns. Its int column gongxu_type and the
            // smallint columns type1 to type3 are independent fields with no check constraints.
            obj = DBHelper.DBNList[Form1.datas_indexlocal].ExecuteScalar("select OBJECT_ID(N'db_gongxu', N'U')");

            if (obj == null) {
                sql = "CREATE TABLE [dbo].[db_gongxu](";
                sql += "[gongxu_id][int] NOT NULL,";
                sql += "[gongxu_company] [int] NULL,";
                sql += "[gongxu_name][nvarchar] (50) NULL,";

                sql += "[gongxu_type][int] NULL,";
                sql += "[gongxu_order][smallint] NULL,";
                sql += "[gongxu_isok][smallint] NULL,";

                sql += "[gongxu_type1][smallint] NULL,";
                sql += "[gongxu_type2][smallint] NULL,";
                sql += "[gongxu_type3][smallint] NULL,";
                sql += "CONSTRAINT[PK_db_gongxu] PRIMARY KEY CLUSTERED([gongxu_id] ASC))";

                DBHelper.DBNList[Form1.datas_indexlocal].ExecuteNonQuery(sql);

            }

            // goods_id is supplied by the caller, and goods_content is the table's only
            // version-dependent column.
            obj = DBHelper.DBNList[Form1.datas_indexlocal].ExecuteScalar("select OBJECT_ID(N'db_goods', N'U')");

            if (obj == null) {
                sql = "CREATE TABLE [dbo].[db_goods](";
                sql += "[goods_id][int] NOT NULL,";
                sql += "[goods_company] [int] NULL,";
                // goods_stores is free text of up to 500 bytes, separate from the int column
                // goods_store further down; the database does not relate the two.
                sql += "[goods_stores][varchar] (500) NULL,";
                sql += "[goods_name][nvarchar] (50) NULL,";
                sql += "[goods_startdate][datetime] NULL,";
                sql += "[goods_enddate][datetime] NULL,";
                sql += "[goods_adddate][datetime] NULL,";
                sql += "[goods_type][smallint] NULL,";
                sql += "[goods_login][int] NULL,";
                sql += "[goods_memo][nvarchar] (200) NULL,";
                sql += "[goods_order][smallint] NULL,";
                sql += "[goods_isok][smallint] NULL,";

                // On SQL Server 2000 goods_content is text; elsewhere it is Unicode nvarchar(max).
                if (sqlversion == "2000") {
                    sql += "[goods_content][text] NULL,";
                } else {
                    sql += "[goods_content][nvarchar] (max)NULL,";
                }

                sql += "[goods_sendsms][smallint] NULL,";
                sql += "[goods_sendwx][smallint] NULL,";
                sql += "[goods_sendauto][smallint] NULL,";
                sql += "[goods_isdel][smallint] NULL,";
                sql += "[goods_idapi][varchar] (50) NULL,";
                sql += "[goods_api][varchar] (10) NULL,";
                sql += "[goods_pinyin][varchar] (50) NULL,";
                sql += "[goods_cate1][int] NULL,";
                sql += "[goods_cate2][int] NULL,";
                sql += "[goods_code][varchar] (10) NULL,";
                sql += "[goods_unit1][nvarchar] (5) NULL,";
                sql += "[goods_unit2][nvarchar] (5) NULL,";
                sql += "[goods_store][int] NULL,";
                sql += "[goods_catepath][varchar] (100) NULL,";
                sql += "[goods_ispkg][smallint] NULL,";
                sql += "[goods_shunxu][smallint] NULL,";
                sql += "[goods_timestr][varchar] (100) NULL,";
                sql += "[goods_time][smallint] NULL,";
                sql += "[goods_tiqianz][smallint] NULL,";
                sql += "[goods_pointstr][varchar] (100) NULL,";
                // goods_price, goods_pricey and goods_pricep keep two decimals, while
                // cygoods_price keeps four; a value of 1.2345 stored here becomes 1.23.
                sql += "[goods_price][decimal](18, 2) NULL,";

                sql += "[goods_pricey][decimal](18, 2) NULL,";

                sql += "[goods_class][smallint] NULL,";
                sql += "[goods_stocktype][smallint] NULL,";
                sql += "[goods_stock][decimal](18, 2) NULL,";
                sql += "[goods_sellnumber][decimal](18, 2) NULL,";
                sql += "[goods_sellnumberx][decimal](18, 2) NULL,";
                // The five picture columns are fixed fields. A sixth would need another column
                // here and would not reach databases where db_goods already exists.
                sql += "[goods_pic1][varchar] (200) NULL,";
                sql += "[goods_pic2][varchar] (200) NULL,";
                sql += "[goods_pic3][varchar] (200) NULL,";
                sql += "[goods_pic4][varchar] (200) NULL,";
                sql += "[goods_pic5][varchar] (200) NULL,";
                sql += "[goods_stockx][decimal](18, 2) NULL,";
                sql += "[goods_stockxmin][decimal](18, 2) NULL,";

                sql += "[goods_commissiontype][smallint] NULL,";
                sql += "[goods_commission][decimal](18, 2) NULL,";

                sql += "[goods_ismoneyf][smallint] NULL,";
                sql += "[goods_smsmemo][nvarchar] (200) NULL,";

                sql += "[goods_pricep][decimal](18, 2) NULL,";



                sql += "[goods_unitnum][decimal](18, 2) NULL,";
                sql += "[goods_cate][int] NULL,";
                sql += "[goods_bianhao][varchar] (50) NULL,";
                sql += "CONSTRAINT[PK_db_goods] PRIMARY KEY CLUSTERED([goods_id] ASC))";

                DBHelper.DBNList[Form1.datas_indexlocal].ExecuteNonQuery(sql);

            }

            // goodscate_parent, goodscate_path (varchar 255) and goodscate_depth are ordinary
            // nullable columns, and nothing in the schema keeps them consistent with one another.
            obj = DBHelper.DBNList[Form1.datas_indexlocal].ExecuteScalar("select OBJECT_ID(N'db_goodscate', N'U')");

            if (obj == null) {
                sql = "CREATE TABLE [dbo].[db_goodscate](";
                sql += "[goodscate_id][int] NOT NULL,";
                sql += "[goodscate_company] [int] NULL,";
                sql += "[goodscate_store][int] NULL,";
                sql += "[goodscate_name][nvarchar] (50) NULL,";
                sql += "[goodscate_parent][int] NULL,";
                sql += "[goodscate_path][varchar] (255) NULL,";
                sql += "[goodscate_depth][smallint] NULL,";
                sql += "[goodscate_order][int] NULL,";
                sql += "[goodscate_isok][smallint] NULL,";

                sql += "[goodscate_api][varchar] (10) NULL,";
                sql += "[goodscate_idapi][varchar] (50) NULL,";
                sql += "[goodscate_pinyin][varchar] (50) NULL,";
                sql += "[goodscate_code][varchar] (10) NULL,";
                sql += "CONSTRAINT[PK_db_goodscate] PRIMARY KEY CLUSTERED([goodscate_id] ASC))";

                DBHelper.DBNList[Form1.datas_indexlocal].ExecuteNonQuery(sql);

            }

            // db_kds has nine columns and none that depend on the server version.
            obj = DBHelper.DBNList[Form1.datas_indexlocal].ExecuteScalar("select OBJECT_ID(N'db_kds', N'U')");

            if (obj == null) {
                sql = "CREATE TABLE [dbo].[db_kds](";
                sql += "[kds_id][int] NOT NULL,";
                sql += "[kds_company] [int] NULL,";
                sql += "[kds_store][int] NULL,";

                sql += "[kds_name][nvarchar] (50) NULL,";
                sql += "[kds_isok][smallint] NULL,";
                sql += "[kds_goodstype][smallint] NULL,";
                sql += "[kds_catetype][smallint] NULL,";
                sql += "[kds_methodtype][smallint] NULL,";
                sql += "[kds_order][smallint] NULL,";

                sql += "CONSTRAINT[PK_db_kds] PRIMARY KEY CLUSTERED([kds_id] ASC))";

                DBHelper.DBNList[Form1.datas_indexlocal].ExecuteNonQuery(sql);

            }

            // db_kdsgoods has seven columns and the same shape as db_persongoods, with
            // kdsgoods_kds where that table has persongoods_person.
            obj = DBHelper.DBNList[Form1.datas_indexlocal].ExecuteScalar("select OBJECT_ID(N'db_kdsgoods', N'U')");

            if (obj == null) {
                sql = "CREATE TABLE [dbo].[db_kdsgoods](";
                sql += "[kdsgoods_id][int] NOT NULL,";
                sql += "[kdsgoods_company] [int] NULL,";
                sql += "[kdsgoods_store][int] NULL,";
                sql += "[kdsgoods_kds][int] NULL,";
                sql += "[kdsgoods_goods][int] NULL,";
                sql += "[kdsgoods_type][smallint] NULL,";
                sql += "[kdsgoods_goodsapi][varchar] (50) NULL,";
                sql += "CONSTRAINT[PK_db_kdsgoods] PRIMARY KEY CLUSTERED([kdsgoods_id] ASC))";

                DBHelper.DBNList[Form1.datas_indexlocal].ExecuteNonQuery(sql);

            }

            // kdsperson_person and kdsperson_login are varchar(500) text rather than int, so the
            // database does not check what they hold; kdsperson_kds and kdsperson_gongxu are plain
            // ints.
            obj = DBHelper.DBNList[Form1.datas_indexlocal].ExecuteScalar("select OBJECT_ID(N'db_kdsperson', N'U')");

            if (obj == null) {
                sql = "CREATE TABLE [dbo].[db_kdsperson](";
                sql += "[kdsperson_id][int] NOT NULL,";
                sql += "[kdsperson_company] [int] NULL,";
                sql += "[kdsperson_store][int] NULL,";
                sql += "[kdsperson_kds][int] NULL,";
                sql += "[kdsperson_person][varchar] (500) NULL,";
                sql += "[kdsperson_gongxu][int] NULL,";
                sql += "[kdsperson_login][varchar] (500) NULL,";
                sql += "[kdsperson_saletype][nvarchar] (50) NULL,";
                sql += "[kdsperson_isfinish][smallint] NULL,";
                sql += "CONSTRAINT[PK_db_kdsperson] PRIMARY KEY CLUSTERED([kdsperson_id] ASC))";

                DBHelper.DBNList[Form1.datas_indexlocal].ExecuteNonQuery(sql);

            }

            // db_keshi is the smallest table, with three columns of which only keshi_id is
            // required.
            obj = DBHelper.DBNList[Form1.datas_indexlocal].ExecuteScalar("select OBJECT_ID(N'db_keshi', N'U')");

            if (obj == null) {
                sql = "CREATE TABLE [dbo].[db_keshi](";
                sql += "[keshi_id][int] NOT NULL,";
                sql += "[keshi_company] [int] NULL,";
                sql += "[keshi_name][nvarchar] (20) NULL,";
                sql += "CONSTRAINT[PK_db_keshi] PRIMARY KEY CLUSTERED([keshi_id] ASC))";

                DBHelper.DBNList[Form1.datas_indexlocal].ExecuteNonQuery(sql);

            }

            // db_login has two version-dependent columns, login_kdsset and login_areas. Besides
            // the key, login_code is its only NOT NULL column.
            obj = DBHelper.DBNList[Form1.datas_indexlocal].ExecuteScalar("select OBJECT_ID(N'db_login', N'U')");

            if (obj == null) {
                sql = "CREATE TABLE [dbo].[db_login](";
                sql += "[login_id][int] NOT NULL,";
                sql += "[login_sessionid] [varchar] (50) NULL,";
                sql += "[login_company][int] NULL,";
                sql += "[login_code][varchar] (20) NOT NULL,";
                sql += "[login_name] [nvarchar] (20) NULL,";
                sql += "[login_pass][varchar] (50) NULL,";
                sql += "[login_sex][nvarchar] (2) NULL,";
                sql += "[login_isok][smallint] NULL,";
                sql += "[login_locksn][varchar] (100) NULL,";
                sql += "[login_quanxianzu][int] NULL,";
                sql += "[login_adddate][datetime] NULL,";
                sql += "[login_logindate][datetime] NULL,";
                sql += "[login_loginip][varchar] (20) NULL,";
                sql += "[login_opedate][datetime] NULL,";
                sql += "[login_openum][int] NULL,";
                sql += "[login_exittime][int] NULL,";
                sql += "[login_pagesize][smallint] NULL,";
                sql += "[login_admin1][smallint] NULL,";
                sql += "[login_adminsuper][smallint] NULL,";
                sql += "[login_type][smallint] NULL,";
                sql += "[login_store1][int] NULL,"; //当前登录店铺
                sql += "[login_print1][smallint] NULL,";
                sql += "[login_print2][smallint] NULL,";
                sql += "[login_stores][varchar] (200) NULL,";
                sql += "[login_gys][int] NULL,";
                sql += "[login_jt][int] NULL,";
                sql += "[login_keshi][int] NULL,";
                sql += "[login_isqt][smallint] NULL,";
                sql += "[login_isht][smallint] NULL,";
                sql += "[login_pinyin][varchar] (20) NULL,";
                sql += "[login_class][smallint] NULL,";
                sql += "[login_isapp][smallint] NULL,";
                sql += "[login_openid][varchar] (50) NULL,";
                sql += "[login_openid2][varchar] (50) NULL,";
                sql += "[login_unionid][varchar] (50) NULL,";
                sql += "[login_face][varchar] (200) NULL,";
                sql += "[login_istongzhi][smallint] NULL,";
                sql += "[login_istongzhiall][smallint] NULL,";
                sql += "[login_tongzhiclass][varchar] (200) NULL,";
                sql += "[login_quanxianzu2][int] NULL,";
                sql += "[login_istongzhiall2][smallint] NULL,";
                sql += "[login_zhiwei][nvarchar] (20) NULL,";
                sql += "[login_pic][varchar] (200) NULL,";
                sql += "[login_money][decimal](18, 2) NULL,";
                sql += "[login_usetime][int] NULL,";
                sql += "[login_price][decimal](18, 2) NULL,";
                sql += "[login_comm][decimal](18, 2) NULL,";
                sql += "[login_yctz1][smallint] NULL,";
                sql += "[login_yctz2][smallint] NULL,";
                sql += "[login_yctz3][smallint] NULL,";
                sql += "[login_persons][varchar] (200) NULL,";
                sql += "[login_iskds][smallint] NULL,";
                sql += "[login_gongxus][varchar] (200) NULL,";
                sql += "[login_print][int] NULL,";
                sql += "[login_kdsmode][smallint] NULL,";
                // login_kdsset becomes text on 2000 and varchar(max) elsewhere; both types are
                // non-Unicode.
                if (sqlversion == "2000") {
                    sql += "[login_kdsset][text] NULL,";
                } else {
                    sql += "[login_kdsset][varchar] (max)NULL,";
                }
                sql += "[login_yudingmode][smallint] NULL,";
                sql += "[login_ismubiao][smallint] NULL,";
                sql += "[login_hebingnumbe][int] NULL,";
                sql += "[login_hebingtime][int] NULL,";
                sql += "[login_saletype][nvarchar] (50) NULL,";
                //所管辖区域
                if (sqlversion == "2000") {
                    sql += "[login_areas][text] NULL,";
                } else {
                    // login_areas gets the same switch and is non-Unicode on both branches.
                    sql += "[login_areas][varchar] (max)NULL,";
                }
                sql += "[login_kds][varchar] (200) NULL,";//工作KDS
                sql += "[login_order][smallint] NULL,";//出餐顺序
                sql += "[login_print3][int] NULL,";//取餐码小票
                // login_printset is the only bigint in db_login; every other numeric column is
                // int, smallint or decimal.
                sql += "[login_printset][bigint] NULL,";
                sql += "[login_fenpeiclass][varchar] (200) NULL,";
                sql += "[login_moren][smallint] NULL,";
                sql += "[login_index][smallint] NULL,";
                sql += "CONSTRAINT[PK_db_login] PRIMARY KEY CLUSTERED([login_id] ASC))";

                DBHelper.DBNList[Form1.datas_indexlocal].ExecuteNonQuery(sql);

            }

            // db_method shares its api, idapi, pinyin and code columns, with the same sizes, with
            // db_goodscate.
            obj = DBHelper.DBNList[Form1.datas_indexlocal].ExecuteScalar("select OBJECT_ID(N'db_method', N'U')");

            if (obj == null) {
                sql = "CREATE TABLE [dbo].[db_method](";
                sql += "[method_id][int] NOT NULL,";
                sql += "[method_company] [int] NULL,";
                sql += "[method_store][int] NULL,";
                sql += "[method_name][nvarchar] (50) NULL,";
                sql += "[method_order][int] NULL,";
                sql += "[method_isok][smallint] NULL,";
                sql += "[method_api][varchar] (10) NULL,";
                sql += "[method_idapi][varchar] (50) NULL,";
                sql += "[method_pinyin][varchar] (50) NULL,";
                sql += "[method_code][varchar] (10) NULL,";
                sql += "CONSTRAINT[PK_db_method] PRIMARY KEY CLUSTERED([method_id] ASC))";

                DBHelper.DBNList[Form1.datas_indexlocal].ExecuteNonQuery(sql);

            }

            // db_pditem keeps two short varchar(10) values and one large value whose type depends
            // on the server version.
            obj = DBHelper.DBNList[Form1.datas_indexlocal].ExecuteScalar("select OBJECT_ID(N'db_pditem', N'U')");

            if (obj == null) {
                sql = "CREATE TABLE [dbo].[db_pditem](";
                sql += "[pditem_id][int] NOT NULL,";
                sql += "[pditem_company] [int] NULL,";
                sql += "[pditem_store][int] NULL,";
                sql += "[pditem_printd][int] NULL,";
                sql += "[pditem_field][varchar] (30) NULL,";
                sql += "[pditem_type][smallint] NULL,";
                sql += "[pditem_value1][varchar] (10) NULL,";
                sql += "[pditem_value2][varchar] (10) NULL,";

                if (sqlversion == "2000") {
                    sql += "[pditem_value3][text] NULL,";
                } else {
                    sql += "[pditem_value3][varchar] (max)NULL,";
                }

                sql += "CONSTRAINT[PK_db_pditem] PRIMARY KEY CLUSTERED([pditem_id] ASC))";

                DBHelper.DBNList[Form1.datas_indexlocal].ExecuteNonQuery(sql);

            }

            // db_person repeats the goodstype, catetype and methodtype smallint columns of db_kds.
            // Its person_gongxu and person_login are varchar(500) text, whereas db_kdsperson
            // stores its gongxu column as an int.
            obj = DBHelper.DBNList[Form1.datas_indexlocal].ExecuteScalar("select OBJECT_ID(N'db_person', N'U')");

            if (obj == null) {
                sql = "CREATE TABLE [dbo].[db_person](";
                sql += "[person_id][int] NOT NULL,";
                sql += "[person_company] [int] NULL,";
                sql += "[person_code][varchar] (20) NULL,";
                sql += "[person_name][nvarchar] (20) NULL,";
                // person_sex allows one character, while login_sex in db_login allows two.
                sql += "[person_sex][nvarchar] (1) NULL,";
                sql += "[person_isok][smallint] NULL,";
                sql += "[person_memo][nvarchar] (200) NULL,";
                sql += "[person_adddate][datetime] NULL,";
                sql += "[person_keshi][int] NULL,";
                sql += "[person_store][int] NULL,";
                sql += "[person_pinyin][varchar] (20) NULL,";
                sql += "[person_type][smallint] NULL,";
                sql += "[person_goodstype][smallint] NULL,";
                sql += "[person_catetype][smallint] NULL,";
                sql += "[person_methodtype][smallint] NULL,";
                sql += "[person_gongxu][varchar] (500) NULL,";
                sql += "[person_login][varchar] (500) NULL,";
                sql += "[person_inline][smallint] NULL,";
                sql += "[person_order][smallint] NULL,";
                sql += "[person_saletype][nvarchar] (50) NULL,";

                sql += "CONSTRAINT[PK_db_person] PRIMARY KEY CLUSTERED([person_id] ASC))";

                DBHelper.DBNList[Form1.datas_indexlocal].ExecuteNonQuery(sql);

            }

            // Seven columns, mirroring db_kdsgoods with a person column in place of the kds
            // column.
            obj = DBHelper.DBNList[Form1.datas_indexlocal].ExecuteScalar("select OBJECT_ID(N'db_persongoods', N'U')");

            if (obj == null) {
                sql = "CREATE TABLE [dbo].[db_persongoods](";
                sql += "[persongoods_id][int] NOT NULL,";
                sql += "[persongoods_company] [int] NULL,";
                sql += "[persongoods_store][int] NULL,";
                sql += "[persongoods_person][int] NULL,";
                sql += "[persongoods_goods][int] NULL,";
                sql += "[persongoods_type][smallint] NULL,";
                sql += "[persongoods_goodsapi][varchar] (50) NULL,";
                sql += "CONSTRAINT[PK_db_persongoods] PRIMARY KEY CLUSTERED([persongoods_id] ASC))";

                DBHelper.DBNList[Form1.datas_indexlocal].ExecuteNonQuery(sql);

            }
            // print_content is the version-dependent column here. The table also carries ten
            // tablehead and ten tablefoot varchar(100) columns, each a fixed field.
            obj = DBHelper.DBNList[Form1.datas_indexlocal].ExecuteScalar("select OBJECT_ID(N'db_print', N'U')");

            if (obj == null) {
                sql = "CREATE TABLE [dbo].[db_print](";
                sql += "[print_id][int] NOT NULL,";
                sql += "[print_company] [int] NULL,";
                sql += "[print_store][int] NULL,";
                sql += "[print_name][nvarchar] (50) NULL,";
                sql += "[print_isok][smallint] NULL,";
                // IP and port are stored as text, so the database does not check that the port is
                // numeric or within range.
                sql += "[print_ip][varchar] (30) NULL,";
                sql += "[print_port][varchar] (10) NULL,";
                sql += "[print_printd][varchar] (500) NULL,";
                sql += "[print_type][smallint] NULL,";
                sql += "[print_table][varchar] (50) NULL,";
                if (sqlversion == "2000") {
                    sql += "[print_content][text] NULL,";
                } else {
                    sql += "[print_content][varchar] (max)NULL,";
                }
                sql += "[print_headtext][varchar] (100) NULL,";
                sql += "[print_headstyle][varchar] (100) NULL,";
                sql += "[print_head2style][varchar] (100) NULL,";
                sql += "[print_head3style][varchar] (100) NULL,";
                sql += "[print_head4style][varchar] (100) NULL,";
                sql += "[print_foottext][varchar] (100) NULL,";
                sql += "[print_footstyle][varchar] (100) NULL,";
                sql += "[print_pagesize][smallint] NULL,";
                sql += "[print_titlestyle][nvarchar] (100) NULL,";
                sql += "[print_bodystyle][varchar] (100) NULL,";
                sql += "[print_tableheadstyle][varchar] (100) NULL,";
                sql += "[print_tablehead1][varchar] (100) NULL,";
                sql += "[print_tablehead2][varchar] (100) NULL,";
                sql += "[print_tablehead3][varchar] (100) NULL,";
                sql += "[print_tablehead4][varchar] (100) NULL,";
                sql += "[print_tablehead5][varchar] (100) NULL,";
                sql += "[print_tablehead6][varchar] (100) NULL,";
                sql += "[print_tablehead7][varchar] (100) NULL,";
                sql += "[print_tablehead8][varchar] (100) NULL,";
                sql += "[print_tablehead9][varchar] (100) NULL,";
                sql += "[print_tablehead10][varchar] (100) NULL,";
                sql += "[print_tablefootstyle][varchar] (100) NULL,";
                sql += "[print_tablefoot1][varchar] (100) NULL,";
                sql += "[print_tablefoot2][varchar] (100) NULL,";
                sql += "[print_tablefoot3][varchar] (100) NULL,";
                sql += "[print_tablefoot4][varchar] (100) NULL,";
                sql += "[print_tablefoot5][varchar] (100) NULL,";
                sql += "[print_tablefoot6][varchar] (100) NULL,";
                sql += "[print_tablefoot7][varchar] (100) NULL,";
                sql += "[print_tablefoot8][varchar] (100) NULL,";
                sql += "[print_tablefoot9][varchar] (100) NULL,";
                sql += "[print_tablefoot10][varchar] (100) NULL,";
                sql += "CONSTRAINT[PK_db_print] PRIMARY KEY CLUSTERED([print_id] ASC))";

                DBHelper.DBNList[Form1.datas_indexlocal].ExecuteNonQuery(sql);

            }
            // db_printd has no large or version-dependent columns, and printd_times, as a
            // smallint, cannot exceed 32767.
            obj = DBHelper.DBNList[Form1.datas_indexlocal].ExecuteScalar("select OBJECT_ID(N'db_printd', N'U')");

            if (obj == null) {
                sql = "CREATE TABLE [dbo].[db_printd](";
                sql += "[printd_id][int] NOT NULL,";
                sql += "[printd_company] [int] NULL,";
                sql += "[printd_store][int] NULL,";
                sql += "[printd_name][nvarchar] (50) NULL,";
                sql += "[printd_modidate][datetime] NULL,";
                sql += "[printd_times][smallint] NULL,";
                sql += "[printd_type][smallint] NULL,";
                sql += "[printd_isok][smallint] NULL,";
                sql += "[printd_iscode][smallint] NULL,";
                sql += "[printd_ishead][smallint] NULL,";
                sql += "[printd_isfoot][smallint] NULL,";

                sql += "CONSTRAINT[PK_db_printd] PRIMARY KEY CLUSTERED([printd_id] ASC))";

                DBHelper.DBNList[Form1.datas_indexlocal].ExecuteNonQuery(sql);

            }

            // The ten quanxianzu_quanxian columns are separate signed 64-bit bigints, so a row
            // carries exactly ten such values and more would need new columns.
            obj = DBHelper.DBNList[Form1.datas_indexlocal].ExecuteScalar("select OBJECT_ID(N'db_quanxianzu', N'U')");

            if (obj == null) {
                sql = "CREATE TABLE [dbo].[db_quanxianzu](";
                sql += "[quanxianzu_id][int] NOT NULL,";
                sql += "[quanxianzu_company] [int] NULL,";
                sql += "[quanxianzu_name][nvarchar] (50) NULL,";
                sql += "[quanxianzu_quanxian][bigint] NULL,";
                sql += "[quanxianzu_quanxian2][bigint] NULL,";
                sql += "[quanxianzu_quanxian3][bigint] NULL,";
                sql += "[quanxianzu_quanxian4][bigint] NULL,";
                sql += "[quanxianzu_quanxian5][bigint] NULL,";
                sql += "[quanxianzu_quanxian6][bigint] NULL,";
                sql += "[quanxianzu_quanxian7][bigint] NULL,";
                sql += "[quanxianzu_quanxian8][bigint] NULL,";
                sql += "[quanxianzu_quanxian9][bigint] NULL,";
                sql += "[quanxianzu_quanxian10][bigint] NULL,";
                sql += "[quanxianzu_jt][int] NULL,";
                sql += "CONSTRAINT[PK_db_quanxianzu] PRIMARY KEY CLUSTERED([quanxianzu_id] ASC))";

                DBHelper.DBNList[Form1.datas_indexlocal].ExecuteNonQuery(sql);

            }

            // db_rizi is the fourth table with a server-generated key; unlike the other three, it
            // gets no extra index.
            obj = DBHelper.DBNList[Form1.datas_indexlocal].ExecuteScalar("select OBJECT_ID(N'db_rizi', N'U')");

            if (obj == null) {
                sql = "CREATE TABLE [dbo].[db_rizi](";
                sql += "[rizi_id] [int] IDENTITY(1,1) NOT NULL,";
                sql += "[rizi_company][int] NULL,";
                sql += "[rizi_type][smallint] NULL,";
                sql += "[rizi_login][int] NULL,";
                sql += "[rizi_class][nvarchar] (10) NULL,";
                // rizi_adddate is NOT NULL with no default, so an insert must give the timestamp
                // itself.
                sql += "[rizi_adddate][datetime] NOT NULL,";
                sql += "[rizi_ip] [varchar] (20) NULL,";
                sql += "[rizi_memo][nvarchar] (200) NULL,";
                sql += "[rizi_store][int] NULL,";

                sql += "CONSTRAINT[PK_db_rizi] PRIMARY KEY CLUSTERED([rizi_id] ASC))";

                DBHelper.DBNList[Form1.datas_indexlocal].ExecuteNonQuery(sql);

            }


            // db_store is the last table. Three of its columns depend on the version switch:
            // store_yaoqinghan, store_yaoqinghanset and store_style each become text on 2000 and
            // varchar(max) otherwise.
            obj = DBHelper.DBNList[Form1.datas_indexlocal].ExecuteScalar("select OBJECT_ID(N'db_store', N'U')");

            if (obj == null) {
                sql = "CREATE TABLE [dbo].[db_store](";
                sql += "[store_id][int] NOT NULL,";
                sql += "[store_company] [int] NULL,";
                sql += "[store_name][nvarchar] (20) NULL,";
                // decimal(10, 7) keeps 3 digits before the point and 7 after, for a range of
                // -999.9999999 to 999.9999999; a coordinate such as 121.47370156 is stored as
                // 121.4737016.
                sql += "[store_lat][decimal](10, 7) NULL,";
                sql += "[store_lng][decimal](10, 7) NULL,";
                sql += "[store_address][nvarchar] (200) NULL,";
                sql += "[store_tel][varchar] (20) NULL,";
                sql += "[store_adddate][datetime] NULL,";
                sql += "[store_isok][smallint] NULL,";
                sql += "[store_memo][nvarchar] (200) NULL,";
                sql += "[store_enddate][datetime] NULL,";
                sql += "[store_smsnumbe][int] NULL,";
                sql += "[store_sign][nvarchar] (10) NULL,";
                sql += "[store_yudingmsg][nvarchar] (500) NULL,";
                sql += "[store_login][int] NULL,";
                sql += "[store_yudingmsg2][nvarchar] (200) NULL,";
                sql += "[store_yudingmsg0][nvarchar] (100) NULL,";
                sql += "[store_hygsnum][smallint] NULL,";
                sql += "[store_yudingmsg3][nvarchar] (200) NULL,";
                sql += "[store_smsnumbe2][int] NULL,";
                sql += "[store_shiduan5][smallint] NULL,";
                sql += "[store_shiduan3][smallint] NULL,";
                sql += "[store_huoyuedu3][smallint] NULL,";
                sql += "[store_huoyuedu4][smallint] NULL,";
                sql += "[store_shiduan1][smallint] NULL,";
                sql += "[store_selfsms][smallint] NULL,";
                sql += "[store_noseller][smallint] NULL,";
                sql += "[store_sharepic][varchar] (50) NULL,";
                sql += "[store_headpic][varchar] (50) NULL,";
                sql += "[store_sharebgpic][varchar] (50) NULL,";
                sql += "[store_yaoqingmsg1][nvarchar] (100) NULL,";
                if (sqlversion == "2000") {
                    sql += "[store_yaoqinghan][text] NULL,";
                } else {
                    sql += "[store_yaoqinghan][varchar] (max)NULL,";
                }
                sql += "[store_logintag][nvarchar] (10) NULL,";
                sql += "[store_address2name][nvarchar] (20) NULL,";
                sql += "[store_address2][nvarchar] (200) NULL,";
                sql += "[store_lat2][decimal](10, 7) NULL,";
                sql += "[store_lng2][decimal](10, 7) NULL,";
                sql += "[store_ischeck][smallint] NULL,";
                sql += "[store_admin][int] NULL,";
                sql += "[store_hetong][varchar] (50) NULL,";
                sql += "[store_moneyd][decimal](18, 2) NULL,";
                sql += "[store_send][bigint] NULL,";
                sql += "[store_sendmsg][nvarchar] (100) NULL,";
                sql += "[store_juantian][smallint] NULL,";
                sql += "[store_xjpiao][smallint] NULL,";
                sql += "[store_xjsj][smallint] NULL,";
                sql += "[store_yicisj][smallint] NULL,";
                sql += "[store_mokuai][bigint] NULL,";
                sql += "[store_smspass][smallint] NULL,";
                sql += "[store_pass][varchar] (20) NULL,";
                sql += "[store_pass2][varchar] (20) NULL,";
                sql += "[store_colormain][varchar] (20) NULL,";
                sql += "[store_colorbg][varchar] (20) NULL,";
                sql += "[store_logo][varchar] (50) NULL,";
                sql += "[store_appid][varchar] (20) NULL,";
                sql += "[store_secret][varchar] (50) NULL,";
                sql += "[store_appid2][varchar] (20) NULL,";
                sql += "[store_secret2][varchar] (50) NULL,";
                sql += "[store_appid3][varchar] (20) NULL,";
                sql += "[store_mchid][varchar] (20) NULL,";
                sql += "[store_mchkey][varchar] (50) NULL,";
                sql += "[store_cert][varchar] (50) NULL,";
                sql += "[store_enablesp][smallint] NULL,";
                sql += "[store_model1][varchar] (50) NULL,";
                sql += "[store_model2][varchar] (50) NULL,";
                sql += "[store_model3][varchar] (50) NULL,";
                sql += "[store_model4][varchar] (50) NULL,";
                sql += "[store_model5][varchar] (50) NULL,";
                sql += "[store_model6][varchar] (50) NULL,";
                sql += "[store_shiduan2][smallint] NULL,";
                sql += "[store_shiduan4][smallint] NULL,";
                sql += "[store_dataserver][varchar] (30) NULL,";
                sql += "[store_database][varchar] (200) NULL,";
                sql += "[store_datauser][varchar] (20) NULL,";
                sql += "[store_datapass][varchar] (20) NULL,";
                sql += "[store_databasetype][smallint] NULL,";
                sql += "[store_datamoneytype][smallint] NULL,";
                sql += "[store_accyaoqing][smallint] NULL,";
                sql += "[store_shuadan][bigint] NULL,";
                sql += "[store_serverip][varchar] (20) NULL,";
                sql += "[store_kdsdate][datetime] NULL,";
                sql += "[store_isapi][smallint] NULL,";
                if (sqlversion == "2000") {
                    sql += "[store_yaoqinghanset][text] NULL,";
                } else {
                    sql += "[store_yaoqinghanset][varchar] (max)NULL,";
                }
                sql += "[store_shiduanset][varchar] (100) NULL,";
                if (sqlversion == "2000") {
                    sql += "[store_style][text] NULL,";
                } else {
                    sql += "[store_style][varchar] (max)NULL,";
                }
                sql += "[store_cyordertime][smallint] NULL,";
                sql += "[store_tixingtian][smallint] NULL,";
                sql += "[store_zerodate][datetime] NULL,";

                sql += "[store_yudingbacksms][smallint] NULL,";
                sql += "[store_isareals][smallint] NULL,";

                sql += "[store_yudingmsg4][nvarchar] (200) NULL,";
                // The time is kept as eight characters of text next to a separate datetime column,
                // and nothing in the schema ties the two together.
                sql += "[store_yudingmsg4_time][varchar] (8) NULL,";
                sql += "[store_yudingmsg4_date][datetime] NULL,";

                sql += "[store_autofenpei][smallint] NULL,";
                sql += "[store_pinyin][varchar] (20) NULL,";

                sql += "[store_setting][bigint] NULL,";
                sql += "[store_yudingmsg5][nvarchar] (200) NULL,";
                sql += "[store_ticheng1][decimal](18, 2) NULL,";
                sql += "[store_ticheng2][decimal](18, 2) NULL,";

                sql += "[store_wupinmsg1][nvarchar] (200) NULL,";
                sql += "[store_wupinmsg2][nvarchar] (200) NULL,";
                sql += "[store_wupinmsg3][nvarchar] (200) NULL,";
                sql += "[store_wupintian][smallint] NULL,";

                sql += "[store_brandid][varchar] (30) NULL,";
                sql += "[store_appidopen][varchar] (20) NULL,";

                sql += "[store_kdstype][smallint] NULL,";
                sql += "[store_dataserver2][varchar] (30) NULL,";
                sql += "[store_database2][varchar] (20) NULL,";
                sql += "[store_datauser2][varchar] (20) NULL,";
                sql += "[store_datapass2][varchar] (20) NULL,";

                sql += "[store_index][smallint] NULL,";
                sql += "[store_id2][int] NULL,";
                // store_id is the key and is supplied by the caller; store_id2 is an ordinary
                // nullable int with no constraint.
                sql += "CONSTRAINT[PK_db_store] PRIMARY KEY CLUSTERED([store_id] ASC))";

                // This is the method's last statement. Once every call has succeeded, all 25
                // tables exist, but tables that were already there were never compared with these
                // definitions.
                DBHelper.DBNList[Form1.datas_indexlocal].ExecuteNonQuery(sql);

            }

        }


    }
}
