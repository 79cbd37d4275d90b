/*
 * Defines service marker file names, an exact case-sensitive check for them, and small records for
 * operation results and mounted paths.
 */
namespace TelviRel.Services;

    public static class Markers {
        public const string CardId = ".melvalia_id";
        public const string LegacyId = ".bradaza_id";
        public const string Archive = ".melvalia_archive";
        public static bool IsService(string fileName) => fileName is CardId or LegacyId or Archive;
    }
public sealed record MediaResult(bool Ok, string Message);
public sealed record Mounted(string Path, bool Ours);
