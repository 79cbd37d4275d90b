/*
 * Serves the browser panel's JSON API under /api: archive search and bulk actions, cameras and
 * staff, the action log, diagnostics, settings, external transfer tests and factory reset. One
 * group filter guards every route, letting a request through when the authorized callback accepts
 * it or when it is a GET on /api/zip that the ticketed callback accepts. Archive records travel
 * between page and server as paths relative to the resolved backup root, and Chosen turns them
 * back into rows by rescanning the archive. A download takes two calls: POST /archive/pack stores
 * the paths in the shared Packs dictionary under a random id, then GET /zip streams those files.
 * Each settings endpoint loads Settings, changes one section and persists through Saved.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace TelviRel.Services;

/// <summary>
/// Интерфейс в браузере. Отдельно от окна на станции, чтобы ту же работу можно
/// было сделать с планшета соседнего стола: просмотреть, пометить, выгрузить,
/// удалить. Всё что здесь завязано на каталог файлов, идёт одним и тем же кодом,
/// что и экран, иначе страница и станция рано или поздно расходятся.
/// </summary>
public static class WebApi
{
    /// <summary>Закачки, которые панель готовит заранее. В браузере скачка
    /// открывается обычной навигацией, а она в заголовках не несёт никакого
    /// следа прежнего POST. Поэтому список файлов запоминается отдельно, а
    /// скачка идёт по короткоживущему пропуску.</summary>
    static readonly Dictionary<string, (string[] Paths, DateTime Until)> Packs = new();

    /// <summary>
    /// Each handler captures dbPath and opens its own StaffDirectory, ArchiveSearch, ActionLog or
    /// DeviceRegistry per request, so no database object is kept between calls.
    /// </summary>
    public static void Map(WebApplication app, Func<HttpContext, bool> authorized,
                           Func<HttpContext, bool> ticketed, Func<string> issueTicket, string dbPath)
    {
        // A request the filter rejects gets 401 before any handler runs. The ticket route covers
        // only GET on /api/zip; every other route needs the authorized callback.
        var api = app.MapGroup("/api").AddEndpointFilter(async (context, next) =>
            authorized(context.HttpContext) || IsDownload(context.HttpContext, ticketed)
                ? await next(context)
                : Results.Unauthorized());

        // Needs ordinary authorization because IsDownload covers only /api/zip, so only a page
        // that is already signed in can obtain the ticket that /zip later accepts.
        api.MapPost("/ticket", () => Results.Json(new { ticket = issueTicket() }));

        api.MapGet("/departments", () =>
        {
            var directory = new StaffDirectory(dbPath);
            // Each department is returned with the full path built by DepartmentPath, not only its
            // own name.
            return Results.Json(directory.Departments().Select(d =>
                new { id = d.Id, path = directory.DepartmentPath(d.Id) }));
        });

        api.MapGet("/search", (HttpContext c) =>
        {
            var q = c.Request.Query;
            // Without from and to, the search covers the last seven days up to now. A value that
            // Date cannot parse counts as missing.
            var from = Date(q["from"]) ?? DateTime.Now.AddDays(-7);
            var to = Date(q["to"]) ?? DateTime.Now;
            // Camera gives null for a blank field and -1 when the text matches no device, so an
            // unknown camera name still reaches the filter as a value.
            var camera = Camera(dbPath, q["camera"].ToString());
            // CollectedTo runs to the last tick of the "to" day, so a "to" of 14:00 still covers
            // the whole day. An unparsable kind becomes MediaKind.Unknown, and protected counts
            // only when it is exactly "1".
            var filter = new ArchiveFilter
            {
                CollectedFrom = from.Date,
                CollectedTo = to.Date.AddDays(1).AddTicks(-1),
                FileName = q["name"].ToString(),
                EmployeeName = q["employee"].ToString(),
                PersonnelNo = q["no"].ToString(),
                DepartmentId = long.TryParse(q["department"], out var department) ? department : null,
                Kind = Enum.TryParse<MediaKind>(q["kind"], true, out var kind) ? kind : MediaKind.Unknown,
                ProtectedOnly = q["protected"] == "1",
                DeviceId = camera
            };
            var root = Root();
            // At most 500 rows come back, and "limited" passes that cap to the page so it can tell
            // when a result may be cut off.
            var rows = new ArchiveSearch(dbPath).Find(filter, 500);
            // Each row's "path" is the root-relative form that the archive actions post back.
            // "employee" falls back to the personnel number when the name is empty. "shotState" is
            // null without a shot time, "ok" when that time is trusted and "off" otherwise.
            return Results.Json(new
            {
                limited = 500,
                // Чтобы страница не гадала, на станции ли стоит и восстановится
                // ли перевод в другие форматы, от этого зависит, показывать ли
                // соответствующую кнопку.
                converter = MediaTools.ConverterAvailable(),
                rows = rows.Select(r => new
            {
                path = Relative(root, r.File.DestPath),
                name = Path.GetFileName(r.File.DestPath),
                kind = MediaKinds.Name(r.Kind),
                camera = r.CameraName,
                employee = r.EmployeeName.Length > 0 ? r.EmployeeName : r.PersonnelNo,
                department = r.Department,
                size = r.File.SizeBytes,
                collected = r.File.CollectedAt,
                shotState = r.File.ShotAt is null ? null : r.File.ShotAtTrusted ? "ok" : "off",
                shot = r.File.ShotAt,
                important = r.File.Important,
                note = r.File.Note,
                // И в какие форматы запись можно перевести, чтобы страница
                // не предлагала того, что для этого вида записи недоступно.
                formats = MediaTools.FormatsFor(r.Kind)
            })
        });
        });

        // Rows are flattened to their LoggedPaths and deduplicated, so each journal path is set
        // once even when several rows share it. "affected" and the log message count matched rows,
        // not journal paths.
        api.MapPost("/archive/protect", (Pick pick) =>
        {
            // Paths that no longer match a row are dropped silently, so the count can be smaller
            // than the number of paths sent.
            var chosen = Chosen(dbPath, pick.Paths);
            var journal = new CollectionLog(dbPath);
            foreach (var path in chosen.SelectMany(r => r.LoggedPaths).Distinct())
                journal.SetImportant(path, pick.On);
            new ActionLog(dbPath).Write("настройки", pick.On
                ? $"веб-панель: защищено записей {chosen.Count}"
                : $"веб-панель: снята защита с записей {chosen.Count}");
            return Results.Json(new { affected = chosen.Count });
        });

        api.MapPost("/archive/note", (Pick pick) =>
        {
            // A null note is stored as an empty string, and the text is trimmed. This route writes
            // no ActionLog entry.
            var chosen = Chosen(dbPath, pick.Paths);
            var journal = new CollectionLog(dbPath);
            foreach (var path in chosen.SelectMany(r => r.LoggedPaths).Distinct())
                journal.SetNote(path, (pick.Note ?? "").Trim());
            return Results.Json(new { affected = chosen.Count });
        });

        api.MapPost("/archive/delete", (Pick pick) =>
        {
            var chosen = Chosen(dbPath, pick.Paths);
            // Delete reports three counts. Protected records come back in Skipped, and the log
            // line records Deleted and Skipped.
            var result = new ArchiveSearch(dbPath).Delete(chosen);
            new ActionLog(dbPath).Write("уборка",
                $"веб-панель: удалено записей {result.Deleted}, пропущено защищённых {result.Skipped}");
            return Results.Json(new { result.Deleted, result.Skipped, result.Failed });
        });

        api.MapPost("/archive/convert", (Pick pick) =>
        {
            // Only the first matching row is converted, even when several paths are posted. No
            // match gives 400 rather than a failed conversion.
            var row = Chosen(dbPath, pick.Paths).FirstOrDefault();
            if (row is null)
                return Results.BadRequest(new { message = "записи больше нет в архиве" });
            // A missing format is passed on as an empty string. The action log is written only
            // when the conversion reports Ok.
            var result = MediaTools.Convert(row.File.DestPath, pick.Format ?? "", null, dbPath);
            if (result.Ok)
                new ActionLog(dbPath).Write("выгрузка",
                    $"веб-панель: запись {Path.GetFileName(row.File.DestPath)} переведена в {pick.Format}");
            return Results.Json(new { result.Ok, result.Message });
        });

        api.MapPost("/archive/pack", (Pick pick) =>
        {
            // Eight random bytes give a sixteen-character hex id, which works as the download
            // pass.
            var id = Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
            // The lock is needed because requests can run at the same time against the one static
            // dictionary. Expired entries are removed here, when a new pack is created, and every
            // new entry lives for ten minutes.
            lock (Packs)
            {
                foreach (var expired in Packs.Where(p => p.Value.Until < DateTime.Now).Select(p => p.Key).ToList())
                    Packs.Remove(expired);
                // Paths are stored exactly as posted, and null becomes an empty array. They are
                // checked against the archive root only when /zip resolves them.
                Packs[id] = (pick.Paths ?? Array.Empty<string>(), DateTime.Now.AddMinutes(10));
            }
            return Results.Json(new { id });
        });

        api.MapGet("/zip", async (HttpContext c, string id) =>
        {
            var root = Root();
            string[] picked;
            // An unknown id gives an empty list, which ends in the 404 below.
            lock (Packs) picked = Packs.TryGetValue(id, out var p) ? p.Paths : Array.Empty<string>();
            // Inside drops any path that resolves outside the archive root. File.Exists then drops
            // records deleted since the pack was made.
            var paths = picked.Select(p => Inside(root, p))
                .OfType<string>().Where(File.Exists).ToList();
            if (paths.Count == 0)
                return Results.NotFound(new { message = "записей больше нет в архиве" });

            // The download is logged before streaming starts, so a transfer the client breaks off
            // still appears in the log.
            new ActionLog(dbPath).Write("выгрузка", $"веб-панель: скачано записей {paths.Count}");
            c.Response.ContentType = "application/zip";
            c.Response.Headers.ContentDisposition =
                $"attachment; filename=\"records-{DateTime.Now:yyyyMMdd-HHmm}.zip\"";
            // ZipArchive writes to the stream synchronously, for example when it finishes the
            // central directory on dispose. ASP.NET Core rejects synchronous writes to the
            // response body unless this flag is set.
            c.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpBodyControlFeature>()!
                .AllowSynchronousIO = true;
            // leaveOpen keeps the response body open when the archive is disposed at the end of
            // the handler, after its closing directory has been written.
            using var zip = new ZipArchive(c.Response.Body, ZipArchiveMode.Create, leaveOpen: true);
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var path in paths)
            {
                var entryName = Path.GetFileName(path);
                // Entry names are compared without regard to case. A second a.mp4 fails Add and
                // becomes "a (2).mp4". A third fails on "a.mp4" and then on "a (2).mp4", and
                // becomes "a (3).mp4".
                for (var copy = 2; !used.Add(entryName); copy++)
                    entryName = $"{Path.GetFileNameWithoutExtension(path)} ({copy}){Path.GetExtension(path)}";
                // Entries are stored without compression, so each file costs only its read and
                // write.
                var entry = zip.CreateEntry(entryName, CompressionLevel.NoCompression);
                await using var to = entry.Open();
                await using var from = File.OpenRead(path);
                // RequestAborted stops the copy when the browser disconnects.
                await from.CopyToAsync(to, c.RequestAborted);
            }
            return Results.Empty;
        });

        api.MapGet("/devices", () =>
        {
            using var registry = new DeviceRegistry(dbPath);
            var directory = new StaffDirectory(dbPath);
            // The cameras come with department paths, and alongside them only active employees,
            // for assigning a camera.
            return Results.Json(new
            {
                cameras = registry.ListDevices().Select(d => new
                {
                    d.Id, d.Name, d.FirmwareId, d.Label, d.EmployeeId, d.EmployeeName,
                    department = directory.DepartmentPath(d.DepartmentId),
                    first = d.FirstSeen, last = d.LastSeen
                }),
                staff = directory.Employees(onlyActive: true).Select(e => new
                {
                    e.Id,
                    name = e.FullName,
                    no = e.PersonnelNo
                })
            });
        });

        api.MapPost("/devices/{id:long}/name", (long id, NameBody body) =>
        {
            // A null name becomes empty after trimming. The log then records that the name was
            // removed rather than set.
            var name = (body.Name ?? "").Trim();
            using (var registry = new DeviceRegistry(dbPath))
                registry.Rename(id, name);
            new ActionLog(dbPath).Write(
                "настройки",
                name.Length == 0 ? $"веб-панель: имя камеры {id} снято" : $"веб-панель: камера {id} теперь «{name}»");
            return Results.Ok();
        });

        api.MapPost("/devices/{id:long}/employee", (long id, AssignBody body) =>
        {
            // A null EmployeeId is passed to AssignDevice as is and logged as assignment to no
            // one.
            new StaffDirectory(dbPath).AssignDevice(id, body.EmployeeId);
            new ActionLog(dbPath).Write("настройки",
                $"веб-панель: камера {id} закреплена за сотрудником {body.EmployeeId?.ToString() ?? "никем"}");
            return Results.Ok();
        });

        api.MapGet("/staff", () =>
        {
            var directory = new StaffDirectory(dbPath);
            // Unlike the devices list, this one includes inactive employees.
            return Results.Json(directory.Employees(onlyActive: false).Select(e => new
            {
                e.Id, no = e.PersonnelNo, name = e.FullName, e.Phone, e.Active
            }));
        });

        // The personnel number is required and must be unique. The name is optional and falls back
        // to the number.
        api.MapPost("/staff", (StaffBody body) =>
        {
            var no = (body.No ?? "").Trim();
            var name = (body.Name ?? "").Trim();
            if (no.Length == 0)
                return Results.BadRequest(new { message = "укажите номер сотрудника, он прописан в самой камере" });

            var directory = new StaffDirectory(dbPath);
            var clash = directory.FindByPersonnelNo(no);
            // A clash is ignored only when it is the employee being edited. A missing Id compares
            // as -1, so on a new card any clash rejects it.
            if (clash is not null && clash.Id != (body.Id ?? -1))
                return Results.BadRequest(new { message = $"номер {no} уже занят: {clash.FullName}" });

            var phone = (body.Phone ?? "").Trim();
            // The card is updated only when its Id is found among all employees, inactive ones
            // included. An Id that matches nobody creates a new employee instead.
            if (body.Id is { } id && directory.Employees(false).FirstOrDefault(e => e.Id == id) is { } found)
                directory.UpdateEmployee(found with { PersonnelNo = no, FullName = name.Length == 0 ? no : name, Phone = phone });
            else
                directory.AddEmployee(name.Length == 0 ? no : name, no, phone);

            new ActionLog(dbPath).Write("настройки", "веб-панель: сохранена карточка " + no);
            return Results.Ok();
        });

        api.MapDelete("/staff/{id:long}", (long id) =>
        {
            // The log records the id as given, whether or not an employee with it existed.
            new StaffDirectory(dbPath).DeleteEmployee(id);
            new ActionLog(dbPath).Write("настройки", $"веб-панель: удалён сотрудник {id}");
            return Results.Ok();
        });

        api.MapGet("/events", (HttpContext c) =>
        {
            // Both bounds default to today, and "to" runs to the end of its day. At most 500
            // entries come back.
            var from = Date(c.Request.Query["from"]) ?? DateTime.Now.Date;
            var to = Date(c.Request.Query["to"]) ?? DateTime.Now.Date;
            var log = new ActionLog(dbPath);
            return Results.Json(log.Between(from.Date, to.Date.AddDays(1).AddTicks(-1), 500)
                .Select(e => new { e.At, e.Kind, e.Message }));
        });

        api.MapGet("/diagnostics", async (HttpContext c) =>
        {
            // A GUID-named folder under the temp directory keeps parallel requests from sharing
            // one output folder.
            var folder = Path.Combine(Path.GetTempPath(), "bradaza-diag-" + Guid.NewGuid().ToString("N"));
            try
            {
                // The files zipped are those in the folder that Export returns. The finally block
                // removes the folder created here.
                var report = Diagnostics.Export(folder, dbPath);
                c.Response.ContentType = "application/zip";
                c.Response.Headers.ContentDisposition = "attachment; filename=\"diagnostics.zip\"";
                // Same reason as in /zip: ZipArchive writes synchronously.
                c.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpBodyControlFeature>()!
                    .AllowSynchronousIO = true;
                using var zip = new ZipArchive(c.Response.Body, ZipArchiveMode.Create, leaveOpen: true);
                foreach (var file in Directory.GetFiles(report))
                {
                    await using var entry = zip.CreateEntry(Path.GetFileName(file)).Open();
                    await using var source = File.OpenRead(file);
                    // Unlike /zip, these entries use the default compression level.
                    await source.CopyToAsync(entry);
                }
                new ActionLog(dbPath).Write("выгрузка", "веб-панель: скачана диагностика");
                return Results.Empty;
            }
            finally
            {
                // IOException during cleanup is ignored so that a leftover temp folder cannot turn
                // a finished download into an error.
                try { Directory.Delete(folder, true); }
                catch (IOException) { }
            }
        });

        api.MapGet("/settings", () =>
        {
            // The bay counts below are clamped to the same ranges that /settings/bays saves, so
            // stored values outside those ranges show as the nearest allowed value. storageMode is
            // sent as 1 for Overwrite and 0 for anything else.
            var s = Settings.Load();
            // Состояние очереди отправки нужно, только когда отправка включена.
            var queued = s.FtpEnabled ? Queue(dbPath) : "";
            return Results.Json(new
            {
                version = VersionInfo.Label(),
                storage = new
                {
                    backupRoot = s.BackupRoot,
                    minFreeGb = s.MinFreeGb,
                    stationNumber = s.StationNumber,
                    stationPlace = s.StationPlace,
                    storageMode = s.StorageMode == StorageMode.Overwrite ? 1 : 0,
                    deleteVideoAfterCopy = s.DeleteVideoAfterCopy,
                    keepDays = s.KeepDays,
                    alarmSound = s.AlarmSound,
                    voiceHints = s.VoiceHints,
                    // С системного диска запись съедает ровно то, что нужно самой
                    // операционной системе, о такой станции окно скажет отдельно.
                    onSystemDrive = ArchiveGuard.OnSystemDrive(s.BackupRoot)
                },
                stalls = new { bayCount = Math.Clamp(s.BayCount, 6, 30), baysPerRow = Math.Clamp(s.BaysPerRow, 2, 6) },
                lockTimeout = s.LockTimeoutMinutes,
                account = new
                {
                    name = string.IsNullOrWhiteSpace(s.AdminAccount) ? "admin" : s.AdminAccount,
                    // Пароля в открытом виде нет и не может быть показан, только
                    // признак того, что вход не защищён вовсе.
                    noPassword = string.IsNullOrEmpty(s.PasswordHash)
                },
                ftp = new
                {
                    enabled = s.FtpEnabled,
                    host = s.FtpHost,
                    port = s.FtpPort,
                    user = s.FtpUser,
                    folder = s.FtpFolder,
                    ssl = s.FtpSsl,
                    // В ответ никогда не кладём сам пароль, только признак, что
                    // он вообще задан, иначе любой, кто открыл страницу, читал
                    // учётки чужих серверов.
                    passwordSet = s.FtpPassword.Length > 0,
                    queued
                },
                sql = new
                {
                    enabled = s.SqlEnabled,
                    host = s.SqlHost,
                    port = s.SqlPort,
                    database = s.SqlDatabase,
                    user = s.SqlUser,
                    passwordSet = s.SqlPassword.Length > 0,
                    // Какое внешнее хранилище вообще завезено, чтобы страница не
                    // предлагала вписать то, отправки на что нет, вместо того
                    // чтобы объяснить это в ответ на отправку.
                    provider = ExternalDatabase.ProviderError(s.SqlKind)
                },
                // На каком адресе панель слушает сама и под кем, чтобы в поле
                // не лежало придуманное значение, а то, что фактически работает.
                webPanel = new
                {
                    port = WebPanel.Port(s),
                    ssl = s.WebSsl
                }
            });
        });

        // Only the folder check can reject the request, and it runs before any other field
        // changes. A failure returns 400 and saves nothing.
        api.MapPost("/settings/storage", (StorageBody b) =>
        {
            var s = Settings.Load();
            // Путь сверяется до записи в настройки: если папка не годится,
            // человек сразу видит это в ответе, а не по ошибкам копирования.
            if (!s.SelectBackupRoot((b.BackupRoot ?? "").Trim()))
                return Fail("не удалось выбрать папку архива. Проверьте путь, подключение диска и права на запись");
            // The free-space floor is at least 1 GB, the station number is kept to 0–99, and
            // retention to 0–3650 days. 0 days shows in the log as unlimited.
            s.MinFreeGb = Math.Max(1, b.MinFreeGb);
            s.StationNumber = Math.Clamp(b.StationNumber, 0, 99);
            s.StationPlace = (b.StationPlace ?? "").Trim();
            // 1 selects Overwrite, and any other number selects Append.
            s.StorageMode = b.StorageMode == 1 ? StorageMode.Overwrite : StorageMode.Append;
            s.DeleteVideoAfterCopy = b.DeleteVideoAfterCopy;
            s.KeepDays = Math.Clamp(b.KeepDays, 0, 3650);
            s.AlarmSound = b.AlarmSound;
            s.VoiceHints = b.VoiceHints;
            // This is the only settings save that passes replace: true to Settings.Save.
            return Saved(s, new ActionLog(dbPath),
                $"веб-панель: хранилище {s.BackupRoot}, порог {s.MinFreeGb} ГБ, " +
                $"срок {(s.KeepDays == 0 ? "бессрочно" : s.KeepDays + " дн")}", true, replace: true);
        });

        api.MapPost("/settings/bays", (BaysBody b) =>
        {
            var s = Settings.Load();
            // Out-of-range values are pulled in rather than rejected: 40 bays become 30, and 1 per
            // row becomes 2.
            s.BayCount = Math.Clamp(b.BayCount, 6, 30);
            s.BaysPerRow = Math.Clamp(b.BaysPerRow, 2, 6);
            return Saved(s, new ActionLog(dbPath), $"веб-панель: окон сбора {s.BayCount}", true);
        });

        api.MapPost("/settings/lock", (LockBody b) =>
        {
            var s = Settings.Load();
            // The timeout is kept to 0–240 minutes.
            s.LockTimeoutMinutes = Math.Clamp(b.Minutes, 0, 240);
            return Saved(s, new ActionLog(dbPath), $"веб-панель: блокировка разделов через {s.LockTimeoutMinutes} мин", true);
        });

        api.MapPost("/settings/password", (PasswordBody b) =>
        {
            var s = Settings.Load();
            // The current password is checked before anything else, so without it the request
            // reveals nothing about the other checks.
            if (!PasswordGate.Matches(s.PasswordHash, b.Current ?? ""))
                return Fail("текущий пароль не подошёл");
            // A null Next fails this length check, so by the time Hash runs Next cannot be null.
            if ((b.Next ?? "").Length < 4)
                return Fail("новый пароль короче четырёх знаков");
            if (string.IsNullOrWhiteSpace(b.Account))
                return Fail("укажите имя учётной записи");
            if (b.Next != b.Repeat)
                return Fail("новый пароль и повтор не совпали");
            s.AdminAccount = b.Account.Trim();
            s.PasswordHash = PasswordGate.Hash(b.Next!);
            return Saved(s, new ActionLog(dbPath), "веб-панель: учётная запись администратора изменена: " + s.AdminAccount, true);
        });

        api.MapPost("/settings/ftp", (FtpBody b) =>
        {
            var s = Settings.Load();
            s.FtpEnabled = b.Enabled;
            s.FtpHost = (b.Host ?? "").Trim();
            // A port outside 1–65535, including a missing 0, falls back to 21.
            s.FtpPort = b.Port is > 0 and < 65536 ? b.Port : 21;
            s.FtpUser = (b.User ?? "").Trim();
            // Пустой пароль значит «оставить прежний», иначе каждое сохранение
            // формы, где пароль не показывается, стирало бы его.
            if (!string.IsNullOrEmpty(b.Password))
                s.FtpPassword = b.Password;
            s.FtpFolder = (b.Folder ?? "").Trim();
            s.FtpSsl = b.Ssl;
            return Saved(s, new ActionLog(dbPath),
                s.FtpEnabled ? "веб-панель: отправка на сервер включена " + s.FtpHost
                             : "веб-панель: отправка выключена", true);
        });

        // The port is passed through unchecked here, unlike on save, so the test uses what was
        // typed. An empty password keeps the saved one, so a form that hides the password can
        // still be tested.
        api.MapPost("/ftp/test", async (FtpBody b) =>
        {
            // Проверяются ровно введённые поля, без сохранения настроек.
            var probe = Settings.Load();
            probe.FtpHost = (b.Host ?? "").Trim();
            probe.FtpPort = b.Port;
            probe.FtpUser = (b.User ?? "").Trim();
            if (!string.IsNullOrEmpty(b.Password))
                probe.FtpPassword = b.Password;
            probe.FtpFolder = (b.Folder ?? "").Trim();
            probe.FtpSsl = b.Ssl;
            // The test runs through Task.Run and the handler awaits its result.
            var result = await Task.Run(() => FtpSender.Test(probe));
            return Results.Json(new { ok = result.Ok, message = result.Message });
        });

        api.MapPost("/ftp/retry", () =>
        {
            var queue = new FtpQueue(dbPath);
            // Retry returns how many deferred items went back into the queue, and the message adds
            // the current queue length.
            var returned = queue.Retry();
            return Results.Json(new
            {
                ok = true,
                message = returned > 0
                    ? $"возвращено в очередь: {returned}, всего ждёт {queue.Count()}"
                    : $"отложенных нет, в очереди {queue.Count()}"
            });
        });

        api.MapPost("/settings/sql", (SqlBody b) =>
        {
            var s = Settings.Load();
            s.SqlEnabled = b.Enabled;
            s.SqlHost = (b.Host ?? "").Trim();
            // An invalid port falls back to the default for the stored SqlKind. The body cannot
            // change the kind.
            s.SqlPort = b.Port is > 0 and < 65536 ? b.Port : SqlProbe.DefaultPort(s.SqlKind);
            s.SqlDatabase = (b.Database ?? "").Trim();
            s.SqlUser = (b.User ?? "").Trim();
            // Пустой пароль значит «оставить прежний», иначе каждое сохранение
            // формы, где пароль не показывается, стирало бы его.
            if (!string.IsNullOrEmpty(b.Password))
                s.SqlPassword = b.Password;
            return Saved(s, new ActionLog(dbPath),
                s.SqlEnabled ? "веб-панель: внешняя база включена " + s.SqlHost
                             : "веб-панель: внешняя база выключена", true);
        });

        // The checks run in order: provider, then port reachability, then sign-in and the tracking
        // table. Each failure returns its own message.
        api.MapPost("/sql/test", async (SqlBody b) =>
        {
            var probe = Settings.Load();
            probe.SqlHost = (b.Host ?? "").Trim();
            probe.SqlPort = b.Port;
            probe.SqlDatabase = (b.Database ?? "").Trim();
            probe.SqlUser = (b.User ?? "").Trim();
            if (!string.IsNullOrEmpty(b.Password))
                probe.SqlPassword = b.Password;

            var missing = ExternalDatabase.ProviderError(probe.SqlKind);
            if (missing is not null)
                return Results.Json(new { ok = false, message = missing });

            // Сначала проверяется доступность порта, потому что недоступный
            // сервер и неверный вход устраняются по-разному.
            var port = await SqlProbe.CheckAsync(probe.SqlHost, probe.SqlPort, TimeSpan.FromSeconds(5));
            // Success is recognized only by the text prefix that SqlProbe.CheckAsync returns. Any
            // other text is sent back as the failure message.
            if (!port.StartsWith("сервер отвечает", StringComparison.Ordinal))
                return Results.Json(new { ok = false, message = port });

            var result = await new ExternalDatabase(probe).CheckAsync();
            return Results.Json(new
            {
                ok = result.Ok,
                message = result.Ok ? result.Message + ", таблица учёта готова" : result.Message
            });
        });

        api.MapPost("/sql/sync", async () =>
        {
            var s = Settings.Load();
            // Records collected in the last 30 days are sent, each time this runs.
            var recent = new CollectionLog(dbPath).CollectedBetween(
                DateTime.Now.AddDays(-30), DateTime.Now, null);
            var store = new ExternalDatabase(s);
            // The station tag has two digits after clamping: station 7 gives "BC-07", and 150
            // gives "BC-99".
            var result = await store.SendAsync(recent, $"BC-{Math.Clamp(s.StationNumber, 0, 99):00}");
            // Only a send that is Ok and actually sent something is logged.
            if (result.Ok && result.Sent > 0)
                new ActionLog(dbPath).Write("выгрузка",
                    $"веб-панель: во внешнюю базу отправлено записей {result.Sent}");
            return Results.Json(new { ok = result.Ok, message = result.Message });
        });

        api.MapPost("/update/check", () =>
        {
            // The update service is not started while BusyMarker reports scanning or copying.
            if (BusyMarker.Busy())
                return Results.Json(new { ok = false, message = "дождитесь конца сканирования или копирования" });
            return Results.Json(new { ok = true, message = Updater.StartService(true) });
        });

        api.MapPost("/factory-reset", (ResetBody b) =>
        {
            // Settings are loaded once for the password check and again for the backup root.
            if (!PasswordGate.Matches(Settings.Load().PasswordHash, b.Password ?? ""))
                return Fail("пароль не подошёл");
            try
            {
                var cleared = FactoryReset.Run(dbPath, Settings.Load().BackupRoot);
                new ActionLog(dbPath).Write("настройки",
                    $"веб-панель: заводской сброс, устройств {cleared.Devices}, выгрузок {cleared.Backups}, записей {cleared.Entries}");
                // The restart is requested only after the counts are logged and before the
                // response is built, so the reply may be the last thing the client hears before
                // the station restarts.
                StationCommands.Request(StationAction.Restart, 0);
                return Results.Json(new
                {
                    ok = true,
                    message = $"удалено: устройств {cleared.Devices}, выгрузок {cleared.Backups}, записей архива {cleared.Entries}. Станция перезапускается"
                });
            }
            catch (InvalidOperationException e)
            {
                // Only InvalidOperationException becomes a 400 with its message. Any other
                // exception propagates.
                return Fail(e.Message);
            }
        });
    }

    /// <summary>Скачка архива: переход по адресу <b>/api/zip</b> браузер
    /// делает без ключа, поэтому такой GET пропускается по выданному пропуску.</summary>
    private static bool IsDownload(HttpContext c, Func<HttpContext, bool> ticketed)
        => HttpMethods.IsGet(c.Request.Method)
           && c.Request.Path.StartsWithSegments("/api/zip")
           && ticketed(c);

    private static IResult Fail(string message) => Results.BadRequest(new { message });

    /// <summary>
    /// The action log is written only after the settings are saved, so a failed save leaves no
    /// misleading entry. Every caller passes ok as true.
    /// </summary>
    private static IResult Saved(Settings s, ActionLog log, string what, bool ok, bool replace = false)
    {
        // Если настройки не удалось записать на диск, об этом говорится сразу,
        // иначе после перезапуска всё молча вернулось бы к прежним значениям.
        if (!s.Save(replace))
            return Fail("не удалось записать настройки, проверьте права на папку data");
        log.Write("настройки", what);
        return Results.Json(new { ok });
    }

    /// <summary>
    /// The root is resolved from freshly loaded settings on each call, so a changed archive folder
    /// takes effect on the next request.
    /// </summary>
    private static string Root() => Path.GetFullPath(Settings.Load().ResolveBackupRoot());

    private static string Relative(string root, string path)
    {
        // Backslashes become forward slashes so the path matches what the page sends back. If no
        // relative path can be built, the bare file name is used instead.
        try { return Path.GetRelativePath(root, path).Replace('\\', '/'); }
        catch (ArgumentException) { return Path.GetFileName(path); }
    }

    /// <summary>
    /// GetFullPath collapses "..", so with root C:\arc the path "../x" resolves to C:\x and returns
    /// null. The root itself also fails, because the test requires root plus a separator as prefix.
    /// That same test stops a sibling such as C:\arc2 from passing.
    /// </summary>
    public static string? Inside(string root, string relative)
    {
        var path = Path.GetFullPath(Path.Combine(root, relative));
        return path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            ? path : null;
    }

    /// <summary>
    /// Text is parsed with the invariant culture, so the result does not depend on the server's
    /// locale. Missing or unparsable text gives null.
    /// </summary>
    private static DateTime? Date(string? text)
        => DateTime.TryParse(text, System.Globalization.CultureInfo.InvariantCulture,
                             System.Globalization.DateTimeStyles.None, out var value)
            ? value : null;

    /// <summary>
    /// The whole archive is loaded with an empty filter and no row limit, and rows are kept when
    /// their root-relative path is in the set. The match ignores case and duplicate paths count
    /// once.
    /// </summary>
    private static List<ArchiveRow> Chosen(string dbPath, string[]? paths)
    {
        var root = Root();
        var wanted = (paths ?? Array.Empty<string>()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return new ArchiveSearch(dbPath).Find(new ArchiveFilter(), int.MaxValue)
            .Where(r => wanted.Contains(Relative(root, r.File.DestPath))).ToList();
    }

    private static long? Camera(string dbPath, string? text)
    {
        var wanted = (text ?? "").Trim();
        if (wanted.Length == 0) return null;
        using var registry = new DeviceRegistry(dbPath);
        // The first device wins whose name, firmware id or serial contains the text, ignoring
        // case, or whose id equals it exactly.
        return registry.ListDevices().FirstOrDefault(d =>
            d.Name.Contains(wanted, StringComparison.OrdinalIgnoreCase) ||
            d.FirmwareId?.Contains(wanted, StringComparison.OrdinalIgnoreCase) == true ||
            d.Serial.Contains(wanted, StringComparison.OrdinalIgnoreCase) ||
            d.Id.ToString() == wanted)?.Id ?? -1;
    }

    private static string Queue(string dbPath)
    {
        var queue = new FtpQueue(dbPath);
        var stuck = queue.StuckCount();
        // The deferred count is added only when it is positive.
        return stuck <= 0 ? $"в очереди {queue.Count()}"
                          : $"в очереди {queue.Count()}, отложено после неудач {stuck}";
    }

    /// <summary>
    /// On defaults to true, so a protect call that leaves it out sets protection.
    /// </summary>
    public sealed record Pick(string[] Paths, bool On = true, string? Note = null, string? Format = null);
    public sealed record NameBody(string? Name);
    public sealed record AssignBody(long? EmployeeId);
    public sealed record StaffBody(long? Id, string? No, string? Name, string? Phone);
    /// <summary>
    /// StorageMode is an integer here: 1 means Overwrite, and Append otherwise.
    /// </summary>
    public sealed record StorageBody(string? BackupRoot, int MinFreeGb, int StationNumber,
        string? StationPlace, int StorageMode, bool DeleteVideoAfterCopy, int KeepDays,
        bool AlarmSound, bool VoiceHints);
    public sealed record BaysBody(int BayCount, int BaysPerRow);
    public sealed record LockBody(int Minutes);
    public sealed record PasswordBody(string? Account, string? Current, string? Next, string? Repeat);
    /// <summary>
    /// The same record serves both saving and testing.
    /// </summary>
    public sealed record FtpBody(bool Enabled, string? Host, int Port, string? User,
        string? Password, string? Folder, bool Ssl);
    public sealed record SqlBody(bool Enabled, string? Host, int Port, string? Database,
        string? User, string? Password);
    public sealed record ResetBody(string? Password);
}
