/*
 * Appends timestamped entries to a size-limited log in the archive folder and falls back to a
 * local file. Write opens the archive under the single Gate lock, requires its marker before and
 * after appending, and verifies it. On an I/O, access or argument failure, it reports the problem
 * locally and on stderr once per distinct text, then writes the entry locally. _activePath
 * remembers the last file written, so the size limit is passed only when the target changes.
 */
using System.Text;

namespace TelviRel.Services;

/// <summary>
/// Журнал станции — файл в папке архива с ограничением размера. Если записать туда не удалось,
/// запись уходит в локальный журнал, а о каждой новой причине отказа сообщается один раз.
/// </summary>
public static class StationLog
{
    private static readonly object Gate = new();
    /// <summary>
    /// Last reported message per key; a key is removed when writing to its target succeeds, so the
    /// next failure is reported again.
    /// </summary>
    private static readonly Dictionary<string, string> LastErrors = new();

    public const string ArchiveName = "telvirel-monitor.log";
    private const int MaxBytes = 1024 * 1024;
    /// <summary>
    /// Last log written, archive or local; both writers share it.
    /// </summary>
    private static string? _activePath;

    /// <summary>Локальный журнал, куда идут записи, если журнал архива недоступен.</summary>
    public static string LocalPath => Path.Combine(AppPaths.DataDir, "app.log");

    public static void Write(string message, Exception? error = null)
    {
        // Settings are loaded on every call, so the archive root is resolved again each time.
        var settings = Settings.Load();
        var root = settings.ResolveBackupRoot();
        lock (Gate)
        {
            var logPath = Path.Combine(root, ArchiveName);
            var key = "archive-log:" + root;
            try
            {
                using var directory = ArchiveGuard.Open(root, create: false, writable: true, settings);
                var text = Format(message, error);
                directory.RequireMarker();
                directory.AppendText(ArchiveName, text,
                    logPath == _activePath ? null : MaxBytes);
                directory.RequireMarker();
                directory.Verify();
                _activePath = logPath;
                LastErrors.Remove(key);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
                var problem = $"Не удалось записать журнал архива {logPath}: " +
                              $"{ex.GetType().Name}: {ex.Message}" +
                              (ex.InnerException is { } inner ? $" ({inner.GetBaseException().Message})" : "");
                // The problem is reported only when its text differs from the last one for this
                // key, but the entry itself is written locally every time.
                if (Changed(key, problem))
                {
                    WriteLocal(problem);
                    Console.Error.WriteLine(problem);
                }
                WriteLocal(message, error);
            }
        }
    }

    /// <summary>Пишет сообщение, только если для этого ключа оно изменилось.</summary>
    public static void Once(string key, string message)
    {
        if (Changed(key, message)) Write(message);
    }

    /// <summary>То же, но только в локальный журнал, не трогая архив.</summary>
    public static void LocalOnce(string key, string message)
    {
        if (!Changed(key, message)) return;
        // WriteLocal updates _activePath and LastErrors, so it runs under Gate here too, as it
        // does inside Write.
        lock (Gate) WriteLocal(message);
    }

    private static bool Changed(string key, string? message)
    {
        lock (Gate)
        {
            // A null message clears the key and reports no change.
            if (message == null)
            {
                LastErrors.Remove(key);
                return false;
            }
            // The same text twice under one key gives true and then false; a different text gives
            // true again.
            if (LastErrors.GetValueOrDefault(key) == message) return false;
            LastErrors[key] = message;
            return true;
        }
    }

    private static string Format(string message, Exception? error)
    {
        var text = error == null ? message : $"{message}: {error}";
        var stamp = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss  ");
        // For example, "a\r\n  b\n\n" becomes two lines, "a" and "b", each prefixed with the local
        // timestamp; blank lines inside the text stay empty.
        var lines = text.Replace("\r\n", "\n").TrimEnd('\n').Split('\n')
            .Select(line => string.IsNullOrWhiteSpace(line) ? "" : stamp + line.TrimStart(' '));
        return string.Join(Environment.NewLine, lines) + Environment.NewLine;
    }

    private static void WriteLocal(string message, Exception? error = null)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.DataDir);
            // A local log that turns out to be a link is refused and handled like any other I/O
            // failure.
            if (new FileInfo(LocalPath).LinkTarget is not null)
                throw new IOException("Файл журнала оказался ссылкой: " + LocalPath);
            // On Linux a helper appends the entry, following the same rule for passing the size
            // limit.
            if (OperatingSystem.IsLinux()) ArchiveDirectory.AppendLocalText(Format(message, error),
                LocalPath == _activePath ? null : MaxBytes);
            else
            {
                // When the file is not yet the active target and exceeds 1 MiB, it is cut to its
                // last 512 KiB; a 1.5 MiB file keeps the bytes from 1 MiB onward, moved to the
                // start.
                if (_activePath != LocalPath && File.Exists(LocalPath) && new FileInfo(LocalPath).Length > MaxBytes)
                {
                    using var f = new FileStream(LocalPath, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
                    f.Seek(-1024 * 512, SeekOrigin.End);
                    var tail = new byte[1024 * 512];
                    f.ReadExactly(tail);
                    f.Position = 0;
                    f.Write(tail);
                    f.SetLength(tail.Length);
                }
                File.AppendAllText(LocalPath, Format(message, error), Encoding.UTF8);
            }
            _activePath = LocalPath;
            // Success clears any stored local-log failure, so the next failure is reported again.
            LastErrors.Remove("local-log:" + LocalPath);
        }
        // Ошибка локального журнала не прерывает работу; о каждой новой причине сообщается один раз.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            var problem = $"Не удалось записать локальный журнал {LocalPath}: {ex.Message}";
            if (Changed("local-log:" + LocalPath, problem))
                Console.Error.WriteLine(problem);
        }
    }
}
