/*
 * Plays the station's alarm and spoken prompts by starting external programs located through
 * MediaTools. When no player is found, the alarm falls back to the console beep. Alarm builds its
 * tone in memory and writes it to a temporary WAV on each call. Start launches a program without
 * waiting for it and reports a launch failure through StationLog.Once under the key "sound".
 */
using System.Diagnostics;

namespace TelviRel.Services;

/// <summary>Звуки станции: сигнал сбоя и голосовые подсказки (espeak-ng, где он установлен).</summary>
public static class StationSound
{
    /// <summary>Три коротких гудка: через aplay, где он есть, иначе системным сигналом.</summary>
    public static void Alarm()
    {
        if (MediaTools.FindProgram("aplay") is { } aplay)
        {
            var tone = Path.Combine(Path.GetTempPath(), "telvirel-alarm.wav");
            File.WriteAllBytes(tone, Beeps());
            Start(aplay, "-q", tone);
        }
        else if (OperatingSystem.IsWindows())
            for (var i = 0; i < 3; i++) Console.Beep(1000, 250);
        else Console.Write('\a');
    }

    /// <summary>Произносит текст по-русски, если установлен espeak-ng.</summary>
    public static void Say(string text)
    {
        if (MediaTools.FindProgram("espeak-ng") is { } espeak) Start(espeak, "-v", "ru", text);
    }

    private static void Start(string program, params string[] arguments)
    {
        var start = new ProcessStartInfo(program) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        // The Process object is disposed right after start without waiting, so playback runs on
        // its own and the caller returns at once.
        try { Process.Start(start)?.Dispose(); }
        catch (System.ComponentModel.Win32Exception e) { StationLog.Once("sound", "Звук недоступен: " + e.Message); }
    }

    /// <summary>WAV, 8 кГц, 8 бит: три гудка по 0,2 с с паузами.</summary>
    private static byte[] Beeps()
    {
        const int rate = 8000;
        var samples = new byte[rate * 6 / 5];
        for (var i = 0; i < samples.Length; i++)
            samples[i] = (byte)(i % (rate * 2 / 5) < rate / 5 && i / 4 % 2 == 0 ? 200 : 128);
        using var wav = new MemoryStream();
        using var writer = new BinaryWriter(wav);
        // Writes the 44-byte header. The RIFF size is 36 plus the data length. Then comes a
        // 16-byte fmt chunk: PCM, one channel, 8000 Hz, 8000 bytes/s, block align 1, 8 bits.
        writer.Write("RIFF"u8); writer.Write(36 + samples.Length); writer.Write("WAVEfmt "u8);
        writer.Write(16); writer.Write((short)1); writer.Write((short)1); writer.Write(rate); writer.Write(rate);
        writer.Write((short)1); writer.Write((short)8); writer.Write("data"u8); writer.Write(samples.Length); writer.Write(samples);
        writer.Flush();
        return wav.ToArray();
    }
}
