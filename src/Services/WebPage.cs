using System;
using System.IO;
using System.Text;
using Avalonia.Platform;

namespace TelviRel.Services;

/// <summary>
/// Serves the embedded web panel (HTML/CSS/JS) and fonts from the binary's own
/// resources.
/// </summary>
public static class WebPage
{
    /// <summary>
    /// Every access re-reads the resource.
    /// </summary>
    public static string Html => Text("index.html");
    public static string Css => Text("app.css");

    /// <summary>One JS file out of Assets/web/js, or null if absent.</summary>
    public static string? Script(string name)
    {
        // Rejecting '/' and '\' keeps the name inside the js folder. The suffix check is
        // case-sensitive, unlike Font's.
        if (!name.EndsWith(".js", StringComparison.Ordinal) || name.IndexOfAny(['/', '\\']) >= 0)
            return null;
        var bytes = Read("avares://TelviRel/Assets/web/js/" + name);
        return bytes is null ? null : Encoding.UTF8.GetString(bytes);
    }

    /// <summary>Raw bytes of one bundled .ttf, or null.</summary>
    public static byte[]? Font(string name)
    {
        if (!name.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase) || name.IndexOfAny(['/', '\\']) >= 0)
            return null;
        return Read("avares://TelviRel/Assets/Fonts/" + name);
    }

    private static string Text(string name)
    {
        var bytes = Read("avares://TelviRel/Assets/web/" + name);
        // A missing page gives an empty string, never null.
        return bytes is null ? "" : Encoding.UTF8.GetString(bytes);
    }

    private static byte[]? Read(string uri)
    {
        // Any failure, such as a missing asset or a malformed URI, returns null instead of
        // throwing.
        try
        {
            using var stream = AssetLoader.Open(new Uri(uri));
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            return ms.ToArray();
        }
        catch (Exception) { return null; }
    }
}
