/*
 * Shared test setup: the headless Avalonia application for the window tests, and TestArchive.
 * TestArchive gives each test a temp folder with its own archive and station database, and stores
 * settings that point at them. Its helpers put departments, employees, cameras and collected files
 * into that database. Tests run one at a time because they all share the one stored settings file
 * and the local log, which Dispose deletes.
 */
using TelviRel;
using Microsoft.Data.Sqlite;
using TelviRel.Services;

using Avalonia;
using Avalonia.Headless;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: AvaloniaTestApplication(typeof(TelviRel.Tests.TestApp))]
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]

namespace TelviRel.Tests;

/// <summary>The station's application, headless, for the window tests (the panel reads its page through it).</summary>
public static class TestApp
{
    /// <summary>
    /// Renders with Skia instead of headless drawing.
    /// </summary>
    public static Avalonia.AppBuilder BuildAvaloniaApp() =>
        Avalonia.AppBuilder.Configure<App>().UseSkia()
            .UseHeadless(new Avalonia.Headless.AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}

/// <summary>A temp folder with an archive chosen in the station's settings; removed on dispose.</summary>
public sealed class TestArchive : IDisposable
{
    public string Folder { get; } = Directory.CreateTempSubdirectory("telvirel-").FullName;
    public string Root => Path.Combine(Folder, "archive");
    public string DbPath => Path.Combine(Folder, "station.db");

    public TestArchive(bool withArchive = true)
    {
        var settings = new Settings();
        // SelectBackupRoot must succeed. The other branch only stores the path, leaving the
        // archive unselected for tests of the no-archive case.
        if (withArchive) Assert.True(settings.SelectBackupRoot(Root));
        else settings.BackupRoot = Root;
        Assert.True(settings.Save(replace: true));
    }

    /// <summary>Departments come from outside the station; here they are put into the table directly.</summary>
    public long Department(string name, long? parent)
    {
        using var db = StationDb.Open(DbPath);
        // parent may be null for a top-level department, and the new id comes back through
        // RETURNING.
        return (long)db.Scalar("INSERT INTO departments (name, parent_id) VALUES ($n, $p) RETURNING id", ("$n", name), ("$p", parent))!;
    }

    public long Employee(string name, string no, long? department)
    {
        var staff = new StaffDirectory(DbPath);
        var id = staff.AddEmployee(name, no, "");
        // The department is set by updating the fresh record, because AddEmployee takes none.
        staff.UpdateEmployee(staff.FindByPersonnelNo(no)! with { DepartmentId = department });
        return id;
    }

    public long Camera(string serial, long? employee)
    {
        using var registry = new DeviceRegistry(DbPath);
        // The label is the serial plus "-label", and employee may be null.
        var id = registry.Register(serial, serial + "-label", null).Id;
        new StaffDirectory(DbPath).AssignDevice(id, employee);
        return id;
    }

    public string Collect(long camera, string name, DateTime at)
    {
        // The file holds its own name, so its recorded size is the name's length. The source path
        // is a /media/cam one, and the kind follows the extension.
        var path = TestArchive.Write(Path.Combine(Root, "cam" + camera, name), name);
        new CollectionLog(DbPath).Record(camera, "/media/cam/" + name, path, name.Length, at, null, false, MediaKinds.FromPath(name));
        return path;
    }

    /// <summary>Changes the stored settings, the archive folder included.</summary>
    public static void Change(Action<Settings> change)
    {
        var settings = Settings.Load();
        change(settings);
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
        // Pooled SQLite connections can keep station.db open, so they are cleared before the
        // folder is deleted.
        SqliteConnection.ClearAllPools();
        File.Delete(Settings.FilePath);
        File.Delete(StationLog.LocalPath);
        Directory.Delete(Folder, true);
    }
}
