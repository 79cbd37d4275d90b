using System.Text.Json;
using System.Text.Json.Serialization;

namespace TelviRel.Services;

/// <summary>Append — при нехватке места новые копии не начинаются; Overwrite — место освобождают
/// самые старые незащищённые записи.</summary>
public enum StorageMode { Append, Overwrite }

/// <summary>Настройки станции, хранятся в data/settings.json.</summary>
public sealed class Settings
{
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public static string FilePath => Path.Combine(AppPaths.DataDir, "settings.json");

    public string BackupRoot { get; set; } = DefaultBackupRoot;
    public int MinFreeGb { get; set; } = 10;
    public int StationNumber { get; set; } = 1;
    public string StationPlace { get; set; } = "";
    public StorageMode StorageMode { get; set; } = StorageMode.Append;
    public bool DeleteVideoAfterCopy { get; set; }
    public int KeepDays { get; set; }
    public bool AlarmSound { get; set; } = true;
    public bool VoiceHints { get; set; }
    public int BayCount { get; set; } = 12;
    public int BaysPerRow { get; set; } = 4;
    public int LockTimeoutMinutes { get; set; } = 10;
    public string AdminAccount { get; set; } = "admin";
    public string? PasswordHash { get; set; }
    public bool FtpEnabled { get; set; }
    public string FtpHost { get; set; } = "";
    public int FtpPort { get; set; } = 21;
    public string FtpUser { get; set; } = "";
    public string FtpPassword { get; set; } = "";
    public string FtpFolder { get; set; } = "";
    public bool FtpSsl { get; set; }
    public bool SqlEnabled { get; set; }
    public string SqlKind { get; set; } = "mysql";
    public string SqlHost { get; set; } = "";
    public int SqlPort { get; set; } = 3306;
    public string SqlDatabase { get; set; } = "";
    public string SqlUser { get; set; } = "";
    public string SqlPassword { get; set; } = "";
    public int WebPort { get; set; } = 8080;
    public bool WebSsl { get; set; }

    private static string DefaultBackupRoot => Path.Combine(AppPaths.DataDir, "archive");

    /// <summary>Настройки с диска; нет файла или он не читается — значения по умолчанию.</summary>
    public static Settings Load()
    {
        try { return JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath), Json) ?? new(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return new(); }
    }

    /// <summary>
    /// Записывает настройки. Без <paramref name="replace"/> папка архива остаётся той, что уже
    /// записана: её меняет только выбор хранилища. False — записать не удалось.
    /// </summary>
    public bool Save(bool replace)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.DataDir);
            if (!replace && File.Exists(FilePath)) BackupRoot = Load().BackupRoot;
            // Through a temp file, so a failed write never leaves half a settings file.
            var temp = FilePath + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(this, Json));
            File.Move(temp, FilePath, true);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            StationLog.Write("Не удалось записать настройки " + FilePath, e);
            return false;
        }
    }

    /// <summary>Полный путь папки архива, которая используется сейчас.</summary>
    public string ResolveBackupRoot() =>
        Path.GetFullPath(string.IsNullOrWhiteSpace(BackupRoot) ? DefaultBackupRoot : BackupRoot);

    /// <summary>
    /// Делает папку архивом станции: создаёт её и отметку архива, проверяет запись. При успехе
    /// BackupRoot указывает на неё.
    /// </summary>
    public bool SelectBackupRoot(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        try
        {
            var full = Path.GetFullPath(path);
            Directory.CreateDirectory(full);
            var marker = Path.Combine(full, Markers.Archive);
            if (!Path.Exists(marker)) File.WriteAllBytes(marker, []);
            using (ArchiveGuard.Open(full, false, true, new Settings { BackupRoot = full })) { }
            BackupRoot = full;
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            StationLog.Write("Не удалось выбрать папку архива " + path, e);
            return false;
        }
    }
}
