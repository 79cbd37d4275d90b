/*
 * Opens the station's SQLite file and wraps parameterized commands in small extension helpers.
 * Open creates the folder and the database if needed, sets a busy timeout and runs the schema
 * script on every open; the IF NOT EXISTS clauses make that repeatable. Execute, Scalar and Query
 * each build their command through Command, so every statement binds named parameters the same
 * way, and each disposes its command before returning. NullableString and NullableLong turn NULL
 * columns into C# nulls for the row readers passed to Query.
 */
using Microsoft.Data.Sqlite;

namespace TelviRel.Services;

/// <summary>
/// Локальная база станции: один файл SQLite. Схема создаётся при первом открытии, только здесь.
/// </summary>
internal static class StationDb
{
    /// <summary>
    /// Ids are INTEGER PRIMARY KEY columns, references such as device_id or employee_id are plain
    /// integer columns with no declared foreign keys, and times are stored as TEXT.
    /// </summary>
    private const string Schema = """
        CREATE TABLE IF NOT EXISTS departments (
            id INTEGER PRIMARY KEY, name TEXT NOT NULL, parent_id INTEGER);
        CREATE TABLE IF NOT EXISTS employees (
            id INTEGER PRIMARY KEY, full_name TEXT NOT NULL, personnel_no TEXT NOT NULL UNIQUE,
            phone TEXT NOT NULL DEFAULT '', department_id INTEGER, active INTEGER NOT NULL DEFAULT 1);
        CREATE TABLE IF NOT EXISTS devices (
            id INTEGER PRIMARY KEY, serial TEXT NOT NULL UNIQUE, label TEXT NOT NULL DEFAULT '',
            name TEXT NOT NULL DEFAULT '', firmware_id TEXT, first_seen TEXT NOT NULL,
            last_seen TEXT NOT NULL, employee_id INTEGER);
        CREATE TABLE IF NOT EXISTS collected (
            id INTEGER PRIMARY KEY, device_id INTEGER NOT NULL, employee_id INTEGER,
            source_path TEXT NOT NULL, dest_path TEXT NOT NULL, size_bytes INTEGER NOT NULL,
            collected_at TEXT NOT NULL, shot_at TEXT, shot_at_trusted INTEGER NOT NULL DEFAULT 0,
            kind INTEGER NOT NULL, important INTEGER NOT NULL DEFAULT 0, note TEXT NOT NULL DEFAULT '');
        CREATE INDEX IF NOT EXISTS collected_at_index ON collected (collected_at);
        CREATE INDEX IF NOT EXISTS collected_path_index ON collected (dest_path);
        CREATE TABLE IF NOT EXISTS actions (
            id INTEGER PRIMARY KEY, at TEXT NOT NULL, kind TEXT NOT NULL, message TEXT NOT NULL);
        CREATE INDEX IF NOT EXISTS actions_at_index ON actions (at);
        CREATE TABLE IF NOT EXISTS ftp_queue (
            id INTEGER PRIMARY KEY, path TEXT NOT NULL, attempts INTEGER NOT NULL DEFAULT 0,
            deferred INTEGER NOT NULL DEFAULT 0);
        """;

    internal static SqliteConnection Open(string dbPath)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(dbPath))!);
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = dbPath }.ToString());
        connection.Open();
        // busy_timeout makes SQLite retry for up to 5000 ms when another connection holds a lock,
        // instead of failing at once. It is sent in the same batch ahead of the schema, so even
        // the table creation already waits on a lock.
        connection.Execute("PRAGMA busy_timeout = 5000;" + Schema);
        return connection;
    }

    internal static int Execute(this SqliteConnection connection, string sql, params (string Name, object? Value)[] args)
    {
        using var command = Command(connection, sql, args);
        return command.ExecuteNonQuery();
    }

    internal static object? Scalar(this SqliteConnection connection, string sql, params (string Name, object? Value)[] args)
    {
        using var command = Command(connection, sql, args);
        return command.ExecuteScalar();
    }

    internal static List<T> Query<T>(this SqliteConnection connection, string sql, Func<SqliteDataReader, T> read,
        params (string Name, object? Value)[] args)
    {
        using var command = Command(connection, sql, args);
        using var reader = command.ExecuteReader();
        // All rows are read into a list before returning, so the reader and command are disposed
        // here and the caller never holds an open reader. read is called once per row, with the
        // reader already positioned on that row.
        var rows = new List<T>();
        while (reader.Read()) rows.Add(read(reader));
        return rows;
    }

    internal static string? NullableString(this SqliteDataReader reader, int column) =>
        reader.IsDBNull(column) ? null : reader.GetString(column);

    internal static long? NullableLong(this SqliteDataReader reader, int column) =>
        reader.IsDBNull(column) ? null : reader.GetInt64(column);

    private static SqliteCommand Command(SqliteConnection connection, string sql, (string Name, object? Value)[] args)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        // A null value is bound as DBNull, which SQLite stores as NULL. The command is returned
        // undisposed, so each caller owns it and wraps it in using.
        foreach (var (name, value) in args) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return command;
    }
}
