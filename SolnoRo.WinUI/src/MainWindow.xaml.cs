using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Graphics;
using WinRT.Interop;

namespace SolnoRo.WinUI;

public sealed partial class MainWindow : Window
{
    private readonly nint _hwnd;

    // WndProc subclass that enforces a minimum window size.
    private nint _oldWndProc;
    private WndProcDelegate? _wndProc;

    // Design targets that stay comfortable at any content scale.
    private const int MinWindowWidth = 760;
    private const int MinWindowHeight = 560;

    public MainWindow()
    {
        InitializeComponent();

        _hwnd = WindowNative.GetWindowHandle(this);

        ExtendsContentIntoTitleBar = true;
        SetTitleBar(TitleBar);

        AppWindow.SetIcon(System.IO.Path.Combine(
            AppContext.BaseDirectory, "Assets", "app.ico"));

        // The titlebar caption buttons are WinUI-drawn (the WM's own frame is
        // removed). At launch their resources may still hold the default light
        // palette — restyle as soon as the tree is live, then keep it in sync
        // with the resolved theme and with live system colour changes.
        StyleCaptionButtons();
        Root.ActualThemeChanged +=
            (_, _) => StyleCaptionButtons();
        Root.Loaded += (_, _) => StyleCaptionButtons();

        _uiSettings.ColorValuesChanged += (_, _) =>
            DispatcherQueue.TryEnqueue(StyleCaptionButtons);

        AppWindow.Title = "SolnoRo";
        var dpi = GetDpiForWindow(_hwnd) / 96.0;
        AppWindow.Resize(new SizeInt32(
            (int)(980 * dpi),
            (int)(700 * dpi)));

        // Subclass the WndProc to provide a minimum window size.
        _wndProc = MinSizeWndProc;
        _oldWndProc = SetWindowLongPtr(_hwnd, GWLP_WNDPROC, _wndProc);

        CenterOnScreen();

        AppWindow.Closing += OnClosing;

        // Auto-refresh the account when the user comes back to the app
        // (throttled to once per 30 s so a tray show→hide cycle doesn't flood).
        Activated += (_, e) =>
        {
            StyleCaptionButtons();
            if (e.WindowActivationState == WindowActivationState.Deactivated)
                return;
            if (DateTime.UtcNow - _lastRefresh < TimeSpan.FromSeconds(30))
                return;
            if (!App.Current.State.IsSignedIn) return;
            _lastRefresh = DateTime.UtcNow;
            _ = App.Current.State.RefreshAsync();
        };

        App.Current.State.SignedOut += reason => ShowLogin(reason);

        if (App.Current.State.IsSignedIn)
            ShowShell();
        else
            ShowLogin(null);
    }

    private DateTime _lastRefresh = DateTime.UtcNow;
    private readonly Windows.UI.ViewManagement.UISettings _uiSettings = new();

    /// <summary>
    /// Restyles the WM caption buttons through AppWindowTitleBar. A fully
    /// specified bi-state palette (rest + hover) avoids the WM's light-theme
    /// defaults washing out the glyphs, and because only draw resources are
    /// touched — never WS_VISIBLE — button heights cannot drift apart by a
    /// pixel between activation states.
    /// </summary>
    private void StyleCaptionButtons()
    {
        if (!AppWindowTitleBar.IsCustomizationSupported()) return;

        var titleBar = AppWindow.TitleBar;

        // The TitleBar XAML row stands ~48 DIPs tall; asking for Standard
        // made the WM shrink the caption buttons to the smaller ~32 DIP
        // height regardless of size changes elsewhere in the system. Tall
        // forces the WM's 48x48 buttons so both activation states render
        // at one stable size.
        try
        {
            if (titleBar.PreferredHeightOption != TitleBarHeightOption.Tall)
                titleBar.PreferredHeightOption = TitleBarHeightOption.Tall;
        }
        catch
        {
            // Some shell builds gate the tall option; falling back to the
            // colour styling below keeps the window at least glyph-true.
        }

        titleBar.ButtonBackgroundColor = Microsoft.UI.Colors.Transparent;
        titleBar.ButtonInactiveBackgroundColor = Microsoft.UI.Colors.Transparent;
        titleBar.ButtonForegroundColor =
            ColorFromHex("FFF4F4F6");
        titleBar.ButtonInactiveForegroundColor =
            ColorFromHex("FF9A9A9E");

        titleBar.ButtonHoverForegroundColor = ColorFromHex("FFFFFFFF");
        titleBar.ButtonHoverBackgroundColor = ColorFromHex("FF2A2A2E");
        titleBar.ButtonPressedForegroundColor = ColorFromHex("FFFFFFFF");
        titleBar.ButtonPressedBackgroundColor = ColorFromHex("FF3A3A3F");
    }

