/*
 * Hosts the station's web panel with Kestrel in the same process. It serves the static page
 * assets, an admin login that hands out random bearer keys, and the API routes from WebApi. WebApi
 * receives this panel's key check, download-ticket check and ticket issuer as delegates. Keys and
 * tickets live in two concurrent dictionaries. Keys expire 8 hours after their last use, while a
 * ticket is removed on first use or, once expired, when another is issued. The bound port is kept
 * in a static field between StartAsync and StopAsync.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace TelviRel.Services;

/// <summary>
/// Веб-панель внутри процесса станции: страница, вход администратора и <see cref="WebApi"/>.
/// Выданные ключи живут только в памяти и пропадают с перезапуском.
/// </summary>
public sealed class WebPanel(string dbPath)
{
    private static readonly TimeSpan KeyLifetime = TimeSpan.FromHours(8);
    /// <summary>
    /// Static, so Port can read it without an instance. It is null while no panel is running.
    /// </summary>
    private static int? _boundPort;
    private readonly ConcurrentDictionary<string, DateTime> _keys = new();
    private readonly ConcurrentDictionary<string, DateTime> _tickets = new();
    private WebApplication? _app;

    /// <summary>Порт панели: пока она работает — фактически занятый, иначе из настроек.</summary>
    public static int Port(Settings settings) => _boundPort ?? settings.WebPort;

    /// <summary>Сколько выданных ключей ещё действует.</summary>
    public int KeysInUse => _keys.Count(k => DateTime.UtcNow - k.Value <= KeyLifetime);

    /// <summary>Запускает панель на всех адресах машины, с HTTPS на самоподписанном сертификате при WebSsl.</summary>
    public async Task StartAsync()
    {
        var settings = Settings.Load();
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        builder.Logging.ClearProviders();
        // Listens on every IPv4 address of the machine. With WebSsl set, a new self-signed
        // certificate is generated on each start.
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Any, settings.WebPort, listen =>
        {
            if (settings.WebSsl) listen.UseHttps(Certificate());
        }));
        var app = builder.Build();
        app.MapGet("/", () => Results.Content(WebPage.Html, "text/html; charset=utf-8"));
        app.MapGet("/app.css", () => Results.Content(WebPage.Css, "text/css; charset=utf-8"));
        app.MapGet("/js/{name}", (string name) =>
            WebPage.Script(name) is { } script ? Results.Content(script, "text/javascript; charset=utf-8") : Results.NotFound());
        app.MapGet("/fonts/{name}", (string name) =>
            WebPage.Font(name) is { } font ? Results.Bytes(font, "font/ttf") : Results.NotFound());
        app.MapPost("/login", (LoginBody body) => Login(body) is { } key ? Results.Json(new { key }) : Results.Unauthorized());
        WebApi.Map(app, Authorized, Ticketed, IssueTicket, dbPath);
        await app.StartAsync();
        _app = app;
        // The port is read back from the listening URL after start, so it reflects what Kestrel
        // actually bound.
        _boundPort = new Uri(app.Urls.First()).Port;
    }

    public async Task StopAsync()
    {
        if (_app is not { } app) return;
        // Both fields are cleared before awaiting shutdown, so a second call returns at once and
        // Port falls back to the setting.
        _app = null;
        _boundPort = null;
        await app.StopAsync();
        await app.DisposeAsync();
    }

    /// <summary>Ключ для учётной записи администратора с верным паролем, иначе null.</summary>
    private string? Login(LoginBody body)
    {
        if (!PasswordGate.Admits(Settings.Load(), body.Account ?? "", body.Password ?? "")) return null;
        // 24 random bytes give a 48-character hex key.
        var key = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        _keys[key] = DateTime.UtcNow;
        return key;
    }

    /// <summary>Запрос несёт «Authorization: Bearer ключ» с ключом, выданным этой панелью и не устаревшим.</summary>
    private bool Authorized(HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.Ordinal)) return false;
        var key = header["Bearer ".Length..].Trim();
        var now = DateTime.UtcNow;
        if (!_keys.TryGetValue(key, out var used) || now - used > KeyLifetime)
        {
            _keys.TryRemove(key, out _);
            return false;
        }
        // Each accepted request moves the timestamp forward, so a key expires 8 hours after its
        // last use rather than after login. An unknown or expired key is removed above.
        _keys[key] = now;
        return true;
    }

    /// <summary>Одноразовый пропуск на скачивание, годный минуту.</summary>
    private string IssueTicket()
    {
        // Expired tickets are purged only at the moment a new one is issued.
        foreach (var stale in _tickets.Where(t => t.Value < DateTime.UtcNow).Select(t => t.Key).ToList())
            _tickets.TryRemove(stale, out _);
        var ticket = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        _tickets[ticket] = DateTime.UtcNow.AddMinutes(1);
        return ticket;
    }

    /// <summary>
    /// TryRemove makes a ticket single-use: the first request that presents it takes it out, even
    /// when it has already expired.
    /// </summary>
    private bool Ticketed(HttpContext context) =>
        _tickets.TryRemove(context.Request.Query["ticket"].ToString(), out var until) && until >= DateTime.UtcNow;

    private static X509Certificate2 Certificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=" + Environment.MachineName, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        names.AddDnsName(Environment.MachineName);
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        // The certificate is valid from a day before now for five years. Its names cover
        // localhost, the machine name and the IPv4 loopback address.
        using var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(5));
        // Re-imported from PFX so that TLS can use the key on every platform.
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
    }

    public sealed record LoginBody(string? Account, string? Password);
}
