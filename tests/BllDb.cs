/*
 * Sets up, once per test run, the business database used by the BLL tests and registers it in
 * DBHelper.DBNList, plus a hub database set as DBHelper.DBNH whose db_data row points at it. Index
 * creates both lazily under a lock; Create derives a name from the first entry's connection
 * string, drops and recreates that database, then runs Database.sql from the output directory.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using CyriFen;
using SqlServer;

namespace Tests
{
    /// <summary>业务层的库: 空库上经 SQL Server 替身载入 002_BLL/Database.sql (随 BLL 输出)</summary>
    static class BllDb
    {
        /// <summary>
        /// -1 until first access, then the business database's position in DBHelper.DBNList.
        /// </summary>
        private static int index = -1;

        /// <summary>
        /// 本次运行共用的业务层库 (测试库名 + "_bll", 首次用时新建) 在 DBHelper.DBNList 中的序号; 同时建总库 (测试库名 + "_bllz",
        /// 如配置 ConnStringZ 时的 DBHelper.DBNH, 其 db_data 指向业务层库), 登录、公司、门店经它找到所在库
        /// </summary>
        public static int Index
        {
            get
            {
                // The lock makes sure only one caller creates the databases when test classes run
                // in parallel.
                lock (typeof(BllDb))
                {
                    if (index < 0)
                    {
                        DBNHelper db = Create("_bll");
                        // 自增号从 10000 起: 各测试类自己写入的号 (公司、门店、会员 1400-1899) 不会与 XxxInsert 新得的号相撞
                        TsqlCommand.Run(db.Connstring, string.Join(";", db.ExecuteReader("select table_name as t from information_schema.tables where table_schema=database()")
                            .Rows.Cast<DataRow>().Select(t => "alter table " + t["t"] + " auto_increment=10000")));
                        DBHelper.DBNList.Add(db);
                        // Taken right after Add, so it is the new entry's position.
                        index = DBHelper.DBNList.Count - 1;
                        DBHelper.DBNH = Create("_bllz");
                        // The db_data row records that position and connection string so lookups
                        // through the hub resolve to the business database.
                        DBHelper.DBNH.ExecuteNonQuery("insert into db_data(data_name,data_index,data_connstr) values(N'业务层库',@i,@c)",
                            DBHelper.CreateParameter("i", index), DBHelper.CreateParameter("c", db.Connstring));
                    }
                    return index;
                }
            }
        }

        /// <summary>新建库 (测试库名 + suffix, 已有则先删) 并载入脚本</summary>
        public static DBNHelper Create(string suffix)
        {
            DBNHelper first = DBHelper.DBNList[0];
            // Takes the database value from the first connection string, matched
            // case-insensitively, and appends the suffix, e.g. shop becomes shop_bll.
            string database = Regex.Match(first.Connstring, @"database=([^;]*)", RegexOptions.IgnoreCase).Groups[1].Value + suffix;
            // Dropping first means each run starts from an empty database.
            TsqlCommand.Run(first.Connstring, "drop database if exists " + database + ";create database " + database + " character set utf8mb4");
            // Same provider and connection string with only the database name replaced.
            var db = new DBNHelper(first.Provider, Regex.Replace(first.Connstring, @"database=[^;]*", "database=" + database, RegexOptions.IgnoreCase));
            TsqlCommand.Run(db.Connstring, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Database.sql")));
            return db;
        }
    }
}
