namespace TelviRel.Services;

/// <summary>
/// Итог копирования камеры: скопировано файлов и байт, путь в архиве для каждого обработанного
/// исходного файла (в том числе уже лежавшего там) и число сбоев.
/// </summary>
public sealed record CopyResult(int Files, long Bytes, IReadOnlyDictionary<string, string> Archived, int Failed);
