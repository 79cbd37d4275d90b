/*
 * Exercises the web panel end to end over HTTP. Each test gets a fresh TestArchive, a panel
 * started with port 0 and a known password, and two clients: one anonymous, one carrying the key
 * returned by /login. Tests seed data through TestArchive and the service classes directly, drive
 * the API with the Get, Post and Search helpers, and then check both the JSON answers and the
 * files and log records left behind. Setup order matters: the headless session dispatches once,
 * settings are written before the panel is built, and login can only run once the base address is
 * set.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using TelviRel.Services;

namespace TelviRel.Tests;

/// <summary>Through a real panel on a free port, reached at 127.0.0.1.</summary>
public sealed class WebPanelTests : IAsyncLifetime
{
    /// <summary>
    /// Owns the temporary archive folder and database that every request in a test works against;
    /// it is disposed last in DisposeAsync.
    /// </summary>
    readonly TestArchive _archive = new();
    WebPanel _panel = null!;
    /// <summary>
    /// Both clients share one base address; only _client gets the bearer key, so _anonymous shows
    /// what an unauthenticated caller sees.
    /// </summary>
    readonly HttpClient _anonymous = new();
    readonly HttpClient _client = new();

    public async Task InitializeAsync()
    {
        // The page is read through Avalonia's assets, which the headless application sets up on its first dispatch.
        await Avalonia.Headless.HeadlessUnitTestSession.GetOrStartForAssembly(typeof(WebPanelTests).Assembly).Dispatch(() => { }, default);
        // Port 0 lets the panel take a free port. The hash is stored before the panel is
        // constructed so the login below can succeed with "secret".
        TestArchive.Change(s => (s.WebPort, s.PasswordHash) = (0, PasswordGate.Hash("secret")));
        _panel = new WebPanel(_archive.DbPath);
        await _panel.StartAsync();
        // The port is read only after StartAsync has run, from settings loaded again rather than
        // the ones changed above.
        _anonymous.BaseAddress = _client.BaseAddress = new Uri($"http://127.0.0.1:{WebPanel.Port(Settings.Load())}");
        _client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", await Login("admin", "secret"));
    }

    async Task<string?> Login(string account, string password)
    {
        var response = await _anonymous.PostAsJsonAsync("/login", new { account, password });
        // Any non-success status gives null, which lets tests assert a refused login with
        // Assert.Null. On success the bearer key is the "key" property of the JSON body.
        return response.IsSuccessStatusCode ? (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("key").GetString() : null;
    }

    async Task<JsonElement> Get(string path) => await _client.GetFromJsonAsync<JsonElement>(path);

    async Task<JsonElement> Post(string path, object body, HttpStatusCode expected = HttpStatusCode.OK)
    {
        var response = await _client.PostAsJsonAsync(path, body);
        Assert.Equal(expected, response.StatusCode);
        // An empty body yields a default JsonElement (ValueKind Undefined), so callers that only
        // check the status code can ignore the result.
        return response.Content.Headers.ContentLength == 0 ? default : await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>
    /// An empty query still requests "/api/search?". The paths are sorted so that assertions do not
    /// depend on the order the server returns rows in.
    /// </summary>
    async Task<string[]> Search(string query = "") =>
        (await Get("/api/search?" + query)).GetProperty("rows").EnumerateArray().Select(r => r.GetProperty("path").GetString()!).Order().ToArray();

    [Fact]
    public async Task ApiNeedsKeyFromLoginWithRightPassword()
    {
        Assert.Equal(HttpStatusCode.Unauthorized, (await _anonymous.GetAsync("/api/settings")).StatusCode);
        Assert.Null(await Login("admin", "wrong"));
        Assert.Null(await Login("other", "secret"));
        // Expects the account name to be matched after trimming and without regard to case.
        Assert.NotNull(await Login(" ADMIN ", "secret"));
        Assert.Equal(HttpStatusCode.OK, (await _client.GetAsync("/api/settings")).StatusCode);
    }

    [Fact]
    public async Task DepartmentsAndSearchWithFilters()
    {
        var top = _archive.Department("Управление", null);
        var ivanov = _archive.Employee("Иванов", "100", _archive.Department("Отдел", top));
        _archive.Collect(_archive.Camera("SN-1", ivanov), "day.mp4", DateTime.Now);
        _archive.Collect(_archive.Camera("SN-2", null), "night.jpg", DateTime.Now);

        var departments = (await Get("/api/departments")).EnumerateArray().Select(d => d.GetProperty("path").GetString());
        Assert.Contains("Управление / Отдел", departments);
        Assert.Equal(["cam1/day.mp4", "cam2/night.jpg"], await Search());
        // Filtering by the top department still finds a file whose employee sits in a child
        // department. The camera serial is matched regardless of case, and the employee by the
        // start of the name.
        Assert.Equal(["cam1/day.mp4"], await Search($"department={top}&kind=video&camera=sn-1&no=100&employee=иван"));
        // A window nine to eight days back excludes files collected now, so the date filter is
        // applied to the collection time.
        Assert.Empty(await Search($"from={DateTime.Now.AddDays(-9):yyyy-MM-dd}&to={DateTime.Now.AddDays(-8):yyyy-MM-dd}"));
        var row = (await Get("/api/search?name=day")).GetProperty("rows")[0];
        Assert.Equal(("видео", "SN-1-label", "Иванов", "Управление / Отдел"), (row.GetProperty("kind").GetString(),
            row.GetProperty("camera").GetString(), row.GetProperty("employee").GetString(), row.GetProperty("department").GetString()));
        // For an mp4 row the panel offers mp4 and mkv as formats.
        Assert.Equal(["mp4", "mkv"], row.GetProperty("formats").EnumerateArray().Select(f => f.GetString()));
    }

    [Fact]
    public async Task ProtectNoteThenDeleteSkipsProtected()
    {
        var camera = _archive.Camera("SN-1", null);
        var kept = _archive.Collect(camera, "kept.mp4", DateTime.Now);
        var removed = _archive.Collect(camera, "removed.mp4", DateTime.Now);
        // The same file logged a second time under another spelling of its path.
        var alias = Path.Combine(_archive.Root, "cam" + camera, ".", "kept.mp4");
        new CollectionLog(_archive.DbPath).Record(camera, "/media/cam/kept.mp4", alias, 8, DateTime.Now.AddMinutes(-1), null, false, MediaKind.Video);

        // Only the one listed path is reported as affected, even though a second log record points
        // at the same file.
        Assert.Equal(1, (await Post("/api/archive/protect", new { paths = new[] { "cam1/kept.mp4" } })).GetProperty("affected").GetInt32());
        await Post("/api/archive/note", new { paths = new[] { "cam1/kept.mp4" }, note = " изъято " });
        Assert.Equal(["cam1/kept.mp4"], await Search("protected=1"));
        // Deletes every path the search returns. The protected file must be skipped rather than
        // counted as a failure.
        var result = await Post("/api/archive/delete", new { paths = await Search() });

        Assert.Equal((1, 1, 0), (result.GetProperty("deleted").GetInt32(), result.GetProperty("skipped").GetInt32(), result.GetProperty("failed").GetInt32()));
        Assert.True(File.Exists(kept));
        Assert.False(File.Exists(removed));
        // After the delete only the kept file remains, so the first row is it. Its note has been
        // trimmed.
        Assert.Equal("изъято", (await Get("/api/search")).GetProperty("rows")[0].GetProperty("note").GetString());
        // Both log records for the kept file survive the delete. They are sorted descending so the
        // order does not depend on the database.
        Assert.Equal([kept, alias], new CollectionLog(_archive.DbPath).CollectedBetween(DateTime.Now.AddDays(-1), DateTime.Now.AddDays(1), camera)
            .Select(f => f.DestPath).Order().Reverse());
    }

    [Fact]
    public async Task PackDownloadsZipWithTicketOnly()
    {
        var camera = _archive.Camera("SN-1", null);
        _archive.Collect(camera, "a.mp4", DateTime.Now);
        // Two files named a.mp4 in different camera folders. In the zip the second one gets the "
        // (2)" suffix.
        _archive.Collect(_archive.Camera("SN-2", null), "a.mp4", DateTime.Now);
        var id = (await Post("/api/archive/pack", new { paths = await Search() })).GetProperty("id").GetString();

        Assert.Equal(HttpStatusCode.Unauthorized, (await _anonymous.GetAsync($"/api/zip?id={id}")).StatusCode);
        // The zip is fetched without the bearer key, so it needs a ticket issued through an
        // authorized request.
        var ticket = (await Post("/api/ticket", new { })).GetProperty("ticket").GetString();
        var response = await _anonymous.GetAsync($"/api/zip?id={id}&ticket={ticket}");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        using var zip = new ZipArchive(await response.Content.ReadAsStreamAsync());
        Assert.Equal(["a (2).mp4", "a.mp4"], zip.Entries.Select(e => e.Name).Order());
        // Reusing the same ticket is refused, so a ticket works for one download only.
        Assert.Equal(HttpStatusCode.Unauthorized, (await _anonymous.GetAsync($"/api/zip?id={id}&ticket={ticket}")).StatusCode);
    }

    [Fact]
    public async Task DevicesListedRenamedAndAssigned()
    {
        var camera = _archive.Camera("SN-1", null);
        var employee = _archive.Employee("Иванов", "100", _archive.Department("Отдел", _archive.Department("Управление", null)));
        // Docked again: the same record, a new label, the firmware kept when the camera gives none.
        using (var registry = new DeviceRegistry(_archive.DbPath))
        {
            registry.Register("SN-1", "CAM", "FW-1");
            // Registering the same serial again updates the label. A null firmware leaves the
            // stored "FW-1" in place.
            registry.Register("SN-1", "CAM-2", null);
        }

        // The name is sent padded with spaces and expected back trimmed.
        await Post($"/api/devices/{camera}/name", new { name = " Камера 1 " });
        await Post($"/api/devices/{camera}/employee", new { employeeId = employee });

        var devices = await Get("/api/devices");
        var listed = Assert.Single(devices.GetProperty("cameras").EnumerateArray());
        Assert.Equal((camera, "CAM-2", "FW-1", "Камера 1", "Иванов", "Управление / Отдел"), (listed.GetProperty("id").GetInt64(),
            listed.GetProperty("label").GetString(), listed.GetProperty("firmwareId").GetString(), listed.GetProperty("name").GetString(),
            listed.GetProperty("employeeName").GetString(), listed.GetProperty("department").GetString()));
        // The staff list returned with the devices holds the only employee created, so index 0 is
        // that employee.
        Assert.Equal("100", devices.GetProperty("staff")[0].GetProperty("no").GetString());

        await Post($"/api/devices/{camera}/name", new { name = "" });
        // An empty name and a null employee clear both fields: the name comes back as an empty
        // string, and the employee name as null.
        await Post($"/api/devices/{camera}/employee", new { employeeId = (long?)null });
        listed = (await Get("/api/devices")).GetProperty("cameras")[0];
        Assert.Equal(("", null), (listed.GetProperty("name").GetString(), listed.GetProperty("employeeName").GetString()));
    }

    [Fact]
    public async Task StaffSaveRefusesTakenNumberThenSavesAndDeletes()
    {
        var taken = _archive.Employee("Иванов", "100", null);
        // A new record that reuses the number "100" is refused with 400, and the message names the
        // employee who already holds it.
        Assert.Contains("Иванов", (await Post("/api/staff", new { no = "100", name = "Петров" }, HttpStatusCode.BadRequest)).GetProperty("message").GetString());
        // Saving with the holder's own id is allowed to keep the same number.
        await Post("/api/staff", new { id = taken, no = "100", name = "Иванов И.", phone = "+7" });
        await Post("/api/staff", new { no = "200" });

        var staff = (await Get("/api/staff")).EnumerateArray().Select(e => (e.GetProperty("no").GetString(), e.GetProperty("name").GetString())).ToList();
        // A record saved with only a number gets that number as its name.
        Assert.Equal([("200", "200"), ("100", "Иванов И.")], staff.OrderByDescending(e => e.Item1));
        Assert.Equal(HttpStatusCode.OK, (await _client.DeleteAsync($"/api/staff/{taken}")).StatusCode);
        Assert.Single((await Get("/api/staff")).EnumerateArray());
    }

    [Fact]
    public async Task EventsBetweenDates()
    {
        var log = new ActionLog(_archive.DbPath);
        log.Write("сбор", "камера вставлена");
        log.Write("уборка", "старые записи удалены");
        var today = (await Get($"/api/events?from={DateTime.Now:yyyy-MM-dd}&to={DateTime.Now:yyyy-MM-dd}")).EnumerateArray();
        // The two newest entries lead the list, the later write first.
        Assert.Equal(["старые записи удалены", "камера вставлена"], today.Select(e => e.GetProperty("message").GetString()).Take(2));
        // Each entry is also appended as "category: message" to a text log in the archive root.
        Assert.Contains("уборка: старые записи удалены", File.ReadAllText(Path.Combine(_archive.Root, StationLog.ArchiveName)));
        Assert.Empty((await Get($"/api/events?from={DateTime.Now.AddDays(-3):yyyy-MM-dd}&to={DateTime.Now.AddDays(-2):yyyy-MM-dd}")).EnumerateArray());
    }

    [Fact]
    public async Task SettingsSavedAndReadBack()
    {
        // A plain file stands where a folder would be needed, so a backup root beneath it cannot
        // be created and the panel must answer 400.
        var blocked = TestArchive.Write(Path.Combine(_archive.Folder, "file"), "");
        var storage = new { backupRoot = Path.Combine(blocked, "archive"), minFreeGb = 5, stationNumber = 7, storageMode = 1, keepDays = 30 };
        await Post("/api/settings/storage", storage, HttpStatusCode.BadRequest);
        var root = Path.Combine(_archive.Folder, "new-archive");
        // Anonymous types support "with", so only backupRoot differs from the refused request.
        await Post("/api/settings/storage", storage with { backupRoot = root });
        await Post("/api/settings/bays", new { bayCount = 40, baysPerRow = 3 });
        // The wrong current password makes the whole change fail, so the account is neither
        // renamed nor given a new password.
        await Post("/api/settings/password", new { account = "chief", current = "wrong", next = "better", repeat = "better" }, HttpStatusCode.BadRequest);
        await Post("/api/settings/password", new { account = "chief", current = "secret", next = "better", repeat = "better" });

        var read = await Get("/api/settings");
        Assert.Equal((root, 7, 1, 30), (read.GetProperty("storage").GetProperty("backupRoot").GetString(), read.GetProperty("storage").GetProperty("stationNumber").GetInt32(),
            read.GetProperty("storage").GetProperty("storageMode").GetInt32(), read.GetProperty("storage").GetProperty("keepDays").GetInt32()));
        // Requested 40 bays, read back 30: the panel stores a smaller value than asked for.
        Assert.Equal((30, 3, "chief"), (read.GetProperty("stalls").GetProperty("bayCount").GetInt32(), read.GetProperty("stalls").GetProperty("baysPerRow").GetInt32(),
            read.GetProperty("account").GetProperty("name").GetString()));
        // Saving the storage settings leaves the archive marker file in the new root.
        Assert.True(File.Exists(Path.Combine(root, Markers.Archive)));
        Assert.NotNull(await Login("chief", "better"));
    }

    [Fact]
    public async Task ConvertMakesFileWithFfmpegAndArchiveShowsIt()
    {
        var video = _archive.Collect(_archive.Camera("SN-1", null), "clip.mp4", DateTime.Now);
        // Overwrites the collected file with a one-second 64x48 test clip generated by ffmpeg,
        // which must be on PATH.
        using (var ffmpeg = Process.Start("ffmpeg", ["-loglevel", "error", "-y", "-f", "lavfi", "-i", "testsrc=duration=1:size=64x48:rate=5", video]))
            await ffmpeg.WaitForExitAsync();

        var result = await Post("/api/archive/convert", new { paths = new[] { "cam1/clip.mp4" }, format = "mkv" });

        Assert.True(result.GetProperty("ok").GetBoolean(), result.GetProperty("message").GetString());
        Assert.True(new FileInfo(Path.ChangeExtension(video, "mkv")).Length > 0);
        Assert.Equal(["cam1/clip.mkv", "cam1/clip.mp4"], await Search());
        // An unsupported target format is answered with ok false rather than an HTTP error.
        Assert.False((await Post("/api/archive/convert", new { paths = new[] { "cam1/clip.mp4" }, format = "exe" })).GetProperty("ok").GetBoolean());
    }

    [Fact]
    public async Task DiagnosticsIsAZipReport()
    {
        using var zip = new ZipArchive(await _client.GetStreamAsync("/api/diagnostics"));
        // Assert.Subset only requires these four entries to exist; the report may hold others.
        Assert.Subset(new HashSet<string> { "version.txt", "settings.json", "storage.txt", "journal.txt" }, zip.Entries.Select(e => e.Name).ToHashSet());
        using var settings = new StreamReader(zip.GetEntry("settings.json")!.Open());
        Assert.DoesNotContain("pbkdf2", await settings.ReadToEndAsync());
    }

    [Fact]
    public async Task UpdateCheckAnswersThroughServiceManagerUnlessBusy()
    {
        // Points five folders above the test output directory, where a stub systemctl is kept.
        var stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs"));
        var path = Environment.GetEnvironmentVariable("PATH");
        var log = Path.Combine(_archive.Folder, "systemctl.log");
        // The stub folder is put first on PATH, so the panel finds the stub before any real
        // systemctl. The stub writes the arguments it receives to the log named in
        // SYSTEMCTL_STUB_LOG.
        Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + path);
        Environment.SetEnvironmentVariable("SYSTEMCTL_STUB_LOG", log);
        try
        {
            // While the busy marker is held, the check is refused. No systemctl line is expected
            // from it, since the log below must hold exactly one.
            using (BusyMarker.Hold())
                Assert.False((await Post("/api/update/check", new { })).GetProperty("ok").GetBoolean());
            Assert.Equal("служба обновления запущена", (await Post("/api/update/check", new { })).GetProperty("message").GetString());
            Assert.Equal("start telvirel-update.service wait", File.ReadAllText(log).Trim());
        }
        finally
        {
            // Environment variables are process-wide, so they are restored even when an assertion
            // throws, keeping other tests off the stub.
            Environment.SetEnvironmentVariable("PATH", path);
            Environment.SetEnvironmentVariable("SYSTEMCTL_STUB_LOG", null);
        }
    }

    [Fact]
    public async Task FactoryResetNeedsPasswordThenClearsAndRestarts()
    {
        var file = _archive.Collect(_archive.Camera("SN-1", null), "a.mp4", DateTime.Now);
        // A wrong password is refused with 400 and leaves the collected file in place.
        await Post("/api/factory-reset", new { password = "wrong" }, HttpStatusCode.BadRequest);
        Assert.True(File.Exists(file));

        var result = await Post("/api/factory-reset", new { password = "secret" });

        Assert.StartsWith("удалено: устройств 1, выгрузок 1, записей архива 1", result.GetProperty("message").GetString());
        Assert.False(File.Exists(file));
        // The reset recreates the archive marker in the root after clearing it.
        Assert.True(File.Exists(Path.Combine(_archive.Root, Markers.Archive)));
        Assert.Empty((await Get("/api/devices")).GetProperty("cameras").EnumerateArray());
        using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        // The reset queues a restart command; waiting up to five seconds keeps the test from
        // hanging if it never comes.
        Assert.Equal(StationAction.Restart, await StationCommands.NextAsync(wait.Token));
    }

    [Fact]
    public async Task PageScriptsStylesAndFontAreServed()
    {
        var page = await _anonymous.GetStringAsync("/");
        var css = await _anonymous.GetStringAsync("/app.css");
        // Collects every script referenced by src="…" in the page and every font referenced by
        // url("…") in the stylesheet.
        var files = System.Text.RegularExpressions.Regex.Matches(page + css, @"(?:src=""|url\("")(/(?:js|fonts)/[^""]+)""")
            .Select(m => m.Groups[1].Value).ToList();

        Assert.Contains("/js/app.js", files);
        Assert.Contains(files, f => f.StartsWith("/fonts/") && f.EndsWith(".ttf"));
        // Each referenced file must be served anonymously and be over 1000 bytes, to catch an
        // empty or placeholder asset.
        foreach (var file in files)
            Assert.True((await _anonymous.GetByteArrayAsync(file)).Length > 1000, file);
        Assert.Contains("/api/search", await _anonymous.GetStringAsync("/js/app.js"));
        Assert.Equal(HttpStatusCode.NotFound, (await _anonymous.GetAsync("/js/missing.js")).StatusCode);
    }

    public async Task DisposeAsync()
    {
        // The panel is stopped before the archive is disposed, because it still uses the archive's
        // database.
        await _panel.StopAsync();
        _client.Dispose();
        _anonymous.Dispose();
        _archive.Dispose();
    }
}
