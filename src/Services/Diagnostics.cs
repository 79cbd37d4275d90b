using System.Reflection;
using System.Text;
using System.Text.Json;

namespace TelviRel.Services;

public static class VersionInfo
{
    /// <summary>Название и версия программы, например «TelviRel 1.0.0».</summary>
    public static string Label()
    {
        var assembly = typeof(VersionInfo).Assembly;
        var version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                      ?? assembly.GetName().Version?.ToString() ?? "?";
        // Build metadata after '+' is dropped. Example: "1.0.0+abc" gives "1.0.0".
        return "TelviRel " + version.Split('+')[0];
    }
}

/// <summary>Отчёт для поддержки.</summary>
public static class Diagnostics
{
    /// <summary>
    /// Пишет в папку версию, настройки без паролей, состояние хранилища, журнал за неделю и
    /// локальный журнал; возвращает папку.
    /// </summary>
    public static string Export(string folder, string dbPath)
    {
        Directory.CreateDirectory(folder);
        var settings = Settings.Load();
        var root = settings.ResolveBackupRoot();
        File.WriteAllText(Path.Combine(folder, "version.txt"),
            $"{VersionInfo.Label()}{Environment.NewLine}{Environment.OSVersion}{Environment.NewLine}.NET {Environment.Version}{Environment.NewLine}");
        // Passwords are masked before writing, and an unset one stays empty, so the report shows
        // whether it was set.
        settings.PasswordHash = settings.PasswordHash is null ? null : "***";
        settings.FtpPassword = settings.FtpPassword.Length == 0 ? "" : "***";
        settings.SqlPassword = settings.SqlPassword.Length == 0 ? "" : "***";
        File.WriteAllText(Path.Combine(folder, "settings.json"),
            JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
        var state = StorageState.Read(root);
        File.WriteAllText(Path.Combine(folder, "storage.txt"), state.Available
            ? $"{root}: всего {state.Total / (1 << 30)} ГБ, свободно {state.Free / (1 << 30)} ГБ, на системном диске: {ArchiveGuard.OnSystemDrive(root)}"
            : $"{root}: недоступно");
        var journal = new StringBuilder();
        // The last seven days, at most 5000 entries.
        foreach (var entry in new ActionLog(dbPath).Between(DateTime.Now.AddDays(-7), DateTime.Now, 5000))
            journal.AppendLine($"{entry.At:dd.MM.yyyy HH:mm:ss}  {entry.Kind}  {entry.Message}");
        File.WriteAllText(Path.Combine(folder, "journal.txt"), journal.ToString());
        // File.Copy without overwrite throws if the folder already holds app.log.
        if (File.Exists(StationLog.LocalPath)) File.Copy(StationLog.LocalPath, Path.Combine(folder, "app.log"));
        return folder;
    }
}
