// 替身 (stand-in): SQL Server 在这里跑不起来. 本工厂登记在配置文件的 <system.data><DbProviderFactories> 下
// (invariant 名 "SqlServer.MariaDB", 由 appSettings 的 Provider 选中), 把项目发出的 T-SQL 改写 (见 Tsql.cs)
// 后经 MySqlConnector 在 127.0.0.1 的 MariaDB 上执行; 连接打开后设 sql_mode='MSSQL' ([名字], N'..', ||).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text.RegularExpressions;
using MySqlConnector;

namespace SqlServer
{
    /// <summary>
    /// Each connection wraps an inner MySqlConnection, and each command runs on that inner
    /// connection, so every command must be given a TsqlConnection. A command rewrites its text
    /// through Tsql before it runs. An update with an output clause becomes several steps instead
    /// of one statement: a select of the matching primary-key values, an optional select of the old
    /// values, the update limited to those keys, and a select of the new values. Each table's
    /// primary-key column is looked up once per table name, ignoring case, and cached in a static
    /// dictionary for the life of the process.
    /// </summary>
    public sealed class SqlServerFactory : DbProviderFactory
    {
        public static readonly SqlServerFactory Instance = new SqlServerFactory();

        public override DbConnection CreateConnection() => new TsqlConnection();
        public override DbCommand CreateCommand() => new TsqlCommand();
        public override DbParameter CreateParameter() => new MySqlParameter(); // 名字可不带 @ ("store_id" 对 @store_id)
    }

    public sealed class TsqlConnection : DbConnection
    {
        internal readonly MySqlConnection Inner = new MySqlConnection();
        private string connectionString;

        /// <summary>SQL Server 式的连接串 (server=..;database=..;uid=..;pwd=..), MySqlConnector 也认这些键</summary>
        public override string ConnectionString
        {
            get => connectionString;
            set
            {
                connectionString = value;
                // 允许 @变量: DBHelper 对长时间段会发 "declare @startdate datetime;set @startdate=..."
                // '' 写进 datetime 列: SQL Server 存为 1900-01-01, MariaDB 存为 0000-00-00, 读出时给 DateTime.MinValue (否则整张结果读不出)
                Inner.ConnectionString = new MySqlConnectionStringBuilder(value ?? "") { AllowUserVariables = true, ConvertZeroDateTime = true }.ConnectionString;
            }
        }

        public override string Database => Inner.Database;
        public override string DataSource => Inner.DataSource;
        public override string ServerVersion => Inner.ServerVersion;
        public override ConnectionState State => Inner.State;
        public override void ChangeDatabase(string databaseName) => Inner.ChangeDatabase(databaseName);
        public override void Close() => Inner.Close();

        public override void Open()
        {
            Inner.Open();
            using (var cmd = new MySqlCommand("SET sql_mode='MSSQL'", Inner))
            {
                cmd.ExecuteNonQuery();
            }
        }

        // SQL Server 默认 READ COMMITTED
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) =>
            Inner.BeginTransaction(isolationLevel == IsolationLevel.Unspecified ? IsolationLevel.ReadCommitted : isolationLevel);

        protected override DbCommand CreateDbCommand() => new TsqlCommand { Connection = this };

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Inner.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    public sealed class TsqlCommand : DbCommand
    {
        private readonly MySqlCommand inner = new MySqlCommand();
        private TsqlConnection connection;
        private static readonly ConcurrentDictionary<string, string> primaryKeys = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public override string CommandText { get; set; }
        public override int CommandTimeout { get => inner.CommandTimeout; set => inner.CommandTimeout = value; }
        public override CommandType CommandType { get => inner.CommandType; set => inner.CommandType = value; }
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }

        protected override DbConnection DbConnection
        {
            get => connection;
            set
            {
                connection = (TsqlConnection)value;
                inner.Connection = connection?.Inner;
            }
        }

        protected override DbParameterCollection DbParameterCollection => inner.Parameters;
        protected override DbTransaction DbTransaction { get => inner.Transaction; set => inner.Transaction = (MySqlTransaction)value; }
        protected override DbParameter CreateDbParameter() => new MySqlParameter();
        public override void Cancel() => inner.Cancel();
        /// <summary>
        /// Does nothing here, whereas SqlCommand.Prepare creates a prepared version of the command
        /// on the server; the text is sent again on every execution.
        /// </summary>
        public override void Prepare() { }

