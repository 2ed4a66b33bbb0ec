using System.Runtime.InteropServices;
using Microsoft.Win32;
using SolnoRo.Core.Platform;

namespace SolnoRo.WinUI.Platform;

/// <summary>
/// Системный прокси Windows (WinINet, HKCU). Прокси пользователя, бывший до нашего, сохраняется в
/// настройках, чтобы <see cref="Restore"/> вернул его и после сбоя приложения.
/// </summary>
public sealed class WinInetProxy(AppSettings settings) : ISystemProxy
{
    private const string Key = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
    private const string Bypass = "localhost;127.*;10.*;172.16.*;192.168.*;<local>";
    private const int INTERNET_OPTION_SETTINGS_CHANGED = 39;
    private const int INTERNET_OPTION_REFRESH = 37;

    public void Enable(string host, int httpPort, int socksPort)
    {
        using var key = Registry.CurrentUser.CreateSubKey(Key);
        if (!IsOurProxyActive())
        {
            settings.PreviousProxy = new SavedProxy((key.GetValue("ProxyEnable") as int? ?? 0) == 1,
                key.GetValue("ProxyServer") as string, key.GetValue("ProxyOverride") as string);
            settings.Save();
        }
        key.SetValue("ProxyServer", $"http={host}:{httpPort};https={host}:{httpPort};socks={host}:{socksPort}");
        key.SetValue("ProxyOverride", Bypass);
        key.SetValue("ProxyEnable", 1, RegistryValueKind.DWord);
        Refresh();
    }

    public void Restore()
    {
        var previous = settings.PreviousProxy;
        if (previous is null && !IsOurProxyActive()) return;
        using (var key = Registry.CurrentUser.CreateSubKey(Key))
        {
            key.SetValue("ProxyEnable", previous?.Enabled == true ? 1 : 0, RegistryValueKind.DWord);
            Put(key, "ProxyServer", previous?.Server);
            Put(key, "ProxyOverride", previous?.Override);
        }
        settings.PreviousProxy = null;
        settings.Save();
        Refresh();
    }

    public bool IsOurProxyActive()
    {
        using var key = Registry.CurrentUser.OpenSubKey(Key);
        return key?.GetValue("ProxyEnable") as int? == 1
            && key.GetValue("ProxyServer") is string server && server.StartsWith("http=127.0.0.1:", StringComparison.Ordinal);
    }

    private static void Put(RegistryKey key, string name, string? value)
    {
        if (value is null) key.DeleteValue(name, throwOnMissingValue: false);
        else key.SetValue(name, value);
    }

    private static void Refresh()
    {
        InternetSetOption(0, INTERNET_OPTION_SETTINGS_CHANGED, 0, 0);
        InternetSetOption(0, INTERNET_OPTION_REFRESH, 0, 0);
    }

    [DllImport("wininet.dll", SetLastError = true)]
    private static extern bool InternetSetOption(nint hInternet, int option, nint buffer, int length);
}
