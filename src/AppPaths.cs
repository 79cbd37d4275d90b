namespace TelviRel;

/// <summary>Где станция хранит свои файлы.</summary>
public static class AppPaths
{
    /// <summary>Папка data рядом с программой: settings.json, station.db, лицензия и app.log.</summary>
    public static string DataDir => Path.Combine(AppContext.BaseDirectory, "data");
}
