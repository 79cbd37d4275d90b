namespace TelviRel.ViewModels;

/// <summary>
/// One picker entry: a department and its complete path, so that two same-named
/// departments under different parents remain distinguishable.
/// </summary>
public sealed class DepartmentRow {
	public required long Id { get; init; }
	public required string Path { get; init; }
	/// <summary>
	/// Pickers that display items through ToString show the full path.
	/// </summary>
	public override string ToString() => Path;
}
