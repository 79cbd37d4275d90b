/*
 * Integration tests against live FTP and MariaDB servers, with ports, users and passwords taken
 * from environment variables or the fallbacks in Env. They cover the FTP login test, the upload
 * queue under a licence switch, deferring and retrying failed uploads, writing records to the
 * external database, and probing ports. Each instance uses a random FTP folder so separate runs do
 * not see each other's files.
 */
using MySqlConnector;
using TelviRel.Services;

namespace TelviRel.Tests;

/// <summary>Against the FTP server and MariaDB that .ci/run starts on 127.0.0.1.</summary>
public sealed class ServerTests : IDisposable
{
    static string Env(string name, string fallback) => Environment.GetEnvironmentVariable(name) ?? fallback;

    readonly TestArchive _archive = new();
    /// <summary>
    /// The first eight hex digits of a fresh GUID give each test its own remote folder.
    /// </summary>
    readonly string _folder = "station-" + Guid.NewGuid().ToString("N")[..8];

    Settings Ftp(string? password = null) => new()
    {
        BackupRoot = _archive.Root, FtpEnabled = true, FtpHost = "127.0.0.1",
        FtpPort = int.Parse(Env("TELVIREL_FTP_PORT", "2121")), FtpUser = Env("TELVIREL_FTP_USER", "telvirel"),
        FtpPassword = password ?? Env("TELVIREL_FTP_PASSWORD", "telvirel-ftp"), FtpFolder = _folder
    };

    static Settings Sql() => new()
    {
        SqlHost = "127.0.0.1", SqlPort = int.Parse(Env("TELVIREL_SQL_PORT", "3306")),
        SqlDatabase = Env("TELVIREL_SQL_DATABASE", "telvirel"), SqlUser = Env("TELVIREL_SQL_USER", "telvirel"),
        SqlPassword = Env("TELVIREL_SQL_PASSWORD", "telvirel-sql")
    };

    /// <summary>
    /// Where an uploaded file lands: the FTP account's home from TELVIREL_FTP_ROOT, joined with the
    /// test folder and the given parts. It is read with File and Directory calls, so the server's
    /// files are expected on this machine.
    /// </summary>
    string Remote(params string[] parts) => Path.Combine([Env("TELVIREL_FTP_ROOT", "/home/telvirel"), _folder, .. parts]);

    [Fact]
    public void FtpTestLogsInAndMakesFolderButWrongPasswordFails()
    {
        var ok = FtpSender.Test(Ftp());
        Assert.True(ok.Ok, ok.Message);
        // A successful test also creates the remote folder.
        Assert.True(Directory.Exists(Remote()));

        var wrong = FtpSender.Test(Ftp("wrong"));
        Assert.False(wrong.Ok);
        Assert.StartsWith("не удалось подключиться к 127.0.0.1", wrong.Message);
    }

    [Fact]
    public async Task QueuedFileIsUploadedOnlyWhileLicenceAllowsAndLeavesQueue()
    {
        // The settings are saved before any uploader starts, since FtpUploader is given only the
        // database path and a licence callback.
        Assert.True(Ftp().Save(replace: true));
        var file = TestArchive.Write(Path.Combine(_archive.Root, "CAM-1", "a.mp4"), "video");
        var queue = new FtpQueue(_archive.DbPath);
        queue.Add(file);

        // With the licence callback returning false, a second of running leaves the item queued.
        using (new FtpUploader(_archive.DbPath, () => false).Also(u => u.Start()))
            await Task.Delay(1000);
        Assert.Equal(1, queue.Count());

        using (new FtpUploader(_archive.DbPath, () => true).Also(u => u.Start()))
            for (var i = 0; i < 100 && queue.Count() > 0; i++) await Task.Delay(100);

        Assert.Equal(0, queue.Count());
        Assert.Equal("video", File.ReadAllText(Remote("CAM-1", "a.mp4")));
    }

