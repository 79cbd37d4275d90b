using System.Diagnostics;

namespace TelviRel.Services;

/// <summary>Обновление станции выполняет отдельная служба; здесь её только просят запуститься.</summary>
public static class Updater
{
    public const string ServiceName = "telvirel-update";

    /// <summary>
    /// Просит менеджер служб ОС запустить службу обновления и возвращает его ответ. С
    /// <paramref name="wait"/> ответ приходит после запуска службы, иначе сразу после постановки.
    /// </summary>
    public static string StartService(bool wait)
    {
        var start = OperatingSystem.IsWindows()
            ? new ProcessStartInfo("sc.exe") { ArgumentList = { "start", ServiceName } }
            : new ProcessStartInfo("systemctl") { ArgumentList = { "start", ServiceName + ".service" } };
        if (!wait && !OperatingSystem.IsWindows()) start.ArgumentList.Insert(1, "--no-block");
        start.UseShellExecute = false;
        start.RedirectStandardOutput = true;
        start.RedirectStandardError = true;
        try
        {
            using var process = Process.Start(start)!;
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(60_000))
            {
                process.Kill(true);
                return "менеджер служб не ответил за минуту";
            }
            var answer = (output.Result + " " + error.Result).Trim();
            return process.ExitCode == 0
                ? "служба обновления запущена" + (answer.Length > 0 ? ": " + answer : "")
                : $"служба обновления не запущена (код {process.ExitCode}): {answer}";
        }
        catch (System.ComponentModel.Win32Exception e)
        {
            return "менеджер служб недоступен: " + e.Message;
        }
    }
}
