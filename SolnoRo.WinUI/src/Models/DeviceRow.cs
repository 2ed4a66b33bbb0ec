using Microsoft.UI.Xaml;
using SolnoRo.WinUI.Services;

namespace SolnoRo.WinUI.Models;

/// <summary>Строка списка устройств на странице аккаунта.</summary>
public sealed class DeviceRow
{
    public string Hwid { get; init; } = "";
    public string Title { get; init; } = "";
    public string Subtitle { get; init; } = "";
    public string Glyph { get; init; } = "";
    public bool IsCurrent { get; init; }

    /// <summary>Текущее устройство не отвязывается из самого себя.</summary>
    public string RemoveText => L.Remove;
    public Visibility RemoveVisibility => IsCurrent ? Visibility.Collapsed : Visibility.Visible;
}
