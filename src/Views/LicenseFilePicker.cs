/*
 * Lets the user choose where to save an activation request and which license file to open,
 * returning a stream, or null on cancel or denied access. Saving goes through OpenNewRequest,
 * which needs a local .bcstation path and only creates new files.
 */
using Avalonia.Platform.Storage;

namespace TelviRel.Views;

static class LicenseFilePicker
{
    internal static async Task<Stream?> SaveRequestAsync(IStorageProvider storage, Func<bool>? accessAllowed = null)
    {
        var file = await storage.SaveFilePickerAsync(new()
        {
            Title = "Сохранить запрос активации",
            SuggestedFileName = "activation-request",
            DefaultExtension = "bcstation",
            FileTypeChoices = [new("Запрос активации MelvaLiaStation") { Patterns = ["*.bcstation"] }]
        });
        // The access check runs after the dialog closes; a null callback counts as allowed, so
        // only an explicit false cancels.
        if (file is null || accessAllowed?.Invoke() == false)
            return null;

        var path = file.TryGetLocalPath();
        if (path is null) throw new InvalidDataException("Выберите локальный каталог или подключённую флешку.");
        return OpenNewRequest(path);
    }

    internal static async Task<Stream?> OpenLicenseAsync(IStorageProvider storage, Func<bool>? accessAllowed = null)
    {
        var files = await storage.OpenFilePickerAsync(new()
        {
            Title = "Выберите файл лицензии MelvaLiaStation",
            AllowMultiple = false,
            FileTypeFilter = [new("Лицензия MelvaLiaStation") { Patterns = ["*.bclicense"] }]
        });
        // A missing callback again means allowed; an empty selection yields null.
        return (accessAllowed?.Invoke() ?? true) && files.FirstOrDefault() is { } file
            ? await file.OpenReadAsync()
            : null;
    }

    internal static Stream OpenNewRequest(string path)
    {
        // The check ignores case, so "req.BCSTATION" passes while "req.txt" throws.
        if (!string.Equals(Path.GetExtension(path), ".bcstation", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Сохраните запрос с расширением .bcstation.");
        var options = new FileStreamOptions
        {
            Mode = FileMode.CreateNew,
            Access = FileAccess.Write,
            Share = FileShare.None,
            Options = FileOptions.Asynchronous
        };
        // On Linux the new file gets owner-only read and write permissions.
        if (OperatingSystem.IsLinux())
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        try { return new FileStream(path, options); }
        catch (IOException) when (File.Exists(path)) { throw new InvalidDataException("Такой файл уже существует. Выберите новое имя."); }
    }
}
