/*
 * Classifies files by extension, then finds and deletes collected files. Find filters the
 * collected table, joined with devices and employees, in SQL by date, device, kind, personnel
 * number and department subtree. It then groups the records by full destination path and keeps
 * only files still on disk whose name and employee match the text filters. Delete removes each
 * chosen file and every collected row that names it, skipping protected files and counting
 * failures.
 */
namespace TelviRel.Services;

/// <summary>
/// Unknown is 0, which Find passes to SQL as any kind through the $kind = 0 test.
/// </summary>
public enum MediaKind { Unknown, Video, Photo, Audio }

public static class MediaKinds
{
    /// <summary>Вид записи по расширению файла.</summary>
    public static MediaKind FromPath(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".mp4" or ".mov" or ".avi" or ".mkv" or ".ts" or ".3gp" or ".webm" => MediaKind.Video,
        ".jpg" or ".jpeg" or ".png" or ".bmp" or ".heic" => MediaKind.Photo,
        ".wav" or ".mp3" or ".aac" or ".m4a" or ".amr" or ".ogg" or ".opus" => MediaKind.Audio,
        _ => MediaKind.Unknown
    };

    /// <summary>
    /// Unknown and any value outside the three kinds get the same fallback name.
    /// </summary>
    public static string Name(MediaKind kind) => kind switch
    {
        MediaKind.Video => "видео",
        MediaKind.Photo => "фото",
        MediaKind.Audio => "аудио",
        _ => "другое"
    };
}

/// <summary>Условия поиска по архиву; пустое поле не ограничивает. Kind Unknown — любой вид.</summary>
public sealed class ArchiveFilter
{
    /// <summary>
    /// Compared with collected_at &gt;= from in SQL; null leaves this side open.
    /// </summary>
    public DateTime? CollectedFrom { get; init; }
    /// <summary>
    /// Inclusive upper bound, collected_at &lt;= to; null leaves it open.
    /// </summary>
    public DateTime? CollectedTo { get; init; }
    /// <summary>
    /// Trimmed and matched case-insensitively as a substring of the file's name, in memory after
    /// the query rather than in SQL.
    /// </summary>
    public string FileName { get; init; } = "";
    /// <summary>
    /// Trimmed and matched case-insensitively as a substring of the employee's full name, also in
    /// memory.
    /// </summary>
    public string EmployeeName { get; init; } = "";
    /// <summary>
    /// Unlike the name fields, it is trimmed and compared exactly in SQL; empty disables the test.
    /// </summary>
    public string PersonnelNo { get; init; } = "";
    /// <summary>Отдел вместе со всеми вложенными в него.</summary>
    public long? DepartmentId { get; init; }
    public MediaKind Kind { get; init; }
    /// <summary>
    /// Applied after grouping, so a file counts as protected when any of its records is.
    /// </summary>
    public bool ProtectedOnly { get; init; }
    public long? DeviceId { get; init; }
}

/// <summary>
/// Файл, который лежит в архиве: его запись (File), камера, сотрудник, путь отдела и все пути
/// из учёта, которые его называют.
/// </summary>
public sealed record ArchiveRow(CollectedFile File, MediaKind Kind, string CameraName, string EmployeeName,
    string PersonnelNo, string Department, IReadOnlyList<string> LoggedPaths);

/// <summary>
/// Skipped counts protected rows; Failed counts rows whose delete threw an I/O or access error.
/// </summary>
public sealed record DeleteResult(int Deleted, int Skipped, int Failed);

