/*
 * Exercises the data layer on database index 0. It covers DALHelp single-row insert, read, update
 * and delete; PageHelp paging with a total count and column sums; a TSHelper transaction that is
 * rolled back; and DBHelper building DBNList from the master connection string. Each test first
 * makes its own table through Table, so rows from earlier runs or other tests are gone.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml.Linq;
using CyriFen;
using Xunit;

namespace Tests
{
    /// <summary>数据层 (DALHelp, PageHelp, TSHelper, DBHelper) 经 Provider 选中的库 (MariaDB 上的 SQL Server 替身)</summary>
    public class SqlTests
    {
        private static DBNHelper Db => DBHelper.DBNList[0];

        // 如 SQL.CreateDatabase: 没有才建; 有则清空
        private static void Table(string name, string columns = "[t_name][nvarchar] (20) NULL,[t_numbe][int] NULL,")
        {
            // OBJECT_ID gives null when no user table has that name. The table is then built with
            // an identity t_id key plus the given columns, which end in a comma because the
            // constraint follows.
            if (Db.ExecuteScalar("select OBJECT_ID(N'" + name + "', N'U')") == null)
            {
                Db.ExecuteNonQuery("CREATE TABLE [dbo].[" + name + "]([t_id][int] IDENTITY(1, 1) NOT NULL," + columns + "CONSTRAINT[PK_" + name + "] PRIMARY KEY CLUSTERED([t_id] ASC))");
            }
            Db.ExecuteNonQuery("truncate table " + name);
        }

        private static Dictionary<string, object> Row(string name, int numbe) =>
            new Dictionary<string, object> { { "t_name", name }, { "t_numbe", numbe } };

        [Fact]
        public void DALHelp_InsertReturnsKey_ThenSelectUpdateDelete()
        {
            Assert.Equal(Config.Instance.ConnString, DBHelper.DBNList[0].Connstring); // ConnString: 程序的库 (业务层测试另加其库)
            Table("t_dal");
            string id = DALHelp.Insert(0, Row("甲", 5), "t_dal", "t_id");
            string id2 = DALHelp.Insert(0, Row("乙", 6), "t_dal", "t_id");
            // Back-to-back inserts give consecutive keys, so id2 = id + 1.
            Assert.Equal(int.Parse(id) + 1, int.Parse(id2));
            Assert.Equal("甲", DALHelp.SelectKey(0, "t_id", id, "t_dal", "t_name")["t_name"]);

            // The key travels inside the dictionary; the value "7" is given as text and read back
            // as int 7.
            Assert.True(DALHelp.Update(0, new Dictionary<string, object> { { "t_id", id }, { "t_numbe", "7" } }, "t_dal", "t_id"));
            Assert.Equal(7, DALHelp.SelectKey(0, "t_id", id, "t_dal", "t_numbe")["t_numbe"]);

            Assert.True(DALHelp.Delete(0, "t_id", id, "t_dal"));
            // A missing key gives an empty dictionary, not null.
            Assert.Empty(DALHelp.SelectKey(0, "t_id", id, "t_dal", "t_name"));
            // After the delete, only the second row, with t_numbe 6, passes t_numbe > 0.
            Assert.Single(DALHelp.SelectBy(0, "where t_numbe>@t_numbe", "t_dal with (nolock)", "", "order by t_id", DBHelper.CreateParameter("t_numbe", 0)));
        }

        [Fact]
        public void PageHelp_SecondPage_WithTotalAndSum()
        {
            Table("t_page");
            DALHelp.Inserts(0, Enumerable.Range(1, 5).Select(i => Row("n" + i, i)).ToList(), "t_page");
            var help = new PageHelp(0) { PageIndex = 2, PageSize = 2 };
            help.PageSelectBy("where t_numbe>@t_numbe", "t_page with (nolock)", "t_id,t_name,t_numbe", "order by t_numbe desc",
                new Dictionary<string, string> { { "numbe_sum", "t_numbe" } }, "t_id", "", DBHelper.CreateParameter("t_numbe", DbType.Int32, 1));

            // The filter t_numbe > 1 keeps values 2 to 5, four rows, and a page size of 2 gives
            // two pages. Sorted descending, page 1 is n5, n4 and page 2 is n3, n2. The sum runs
            // over every matching row, 2+3+4+5 = 14, not only the page.
            Assert.Equal(4, help.RecordCount);
            Assert.Equal(2, help.PageCount);
            Assert.Equal(new[] { "n3", "n2" }, help.rows.Select(r => r["t_name"]));
            Assert.Equal(14m, Convert.ToDecimal(help.SumInfo["numbe_sum"]));
        }

        [Fact]
        public void TSHelper_RolledBack_LeavesNothing()
        {
            Table("t_ts");
            var ts = new TSHelper(0);
            string id = ts.Insert(Row("甲", 1), "t_ts", "t_id");
            // 出单时的写法: update .. output inserted.x
            var rows = ts.Selects("update t_ts set t_numbe=t_numbe+1 output inserted.t_numbe where t_id=@t_id", DBHelper.CreateParameter("t_id", DbType.Int32, id));
            Assert.Equal(2, Convert.ToInt32(rows.Single()["t_numbe"]));
            ts.TSRollback();

            // After the rollback, both the insert and the update are gone.
            Assert.Equal("0", Db.ExecuteScalar("select count(*) from t_ts"));
        }

        [Fact]
        public void DBNList_FromConnStringZ_OneDatabasePerDbDataRow()
        {
            Table("db_data", "[data_connstr][varchar] (200) NULL,");
            for (int i = 0; i < 2; i++)
            {
                DALHelp.Insert(0, new Dictionary<string, object> { { "data_connstr", Config.Instance.ConnString } }, "db_data");
            }

            // DBHelper 每个 AppDomain 只读一次配置: 在新 AppDomain 里用总库 (ConnStringZ) 的配置文件
            XDocument config = XDocument.Load(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
            config.Descendants("add").Single(e => (string)e.Attribute("key") == "ConnStringZ").SetAttributeValue("value", Config.Instance.ConnString);
            string path = System.IO.Path.GetTempFileName();
            config.Save(path);
            AppDomain domain = AppDomain.CreateDomain("ConnStringZ", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = path });
            try
            {
                domain.DoCallBack(ReadDBNList);
                // Values cross the domain boundary through SetData and GetData: the count as an
                // int, the scalar as a string.
                Assert.Equal(2, domain.GetData("count"));
                Assert.Equal("2", domain.GetData("rows"));
            }
            finally
            {
                AppDomain.Unload(domain);
                System.IO.File.Delete(path);
            }
        }

        /// <summary>
        /// Runs inside the new domain, whose DBHelper reads the temp config on first use.
        /// </summary>
        private static void ReadDBNList()
        {
            AppDomain.CurrentDomain.SetData("count", DBHelper.DBNList.Count);
            AppDomain.CurrentDomain.SetData("rows", DBHelper.DBNList[1].ExecuteScalar("select count(*) from db_data"));
        }
    }
}
