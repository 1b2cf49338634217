// Replacement of SQL Server Compact (assembly System.Data.SqlServerCe): a thin wrapper over Mono.Data.Sqlite,
// so that LINQ to SQL, which runs in its SQL CE mode for these type names, works on a real SQLite file.
using System.Data.Common;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeConnection : DbConnection
    {
        private string connectionString;

        public SqlCeConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        internal SqliteConnection Inner { get; private set; }

        /// <summary>
        /// Keeps the SQL CE form, which LINQ to SQL reads; SQLite gets only the file.
        /// </summary>
        public override string ConnectionString
        {
            get => connectionString;
            set
            {
                connectionString = value;
                Inner = new SqliteConnection(ToSqlite(value));
            }
        }

        internal static string ToSqlite(string sqlCeConnectionString)
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = sqlCeConnectionString };
            return "Data Source=" + builder["Data Source"];
        }

        public override string Database => Inner.Database;

        public override string DataSource => Inner.DataSource;

        public override string ServerVersion => Inner.ServerVersion;

        public override ConnectionState State => Inner.State;

        public override void ChangeDatabase(string databaseName) => Inner.ChangeDatabase(databaseName);

        public override void Open() => Inner.Open();

        public override void Close() => Inner.Close();

        /// <summary>
        /// The isolation level argument is ignored and SQLite's default transaction is begun,
        /// whereas SQL Server Compact honours the level it is asked for.
        /// </summary>
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) =>
            new SqlCeTransaction(this, Inner.BeginTransaction());

        protected override DbCommand CreateDbCommand() => new SqlCeCommand { Connection = this };

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Inner.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    public sealed class SqlCeTransaction : DbTransaction
    {
        private readonly SqlCeConnection connection;

        internal SqlCeTransaction(SqlCeConnection connection, SqliteTransaction inner)
        {
            this.connection = connection;
            Inner = inner;
        }

        internal SqliteTransaction Inner { get; }

        protected override DbConnection DbConnection => connection;

        public override IsolationLevel IsolationLevel => Inner.IsolationLevel;

        public override void Commit() => Inner.Commit();

        public override void Rollback() => Inner.Rollback();
    }

    public sealed class SqlCeCommand : DbCommand
    {
        private static readonly Regex Top = new Regex(@"^\s*SELECT\s+TOP\s*\((\d+)\)(.*)$", RegexOptions.Singleline | RegexOptions.IgnoreCase);

        private readonly SqliteCommand inner = new SqliteCommand();
        private SqlCeConnection connection;
        private SqlCeTransaction transaction;

        /// <summary>
        /// SQLite has no TOP: "SELECT TOP (n) ..." is sent as "SELECT ... LIMIT n".
        /// </summary>
        public override string CommandText
        {
            get => inner.CommandText;
            set
            {
                var top = value == null ? Match.Empty : Top.Match(value);
                // Only a TOP at the very start of the text is rewritten, for example "SELECT TOP
                // (5) a FROM t" becomes "SELECT a FROM t LIMIT 5"; a TOP that appears later, as in
                // a subquery, is sent as written, where SQL Server Compact would run it.
                inner.CommandText = top.Success ? $"SELECT{top.Groups[2].Value} LIMIT {top.Groups[1].Value}" : value;
            }
        }

        public override int CommandTimeout
        {
            get => inner.CommandTimeout;
            set => inner.CommandTimeout = value;
        }

        public override CommandType CommandType
        {
            get => inner.CommandType;
            set => inner.CommandType = value;
        }

        public override bool DesignTimeVisible { get; set; }

        public override UpdateRowSource UpdatedRowSource
        {
            get => inner.UpdatedRowSource;
            set => inner.UpdatedRowSource = value;
        }

        protected override DbConnection DbConnection
        {
            get => connection;
            set
            {
                connection = (SqlCeConnection)value;
                inner.Connection = connection?.Inner;
            }
        }

        protected override DbParameterCollection DbParameterCollection => inner.Parameters;

        protected override DbTransaction DbTransaction
        {
            get => transaction;
            set
            {
                transaction = (SqlCeTransaction)value;
                inner.Transaction = transaction?.Inner;
            }
        }

        public override void Cancel() => inner.Cancel();

        protected override DbParameter CreateDbParameter() => inner.CreateParameter();

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) =>
            new SqlCeDataReader(inner.ExecuteReader(behavior));

        public override int ExecuteNonQuery() => inner.ExecuteNonQuery();

        public override object ExecuteScalar() => inner.ExecuteScalar();

        public override void Prepare() => inner.Prepare();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                inner.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// LINQ to SQL's materializer expects readers of this type in SQL CE mode.
    /// </summary>
    public sealed class SqlCeDataReader : DbDataReader
    {
        private readonly SqliteDataReader inner;

        internal SqlCeDataReader(SqliteDataReader inner)
        {
            this.inner = inner;
        }

        public override int Depth => inner.Depth;
        public override int FieldCount => inner.FieldCount;
        public override bool HasRows => inner.HasRows;
        public override bool IsClosed => inner.IsClosed;
        public override int RecordsAffected => inner.RecordsAffected;
        public override object this[int ordinal] => inner[ordinal];
        public override object this[string name] => inner[name];
        public override bool GetBoolean(int ordinal) => inner.GetBoolean(ordinal);
        public override byte GetByte(int ordinal) => inner.GetByte(ordinal);
        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) =>
            inner.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);
        public override char GetChar(int ordinal) => inner.GetChar(ordinal);
        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) =>
            inner.GetChars(ordinal, dataOffset, buffer, bufferOffset, length);
        public override string GetDataTypeName(int ordinal) => inner.GetDataTypeName(ordinal);
        public override DateTime GetDateTime(int ordinal) => inner.GetDateTime(ordinal);
        public override decimal GetDecimal(int ordinal) => inner.GetDecimal(ordinal);
        public override double GetDouble(int ordinal) => inner.GetDouble(ordinal);
        public override Collections.IEnumerator GetEnumerator() => inner.GetEnumerator();
        public override Type GetFieldType(int ordinal) => inner.GetFieldType(ordinal);
        public override float GetFloat(int ordinal) => inner.GetFloat(ordinal);
        public override Guid GetGuid(int ordinal) => inner.GetGuid(ordinal);
        public override short GetInt16(int ordinal) => inner.GetInt16(ordinal);
        public override int GetInt32(int ordinal) => inner.GetInt32(ordinal);
        public override long GetInt64(int ordinal) => inner.GetInt64(ordinal);
        public override string GetName(int ordinal) => inner.GetName(ordinal);
        public override int GetOrdinal(string name) => inner.GetOrdinal(name);
        public override string GetString(int ordinal) => inner.GetString(ordinal);
        public override object GetValue(int ordinal) => inner.GetValue(ordinal);
        public override int GetValues(object[] values) => inner.GetValues(values);
        public override bool IsDBNull(int ordinal) => inner.IsDBNull(ordinal);
        public override bool NextResult() => inner.NextResult();
        public override bool Read() => inner.Read();
        public override void Close() => inner.Close();
    }

    public sealed class SqlCeEngine : IDisposable
    {
        private readonly string connectionString;

        public SqlCeEngine()
        {
        }

        public SqlCeEngine(string connectionString)
        {
            this.connectionString = connectionString;
        }

        /// <summary>
        /// Creates the empty database file.
        /// </summary>
        public void CreateDatabase()
        {
            // Opening an existing file succeeds here, whereas SQL Server Compact's CreateDatabase
            // throws when the file already exists.
            using (var connection = new SqliteConnection(SqlCeConnection.ToSqlite(connectionString)))
            {
                connection.Open();
            }
        }

        /// <summary>
        /// SQLite files have a single format, so there is nothing to convert.
        /// </summary>
        public void Upgrade(string connectionString)
        {
        }

        public void Dispose()
        {
        }
    }

    public sealed class SqlCeInvalidDatabaseFormatException : DbException
    {
    }
}
