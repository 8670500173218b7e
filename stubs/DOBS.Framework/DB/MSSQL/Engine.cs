// Stand-in replacing the maker's DOBS.Framework (own code written from its callers).
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using Npgsql;
using NpgsqlTypes;

namespace DOBS.Framework.DB.MSSQL
{
    /// <summary>
    /// The database engine the program talks T-SQL to, run against PostgreSQL through Npgsql.
    /// Queries pass through <see cref="Rewrite"/> first. One connection, shared by several
    /// threads: every command runs under a lock.
    /// </summary>
    public partial class Engine : IDisposable
    {
        private readonly object mLock = new object();
        private NpgsqlConnection mConnection;
        private int mTimeoutMs = 3000;

        /// <summary>"host,port" or "host" (port 5432).</summary>
        public string Address { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string UserID { get; set; }
        public string Password { get; set; }
        public string DBName { get; set; }

        public bool IsOpen
        {
            get
            {
                var state = mConnection?.FullState ?? ConnectionState.Closed;
                return (state & ConnectionState.Open) != 0 && (state & ConnectionState.Broken) == 0;
            }
        }

        /// <summary>Opens a connection to Address with a connect timeout of timeoutMs (whole seconds, at least 1); throws on failure (NpgsqlException, InvalidOperationException for an empty Address).</summary>
        public void Open(int timeoutMs)
        {
            lock (mLock)
            {
                mTimeoutMs = timeoutMs;
                Connect();
            }
        }

        public void Close()
        {
            lock (mLock) Drop();
        }

        public void Dispose() => Close();

        /// <summary>First cell of the first row as text; "" for no row or NULL.</summary>
        public string GetValue(string query, int retry = 0, params object[] values)
        {
            return Run(query, retry, values, cmd =>
            {
                using (var reader = cmd.ExecuteReader())
                {
                    if (!reader.Read() || reader.FieldCount == 0 || reader.IsDBNull(0)) return "";
                    return Convert.ToString(reader.GetValue(0), CultureInfo.InvariantCulture);
                }
            });
        }

        /// <summary>The first result set as a DataTable (no constraints).</summary>
        public DataTable GetData(string query, int retry = 0, params object[] values)
        {
            return Run(query, retry, values, cmd =>
            {
                var table = new DataTable();
                using (var reader = cmd.ExecuteReader())
                {
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        string name = reader.GetName(i);
                        for (int n = 1; table.Columns.Contains(name); n++) name = reader.GetName(i) + n;
                        table.Columns.Add(name, reader.GetFieldType(i));
                    }
                    var row = new object[reader.FieldCount];
                    while (reader.Read())
                    {
                        reader.GetValues(row);
                        table.Rows.Add(row);
                    }
                }
                return table;
            });
        }

        /// <summary>Rows affected, or for statements that return rows (select * from fn(...)) the rows read.</summary>
        public int Execute(string query, int retry = 0, params object[] values)
        {
            return Run(query, retry, values, cmd =>
            {
                int read = 0;
                using (var reader = cmd.ExecuteReader())
                {
                    do
                    {
                        while (reader.Read()) read++;
                    } while (reader.NextResult());
                    return Math.Max(Math.Max(reader.RecordsAffected, read), 0);
                }
            });
        }

        /// <summary>
        /// Inserts the rows of <paramref name="table"/> into the table named by its TableName,
        /// columns matched by name (lower-cased), in parameterised multi-row inserts inside one
        /// transaction.
        /// </summary>
        public void Bulk(DataTable table)
        {
            var columns = new List<DataColumn>();
            foreach (DataColumn column in table.Columns) columns.Add(column);
            var rows = new List<DataRow>();
            foreach (DataRow row in table.Rows)
                if (row.RowState != DataRowState.Deleted) rows.Add(row);
            if (columns.Count == 0 || rows.Count == 0) return;

            var head = new StringBuilder("insert into ");
            head.Append(string.Join(".", Array.ConvertAll(table.TableName.Split('.'), Quote))).Append(" (");
            head.Append(string.Join(", ", columns.ConvertAll(c => Quote(c.ColumnName)))).Append(") values ");
            int perStatement = Math.Max(1, Math.Min(1000, 60000 / columns.Count));

            lock (mLock)
            {
                if (!IsOpen) Connect();
                using (var transaction = mConnection.BeginTransaction())
                {
                    for (int start = 0; start < rows.Count; start += perStatement)
                    {
                        using (var cmd = new NpgsqlCommand { Connection = mConnection, Transaction = transaction })
                        {
                            var sql = new StringBuilder(head.ToString());
                            int end = Math.Min(rows.Count, start + perStatement);
                            for (int r = start; r < end; r++)
                            {
                                sql.Append(r > start ? ", (" : "(");
                                for (int c = 0; c < columns.Count; c++)
                                {
                                    string name = "p" + cmd.Parameters.Count;
                                    sql.Append(c > 0 ? ", @" : "@").Append(name);
                                    cmd.Parameters.Add(Parameter(name, rows[r][columns[c]]));
                                }
                                sql.Append(')');
                            }
                            cmd.CommandText = sql.ToString();
                            cmd.ExecuteNonQuery();
                        }
                    }
                    transaction.Commit();
                }
            }
        }

