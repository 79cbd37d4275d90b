using TelviRel;
using TelviRel.Services;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelviRel.Tests;

/// <summary>A temp folder with an archive chosen in the station's settings; removed on dispose.</summary>
public sealed class TestArchive : IDisposable
{
    public string Folder { get; } = Directory.CreateTempSubdirectory("telvirel-").FullName;
    public string Root => Path.Combine(Folder, "archive");
    public string DbPath => Path.Combine(Folder, "station.db");

    public TestArchive(bool withArchive = true)
    {
        var settings = new Settings();
        if (withArchive) Assert.True(settings.SelectBackupRoot(Root));
        else settings.BackupRoot = Root;
        Assert.True(settings.Save(replace: true));
    }

    /// <summary>Writes a file, creating its folders.</summary>
    public static string Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    public void Dispose()
    {
        File.Delete(Settings.FilePath);
        File.Delete(StationLog.LocalPath);
        Directory.Delete(Folder, true);
    }
}
