using System.Threading.Channels;

namespace TelviRel.Services;

public enum StationAction { Restart }

/// <summary>Команды станции из веб-панели: запрос ждёт, пока его заберёт и выполнит приложение.</summary>
public static class StationCommands
{
    private static readonly Channel<StationAction> Pending = Channel.CreateUnbounded<StationAction>();

    /// <summary>Ставит команду через <paramref name="delaySeconds"/> секунд, чтобы ответ успел уйти.</summary>
    public static void Request(StationAction action, int delaySeconds) =>
        _ = Task.Delay(TimeSpan.FromSeconds(Math.Max(0, delaySeconds))).ContinueWith(_ => Pending.Writer.TryWrite(action));

    /// <summary>Следующая команда для приложения.</summary>
    public static ValueTask<StationAction> NextAsync(CancellationToken token) => Pending.Reader.ReadAsync(token);
}

/// <summary>Отметка «идёт копирование»: пока она стоит, обновление и сброс не начинаются.</summary>
public static class BusyMarker
{
    private static int _holders;

    public static bool Busy() => Volatile.Read(ref _holders) > 0;

    /// <summary>Ставит отметку до освобождения возвращённого объекта.</summary>
    public static IDisposable Hold()
    {
        Interlocked.Increment(ref _holders);
        return new Release();
    }

    private sealed class Release : IDisposable
    {
        private int _done;
        public void Dispose()
        {
            if (Interlocked.Exchange(ref _done, 1) == 0) Interlocked.Decrement(ref _holders);
        }
    }
}
