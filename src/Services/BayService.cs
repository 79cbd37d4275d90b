/*
 * Runs a background poll every two seconds that matches mounted cameras to a fixed set of numbered
 * bays. A new camera docks in the first free bay, is registered and announced, then waits until
 * the refusal callback returns null, after which its contents are copied on a separate task. Copy
 * makes sure the archive exists, prunes expired records, makes room if needed, copies into a
 * per-serial folder, records fresh files in the collection log and FTP queue, and reports
 * progress. Every change goes out as a new snapshot through Changed.
 */
namespace TelviRel.Services;

/// <summary>
/// Окна сбора: вставленная камера занимает первое свободное окно, регистрируется, её файлы
/// копируются в архив (папка на камеру) и записываются в учёт; каждое изменение окна
/// публикуется снимком <see cref="BaySnapshot"/>.
/// </summary>
public sealed class BayService(string dbPath, int bayCount, Func<string?> refusal, Func<IReadOnlyList<Mounted>>? cameras = null) : IDisposable
{
    /// <summary>
    /// Per-bay state read and written by both the poll loop and the copy task; Snapshot holds the
    /// last published state.
    /// </summary>
    private sealed class Bay(int slot)
    {
        public int Slot { get; } = slot;
        /// <summary>
        /// A null Camera marks the bay as free for Dock.
        /// </summary>
        public Mounted? Camera;
        public DeviceRecord? Device;
        public string Department = "";
        /// <summary>
        /// An unfinished copy task keeps the bay from being freed when its camera disappears.
        /// </summary>
        public Task? Copying;
        public BaySnapshot Snapshot = new(slot, BayStates.Free, "", "", "", "", 0);
    }

    /// <summary>
    /// Slots are numbered from 1, so slot n is at index n - 1 throughout.
    /// </summary>
    private readonly Bay[] _bays = Enumerable.Range(1, bayCount).Select(slot => new Bay(slot)).ToArray();
    /// <summary>
    /// The camera source can be injected; otherwise MediaManager.Cameras supplies it.
    /// </summary>
    private readonly Func<IReadOnlyList<Mounted>> _cameras = cameras ?? MediaManager.Cameras;
    private readonly CancellationTokenSource _stop = new();
    private Task? _loop;

    /// <summary>Новое состояние окна сбора; приходит из потока копирования.</summary>
    public event Action<BaySnapshot>? Changed;

    /// <summary>
    /// ??= makes repeated Start calls reuse the first loop; Dispose cancels the token to end it.
    /// </summary>
    public void Start() => _loop ??= Task.Run(async () =>
    {
        while (!_stop.IsCancellationRequested)
        {
            try { Scan(); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException
                                          or Microsoft.Data.Sqlite.SqliteException)
            {
                // Errors of these types are logged under the key bays and polling goes on; any
                // other exception ends the loop task.
                StationLog.Once("bays", "Не удалось опросить окна сбора: " + e.Message);
            }
            // Cancellation of the delay is swallowed so the while condition sees the token and
            // exits normally.
            try { await Task.Delay(TimeSpan.FromSeconds(2), _stop.Token); }
            catch (OperationCanceledException) { }
        }
    });

