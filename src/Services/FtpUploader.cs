using System.Net.Sockets;
using System.Text.Json;

namespace TelviRel.Services;

/// <summary>Элемент очереди отправки: Id записи, путь к файлу и число
/// неудачных попыток.</summary>
public sealed record FtpItem(long Id, string Path, int Attempts);

/// <summary>Результат попытки отправки: Ok — успех, Message — пояснение
/// для журнала.</summary>
public sealed record FtpResult(bool Ok, string Message);
