namespace TelviRel.Services;

public sealed record ResetResult(int Devices, int Backups, int Entries);

/// <summary>Заводской сброс: убирает камеры, выгрузки из архива и записи о них. Журнал и сотрудники остаются.</summary>
public static class FactoryReset
{
    public static ResetResult Run(string dbPath, string backupRoot)
    {
        // Refused while a copy holds the busy marker.
        if (BusyMarker.Busy()) throw new InvalidOperationException("идёт копирование, дождитесь его конца");
        var settings = new Settings { BackupRoot = backupRoot };
        ArchiveDirectory archive;
        // A folder that ArchiveGuard rejects stops the reset before anything is deleted.
        try { archive = ArchiveGuard.Open(settings.ResolveBackupRoot(), false, true, settings); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            throw new InvalidOperationException("папка " + backupRoot + " не является архивом станции: " + e.Message);
        }
        var backups = 0;
        using (archive)
        {
            // Only subfolders are removed; files at the archive's top level stay.
            foreach (var dir in Directory.GetDirectories(archive.Path))
            {
                // A link is removed itself; nothing behind it is touched.
                if (new DirectoryInfo(dir).LinkTarget != null) Directory.Delete(dir);
                else Directory.Delete(dir, true);
                backups++;
            }
            archive.RequireMarker();
        }
        // Database rows are removed only after the folders, so a failed folder delete leaves every
        // record in place.
        using var db = StationDb.Open(dbPath);
        var entries = db.Execute("DELETE FROM collected");
        var devices = db.Execute("DELETE FROM devices");
        db.Execute("DELETE FROM ftp_queue");
        // Entries and devices are the row counts that the DELETE statements report.
        return new ResetResult(devices, backups, entries);
    }
}
