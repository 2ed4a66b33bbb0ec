using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using SolnoRo.Core.Platform;

namespace SolnoRo.WinUI.Platform;

/// <summary>Данные этого ПК для сервера: постоянный HWID, версия Windows, модель.</summary>
public static class WindowsDevice
{
    public static DeviceIdentity Create(AppSettings settings)
    {
        if (Assembly.GetEntryAssembly()?.GetName().Version is { } v)
        {
            DeviceIdentity.AppVersion = $"{v.Major}.{v.Minor}.{v.Build}";
            DeviceIdentity.AppBuild = v.Revision.ToString();
        }

        // MachineGuid переживает переустановку приложения; без него — свой id в настройках.
        var machine = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string;
        if (string.IsNullOrEmpty(machine))
        {
            if (settings.DeviceId is null)
            {
                settings.DeviceId = Guid.NewGuid().ToString("N");
                settings.Save();
            }
            machine = settings.DeviceId;
        }
        var hwid = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("SolnoRo:" + machine)))[..32].ToLowerInvariant();

        const string bios = @"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS";
        var model = string.Join(" ", new[]
        {
            Registry.GetValue(bios, "SystemManufacturer", null) as string,
            Registry.GetValue(bios, "SystemProductName", null) as string,
        }.Where(s => !string.IsNullOrWhiteSpace(s))).Trim();

        return new DeviceIdentity(hwid, Environment.OSVersion.Version.ToString(), model.Length > 0 ? model : "PC");
    }
}