    private static Windows.UI.Color ColorFromHex(string hex) => Windows.UI.Color.FromArgb(
        System.Convert.ToByte(hex[..2], 16),
        System.Convert.ToByte(hex[2..4], 16),
        System.Convert.ToByte(hex[4..6], 16),
        System.Convert.ToByte(hex[6..8], 16));

    // MARK: Navigation between login and app shell

    public void ShowLogin(string? reason)
    {
        RootFrame.Navigate(
            typeof(Pages.LoginPage),
            reason,
            new Microsoft.UI.Xaml.Media.Animation.DrillInNavigationTransitionInfo());
        RootFrame.BackStack.Clear();
    }

    public void ShowShell()
    {
        RootFrame.Navigate(
            typeof(Pages.ShellPage),
            null,
            new Microsoft.UI.Xaml.Media.Animation.DrillInNavigationTransitionInfo());
        RootFrame.BackStack.Clear();
    }

    // MARK: Window management

    private void OnClosing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        if (App.Current.IsExiting) return;
        args.Cancel = true;
        if (App.Current.State.Settings.CloseToTray)
            AppWindow.Hide();
        else
            App.Current.ExitApp();
    }

    public void BringToFront()
    {
        ShowWindow(_hwnd, SW_RESTORE);
        SetForegroundWindow(_hwnd);
    }

    private void CenterOnScreen()
    {
        var display = DisplayArea.GetFromWindowId(
            AppWindow.Id,
            DisplayAreaFallback.Primary);
        var work = display.WorkArea;
        var size = AppWindow.Size;

        AppWindow.Move(new Windows.Graphics.PointInt32(
            work.X + (work.Width - size.Width) / 2,
            work.Y + (work.Height - size.Height) / 2));
    }

    // MARK: P/Invoke

    [DllImport("user32.dll")]
    private static extern int GetDpiForWindow(nint hwnd);

    // Subclass WndProc to enforce minimum window size.
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern nint SetWindowLongPtr(nint hWnd, int index, WndProcDelegate proc);

    [DllImport("user32.dll", EntryPoint = "CallWindowProcW")]
    private static extern nint CallWindowProc(
        nint prev, nint hWnd, uint msg, nint wParam, nint lParam);

    private nint MinSizeWndProc(nint hWnd, uint msg, nint wParam, nint lParam)
    {
        if (msg == WM_GETMINMAXINFO)
        {
            // Pass to original proc first so the default values are set.
            var result = CallWindowProc(_oldWndProc, hWnd, msg, wParam, lParam);

            var dpi = GetDpiForWindow(hWnd) / 96.0;
            var info = Marshal.PtrToStructure<MINMAXINFO>(lParam);

            info.MinTrackSize.X = Math.Max(info.MinTrackSize.X, (int)(MinWindowWidth * dpi));
            info.MinTrackSize.Y = Math.Max(info.MinTrackSize.Y, (int)(MinWindowHeight * dpi));

            Marshal.StructureToPtr(info, lParam, false);
            return result;
        }

        return CallWindowProc(_oldWndProc, hWnd, msg, wParam, lParam);
    }

    private delegate nint WndProcDelegate(nint hWnd, uint msg, nint wParam, nint lParam);

    private const uint WM_GETMINMAXINFO = 0x0024;
    private const int GWLP_WNDPROC = -4;

    [StructLayout(LayoutKind.Sequential)]
    private struct MINMAXINFO
    {
        public POINT Reserved;
        public POINT MaxSize;
        public POINT MaxPosition;
        public POINT MinTrackSize;
        public POINT MaxTrackSize;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT
    {
        public int X;
        public int Y;
    }

    private const int SW_RESTORE = 9;

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hwnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint hwnd, int cmd);
}
