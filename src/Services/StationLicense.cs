/*
 * Loads, checks and stores a signed station license, and can fetch one from an online activation
 * endpoint. The constructor keeps a key and a URL only if they pass shape checks. InitializeAsync
 * runs LoadAsync once: it reads the license file, verifies it and matches it against a cached
 * hardware inventory, leaving either a payload or a failure state for Status to report.
 * ActivateAsync ends in ImportAsync, which verifies new bytes, refuses downgrades and replaces the
 * file under a semaphore. Now() supplies a time that never goes backwards, for both Status and
 * imports.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using MelvaLiaStation.Licensing;

namespace TelviRel.Services;

internal sealed partial class StationLicense
{
    private const string DefaultWindowsKey = """
        -----BEGIN PUBLIC KEY-----
        MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAECyXYRICjvy/peHMoTqdi5yjldROL
        njash/S7SpGELaFyLKxBCd+l8sCOMV+ldzZ1kkpTdiIVD/+ymPBoIJw0dg==
        -----END PUBLIC KEY-----
        """;
    /// <summary>
    /// Built-in endpoint, used on Windows only when neither configuration file exists; the
    /// certificate callback below compares request URIs against this value.
    /// </summary>
    private static readonly Uri DefaultWindowsEndpoint = new("https://203.0.113.10:18443/api/v1/activate");
    /// <summary>
    /// Shared client for configured endpoints; redirects are disabled so a POST is not forwarded
    /// elsewhere, and each request is capped at 15 seconds.
    /// </summary>
    private static readonly HttpClient Client = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// Accepts a certificate with no errors. For the built-in endpoint only, it also accepts one
    /// whose sole error is a chain error where every chain status is an untrusted root and whose
    /// SHA-256 hash equals the fixed value.
    /// </summary>
    private static readonly HttpClient DefaultWindowsClient = new(new HttpClientHandler
    {
        AllowAutoRedirect = false,
        ServerCertificateCustomValidationCallback = (request, certificate, chain, errors) => errors == 0
            || request.RequestUri == DefaultWindowsEndpoint
                && errors == System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors
                && chain != null
                && chain.ChainStatus.All(status => status.Status == X509ChainStatusFlags.UntrustedRoot)
                && certificate?.GetCertHashString(HashAlgorithmName.SHA256) == "84DFD3B845D721A9DDF17574DADC432CD7F691BA0519F2B0A6676678BF5AC3C9",
    }) { Timeout = TimeSpan.FromSeconds(15) };
    private readonly string _path;
    private readonly string? _publicKey;
    private readonly Uri? _activationUrl;
    private readonly TimeProvider _clock;
    private readonly HttpClient _http;
    /// <summary>
    /// Captured together with _started at construction; Now() adds the monotonic time elapsed since
    /// _started to this wall time.
    /// </summary>
    private readonly long _started;
    private readonly DateTimeOffset _startUtc;
    /// <summary>
    /// Highest UTC tick value Now() has returned, updated by compare-and-swap so that concurrent
    /// callers never see time go backwards.
    /// </summary>
    private long _lastUtcTicks;
    private readonly Func<HardwareInventory> _readHardware;
    private readonly object _hardwareLock = new();
    /// <summary>
    /// Hardware read shared by all callers, either in flight or finished, guarded by _hardwareLock.
    /// </summary>
    private Task<HardwareInventory>? _hardware;
    /// <summary>
    /// Serializes reloads in RecheckAsync and file replacement in ImportAsync.
    /// </summary>
    private readonly SemaphoreSlim _write = new(1, 1);
    private readonly Lazy<Task> _initialize;
    /// <summary>
    /// Set only after a file verified and matched this hardware; while it is null, Status reports
    /// _state instead.
    /// </summary>
    private volatile LicensePayload? _license;
    private volatile LicenseState _state = LicenseState.Checking;

    internal StationLicense(string path, string? publicKey, Uri? activationUrl,
        Func<HardwareInventory> hardware, TimeProvider clock, HttpClient? http = null)
    {
        _path = path;
        // A key that is not a PEM P-256 public key is dropped, so LoadAsync reports Unconfigured
        // and online activation is off.
        _publicKey = IsTrustedKey(publicKey) ? publicKey : null;
        // Only https URLs without user info or a fragment are kept; anything else disables online
        // activation.
        _activationUrl = activationUrl is { Scheme: "https", UserInfo.Length: 0, Fragment.Length: 0 } ? activationUrl : null;
        _clock = clock;
        _http = http ?? Client;
        _started = clock.GetTimestamp();
        _startUtc = clock.GetUtcNow();
        _readHardware = hardware;
        // The first InitializeAsync call starts LoadAsync on the thread pool, and every later call
        // awaits that same task.
        _initialize = new(() => Task.Run(() => LoadAsync(false)));
    }

    internal static StationLicense ForInstallation()
    {
        var dir = OperatingSystem.IsWindows()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MelvaLiaStation")
            : "/etc/melvalia-station";
        var key = ReadConfig(Path.Combine(dir, "license-public.pem"));
        var endpointText = ReadConfig(Path.Combine(dir, "activation-url"));
        // A missing, empty or malformed URL leaves endpoint null.
        Uri.TryCreate(endpointText, UriKind.Absolute, out var endpoint);
        // An unreadable file makes ReadConfig return an empty string rather than null, so the
        // built-in defaults are skipped in that case.
        if (OperatingSystem.IsWindows() && key == null && endpointText == null)
        {
            key = DefaultWindowsKey;
            endpoint = DefaultWindowsEndpoint;
        }
        // The client with the pinned-certificate callback is used only for the built-in endpoint.
        var http = OperatingSystem.IsWindows() && endpoint == DefaultWindowsEndpoint
            ? DefaultWindowsClient
            : Client;
        return new(Path.Combine(AppPaths.DataDir, "station.bclicense"), key, endpoint,
            HardwareInventory.Read, TimeProvider.System, http);
    }

    internal bool CanActivateOnline => _activationUrl is not null && !string.IsNullOrWhiteSpace(_publicKey);

    /// <summary>
    /// Perpetual licenses are always Active. Otherwise a clock more than five minutes before
    /// IssuedAt gives WrongClock: with IssuedAt 12:00 and now 11:54, 11:54 &lt; 11:55. From 11:55
    /// on, the license is Active until ExpiresAt and Expired after that.
    /// </summary>
    internal LicenseStatus Status => _license is null
        ? new(_state)
        : _license.Perpetual ? new(LicenseState.Active)
        : Now() < _license.IssuedAt.AddMinutes(-5) ? new(LicenseState.WrongClock, _license.ExpiresAt)
        : new(Now() < _license.ExpiresAt ? LicenseState.Active : LicenseState.Expired, _license.ExpiresAt);

    internal Task InitializeAsync() => _initialize.Value;

    /// <summary>
    /// Reloads only after a WrongHardware result with no license, re-reading hardware in case it
    /// has become readable; other states stay as InitializeAsync left them.
    /// </summary>
    internal async Task RecheckAsync()
    {
        await InitializeAsync();
        if (_state != LicenseState.WrongHardware || _license != null) return;
        await _write.WaitAsync();
        // _license is checked again inside the semaphore because an import may have set it in the
        // meantime.
        try { if (_license is null) await LoadAsync(refreshHardware: true); }
        finally { _write.Release(); }
    }

    private Task<HardwareInventory> ReadHardwareAsync(bool refresh = false)
    {
        lock (_hardwareLock)
        {
            // A refresh replaces only a finished read, so concurrent callers share one read in
            // flight instead of starting several.
            if (_hardware is null || refresh && _hardware.IsCompleted) _hardware = Task.Run(_readHardware);
            return _hardware;
        }
    }

    private DateTimeOffset Now()
    {
        var wall = _clock.GetUtcNow();
        var mono = _startUtc + _clock.GetElapsedTime(_started);
        // Taking the later of the two keeps time moving forward: if the system clock is set back
        // an hour, the monotonic estimate wins.
        var now = Math.Max(wall.UtcTicks, mono.UtcTicks);
        for (; ; )
        {
            var older = Interlocked.Read(ref _lastUtcTicks);
            // When another call has already returned a later value, that value is reused.
            if (older >= now) return new(older, TimeSpan.Zero);
            if (Interlocked.CompareExchange(ref _lastUtcTicks, now, older) == older)
                return new(now, TimeSpan.Zero);
        }
    }

    private async Task LoadAsync(bool refreshHardware)
    {
        // With no accepted key no file can be verified, so the file is not opened.
        if (string.IsNullOrWhiteSpace(_publicKey))
        {
            _state = LicenseState.Unconfigured;
            return;
        }
        // A missing file or folder gives Missing; I/O errors, denied access and
        // InvalidDataException give Invalid; other exceptions propagate to the caller.
        try
        {
            await using var stream = File.OpenRead(_path);
            var bytes = await ReadBoundedAsync(stream);
            var payload = Verify(bytes);
            // A verified license for other hardware is not kept; RecheckAsync can retry this state
            // later.
            if (!(await ReadHardwareAsync(refreshHardware)).Matches(payload.Hardware))
            {
                _state = LicenseState.WrongHardware;
                return;
            }
            _license = payload;
        }
        catch (FileNotFoundException) { _state = LicenseState.Missing; }
        catch (DirectoryNotFoundException) { _state = LicenseState.Missing; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            _state = LicenseState.Invalid;
        }
    }

    internal async Task<ActivationRequest> CreateRequestAsync(string code)
    {
        // Trimmed and upper-cased, so " bc-…" becomes "BC-…"; the code must be "BC-" followed by
        // exactly 32 hex digits, 35 characters in all.
        code = code.Trim().ToUpperInvariant();
        if (code.Length != 35
            || !code.StartsWith("BC-", StringComparison.Ordinal) || !code.Skip(3).All(char.IsAsciiHexDigit))
            throw new InvalidDataException("Введите код активации из кабинета MelvaLiaStation.");
        await RecheckAsync();
        var hardware = await ReadHardwareAsync();
        // A cached read with no preferred identifier is retried once with fresh hardware.
        if (hardware.Preferred is null) hardware = await ReadHardwareAsync(refresh: true);
        // The hardware of an installed license comes first, so reactivation asks for the same
        // machine binding.
        var preferred = _license?.Hardware ?? hardware.Preferred
            ?? throw new InvalidDataException("Не удалось прочитать два аппаратных признака. Обратитесь в поддержку.");
        return new(1, code, preferred);
    }

    internal async Task ActivateAsync(string code)
    {
        // Both a kept URL and an accepted key are required, because the returned file must be
        // verified with that key.
        var endpoint = CanActivateOnline ? _activationUrl! : null;
        if (endpoint is null) throw new InvalidDataException("Онлайн-активация не настроена. Используйте файл лицензии или обратитесь в поддержку.");
        var request = await CreateRequestAsync(code);
        // One 15-second token covers the send, the headers and the body.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        using var message = new HttpRequestMessage(HttpMethod.Post, endpoint)
        { Content = JsonContent.Create(request, options: LicenseProtocol.Json) };
        // Reading only headers first lets ReadBoundedAsync stop at 8 KB instead of buffering a
        // larger body.
        using var response = await _http.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        if (!response.IsSuccessStatusCode)
            throw new InvalidDataException(response.StatusCode switch
            {
                System.Net.HttpStatusCode.NotFound => "Код активации не найден. Проверьте код.",
                System.Net.HttpStatusCode.Conflict => "Этот код закреплён за другим компьютером.",
                System.Net.HttpStatusCode.TooManyRequests => "Слишком много запросов. Повторите через минуту.",
                _ => "Сервер не подтвердил активацию. Повторите позже или воспользуйтесь файлом.",
            });
        await using var stream = await response.Content.ReadAsStreamAsync(timeout.Token);
        var body = await ReadBoundedAsync(stream, timeout.Token);
        ActivationResult? result;
        try { result = JsonSerializer.Deserialize<ActivationResult>(body, LicenseProtocol.Json); }
        catch (JsonException) { throw new InvalidDataException("Сервер вернул некорректный ответ активации."); }
        if (result?.File is null) throw new InvalidDataException("Сервер не вернул файл лицензии.");
        // The returned file is turned back into bytes and passed through ImportAsync, so it gets
        // the same verification, hardware and downgrade checks as a file import.
        await ImportAsync(JsonSerializer.SerializeToUtf8Bytes(result.File, LicenseProtocol.Json));
    }

    internal async Task ImportAsync(byte[] bytes)
    {
        // Waiting for the initial load lets the downgrade check below compare against the
        // installed license.
        await InitializeAsync();
        var incoming = Verify(bytes);
        // The cached inventory is tried first; only on a mismatch is hardware re-read and compared
        // again.
        if ((await ReadHardwareAsync()).Matches(incoming.Hardware) is false
            && (await ReadHardwareAsync(true)).Matches(incoming.Hardware) is false)
            throw new InvalidDataException("Файл лицензии выдан для другого компьютера или аппаратные признаки недоступны.");
        // Allows five minutes of clock drift, as Status does; perpetual licenses skip this check.
        if (incoming.Perpetual is false && incoming.IssuedAt > Now().AddMinutes(5))
            throw new InvalidDataException("Дата выдачи в будущем. Проверьте часы компьютера.");
        await _write.WaitAsync();
        try
        {
            var current = _license;
            // Refused: a term license replacing a perpetual one, a license expiring earlier than
            // the current one, and the same LicenseId with a shorter Period unless it turns a term
            // license into a perpetual one.
            if (current != null && (
                    current.Perpetual && !incoming.Perpetual
                    || incoming.ExpiresAt < current.ExpiresAt
                    || current.LicenseId == incoming.LicenseId && incoming.Period < current.Period
                        && !(!current.Perpetual && incoming.Perpetual)))
                throw new InvalidDataException("На компьютере уже есть более новая лицензия.");
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // The full content is written to a unique file beside the target first, then moved
            // over the target.
            var temp = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // The finally removes the temporary file if the write or the move fails; after a
            // successful move the file is already gone, and File.Delete ignores a missing file.
            try
            {
                await File.WriteAllBytesAsync(temp, bytes);
                File.Move(temp, _path, true);
                // _license changes only after the move has succeeded.
                _license = incoming;
            }
            finally { File.Delete(temp); }
        }
        finally { _write.Release(); }
    }

    internal static async Task<byte[]> ReadBoundedAsync(Stream stream,
        CancellationToken cancellationToken = default)
    {
        // One byte over the limit reveals oversized input: ReadAtLeastAsync stops at 8193 bytes or
        // at end of stream, so a 9000-byte stream reads 8193 and throws, while a 500-byte stream
        // returns 500 bytes.
        var buffer = new byte[8193];
        var read = await stream.ReadAtLeastAsync(buffer, buffer.Length, false, cancellationToken);
        if (read > 8192) throw new InvalidDataException("Файл превышает 8 КБ.");
        return buffer[..read];
    }

    private static string? ReadConfig(string path)
    {
        // Null means the file is absent; an empty string means it exists but could not be read.
        try { return File.ReadAllText(path).Trim(); }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException) { return null; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return ""; }
    }

    private static bool IsTrustedKey(string? pem)
    {
        // Only the first PEM block is examined, and its label must be exactly PUBLIC KEY.
        if (pem is null || !PemEncoding.TryFind(pem, out var found)
            || !pem.AsSpan(found.Label.Start.Value, found.Label.End.Value - found.Label.Start.Value).SequenceEqual("PUBLIC KEY".AsSpan()))
            return false;
        try
        {
            // The key must import as ECDsa on the NIST P-256 curve; other curves, other algorithms
            // and malformed data return false.
            using var key = ECDsa.Create();
            key.ImportFromPem(pem);
            var ed = key.ExportParameters(false);
            return ed.Curve.Oid.Value == ECCurve.NamedCurves.nistP256.Oid.Value;
        }
        catch (Exception e) when (e is CryptographicException or ArgumentException) { return false; }
    }
}
