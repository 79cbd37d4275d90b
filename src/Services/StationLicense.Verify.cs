/*
 * Checks a licence file in two layers. The outer JSON holds a base64 payload and a base64
 * signature. The signature is checked with the station's ECDSA public key over the decoded payload
 * bytes, and only after that are those same bytes parsed as the licence content.
 */
using System.Security.Cryptography;
using System.Text.Json;
using MelvaLiaStation.Licensing;

namespace TelviRel.Services;

internal sealed partial class StationLicense
{
    /// <summary>
    /// Проверяет подпись файла лицензии открытым ключом станции и возвращает его содержимое.
    /// Любой сбой — InvalidDataException с текстом для пользователя.
    /// </summary>
    private LicensePayload Verify(byte[] bytes)
    {
        if (string.IsNullOrWhiteSpace(_publicKey))
            throw new InvalidDataException("Открытый ключ MelvaLiaStation не настроен. Обратитесь в поддержку.");
        try
        {
            var file = JsonSerializer.Deserialize<LicenseFile>(bytes, LicenseProtocol.Json);
            // Both fields must be present. A file that parses to null or lacks either field is
            // reported as damaged.
            if (file is not { Payload: { } payloadText, Signature: { } signatureText })
                throw new InvalidDataException("Файл лицензии повреждён.");
            var payload = Convert.FromBase64String(payloadText);
            using var key = ECDsa.Create();
            key.ImportFromPem(_publicKey);
            if (!key.VerifyData(payload, Convert.FromBase64String(signatureText), HashAlgorithmName.SHA256))
                throw new InvalidDataException("Подпись файла лицензии не подтверждена.");
            return JsonSerializer.Deserialize<LicensePayload>(payload, LicenseProtocol.Json)
                ?? throw new InvalidDataException("Файл лицензии повреждён.");
        }
        catch (Exception e) when (e is JsonException or FormatException or CryptographicException or NotSupportedException)
        {
            // Parsing, base64, key-import and crypto failures all become the same user-facing
            // message. An InvalidDataException thrown inside the try does not match this filter
            // and passes through unchanged.
            throw new InvalidDataException("Файл лицензии повреждён.", e);
        }
    }
}
