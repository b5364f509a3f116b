using System;
using System.IO;
using System.Text.RegularExpressions;
using CyriFen;
using SqlServer;

namespace Tests
{
    /// <summary>业务层的库: 空库上经 SQL Server 替身载入 002_BLL/Database.sql (随 BLL 输出), 加入 DBHelper.DBNList</summary>
    static class BllDb
    {
        private static int index = -1;

        /// <summary>本次运行共用的业务层库 (测试库名 + "_bll", 首次用时新建) 在 DBNList 中的序号</summary>
        public static int Index
        {
            get
            {
                lock (typeof(BllDb))
                {
                    return index < 0 ? index = Create("_bll") : index;
                }
            }
        }

        /// <summary>新建库 (测试库名 + suffix, 已有则先删), 载入脚本, 返回其在 DBNList 中的序号</summary>
        public static int Create(string suffix)
        {
            DBNHelper first = DBHelper.DBNList[0];
            string database = Regex.Match(first.Connstring, @"database=([^;]*)", RegexOptions.IgnoreCase).Groups[1].Value + suffix;
            TsqlCommand.Run(first.Connstring, "drop database if exists " + database + ";create database " + database + " character set utf8mb4");
            var db = new DBNHelper(first.Provider, Regex.Replace(first.Connstring, @"database=[^;]*", "database=" + database, RegexOptions.IgnoreCase));
            TsqlCommand.Run(db.Connstring, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Database.sql")));
            DBHelper.DBNList.Add(db);
            return DBHelper.DBNList.Count - 1;
        }
    }
}