    /// <summary>Один опрос: новые камеры занимают окна, вынутые освобождают их, ждущие пробуют снова.</summary>
    internal void Scan()
    {
        // Read once per scan so all three passes see the same set of cameras.
        var present = _cameras();
        // A bay is freed only when its camera is gone and no copy is still running.
        foreach (var bay in _bays.Where(b => b.Camera is { } camera && b.Copying is not { IsCompleted: false }
                                             && present.All(p => p.Path != camera.Path)))
        {
            (bay.Camera, bay.Copying) = (null, null);
            // A camera pulled out mid-copy keeps its bay saying so until another camera takes it.
            if (bay.Snapshot.State == BayStates.Lost) continue;
            // Device is cleared only here, so a Lost bay keeps showing which camera was pulled.
            bay.Device = null;
            Publish(bay, BayStates.Free, "", 0);
        }
        // Cameras not yet in a bay dock one by one; when bays run out Dock returns null and the
        // camera waits for a later scan.
        foreach (var camera in present.Where(p => _bays.All(b => b.Camera?.Path != p.Path)))
            try { if (Dock(camera) is { } slot) Admit(_bays[slot - 1]); }
            // A camera whose id cannot be read is left out; the others still dock.
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                StationLog.Once("bay " + camera.Path, "Не удалось опросить окна сбора: " + e.Message);
            }
        // Bays left Waiting with no copy task, i.e. refused by Admit, are retried on every scan.
        foreach (var bay in _bays.Where(b => b.Snapshot.State == BayStates.Waiting && b.Copying == null))
            Admit(bay);
    }

    /// <summary>Камера занимает первое свободное окно и регистрируется; номер окна или null, если свободных нет.</summary>
    internal int? Dock(Mounted camera)
    {
        // The first bay without a camera wins, so lower slots fill first.
        if (_bays.FirstOrDefault(b => b.Camera == null) is not { } bay) return null;
        // The id is read before the bay is changed, so a read error leaves the bay free.
        var (serial, firmware) = MediaManager.ReadId(camera);
        using (var registry = new DeviceRegistry(dbPath))
            bay.Device = registry.Register(serial, Path.GetFileName(camera.Path), firmware);
        bay.Department = new StaffDirectory(dbPath).DepartmentPath(bay.Device.DepartmentId);
        bay.Camera = camera;
        new ActionLog(dbPath).Write("сбор", $"окно {bay.Slot}: вставлена камера {Name(bay.Device)}");
        Publish(bay, BayStates.Waiting, "", 0);
        return bay.Slot;
    }

    /// <summary>Единственная проверка перед копированием: лицензия и пауза сбора.</summary>
    private void Admit(Bay bay)
    {
        // The reason is shown in the Files field; it is republished only when its text changes, so
        // repeated refusals do not raise Changed every scan.
        if (refusal() is { } reason)
        {
            if (bay.Snapshot.Files != reason) Publish(bay, BayStates.Waiting, reason, 0);
            return;
        }
        // Runs on the thread pool; Scan does not wait for it.
        bay.Copying = Task.Run(() => Copy(bay.Slot));
    }

    /// <summary>Копирует камеру окна в архив и записывает скопированное.</summary>
    internal void Copy(int slot)
    {
        var bay = _bays[slot - 1];
        // Returns quietly if the bay was emptied in the meantime.
        if (bay.Camera is not { } camera || bay.Device is not { } device) return;
        using var busy = BusyMarker.Hold();
        // The same settings object goes to the archive guard, pruning and room checks, so one copy
        // uses one reading of them.
        var settings = Settings.Load();
        var root = settings.ResolveBackupRoot();
        try
        {
            Publish(bay, BayStates.Copying, "подготовка", 0);
            // A station's first copy makes its archive; a folder that is not the archive stops it.
            using (ArchiveGuard.Open(root, true, true, settings)) { }
            // Pruning runs before the space check, so expired records can free room first.
            Clean(settings);
            // When room cannot be made, the bay shows the threshold as its reason and the camera
            // is left untouched.
            if (!MakeRoom(settings, root))
            {
                Publish(bay, BayStates.Waiting, $"в архиве меньше {settings.MinFreeGb} ГБ свободного места", 0);
                if (settings.AlarmSound) StationSound.Alarm();
                return;
            }
            // Math.Max keeps total at least 1 so the percentage never divides by zero; e.g. 10 of
            // 40 files gives 25.
            var total = Math.Max(1, FileCopier.CountFiles(camera.Path, () => { }));
            var copied = new List<bool>();
            // Characters not allowed in file names become underscores; e.g. serial A/B1 gives
            // folder A_B1.
            var folder = Path.Combine(root, string.Concat(device.Serial.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)));
            var result = FileCopier.Copy(camera.Path, folder, DateTime.Now.ToString("yyyyMMdd_HHmmss"),
                (done, _) => Publish(bay, BayStates.Copying, $"{done} из {total}", done * 100 / total),
                onFile: (_, _, _, fresh) => copied.Add(fresh));
            var log = new CollectionLog(dbPath);
            var queue = settings.FtpEnabled ? new FtpQueue(dbPath) : null;
            var now = DateTime.Now;
            // The copier reports each processed file once, in the order it lists them in the result.
            foreach (var ((source, target), fresh) in result.Archived.Zip(copied))
            {
                // Files already in the archive are not logged or queued again.
                if (!fresh) continue;
                // Size and modification time are taken from the archived copy, not the source.
                log.Record(device.Id, source, target, new FileInfo(target).Length, now, File.GetLastWriteTime(target), false, MediaKinds.FromPath(target));
                queue?.Add(target);
            }
            // Files already present are computed as result.Archived.Count - result.Files; e.g. 12
            // and 9 report 3.
            new ActionLog(dbPath).Write("сбор", $"окно {slot}: камера {Name(device)}: скопировано файлов {result.Files} " +
                $"({result.Bytes / 1048576.0:0.0} МБ), уже были в архиве {result.Archived.Count - result.Files}, сбоев {result.Failed}");
            // Sources are deleted only after a run with no failures, and only videos; photos and
            // audio stay on the camera.
            if (result.Failed == 0 && settings.DeleteVideoAfterCopy)
                foreach (var source in result.Archived.Keys.Where(s => MediaKinds.FromPath(s) == MediaKind.Video)) File.Delete(source);
            Publish(bay, result.Failed == 0 ? BayStates.Done : BayStates.Failed,
                result.Failed == 0 ? $"новых файлов {result.Files}" : $"не скопировано файлов {result.Failed}", 100);
            if (result.Failed > 0 && settings.AlarmSound) StationSound.Alarm();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // DeviceLostException means the camera was pulled during a read; the Lost state it
            // publishes is kept by Scan until another camera docks.
            var lost = e is DeviceLostException;
            StationLog.Write($"Окно {slot}: копирование камеры {Name(device)} прервано", e);
            new ActionLog(dbPath).Write("сбор", $"окно {slot}: камера {Name(device)}: " + (lost ? "вынута во время копирования" : "ошибка копирования: " + e.Message));
            Publish(bay, lost ? BayStates.Lost : BayStates.Failed, lost ? "камеру вынули во время копирования" : e.Message, 0);
            if (settings.AlarmSound) StationSound.Alarm();
        }
    }

    /// <summary>Убирает незащищённые записи старше срока хранения.</summary>
    private void Clean(Settings settings)
    {
        // Zero or negative KeepDays turns pruning off.
        if (settings.KeepDays <= 0) return;
        var search = new ArchiveSearch(dbPath);
        // Selects everything collected up to KeepDays ago; Delete still skips protected files.
        // E.g. KeepDays 30 targets records older than now minus 30 days.
        var old = search.Find(new ArchiveFilter { CollectedTo = DateTime.Now.AddDays(-settings.KeepDays) }, int.MaxValue);
        var result = search.Delete(old);
        if (result.Deleted > 0)
            new ActionLog(dbPath).Write("уборка", $"удалено записей старше {settings.KeepDays} дн: {result.Deleted}");
    }

    /// <summary>
    /// Есть ли в архиве порог свободного места. В режиме перезаписи место освобождают самые старые
    /// незащищённые записи.
    /// </summary>
    private bool MakeRoom(Settings settings, string root)
    {
        // Gigabytes to bytes by a 30-bit shift; e.g. 5 gives 5368709120.
        var needed = (long)settings.MinFreeGb << 30;
        // An unavailable storage reading does not count as enough room.
        if (StorageState.Read(root) is { Available: true } state && state.Free >= needed) return true;
        if (settings.StorageMode != StorageMode.Overwrite) return false;
        var search = new ArchiveSearch(dbPath);
        var deleted = 0;
        // Find returns newest first, so Reverse deletes the oldest first, one row at a time,
        // rechecking free space after each.
        foreach (var row in search.Find(new ArchiveFilter(), int.MaxValue).Where(r => !r.File.Important).Reverse())
        {
            deleted += search.Delete([row]).Deleted;
            if (StorageState.Read(root).Free >= needed) break;
        }
        if (deleted > 0) new ActionLog(dbPath).Write("уборка", $"перезапись: удалено старых записей {deleted}");
        return StorageState.Read(root).Free >= needed;
    }

    /// <summary>
    /// Builds a new snapshot from the bay's device and department; an empty device blanks the name,
    /// employee and department.
    /// </summary>
    private void Publish(Bay bay, string state, string files, int percent)
    {
        var previous = bay.Snapshot.State;
        var device = bay.Device;
        bay.Snapshot = new BaySnapshot(bay.Slot, state, device is null ? "" : Name(device), device?.EmployeeName ?? "",
            device is null ? "" : bay.Department, files, percent);
        Changed?.Invoke(bay.Snapshot);
        // Only a change of state is spoken; progress updates within the same state stay silent.
        if (state != previous && Settings.Load().VoiceHints) StationSound.Say($"Окно {bay.Slot}: {state}");
    }

    /// <summary>
    /// Shows Name, else Label, else Serial.
    /// </summary>
    private static string Name(DeviceRecord device) =>
        device.Name.Length > 0 ? device.Name : device.Label.Length > 0 ? device.Label : device.Serial;

    /// <summary>
    /// Stops the poll loop, waiting up to five seconds; copy tasks already running are not awaited.
    /// </summary>
    public void Dispose()
    {
        _stop.Cancel();
        _loop?.Wait(TimeSpan.FromSeconds(5));
    }
}
