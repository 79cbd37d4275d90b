namespace TelviRel.Services;

/// <summary>
/// Посчитанное копирование годных файлов в другую папку на этой же машине. Отдельный тип, а не
/// поля Program: счётчики нужны сплошь (журнал, снимок, итоговая строка), и каждый раз заводить
/// tuple неприятно.
/// </summary>
public sealed record ExportResult(int Copied, int Missing, int Failed, long Bytes);

/// <summary>
/// Выгрузка годных файлов в любую выбранную папку на этой же машине.
/// </summary>
public static class FileExporter
{
    /// <summary>
    /// Копирует выбранные файлы архива в папку, ничего там не затирая: пропавший файл считается
    /// отсутствующим, не скопированный — сбоем.
    /// </summary>
    public static ExportResult Export(IEnumerable<string> files, string folder)
    {
        Directory.CreateDirectory(folder);
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int copied = 0, missing = 0, failed = 0;
        long bytes = 0;
        foreach (var file in files)
        {
            if (!File.Exists(file)) { missing++; continue; }
            try
            {
                var target = Path.Combine(folder, FreeName(folder, Path.GetFileName(file), taken));
                File.Copy(file, target, overwrite: false);
                copied++;
                bytes += new FileInfo(target).Length;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                StationLog.Write($"Не выгружен файл {file} в {folder}", ex);
                failed++;
            }
        }
        return new ExportResult(copied, missing, failed, bytes);
    }

    /// <summary>Свободное имя в папке: если такое уже есть, доклеивается _2, _3 — чтобы не
    /// затереть то, что на флешке лежало до выгрузки.</summary>
    private static string FreeName(string folder, string name, HashSet<string> taken)
    {
        var stem = Path.GetFileNameWithoutExtension(name);
        var ext = Path.GetExtension(name);
        var candidate = name;
        // Taken holds names already handed out in this run but not yet written. A clash on a.txt
        // gives a_2.txt, then a_3.txt.
        for (var n = 2; taken.Contains(candidate) || Path.Exists(Path.Combine(folder, candidate)); n++)
            candidate = $"{stem}_{n}{ext}";
        taken.Add(candidate);
        return candidate;
    }
}
