/*
 * Reads the capacity, free space and a display label for the drive holding a backup root. It falls
 * back to an unavailable zero-size state when the drive isn't ready or an I/O, access, argument or
 * security exception is thrown.
 */
using System;
using System.IO;

namespace TelviRel.Services;

public sealed record StorageState(long Total, long Free, string Label, bool Available)
{
    public static StorageState Unknown(string root) => new(0, 0, root, false);

    public static StorageState Read(string backupRoot)
    {
        try
        {
            using var directory = ArchiveGuard.Open(backupRoot, false, true, null);
            var drive = new DriveInfo(directory.Path);
            // A drive reporting zero total size counts as not ready, so an available state never
            // has a zero total.
            if (!drive.IsReady || drive.TotalSize <= 0) return Unknown(backupRoot);

            var total = drive.TotalSize;
            var free = drive.AvailableFreeSpace;
            // On Linux, or when the volume has no label, the directory's Root value becomes the
            // label.
            var label = OperatingSystem.IsLinux() || string.IsNullOrEmpty(drive.VolumeLabel)
                ? directory.Root
                : drive.VolumeLabel;
            // If Verify throws one of the caught exceptions, the sizes already read are discarded
            // and Unknown is returned.
            directory.Verify();

            return new StorageState(total, free, label, true);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or ArgumentException or System.Security.SecurityException)
        {
            return Unknown(backupRoot);
        }
    }
}
