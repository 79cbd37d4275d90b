/*
 * Tests FileCopier.Copy, which copies a camera folder tree into an archive destination and uses a
 * timestamp to name files whose content changed. The tests cover skipping the id file, reporting
 * unchanged files as archived instead of copying them again, and refusing every file when the
 * destination is outside the archive root.
 */
using TelviRel.Services;

namespace TelviRel.Tests;

public class FileCopierTests
{
    [Fact]
    public void CopiesCameraIntoArchiveOnceAndKeepsDifferentFilesApart()
    {
        using var archive = new TestArchive();
        var camera = Path.Combine(archive.Folder, "camera");
        var video = TestArchive.Write(Path.Combine(camera, "a.mp4"), "video");
        TestArchive.Write(Path.Combine(camera, "DCIM", "b.jpg"), "photo");
        TestArchive.Write(Path.Combine(camera, Markers.CardId), "CAM-1");
        var dest = Path.Combine(archive.Root, "CAM-1");

        var first = FileCopier.Copy(camera, dest, "20261213_120000");
        Assert.Equal((2, 0), (first.Files, first.Failed));
        Assert.Equal("photo", File.ReadAllText(Path.Combine(dest, "DCIM", "b.jpg")));
        // The id marker at the camera root is not copied, so two files are counted although three
        // exist.
        Assert.False(File.Exists(Path.Combine(dest, Markers.CardId)));

        var again = FileCopier.Copy(camera, dest, "20261213_130000");
        // Files already in the destination with the same content are not copied again; they show
        // up in Archived instead.
        Assert.Equal((0, 2), (again.Files, again.Archived.Count));

        File.WriteAllText(video, "other video");
        var changed = FileCopier.Copy(camera, dest, "20261213_140000");
        Assert.Equal(1, changed.Files);
        // Changed content under a taken name gets the stamp before the extension, and the first
        // copy stays as it was. The next run finds both versions and copies nothing.
        Assert.Equal("other video", File.ReadAllText(Path.Combine(dest, "a_20261213_140000.mp4")));
        Assert.Equal("video", File.ReadAllText(Path.Combine(dest, "a.mp4")));
        Assert.Equal(0, FileCopier.Copy(camera, dest, "20261213_150000").Files);
    }

    [Fact]
    public void DestinationOutsideArchiveFailsEveryFile()
    {
        using var archive = new TestArchive();
        var camera = Path.Combine(archive.Folder, "camera");
        TestArchive.Write(Path.Combine(camera, "a.mp4"), "video");
        TestArchive.Write(Path.Combine(camera, "DCIM", "b.jpg"), "photo");

        // The destination lies outside archive.Root, so both files fail and no folder is created.
        var result = FileCopier.Copy(camera, Path.Combine(archive.Folder, "elsewhere"), "20261213_120000");

        Assert.Equal((0, 2), (result.Files, result.Failed));
        Assert.False(Directory.Exists(Path.Combine(archive.Folder, "elsewhere")));
    }
}
