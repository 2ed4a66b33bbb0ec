/*
 * Mirrors the shared AppState onto the connection screen: status text and power button, the
 * elapsed-time line, the current server, the subscription card and the Split/Full routing chips.
 * Render is the single redraw path. It runs on Loaded and whenever AppState reports a change to
 * one of the watched properties, then calls the server, subscription and routing renderers in
 * turn. A one-second DispatcherTimer runs only while connected and refreshes just the elapsed-time
 * text. Button handlers pass work to AppState, dialogs or shell navigation and never redraw the
 * page themselves.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using SolnoRo.Core.Subscription;
using SolnoRo.Core.Xray;
using SolnoRo.WinUI.Controls;
using SolnoRo.WinUI.Services;
using Windows.Foundation;

namespace SolnoRo.WinUI.Pages;

public sealed partial class HomePage : Page
{
    // The country code each flag image last showed; an unchanged code skips reassigning its source.
    private string? _flagKey;
    private string? _splitFlagKey;

    /// <summary>
    /// Reads App.Current.State on every access rather than caching it in a field.
    /// </summary>
    private static AppState State => App.Current.State;

    /// <summary>
    /// Ticks once a second to keep the elapsed connection time current; Render starts and stops it.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };

    public HomePage()
    {
        InitializeComponent();
        ColumnFit.Attach(PageScroll, PageColumn, 508);

        _timer.Tick += (_, _) => UpdateTimer();

        Loaded += (_, _) =>
        {
            // Subscribing here and rendering at once picks up any state that changed while the
            // page was not loaded.
            State.PropertyChanged += OnStateChanged;
            Render();
        };
        Unloaded += (_, _) =>
        {
            // Detaching here keeps AppState from calling Render on a page that is no longer shown,
            // and stops the timer.
            State.PropertyChanged -= OnStateChanged;
            _timer.Stop();
        };
    }

    private void OnStateChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only these seven properties trigger a redraw; changes to anything else read by Render
        // appear at the next change to one of these.
        switch (e.PropertyName)
        {
            case nameof(AppState.Vpn) or nameof(AppState.Selected) or nameof(AppState.Usage)
                or nameof(AppState.User) or nameof(AppState.Catalog) or nameof(AppState.Routing)
                or nameof(AppState.AutoSpread):
                Render();
                break;
        }
    }

    private void Render()
    {
        var vpn = State.Vpn;
        var connected = vpn.Status == Core.Connection.VpnStatus.Connected;

        StatusText.Text = Format.Status(vpn.Status);
        // While connected with a known variant, this shows the protocol plus either the
        // TUN-fallback hint or the protected hint. Connecting and reconnecting show the protocol
        // label alone. Failed and disconnected prompt a tap. Every other case, including Connected
        // without a variant, clears the line.
        StatusSub.Text = vpn.Status switch
        {
            Core.Connection.VpnStatus.Connected when vpn.Variant is not null && vpn.TunFallback
                => $"{L.ViaProtocol(vpn.Variant.ProtocolLabel)} · {L.TunFallbackHint}",
            Core.Connection.VpnStatus.Connected when vpn.Variant is not null
                => $"{L.ProtectedHint} · {L.ViaProtocol(vpn.Variant.ProtocolLabel)}",
            Core.Connection.VpnStatus.Connecting or Core.Connection.VpnStatus.Reconnecting
                when vpn.Variant is not null => vpn.Variant.ProtocolLabel,
            Core.Connection.VpnStatus.Failed or Core.Connection.VpnStatus.Disconnected => L.TapToConnect,
            _ => "",
        };
        PowerButton.SetStatus(vpn.Status);
        PowerButton.ActionText = vpn.Status switch
        {
            Core.Connection.VpnStatus.Connected => L.Disconnect,
            Core.Connection.VpnStatus.Connecting or Core.Connection.VpnStatus.Reconnecting => L.Cancel,
            Core.Connection.VpnStatus.Disconnecting => L.StatusDisconnecting,
            Core.Connection.VpnStatus.Failed => L.Retry,
            _ => L.Connect,
        };
        // Disabling the action during Disconnecting keeps a new toggle from being issued while
        // teardown runs.
        PowerButton.IsActionEnabled = vpn.Status != Core.Connection.VpnStatus.Disconnecting;

        // Calling UpdateTimer directly shows or hides the time line now instead of waiting up to a
        // second for the first tick.
        if (connected) _timer.Start(); else _timer.Stop();
        UpdateTimer();

        ErrorBar.IsOpen = vpn.Status == Core.Connection.VpnStatus.Failed;
        // The message is described only in the Failed state and blanked otherwise, so a stale
        // error never lingers.
        ErrorBar.Message = vpn.Status == Core.Connection.VpnStatus.Failed
            ? AppState.DescribeError(vpn.Message) : "";

        RenderServer();
        RenderSubscription();
        RenderRouting();
    }

    /// <summary>Reflects the effective routing mode on the Split/Full chips — only the active one renders
    /// solid Platinum.</summary>
    private void RenderRouting()
    {
        // The toggle is hidden for server kinds that direct routing doesn't apply to.
        var item = State.Vpn.Item ?? State.Selected;
        // With no item to check the toggle stays visible; it is hidden only for a known kind that
        // direct routing does not apply to.
        RoutingToggle.Visibility = item == null || DirectRouting.AppliesTo(item.Kind)
            ? Visibility.Visible : Visibility.Collapsed;

        // The active chip follows the effective region, not the raw engine mode.
        var personal = State.Routing.EffectiveRegion != null;
        var res = Application.Current.Resources;
        Chip(SplitBg, SplitText, personal, res);
        Chip(FullBg, FullText, !personal, res);
        var saved = State.SavedRegion;
        // The flag is reloaded only when the saved region's code changes, including when it
        // changes to or from none.
        if (saved?.Code != _splitFlagKey)
        {
            _splitFlagKey = saved?.Code;
            SplitFlag.Source = saved != null ? Format.Flag(saved.Code) : null;
        }
        SplitFlagBox.Visibility = SplitFlag.Source != null ? Visibility.Visible : Visibility.Collapsed;
        var busy = State.IsBusy;
        // Both chips are locked and the toggle dimmed to half opacity while AppState reports work
        // in progress.
        SplitChip.IsEnabled = FullChip.IsEnabled = !busy;
        RoutingToggle.Opacity = busy ? 0.5 : 1.0;
    }

    /// <summary>
    /// An active chip gets the platinum background with its matching text brush; an inactive one
    /// gets a transparent background and muted text.
    /// </summary>
    private static void Chip(Border chip, TextBlock text, bool on, ResourceDictionary res)
    { chip.Background = on ? (Brush)res["OrrisPlatinumBrush"] : new SolidColorBrush(Colors.Transparent);
      text.Foreground = (Brush)res[on ? "OrrisOnPlatinumBrush" : "OrrisMutedBrush"]; }

    private async void OnSplitChip(object sender, RoutedEventArgs e)
    {
        // Already Split — re-open the picker to change the relay.
        if (State.Routing.EffectiveRegion != null) { await PickRegionAsync(); return; }
        // Coming from Full, Split reuses the saved region without asking; the picker opens only if
        // no region has been saved.
        var saved = State.SavedRegion;
        if (saved != null) await State.SetRoutingAsync(RoutingMode.RegionalDirect, saved);
        else await PickRegionAsync();
    }

    private async System.Threading.Tasks.Task PickRegionAsync()
    {
        var current = State.Routing.EffectiveRegion;
        // A null region means the picker chose nothing, and routing is left as it was.
        var (_, region) = await RegionPicker.ShowAsync(XamlRoot, current, firstRun: false);
        if (region != null) await State.SetRoutingAsync(RoutingMode.RegionalDirect, region);
    }

    private async void OnFullChip(object sender, RoutedEventArgs e)
    {
        await State.SetRoutingAsync(RoutingMode.FullVpn);
    }

    private void UpdateTimer()
    {
        var vpn = State.Vpn;
        // The time line needs both the Connected status and a start time; either missing hides it.
        if (vpn.Status == Core.Connection.VpnStatus.Connected && vpn.ConnectedAt is { } at)
        {
            TimerText.Visibility = Visibility.Visible;
            var elapsed = Format.Elapsed(DateTimeOffset.UtcNow - at);
            TimerText.Text = vpn.Item is { } where ? $"{elapsed} · {Format.Where(where)}" : elapsed;
        }
        else
        {
            TimerText.Visibility = Visibility.Collapsed;
        }
    }

    private void RenderServer()
    {
        var vpn = State.Vpn;
        // The session spans the whole connect-to-disconnect cycle, so a fastest-server connection
        // keeps its own display through teardown.
        var inSession = vpn.Status is Core.Connection.VpnStatus.Connecting
            or Core.Connection.VpnStatus.Reconnecting or Core.Connection.VpnStatus.Connected
            or Core.Connection.VpnStatus.Disconnecting;
        if (vpn.Fastest && inSession) { RenderFastest(vpn); return; }

        // Outside a fastest session the engine's item is preferred, so the server actually in use
        // outranks a newer selection. In fastest mode the selection comes first.
        var item = vpn.Fastest ? State.Selected ?? vpn.Item : vpn.Item ?? State.Selected;
        if (item is null)
        {
            ServerName.Text = L.ChooseLocation;
            // With nothing chosen, the first catalog notice fills the subtitle, or it collapses if
            // there is none.
            ShowSub(State.Catalog.Notices.FirstOrDefault());
            ShowIcon(null, "\uE909");
            return;
        }
        var isAuto = item.Kind is ServerKind.Auto or ServerKind.AutoLte;
        var sub = Format.Subtitle(item);
        // For example, an auto server in session with AutoSpread 3 shows the spread text instead
        // of its usual subtitle.
        if (isAuto && inSession && State.AutoSpread > 1) sub = L.AutoSpreadText(State.AutoSpread);
        ServerName.Text = Format.Name(item);
        ShowSub(sub);
        ShowIcon(item.CountryCode, isAuto ? "\uE945" : "\uE909");
    }

    private void RenderFastest(Core.Connection.EngineState vpn)
    {
        var pick = vpn.Item;
        // A missing pick, or one that is itself an auto kind, counts as settled only once
        // connected; until then the page shows the searching text.
        if (pick is null or { Kind: ServerKind.Auto or ServerKind.AutoLte })
        {
            var settled = pick != null && vpn.Status == Core.Connection.VpnStatus.Connected;
            ServerName.Text = settled ? L.FastestVia(Format.Where(pick!)) : L.AutoName;
            ShowSub(!settled ? L.FastestSearching
                : State.AutoSpread > 1 ? L.AutoSpreadText(State.AutoSpread) : L.FastestFallback);
            ShowIcon(null, "\uE945");
            return;
        }
        ServerName.Text = L.FastestVia(Format.Name(pick));
        // Pings stores nullable values, so a missing entry and a null entry both fall back to the
        // text without a number.
        ShowSub(State.Pings.TryGetValue(pick.Id, out var ms) && ms is { } v
            ? L.FastestPickedMs(v) : L.FastestPicked);
        ShowIcon(pick.CountryCode, "\uE945");
    }

    /// <summary>Shows the subtitle under the server name, collapsing it when there is none.</summary>
    private void ShowSub(string? text)
    {
        ServerSub.Text = text ?? "";
        ServerSub.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void ShowIcon(string? countryCode, string glyph)
    {
        // The image is reloaded when the code changes, and again on every call while a non-null
        // code still has no image.
        if (countryCode != _flagKey || (countryCode != null && ServerFlag.Source == null))
        {
            _flagKey = countryCode;
            ServerFlag.Source = Format.Flag(countryCode);
        }
        var hasFlag = ServerFlag.Source != null;
        // The glyph icon stands in whenever no flag image is available, so exactly one of the two
        // is visible.
        ServerFlag.Visibility = hasFlag ? Visibility.Visible : Visibility.Collapsed;
        ServerAutoIcon.Visibility = hasFlag ? Visibility.Collapsed : Visibility.Visible;
        ServerAutoIcon.Glyph = glyph;
    }

    private void RenderSubscription()
    {
        var usage = State.Usage;
        // The usage report's expiry takes precedence over the one stored on the user.
        var expire = usage?.Expire ?? State.User?.SubscriptionExpiresAt;
        if (expire is null && usage is null) { SubCard.Visibility = Visibility.Collapsed; return; }

        SubCard.Visibility = Visibility.Visible;
        // Days are rounded up: 2.3 days left shows 3, and an expiry 30 minutes ago gives
        // Ceiling(-0.02), which is 0, so it counts as expired.
        int? days = expire is { } e ? (int)Math.Ceiling((e - DateTimeOffset.UtcNow).TotalDays) : null;
        // The server's "expired" status also counts as expired, even when the date still lies
        // ahead.
        var expired = (days is <= 0) || State.User?.SubscriptionStatus == "expired";

        SubText.Text = expired ? L.SubscriptionExpired
            : days is { } d ? L.DaysLeft(d) : L.Subscription;
        SubText.Foreground = (Brush)Application.Current.Resources[expired ? "OrrisDangerBrush" : "OrrisTextBrush"];
        // Renew appears once five or fewer days remain, as well as after expiry.
        RenewButton.Visibility = expired || (days is <= 5) ? Visibility.Visible : Visibility.Collapsed;

        if (usage is { Unlimited: false })
        {
            TrafficBar.Visibility = TrafficText.Visibility = Visibility.Visible;
            // The bar is capped at 100: for example, 12 GB used of 10 gives 120, which is shown as
            // 100.
            TrafficBar.Value = Math.Min(100, usage.Used * 100.0 / usage.Total);
            TrafficText.Text = $"{L.Traffic}: {L.FormatBytes(usage.Used)} / {L.FormatBytes(usage.Total)}";
        }
        else
        {
            TrafficBar.Visibility = TrafficText.Visibility = Visibility.Collapsed;
        }
    }

    private async void OnPower(object sender, RoutedEventArgs e)
    {
        // Without a selection, a disconnected tap opens the locations page instead of toggling.
        if (State.Selected is null && State.Vpn.Status != Core.Connection.VpnStatus.Connected)
        {
            ShellPage.Current?.Navigate("locations");
            return;
        }
        await State.ToggleAsync();
    }

    private void OnChooseServer(object sender, RoutedEventArgs e) => ShellPage.Current?.Navigate("locations");

    /// <summary>
    /// The log button leads to the settings page.
    /// </summary>
    private void OnShowLog(object sender, RoutedEventArgs e) => ShellPage.Current?.Navigate("settings");

    /// <summary>
    /// Renew opens the purchase dialog on this page's XAML root.
    /// </summary>
    private async void OnRenew(object sender, RoutedEventArgs e) => await Purchase.ShowAsync(XamlRoot);
}
