namespace TelviRel.Models;

/// <summary>Строка найденного в архиве: вид, имя файла, чей он, размер и пометки.</summary>
public sealed record ArchiveItem(string Code, string Title, string Path, string Size, string Status, string File);

/// <summary>Строка справочника: камера или сотрудник.</summary>
public sealed record DetailItem(string Name, string Description, string Value);

/// <summary>Строка журнала.</summary>
public sealed record MessageItem(string Description);
