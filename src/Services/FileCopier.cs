/*
 * Copies a source tree into an archive folder, walking directories with the explicit stack in
 * EnumerateDirectories and copying each non-service file through ArchiveDirectory. A file whose
 * identical copy already sits in the target folder, under its own name or a timestamped one found
 * by SameTimestampedCopy, is recorded but not copied again. A different file with a clashing name
 * gets the timestamp appended. Progress is cumulative per file, and ordinary errors are counted
 * rather than stopping the run. A vanished source root turns into DeviceLostException, and
 * cancellation propagates.
 */
using System.Text.RegularExpressions;

namespace TelviRel.Services;

/// <summary>
/// Посчитанное дерево: что из него <em>реально</em> прочитано, а не «на снимке казалось».
/// </summary>
public static class FileCopier
{
    /// <summary>
    /// Копирует дерево целиком. <c>onProgress</c> вызывается после каждого файла с
    /// накопительными числами — прогрессбар не должен ждать конца архива.
    ///
    /// Отменить можно в любой момент: это единственный выход с диска, и «справка
    /// встала на 80%, закрыть окно нельзя» — из тех багов, что чинятся только процессом.
    ///
    /// Обход — не рекурсия, а явный стек. На флешке с тысячей вложенных каталогов
    /// рекурсия просто роняет процесс, копировать дальше некому. Симлинки не
    /// разворачиваются: источник — флешка посетителя, и «скопировать симлинк» на ней
    /// значит «прочитать что-то за её пределами».
    /// </summary>
    public static CopyResult Copy(string sourceRoot, string destRoot, string timestamp,
                                  Action<int, long>? onProgress = null,
                                  CancellationToken token = default,
                                  Action<int, long, string, bool>? onFile = null)
    {
        // Checked before the destination is opened, so a cancelled call leaves no trace in the
        // archive.
        token.ThrowIfCancellationRequested();

        // files and bytes count only real copies, while processed and processedBytes also include
        // skipped duplicates, so progress reaches the tree's total even when nothing new is
        // written.
        int files = 0, failed = 0, processed = 0;
        long bytes = 0, processedBytes = 0;
        // Maps each source path to the archive path that holds its content, whether freshly copied
        // or already present.
        var done = new Dictionary<string, string>(StringComparer.Ordinal);

        void EmitProgress() => onProgress?.Invoke(processed, processedBytes);

        ArchiveDirectory archive;
        try
        {
            archive = ArchiveGuard.Open(destRoot, true, false, null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StationLog.Write($"Не удалось открыть папку назначения {destRoot}", ex);
            var errors = 0;
            var total = CountFiles(sourceRoot, () => errors++);
            // Nothing can be copied, so every file and every walk error counts as failed; Math.Max
            // keeps at least one failure, so an empty, error-free source still yields 1.
            return new CopyResult(0, 0, done, Math.Max(1, total + errors));
        }

        using (archive)
        {
            var walkErrors = 0;
            // Walk errors are counted, but if the source root itself has disappeared the walk
            // stops with DeviceLostException instead.
            foreach (var dir in EnumerateDirectories(sourceRoot, () =>
                     {
                         walkErrors++;
                         if (!Directory.Exists(sourceRoot))
                             throw new DeviceLostException(null);
                     }))
            {
                token.ThrowIfCancellationRequested();

                var rel = Path.GetRelativePath(sourceRoot, dir);
                // The root comes back as ".", so its files land directly in destRoot and the
                // archive folder is requested with an empty relative path.
                var destDir = rel == "." ? destRoot : Path.Combine(destRoot, rel);

                string[] listed;
                try
                {
                    listed = Directory.GetFiles(dir);
                }
                catch (IOException ex) when (DeviceLostException.IsRemoval(ex))
                {
                    throw new DeviceLostException(ex);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // Нечитаемый каталог не должен обрывать копирование всего остального:
                    // потеряется только он, и то не бесследно — в счётчике ошибок.
                    StationLog.Write($"Не удалось прочитать каталог {dir}", ex);
                    // A listing failure after the drive is pulled must end the copy, not be
                    // counted as one unreadable directory.
                    if (!Directory.Exists(sourceRoot))
                        throw new DeviceLostException(null);
                    walkErrors++;
                    continue;
                }
                var entries = listed.Where(f => !Markers.IsService(Path.GetFileName(f))).ToArray();

                ArchiveDirectory folder;
                try
                {
                    folder = archive.CreateDirectory(rel == "." ? "" : rel);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    StationLog.Write($"Не удалось создать папку назначения {destDir}", ex);
                    // Without a folder none of its files can be written, so all of them count as
                    // failures.
                    failed += entries.Length;
                    continue;
                }

                using (folder)
                {
                    foreach (var file in entries)
                    {
                        token.ThrowIfCancellationRequested();
                        try
                        {
                            var name = Path.GetFileName(file);
                            var target = Path.Combine(destDir, name);
                            if (Path.Exists(Path.Combine(folder.Path, name)))
                            {
                                // Тот же файл уже лежит в архиве — под своим именем или
                                // под именем с таймштампом: второй раз его не копируем.
                                // Иначе новый файл получает таймштамп в имени, чтобы
                                // не затереть лежащий там другой.
                                var existing = folder.SameFile(file, name) ? name : SameTimestampedCopy(folder, file);
                                if (existing != null)
                                {
                                    // A skipped duplicate adds the source length to processedBytes
                                    // only, not to bytes, which reflects data actually written.
                                    var known = new FileInfo(file).Length;
                                    done.Add(file, Path.Combine(destDir, existing));
                                    processed++;
                                    processedBytes += known;
                                    EmitProgress();
                                    onFile?.Invoke(processed, processedBytes, name, false);
                                    continue;
                                }
                                var stem = Path.GetFileNameWithoutExtension(file);
                                var ext = Path.GetExtension(file);
                                // For example, photo.jpg with timestamp T becomes photo_T.jpg, and
                                // that name is also the one recorded in done.
                                name = $"{stem}_{timestamp}{ext}";
                                target = Path.Combine(destDir, name);
                            }
                            var size = folder.CopyFile(file, name, token);
                            files++;
                            bytes += size;
                            processed++;
                            processedBytes += size;
                            done.Add(file, target);
                            EmitProgress();
                            // The last argument is true for a real copy and false for a skip; the
                            // reported name is the source name, even when a timestamped name was
                            // used.
                            onFile?.Invoke(processed, processedBytes, Path.GetFileName(file), true);
                        }
                        catch (OperationCanceledException)
                        {
                            // Cancellation and device loss end the whole copy instead of being
                            // counted as a single failed file.
                            throw;
                        }
                        catch (DeviceLostException)
                        {
                            throw;
                        }
                        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
                        {
                            StationLog.Write($"Не скопирован файл {file} в {destDir}", ex);
                            // Each failure re-checks the source root, which separates a removed
                            // drive from one bad file.
                            if (!Directory.Exists(sourceRoot))
                                throw new DeviceLostException(null);
                            failed++;
                        }
                    }
                }
            }

            // A cancel that arrives during the last file still wins over returning a result that
            // looks complete.
            token.ThrowIfCancellationRequested();
            return new CopyResult(files, bytes, done, failed + walkErrors);
        }
    }

    /// <summary>Имя уже лежащей в папке копии с таймштампом, совпадающей с источником, или null.</summary>
    private static string? SameTimestampedCopy(ArchiveDirectory directory, string source)
    {
        // Escaping makes dots and other characters in the name literal, and \A and \z require the
        // whole name to match. For example, a.b.txt matches only a.b_ followed by 8 digits, an
        // underscore, 6 digits, then .txt.
        var stem = Regex.Escape(Path.GetFileNameWithoutExtension(source));
        var ext = Regex.Escape(Path.GetExtension(source));
        var pattern = new Regex($@"\A{stem}_\d{{8}}_\d{{6}}{ext}\z");
        foreach (var path in Directory.GetFiles(directory.Path))
        {
            var name = Path.GetFileName(path);
            // The cheap name test runs first, then the regular-file check, and only then the
            // content comparison.
            if (pattern.IsMatch(name) && directory.IsRegularFile(name) && directory.SameFile(source, name))
                return name;
        }
        return null;
    }

    /// <summary>Число файлов дерева без служебных.</summary>
    internal static int CountFiles(string root, Action onError) => EnumerateDirectories(root, onError)
        .Sum(dir => Directory.GetFiles(dir).Count(f => !Markers.IsService(Path.GetFileName(f))));

    /// <summary>
    /// Lazily yields each directory before listing its children, so the caller handles a directory
    /// before its subdirectories. Links are never descended into. A directory whose children cannot
    /// be listed is logged and reported through onError, and its subtree is skipped. A removal
    /// error becomes DeviceLostException.
    /// </summary>
    internal static IEnumerable<string> EnumerateDirectories(string root, Action onError)
    {
        var pending = new Stack<string>();
        pending.Push(root);

        while (pending.Count > 0)
        {
            var dir = pending.Pop();
            // The caller runs before the next directory is popped, so a DeviceLostException thrown
            // from onError surfaces in the caller's foreach.
            yield return dir;

            string[] children;
            try
            {
                children = Directory.GetDirectories(dir);
            }
            catch (IOException ex) when (DeviceLostException.IsRemoval(ex))
            {
                throw new DeviceLostException(ex);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                StationLog.Write($"Не удалось обойти каталог {dir}", ex);
                onError();
                continue;
            }

            // Pushing in reverse makes the pops follow GetDirectories order: for children A, B, C
            // the pushes are C, B, A, and A is visited first.
            for (var k = children.Length - 1; k >= 0; k--)
            {
                if (new DirectoryInfo(children[k]).LinkTarget == null)
                    pending.Push(children[k]);
            }
        }
    }
}
