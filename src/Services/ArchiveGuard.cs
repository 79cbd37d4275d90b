using System.Text;

namespace TelviRel.Services;

/// <summary>
/// Открывает папки архива: только внутри папки архива из настроек, отмеченной файлом
/// <see cref="Markers.Archive"/> на её верху, и никогда не переходя по ссылкам.
/// </summary>
public static class ArchiveGuard
{
    /// <summary>
    /// Папка <paramref name="path"/> архива. <paramref name="create"/> создаёт недостающие папки
    /// (и сам архив с отметкой, если его папки ещё нет); <paramref name="writable"/> требует права
    /// записи.
    /// </summary>
    public static ArchiveDirectory Open(string path, bool create, bool writable, Settings? settings)
    {
        var root = Path.TrimEndingDirectorySeparator((settings ?? Settings.Load()).ResolveBackupRoot());
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        var relative = Path.GetRelativePath(root, full);
        if (relative == ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar) || Path.IsPathRooted(relative))
            throw new IOException($"Папка {full} лежит вне архива {root}");
        // A missing root is a new archive and gets its marker; an existing folder without the
        // marker is never taken over here, only by choosing it in the settings.
        if (create && !Path.Exists(root))
        {
            Directory.CreateDirectory(root);
            File.WriteAllBytes(Path.Combine(root, Markers.Archive), []);
        }
        var top = new ArchiveDirectory(root, root);
        if (relative == ".")
        {
            if (writable) top.ProbeWrite();
            return top;
        }
        using (top)
        {
            var folder = top.Walk(relative, create);
            if (writable) folder.ProbeWrite();
            return folder;
        }
    }

    /// <summary>Лежит ли папка на том же томе, что и система.</summary>
    public static bool OnSystemDrive(string path)
    {
        try
        {
            var system = OperatingSystem.IsWindows() ? Environment.SystemDirectory : "/";
            return MountOf(Path.GetFullPath(path)) == MountOf(system);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }

    private static string? MountOf(string path) => DriveInfo.GetDrives()
        .Select(d => d.RootDirectory.FullName)
        .Where(r => path.StartsWith(r, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)
                    && (path.Length == r.Length || r.EndsWith(Path.DirectorySeparatorChar) || path[r.Length] == Path.DirectorySeparatorChar))
        .MaxBy(r => r.Length);
}

/// <summary>
/// Открытая папка архива. Держит открытой отметку архива, пока не освобождена; все имена внутри —
/// простые имена файлов этой папки.
/// </summary>
public sealed class ArchiveDirectory : IDisposable
{
    private readonly FileStream _marker;

