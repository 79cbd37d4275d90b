/*
 * Drives BayService end to end against cameras that are real tmpfs mounts. Each test mounts
 * folders under the test archive, docks or scans them, and then reads the Changed snapshots, the
 * files on disk and the station database. The tests cover copying once, licence refusal, free
 * space in append and overwrite modes, deleting video after copy, a camera pulled mid-copy, and
 * the window's bay cards. Every mount is recorded so Dispose can unmount it before the temp folder
 * is deleted.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TelviRel.Services;
using TelviRel.ViewModels;
using TelviRel.Views;

namespace TelviRel.Tests;

/// <summary>Cameras are tmpfs mounts holding an id file, as a docked camera is a mounted drive.</summary>
public sealed class BayTests : IDisposable
{
    /// <summary>
    /// Holds the stored settings and the station database for the whole test, and is disposed after
    /// the remaining mounts are released.
    /// </summary>
    readonly TestArchive _archive = new();
    /// <summary>
    /// Folders still mounted, which Dispose unmounts; a test that unmounts one itself removes it
    /// from this list.
    /// </summary>
    readonly List<string> _mounts = [];

    /// <summary>
    /// Runs a program to completion and fails the test on any nonzero exit code.
    /// </summary>
    static void Run(string program, params string[] arguments)
    {
        using var process = Process.Start(program, arguments);
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
    }

    string Mount(string name, string size)
    {
        var folder = Directory.CreateDirectory(Path.Combine(_archive.Folder, name)).FullName;
        Run("mount", "-t", "tmpfs", "-o", "size=" + size, "tmpfs", folder);
        _mounts.Add(folder);
        return folder;
    }

    /// <summary>
    /// Mounts an 8 MB camera named by its serial and writes the id file as the serial, then "FW-1"
    /// on the next line. Each listed file holds its own relative path as text, which the copy
    /// assertions read back.
    /// </summary>
    string Camera(string serial, params string[] files)
    {
        var root = Mount(serial, "8m");
        File.WriteAllText(Path.Combine(root, Markers.CardId), serial + "\nFW-1\n");
        foreach (var file in files) TestArchive.Write(Path.Combine(root, file), file);
        return root;
    }

    (BayService Service, List<BaySnapshot> Seen, int Slot) Dock(string camera, string? refusal = null)
    {
        // A null refusal lets the copy run; any text stops it and becomes the bay's Files text, as
        // the licence test shows.
        var service = new BayService(_archive.DbPath, 6, () => refusal);
        var seen = new List<BaySnapshot>();
        service.Changed += seen.Add;
        // The collector is subscribed before Dock, so seen also holds snapshots that Dock raises.
        // Dock returns a nullable slot, and .Value fails the test if the camera was not taken.
        return (service, seen, service.Dock(MediaManager.Cameras().Single(c => c.Path == camera))!.Value);
    }

    [Fact]
    public void DockedCameraIsCopiedOnceRecordedQueuedAndOldRecordsCleaned()
    {
        // KeepDays 30 makes the two 40-day-old records due for cleanup, and FtpEnabled puts each
        // copied file into the upload queue.
        TestArchive.Change(s => (s.FtpEnabled, s.KeepDays) = (true, 30));
        var old = _archive.Camera("OLD", null);
        var expired = _archive.Collect(old, "expired.mp4", DateTime.Now.AddDays(-40));
        var guarded = _archive.Collect(old, "guarded.mp4", DateTime.Now.AddDays(-40));
        // Because it is marked important, this record survives the cleanup that removes its
        // equally old neighbour.
        new CollectionLog(_archive.DbPath).SetImportant(guarded, true);
        var camera = Camera("SN-100", "DCIM/a.mp4", "DCIM/b.jpg");
        Assert.Contains(MediaManager.Cameras(), c => c.Path == camera && c.Ours);

        var (service, seen, slot) = Dock(camera);
        service.Copy(slot);

        Assert.Equal("DCIM/a.mp4", File.ReadAllText(Path.Combine(_archive.Root, "SN-100", "DCIM", "a.mp4")));
        var device = new DeviceRegistry(_archive.DbPath).ListDevices().Single(d => d.Serial == "SN-100");
        // The label comes from the serial, and the firmware id comes from the id file's second
        // line.
        Assert.Equal(("SN-100", "FW-1"), (device.Label, device.FirmwareId));
        Assert.Equal(2, new ArchiveSearch(_archive.DbPath).Find(new ArchiveFilter { DeviceId = device.Id }, 10).Count);
        Assert.Equal(2, new FtpQueue(_archive.DbPath).Count());
        Assert.Equal((BayStates.Done, "SN-100", 100), (seen[^1].State, seen[^1].Camera, seen[^1].Percent));
        Assert.False(File.Exists(expired));
        Assert.True(File.Exists(guarded));

        // A second service docking the same camera finds nothing new: the Files text reads zero
        // new files, and neither the archive records nor the upload queue grow.
        var (again, seenAgain, slotAgain) = Dock(camera);
        again.Copy(slotAgain);
        Assert.Equal("новых файлов 0", seenAgain[^1].Files);
        Assert.Equal(2, new ArchiveSearch(_archive.DbPath).Find(new ArchiveFilter { DeviceId = device.Id }, 10).Count);
        Assert.Equal(2, new FtpQueue(_archive.DbPath).Count());
    }

    [Fact]
    public void WithoutLicenceCameraIsRegisteredAndNothingCopiedPastAnUnreadableOne()
    {
        var unreadable = Mount("SN-EMPTY", "1m");
        File.WriteAllText(Path.Combine(unreadable, Markers.CardId), "\n");
        Camera("SN-200", "a.mp4");
        // Ordering by Path != unreadable puts false first, so the camera whose id file is only a
        // newline is scanned before SN-200.
        var service = new BayService(_archive.DbPath, 6, () => "нет лицензии на копирование",
            () => MediaManager.Cameras().OrderBy(c => c.Path != unreadable).ToList());
        var seen = new List<BaySnapshot>();
        service.Changed += seen.Add;

        service.Scan();

        Assert.Contains(new DeviceRegistry(_archive.DbPath).ListDevices(), d => d.Serial == "SN-200");
        // SN-200 is still registered, so the unreadable camera ahead of it did not stop the scan,
        // and the refusal text is what the waiting bay shows.
        Assert.Equal((BayStates.Waiting, "нет лицензии на копирование"), (seen[^1].State, seen[^1].Files));
        Assert.False(Directory.Exists(Path.Combine(_archive.Root, "SN-200")));
    }

    [Fact]
    public void AppendRefusesWithoutSpaceAndOverwriteFreesOldestUnprotected()
    {
        // A 1100 MB mount with MinFreeGb 1 lets the test fill the archive close to the limit.
        var root = Mount("big", "1100m");
        TestArchive.Change(s => { Assert.True(s.SelectBackupRoot(root)); s.MinFreeGb = 1; });
        var device = _archive.Camera("OLD", null);
        string Old(string name, int megabytes, int daysAgo)
        {
            var path = Path.Combine(Directory.CreateDirectory(Path.Combine(root, "OLD")).FullName, name);
            // megabytes << 20 gives bytes, so 50 becomes 52,428,800.
            File.WriteAllBytes(path, new byte[megabytes << 20]);
            new CollectionLog(_archive.DbPath).Record(device, "/cam/" + name, path, megabytes << 20, DateTime.Now.AddDays(-daysAgo), null, false, MediaKind.Video);
            return path;
        }
        string[] old = [Old("1.mp4", 50, 3), Old("2.mp4", 50, 2), Old("3.mp4", 50, 1), Old("guarded.mp4", 10, 4)];
        new CollectionLog(_archive.DbPath).SetImportant(old[3], true);
        var (service, seen, slot) = Dock(Camera("SN-300", "a.mp4"));

        // Before Overwrite is set, the 160 MB written leave about 940 MB of the 1100 MB free,
        // below the 1 GB minimum. The copy waits, deletes nothing and creates no camera folder.
        service.Copy(slot);
        Assert.Equal(BayStates.Waiting, seen[^1].State);
        Assert.All(old, path => Assert.True(File.Exists(path)));
        Assert.False(Directory.Exists(Path.Combine(root, "SN-300")));

        TestArchive.Change(s => s.StorageMode = StorageMode.Overwrite);
        service.Copy(slot);
        Assert.Equal(BayStates.Done, seen[^1].State);
        // Overwrite deletes by age among unprotected files only. 1.mp4 (three days) and 2.mp4 (two
        // days) go, freeing about 100 MB; 3.mp4 stays, and so does guarded.mp4 although it is the
        // oldest.
        Assert.Equal([false, false, true, true], old.Select(File.Exists));
        Assert.True(File.Exists(Path.Combine(root, "SN-300", "a.mp4")));
    }

    [Fact]
    public void DeleteVideoAfterCopyLeavesOtherFilesAndMakesNewArchive()
    {
        var fresh = Path.Combine(_archive.Folder, "fresh");
        // BackupRoot is set to a folder that does not exist yet, without SelectBackupRoot, so the
        // copy itself must leave the archive and its marker file there.
        TestArchive.Change(s => (s.DeleteVideoAfterCopy, s.BackupRoot) = (true, fresh));
        var camera = Camera("SN-400", "DCIM/a.mp4", "b.wav");
        var (service, _, slot) = Dock(camera);

        service.Copy(slot);

        // Only the video is removed from the camera; the id file and the audio file stay. Ordinal
        // ordering keeps the comparison independent of culture.
        Assert.Equal([Markers.CardId, "b.wav"], Directory.GetFiles(camera, "*", SearchOption.AllDirectories).Select(Path.GetFileName).Order(StringComparer.Ordinal));
        Assert.True(File.Exists(Path.Combine(fresh, "SN-400", "DCIM", "a.mp4")));
        Assert.True(File.Exists(Path.Combine(fresh, Markers.Archive)));
    }

    [Fact]
    public void CameraPulledMidCopyLeavesBayLost()
    {
        var camera = Camera("SN-500", "a.mp4", "b.mp4", "c.mp4");
        var (service, seen, slot) = Dock(camera);
        // Pulls the camera at the first Copying snapshot past 0 percent, so part of the copy has
        // been reported and the rest must fail. The Directory.Exists check stops the handler from
        // pulling the camera twice.
        service.Changed += bay =>
        {
            if (bay is not { State: BayStates.Copying, Percent: > 0 } || !Directory.Exists(camera)) return;
            // As an automounter does: the drive goes and its mount folder with it.
            Run("umount", "-l", camera);
            Directory.Delete(camera);
            // Removed from _mounts so Dispose does not unmount this folder again.
            _mounts.Remove(camera);
        };

        service.Copy(slot);

        Assert.Equal((BayStates.Lost, "камеру вынули во время копирования"), (seen[^1].State, seen[^1].Files));
        // A later scan leaves the bay in the Lost state.
        service.Scan();
        Assert.Equal(BayStates.Lost, seen[^1].State);
    }

    [AvaloniaFact]
    public async Task WindowBaysFollowTheServiceAndOpenOnClick()
    {
        Camera("SN-600", "a.mp4");
        var model = new MainWindowViewModel(null, null, _archive.DbPath);
        var window = new MainWindow(model);
        window.Show();
        model.StartBays();
        // Polls up to 100 times at 50 ms, about five seconds, running the queued UI-thread jobs
        // after each wait until the first bay reads Done.
        for (var i = 0; i < 100 && model.Bays[0].StateText != BayStates.Done; i++)
        {
            await Task.Delay(50);
            Dispatcher.UIThread.RunJobs();
        }
        Assert.Equal((BayStates.Done, "SN-600"), (model.Bays[0].StateText, model.Bays[0].DeviceName));
        Assert.Equal("1/12", model.SessionsInfo);

        // The bay card is the Border under BayHost whose DataContext is the first bay. A click 20
        // pixels inside it, translated to window coordinates, must open that bay.
        var card = window.FindControl<ItemsControl>("BayHost")!.GetVisualDescendants().OfType<Border>().First(b => b.DataContext == model.Bays[0]);
        var point = card.TranslatePoint(new Point(20, 20), window)!.Value;
        window.MouseDown(point, MouseButton.Left);
        window.MouseUp(point, MouseButton.Left);

        Assert.True(model.BayVisible);
        Assert.Equal("окно 1: SN-600 — готово", model.SelectedDeviceDisplay);
        model.Dispose();
    }

    public void Dispose()
    {
        // Lazily unmounts each remaining mount without checking exit codes, unlike Run, so cleanup
        // carries on past a failure. The archive's Dispose then deletes the temp folder.
        foreach (var mount in _mounts) Process.Start("umount", ["-l", mount]).WaitForExit();
        _archive.Dispose();
    }
}