        private static string Quote(string pName) => "\"" + pName.Trim().ToLowerInvariant().Replace("\"", "\"\"") + "\"";

        // Runs one command under the lock; after a lost connection it reopens and tries again,
        // at most pRetry more times. SQL errors (PostgresException) go to the caller.
        private T Run<T>(string pQuery, int pRetry, object[] pValues, Func<NpgsqlCommand, T> pBody)
        {
            string sql = Rewrite(pQuery);
            lock (mLock)
            {
                for (int attempt = 0; ; attempt++)
                {
                    try
                    {
                        if (!IsOpen) Connect();
                        using (var cmd = new NpgsqlCommand(sql, mConnection))
                        {
                            Bind(cmd, sql, pValues);
                            return pBody(cmd);
                        }
                    }
                    catch (Exception e) when (attempt < pRetry && Lost(e))
                    {
                        Drop();
                    }
                }
            }
        }

        private bool Lost(Exception e)
        {
            if (!IsOpen) return true;
            if (e is PostgresException) return false;
            return e is NpgsqlException || e is IOException || e is SocketException || e is TimeoutException;
        }

        private void Connect()
        {
            Drop();
            if (string.IsNullOrWhiteSpace(Address)) throw new InvalidOperationException("The database address is empty.");
            string[] parts = Address.Split(',');
            var builder = new NpgsqlConnectionStringBuilder
            {
                Host = parts[0].Trim(),
                Port = parts.Length > 1 ? int.Parse(parts[1].Trim(), CultureInfo.InvariantCulture) : 5432,
                Username = UserID,
                Password = Password,
                Database = DBName,
                Timeout = Math.Max(1, (mTimeoutMs + 999) / 1000),
                Pooling = false,
            };
            var connection = new NpgsqlConnection(builder.ConnectionString);
            try
            {
                connection.Open();
            }
            catch
            {
                connection.Dispose();
                throw;
            }
            mConnection = connection;
        }

        private void Drop()
        {
            var connection = mConnection;
            mConnection = null;
            connection?.Dispose();
        }

        // values bind in order to the distinct @names of the query (first appearance); a
        // DbParameter binds by its own name. Values left over bind to nothing.
        private static void Bind(NpgsqlCommand pCommand, string pSql, object[] pValues)
        {
            if (pValues == null || pValues.Length == 0) return;
            List<string> names = ParameterNames(pSql);
            int next = 0;
            foreach (object value in pValues)
            {
                string name;
                object bound;
                if (value is DbParameter given)
                {
                    name = (given.ParameterName ?? "").TrimStart('@', ':');
                    bound = given.Value;
                }
                else
                {
                    if (next >= names.Count) continue;
                    name = names[next++];
                    bound = value;
                }
                name = names.FirstOrDefault(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
                if (name != null && !pCommand.Parameters.Contains(name))
                    pCommand.Parameters.Add(Parameter(name, bound));
            }
        }

        // A string goes as an untyped literal, so PostgreSQL gives it the type its place asks
        // for (a timestamp or integer column takes '...' as SQL Server would). byte[] is bytea;
        // other values take Npgsql's own mapping.
        private static NpgsqlParameter Parameter(string pName, object pValue)
        {
            if (pValue is string text) return new NpgsqlParameter(pName, NpgsqlDbType.Unknown) { Value = text };
            return new NpgsqlParameter(pName, pValue ?? DBNull.Value);
        }
    }
}
