/*
 * Exercises the station's database-backed records. It covers adding, looking up, updating and
 * deleting staff; searching the archive by each ArchiveFilter field; and exporting files to a
 * folder that already holds some. Each test gets its own TestArchive database through Db.
 */
using TelviRel.Services;

namespace TelviRel.Tests;

public sealed class DatabaseTests : IDisposable
{
    readonly TestArchive _archive = new();
    string Db => _archive.DbPath;

    [Fact]
    public void StaffAddedFoundUpdatedAndDeleted()
    {
        var staff = new StaffDirectory(Db);
        var kept = staff.AddEmployee("Петров", "200", "+7 900");
        var gone = staff.AddEmployee("Сидоров", "300", "");
        // Lookup by personnel number ignores surrounding spaces, and an unknown number gives null.
        Assert.Equal(kept, staff.FindByPersonnelNo(" 200 ")!.Id);
        Assert.Null(staff.FindByPersonnelNo("999"));

        // The with-copy changes name and number together, and the phone set at creation survives
        // the update.
        staff.UpdateEmployee(staff.FindByPersonnelNo("200")! with { FullName = "Петров П.", PersonnelNo = "201" });
        Assert.Equal(("Петров П.", "+7 900"), (staff.FindByPersonnelNo("201")!.FullName, staff.FindByPersonnelNo("201")!.Phone));

        // One with files in the archive stays, inactive, so the archive still names him.
        _archive.Collect(_archive.Camera("SN-1", kept), "a.mp4", DateTime.Now);
        _archive.Camera("SN-2", gone);
        staff.DeleteEmployee(gone);
        staff.DeleteEmployee(kept);
        Assert.Equal(["Петров П."], staff.Employees(onlyActive: false).Select(e => e.FullName));
        Assert.Empty(staff.Employees(onlyActive: true));
        using var registry = new DeviceRegistry(Db);
        // Deleting employees unassigns every camera, both the deleted employee's and the one kept
        // as inactive.
        Assert.All(registry.ListDevices(), d => Assert.Null(d.EmployeeId));
        // The archive still shows the inactive employee's updated name.
        Assert.Equal("Петров П.", new ArchiveSearch(Db).Find(new ArchiveFilter(), 10)[0].EmployeeName);
    }

    [Fact]
    public void ArchiveFoundByEveryFilter()
    {
        var top = _archive.Department("Управление", null);
        var ivanov = _archive.Employee("Иванов", "100", _archive.Department("Отдел", top));
        var petrov = _archive.Employee("Петров", "200", _archive.Department("Склад", null));
        var first = _archive.Camera("SN-1", ivanov);
        var second = _archive.Camera("SN-2", petrov);
        var now = DateTime.Now;
        var video = _archive.Collect(first, "day.mp4", now);
        _archive.Collect(first, "old.jpg", now.AddDays(-10));
        var photo = _archive.Collect(second, "night.jpg", now);
        // gone.mp4 is logged but removed from disk, and none of the filters below returns it.
        File.Delete(_archive.Collect(second, "gone.mp4", now));
        new CollectionLog(Db).SetImportant(photo, true);
        var search = new ArchiveSearch(Db);
        // Names returns the found files' names sorted, so each assertion is independent of search
        // order.
        string[] Names(ArchiveFilter f) => search.Find(f, 10).Select(r => Path.GetFileName(r.File.DestPath)).Order().ToArray();

        Assert.Equal(["day.mp4", "night.jpg", "old.jpg"], Names(new ArchiveFilter()));
        // The window of one day either side of now leaves out old.jpg from ten days back.
        Assert.Equal(["day.mp4", "night.jpg"], Names(new ArchiveFilter { CollectedFrom = now.AddDays(-1), CollectedTo = now.AddDays(1) }));
        // Name matches are case-insensitive and partial: "NIGHT" finds night.jpg, and "иван" finds
        // Иванов below.
        Assert.Equal(["night.jpg"], Names(new ArchiveFilter { FileName = "NIGHT" }));
        Assert.Equal(["day.mp4", "old.jpg"], Names(new ArchiveFilter { EmployeeName = "иван" }));
        Assert.Equal(["night.jpg"], Names(new ArchiveFilter { PersonnelNo = "200" }));
        // Filtering by the top department also finds files of employees in its child department
        // Отдел.
        Assert.Equal(["day.mp4", "old.jpg"], Names(new ArchiveFilter { DepartmentId = top }));
        // Kind follows the extension recorded by Collect, so both .jpg files count as photos.
        Assert.Equal(["night.jpg", "old.jpg"], Names(new ArchiveFilter { Kind = MediaKind.Photo }));
        Assert.Equal(["night.jpg"], Names(new ArchiveFilter { DeviceId = second }));
        Assert.Equal(["night.jpg"], Names(new ArchiveFilter { ProtectedOnly = true }));
        // The second Find argument caps the rows: 1 gives a single row although three match.
        Assert.Single(search.Find(new ArchiveFilter(), 1));

        var row = search.Find(new ArchiveFilter { FileName = "day" }, 10)[0];
        // CameraName is the device label, and Department is the path from the top department down,
        // joined with " / ".
        Assert.Equal((MediaKind.Video, "SN-1-label", "Иванов", "100", "Управление / Отдел"),
            (row.Kind, row.CameraName, row.EmployeeName, row.PersonnelNo, row.Department));
        Assert.Equal([video], row.LoggedPaths);
    }

    [Fact]
    public void ExportKeepsFilesAlreadyThereAndCountsMissing()
    {
        var source = TestArchive.Write(Path.Combine(_archive.Root, "a.mp4"), "new");
        var other = TestArchive.Write(Path.Combine(_archive.Root, "x", "a.mp4"), "other");
        var flash = Path.Combine(_archive.Folder, "flash");
        TestArchive.Write(Path.Combine(flash, "a.mp4"), "old");

        var result = FileExporter.Export([source, other, Path.Combine(_archive.Root, "missing.mp4")], flash);

        // Both sources are named a.mp4 like the file already in flash, so they go to a_2.mp4 and
        // a_3.mp4 and the old file stays. Two files are copied, the one missing source gives the
        // 1, and 8 bytes is 3 for "new" plus 5 for "other".
        Assert.Equal(new ExportResult(2, 1, 0, 8), result);
        Assert.Equal(["old", "new", "other"], new[] { "a.mp4", "a_2.mp4", "a_3.mp4" }.Select(n => File.ReadAllText(Path.Combine(flash, n))));
    }

    public void Dispose() => _archive.Dispose();
}
