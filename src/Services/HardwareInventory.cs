/*
 * Builds a hardware fingerprint for licence binding from board and firmware serials and the
 * permanent MAC addresses of built-in network cards. Each value is normalized, placeholders and
 * duplicates are dropped, and only a SHA-256 hex digest that includes its source is kept, in
 * discovery order. Read picks the Windows path, which parses "source|value" lines printed by a
 * PowerShell CIM script, or the Linux path, which reads sysfs files; any other OS gives an empty
 * inventory. Preferred offers the first two digests as a new binding, and Matches accepts a stored
 * binding only when both of its distinct digests are still present.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using MelvaLiaStation.Licensing;

namespace TelviRel.Services;

// Собирает серийные номера платы (DMI, device-tree, SoC) и MAC-адреса встроенных сетевых карт для привязки лицензии.
// Windows: через PowerShell/CIM, Linux: чтение sysfs без запуска программ.
// Сами номера не хранятся, только SHA-256 от нормализованных значений; привязка требует двух разных совпавших отпечатков.
internal sealed class HardwareInventory {
    /// <summary>
    /// Order matters: Windows lists uuid, board, system and chassis before lan, and Linux adds its
    /// serials before the sorted MACs.
    /// </summary>
    private readonly string[] _digests;

    internal HardwareInventory(IEnumerable<(string source, string? value)> candidates) {
        // Duplicates are detected on the normalized value alone, so a serial reported as both
        // board and system serial yields one digest, under the first source.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var digests = new List<string>();
        foreach (var (source, value) in candidates) {
            var normalized = Normalize(source, value);
            if (normalized == null || !seen.Add(normalized)) continue;
            // The source name and the fixed prefix are hashed in, so one value under two sources
            // gives different digests, and changing the prefix breaks every stored binding.
            var bytes = Encoding.UTF8.GetBytes("melvalia-station:hardware:1:" + source + ":" + normalized);
            digests.Add(Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant());
        }
        _digests = digests.ToArray();
    }

    /// <summary>
    /// Returns null when fewer than two identifiers survive, so such a machine cannot be bound.
    /// </summary>
    internal Hardware? Preferred => _digests.Length < 2 ? null : new Hardware(_digests[0], _digests[1]);

    /// <summary>
    /// Matching ignores position, so a binding still holds if other identifiers appear, disappear
    /// or reorder, as long as both stored digests remain.
    /// </summary>
    internal bool Matches(Hardware? binding) => binding is { Platform: not null and var platform, Secondary: not null and var secondary }
        && platform != secondary
        && _digests.Contains(platform, StringComparer.Ordinal)
        && _digests.Contains(secondary, StringComparer.Ordinal);

    internal static HardwareInventory Read() {
        if (OperatingSystem.IsWindows()) return ReadWindows();
        // The sysfs root is a parameter, so any directory laid out like /sys can be read.
        if (OperatingSystem.IsLinux()) return ReadLinux(Path.DirectorySeparatorChar + "sys");
        return new HardwareInventory([]);
    }

    internal static HardwareInventory ReadLinux(string sys) {
        var dmi = Path.Combine(sys, "class", "dmi", "id");
        var candidates = new List<(string source, string? value)> {
            ("dmi-uuid", ReadValue(Path.Combine(dmi, "product_uuid"))),
            ("dmi-board", ReadValue(Path.Combine(dmi, "board_serial"))),
            ("dmi-system", ReadValue(Path.Combine(dmi, "product_serial"))),
            ("dmi-chassis", ReadValue(Path.Combine(dmi, "chassis_serial"))),
            ("dt-serial", ReadValue(Path.Combine(sys, "firmware", "devicetree", "base", "serial-number"))),
            ("soc-serial", ReadValue(Path.Combine(sys, "bus", "soc", "devices", "soc0", "serial_number")) ?? ReadValue(Path.Combine(sys, "devices", "soc0", "serial_number")))
        };

        var networkRoot = Path.Combine(sys, "class", "net");
        // If enumeration fails partway, MACs already collected are discarded, because AddRange
        // runs only after the loop; the serials stay.
        try {
            var macs = new List<string>();
            foreach (var entry in Directory.EnumerateDirectories(networkRoot)) {
                var device = Path.Combine(entry, "device");
                // The device link is resolved to its final target, whose path shows the bus the
                // card sits on.
                if (!Directory.Exists(device) || Directory.ResolveLinkTarget(device, returnFinalTarget: true)?.FullName is not { } target || !IsInternalLinuxNetwork(target)) continue;
                // Type 1 is the Ethernet hardware type, so other link types are skipped.
                if (ReadValue(Path.Combine(entry, "type")) != "1") continue;
                // Only addr_assign_type 0, a permanent address, is used; random or set addresses
                // are ignored.
                var mac = ReadValue(Path.Combine(entry, "addr_assign_type")) == "0" ? ReadValue(Path.Combine(entry, "address")) : null;
                var normalized = Normalize("lan", mac);
                if (normalized != null) macs.Add(normalized);
            }
            // Ordinal sorting keeps digest order independent of directory enumeration order.
            candidates.AddRange(macs.Distinct().Order(StringComparer.Ordinal).Select(mac => ("lan", (string?)mac)));
        } catch (IOException) {
        } catch (UnauthorizedAccessException) {
        }
        return new HardwareInventory(candidates);
    }

    // Устройство на шине PCI или platform, не USB и не виртуальное.
    private static bool IsInternalLinuxNetwork(string path) => path.Split(Path.DirectorySeparatorChar).Any(part => part.StartsWith("usb", StringComparison.Ordinal) || part == "virtual")
        ? false
        : path.Split(Path.DirectorySeparatorChar).Any(part => part == "platform" || part.StartsWith("pci", StringComparison.Ordinal));

    private static HardwareInventory ReadWindows() {
        // The executable is taken from the system folder by full path rather than found through
        // PATH.
        var start = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe")) {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };
        var command = """
            $ErrorActionPreference = 'SilentlyContinue'
            $system = Get-CimInstance Win32_ComputerSystemProduct
            $board = Get-CimInstance Win32_BaseBoard | Select-Object -First 1
            $chassis = Get-CimInstance Win32_SystemEnclosure | Select-Object -First 1
            [Console]::WriteLine('dmi-uuid|' + $system.UUID)
            [Console]::WriteLine('dmi-board|' + $board.SerialNumber)
            [Console]::WriteLine('dmi-system|' + $system.IdentifyingNumber)
            [Console]::WriteLine('dmi-chassis|' + $chassis.SerialNumber)
            Get-NetAdapter -Physical | Where-Object { $_.HardwareInterface -and -not $_.Virtual -and $_.PnPDeviceID -like 'PCI\*' } |
              Sort-Object PermanentAddress | ForEach-Object { [Console]::WriteLine('lan|' + $_.PermanentAddress) }
            """;
        // The script is sent as Base64 of UTF-16LE text, so it needs no quoting on the command
        // line.
        foreach (var argument in new[] { "-NoLogo", "-NoProfile", "-NonInteractive", "-EncodedCommand", Convert.ToBase64String(Encoding.Unicode.GetBytes(command)) }) start.ArgumentList.Add(argument);
        try {
            using var process = Process.Start(start);
            if (process == null) return new HardwareInventory([]);
            // Both streams are drained before waiting, so a full output pipe cannot stall the
            // child until the timeout.
            var standardOutput = process.StandardOutput.ReadToEndAsync();
            var standardError = process.StandardError.ReadToEndAsync();
            // After 5 seconds the whole process tree is killed and the inventory is empty.
            if (!process.WaitForExit(5000)) {
                process.Kill(entireProcessTree: true);
                return new HardwareInventory([]);
            }
            // Buffered output gets one more second to arrive.
            if (!Task.WaitAll(new Task[] { standardOutput, standardError }, 1000)) return new HardwareInventory([]);
            // Each line is split at the first '|'; a trailing '\r' or an empty value is handled
            // later by Normalize.
            return new HardwareInventory(standardOutput.Result.Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Split('|', 2)).Where(parts => parts.Length == 2)
                .Select(parts => (parts[0], (string?)parts[1])));
        } catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException or IOException or AggregateException { InnerException: IOException }) {
            return new HardwareInventory([]);
        }
    }

    private static string? ReadValue(string path) {
        // File-not-found errors derive from IOException, so a missing attribute reads as null;
        // trimming also removes NUL terminators.
        try { return File.ReadAllText(path).Trim('\0', '\r', '\n', ' ', '\t'); } catch (IOException) { return null; } catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Compared after normalization, so "To Be Filled By O.E.M." matches TOBEFILLEDBYOEM.
    /// </summary>
    private static readonly HashSet<string> Placeholders = new(StringComparer.Ordinal) {
        "TOBEFILLEDBYOEM", "DEFAULTSTRING", "SYSTEMSERIALNUMBER", "BASEBOARDSERIALNUMBER",
        "CHASSISSERIALNUMBER", "NOTSPECIFIED", "NOTAPPLICABLE", "UNKNOWN", "UNDEFINED", "INVALID", "NONE", "NA", "OEM", "123456789", "0123456789", "1234567890", "01234567"
    };

    private static string? Normalize(string source, string? value) {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // For example "00:1a:2B:3c:4D:5e" becomes "001A2B3C4D5E".
        var normalized = new string(value.ToUpperInvariant().Where(char.IsAsciiLetterOrDigit).ToArray());
        // Rejects lengths outside 4 to 128 and single repeated characters, such as "FFFFFFFFFFFF".
        if (normalized.Length is < 4 or > 128 || Placeholders.Contains(normalized) || normalized.All(character => character == normalized[0])) return null;
        if (source == "lan") {
            // MAC из 12 шестнадцатеричных цифр; групповые и локально назначенные адреса отбрасываются.
                    if (normalized.Length != 12 || !normalized.All(char.IsAsciiHexDigit)) {
                        return null;
                    }
                    // Bit 0 of the first octet marks multicast and bit 1 local assignment: "02..."
                    // gives 2 & 3 = 2 and is rejected, while "00..." passes.
                    return (Convert.ToByte(normalized[..2], 16) & 3) == 0 ? normalized : null;
                }
        return normalized;
    }
}
