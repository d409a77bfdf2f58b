// Stand-in for SQL Server: a TDS server over SQLite for the utility's tests and tries.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStub
{
    /// <summary>One session's SQLite connection: runs the client's T-SQL with the bridges the utility needs and writes the results.</summary>
    internal sealed class SqliteBackend : IDisposable
    {
        #region Construction

        /// <summary>Date texts taken as datetime: yyyy-MM-dd with an optional time.</summary>
        private static readonly string[] DateFormats =
        {
            "yyyy-MM-dd", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm:ss.FFFFFFF"
        };

        private static readonly string[] IntTypes = { "INT", "INTEGER", "SMALLINT", "TINYINT" };
        private static readonly string[] DateTypes = { "DATETIME", "DATE" };
        private static readonly string[] TextTypes = { "TEXT", "NVARCHAR", "VARCHAR", "NCHAR", "CHAR" };

        /// <summary>INFORMATION_SCHEMA.TABLES, bracketed or not.</summary>
        private static readonly Regex InformationSchemaTables = new Regex(@"\[?INFORMATION_SCHEMA\]?\s*\.\s*\[?TABLES\]?", RegexOptions.IgnoreCase);

        /// <summary>INFORMATION_SCHEMA.TABLES as a subquery over sqlite_master; names compare without case, as in SQL Server.</summary>
        private const string TablesQuery = "(SELECT name COLLATE NOCASE AS TABLE_NAME FROM sqlite_master WHERE type = 'table')";

        private readonly SqliteConnection _connection;

        /// <summary>Opens the database file and registers the bridges.</summary>
        public SqliteBackend(string path)
        {
            _connection = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = path,
                Mode = SqliteOpenMode.ReadWrite,
                Pooling = false
            }.ConnectionString);
            _connection.Open();

            // T-SQL YEAR(date) over SQLite's date texts
            _connection.CreateFunction<object, long?>("YEAR", value => TryParseDate(value as string, out DateTime date) ? date.Year : null, true);
        }

        /// <summary>
        /// Opens the server itself, as SQL Server opens master for a login that names no database: sys.databases holds a
        /// row for each &lt;dataFolder&gt;/X.db, with database_id from 5 (after the system databases) and state 0 (online).
        /// </summary>
        public static SqliteBackend Master(string dataFolder)
        {
            var master = new SqliteBackend(":memory:");
            using (var command = master._connection.CreateCommand())
            {
                command.CommandText = "ATTACH DATABASE ':memory:' AS sys; CREATE TABLE sys.databases (name TEXT COLLATE NOCASE, database_id INT, state INT);";
                command.ExecuteNonQuery();
                command.CommandText = "INSERT INTO sys.databases VALUES ($name, 5 + (SELECT COUNT(*) FROM sys.databases), 0)";
                var name = command.Parameters.Add("$name", SqliteType.Text);
                foreach (string file in Directory.GetFiles(dataFolder, "*.db"))
                {
                    name.Value = Path.GetFileNameWithoutExtension(file);
                    command.ExecuteNonQuery();
                }
            }

            return master;
        }

        public void Dispose() => _connection.Dispose();

        #endregion

        #region Execution

        /// <summary>
        /// Runs a batch, or sp_executesql's statement when procedure is set: each result set as COLMETADATA, ROWs and
        /// DONE(INPROC), then the closing DONE(PROC); a failure as ERROR (class 16) and a DONE with the error bit.
        /// </summary>
        public void Execute(string sql, IList<KeyValuePair<string, object>> parameters, TdsTokenWriter writer, bool procedure)
        {
            byte finalDone = procedure ? TdsTokenWriter.DoneProcToken : TdsTokenWriter.DoneToken;
            int affected = -1;
            try
            {
                using (var command = _connection.CreateCommand())
                {
                    command.CommandText = InformationSchemaTables.Replace(sql ?? string.Empty, TablesQuery);
                    foreach (var parameter in parameters)
                    {
                        command.Parameters.AddWithValue(parameter.Key, parameter.Value ?? DBNull.Value);
                    }

                    using (var reader = string.IsNullOrWhiteSpace(command.CommandText) ? null : command.ExecuteReader())
                    {
                        while (reader != null)
                        {
                            if (reader.FieldCount > 0)
                            {
                                WriteResult(reader, writer, procedure ? TdsTokenWriter.DoneInProcToken : TdsTokenWriter.DoneToken);
                            }

                            if (!reader.NextResult())
                            {
                                affected = reader.RecordsAffected;
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                writer.Error(50000, 1, 16, ex.Message);
                writer.Done(finalDone, TdsTokenWriter.DoneError, 0);
                return;
            }

            if (procedure)
            {
                writer.ReturnStatus(0);
            }

            writer.Done(finalDone, affected >= 0 ? TdsTokenWriter.DoneCount : TdsTokenWriter.DoneFinal, Math.Max(affected, 0));
        }

        /// <summary>Reads the whole result first, so that each column's type can be chosen from all of its values.</summary>
        private static void WriteResult(SqliteDataReader reader, TdsTokenWriter writer, byte doneToken)
        {
            var schema = reader.GetSchemaTable();
            var rows = new List<object[]>();
            while (reader.Read())
            {
                var values = new object[reader.FieldCount];
                reader.GetValues(values);
                rows.Add(values);
            }

            var kinds = new ColumnKind[reader.FieldCount];
            var names = new string[reader.FieldCount];
            for (int i = 0; i < kinds.Length; i++)
            {
                // Only a table column (not an expression) has a declared type
                var info = schema.Rows[i];
                string declared = info["BaseColumnName"] is string column && column.Length > 0 ? info["DataTypeName"] as string : null;
                kinds[i] = ChooseKind(declared?.ToUpperInvariant(), rows.Select(row => row[i]).Where(value => !(value is DBNull)).ToList());
                names[i] = reader.GetName(i);
            }

            writer.ColumnMetadata(kinds, names);
            foreach (var row in rows)
            {
                writer.Row(kinds, row);
            }

            writer.Done(doneToken, TdsTokenWriter.DoneMore | TdsTokenWriter.DoneCount, rows.Count, true);
        }

        /// <summary>
        /// The declared type when the values agree with it (INT/INTEGER int, BIGINT bigint, DATETIME datetime, TEXT/NVARCHAR/VARCHAR
        /// nvarchar); otherwise from the values: integers int if all fit in Int32 else bigint, date texts datetime, the rest
        /// and all-NULL nvarchar (nvarchar(max) past 4000 characters).
        /// </summary>
        private static ColumnKind ChooseKind(string declared, List<object> values)
        {
            bool integers = values.All(value => value is long);
            var integer = values.All(value => value is long number && number >= int.MinValue && number <= int.MaxValue) ? ColumnKind.Int : ColumnKind.BigInt;
            bool dates = values.All(value => TryParseDate(value as string, out _));
            var text = values.Any(value => ToText(value).Length > TdsTokenWriter.MaxInlineChars) ? ColumnKind.NVarCharMax : ColumnKind.NVarChar;
            if (TextTypes.Contains(declared))
            {
                return text;
            }

            if (values.Count == 0)
            {
                return IntTypes.Contains(declared) ? ColumnKind.Int : declared == "BIGINT" ? ColumnKind.BigInt
                    : DateTypes.Contains(declared) ? ColumnKind.DateTime : ColumnKind.NVarChar;
            }

            return integers && declared == "BIGINT" ? ColumnKind.BigInt : integers ? integer : dates ? ColumnKind.DateTime : text;
        }

        #endregion

        #region Values

        /// <summary>Parses yyyy-MM-dd or yyyy-MM-dd HH:mm:ss[.fff] within SQL Server datetime's range.</summary>
        public static bool TryParseDate(string text, out DateTime date)
        {
            date = default;
            return text != null && DateTime.TryParseExact(text.Trim(), DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out date) && date.Year >= 1753;
        }

        /// <summary>A SQLite value as nvarchar text.</summary>
        public static string ToText(object value)
        {
            return value is double real ? real.ToString("R", CultureInfo.InvariantCulture)
                : value is byte[] blob ? "0x" + Convert.ToHexString(blob)
                : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        #endregion
    }
}
