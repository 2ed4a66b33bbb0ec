using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using SolnoRo.Core.Xray;
using SolnoRo.WinUI.Pages;

namespace SolnoRo.WinUI.Services;

/// <summary>Country picker styled like the native WinUI selection surface: a themed ContentDialog with
/// a list of region rows — flag, plain country name, a check mark on the current one. <c>firstRun</c> shows
/// a selection list (with "Full VPN") confirmed by a button instead of click-to-choose.</summary>
public static class RegionPicker
{
    private const string FullTag = "full";

    /// <summary>One picker at a time; the try/finally below releases it whatever happens.</summary>
    private static bool _open;

    public static async Task<(bool Shown, DirectRegion? Region)> ShowAsync(
        XamlRoot root, DirectRegion? selected, bool firstRun)
    {
        if (_open) return (false, null);
        _open = true;
        try
        {
        DirectRegion? picked = null;

        var res = Application.Current.Resources;
        var list = new ListView
        {
            SelectionMode = firstRun ? ListViewSelectionMode.Single : ListViewSelectionMode.None,
            IsItemClickEnabled = !firstRun,
            MaxHeight = 420,
            MinWidth = 360,
        };

        foreach (var region in DirectRegion.All)
        {
            list.Items.Add(Row(region, L.RegionName(region), region.Code,
                isCurrent: !firstRun && region == selected, res));
        }
        if (firstRun)
        {
            list.Items.Add(Row(FullTag, L.RoutingFullRow, null, isCurrent: false, res));
            var index = selected == null ? -1 : DirectRegion.All.ToList().IndexOf(selected);
            list.SelectedIndex = index >= 0 ? index : list.Items.Count - 1; // default to "Full VPN"
        }

        var description = new TextBlock
        {
            Text = L.RoutingPickerDescription,
            Style = (Style)res["Muted"],
            Margin = new Thickness(0, 0, 0, 8),
        };

        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = L.RoutingPickerTitle,
            Content = new StackPanel { Spacing = 4, Children = { description, list } },
        };
        if (firstRun)
        {
            dialog.PrimaryButtonText = L.RoutingPickerContinue;
            dialog.DefaultButton = ContentDialogButton.Primary;
        }
        else
        {
            dialog.CloseButtonText = L.RoutingPickerClose;
        }

        // ItemClick fires for mouse/keyboard (SelectionMode None); the primary button reads the current
        // selection. Both set `picked`.
        list.ItemClick += (_, e) =>
        {
            picked = (e.ClickedItem as FrameworkElement)?.Tag as DirectRegion;
            dialog.Hide();
        };
        dialog.PrimaryButtonClick += (_, _) =>
            picked = (list.SelectedItem as FrameworkElement)?.Tag as DirectRegion;

        // ContentDialog.ShowAsync throws when another content dialog is already open; the picker then
        // reports that it was not shown.
        try { await Dialogs.ShowAsync(dialog); }
        catch (Exception)
        {
            return (false, null);
        }
        return (true, picked);
        }
        finally { _open = false; }
    }

    /// <summary>Region row: a fixed 28px slot (flag or a plain shield for "Full VPN") contributes the same
    /// width to every row, so the country names share one left edge — no ragged starts from mixed
    /// emoji/text glyph widths. The current row gets a check mark.</summary>
    private static FrameworkElement Row(object tag, string title, string? flagCode, bool isCurrent, ResourceDictionary res)
    {
        var row = new Grid { ColumnSpacing = 14, Padding = new Thickness(2, 8, 2, 8), Tag = tag };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // A fixed 28px chip: the region flag, or a plain shield for "Full VPN" (a fixed-width glyph
        // instead of an emoji, so the title column lines up).
        var slot = new Border
        {
            Width = 28,
            Height = 28,
            CornerRadius = new CornerRadius(14),
            Background = (Microsoft.UI.Xaml.Media.SolidColorBrush)res["OrrisCardHoverBrush"],
            Child = flagCode is null
                ? new FontIcon { Glyph = "\uE72E", FontSize = 13 }
                : new Image { Source = Format.Flag(flagCode), Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill },
        };
        row.Children.Add(slot);

        var name = new TextBlock
        {
            Text = title,
            Style = (Style)res["Body"],
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(name, 1);
        row.Children.Add(name);

        if (isCurrent)
        {
            var check = new FontIcon
            {
                Glyph = "\uE73E",
                FontSize = 14,
                Foreground = (Microsoft.UI.Xaml.Media.SolidColorBrush)res["OrrisGreenBrush"],
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(check, 2);
            row.Children.Add(check);
        }

        AutomationProperties.SetName(row, title);
        return row;
    }
}
