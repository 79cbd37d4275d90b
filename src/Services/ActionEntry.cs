namespace TelviRel.Services;

/// <summary>Запись журнала действий: номер, время, вид и текст сообщения.</summary>
public sealed record ActionEntry(long Id, DateTime At, string Kind, string Message);
