using System.Net.NetworkInformation;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using SolnoRo.Core.Connection;
using SolnoRo.WinUI.Services;

namespace SolnoRo.WinUI;

public partial class App : Application
{
    public static new App Current => (App)Application.Current;

    public AppState State { get; private set; } = null!;
    public MainWindow Window { get; private set; } = null!;
    /// <summary>Выход из приложения, а не закрытие окна в трей.</summary>
    public bool IsExiting { get; private set; }

    private Tray? _tray;

    public App()
    {
        InitializeComponent();
    }

    protected override async void OnLaunched(LaunchActivatedEventArgs args)
    {
        // Состояние создаётся в UI-потоке: его события возвращаются через этот DispatcherQueue.
        var ui = DispatcherQueue.GetForCurrentThread();
        State = new AppState(ui);
        var start = State.StartAsync();
        Window = new MainWindow();
        _tray = new Tray(ui);
        // «Запускать свёрнутым»: только значок в трее, окно открывается из него.
        if (!State.Settings.StartMinimized) Window.Activate();
        Windows.Networking.Connectivity.NetworkInformation.NetworkStatusChanged += _ => State.Engine.NotifyNetworkChanged();
        await start;
        if (State.Settings.AutoConnect && State.IsSignedIn) await AutoConnectAsync();
    }

    /// <summary>При автозапуске сеть часто ещё не поднята: ждём её, затем подключаем сохранённый сервер.</summary>
    private async Task AutoConnectAsync()
    {
        if (await StartupGate.WaitForNetworkAsync(NetworkInterface.GetIsNetworkAvailable, StartupGate.DefaultTimeout, TimeSpan.FromSeconds(1)))
            await State.ConnectAsync();
    }

    public async void ExitApp()
    {
        if (IsExiting) return;
        IsExiting = true;
        await State.DisconnectAsync();
        // Снять сессию с сервера, но не держать выход дольше нескольких секунд.
        await Task.WhenAny(State.Sessions.EndAsync(), Task.Delay(TimeSpan.FromSeconds(3)));
        _tray?.Dispose();
        Exit();
    }
}
