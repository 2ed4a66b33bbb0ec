using System.Runtime.InteropServices;
using H.NotifyIcon.Core;
using Microsoft.UI.Dispatching;
using Microsoft.Win32;
using SolnoRo.Core.Connection;
using SolnoRo.WinUI.Pages;

namespace SolnoRo.WinUI.Services;

/// <summary>
/// Значок в трее: глиф следует за статусом (мигает, пока идёт подключение), меню открывает окно,
/// локации, настройки или выходит; пока окно скрыто, смена статуса показывает уведомление.
/// </summary>
public sealed class Tray : IDisposable
{
    private readonly TrayIconWithContextMenu _icon;
    private readonly DispatcherQueue _ui;
    private readonly DispatcherQueueTimer _blink;
    private readonly Dictionary<string, nint> _icons = new();
    private VpnStatus _status = VpnStatus.Disconnected;
    private int _tick;

    private static AppState State => App.Current.State;

    public Tray(DispatcherQueue ui)
    {
        _ui = ui;
        _icon = new TrayIconWithContextMenu("SolnoRo")
        {
            ToolTip = "SolnoRo",
            Icon = IconOf(TrayGlyph.Disconnected),
            ContextMenu = new PopupMenu
            {
                Items =
                {
                    new PopupMenuItem(L.TrayOpen, (_, _) => OnUi(() => Open(null))),
                    new PopupMenuItem(L.TrayLocations, (_, _) => OnUi(() => Open("locations"))),
                    new PopupMenuItem(L.TraySettings, (_, _) => OnUi(() => Open("settings"))),
                    new PopupMenuSeparator(),
                    new PopupMenuItem(L.TrayExit, (_, _) => OnUi(App.Current.ExitApp)),
                },
            },
        };
        _icon.MessageWindow.MouseEventReceived += (_, e) =>
        {
            if (e.MouseEvent is MouseEvent.IconLeftMouseUp or MouseEvent.IconLeftDoubleClick) OnUi(() => Open(null));
        };
        _icon.Create();

        _blink = ui.CreateTimer();
        _blink.Interval = StatusLook.TrayBlinkInterval;
        _blink.Tick += (_, _) => _icon.UpdateIcon(IconOf(StatusLook.TrayFor(_status, ++_tick)));

        State.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(AppState.Vpn)) OnStatus(State.Vpn.Status);
        };
    }

    private void OnUi(Action a) => _ui.TryEnqueue(() => a());

    /// <summary>Показать окно и, если задано, открыть страницу.</summary>
    private static void Open(string? page)
    {
        var window = App.Current.Window;
        window.AppWindow.Show();
        window.Activate();
        window.BringToFront();
        if (page != null) ShellPage.Current?.Navigate(page);
    }

    private void OnStatus(VpnStatus next)
    {
        var prev = _status;
        _status = next;
        if (StatusLook.IsBusy(next)) _blink.Start(); else _blink.Stop();
        _icon.UpdateIcon(IconOf(StatusLook.TrayFor(next, _tick)));
        _icon.UpdateToolTip("SolnoRo — " + Format.Status(next));

        var notice = StatusLook.NoticeFor(prev, next, App.Current.Window.AppWindow.IsVisible);
        var (title, hint) = notice switch
        {
            StatusNotice.Connected => (L.NoticeConnected, ""),
            StatusNotice.Restored => (L.NoticeRestored, ""),
            StatusNotice.Lost => (L.NoticeLost, L.NoticeOpenHint),
            StatusNotice.Failed => (L.NoticeFailed, L.NoticeOpenHint),
            _ => (null, ""),
        };
        if (title != null)
            _icon.ShowNotification(title, hint, NotificationIcon.None, customIconHandle: IconOf(StatusLook.GlyphOf(notice)));
    }

    private nint IconOf(TrayGlyph glyph)
    {
        var file = StatusLook.TrayFile(glyph, LightTaskbar());
        if (!_icons.TryGetValue(file, out var handle))
            _icons[file] = handle = LoadImage(0, Path.Combine(AppContext.BaseDirectory, "Assets", file), IMAGE_ICON, 0, 0, LR_LOADFROMFILE | LR_DEFAULTSIZE);
        return handle;
    }

    private static bool LightTaskbar() =>
        Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize",
            "SystemUsesLightTheme", 0) is 1;

    public void Dispose()
    {
        _blink.Stop();
        _icon.Dispose();
        foreach (var handle in _icons.Values) DestroyIcon(handle);
    }

    private const uint IMAGE_ICON = 1;
    private const uint LR_LOADFROMFILE = 0x10;
    private const uint LR_DEFAULTSIZE = 0x40;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint LoadImage(nint hinst, string name, uint type, int cx, int cy, uint load);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint icon);
}
