/*
 * Wraps the server's JSON HTTP API. Each public call builds a path or an anonymous body and goes
 * through GetAsync or PostAsync into SendAsync, which picks a route, retries, and turns transport
 * failures into a failed result of the requested ApiResult type instead of an exception. Routing
 * goes primary address first, then the fallback host, where non-GET calls are tunnelled as GET
 * with the method and a base64 body in headers. A successful fallback makes that route preferred
 * for ten minutes through _fallbackUntilTicks, which concurrent calls share via Interlocked.
 * TrySendAsync raises SessionRevoked when a sent token is rejected or the user is reported
 * blocked.
 */
namespace SolnoRo.Core.Api;

using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using SolnoRo.Core.Platform;

/// <summary>HTTP-клиент API v2.</summary>
public sealed class OrrisApi : ISessionApi
{
    public const string BaseUrl = "https://appapi.service.example/api/v2/";
    public const string FallbackUrl = "https://api.fallback.example/api/v2/";
    /// <summary>
    /// Limit, in UTF-8 bytes, on a JSON body that may take the fallback route. Base64 grows it by a
    /// third, so 6144 bytes become 8192 header characters.
    /// </summary>
    internal const int MaxTunnelBody = 6144;

    /// <summary>
    /// UTC tick count until which the fallback route is tried first; 0 means no preference. It is
    /// read and written only through Interlocked, so concurrent calls always see a whole 64-bit
    /// value.
    /// </summary>
    private long _fallbackUntilTicks;
    private static readonly TimeSpan StickyFallback = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Applies only to primary attempts. Fallback attempts are bounded by the client's 25-second
    /// Timeout and the caller's token.
    /// </summary>
    private static readonly TimeSpan PrimaryAttemptTimeout = TimeSpan.FromSeconds(15);

    private readonly HttpClient _http;
    private readonly DeviceIdentity _device;

    public const string PayPageUrl = "https://pay.service.example/";
    /// <summary>
    /// Invoked anew for every request, so a login or logout takes effect without rebuilding the
    /// client. A null or empty result means no Authorization header is sent.
    /// </summary>
    private readonly Func<string> _token;

    /// <summary>Срабатывает при блокировке пользователя / отзыве сессии сервером.</summary>
    public event Action<string?>? SessionRevoked;

    /// <summary>
    /// When no handler is given, one is created with all decompression methods and a 10-second
    /// connect timeout. The default headers set here go on every request, including attachment
    /// downloads and fallback calls.
    /// </summary>
    public OrrisApi(DeviceIdentity device, Func<string> token, HttpMessageHandler? handler = null)
    {
        _device = device;
        _token = token;
        _http = new HttpClient(handler ?? new SocketsHttpHandler
        {
            AutomaticDecompression = DecompressionMethods.All,
            ConnectTimeout = TimeSpan.FromSeconds(10),
        })
        {
            // Exceeds PrimaryAttemptTimeout, so on primary attempts the 15-second linked
            // cancellation fires first. Both outcomes surface as cancellation and are caught in
            // TrySendAsync.
            Timeout = TimeSpan.FromSeconds(25),
        };
        _http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // Added without validation, so a user-agent value that does not parse as strict product
        // tokens is still sent.
        _http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", device.UserAgent);
        _http.DefaultRequestHeaders.TryAddWithoutValidation("X-Device-Id", device.Hwid);
        _http.DefaultRequestHeaders.TryAddWithoutValidation("X-Platform", "windows");
    }

    // ===== Авторизация =====

    public Task<AuthResult> LoginAsync(string email, string password, CancellationToken ct) =>
        PostAsync<AuthResult>("auth/login", new
        {
            email,
            password,
            hwid = _device.Hwid,
            platform = "windows",
        }, ct);

    public Task<AuthResult> RegisterAsync(string email, string password, CancellationToken ct) =>
        PostAsync<AuthResult>("auth/register", new
        {
            email,
            password,
            hwid = _device.Hwid,
            platform = "windows",
        }, ct);

    public Task<AuthResult> VerifyEmailAsync(string email, string code, CancellationToken ct) =>
        PostAsync<AuthResult>("auth/verify-email", new
        {
            email,
            code,
            hwid = _device.Hwid,
        }, ct);

