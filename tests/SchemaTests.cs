using System;
using System.Collections.Generic;
using System.Linq;
using BLL;
using CyriFen;
using Xunit;

namespace Tests
{
    /// <summary>业务层的库 (002_BLL/Database.sql)</summary>
    public class SchemaTests
    {
        [Fact]
        public void Script_LoadsIntoEmptyDatabase_EveryTable_StoreInsertGetsNewKey()
        {
            DBHelper.DBNList.Add(BllDb.Create("_schema"));
            int db = DBHelper.DBNList.Count - 1;
            var tables = DALHelp.Selects(db, "select table_name as t from information_schema.tables where table_schema=database()").Select(r => r["t"].ToString()).ToList();
            Assert.Equal(88, tables.Count);
            Assert.Contains("db_yuding", tables);
            Assert.DoesNotContain("db_login1", tables); // 只是别名

            // 调用方: 登录会话 (db_login.login_sessionid) 下开通门店, 再按新键读回
            DBHelper.DBNList[db].ExecuteNonQuery("insert into db_login(login_company,login_code,login_name,login_isok,login_sessionid) values(1,'admin',N'管理员',1,'S13')");
            var info = new Dictionary<string, object> { { "store_company", 1 }, { "store_name", "一号店" }, { "monthnumbe", 0 },
                { "store_appid", "" }, { "store_appid2", "" }, { "store_appid3", "" } }; // 有总库 (BllDb 设的 DBHelper.DBNH) 时 StoreInsert 把这三项登记过去
            Assert.Equal(0, GestBLL.StoreInsert(db, info, "S13").code);
            int id = Convert.ToInt32(info["store_id"]);
            Assert.True(id > 0);
            var row = (Dictionary<string, object>)GestBLL.StoreOne(db, id, "").data;
            Assert.Equal("一号店", row["store_name"]);
            Assert.Equal(DateTime.Today, Convert.ToDateTime(row["store_enddate"]));
        }
    }
}
