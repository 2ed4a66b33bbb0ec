using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SolnoRo.Core.Auth;

public sealed record GoogleSignInResult(bool Success, GoogleSignInError Error, string? IdToken);

/// <summary>
/// Вход через Google для настольного приложения: OAuth 2.0 с PKCE и ответом на loopback-адрес.
/// Браузер открывает страницу входа, Google возвращает код на 127.0.0.1, код меняется на id_token.
/// </summary>
public sealed class GoogleDesktopAuth
{
    public const string ClientId = "solnoro-desktop.apps.googleusercontent.com";
    public const string AuthorizeUrl = "https://accounts.google.com/o/oauth2/v2/auth";
    public const string TokenUrl = "https://oauth2.googleapis.com/token";

    private readonly HttpClient _http;

    public GoogleDesktopAuth(HttpMessageHandler? handler = null)
    {
        _http = new HttpClient(handler ?? new SocketsHttpHandler { ConnectTimeout = TimeSpan.FromSeconds(10) })
        {
            Timeout = TimeSpan.FromSeconds(20),
        };
    }

    public async Task<GoogleSignInResult> SignInAsync(Func<string, Task<bool>> launch, TimeSpan timeout, CancellationToken ct)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            var redirect = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
            var state = RandomUrlSafe(16);
            var verifier = RandomUrlSafe(32);
            var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
            var url = AuthorizeUrl + "?client_id=" + Uri.EscapeDataString(ClientId)
                + "&redirect_uri=" + Uri.EscapeDataString(redirect)
                + "&response_type=code&scope=" + Uri.EscapeDataString("openid email profile")
                + "&state=" + state + "&code_challenge=" + challenge + "&code_challenge_method=S256";

            if (!await launch(url).ConfigureAwait(false))
                return Fail(GoogleSignInError.BrowserFailed);

            using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
            wait.CancelAfter(timeout);
            Dictionary<string, string> query;
            try
            {
                // Чужие запросы (favicon, вкладка с другим state) пропускаем и ждём дальше.
                do query = await ReceiveRedirectAsync(listener, wait.Token).ConfigureAwait(false);
                while (!query.TryGetValue("state", out var got) || got != state);
            }
            catch (OperationCanceledException)
            {
                return Fail(ct.IsCancellationRequested ? GoogleSignInError.Cancelled : GoogleSignInError.TimedOut);
            }

            if (query.TryGetValue("error", out var error))
                return Fail(error == "access_denied" ? GoogleSignInError.Denied : GoogleSignInError.ExchangeFailed);
            if (!query.TryGetValue("code", out var code))
                return Fail(GoogleSignInError.ExchangeFailed);

            var idToken = await ExchangeAsync(code, verifier, redirect, ct).ConfigureAwait(false);
            return idToken is null ? Fail(GoogleSignInError.ExchangeFailed) : new GoogleSignInResult(true, GoogleSignInError.None, idToken);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return Fail(GoogleSignInError.Cancelled);
        }
        finally { listener.Stop(); }
    }

    private static GoogleSignInResult Fail(GoogleSignInError error) => new(false, error, null);

    /// <summary>Один запрос браузера на loopback-адрес: параметры строки запроса и короткая страница в ответ.</summary>
    private static async Task<Dictionary<string, string>> ReceiveRedirectAsync(TcpListener listener, CancellationToken ct)
    {
        using var client = await listener.AcceptTcpClientAsync(ct).ConfigureAwait(false);
        await using var stream = client.GetStream();
        using var reader = new StreamReader(stream, Encoding.ASCII, false, 8192, leaveOpen: true);
        var requestLine = await reader.ReadLineAsync(ct).ConfigureAwait(false) ?? "";
        var target = requestLine.Split(' ').ElementAtOrDefault(1) ?? "/";
        var query = new Dictionary<string, string>();
        var q = target.IndexOf('?');
        if (q >= 0)
            foreach (var pair in target[(q + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var kv = pair.Split('=', 2);
                query[Uri.UnescapeDataString(kv[0])] = kv.Length > 1 ? Uri.UnescapeDataString(kv[1].Replace('+', ' ')) : "";
            }

        var body = Encoding.UTF8.GetBytes("<html><body>Вход выполнен. Вернитесь в приложение SolnoRo.</body></html>");
        var head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\n" +
            $"Content-Length: {body.Length}\r\nConnection: close\r\n\r\n");
        await stream.WriteAsync(head, ct).ConfigureAwait(false);
        await stream.WriteAsync(body, ct).ConfigureAwait(false);
        return query;
    }

    private async Task<string?> ExchangeAsync(string code, string verifier, string redirect, CancellationToken ct)
    {
        try
        {
            using var resp = await _http.PostAsync(TokenUrl, new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["code"] = code,
                ["client_id"] = ClientId,
                ["redirect_uri"] = redirect,
                ["grant_type"] = "authorization_code",
                ["code_verifier"] = verifier,
            }), ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return null;
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            return doc.RootElement.TryGetProperty("id_token", out var t) ? t.GetString() : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException && !ct.IsCancellationRequested)
        {
            return null;
        }
    }

    private static string RandomUrlSafe(int bytes) => Base64Url(RandomNumberGenerator.GetBytes(bytes));

    private static string Base64Url(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
