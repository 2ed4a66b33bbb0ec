using Microsoft.UI.Xaml.Controls;

namespace SolnoRo.WinUI.Services;

/// <summary>
/// В WinUI 3 в любой момент может быть открыт только один ContentDialog:
/// второй ShowAsync, пока первый открыт, падает.
/// Этот шлюз пропускает диалоги строго по одному.
/// </summary>
public static class Dialogs
{
    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>
    /// Показать диалог, дождавшись, пока закроются все диалоги, начатые раньше.
    /// Если показать не удалось — возвращает None.
    /// </summary>
    public static async Task<ContentDialogResult> ShowAsync(ContentDialog dialog)
    {
        await Gate.WaitAsync();
        try
        {
            return await dialog.ShowAsync();
        }
        catch
        {
            return ContentDialogResult.None;
        }
        finally
        {
            Gate.Release();
        }
    }
}
