/*
 * Records station actions as rows of the actions table, mirrors each one to the station log, and
 * reads them back by time range.
 */
namespace TelviRel.Services;

/// <summary>Журнал действий станции: в базе и в журнале станции.</summary>
public sealed class ActionLog(string dbPath)
{
    public void Write(string kind, string message)
    {
        using (var db = StationDb.Open(dbPath))
            db.Execute("INSERT INTO actions (at, kind, message) VALUES ($at, $kind, $message)",
                ("$at", DateTime.Now), ("$kind", kind), ("$message", message));
        // The log line is written only after the insert returns; if the insert throws, the
        // exception propagates and nothing reaches the station log.
        StationLog.Write($"{kind}: {message}");
    }

    /// <summary>Записи между двумя моментами, новые первыми, не больше <paramref name="limit"/>.</summary>
    public IReadOnlyList<ActionEntry> Between(DateTime from, DateTime to, int limit)
    {
        using var db = StationDb.Open(dbPath);
        // Both bounds are inclusive, and equal timestamps are ordered by id so the newest insert
        // still comes first.
        return db.Query("""
            SELECT id, at, kind, message FROM actions WHERE at >= $from AND at <= $to
            ORDER BY at DESC, id DESC LIMIT $limit
            """, r => new ActionEntry(r.GetInt64(0), r.GetDateTime(1), r.GetString(2), r.GetString(3)),
            ("$from", from), ("$to", to), ("$limit", limit));
    }
}
