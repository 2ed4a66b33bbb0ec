using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using SolnoRo.WinUI.Services;

namespace SolnoRo.WinUI;

public partial class App : Application
{
    public static new App Current => (App)Application.Current;

    public AppState State { get; private set; } = null!;
    public MainWindow Window { get; private set; } = null!;
    /// <summary>Выход из приложения, а не закрытие окна в трей.</summary>
    public bool IsExiting { get; private set; }

    public App()
    {
        InitializeComponent();
    }

    protected override async void OnLaunched(LaunchActivatedEventArgs args)
    {
        // Состояние создаётся в UI-потоке: его события возвращаются через этот DispatcherQueue.
        State = new AppState(DispatcherQueue.GetForCurrentThread());
        var start = State.StartAsync();
        Window = new MainWindow();
        Window.Activate();
        await start;
    }

    public async void ExitApp()
    {
        if (IsExiting) return;
        IsExiting = true;
        await State.DisconnectAsync();
        // Снять сессию с сервера, но не держать выход дольше нескольких секунд.
        await Task.WhenAny(State.Sessions.EndAsync(), Task.Delay(TimeSpan.FromSeconds(3)));
        Exit();
    }
}