        /// <summary>脚本 (如 002_BLL/Database.sql) 按 GO 行分批, 逐批执行</summary>
        public override int ExecuteNonQuery()
        {
            int rows = 0;
            // SqlCommand sends its whole text as one batch, where a GO line is a syntax error.
            // Here the text is split on lines that hold only GO, blank batches are skipped, and
            // the row counts of the batches are added together.
            foreach (string batch in Regex.Split(CommandText, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
            {
                if (batch.Trim() != "")
                {
                    inner.CommandText = Tsql.UpdateOutput.Replace(Tsql.Rewrite(batch), "$1$2$3$5");
                    rows += inner.ExecuteNonQuery();
                }
            }
            return rows;
        }

        /// <summary>在连接串所指的库上执行 T-SQL 脚本 (按 GO 行分批; DBHelper 会把不以 select/create.. 开头的语句当存储过程)</summary>
        public static int Run(string connectionString, string script)
        {
            using (var conn = new TsqlConnection { ConnectionString = connectionString })
            {
                conn.Open();
                return new TsqlCommand { Connection = conn, CommandText = script }.ExecuteNonQuery();
            }
        }

        /// <summary>把脚本载入库: SqlServer.exe "server=127.0.0.1;database=..;uid=..;pwd=.." 002_BLL/Database.sql</summary>
        public static void Main(string[] args) => Run(args[0], System.IO.File.ReadAllText(args[1]));

        public override object ExecuteScalar()
        {
            using (DbDataReader reader = ExecuteDbDataReader(CommandBehavior.Default))
            {
                return reader.Read() ? reader.GetValue(0) : null;
            }
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            string sql = Tsql.Rewrite(CommandText);
            if (inner.Transaction == null && Tsql.NoLock.IsMatch(CommandText))
            {
                // 事务外的 with (nolock) 读: 下一事务 (即这一句) 读未提交的行, 如另一连接的事务中刚插入的
                using (var cmd = new MySqlCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED", inner.Connection))
                {
                    cmd.ExecuteNonQuery();
                }
            }
            Match m = Tsql.UpdateOutput.Match(sql);
            if (m.Success)
            {
                // update .. output inserted.x where ..: MariaDB 的 update 不能返回行, 先记下命中行的主键, 改后按主键读出新值 (deleted.x 改前读出)
                string table = m.Groups[2].Value, key = PrimaryKey(table);
                string from = table + Regex.Match(m.Groups[3].Value, @"^(.*?)\s+set\s", RegexOptions.IgnoreCase | RegexOptions.Singleline).Groups[1].Value;
                var keys = new List<string>();
                inner.CommandText = "select " + table + "." + key + " from " + from + m.Groups[5].Value;
                using (MySqlDataReader reader = inner.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        keys.Add(Literal(reader.GetValue(0)));
                    }
                }
                string inKeys = keys.Count == 0 ? " where 1=0" : " where " + table + "." + key + " in (" + string.Join(",", keys) + ")";
                string rows = " from " + from + inKeys;
                DataTable deleted = null;
                if (Regex.IsMatch(m.Groups[4].Value, @"\bdeleted\.", RegexOptions.IgnoreCase))
                {
                    deleted = new DataTable();
                    inner.CommandText = "select " + Regex.Replace(m.Groups[4].Value, @"\bdeleted\.", "", RegexOptions.IgnoreCase) + rows;
                    using (MySqlDataReader reader = inner.ExecuteReader())
                    {
                        deleted.Load(reader);
                    }
                }
                inner.CommandText = m.Result("$1") + table + m.Groups[3].Value + inKeys;
                inner.ExecuteNonQuery();
                if (deleted != null)
                {
                    return deleted.CreateDataReader();
                }
                sql = "select " + Regex.Replace(m.Groups[4].Value, @"\binserted\.", "", RegexOptions.IgnoreCase) + rows;
            }
            inner.CommandText = sql;
            return inner.ExecuteReader(behavior);
        }

        private string PrimaryKey(string table) => primaryKeys.GetOrAdd(table, t =>
        {
            using (var cmd = new MySqlCommand("select column_name from information_schema.key_column_usage where table_schema=database() and constraint_name='PRIMARY' and table_name=@t", inner.Connection, inner.Transaction))
            {
                cmd.Parameters.AddWithValue("@t", t);
                return cmd.ExecuteScalar() as string ?? throw new InvalidOperationException("表 " + t + " 没有主键, 不能 update .. output");
            }
        });

        private static string Literal(object value) => value is string s
            ? "'" + s.Replace("\\", "\\\\").Replace("'", "''") + "'"
            : Convert.ToString(value, CultureInfo.InvariantCulture);
    }
}
