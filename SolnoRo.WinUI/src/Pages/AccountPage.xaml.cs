/*
 * Shows the signed-in account's profile, subscription status, traffic usage and registered
 * devices, all read from the app-wide state. On load it first renders whatever that state already
 * holds, then fetches the profile and the device list in parallel, and each result redraws its own
 * part of the page. Removing a device re-fetches the list, and logging out asks for confirmation
 * before signing out.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SolnoRo.Core.Api;
using SolnoRo.Core.Subscription;
using SolnoRo.WinUI.Models;
using SolnoRo.WinUI.Services;

namespace SolnoRo.WinUI.Pages;

public sealed partial class AccountPage : Page
{
    private AppState State => App.Current.State;

    public AccountPage()
    {
        InitializeComponent();
        ColumnFit.Attach(PageScroll, PageColumn, 736);

        // Rendering before the awaits shows cached data at once, and the two loads run
        // concurrently because they update separate controls.
        Loaded += async (_, _) =>
        {
            Render();
            await Task.WhenAll(LoadProfile(), LoadDevices());
        };
    }

    private async Task LoadProfile()
    {
        var result = await State.Api.GetProfileAsync();
        // A failed profile call keeps the previous user, but the page is still re-rendered.
        if (result.Success && result.User != null) State.User = result.User;
        Render();
    }

    private void Render()
    {
        var u = State.User;
        UserName.Text = u?.DisplayName ?? "—";
        Avatar.DisplayName = u?.Email ?? u?.TelegramUsername ?? "";
        // The handle appears as a second line only when an email is also present; otherwise the
        // avatar already uses the handle.
        UserTelegram.Text = string.IsNullOrEmpty(u?.TelegramUsername) ||
                            string.IsNullOrEmpty(u?.Email)
            ? ""
            : "@" + u!.TelegramUsername;

        // Usage expiry takes precedence over the profile's subscription date.
        var until = State.Usage?.Expire ?? u?.SubscriptionExpiresAt;
        // A passed date counts as expired even if the status still reads "trial", so expired
        // outranks trial, which outranks active.
        var expired = u?.SubscriptionStatus == "expired" ||
                      (until != null && until < DateTimeOffset.UtcNow);
        SubStatus.Text = expired
            ? L.Expired
            : u?.SubscriptionStatus == "trial" ? L.Trial : L.Active;
        SubUntil.Text = until is { } d ? L.Until(d) : "";

        if (State.Usage is { } usage)
        {
            TrafficPanel.Visibility = Visibility.Visible;
            TrafficText.Text = usage.Unlimited
                ? $"{L.Traffic}: {L.FormatBytes(usage.Used)} · {L.Unlimited}"
                : $"{L.Traffic}: {L.FormatBytes(usage.Used)} / {L.FormatBytes(usage.Total)}";
            TrafficBar.Visibility = usage.Unlimited ? Visibility.Collapsed : Visibility.Visible;
            // The percentage is capped, e.g. 6 GB used of 5 GB gives 120, shown as 100.
            if (!usage.Unlimited)
                TrafficBar.Value = Math.Min(100, usage.Used * 100.0 / usage.Total);
        }
        else
        {
            TrafficPanel.Visibility = Visibility.Collapsed;
        }
    }

    private async Task LoadDevices()
    {
        var r = await State.Api.GetDevicesAsync();
        // On failure the list already on screen is left as is.
        if (!r.Success || r.Devices == null) return;
        Show(r);
    }

    private void Show(DevicesResult r)
    {
        var me = State.Device.Hwid;
        DevicesList.ItemsSource = (r.Devices ?? [])
            .Select(d =>
            {
                var current = string.Equals(d.Hwid, me, StringComparison.OrdinalIgnoreCase);
                var os = d.Platform ?? "";
                // A blank model falls back to the platform name.
                var name = string.IsNullOrWhiteSpace(d.DeviceModel) ? os : d.DeviceModel!;
                // Blank parts are dropped, e.g. "Windows · 11 · This device" or just "Windows".
                var sub = string.Join(" · ", new[]
                {
                    os, d.OsVersion, current ? L.ThisDevice : null,
                }.Where(s => !string.IsNullOrWhiteSpace(s)));
                // The lowercased platform is matched by substring, giving one glyph for desktop
                // systems, another for iPad or TV, and a third for anything else.
                var glyph = os.ToLowerInvariant() switch
                {
                    var s when s.Contains("windows") || s.Contains("mac") ||
                               s.Contains("linux") => "\uE7F8",
                    var s when s.Contains("ipad") || s.Contains("tv") => "\uE70A",
                    _ => "\uE8EA",
                };
                return new DeviceRow
                {
                    Hwid = d.Hwid,
                    Title = name,
                    Subtitle = sub,
                    Glyph = glyph,
                    IsCurrent = current,
                };
            })
            .OrderByDescending(d => d.IsCurrent)
            .ToList();

        var count = r.Devices?.Count ?? 0;
        // The count is hidden when the server reports no positive limit.
        DevicesCount.Text = r.Limit > 0 ? L.DevicesOf(count, r.Limit) : "";
    }

    private async void OnRemoveDevice(object sender, RoutedEventArgs e)
    {
        // The button's Tag must hold the device hwid as a string.
        if ((sender as Button)?.Tag is not string hwid) return;
        var r = await State.Api.DeleteDeviceAsync(hwid);
        if (r.Success) await LoadDevices();
    }

    private async void OnRenew(object sender, RoutedEventArgs e)
        => await Purchase.ShowAsync(XamlRoot);

    private async void OnLogout(object sender, RoutedEventArgs e)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Content = L.LogoutConfirm,
            PrimaryButtonText = L.Logout,
            CloseButtonText = L.Cancel,
            DefaultButton = ContentDialogButton.Close,
        };
        // Close is the default button, so only an explicit choice of Logout signs out.
        if (await Dialogs.ShowAsync(dialog) == ContentDialogResult.Primary)
            await State.SignOutAsync();
    }
}
