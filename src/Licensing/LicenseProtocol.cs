using System.Text.Json;

namespace MelvaLiaStation.Licensing;

/// <summary>Два SHA-256-отпечатка оборудования, к которым привязана лицензия.</summary>
public sealed record Hardware(string? Platform, string? Secondary);

/// <summary>Подписанное содержимое файла лицензии. Period — срок в днях.</summary>
public sealed record LicensePayload(string LicenseId, Hardware? Hardware, DateTimeOffset IssuedAt,
    DateTimeOffset ExpiresAt, bool Perpetual, int Period);

/// <summary>Файл лицензии: Payload — base64 JSON содержимого, Signature — base64 подписи ECDSA P-256
/// (SHA-256) над этими байтами.</summary>
public sealed record LicenseFile(string Payload, string Signature);

public enum LicenseState { Checking, Loading = Checking, Active, Expired, Unconfigured, Missing, Invalid, WrongHardware, WrongClock }

public sealed record LicenseStatus(LicenseState State, DateTimeOffset? ExpiresAt = null)
{
    public bool Active => State == LicenseState.Active;
}

/// <summary>Запрос активации (файл .bcstation или тело онлайн-запроса).</summary>
public sealed record ActivationRequest(int Version, string Code, Hardware Hardware);

/// <summary>Ответ сервера активации: выданный файл лицензии.</summary>
public sealed record ActivationResult(LicenseFile? File);

public static class LicenseProtocol
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}
