using System.Diagnostics;

namespace TelviRel.Services;

/// <summary>Перевод записей архива в другие форматы через ffmpeg.</summary>
public static class MediaTools
{
    /// <summary>Есть ли ffmpeg в PATH.</summary>
    public static bool ConverterAvailable() => FindConverter() != null;

    /// <summary>Форматы, в которые можно перевести запись этого вида.</summary>
    public static string[] FormatsFor(MediaKind kind) => kind switch
    {
        MediaKind.Video => ["mp4", "mkv"],
        MediaKind.Audio => ["mp3", "wav"],
        MediaKind.Photo => ["jpg", "png"],
        _ => []
    };

    /// <summary>
    /// Переводит запись в формат; без <paramref name="target"/> новый файл ложится рядом с исходным,
    /// ничего не затирая, и записывается в учёт, чтобы архив его показывал.
    /// </summary>
    public static MediaResult Convert(string path, string format, string? target, string dbPath)
    {
        // The format is normalized, so " MP4" is accepted.
        format = format.Trim().ToLowerInvariant();
        // The kind comes from the source extension, and an unknown kind offers no formats.
        if (!FormatsFor(MediaKinds.FromPath(path)).Contains(format))
            return new(false, $"запись {Path.GetFileName(path)} в формат «{format}» не переводится");
        if (!File.Exists(path)) return new(false, "записи больше нет в архиве");
        if (FindConverter() is not { } ffmpeg) return new(false, "ffmpeg не найден, перевод недоступен");
        // FreeTarget never picks an existing name. Example: clip.mov gives clip.mp4, then
        // clip_2.mp4, clip_3.mp4.
        target ??= FreeTarget(path, format);
        var start = new ProcessStartInfo(ffmpeg)
        {
            UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true,
            ArgumentList = { "-hide_banner", "-loglevel", "error", "-nostdin", "-n", "-i", path, target }
        };
        using var process = Process.Start(start)!;
        // Both streams are drained so a full pipe cannot block ffmpeg.
        process.StandardOutput.ReadToEndAsync();
        var errors = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(TimeSpan.FromHours(1)))
        {
            // Kill(true) also ends child processes.
            process.Kill(true);
            return new(false, "ffmpeg не закончил перевод за час");
        }
        if (process.ExitCode != 0 || !File.Exists(target))
        {
            // Partial output is removed on failure.
            if (File.Exists(target)) File.Delete(target);
            return new(false, "ffmpeg не смог перевести запись: " + errors.Result.Trim());
        }
        // The source record is matched by any logged path or by full path, compared exactly. With
        // no match the new file is not recorded.
        var source = new ArchiveSearch(dbPath).Find(new ArchiveFilter(), int.MaxValue)
            .FirstOrDefault(r => r.LoggedPaths.Contains(path) || r.File.DestPath == Path.GetFullPath(path))?.File;
        if (source != null)
            new CollectionLog(dbPath).Record(source.DeviceId, source.SourcePath, target, new FileInfo(target).Length,
                DateTime.Now, source.ShotAt, source.ShotAtTrusted, MediaKinds.FromPath(target));
        return new(true, "готово: " + Path.GetFileName(target));
    }

    private static string FreeTarget(string path, string format)
    {
        var stem = Path.Combine(Path.GetDirectoryName(path)!, Path.GetFileNameWithoutExtension(path));
        var target = $"{stem}.{format}";
        for (var n = 2; Path.Exists(target); n++) target = $"{stem}_{n}.{format}";
        return target;
    }

    private static string? FindConverter() => FindProgram("ffmpeg");

    /// <summary>Полный путь программы из PATH, или null.</summary>
    internal static string? FindProgram(string name) =>
        (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
        .Select(dir => Path.Combine(dir, OperatingSystem.IsWindows() ? name + ".exe" : name)).FirstOrDefault(File.Exists);
}
