/*
 * Tests station licensing on Linux against a fake sysfs tree built in a temp folder. It checks
 * which hardware values form the identity, the licence states with and without a public key,
 * saving an activation request, and refusing bad licence files. Each StationLicense is built with
 * the licence path in that folder, an optional key, and a hardware reader pointed at the fake
 * tree.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MelvaLiaStation.Licensing;
using TelviRel.Services;
using TelviRel.ViewModels;
using TelviRel.Views;

namespace TelviRel.Tests;

public sealed class LicenseTests : IDisposable
{
    readonly string _folder = Directory.CreateTempSubdirectory("telvirel-license-").FullName;

    /// <summary>
    /// Reads the private constant DefaultWindowsKey from StationLicense by reflection, so the tests
    /// use the key that class carries.
    /// </summary>
    internal static string StationKey => (string)typeof(StationLicense)
        .GetField("DefaultWindowsKey", BindingFlags.NonPublic | BindingFlags.Static)!.GetRawConstantValue()!;

    /// <summary>A sysfs-like tree: a DMI uuid, placeholders, one onboard NIC and NICs to leave out.</summary>
    string Sysfs()
    {
        var sys = Path.Combine(_folder, "sys");
        // The tree is built on the first call and reused after that, so every reader in a test
        // sees the same hardware.
        if (Directory.Exists(sys)) return sys;
        var dmi = Path.Combine(sys, "class", "dmi", "id");
        TestArchive.Write(Path.Combine(dmi, "product_uuid"), "4c4c4544-0042-3510-8051-b4c04f4e3732\n");
        // Placeholder board and product serials that the identity has to skip.
        TestArchive.Write(Path.Combine(dmi, "board_serial"), "To Be Filled By O.E.M.\n");
        TestArchive.Write(Path.Combine(dmi, "product_serial"), "00000000\n");
        // eth0 sits on a PCI path with addr_assign_type 0. usb0 hangs under a USB path, wlan0 has
        // assign type 1, and eth1 is on a platform bus; only eth0 appears in the expected
        // identity.
        Nic(sys, "eth0", "pci0000:00/0000:00:1f.6", "00:1a:2b:3c:4d:5e", "0");
        Nic(sys, "usb0", "pci0000:00/0000:00:14.0/usb1/1-1/1-1:1.0", "00:11:22:33:44:55", "0");
        Nic(sys, "wlan0", "pci0000:00/0000:00:14.3", "00:aa:bb:cc:dd:ee", "1");
        Nic(sys, "eth1", "platform/soc/eth1", "02:aa:bb:cc:dd:ee", "0");
        return sys;
    }

    static void Nic(string sys, string name, string bus, string mac, string assign)
    {
        // Each NIC gets type, address and addr_assign_type files plus a device symlink to its bus
        // folder, following the sysfs layout of class/net entries.
        var target = Path.Combine(sys, "devices", bus);
        Directory.CreateDirectory(target);
        var entry = Path.Combine(sys, "class", "net", name);
        TestArchive.Write(Path.Combine(entry, "type"), "1\n");
        TestArchive.Write(Path.Combine(entry, "address"), mac + "\n");
        TestArchive.Write(Path.Combine(entry, "addr_assign_type"), assign + "\n");
        Directory.CreateSymbolicLink(Path.Combine(entry, "device"), target);
    }

    /// <summary>
    /// Every licence in a test shares one file path, reads hardware from the fake tree and uses the
    /// system clock.
    /// </summary>
    StationLicense License(string? key) => new(Path.Combine(_folder, "station.bclicense"), key, null,
        () => HardwareInventory.ReadLinux(Sysfs()), TimeProvider.System);

    [Fact]
    public void HardwareIdentityLeavesOutPlaceholdersUsbAndRandomMacs()
    {
        var inventory = HardwareInventory.ReadLinux(Sysfs());
        var expected = new HardwareInventory([("dmi-uuid", "4c4c4544-0042-3510-8051-b4c04f4e3732"), ("lan", "00:1a:2b:3c:4d:5e")]);

        // Only the DMI uuid and eth0's MAC are expected; the placeholders and the other three NICs
        // are left out.
        Assert.Equal(expected.Preferred, inventory.Preferred);
        Assert.True(inventory.Matches(inventory.Preferred));
        var usb = new HardwareInventory([("lan", "00:11:22:33:44:55"), ("lan", "00:aa:bb:cc:dd:ee")]).Preferred!;
        Assert.False(inventory.Matches(usb));
        // Even with Platform copied over, an identity made of other MACs does not match, so
        // matching checks more than Platform.
        Assert.False(inventory.Matches(usb with { Platform = inventory.Preferred!.Platform }));
    }

    [Fact]
    public async Task WithoutPublicKeyLicenceIsUnconfiguredAndOnlineActivationRefused()
    {
        // With no key the licence is Unconfigured, and activating by code ends with the
        // not-configured message while backup stays disallowed.
        var license = License(null);
        await license.InitializeAsync();
        Assert.Equal(LicenseState.Unconfigured, license.Status.State);

        var model = new StationLicenseViewModel(license) { Code = "BC-0123456789ABCDEF0123456789ABCDEF" };
        await model.ActivateCommand.ExecuteAsync(null);

        Assert.StartsWith("Онлайн-активация не настроена", model.Message);
        Assert.False(model.AllowsBackup);
        Assert.True(model.NeedsActivation);
    }

    [Fact]
    public async Task MissingLicenceSavesActivationRequestOnceUnderAName()
    {
        var license = License(StationKey);
        await license.InitializeAsync();
        Assert.Equal(LicenseState.Missing, license.Status.State);
        var model = new StationLicenseViewModel(license);
        var request = Path.Combine(_folder, "activation-request.bcstation");
        // The picker callback opens a new request file at a fixed path, so a second save hits an
        // existing file.
        Func<Task<Stream?>> choose = () => Task.FromResult<Stream?>(LicenseFilePicker.OpenNewRequest(request));

        // The code is entered with spaces and in lower case, and the saved request holds it
        // trimmed and in upper case.
        model.Code = " bc-0123456789abcdef0123456789abcdef ";
        await model.SaveRequestAsync(choose);

        Assert.StartsWith("Запрос сохранён", model.Message);
        var saved = JsonSerializer.Deserialize<ActivationRequest>(File.ReadAllBytes(request), LicenseProtocol.Json)!;
        Assert.Equal("BC-0123456789ABCDEF0123456789ABCDEF", saved.Code);
        Assert.Equal(HardwareInventory.ReadLinux(Sysfs()).Preferred, saved.Hardware);
        // The Platform value is 64 lowercase hex digits.
        Assert.Matches("^[0-9a-f]{64}$", saved.Hardware.Platform);

        model.Code = "BC-0123456789ABCDEF0123456789ABCDEF";
        // Saving again to the same path gives the already-exists message instead.
        await model.SaveRequestAsync(choose);
        Assert.Equal("Такой файл уже существует. Выберите новое имя.", model.Message);
    }

    [Fact]
    public async Task LicenceFileWithBadSignatureIsRefused()
    {
        var license = License(StationKey);
        var model = new StationLicenseViewModel(license);
        // The payload is bound to this machine's hardware and valid for a year, so only the random
        // 64-byte signature can cause the refusal.
        var payload = JsonSerializer.SerializeToUtf8Bytes(new LicensePayload("L-1", HardwareInventory.ReadLinux(Sysfs()).Preferred,
            DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddYears(1), false, 365), LicenseProtocol.Json);
        var file = JsonSerializer.SerializeToUtf8Bytes(new LicenseFile(Convert.ToBase64String(payload),
            Convert.ToBase64String(RandomNumberGenerator.GetBytes(64))), LicenseProtocol.Json);

        await model.ImportAsync(() => Task.FromResult<Stream?>(new MemoryStream(file)));
        Assert.Equal("Подпись файла лицензии не подтверждена.", model.Message);

        // Bytes that are not a licence file get the damaged-file message instead.
        await model.ImportAsync(() => Task.FromResult<Stream?>(new MemoryStream(Encoding.UTF8.GetBytes("не лицензия"))));
        Assert.Equal("Файл лицензии повреждён.", model.Message);

        Assert.False(model.AllowsBackup);
        // Neither import leaves a licence file behind.
        Assert.False(File.Exists(Path.Combine(_folder, "station.bclicense")));
    }

    public void Dispose() => Directory.Delete(_folder, true);
}
