using Microsoft.UI.Xaml.Controls;
using SolnoRo.Core.Xray;
using SolnoRo.WinUI.Services;

namespace SolnoRo.WinUI.Pages;

/// <summary>Оболочка после входа: навигация между главной, локациями, аккаунтом и настройками.</summary>
public sealed partial class ShellPage : Page
{
    private static readonly Dictionary<string, Type> PageTypes = new()
    {
        ["home"] = typeof(HomePage),
        ["locations"] = typeof(LocationsPage),
        ["account"] = typeof(AccountPage),
        ["settings"] = typeof(SettingsPage),
    };

    public static ShellPage? Current { get; private set; }

    public ShellPage()
    {
        InitializeComponent();
        Current = this;
        Loaded += async (_, _) =>
        {
            Navigate("home");
            await AskRoutingAsync();
        };
    }

    /// <summary>Первый запуск: один раз спросить, какие сайты открывать напрямую.</summary>
    private async Task AskRoutingAsync()
    {
        var state = App.Current.State;
        if (state.RoutingAsked) return;
        var (shown, region) = await RegionPicker.ShowAsync(XamlRoot, state.SavedRegion, firstRun: true);
        if (!shown) return;
        await state.SetRoutingAsync(region is null ? RoutingMode.FullVpn : RoutingMode.RegionalDirect, region);
        state.MarkRoutingAsked();
    }

    /// <summary>Открыть страницу по тегу: "home", "locations", "account", "settings".</summary>
    public void Navigate(string tag)
    {
        Nav.SelectedItem = Nav.MenuItems.OfType<NavigationViewItem>().FirstOrDefault(i => (string)i.Tag == tag);
    }

    private void OnNavSelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
    {
        if (args.SelectedItem is NavigationViewItem { Tag: string tag } && PageTypes.TryGetValue(tag, out var page)
            && ContentFrame.CurrentSourcePageType != page)
            ContentFrame.Navigate(page);
    }
}