    public Task<ApiResult> ResendCodeAsync(string email, CancellationToken ct) =>
        PostAsync<ApiResult>("auth/resend-code", new { email }, ct);

    public Task<ApiResult> RequestPasswordResetAsync(string email, CancellationToken ct) =>
        PostAsync<ApiResult>("auth/password-reset/request", new { email }, ct);

    public Task<ApiResult> ConfirmPasswordResetAsync(string email, string code, string newPassword, CancellationToken ct) =>
        PostAsync<ApiResult>("auth/password-reset/confirm", new { email, code, newPassword }, ct);

    public Task<AuthResult> LoginWithGoogleAsync(string idToken, CancellationToken ct) =>
        PostAsync<AuthResult>("auth/google", new
        {
            idToken,
            hwid = _device.Hwid,
            platform = "windows",
        }, ct);

    public Task<TelegramCodeResult> GetTelegramCodeAsync(CancellationToken ct) =>
        GetAsync<TelegramCodeResult>("auth/telegram/code", ct);

    public Task<AuthResult> CheckTelegramCodeAsync(string code, CancellationToken ct) =>
        GetAsync<AuthResult>("auth/telegram/check/" + Uri.EscapeDataString(code), ct);

    public Task<DeviceCodeResult> GetDeviceCodeAsync(CancellationToken ct) =>
        GetAsync<DeviceCodeResult>("auth/device/code", ct);

    public Task<AuthResult> CheckDeviceCodeAsync(string code, CancellationToken ct) =>
        GetAsync<AuthResult>("auth/device/check/" + Uri.EscapeDataString(code), ct);