    internal ArchiveDirectory(string root, string path)
    {
        Root = root;
        Path = path;
        RequireMarker();
        _marker = new FileStream(MarkerPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        try { Verify(); }
        catch { _marker.Dispose(); throw; }
    }

    /// <summary>Полный путь этой папки.</summary>
    public string Path { get; }
    /// <summary>Папка архива, в которой она лежит.</summary>
    public string Root { get; }

    private string MarkerPath => System.IO.Path.Combine(Root, Markers.Archive);

    /// <summary>Отметка архива на месте и это обычный файл, иначе IOException.</summary>
    public void RequireMarker()
    {
        var marker = new FileInfo(MarkerPath);
        if (!marker.Exists || marker.LinkTarget != null)
            throw new IOException($"Папка {Root} не является архивом станции: нет отметки {Markers.Archive}");
    }

    /// <summary>Папка всё ещё на месте, и ни одна её часть ниже архива не стала ссылкой.</summary>
    public void Verify()
    {
        for (var dir = Path; ; dir = System.IO.Path.GetDirectoryName(dir)!)
        {
            var info = new DirectoryInfo(dir);
            if (!info.Exists) throw new DirectoryNotFoundException("Папка архива пропала: " + dir);
            if (dir.Length <= Root.Length) return;
            if (info.LinkTarget != null) throw new IOException("Папка архива оказалась ссылкой: " + dir);
        }
    }

    /// <summary>Вложенная папка по относительному пути; недостающие части создаются.</summary>
    public ArchiveDirectory CreateDirectory(string relative) => Walk(relative, true);

    internal ArchiveDirectory Walk(string relative, bool create)
    {
        var dir = Path;
        foreach (var part in relative.Split(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar,
                     StringSplitOptions.RemoveEmptyEntries))
        {
            if (part is "." or "..") throw new ArgumentException("Недопустимый путь в архиве: " + relative);
            dir = System.IO.Path.Combine(dir, part);
            var info = new DirectoryInfo(dir);
            if (info.LinkTarget != null) throw new IOException("Папка архива оказалась ссылкой: " + dir);
            if (!info.Exists)
            {
                if (!create) throw new DirectoryNotFoundException("Нет папки архива: " + dir);
                Directory.CreateDirectory(dir);
            }
        }
        return new ArchiveDirectory(Root, dir);
    }

    /// <summary>
    /// Копирует файл в эту папку под именем <paramref name="name"/>, никогда не затирая лежащий там;
    /// возвращает размер копии. Пока копия не дописана, она лежит под временным именем.
    /// </summary>
    public long CopyFile(string source, string name, CancellationToken token)
    {
        var target = Entry(name);
        if (new FileInfo(source).LinkTarget != null) throw new IOException("Файл оказался ссылкой: " + source);
        var temp = System.IO.Path.Combine(Path, "." + name + "." + Guid.NewGuid().ToString("N")[..8] + ".part");
        try
        {
            using (var from = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16))
            using (var to = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 16))
            {
                var buffer = new byte[1 << 20];
                int read;
                while ((read = ReadSource(from, buffer)) > 0)
                {
                    token.ThrowIfCancellationRequested();
                    to.Write(buffer, 0, read);
                }
            }
            File.SetLastWriteTimeUtc(temp, File.GetLastWriteTimeUtc(source));
            Verify();
            File.Move(temp, target, false);
            return new FileInfo(target).Length;
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    private static int ReadSource(FileStream from, byte[] buffer)
    {
        try { return from.Read(buffer, 0, buffer.Length); }
        catch (IOException ex) when (DeviceLostException.IsRemoval(ex)) { throw new DeviceLostException(ex); }
    }

    /// <summary>Совпадает ли лежащий здесь файл с источником байт в байт.</summary>
    public bool SameFile(string source, string name)
    {
        if (!IsRegularFile(name)) return false;
        using var a = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16);
        using var b = new FileStream(Entry(name), FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16);
        if (a.Length != b.Length) return false;
        var x = new byte[1 << 16];
        var y = new byte[1 << 16];
        int read;
        while ((read = ReadSource(a, x)) > 0)
        {
            b.ReadExactly(y, 0, read);
            if (!x.AsSpan(0, read).SequenceEqual(y.AsSpan(0, read))) return false;
        }
        return true;
    }

    /// <summary>Обычный файл, а не ссылка и не папка.</summary>
    public bool IsRegularFile(string name)
    {
        var info = new FileInfo(Entry(name));
        return info.Exists && info.LinkTarget == null;
    }

    /// <summary>
    /// Дописывает текст в файл этой папки. Если задан <paramref name="maxBytes"/> и файл больше,
    /// сначала от него остаётся последняя половина этого размера.
    /// </summary>
    public void AppendText(string name, string text, int? maxBytes) => Append(Entry(name), text, maxBytes);

    /// <summary>То же для локального журнала станции.</summary>
    public static void AppendLocalText(string text, int? maxBytes) => Append(StationLog.LocalPath, text, maxBytes);

    private static void Append(string path, string text, int? maxBytes)
    {
        if (new FileInfo(path).LinkTarget != null) throw new IOException("Файл журнала оказался ссылкой: " + path);
        using var file = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
        if (maxBytes is { } max && file.Length > max)
        {
            var tail = new byte[max / 2];
            file.Seek(-tail.Length, SeekOrigin.End);
            file.ReadExactly(tail);
            file.Position = 0;
            file.Write(tail);
            file.SetLength(tail.Length);
        }
        file.Seek(0, SeekOrigin.End);
        file.Write(Encoding.UTF8.GetBytes(text));
    }

    internal void ProbeWrite()
    {
        var probe = System.IO.Path.Combine(Path, ".write-check-" + Guid.NewGuid().ToString("N"));
        new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose).Dispose();
    }

    private string Entry(string name)
    {
        if (name.Length == 0 || name is "." or ".." || name.IndexOfAny(['/', '\\']) >= 0)
            throw new ArgumentException("Недопустимое имя файла в архиве: " + name);
        return System.IO.Path.Combine(Path, name);
    }

    public void Dispose() => _marker.Dispose();
}
