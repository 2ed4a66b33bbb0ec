/*
 * Drives sign-in and sign-up through four routes: a Google desktop flow, a browser device code, a
 * Telegram login code, and email with password. Three panels (MainPanel, WaitPanel, CodePanel) are
 * switched by Show. The external flows share _waitCts and _waitUrl, so starting one flow cancels
 * the previous wait, and "open again" relaunches the latest URL. Email verification and password
 * reset both reuse CodePanel, with _pendingEmail and _codeMode choosing the action. Every success
 * goes through Finish, which stops any wait and hands the result to AppState.CompleteSignInAsync.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;
using SolnoRo.Core.Api;
using SolnoRo.Core.Auth;
using SolnoRo.WinUI.Services;
using Windows.Foundation;

// 登录/注册：Google、浏览器设备码、Telegram 登录 + 邮箱密码。
namespace SolnoRo.WinUI.Pages;

public sealed partial class LoginPage : Page
{
    /// <summary>
    /// Flipped by OnToggleMode. OnSubmit uses it to pick register or login, and the 8-character
    /// minimum only applies when it is true.
    /// </summary>
    private bool _registerMode;

    private enum CodeMode { VerifyEmail, ResetPassword }
    /// <summary>
    /// Set only by ShowCodePanel. OnConfirmCode branches on it to either verify the email or
    /// confirm a reset.
    /// </summary>
    private CodeMode _codeMode;
    /// <summary>
    /// URL of the current external wait, relaunched by OnOpenAgain. While it is null, OnOpenAgain
    /// does nothing.
    /// </summary>
    private string _waitUrl;
    /// <summary>
    /// One token source shared by every wait. A new flow, Cancel, navigating away and Finish all
    /// cancel it.
    /// </summary>
    private CancellationTokenSource _waitCts;

    private AppState State => App.Current.State;

    /// <summary>
    /// Address the code panel acts on. It is set on the register/login verification path and the
    /// password-reset path.
    /// </summary>
    private string _pendingEmail = "";

    public LoginPage()
    {
        InitializeComponent();
        // 窗口很窄时表单做等比缩放(总高度不变)而不是开滚动条。
        ColumnFit.Attach(PageScroll, PageColumn, maxWidth: 448);
    }

    /// <summary>导航参数是错误提示文本 —— 用于显示被打断的操作原因。</summary>
    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        // Only a non-blank string parameter is shown as an error; anything else leaves the form
        // clean.
        if (e.Parameter is string msg && !string.IsNullOrWhiteSpace(msg))
            ShowError(msg);
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        _waitCts?.Cancel();   // 返回账户页等情况不再监听
    }

    private async void OnGoogle(object sender, RoutedEventArgs e)
    {
        ClearMessages();
        // Cancel any earlier wait, then keep a local reference. Later checks then test this
        // attempt's token even if another flow replaces _waitCts.
        _waitCts?.Cancel();
        var cts = new CancellationTokenSource();
        _waitCts = cts;
        // Cleared so that "open again" stays inert until the sign-in call reports its URL.
        _waitUrl = null;
        StartWaiting(L.GoogleWaiting, null);

        var google = new GoogleDesktopAuth();
        // 回调收到 idToken 之后：把窗口提到前台。
        var result = await google.SignInAsync(url =>
        {
            // Record the URL before launching so that "open again" reopens the same page.
            _waitUrl = url;
            return Launch(url);
        }, TimeSpan.FromMinutes(5), cts.Token);

        // A cancelled or superseded attempt returns silently, because whoever cancelled has
        // already switched panels.
        if (result.Error == GoogleSignInError.Cancelled || cts.IsCancellationRequested)
            return;
        if (!result.Success)
        {
            Show(MainPanel);
            var text = result.Error switch
            {
                GoogleSignInError.TimedOut => L.LoginExpired,
                GoogleSignInError.Denied => L.GoogleDenied,
                GoogleSignInError.BrowserFailed => L.BrowserOpenFailed,
                _ => L.GoogleFailed,
            };
            ShowError(text);
            return;
        }

        App.Current.Window.BringToFront();   // 把前置动作让出来：回到本应用

        SetBusy(true);
        // Passed CancellationToken.None so the request runs to completion; the check on cts
        // afterwards decides whether its result is used.
        var auth = await State.Api.LoginWithGoogleAsync(result.IdToken, CancellationToken.None);
        SetBusy(false);
        if (cts.IsCancellationRequested)
            return;                          // 等待期间用户已去其它登录方式，丢弃这次结果
        if (auth.Success && !string.IsNullOrEmpty(auth.Token))
            await Finish(auth);
        else
        {
            Show(MainPanel);
            ShowError(auth.ErrorText);
        }
    }

    // ===== 浏览器登录：设备码 =====
    // 拿到设备码 → 浏览器打开登录页 → 本页轮询。
    private async void OnBrowser(object sender, RoutedEventArgs e)
    {
        ClearMessages();
        SetBusy(true);
        var code = await State.Api.GetDeviceCodeAsync(CancellationToken.None);
        SetBusy(false);
        if (!code.Success || string.IsNullOrEmpty(code.Code))
        {
            ShowError(code.ErrorText);
            return;
        }
        // Fallback verification page for when the server sends none.
        var page = string.IsNullOrEmpty(code.VerificationUrl)
            ? "https://solnoro.example/device" : code.VerificationUrl;
        // The code is escaped with Uri.EscapeDataString, so a space becomes %20 in the query.
        _waitUrl = page + "?code=" + Uri.EscapeDataString(code.Code);
        StartWaiting(L.BrowserWaiting, code.Code);
        await Launch(_waitUrl);

        // 等待期间没有验证码输入，用服务器给出的过期时间做等待上限。
        var expiry = TimeSpan.FromSeconds(code.ExpiresIn > 0 ? code.ExpiresIn : 600);
        await WaitForAuth(ct => State.Api.CheckDeviceCodeAsync(code.Code, ct), TimeSpan.FromSeconds(2), expiry);
    }

    // ===== Telegram 登录：登录码 =====
    // 拿登录码 → 打开 Telegram 机器人让用户确认身份 → 轮询。
    // 先尝试 tg:// 深链直接打开客户端，打不开时退回 t.me 网页链接。
    private async void OnTelegram(object sender, RoutedEventArgs e)
    {
        ClearMessages();
        SetBusy(true);
        var code = await State.Api.GetTelegramCodeAsync(CancellationToken.None);
        SetBusy(false);
        if (!code.Success || string.IsNullOrEmpty(code.Code))
        {
            ShowError(code.ErrorText);
            return;
        }
        // Fallback bot name for when the server omits BotUsername.
        var bot = string.IsNullOrEmpty(code.BotUsername) ? "solnoro_bot" : code.BotUsername;
        // The bot receives "login_" plus the code as its start parameter.
        _waitUrl = "https://t.me/" + bot + "?start=login_" + code.Code;   // 「重新打开」按钮复用
        StartWaiting(L.TelegramWaiting, null);
        var deepLink = "tg://resolve?domain=" + bot + "&start=login_" + code.Code;
        // LaunchUriAsync reports false when nothing handles the tg: scheme, and then the t.me web
        // link is opened instead.
        if (!await Windows.System.Launcher.LaunchUriAsync(new Uri(deepLink)))
            await Launch(_waitUrl);

        // Unlike the device code, the Telegram wait has a fixed limit: 3 minutes, polled every 1.5
        // s.
        await WaitForAuth(ct => State.Api.CheckTelegramCodeAsync(code.Code, ct), TimeSpan.FromSeconds(1.5), TimeSpan.FromMinutes(3));
    }

    private void StartWaiting(string text, string code)
    {
        WaitText.Text = text;
        // Only the device-code flow passes a code to display; Google and Telegram pass null, which
        // hides the block.
        CodeBlock.Visibility = code == null ? Visibility.Collapsed : Visibility.Visible;
        CodeText.Text = code ?? "";
        Show(WaitPanel);
    }

    /// <summary>轮询授权结果。成功 → 进入应用；超时/失败 → 回到登录表单并提示。</summary>
    private async Task WaitForAuth(Func<CancellationToken, Task<AuthResult>> check,
                                   TimeSpan interval, TimeSpan timeout)
    {
        // Cancel the previous wait before creating the new token, so a second click supersedes the
        // first poll.
        _waitCts?.Cancel();
        _waitCts = new CancellationTokenSource();
        AuthResult auth;
        try
        {
            auth = await State.Api.PollAsync(check, interval, timeout, _waitCts.Token);
        }
        catch (OperationCanceledException)
        {
            // Whoever cancelled has already set the panel, so nothing in the UI is touched here.
            return;   // 用户主动取消，已经回到表单
        }
        // A result without a token counts as failure. Every non-success outcome is reported as
        // expired.
        if (auth.Success && !string.IsNullOrEmpty(auth.Token))
            await Finish(auth);
        else
        {
            Show(MainPanel);
            ShowError(L.LoginExpired);
        }
    }

    private async void OnOpenAgain(object sender, RoutedEventArgs e)
    {
        if (_waitUrl != null)
            await Launch(_waitUrl);
    }

    private void OnCancelWait(object sender, RoutedEventArgs e)
    {
        // Cancelling makes the pending WaitForAuth return through its catch without touching the
        // UI, so the form is shown here.
        _waitCts?.Cancel();
        Show(MainPanel);
    }

    private void OnToggleMode(object sender, RoutedEventArgs e)
    {
        _registerMode = !_registerMode;
        SubmitButton.Content = _registerMode ? L.SignUp : L.SignIn;
        ToggleModeLink.Content = _registerMode ? L.HaveAccount : L.NoAccount;
        ForgotLink.Visibility = _registerMode ? Visibility.Collapsed : Visibility.Visible;
        ClearMessages();
    }

    private void OnPasswordKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Enter in the password box goes down the same path as the submit button.
        if (e.Key == Windows.System.VirtualKey.Enter)
            OnSubmit(sender, e);
    }

    private async void OnSubmit(object sender, RoutedEventArgs e)
    {
        ClearMessages();
        var email = EmailBox.Text.Trim();
        var password = PasswordBox.Password;
        if (email.Length == 0 || password.Length == 0)
        {
            ShowError(L.FillEmailPassword);
            return;
        }
        // Length is only checked at registration; for login the server decides.
        if (_registerMode && password.Length < 8)
        {
            ShowError(L.PasswordTooShort);
            return;
        }

        SetBusy(true);
        var auth = _registerMode
            ? await State.Api.RegisterAsync(email, password, CancellationToken.None)
            : await State.Api.LoginAsync(email, password, CancellationToken.None);
        SetBusy(false);

        if (auth.Success && !string.IsNullOrEmpty(auth.Token))
        {
            await Finish(auth);
            return;
        }

        // 注册成功但需要验证邮箱，或登录遇到未验证邮箱 → 切到验证码输入。
        if (auth.NeedsVerification
            || (_registerMode && auth.Success)
            || auth.ErrorCode == "EMAIL_NOT_VERIFIED")
        {
            // Prefer the address the server returns over the typed one.
            _pendingEmail = auth.Email ?? email;
            // Only the unverified-login path requests a code here; the result of that resend is
            // not checked.
            if (auth.ErrorCode == "EMAIL_NOT_VERIFIED")
                await State.Api.ResendCodeAsync(_pendingEmail, CancellationToken.None);
            ShowCodePanel(CodeMode.VerifyEmail);
            return;
        }
        ShowError(auth.ErrorText);
    }

    private async void OnForgot(object sender, RoutedEventArgs e)
    {
        ClearMessages();
        var email = EmailBox.Text.Trim();
        if (email.Length == 0)
        {
            // The same message as the submit form is reused, although only the email is needed
            // here.
            ShowError(L.FillEmailPassword);
            return;
        }
        SetBusy(true);
        var result = await State.Api.RequestPasswordResetAsync(email, CancellationToken.None);
        SetBusy(false);
        if (!result.Success)
        {
            ShowError(result.ErrorText);
            return;
        }
        // Stored only after the server accepts the request, so the panel never targets an
        // unaccepted address.
        _pendingEmail = email;
        ShowCodePanel(CodeMode.ResetPassword);
    }

    private void ShowCodePanel(CodeMode mode)
    {
        _codeMode = mode;
        CodeHint.Text = L.CodeSent(_pendingEmail);
        // Clear the inputs from any earlier use of the panel.
        CodeBox.Text = "";
        NewPasswordBox.Password = "";
        NewPasswordBox.Visibility = mode == CodeMode.ResetPassword ? Visibility.Visible : Visibility.Collapsed;
        // The resend link is offered only for email verification.
        ResendLink.Visibility = mode == CodeMode.VerifyEmail ? Visibility.Visible : Visibility.Collapsed;
        Show(CodePanel);
    }

    private async void OnConfirmCode(object sender, RoutedEventArgs e)
    {
        ClearMessages();
        var code = CodeBox.Text.Trim();
        // An empty code is ignored without a message or busy state.
        if (code.Length == 0)
            return;

        SetBusy(true);
        if (_codeMode == CodeMode.VerifyEmail)
        {
            var result = await State.Api.VerifyEmailAsync(_pendingEmail, code, CancellationToken.None);
            SetBusy(false);
            if (result.Success && !string.IsNullOrEmpty(result.Token))
            {
                await Finish(result);
                return;
            }
            // 只验证成功没拿到 token → 用刚才输入的密码重新登录。
            if (result.Success)
            {
                // Logs in again with the password still in the main form. If this fails, the form
                // is shown without an error.
                var login = await State.Api.LoginAsync(_pendingEmail, PasswordBox.Password, CancellationToken.None);
                if (login.Success && !string.IsNullOrEmpty(login.Token))
                {
                    await Finish(login);
                    return;
                }
                Show(MainPanel);
            }
            else
            {
                ShowError(result.ErrorText);
            }
        }
        else
        {
            var newPassword = NewPasswordBox.Password;
            if (newPassword.Length < 8)
            {
                // Busy was set above, so it must be cleared before this early return, or the
                // buttons would stay disabled.
                SetBusy(false);
                ShowError(L.PasswordTooShort);
                return;
            }
            var result = await State.Api.ConfirmPasswordResetAsync(_pendingEmail, code, newPassword, CancellationToken.None);
            SetBusy(false);
            if (!result.Success)
            {
                ShowError(result.ErrorText);
                return;
            }
            // The old password is cleared so the user enters the new one.
            PasswordBox.Password = "";
            Show(MainPanel);
            ShowNotice(L.PasswordResetDone);
        }
    }

    private async void OnResend(object sender, RoutedEventArgs e)
    {
        // Runs without SetBusy, so the buttons stay enabled during the resend.
        var result = await State.Api.ResendCodeAsync(_pendingEmail, CancellationToken.None);
        if (!result.Success)
            ShowError(result.ErrorText);
        else
            ShowNotice(L.CodeSent(_pendingEmail));
    }

    private void OnBack(object sender, RoutedEventArgs e)
    {
        ClearMessages();
        Show(MainPanel);
    }

    // ===== 完成登录后的跳转 =====
    // 与自动登录流程共用 Services/AppState.CompleteSignInAsync()。
    private async Task Finish(AuthResult auth)
    {
        // Cancelling here stops any poll from completing a second sign-in.
        _waitCts?.Cancel();
        SetBusy(true);
        // The shell is shown before CompleteSignInAsync runs.
        App.Current.Window.ShowShell();   // 壳层先铺好
        await State.CompleteSignInAsync(auth);
    }

    // ===== UI 辅助 =====

    private void Show(UIElement panel)
    {
        // Exactly one of the three panels is visible at a time.
        MainPanel.Visibility = panel == MainPanel ? Visibility.Visible : Visibility.Collapsed;
        WaitPanel.Visibility = panel == WaitPanel ? Visibility.Visible : Visibility.Collapsed;
        CodePanel.Visibility = panel == CodePanel ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SetBusy(bool busy)
    {
        // Busy disables submit, confirm and the three external sign-in buttons; links and the
        // other controls stay enabled.
        SubmitButton.IsEnabled = ConfirmButton.IsEnabled = !busy;
        TelegramButton.IsEnabled = BrowserButton.IsEnabled = GoogleButton.IsEnabled = !busy;
    }

    private void ShowError(string text)
    {
        // Error and notice bars are mutually exclusive.
        Notice.IsOpen = false;
        Error.Message = text;
        Error.IsOpen = true;
    }

    private void ShowNotice(string text)
    {
        Error.IsOpen = false;
        Notice.Message = text;
        Notice.IsOpen = true;
    }

    private void ClearMessages()
    {
        Error.IsOpen = false;
        Notice.IsOpen = false;
    }

    /// <summary>
    /// Converts the WinRT async operation into a Task&lt;bool&gt;, so it can be awaited here and
    /// returned from the Google URL callback.
    /// </summary>
    private static Task<bool> Launch(string url) => Windows.System.Launcher.LaunchUriAsync(new Uri(url)).AsTask();
}
