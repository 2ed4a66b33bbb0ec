/*
 * Settings screen that fills its controls from the shared app state once the page has loaded. It
 * then writes each user change back, either by saving AppSettings or through the app state's
 * routing and connect calls. The _loading flag stays true until Fill has set every control, so
 * selection and toggle events raised during filling are ignored. While loaded, the page listens to
 * the engine log and refreshes a text box, grouping bursts of lines into one refresh. A mode
 * change reconnects at once when a session is active; a protocol change only shows a hint.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using SolnoRo.Core.Api;
using SolnoRo.Core.Connection;
using SolnoRo.Core.Platform;
using SolnoRo.Core.Xray;
using SolnoRo.WinUI.Platform;
using SolnoRo.WinUI.Services;
using Windows.ApplicationModel.DataTransfer;

namespace SolnoRo.WinUI.Pages
{
    public sealed partial class SettingsPage : Page
    {
        /// <summary>
        /// Labels are functions so the localized text is read when the list is filled. Dropdown
        /// order follows this table, but indexes are mapped through _protocols, because Fill
        /// filters this list.
        /// </summary>
        private static readonly (ProtocolPreference Preference, Func<string> Label)[] Protocols =
        {
            (ProtocolPreference.Auto, () => L.ProtocolAuto),
            (ProtocolPreference.Hysteria2, () => "Hysteria2 (UDP)"),
            (ProtocolPreference.Vision, () => "VLESS Vision (TCP)"),
            (ProtocolPreference.Grpc, () => "gRPC (VLESS + REALITY, HTTP/2)"),
        };

        private static readonly (string Code, Func<string> Label)[] Languages =
        {
            (null, () => L.LanguageSystem),
            ("ru", () => "Русский"),
            ("en", () => "English"),
        };

        private bool _loading = true;
        private bool _logPending;
        /// <summary>
        /// Holds the filtered protocols whose positions match ProtocolBox items. It starts as the
        /// full table so it is never null before Fill runs.
        /// </summary>
        private (ProtocolPreference Preference, Func<string> Label)[] _protocols = Protocols;

        private AppState State => App.Current.State;

        private AppSettings Settings => State.Settings;

        public SettingsPage()
        {
            InitializeComponent();
            ColumnFit.Attach(PageScroll, PageColumn, 736);
            // Fill runs before _loading is cleared, so the SelectionChanged events that its
            // SelectedIndex writes raise do nothing. The handler subscribes before the first
            // refresh, so lines logged during that refresh schedule another one instead of being
            // missed.
            Loaded += async (_, _) =>
            {
                Fill();
                _loading = false;
                State.Engine.Log.LineAdded += OnLogLine;
                await RefreshLog();
            };
            // Removing the handler stops the engine log from calling into, and holding a reference
            // to, a page that is no longer shown.
            Unloaded += (_, _) => State.Engine.Log.LineAdded -= OnLogLine;
        }

        private void Fill()
        {
            ModeRadios.SelectedIndex = Settings.Mode == ProxyMode.Tun ? 1 : 0;
            UpdateTunWarning();

            var available = VpnEngine.AvailablePreferences(State.Catalog.Items);
            _protocols = Protocols.Where(p => available.Contains(p.Preference)).ToArray();
            foreach (var protocol in _protocols)
                ProtocolBox.Items.Add(protocol.Label());
            // If the normalized saved protocol is not among the available ones, FindIndex returns
            // -1 and the first available entry is selected. For example, a saved Grpc with no gRPC
            // server in the catalog selects index 0.
            ProtocolBox.SelectedIndex = Math.Max(0, Array.FindIndex(_protocols, p => p.Preference == VpnEngine.Normalize(Settings.Protocol)));

            FillRouting();

            foreach (var language in Languages)
                LanguageBox.Items.Add(language.Label());
            // A null saved language matches the system entry. An unknown code gives -1 and falls
            // back to index 0, which is also the system entry.
            LanguageBox.SelectedIndex = Math.Max(0, Array.FindIndex(Languages, l => l.Code == Settings.Language));

            StartWithWindows.IsOn = Autostart.IsEnabled();
            StartMinimized.IsOn = Settings.StartMinimized;
            AutoConnect.IsOn = Settings.AutoConnect;
            CloseToTray.IsOn = Settings.CloseToTray;

            VersionText.Text = $"SolnoRo {DeviceIdentity.AppVersion} ({DeviceIdentity.AppBuild})";
            UpdateText.Text = "Windows " + State.Device.OsVersion + " · " + State.Device.Model;
        }

        private void UpdateTunWarning()
        {
            TunWarning.IsOpen = Settings.Mode == ProxyMode.Tun && !State.Cores.SupportsTun;
        }

        /// <summary>
        /// Connecting and Reconnecting count as connected, so changes made during a pending
        /// connection also trigger a reconnect or the hint.
        /// </summary>
        private bool Connected => State.Vpn.Status is VpnStatus.Connecting or VpnStatus.Connected or VpnStatus.Reconnecting;

        private async void OnModeChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_loading)
                return;

            var mode = ModeRadios.SelectedIndex == 1 ? ProxyMode.Tun : ProxyMode.SystemProxy;
            // Reselecting the current mode skips the save and the reconnect.
            if (mode == Settings.Mode)
                return;

            Settings.Mode = mode;
            Settings.Save();
            UpdateTunWarning();
            // Reconnecting with the current session choice applies the new mode straight away.
            if (Connected)
                await State.ConnectAsync(State.SessionChoice);
        }

        private void OnProtocolChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_loading || ProtocolBox.SelectedIndex < 0)
                return;

            Settings.Protocol = _protocols[ProtocolBox.SelectedIndex].Preference;
            Settings.Save();
            ReconnectHint.Visibility = Connected ? Visibility.Visible : Visibility.Collapsed;
        }

        private void FillRouting()
        {
            foreach (var region in DirectRegion.All)
            {
                // The region is kept in Tag so that SelectedRegion can recover it from whichever
                // row is selected.
                var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Tag = region };
                row.Children.Add(new Border
                {
                    Width = 20,
                    Height = 20,
                    CornerRadius = new CornerRadius(10),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new Image { Source = Format.Flag(region.Code), Stretch = Stretch.UniformToFill },
                });
                row.Children.Add(new TextBlock { Text = L.RegionName(region), VerticalAlignment = VerticalAlignment.Center });
                RegionBox.Items.Add(row);
            }

            RoutingRadios.SelectedIndex = State.Routing.EffectiveRegion != null ? 0 : 1;
            var saved = State.SavedRegion;
            // SavedRegion can be set while routing is full VPN, so the dropdown still shows the
            // last region used. The index is -1 when there is none.
            RegionBox.SelectedIndex = saved != null ? DirectRegion.All.ToList().IndexOf(saved) : -1;
        }

        private DirectRegion SelectedRegion => (RegionBox.SelectedItem as FrameworkElement)?.Tag as DirectRegion;

        private async void OnRoutingChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_loading || RoutingRadios.SelectedIndex < 0)
                return;

            if (RoutingRadios.SelectedIndex == 0)
            {
                var region = SelectedRegion;
                // Regional routing needs a region. Without one, the dropdown opens and nothing is
                // applied; picking a region then applies regional mode through OnRegionChanged,
                // because radio index 0 is still selected.
                if (region is null)
                {
                    RegionBox.IsDropDownOpen = true;
                    return;
                }
                await State.SetRoutingAsync(RoutingMode.RegionalDirect, region);
            }
            else
            {
                await State.SetRoutingAsync(RoutingMode.FullVpn, null);
            }
        }

        private async void OnRegionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_loading)
                return;

            var region = SelectedRegion;
            if (region is null)
                return;

            // A region picked while full VPN is selected is still passed along with FullVpn, which
            // records the choice without switching mode.
            var mode = RoutingRadios.SelectedIndex == 0 ? RoutingMode.RegionalDirect : RoutingMode.FullVpn;
            await State.SetRoutingAsync(mode, region);
        }

        private void OnLanguageChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_loading || LanguageBox.SelectedIndex < 0)
                return;

            Settings.Language = Languages[LanguageBox.SelectedIndex].Code;
            Settings.Save();
            // Only the hint is shown here. The page's text is not relabelled.
            LanguageHint.Visibility = Visibility.Visible;
        }

        private void OnStartWithWindows(object sender, RoutedEventArgs e)
        {
            if (_loading)
                return;

            // Failures from Autostart.Set are swallowed, so the toggle keeps the user's value even
            // if the change did not take effect.
            try
            {
                Autostart.Set(StartWithWindows.IsOn);
            }
            catch
            {
            }
        }

        private void OnToggles(object sender, RoutedEventArgs e)
        {
            if (_loading)
                return;

            // All three toggles share this handler, which rewrites and saves all three values on
            // each change.
            Settings.StartMinimized = StartMinimized.IsOn;
            Settings.AutoConnect = AutoConnect.IsOn;
            Settings.CloseToTray = CloseToTray.IsOn;
            Settings.Save();
        }

        private void OnLogLine(string line)
        {
            // Work is moved onto the UI dispatcher, so _logPending is only read and written there.
            // The first line schedules one refresh 500 ms later, and lines arriving in that window
            // are dropped because the refresh reloads the whole log. For example, 20 lines within
            // 300 ms produce a single refresh.
            DispatcherQueue.TryEnqueue(async () =>
            {
                if (_logPending)
                    return;

                _logPending = true;
                await Task.Delay(500);
                _logPending = false;
                await RefreshLog();
            });
        }

        private async Task RefreshLog()
        {
            LogBox.Text = await State.CollectLogAsync();
            // Places the caret after the last character of the log.
            LogBox.SelectionStart = LogBox.Text.Length;
        }

        private async void OnCopyLog(object sender, RoutedEventArgs e)
        {
            var package = new DataPackage();
            package.SetText(await State.CollectLogAsync());
            Clipboard.SetContent(package);
            CopyButton.Content = L.Copied;
            await Task.Delay(1500);
            // The button label reverts to its normal text after 1.5 seconds.
            CopyButton.Content = L.CopyLog;
        }

        private async void OnReload(object sender, RoutedEventArgs e)
        {
            await State.RefreshAsync();
        }

        private async void OnCheckUpdates(object sender, RoutedEventArgs e)
        {
            VersionResult update = await Updater.CheckAsync(State.Api);
            // A null result means there is no update. The result reuses the text that Fill set to
            // the OS and device line.
            if (update is null)
            {
                UpdateText.Text = L.UpToDate;
                return;
            }

            if (update.UpdateRequired)
            {
                // A required update goes through the Updater prompt. An optional one gets a
                // dialog, and installs only if the primary button is chosen.
                await Updater.PromptRequiredAsync(XamlRoot, update);
            }
            else
            {
                var dialog = new ContentDialog
                {
                    XamlRoot = XamlRoot,
                    Title = L.UpdateTitle,
                    Content = Updater.Describe(update),
                    PrimaryButtonText = L.UpdateNow,
                    CloseButtonText = L.Later,
                    DefaultButton = ContentDialogButton.Primary,
                };
                if (await Dialogs.ShowAsync(dialog) == ContentDialogResult.Primary)
                    await Updater.InstallAsync(XamlRoot, update);
            }
        }
    }
}
