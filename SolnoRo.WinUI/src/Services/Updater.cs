using System.ComponentModel;
using System.Diagnostics;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SolnoRo.Core.Api;
using SolnoRo.Core.Platform;
using Windows.System;

namespace SolnoRo.WinUI.Services;

/// <summary>Обновление приложения: проверка версии, загрузка установщика с проверкой SHA-256 и его запуск.</summary>
public static class Updater
{
    /// <summary>Сведения об обновлении; null — версия последняя или сервер не ответил.</summary>
    public static async Task<VersionResult?> CheckAsync(OrrisApi api)
    {
        var r = await api.CheckVersionAsync(L.Ru ? "ru" : "en", CancellationToken.None);
        if (!r.Success || string.IsNullOrEmpty(r.DownloadUrl)) return null;
        if (r.UpdateRequired) return r;
        return Version.TryParse(r.LatestVersion, out var latest) && Version.TryParse(DeviceIdentity.AppVersion, out var mine)
            && latest > mine ? r : null;
    }

    public static string Describe(VersionResult update) =>
        L.UpdateVersion(update.LatestVersion ?? "") + (string.IsNullOrWhiteSpace(update.Notes) ? "" : "\n\n" + update.Notes);

    /// <summary>Без обязательного обновления приложение с сервером не работает: обновить или выйти.</summary>
    public static async Task PromptRequiredAsync(XamlRoot root, VersionResult update)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = L.UpdateRequiredTitle,
            Content = Describe(update),
            PrimaryButtonText = L.UpdateNow,
            CloseButtonText = L.TrayExit,
            DefaultButton = ContentDialogButton.Primary,
        };
        if (await Dialogs.ShowAsync(dialog) == ContentDialogResult.Primary)
            await InstallAsync(root, update);
        else
            App.Current.ExitApp();
    }

    public static async Task InstallAsync(XamlRoot root, VersionResult update)
    {
        var progress = new ProgressBar { Minimum = 0, Maximum = 1, MinWidth = 320 };
        var text = new TextBlock { Text = L.Downloading };
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = L.UpdateTitle,
            Content = new StackPanel { Spacing = 12, Children = { text, progress } },
            CloseButtonText = L.Cancel,
        };
        using var cts = new CancellationTokenSource();
        dialog.CloseButtonClick += (_, _) => cts.Cancel();
        var shown = Dialogs.ShowAsync(dialog);

        var path = Path.Combine(Path.GetTempPath(), $"SolnoRo-Setup-{update.LatestVersion}.exe");
        var log = Path.Combine(Path.GetTempPath(), "SolnoRo-update.log");
        string? error = null;
        try
        {
            await new UpdateDownloader().DownloadAsync(update.DownloadUrl!, path, update.Sha256,
                new Progress<double>(p => progress.Value = p), cts.Token);
            text.Text = L.Installing;
            progress.IsIndeterminate = true;
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true, Verb = "runas" });
            App.Current.ExitApp();
            return;
        }
        catch (OperationCanceledException) { return; }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223) { error = L.UpdateUacDenied; } // ERROR_CANCELLED
        catch (Exception ex)
        {
            await File.WriteAllTextAsync(log, $"{DateTimeOffset.Now:O} {update.DownloadUrl}\n{ex}");
            error = L.UpdateFailedManual(log);
        }
        finally { dialog.Hide(); }
        await shown;

        var failed = new ContentDialog
        {
            XamlRoot = root,
            Title = L.UpdateFailed,
            Content = new TextBlock { Text = error, TextWrapping = TextWrapping.Wrap },
            PrimaryButtonText = L.DownloadInstaller,
            CloseButtonText = L.Later,
            DefaultButton = ContentDialogButton.Primary,
        };
        if (await Dialogs.ShowAsync(failed) == ContentDialogResult.Primary)
            await Launcher.LaunchUriAsync(new Uri(update.DownloadUrl!));
    }
}