    /// <summary>Ожидание привязки входа по коду (Telegram/браузер).</summary>
    public async Task<AuthResult> PollAsync(Func<CancellationToken, Task<AuthResult>> check,
        TimeSpan interval, TimeSpan timeout, CancellationToken ct)
    {
        // The deadline uses the wall clock. With a 3-second interval and a 60-second timeout there
        // are at most about 20 checks, fewer if each request is slow.
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            var r = await check(ct).ConfigureAwait(false);
            // Success without a token counts as still pending, so polling continues.
            if (r.Success && !string.IsNullOrEmpty(r.Token))
                return r;
            // A server-reported expiry ends polling at once, with the same result as running out
            // of time.
            if (string.Equals(r.Status, "expired", StringComparison.OrdinalIgnoreCase))
                return new AuthResult { Success = false, Status = "expired" };
            // The delay observes ct, so cancelling throws out of PollAsync instead of returning a
            // result.
            await Task.Delay(interval, ct).ConfigureAwait(false);
        }
        return new AuthResult { Success = false, Status = "expired" };
    }

    // ===== Профиль =====

    public Task<ProfileResult> GetProfileAsync(CancellationToken ct = default) =>
        GetAsync<ProfileResult>("user/profile", ct);

    public Task<SubscriptionResult> GetSubscriptionAsync(CancellationToken ct = default) =>
        GetAsync<SubscriptionResult>("user/subscription", ct);

    public Task<ApiResult> EnsureKeyAsync(CancellationToken ct = default) =>
        PostAsync<ApiResult>("user/generate-key", new
        {
            hwid = _device.Hwid,
            platform = "windows",
        }, ct);

    public Task<DevicesResult> GetDevicesAsync(CancellationToken ct = default) =>
        GetAsync<DevicesResult>("user/devices", ct);

    public Task<DevicesResult> DeleteDeviceAsync(string hwid, CancellationToken ct = default) =>
        SendAsync<DevicesResult>(HttpMethod.Delete, "user/devices/" + Uri.EscapeDataString(hwid),
            null, ct, Auth.Session);

    public Task<PromoResult> RedeemPromoAsync(string code, CancellationToken ct) =>
        PostAsync<PromoResult>("promo/redeem", new { code }, ct);

    public Task<AppConfigResult> GetAppConfigAsync(CancellationToken ct = default) =>
        GetAsync<AppConfigResult>("app-config?platform=windows", ct);

    public Task<VersionResult> CheckVersionAsync(string lang, CancellationToken ct) =>
        GetAsync<VersionResult>($"version/check?version={Uri.EscapeDataString(DeviceIdentity.AppVersion)}" +
            $"&build={Uri.EscapeDataString(DeviceIdentity.AppBuild)}&platform=windows&lang={lang}", ct);

    public Task<WhoAmIResult> WhoAmIAsync(string networkType, CancellationToken ct = default) =>
        GetAsync<WhoAmIResult>("user/network/whoami?network_type=" + Uri.EscapeDataString(networkType), ct);

    /// <summary>
    /// Тарифы: с токеном — персональные.
    /// Без токена или при отказе сервера (не сетевом сбое) — публичный каталог без авторизации.
    /// </summary>
    public async Task<PlansResult> GetPlansAsync(CancellationToken ct = default)
    {
        // Without a token the request goes out with Auth.None: no header and no chance of
        // SessionRevoked.
        if (string.IsNullOrEmpty(_token()))
            return await SendAsync<PlansResult>(HttpMethod.Get, "payments/plans", null, ct,
                Auth.None).ConfigureAwait(false);

        // Optional still sends the token, but a rejection here does not revoke the session; it
        // only drops to the public catalog below. A network failure is returned as is, because an
        // anonymous retry would use the same network.
        var personal = await SendAsync<PlansResult>(HttpMethod.Get, "payments/plans", null, ct,
            Auth.Optional).ConfigureAwait(false);
        if (personal.Success || personal.NetworkFailure) return personal;

        return await SendAsync<PlansResult>(HttpMethod.Get, "payments/plans", null, ct,
            Auth.None).ConfigureAwait(false);
    }

    public Task<OrderResult> CreateOrderAsync(string planId, string currency, CancellationToken ct = default) =>
        PostAsync<OrderResult>("payments/create-order", new { planId, currency }, ct);

    public Task<SupportMessagesResult> GetSupportMessagesAsync(CancellationToken ct = default) =>
        GetAsync<SupportMessagesResult>("user/support/messages", ct);

    public Task<SupportSendResult> SendSupportMessageAsync(string content, CancellationToken ct, long? replyTo = null) =>
        PostAsync<SupportSendResult>("user/support/messages", SupportMessageBody(content, replyTo), ct);

    public Task<SupportSendResult> SendSupportAttachmentAsync(string filename, string mime, byte[] data,
        string content, CancellationToken ct, long? replyTo = null) =>
        PostAsync<SupportSendResult>("user/support/attachments",
            SupportAttachmentBody(filename, mime, data, content, replyTo), ct);

    /// <summary>
    /// replyTo is included only when it is positive. A null, zero or negative value yields a body
    /// with content alone.
    /// </summary>
    internal static object SupportMessageBody(string content, long? replyTo) =>
        replyTo is > 0 ? new { content, replyTo = replyTo.Value } : new { content };

    internal static object SupportAttachmentBody(string filename, string mime, byte[] data,
        string content, long? replyTo)
    {
        // The whole file is embedded as base64, about 4/3 of its size. Once the JSON passes
        // MaxTunnelBody, SendAsync never sends it over the fallback route.
        var base64 = Convert.ToBase64String(data);
        return replyTo is > 0
            ? new { filename, mime, base64, content, replyTo = replyTo.Value }
            : new { filename, mime, base64, content };
    }

    public async Task<byte[]?> DownloadAttachmentAsync(string url, CancellationToken ct)
    {
        // A leading slash marks a server-relative path. It is resolved against BaseUrl's host and
        // replaces its whole path, so "/files/a.png" becomes /files/a.png on that host. Other
        // strings are used unchanged.
        var target = url.StartsWith('/') ? new Uri(new Uri(OrrisApi.BaseUrl), url).ToString() : url;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, target);
            var token = _token();
            // The token is attached only when the target is HTTPS on the primary or fallback API
            // host, so links to other hosts never receive it.
            if (!string.IsNullOrEmpty(token) && IsApiHost(req.RequestUri))
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            // A non-success status gives null, the same as a network error. A cancelled call also
            // ends as a caught TaskCanceledException and returns null rather than throwing.
            return resp.IsSuccessStatusCode ? await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false) : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Host matching ignores case and port. Relative or plain-HTTP URIs never match.
    /// </summary>
    private static bool IsApiHost(Uri? uri)
    {
        if (uri == null || !uri.IsAbsoluteUri || uri.Scheme != Uri.UriSchemeHttps)
            return false;
        return string.Equals(uri.Host, new Uri(BaseUrl).Host, StringComparison.OrdinalIgnoreCase)
            || string.Equals(uri.Host, new Uri(FallbackUrl).Host, StringComparison.OrdinalIgnoreCase);
    }

    public Task<ApiResult> MarkSupportReadAsync(long messageId, CancellationToken ct) =>
        PostAsync<ApiResult>("user/support/read", new { messageId }, ct);

    // ===== Сессии (ISessionApi) =====

    public Task<SessionStartResult> StartSessionAsync(string serverName, string protocol, CancellationToken ct) =>
        PostAsync<SessionStartResult>("sessions/start", new
        {
            hwid = _device.Hwid,
            serverName,
            protocol,
            platform = "windows",
        }, ct);

    public Task<ApiResult> SessionHeartbeatAsync(long sessionId, CancellationToken ct) =>
        PostAsync<ApiResult>("sessions/heartbeat", new { sessionId }, ct);

    public Task<ApiResult> EndSessionAsync(long sessionId, CancellationToken ct) =>
        PostAsync<ApiResult>("sessions/end", new { sessionId }, ct);

    // ===== HTTP =====

    private Task<T> GetAsync<T>(string path, CancellationToken ct) where T : ApiResult, new() =>
        SendAsync<T>(HttpMethod.Get, path, null, ct);

    private Task<T> PostAsync<T>(string path, object body, CancellationToken ct) where T : ApiResult, new() =>
        SendAsync<T>(HttpMethod.Post, path, body, ct);

    /// <summary>Кто аутентифицирует запрос (между собой взаимоисключительно).</summary>
    private enum Auth
    {
        /// <summary>Токен сессии; при отклонении — выход.</summary>
        Session,
        /// <summary>Токен при наличии; отклонение не отзывает сессию.</summary>
        Optional,
        /// <summary>Всегда без авторизации.</summary>
        None,
    }

    /// <summary>Запросы временно идут через резервный адрес.</summary>
    public bool UsingFallback => DateTime.UtcNow.Ticks < Interlocked.Read(ref _fallbackUntilTicks);

    /// <summary>
    /// Order of routes: the sticky fallback when active, then primary attempts, then the fallback.
    /// Example: a GET that fails twice on the primary waits 600 ms between tries, then goes to the
    /// fallback; if that answers, stickiness is set to now plus ten minutes. Any HTTP response from
    /// the primary, even an error status, counts as reachable, because TrySendAsync returns null
    /// only on transport failures.
    /// </summary>
    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken ct,
        Auth auth = Auth.Session) where T : ApiResult, new()
    {
        // Serialized once with default options and reused for every attempt. The case-insensitive
        // Json options are used only for reading.
        var json = body != null ? JsonSerializer.Serialize(body) : null;
        // A null body is always tunnelable. Larger bodies can only go to the primary address.
        bool tunnelable = json == null || Encoding.UTF8.GetByteCount(json) <= MaxTunnelBody;

        // Залипание: пока оно активно, сначала пробуем резервный маршрут.
        if (UsingFallback && tunnelable)
        {
            // If the sticky attempt fails, control falls through to the primary route. The
            // fallback may then be tried a second time at the end of the same call.
            var sticky = await TrySendAsync<T>(method, path, json, true, auth, ct).ConfigureAwait(false);
            if (sticky != null) return sticky;
        }

        // Non-GET calls get a single primary attempt, because a timed-out request may already have
        // been applied and repeating it could duplicate the change.
        int attempts = method == HttpMethod.Get ? 2 : 1; // мутации не повторяем вслепую (no-dupe)
        for (int attempt = 1; attempt <= attempts; attempt++)
        {
            var result = await TrySendAsync<T>(method, path, json, false, auth, ct).ConfigureAwait(false);
            if (result != null)
            {
                // Any primary answer ends stickiness for all later calls.
                Interlocked.Exchange(ref _fallbackUntilTicks, 0);
                return result;
            }
            // The pause falls only between attempts, never after the last one.
            if (attempt < attempts)
                await Task.Delay(600, ct).ConfigureAwait(false);
        }

        if (tunnelable)
        {
            var fb = await TrySendAsync<T>(method, path, json, true, auth, ct).ConfigureAwait(false);
            if (fb != null)
            {
                // The window restarts from now only on this final fallback success. Sticky
                // successes above do not extend it.
                Interlocked.Exchange(ref _fallbackUntilTicks, (DateTime.UtcNow + StickyFallback).Ticks);
                return fb;
            }
        }
        // HttpStatus 0 marks that no server response was received.
        return new T { Success = false, HttpStatus = 0, Message = "Нет связи с сервером" };
    }

    private async Task<T?> TrySendAsync<T>(HttpMethod method, string path, string? json, bool fallback,
        Auth auth, CancellationToken ct) where T : ApiResult, new()
    {
        // Linking makes the caller's token cancel the attempt as well; only primary attempts add
        // their own 15-second cutoff.
        using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        if (!fallback)
            attemptCts.CancelAfter(PrimaryAttemptTimeout);
        try
        {
            // Auth.None never calls the token provider.
            var token = auth == Auth.None ? null : _token();
            using var req = BuildRequest(method, path, json, fallback, token);
            using var resp = await _http.SendAsync(req, attemptCts.Token).ConfigureAwait(false);
            // The body is read even on error statuses, so error fields from the server reach the
            // caller.
            var payload = await resp.Content.ReadAsStringAsync(attemptCts.Token).ConfigureAwait(false);
            var result = Deserialize<T>(payload);
            result.HttpStatus = (int)resp.StatusCode;
            // A non-2xx status forces Success to false even if the body claimed success. A 2xx
            // status keeps whatever the body said.
            if (!resp.IsSuccessStatusCode)
                result.Success = false;

            // Checks whether a token was actually attached, so a 401 on a request sent without one
            // does not revoke the session.
            bool authed = req.Headers.Authorization != null;
            // Optional calls never raise SessionRevoked, whatever the status.
            if (auth != Auth.Optional)
            {
                if (resp.StatusCode == HttpStatusCode.Unauthorized && authed)
                    SessionRevoked?.Invoke(null);
                else if (result.ErrorCode == "USER_BLOCKED")
                    SessionRevoked?.Invoke(result.ErrorText);
            }
            return result;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                                        or OperationCanceledException or IOException)
        {
            return null;
        }
    }

    internal static HttpRequestMessage BuildRequest(HttpMethod method, string path, string? json,
        bool fallback, string? token)
    {
        var url = (fallback ? FallbackUrl : BaseUrl) + path;
        // A fresh 32-hex-digit GUID makes every fallback URL distinct. "&" is used when the path
        // already has a query, so "app-config?platform=windows" gets "&_r=…".
        if (fallback)
            url += (path.Contains('?') ? "&" : "?") + "_r=" + Guid.NewGuid().ToString("N");

        // On the fallback route every non-GET is sent as GET with no content; the real method and
        // base64 JSON travel in headers. A fallback GET is sent unchanged.
        bool tunnel = fallback && method != HttpMethod.Get;
        var req = new HttpRequestMessage(tunnel ? HttpMethod.Get : method, url);
        if (!string.IsNullOrEmpty(token))
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (tunnel)
        {
            req.Headers.TryAddWithoutValidation("X-Orris-Method", method.Method);
            if (json != null)
                req.Headers.TryAddWithoutValidation("X-Orris-Body",
                    Convert.ToBase64String(Encoding.UTF8.GetBytes(json)));
        }
        else if (json != null)
        {
            req.Content = new StringContent(json, Encoding.UTF8, "application/json");
        }
        return req;
    }

    /// <summary>
    /// A blank payload, a JSON null, or malformed JSON all yield a failed T rather than an
    /// exception. The caller still sets HttpStatus on it.
    /// </summary>
    private static T Deserialize<T>(string? payload) where T : ApiResult, new()
    {
        if (string.IsNullOrWhiteSpace(payload))
            return new T { Success = false, Message = "Пустой ответ сервера" };
        try
        {
            return JsonSerializer.Deserialize<T>(payload, Json) ?? new T { Success = false };
        }
        catch (JsonException)
        {
            return new T { Success = false, Message = "Сервер временно недоступен" };
        }
    }

    /// <summary>
    /// Case-insensitive names let camelCase fields bind to PascalCase properties. Quoted numbers
    /// such as "42" are also accepted.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
    };
}
