namespace TelviRel.Services;

/// <summary>
/// Snapshot of one docking bay.
/// </summary>
public sealed record BaySnapshot(int Slot, string State, string Camera,
    string Employee, string Department, string Files, int Percent);
