namespace TelviRel.Services;

/// <summary>
/// Snapshot of one docking bay.
/// </summary>
public sealed record BaySnapshot(int Slot, string State, string Camera,
    string Employee, string Department, string Files, int Percent);

/// <summary>Состояния окна сбора, которые показывает <see cref="BaySnapshot.State"/>.</summary>
public static class BayStates
{
    public const string Free = "свободно";
    public const string Copying = "копирование";
    public const string Done = "готово";
    /// <summary>Камера стоит, но копирование не начато: нет лицензии, пауза или нет места.</summary>
    public const string Waiting = "ожидает";
    public const string Failed = "ошибка";
    public const string Lost = "извлечена";
}
