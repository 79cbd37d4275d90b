namespace TelviRel.Services;

/// <summary>Камеры среди подключённых дисков: в корне лежит файл с номером камеры.</summary>
public static class MediaManager
{
    /// <summary>Подключённые диски, в корне которых лежит <see cref="Markers.CardId"/> или прежний <see cref="Markers.LegacyId"/>.</summary>
    public static IReadOnlyList<Mounted> Cameras() =>
        Cameras(DriveInfo.GetDrives().Select(drive => drive.RootDirectory.FullName));

    internal static IReadOnlyList<Mounted> Cameras(IEnumerable<string> roots) => roots
        .Where(root => IsIdFile(Path.Combine(root, Markers.CardId)) || IsIdFile(Path.Combine(root, Markers.LegacyId)))
        .Select(root => new Mounted(Path.TrimEndingDirectorySeparator(root), IsIdFile(Path.Combine(root, Markers.CardId))))
        .ToList();

    /// <summary>Серийный номер камеры (первая строка файла) и версия прошивки (вторая, если есть).</summary>
    public static (string Serial, string? FirmwareId) ReadId(Mounted camera)
    {
        var file = Path.Combine(camera.Path, camera.Ours ? Markers.CardId : Markers.LegacyId);
        var lines = File.ReadLines(file).Select(line => line.Trim()).Where(line => line.Length > 0).Take(2).ToArray();
        if (lines.Length == 0) throw new InvalidDataException("Файл номера камеры пуст: " + file);
        return (lines[0], lines.ElementAtOrDefault(1));
    }

    private static bool IsIdFile(string path)
    {
        try { return new FileInfo(path) is { Exists: true, LinkTarget: null }; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }
}
