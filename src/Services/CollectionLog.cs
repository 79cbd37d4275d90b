using Microsoft.Data.Sqlite;

namespace TelviRel.Services;

/// <summary>Запись о собранном с камеры файле: откуда, куда в архив, размер, время сбора и съёмки.</summary>
public sealed record CollectedFile(long Id, long DeviceId, string SourcePath, string DestPath, long SizeBytes,
    DateTime CollectedAt, DateTime? ShotAt, bool ShotAtTrusted, MediaKind Kind, bool Important, string Note);

/// <summary>Учёт собранных файлов.</summary>
public sealed class CollectionLog(string dbPath)
{
    /// <summary>
    /// Read depends on this order for indexes 0–10, and ArchiveSearch reads its joined columns from
    /// 11.
    /// </summary>
    internal const string Columns =
        "c.id, c.device_id, c.source_path, c.dest_path, c.size_bytes, c.collected_at, c.shot_at, c.shot_at_trusted, c.kind, c.important, c.note";

    /// <summary>Записывает собранный файл; сотрудник берётся тот, за кем камера закреплена сейчас.</summary>
    public long Record(long deviceId, string sourcePath, string destPath, long sizeBytes, DateTime collectedAt,
        DateTime? shotAt, bool shotAtTrusted, MediaKind kind)
    {
        using var db = StationDb.Open(dbPath);
        // The employee is copied from the device at insert time. Reassigning the camera later
        // leaves old records unchanged, and a device with no employee gives NULL.
        return (long)db.Scalar("""
            INSERT INTO collected (device_id, employee_id, source_path, dest_path, size_bytes, collected_at, shot_at, shot_at_trusted, kind)
            VALUES ($device, (SELECT employee_id FROM devices WHERE id = $device), $source, $dest, $size, $at, $shot, $trusted, $kind)
            RETURNING id
            """, ("$device", deviceId), ("$source", sourcePath), ("$dest", destPath), ("$size", sizeBytes),
            ("$at", collectedAt), ("$shot", shotAt), ("$trusted", shotAtTrusted), ("$kind", (int)kind))!;
    }

    /// <summary>Защита от удаления для всех записей с этим путём в архиве.</summary>
    public void SetImportant(string path, bool on)
    {
        using var db = StationDb.Open(dbPath);
        // Matches the stored path exactly, so a record that stores another form of the same path
        // is not changed.
        db.Execute("UPDATE collected SET important = $on WHERE dest_path = $path", ("$on", on), ("$path", path));
    }

    public void SetNote(string path, string note)
    {
        using var db = StationDb.Open(dbPath);
        db.Execute("UPDATE collected SET note = $note WHERE dest_path = $path", ("$note", note), ("$path", path));
    }

    /// <summary>Собранное между двумя моментами, с одной камеры или со всех (null).</summary>
    public IReadOnlyList<CollectedFile> CollectedBetween(DateTime from, DateTime to, long? deviceId)
    {
        using var db = StationDb.Open(dbPath);
        return db.Query($"""
            SELECT {Columns} FROM collected c
            WHERE c.collected_at >= $from AND c.collected_at <= $to AND ($device IS NULL OR c.device_id = $device)
            ORDER BY c.collected_at, c.id
            """, r => Read(r), ("$from", from), ("$to", to), ("$device", deviceId));
    }

    /// <summary>
    /// Reads columns in Columns order. A NULL shot_at becomes null.
    /// </summary>
    internal static CollectedFile Read(SqliteDataReader r) => new(r.GetInt64(0), r.GetInt64(1), r.GetString(2),
        r.GetString(3), r.GetInt64(4), r.GetDateTime(5), r.IsDBNull(6) ? null : r.GetDateTime(6), r.GetBoolean(7),
        (MediaKind)r.GetInt32(8), r.GetBoolean(9), r.GetString(10));
}
