/*
 * Checks where StationLog lines land: in the archive's log file when the stored settings select an
 * archive, otherwise in the local log. Also checks that StorageState reports a real folder as
 * available, labelled by its path, with free space within the total, and that it reports a missing
 * folder as unavailable.
 */
using TelviRel.Services;

namespace TelviRel.Tests;

public class ArchiveTests
{
    [Fact]
    public void StationLogGoesToArchiveLogOrElseToLocalLog()
    {
        using (var archive = new TestArchive())
        {
            StationLog.Write("строка в архив");
            Assert.Contains("строка в архив", File.ReadAllText(Path.Combine(archive.Root, StationLog.ArchiveName)));
        }
        using (new TestArchive(withArchive: false))
        {
            StationLog.Write("строка без архива");
            Assert.Contains("строка без архива", File.ReadAllText(StationLog.LocalPath));
        }
    }

    [Fact]
    public void StorageStateOfArchiveAndOfMissingFolder()
    {
        using var archive = new TestArchive();

        var state = StorageState.Read(archive.Root);
        Assert.True(state.Available);
        Assert.Equal(archive.Root, state.Label);
        Assert.True(state.Total >= state.Free && state.Free > 0);

        Assert.False(StorageState.Read(Path.Combine(archive.Folder, "missing")).Available);
    }
}
