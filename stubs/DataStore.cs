// Stand-in for the agent host's SDK: the data store, one SQLite file per store name in the data folder.
using System.Data;
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace Torritix.GalveVex.Sdk.Common.PluginInterfaces.DataManager
{
    public enum ColumnConstraint { Null, NotNull, PrimaryKeyNotNull }

    public enum CreationDisposition { CreateIfDoesNotExist }

    public enum UniqueIndexBehavior { Replace }

    public sealed record ColumnInfo(string Name, Type Type, ColumnConstraint Constraint);

    public sealed record VersionInfo(int Major, int Minor, int Build, int Revision);

    public static class SqlOperator
    {
        public const string COMPARISON_EQUAL_TO = "=";
        public const string COMPARISON_IS_OPERAND = "IS";
        public const string LOGIC_AND = "AND";
        public const string LOGIC_OR = "OR";
    }

    /// <summary>Reads rows as they come; disposing it closes its connection.</summary>
    public interface IDataReader : IDisposable
    {
        bool HasRows { get; }
        Task<bool> ReadAsync(CancellationToken cancellationToken);
        T GetFieldValue<T>(string name);
        Task<T> GetFieldValueAsync<T>(string name, CancellationToken cancellationToken);
        bool IsDBNull(string name);
    }

    /// <summary>
    /// A table of the store. A parameter names its column; filters are (parameter, operator) pairs
    /// joined by <c>onCompare</c>, AND when it is null.
    /// </summary>
    public interface IDataTable
    {
        Task<int> CreateRecordAsync(IEnumerable<IDbDataParameter> values, CancellationToken cancellationToken);
        Task<DataSet> ReadRecordAsync(IEnumerable<(IDbDataParameter, string)>? parameters = null, string? onCompare = null, CancellationToken cancellationToken = default);
        Task<DataSet> ReadRecordAsync(IDbDataParameter[] columns, IDbDataParameter[] parameters, string[] operators, CancellationToken cancellationToken);
        Task<IDataReader> ReadRecordStreamAsync(IEnumerable<(IDbDataParameter, string)> parameters, string? onCompare, CancellationToken cancellationToken);
        Task<DataSet> ReadRecordInnerJoinAsync(IDataTable other, IEnumerable<(IDbDataParameter, IDbDataParameter)> joins, IEnumerable<(IDbDataParameter, string)> filters, string? onCompare, CancellationToken cancellationToken);
        Task<int> UpdateRecordAsync(IDbDataParameter key, IEnumerable<IDbDataParameter> values, CancellationToken cancellationToken);
        Task<int> DeleteRecordAsync(IDbDataParameter? key, string? keyOperator, IEnumerable<IDbDataParameter>? conditions, string? conditionOperator, string? logicOperator, CancellationToken cancellationToken);
        Task<int> DeleteRecordAsync(IEnumerable<(IDbDataParameter, string)>? parameters, string? onCompare, CancellationToken cancellationToken);
        Task AddIndexAsync(IEnumerable<IDbDataParameter> columns, UniqueIndexBehavior behavior, CancellationToken cancellationToken);
    }

    /// <summary>
    /// The store: the file <c>{name}.db</c> in the folder that <see cref="DataFolderVariable"/> names, else the host's data folder.
    /// Date and time values are kept as sortable UTC text, time spans as invariant text, identifiers as their text.
    /// </summary>
    public sealed class SqliteDataStore(string name)
    {
        public const string DataFolderVariable = "DTP_DATA_FOLDER";
        private const string DateTimeFormat = "yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'";
        private bool _isNew;

        public string FilePath { get; } = Path.Combine(
            Environment.GetEnvironmentVariable(DataFolderVariable) is { Length: > 0 } folder
                ? folder
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Torritix", "DTP", "Data"),
            name + ".db");

        public async Task OpenAsync(CancellationToken cancellationToken)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            _isNew = !File.Exists(FilePath);
            await RunAsync("PRAGMA journal_mode=WAL", [], cancellationToken);
        }

        public Task<bool> IsNewDataStoreAsync(CancellationToken cancellationToken) => Task.FromResult(_isNew);

        public Task<DateTimeOffset> ParseDateTimeDbFormatAsync(string value, CancellationToken cancellationToken) =>
            Task.FromResult(DateTimeOffset.ParseExact(value, DateTimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal));

        public async Task<IDataTable> CreateTableAsync(string tableName, VersionInfo version, ColumnInfo[] columns, CreationDisposition creationDisposition, CancellationToken cancellationToken)
        {
            var definitions = columns.Select(c => $"\"{c.Name}\" {SqlType(c.Type)} {c.Constraint switch
            {
                ColumnConstraint.PrimaryKeyNotNull => "PRIMARY KEY NOT NULL",
                ColumnConstraint.NotNull => "NOT NULL",
                _ => "NULL"
            }}");
            await RunSqlCommandAsync($"CREATE TABLE IF NOT EXISTS \"{tableName}\" ({string.Join(", ", definitions)})");
            return new SqliteDataTable(this, tableName, columns);
        }

        public IDbDataParameter CreateParameter(string parameterName, object? value) => new SqliteParameter(parameterName, value);

        /// <summary>Runs the given SQL; each parameter binds by its own name.</summary>
        public async Task<DataSet?> ExecuteSqlQueryAsync(string sql, params IDbDataParameter?[] parameters) =>
            await QueryAsync(sql, Named(parameters), CancellationToken.None);

        public Task<int> RunSqlCommandAsync(string sql, params IDbDataParameter?[] parameters) =>
            RunAsync(sql, Named(parameters), CancellationToken.None);

        private static IEnumerable<(string, object?)> Named(IDbDataParameter?[] parameters) =>
            parameters.OfType<IDbDataParameter>().Select(p => (p.ParameterName.StartsWith('@') ? p.ParameterName : "@" + p.ParameterName, p.Value));

        internal static string SqlType(Type type) =>
            type == typeof(long) || type == typeof(int) ? "INTEGER" : type == typeof(byte[]) ? "BLOB" : "TEXT";

        internal static object ToDbValue(object? value) => value switch
        {
            null => DBNull.Value,
            DateTimeOffset d => d.UtcDateTime.ToString(DateTimeFormat, CultureInfo.InvariantCulture),
            DateTime d => new DateTimeOffset(d).UtcDateTime.ToString(DateTimeFormat, CultureInfo.InvariantCulture),
            TimeSpan t => t.ToString("c", CultureInfo.InvariantCulture),
            Enum e => Convert.ToInt64(e),
            DBNull or string or byte[] or long or int or double or bool => value,
            _ => Convert.ToString(value, CultureInfo.InvariantCulture)!
        };

        internal async Task<SqliteConnection> ConnectAsync(CancellationToken cancellationToken)
        {
            var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = FilePath }.ToString());
            await connection.OpenAsync(cancellationToken);
            return connection;
        }

        internal static SqliteCommand Command(SqliteConnection connection, string sql, IEnumerable<(string Name, object? Value)> values)
        {
            var command = connection.CreateCommand();
            command.CommandText = sql;
            foreach (var (parameterName, value) in values)
            {
                command.Parameters.AddWithValue(parameterName, ToDbValue(value));
            }
            return command;
        }

        internal async Task<int> RunAsync(string sql, IEnumerable<(string, object?)> values, CancellationToken cancellationToken)
        {
            await using var connection = await ConnectAsync(cancellationToken);
            await using var command = Command(connection, sql, values);
            return await command.ExecuteNonQueryAsync(cancellationToken);
        }

        /// <summary>One table whose columns carry their declared types: INTEGER as long, BLOB as byte[], else text.</summary>
        internal async Task<DataSet> QueryAsync(string sql, IEnumerable<(string, object?)> values, CancellationToken cancellationToken)
        {
            await using var connection = await ConnectAsync(cancellationToken);
            await using var command = Command(connection, sql, values);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            var table = new DataTable();
            for (var i = 0; i < reader.FieldCount; i++)
            {
                table.Columns.Add(reader.GetName(i), reader.GetDataTypeName(i) switch
                {
                    "INTEGER" => typeof(long),
                    "BLOB" => typeof(byte[]),
                    _ => typeof(string)
                });
            }
            while (await reader.ReadAsync(cancellationToken))
            {
                var row = new object[reader.FieldCount];
                reader.GetValues(row);
                table.Rows.Add(row);
            }
            var dataSet = new DataSet();
            dataSet.Tables.Add(table);
            return dataSet;
        }
    }

    internal sealed class SqliteDataTable(SqliteDataStore store, string name, ColumnInfo[] columns) : IDataTable
    {
        private bool _replace;

        public string Name => name;

        public bool HasColumn(string column) => columns.Any(c => c.Name == column);

        /// <summary>Adds each filter's value and returns the clause; <c>prefix</c> qualifies a column name.</summary>
        private static string Where(IEnumerable<(IDbDataParameter Parameter, string Operator)>? filters, string? onCompare, List<(string, object?)> values, Func<string, string>? prefix = null)
        {
            var parts = new List<string>();
            foreach (var (parameter, op) in filters ?? [])
            {
                values.Add(($"@p{values.Count}", parameter.Value));
                parts.Add($"{prefix?.Invoke(parameter.ParameterName)}\"{parameter.ParameterName}\" {op} @p{values.Count - 1}");
            }
            return parts.Count == 0 ? string.Empty : " WHERE " + string.Join($" {onCompare ?? SqlOperator.LOGIC_AND} ", parts);
        }

        public Task<int> CreateRecordAsync(IEnumerable<IDbDataParameter> values, CancellationToken cancellationToken)
        {
            var list = values.ToList();
            var sql = $"INSERT {(_replace ? "OR REPLACE " : "")}INTO \"{name}\" ({string.Join(", ", list.Select(p => $"\"{p.ParameterName}\""))}) " +
                      $"VALUES ({string.Join(", ", list.Select((_, i) => $"@p{i}"))})";
            return store.RunAsync(sql, list.Select((p, i) => ($"@p{i}", p.Value)).ToList(), cancellationToken);
        }

        public Task<DataSet> ReadRecordAsync(IEnumerable<(IDbDataParameter, string)>? parameters = null, string? onCompare = null, CancellationToken cancellationToken = default)
        {
            var values = new List<(string, object?)>();
            return store.QueryAsync($"SELECT * FROM \"{name}\"{Where(parameters, onCompare, values)}", values, cancellationToken);
        }

        /// <summary>
        /// Selects <c>columns</c> where each parameter is compared by its operator (an operator holding NULL takes no value),
        /// the comparisons joined by the operators that follow them.
        /// </summary>
        public Task<DataSet> ReadRecordAsync(IDbDataParameter[] columns, IDbDataParameter[] parameters, string[] operators, CancellationToken cancellationToken)
        {
            var values = new List<(string, object?)>();
            var where = string.Empty;
            for (var i = 0; i < parameters.Length; i++)
            {
                var value = operators[i].Contains("NULL") ? string.Empty : $" @p{values.Count}";
                if (value.Length > 0)
                {
                    values.Add(($"@p{values.Count}", parameters[i].Value));
                }
                where += $"{(i == 0 ? " WHERE" : " " + operators[parameters.Length + i - 1])} \"{parameters[i].ParameterName}\" {operators[i]}{value}";
            }
            return store.QueryAsync($"SELECT {string.Join(", ", columns.Select(c => $"\"{c.ParameterName}\""))} FROM \"{name}\"{where}", values, cancellationToken);
        }

        public async Task<IDataReader> ReadRecordStreamAsync(IEnumerable<(IDbDataParameter, string)> parameters, string? onCompare, CancellationToken cancellationToken)
        {
            var values = new List<(string, object?)>();
            var connection = await store.ConnectAsync(cancellationToken);
            var command = SqliteDataStore.Command(connection, $"SELECT * FROM \"{name}\"{Where(parameters, onCompare, values)}", values);
            return new RecordReader(connection, command, await command.ExecuteReaderAsync(cancellationToken));
        }

        public Task<DataSet> ReadRecordInnerJoinAsync(IDataTable other, IEnumerable<(IDbDataParameter, IDbDataParameter)> joins, IEnumerable<(IDbDataParameter, string)> filters, string? onCompare, CancellationToken cancellationToken)
        {
            var values = new List<(string, object?)>();
            var on = string.Join(" AND ", joins.Select(j => $"a.\"{j.Item1.ParameterName}\" = b.\"{j.Item2.ParameterName}\""));
            var where = Where(filters, onCompare, values, column => HasColumn(column) ? "a." : "b.");
            return store.QueryAsync($"SELECT a.* FROM \"{name}\" AS a INNER JOIN \"{((SqliteDataTable)other).Name}\" AS b ON {on}{where}", values, cancellationToken);
        }

        public Task<int> UpdateRecordAsync(IDbDataParameter key, IEnumerable<IDbDataParameter> values, CancellationToken cancellationToken)
        {
            var list = values.Append(key).Select((p, i) => ($"@p{i}", p.Value)).ToList();
            var set = string.Join(", ", values.Select((p, i) => $"\"{p.ParameterName}\" = @p{i}"));
            return store.RunAsync($"UPDATE \"{name}\" SET {set} WHERE \"{key.ParameterName}\" = @p{list.Count - 1}", list, cancellationToken);
        }

        public Task<int> DeleteRecordAsync(IDbDataParameter? key, string? keyOperator, IEnumerable<IDbDataParameter>? conditions, string? conditionOperator, string? logicOperator, CancellationToken cancellationToken)
        {
            var filters = (key is null ? [] : new[] { (key, keyOperator ?? SqlOperator.COMPARISON_EQUAL_TO) })
                .Concat((conditions ?? []).Select(c => (c, conditionOperator ?? SqlOperator.COMPARISON_EQUAL_TO)));
            return DeleteRecordAsync(filters, logicOperator, cancellationToken);
        }

        public Task<int> DeleteRecordAsync(IEnumerable<(IDbDataParameter, string)>? parameters, string? onCompare, CancellationToken cancellationToken)
        {
            var values = new List<(string, object?)>();
            return store.RunAsync($"DELETE FROM \"{name}\"{Where(parameters, onCompare, values)}", values, cancellationToken);
        }

        public async Task AddIndexAsync(IEnumerable<IDbDataParameter> columns, UniqueIndexBehavior behavior, CancellationToken cancellationToken)
        {
            var names = columns.Select(c => c.ParameterName).ToList();
            await store.RunAsync($"CREATE UNIQUE INDEX IF NOT EXISTS \"IX_{name}_{string.Join("_", names)}\" ON \"{name}\" ({string.Join(", ", names.Select(n => $"\"{n}\""))})", [], cancellationToken);
            _replace = behavior == UniqueIndexBehavior.Replace;
        }

        private sealed class RecordReader(SqliteConnection connection, SqliteCommand command, SqliteDataReader reader) : IDataReader
        {
            public bool HasRows => reader.HasRows;
            public Task<bool> ReadAsync(CancellationToken cancellationToken) => reader.ReadAsync(cancellationToken);
            public T GetFieldValue<T>(string name) => reader.GetFieldValue<T>(reader.GetOrdinal(name));
            public Task<T> GetFieldValueAsync<T>(string name, CancellationToken cancellationToken) => reader.GetFieldValueAsync<T>(reader.GetOrdinal(name), cancellationToken);
            public bool IsDBNull(string name) => reader.IsDBNull(reader.GetOrdinal(name));

            public void Dispose()
            {
                reader.Dispose();
                command.Dispose();
                connection.Dispose();
            }
        }
    }
}

namespace Torritix.GalveVex.Sdk.Common.DataManager
{
    public static class DbCancellationExtensions
    {
        /// <summary>Throws when the token is already canceled; the store adds no clause of its own.</summary>
        public static (IDbDataParameter? Parameter, string Clause) CreateDbCancellationInfo(this CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return (null, string.Empty);
        }
    }
}
