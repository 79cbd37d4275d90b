namespace TelviRel.Services;

/// <summary>Камеру вынули во время работы с ней: копирование обрывается целиком.</summary>
public sealed class DeviceLostException(IOException? inner)
    : IOException("Камера отключена во время копирования", inner)
{
    /// <summary>Ошибка чтения, которую даёт пропавшее устройство, а не отдельный сбойный файл.</summary>
    public static bool IsRemoval(IOException error) => OperatingSystem.IsWindows()
        // ERROR_NOT_READY, ERROR_DEV_NOT_EXIST, ERROR_NO_MEDIA_IN_DRIVE, ERROR_DEVICE_NOT_CONNECTED.
        ? (error.HResult & 0xFFFF) is 21 or 55 or 1112 or 1167
        // EIO, ENXIO, ENODEV, ENOMEDIUM.
        : error.HResult is 5 or 6 or 19 or 123;
}