    [Fact]
    public void FailingItemIsDeferredAfterItsAttemptsAndRetryBringsItBack()
    {
        var queue = new FtpQueue(_archive.DbPath);
        var item = queue.Add(Path.Combine(_archive.Root, "missing.mp4"));
        // A failed Send of a missing file leaves the item queued with no attempt counted; only
        // Fail counts attempts, as the loop below shows.
        Assert.False(FtpSender.Send(Ftp(), queue.Next()!).Ok);

        // With MaxAttempts of n, n − 1 failures keep the item queued. The nth failure moves it to
        // the stuck count, where Next no longer offers it.
        for (var i = 1; i < FtpQueue.MaxAttempts; i++) queue.Fail(item);
        Assert.Equal((1, 0), (queue.Count(), queue.StuckCount()));
        queue.Fail(item);
        Assert.Equal((0, 1), (queue.Count(), queue.StuckCount()));
        Assert.Null(queue.Next());

        Assert.Equal(1, queue.Retry());
        // Retry returns how many items came back, and the item returns with its attempts reset to
        // 0.
        Assert.Equal(new FtpItem(item, Path.Combine(_archive.Root, "missing.mp4"), 0), queue.Next());
    }

    [Fact]
    public async Task ExternalDatabaseCreatesTableAndStoresRecordsWithStationCode()
    {
        // ProviderError is null for the configured kind and non-null for postgresql.
        Assert.Null(ExternalDatabase.ProviderError(Sql().SqlKind));
        Assert.NotNull(ExternalDatabase.ProviderError("postgresql"));
        var settings = Sql();
        await using (var admin = new MySqlConnection($"Server=127.0.0.1;Port={settings.SqlPort};Database={settings.SqlDatabase};User ID={settings.SqlUser};Password={settings.SqlPassword}"))
        {
            await admin.OpenAsync();
            // Dropping the table first means CheckAsync has to create it.
            await new MySqlCommand("DROP TABLE IF EXISTS collected_files", admin).ExecuteNonQueryAsync();
        }
        var database = new ExternalDatabase(settings);

        var check = await database.CheckAsync();
        Assert.True(check.Ok, check.Message);

        var at = new DateTime(2026, 12, 13, 10, 0, 0);
        var file = new CollectedFile(7, 3, "/cam/a.mp4", "/archive/a.mp4", 5, at, null, false, MediaKind.Video, true, "изъято");
        Assert.Equal(1, (await database.SendAsync([file], "BC-07")).Sent);
        // A new record that took the id of a deleted one.
        var later = at.AddHours(1);
        // Sent again with the same id 7, the record replaces the first row instead of adding one.
        // The select below finds exactly one row, holding the later values.
        Assert.True((await database.SendAsync([file with { DestPath = "/archive/b.wav", CollectedAt = later, Kind = MediaKind.Audio, Note = "вновь" }], "BC-07")).Ok);

        await using var connection = new MySqlConnection($"Server=127.0.0.1;Port={settings.SqlPort};Database={settings.SqlDatabase};User ID={settings.SqlUser};Password={settings.SqlPassword}");
        await connection.OpenAsync();
        await using var reader = await new MySqlCommand("SELECT station, record_id, dest_path, collected_at, kind, note FROM collected_files", connection).ExecuteReaderAsync();
        Assert.True(await reader.ReadAsync());
        // Kind is stored as the text аудио, and the station code passed to SendAsync is stored in
        // its own column.
        Assert.Equal(("BC-07", 7L, "/archive/b.wav", later, "аудио", "вновь"),
            (reader.GetString(0), reader.GetInt64(1), reader.GetString(2), reader.GetDateTime(3), reader.GetString(4), reader.GetString(5)));
        Assert.False(await reader.ReadAsync());

        // A user with no access makes CheckAsync fail.
        var refused = await new ExternalDatabase(new Settings { SqlHost = "127.0.0.1", SqlPort = settings.SqlPort, SqlUser = "nobody" }).CheckAsync();
        Assert.False(refused.Ok);
    }

    [Fact]
    public async Task ProbeReportsAnsweringAndUnreachablePorts()
    {
        Assert.StartsWith("сервер отвечает", await SqlProbe.CheckAsync("127.0.0.1", Sql().SqlPort, TimeSpan.FromSeconds(5)));
        // Binding port 0 lets the system pick a free port, and stopping the listener leaves that
        // port closed for the probe.
        var closed = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        closed.Start();
        var port = ((System.Net.IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        Assert.StartsWith($"сервер 127.0.0.1:{port} недоступен", await SqlProbe.CheckAsync("127.0.0.1", port, TimeSpan.FromSeconds(5)));
    }

    public void Dispose() => _archive.Dispose();
}

static class TestExtensions
{
    /// <summary>
    /// Runs the action on the value and returns the value, so an object can be started inside a
    /// using expression and still be disposed.
    /// </summary>
    public static T Also<T>(this T value, Action<T> action)
    {
        action(value);
        return value;
    }
}
