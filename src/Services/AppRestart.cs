using System.Diagnostics;

namespace TelviRel.Services;

/// <summary>Перезапуск программы.</summary>
public static class AppRestart
{
    /// <summary>Перезапускает программу: запускает её процесс заново и завершает текущий.</summary>
    public static void Now()
    {
        // При запуске под systemd (задана INVOCATION_ID) завершаемся с кодом 3 — перезапуск выполняет служба.
        if (OperatingSystem.IsLinux() && Environment.GetEnvironmentVariable("INVOCATION_ID") is { Length: > 0 })
        {
            Environment.Exit(3);
        }

        var path = Environment.ProcessPath;
        // With no known path nothing is started and the program stays up.
        if (path is { Length: > 0 })
        {
            if (TryStart(new ProcessStartInfo(path) { UseShellExecute = false }))
            {
                // Exit only after the new instance has started. If starting fails, the failure is
                // logged and the current process keeps running.
                Environment.Exit(0);
                return;
            }
        }
        else
            StationLog.Write("Не удалось перезапустить программу: путь процесса неизвестен");
    }

    /// <summary>Старт процесса с обработкой ошибки (не найден, нет прав): записываем в журнал, без падения.</summary>
    internal static bool TryStart(ProcessStartInfo info)
    {
        try
        {
            // Disposing releases only this process's handle to the new instance, which keeps
            // running after the handle is closed.
            using var p = Process.Start(info);
            if (p is not null) return true;
            StationLog.Write($"Не удалось перезапустить программу {info.FileName}: процесс не создан");
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or IOException or UnauthorizedAccessException)
        {
            StationLog.Write($"Не удалось перезапустить программу {info.FileName}", e);
        }
        return false;
    }
}