/// <summary>Поиск по архиву и удаление из него.</summary>
public sealed class ArchiveSearch(string dbPath)
{
    /// <summary>
    /// Groups paths by the platform's file-name rules: case-insensitive on Windows, exact
    /// elsewhere.
    /// </summary>
    private static readonly StringComparer PathComparer =
        OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    /// <summary>Новые первыми, не больше <paramref name="limit"/> файлов.</summary>
    public IReadOnlyList<ArchiveRow> Find(ArchiveFilter filter, int limit)
    {
        List<(CollectedFile File, string Camera, string Employee, string No, long? Department)> records;
        // The recursive CTE starts at the chosen department and adds every department whose parent
        // is already in the set; e.g. department 3 with child 5 and grandchild 9 matches employees
        // of 3, 5 and 9.
        using (var db = StationDb.Open(dbPath))
            records = db.Query($"""
                SELECT {CollectionLog.Columns}, COALESCE(NULLIF(d.name, ''), NULLIF(d.label, ''), d.serial, ''),
                       COALESCE(e.full_name, ''), COALESCE(e.personnel_no, ''), e.department_id
                FROM collected c LEFT JOIN devices d ON d.id = c.device_id LEFT JOIN employees e ON e.id = c.employee_id
                WHERE ($from IS NULL OR c.collected_at >= $from) AND ($to IS NULL OR c.collected_at <= $to)
                  AND ($device IS NULL OR c.device_id = $device) AND ($kind = 0 OR c.kind = $kind)
                  AND ($no = '' OR e.personnel_no = $no)
                  AND ($department IS NULL OR e.department_id IN (
                      WITH RECURSIVE tree(id) AS (SELECT $department
                          UNION SELECT t.id FROM departments t JOIN tree ON t.parent_id = tree.id)
                      SELECT id FROM tree))
                ORDER BY c.collected_at DESC, c.id DESC
                """, r => (CollectionLog.Read(r), r.GetString(11), r.GetString(12), r.GetString(13), r.NullableLong(14)),
                ("$from", filter.CollectedFrom), ("$to", filter.CollectedTo), ("$device", filter.DeviceId),
                ("$kind", (int)filter.Kind), ("$no", filter.PersonnelNo.Trim()), ("$department", filter.DepartmentId));

        var staff = new StaffDirectory(dbPath);
        // Caches department paths by id so each department is resolved once per search.
        var paths = new Dictionary<long, string>();
        var rows = new List<ArchiveRow>();
        // Records that name the same archive file, in whatever form, make one row; the newest leads.
        foreach (var group in records.GroupBy(r => Path.GetFullPath(r.File.DestPath), PathComparer))
        {
            // Camera, employee and department come from the group's first record; older records
            // add only protection, note and paths below.
            var (file, camera, employee, no, department) = group.First();
            // A group is dropped when its file is gone or a text filter misses; an empty trimmed
            // filter always passes because Contains with an empty string is true.
            if (!System.IO.File.Exists(group.Key)
                || !Path.GetFileName(group.Key).Contains(filter.FileName.Trim(), StringComparison.OrdinalIgnoreCase)
                || !employee.Contains(filter.EmployeeName.Trim(), StringComparison.OrdinalIgnoreCase))
                continue;
            // One protected record protects the whole file, and the first non-empty note in
            // newest-first order wins.
            file = file with
            {
                Important = group.Any(r => r.File.Important),
                Note = group.Select(r => r.File.Note).FirstOrDefault(n => n.Length > 0) ?? ""
            };
            if (filter.ProtectedOnly && !file.Important) continue;
            var departmentPath = department is { } id
                ? paths.TryGetValue(id, out var known) ? known : paths[id] = staff.DepartmentPath(id)
                : "";
            // Every distinct spelling of the path is kept so Delete can remove each record that
            // names this file.
            rows.Add(new ArchiveRow(file, file.Kind, camera, employee, no, departmentPath,
                group.Select(r => r.File.DestPath).Distinct().ToList()));
            // limit counts grouped rows that passed every filter, not database records.
            if (rows.Count >= limit) break;
        }
        return rows;
    }

    /// <summary>Удаляет файлы с диска и их записи. Защищённые не удаляются никогда.</summary>
    public DeleteResult Delete(IEnumerable<ArchiveRow> rows)
    {
        int deleted = 0, skipped = 0, failed = 0;
        // One connection serves the whole batch.
        using var db = StationDb.Open(dbPath);
        foreach (var row in rows)
        {
            // Protected files stay on disk and their records stay in the table.
            if (row.File.Important) { skipped++; continue; }
            try
            {
                // The file goes first; if that throws, its records are kept and the row counts as
                // failed.
                System.IO.File.Delete(row.File.DestPath);
                // Rows are removed by each exact dest_path spelling that the group gathered.
                foreach (var path in row.LoggedPaths)
                    db.Execute("DELETE FROM collected WHERE dest_path = $path", ("$path", path));
                deleted++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                StationLog.Write("Не удалось удалить из архива " + row.File.DestPath, ex);
                failed++;
            }
        }
        return new DeleteResult(deleted, skipped, failed);
    }
}
