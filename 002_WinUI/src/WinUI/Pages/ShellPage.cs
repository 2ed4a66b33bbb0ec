using Microsoft.UI.Xaml.Controls;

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
        Loaded += (_, _) => Navigate("home");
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
