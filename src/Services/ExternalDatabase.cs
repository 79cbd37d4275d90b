using System.Net.Sockets;
using MySqlConnector;

namespace TelviRel.Services;

public sealed record ExternalResult(bool Ok, string Message, int Sent = 0);

/// <summary>Внешняя база учёта (MySQL или MariaDB), куда станция отправляет записи о собранных файлах.</summary>
public sealed class ExternalDatabase(Settings settings)
{
    /// <summary>
    /// The key is station plus record id, so ids from different stations do not collide. The upsert
    /// below depends on this key.
    /// </summary>
    private const string Table = """
        CREATE TABLE IF NOT EXISTS collected_files (
            station VARCHAR(16) NOT NULL, record_id BIGINT NOT NULL, device_id BIGINT NOT NULL,
            source_path VARCHAR(1024) NOT NULL, dest_path VARCHAR(1024) NOT NULL, size_bytes BIGINT NOT NULL,
            collected_at DATETIME(3) NOT NULL, shot_at DATETIME(3) NULL, kind VARCHAR(16) NOT NULL,
            important TINYINT NOT NULL, note TEXT NOT NULL, PRIMARY KEY (station, record_id))
        """;

    /// <summary>Null для MySQL/MariaDB; для другого вида базы — почему отправка невозможна.</summary>
    public static string? ProviderError(string kind) =>
        kind.Trim().ToLowerInvariant() is "mysql" or "mariadb"
            ? null
            : $"база вида «{kind}» не поддерживается, станция отправляет только в MySQL или MariaDB";

    /// <summary>Подключается и создаёт таблицу учёта, если её нет.</summary>
    public async Task<ExternalResult> CheckAsync()
    {
        try
        {
            // Creating the table here means the check needs CREATE rights as well as a login.
            await using var connection = await OpenAsync();
            await using var create = new MySqlCommand(Table, connection);
            await create.ExecuteNonQueryAsync();
            return new(true, $"подключение к {settings.SqlDatabase} на {settings.SqlHost} выполнено");
        }
        catch (Exception e) when (Unreachable(e))
        {
            return new(false, "база недоступна: " + e.Message);
        }
    }

    /// <summary>
    /// Отправляет записи с кодом станции; повторная отправка записи её обновляет. Номер удалённой
    /// записи может достаться новой, поэтому обновляются все столбцы.
    /// </summary>
    public async Task<ExternalResult> SendAsync(IReadOnlyList<CollectedFile> records, string stationCode)
    {
        // An unsupported kind is rejected before any connection is tried.
        if (ProviderError(settings.SqlKind) is { } error) return new(false, error);
        try
        {
            await using var connection = await OpenAsync();
            await using (var create = new MySqlCommand(Table, connection))
                await create.ExecuteNonQueryAsync();
            // All records go in one transaction. Any failure disposes it uncommitted, so nothing
            // is sent and Sent stays 0.
            await using var transaction = await connection.BeginTransactionAsync();
            foreach (var record in records)
            {
                await using var insert = new MySqlCommand("""
                    INSERT INTO collected_files (station, record_id, device_id, source_path, dest_path, size_bytes,
                        collected_at, shot_at, kind, important, note)
                    VALUES (@station, @id, @device, @source, @dest, @size, @collected, @shot, @kind, @important, @note)
                    ON DUPLICATE KEY UPDATE device_id = VALUES(device_id), source_path = VALUES(source_path),
                        dest_path = VALUES(dest_path), size_bytes = VALUES(size_bytes), collected_at = VALUES(collected_at),
                        shot_at = VALUES(shot_at), kind = VALUES(kind), important = VALUES(important), note = VALUES(note)
                    """, connection, transaction);
                insert.Parameters.AddWithValue("@station", stationCode);
                insert.Parameters.AddWithValue("@id", record.Id);
                insert.Parameters.AddWithValue("@device", record.DeviceId);
                insert.Parameters.AddWithValue("@source", record.SourcePath);
                insert.Parameters.AddWithValue("@dest", record.DestPath);
                insert.Parameters.AddWithValue("@size", record.SizeBytes);
                insert.Parameters.AddWithValue("@collected", record.CollectedAt);
                insert.Parameters.AddWithValue("@shot", record.ShotAt);
                // Kind is sent as its display name, not its numeric value.
                insert.Parameters.AddWithValue("@kind", MediaKinds.Name(record.Kind));
                insert.Parameters.AddWithValue("@important", record.Important);
                insert.Parameters.AddWithValue("@note", record.Note);
                await insert.ExecuteNonQueryAsync();
            }
            await transaction.CommitAsync();
            return new(true, $"отправлено записей: {records.Count}", records.Count);
        }
        catch (Exception e) when (Unreachable(e))
        {
            return new(false, "не удалось отправить записи: " + e.Message);
        }
    }

    /// <summary>Сбой связи, входа или запроса; ArgumentException — негодные параметры подключения.</summary>
    private static bool Unreachable(Exception e) =>
        e is MySqlException or SocketException or InvalidOperationException or ArgumentException;

    private async Task<MySqlConnection> OpenAsync()
    {
        var connection = new MySqlConnection(new MySqlConnectionStringBuilder
        {
            Server = settings.SqlHost,
            Port = (uint)(settings.SqlPort is > 0 and < 65536 ? settings.SqlPort : SqlProbe.DefaultPort(settings.SqlKind)),
            Database = settings.SqlDatabase,
            UserID = settings.SqlUser,
            Password = settings.SqlPassword,
            ConnectionTimeout = 10
        }.ConnectionString);
        // A failed open disposes the connection, so the caller receives only the exception.
        try { await connection.OpenAsync(); }
        catch { await connection.DisposeAsync(); throw; }
        return connection;
    }
}

/// <summary>Проверка, что сервер базы вообще слушает порт.</summary>
public static class SqlProbe
{
    /// <summary>
    /// Unknown kinds get 3306.
    /// </summary>
    public static int DefaultPort(string kind) => kind.Trim().ToLowerInvariant() switch
    {
        "postgresql" or "postgres" => 5432,
        "mssql" or "sqlserver" => 1433,
        _ => 3306
    };

    /// <summary>Текст «сервер отвечает …» при успехе, иначе причина.</summary>
    public static async Task<string> CheckAsync(string host, int port, TimeSpan timeout)
    {
        if (string.IsNullOrWhiteSpace(host)) return "не указан адрес сервера";
        if (port is <= 0 or > 65535) return $"неверный порт {port}";
        using var client = new TcpClient();
        using var cancel = new CancellationTokenSource(timeout);
        try
        {
            await client.ConnectAsync(host, port, cancel.Token);
            return $"сервер отвечает на {host}:{port}";
        }
        catch (OperationCanceledException) { return $"сервер {host}:{port} не ответил за {timeout.TotalSeconds:0} с"; }
        catch (SocketException e) { return $"сервер {host}:{port} недоступен: {e.Message}"; }
    }
}
