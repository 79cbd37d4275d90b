using System.Net.Sockets;
using System.Text.Json;

namespace TelviRel.Services;

/// <summary>Элемент очереди отправки: Id записи, путь к файлу и число
/// неудачных попыток.</summary>
public sealed record FtpItem(long Id, string Path, int Attempts);

/// <summary>Результат попытки отправки: Ok — успех, Message — пояснение
/// для журнала.</summary>
public sealed record FtpResult(bool Ok, string Message);

/// <summary>Отправка файлов архива на FTP-сервер из настроек.</summary>
public static class FtpSender
{
    /// <summary>Проверяет вход и папку на сервере (создаёт её, если нет).</summary>
    public static FtpResult Test(Settings settings)
    {
        if (settings.FtpHost.Length == 0) return new(false, "не указан адрес сервера");
        try
        {
            using var client = Connect(settings);
            return new(true, $"вход выполнен, папка «{(Folder(settings) is { Length: > 0 } folder ? folder : "папка входа")}» доступна");
        }
        catch (Exception e) when (Unreachable(e))
        {
            return new(false, "не удалось подключиться к " + settings.FtpHost + ": " + (e.InnerException ?? e).Message);
        }
    }

    /// <summary>Отправляет один файл очереди в папку сервера, сохраняя его путь внутри архива.</summary>
    public static FtpResult Send(Settings settings, FtpItem item)
    {
        try
        {
            if (!File.Exists(item.Path)) return new(false, "файла больше нет: " + item.Path);
            var relative = Path.GetRelativePath(settings.ResolveBackupRoot(), item.Path);
            if (relative.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relative))
                relative = Path.GetFileName(item.Path);
            var folder = Folder(settings);
            var remote = (folder.Length == 0 ? "" : folder + "/") + relative.Replace('\\', '/');
            using var client = Connect(settings);
            var status = client.UploadFile(item.Path, remote, FluentFTP.FtpRemoteExists.Overwrite, createRemoteDir: true);
            return status == FluentFTP.FtpStatus.Success
                ? new(true, "отправлен " + remote)
                : new(false, "сервер не принял " + remote);
        }
        catch (Exception e) when (Unreachable(e) || e is UnauthorizedAccessException)
        {
            return new(false, $"не отправлен {item.Path}: {(e.InnerException ?? e).Message}");
        }
    }

    /// <summary>Сбой связи с сервером, входа или чтения файла.</summary>
    private static bool Unreachable(Exception e) => e is FluentFTP.Exceptions.FtpException or IOException or SocketException
        or TimeoutException or System.Security.Authentication.AuthenticationException;

    /// <summary>Папка из настроек: без начальной косой черты — внутри папки входа.</summary>
    private static string Folder(Settings settings) => settings.FtpFolder.Trim().TrimEnd('/');

    private static FluentFTP.FtpClient Connect(Settings settings)
    {
        var client = new FluentFTP.FtpClient(settings.FtpHost, settings.FtpUser, settings.FtpPassword,
            settings.FtpPort is > 0 and < 65536 ? settings.FtpPort : 21);
        client.Config.ConnectTimeout = 10000;
        client.Config.ReadTimeout = 30000;
        client.Config.DataConnectionConnectTimeout = 10000;
        client.Config.DataConnectionReadTimeout = 30000;
        if (settings.FtpSsl)
        {
            client.Config.EncryptionMode = FluentFTP.FtpEncryptionMode.Explicit;
            // Station servers usually carry self-made certificates.
            client.Config.ValidateAnyCertificate = true;
        }
        try
        {
            client.Connect();
            var folder = Folder(settings);
            if (folder.Length > 0 && !client.DirectoryExists(folder) && !client.CreateDirectory(folder))
                throw new IOException($"папку «{folder}» на сервере не удалось создать");
            return client;
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }
}

/// <summary>Очередь файлов на отправку, в базе станции.</summary>
public sealed class FtpQueue(string dbPath)
{
    /// <summary>После стольких неудач подряд файл откладывается до Retry.</summary>
    public const int MaxAttempts = 5;

    public long Add(string path)
    {
        using var db = StationDb.Open(dbPath);
        return (long)db.Scalar("INSERT INTO ftp_queue (path) VALUES ($path) RETURNING id", ("$path", path))!;
    }

    /// <summary>Следующий ожидающий файл в порядке постановки, или null.</summary>
    public FtpItem? Next()
    {
        using var db = StationDb.Open(dbPath);
        return db.Query("SELECT id, path, attempts FROM ftp_queue WHERE deferred = 0 ORDER BY id LIMIT 1",
            r => new FtpItem(r.GetInt64(0), r.GetString(1), r.GetInt32(2))).FirstOrDefault();
    }

    public void MarkSent(long id)
    {
        using var db = StationDb.Open(dbPath);
        db.Execute("DELETE FROM ftp_queue WHERE id = $id", ("$id", id));
    }

    /// <summary>Считает неудачу; после <see cref="MaxAttempts"/> файл откладывается.</summary>
    public void Fail(long id)
    {
        using var db = StationDb.Open(dbPath);
        db.Execute("UPDATE ftp_queue SET attempts = attempts + 1, deferred = attempts + 1 >= $max WHERE id = $id",
            ("$max", MaxAttempts), ("$id", id));
    }

    public int Count() => Number("SELECT COUNT(*) FROM ftp_queue WHERE deferred = 0");

    public int StuckCount() => Number("SELECT COUNT(*) FROM ftp_queue WHERE deferred = 1");

    /// <summary>Возвращает отложенные файлы в очередь; сколько вернулось.</summary>
    public int Retry()
    {
        using var db = StationDb.Open(dbPath);
        return db.Execute("UPDATE ftp_queue SET deferred = 0, attempts = 0 WHERE deferred = 1");
    }

    private int Number(string sql)
    {
        using var db = StationDb.Open(dbPath);
        return Convert.ToInt32(db.Scalar(sql));
    }
}

/// <summary>
/// Фоновая отправка: пока в настройках включён FTP и лицензия разрешает копирование, файлы
/// очереди уходят по порядку, неудачи считаются в очереди.
/// </summary>
public sealed class FtpUploader(string dbPath, Func<bool> allowsBackup) : IDisposable
{
    private readonly CancellationTokenSource _stop = new();
    private Task? _loop;

    public void Start() => _loop ??= Task.Run(Run);

    private async Task Run()
    {
        var queue = new FtpQueue(dbPath);
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                var settings = Settings.Load();
                if (settings.FtpEnabled && allowsBackup() && queue.Next() is { } item)
                {
                    var result = FtpSender.Send(settings, item);
                    if (result.Ok)
                    {
                        queue.MarkSent(item.Id);
                        continue;
                    }
                    queue.Fail(item.Id);
                    StationLog.Once("ftp", result.Message);
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or Microsoft.Data.Sqlite.SqliteException)
            {
                StationLog.Once("ftp", "Очередь отправки недоступна: " + e.Message);
            }
            try { await Task.Delay(TimeSpan.FromSeconds(5), _stop.Token); }
            catch (OperationCanceledException) { }
        }
    }

    public void Dispose()
    {
        // A shutdown that closes the window runs the exit twice; the second call finds it done.
        if (_stop.IsCancellationRequested) return;
        _stop.Cancel();
        _loop?.Wait(TimeSpan.FromSeconds(30));
        _stop.Dispose();
    }
}
