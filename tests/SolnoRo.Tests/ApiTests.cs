using System.Net.Http.Json;
using System.Text.Json;
using SolnoRo.Core.Api;
using SolnoRo.Core.Auth;
using SolnoRo.Core.Connection;
using SolnoRo.Core.Platform;
using SolnoRo.Core.Subscription;

namespace SolnoRo.Tests;

[Collection("stub")]
public class ApiTests(StubServer stub)
{
    private static readonly TimeSpan Poll = TimeSpan.FromMilliseconds(100);

    [Fact]
    public async Task Email_sign_up_verify_and_password_reset()
    {
        var email = stub.NewEmail();
        var api = new OrrisApi(StubServer.Device(), () => "", new Rewrite(stub.Url));

        var reg = await api.RegisterAsync(email, "password1", default);
        Assert.True(reg.Success && reg.NeedsVerification);
        var unverified = await api.LoginAsync(email, "password1", default);
        Assert.Equal("EMAIL_NOT_VERIFIED", unverified.ErrorCode);
        Assert.False(unverified.Success);

        Assert.False((await api.VerifyEmailAsync(email, "000000x", default)).Success);
        var verified = await api.VerifyEmailAsync(email, await stub.MailCode(email), default);
        Assert.False(string.IsNullOrEmpty(verified.Token));
        Assert.Equal(email, verified.User!.Email);

        Assert.True((await api.RequestPasswordResetAsync(email, default)).Success);
        Assert.True((await api.ConfirmPasswordResetAsync(email, await stub.MailCode(email), "password2", default)).Success);
        Assert.Equal("INVALID_CREDENTIALS", (await api.LoginAsync(email, "password1", default)).ErrorCode);
        Assert.False(string.IsNullOrEmpty((await api.LoginAsync(email, "password2", default)).Token));
    }

    [Fact]
    public async Task Device_code_sign_in_through_the_web_page()
    {
        var (_, email, _) = await stub.SignedIn();
        var api = new OrrisApi(StubServer.Device("hwid-browser"), () => "", new Rewrite(stub.Url));
        var code = await api.GetDeviceCodeAsync(default);
        Assert.True(code.Success && code.ExpiresIn > 0);

        var poll = api.PollAsync(ct => api.CheckDeviceCodeAsync(code.Code!, ct), Poll, TimeSpan.FromSeconds(10), default);
        await Task.Delay(300);
        Assert.False(poll.IsCompleted); // pending until the page approves
        var page = await stub.Http.PostAsync(new Uri(code.VerificationUrl!).PathAndQuery, new FormUrlEncodedContent(
            new Dictionary<string, string> { ["code"] = code.Code!, ["email"] = email, ["password"] = "password1" }));
        page.EnsureSuccessStatusCode();

        var auth = await poll;
        Assert.True(auth.Success);
        Assert.Equal(email, auth.User!.Email);
        var expired = await api.PollAsync(ct => api.CheckDeviceCodeAsync("NOSUCHCODE", ct), Poll, TimeSpan.FromSeconds(10), default);
        Assert.Equal("expired", expired.Status);
    }

    [Fact]
    public async Task Telegram_sign_in_through_the_bot()
    {
        var api = new OrrisApi(StubServer.Device(), () => "", new Rewrite(stub.Url));
        var code = await api.GetTelegramCodeAsync(default);
        Assert.Equal("solnoro_bot", code.BotUsername);

        var poll = api.PollAsync(ct => api.CheckTelegramCodeAsync(code.Code!, ct), Poll, TimeSpan.FromSeconds(10), default);
        (await stub.Http.PostAsJsonAsync("/stub/telegram/start", new { username = "rabbit", text = "/start login_" + code.Code })).EnsureSuccessStatusCode();

        var auth = await poll;
        Assert.False(string.IsNullOrEmpty(auth.Token));
        Assert.Equal("rabbit", auth.User!.TelegramUsername);
    }

    [Fact]
    public async Task Google_sign_in_end_to_end()
    {
        var handler = new Rewrite(stub.Url);
        var browser = new HttpClient(new Rewrite(stub.Url, redirects: false));
        // The "browser": the consent page redirects to the app's loopback listener, which it then opens.
        async Task<bool> Launch(string url)
        {
            var consent = await browser.GetAsync(url + "&login_hint=g.user%40example.test");
            _ = new HttpClient().GetAsync(consent.Headers.Location);
            return true;
        }

        var result = await new GoogleDesktopAuth(handler).SignInAsync(Launch, TimeSpan.FromSeconds(10), default);
        Assert.True(result.Success, result.Error.ToString());
        var api = new OrrisApi(StubServer.Device(), () => "", handler);
        var auth = await api.LoginWithGoogleAsync(result.IdToken!, default);
        Assert.Equal("g.user@example.test", auth.User!.Email);
        Assert.False((await api.LoginWithGoogleAsync(result.IdToken!, default)).Success); // an id token is used once
    }

    [Fact]
    public async Task Google_sign_in_failures()
    {
        var google = new GoogleDesktopAuth(new Rewrite(stub.Url));
        Assert.Equal(GoogleSignInError.BrowserFailed,
            (await google.SignInAsync(_ => Task.FromResult(false), TimeSpan.FromSeconds(5), default)).Error);
        Assert.Equal(GoogleSignInError.TimedOut,
            (await google.SignInAsync(_ => Task.FromResult(true), TimeSpan.FromMilliseconds(300), default)).Error);

        // The user refuses on the consent page: Google redirects with error=access_denied and the same state.
        var denied = await google.SignInAsync(url =>
        {
            var q = System.Web.HttpUtility.ParseQueryString(new Uri(url).Query);
            _ = new HttpClient().GetAsync($"{q["redirect_uri"]}?error=access_denied&state={q["state"]}");
            return Task.FromResult(true);
        }, TimeSpan.FromSeconds(10), default);
        Assert.Equal(GoogleSignInError.Denied, denied.Error);

        using var cts = new CancellationTokenSource(300);
        Assert.Equal(GoogleSignInError.Cancelled,
            (await google.SignInAsync(_ => Task.FromResult(true), TimeSpan.FromSeconds(10), cts.Token)).Error);
    }

    [Fact]
    public async Task Subscription_key_fetch_with_mirror_fallback_usage_and_cache()
    {
        var (api, _, _) = await stub.SignedIn("hwid-sub");
        Assert.Null((await api.GetProfileAsync()).User!.SubscriptionUrl);
        Assert.Equal("NO_KEY", (await api.GetSubscriptionAsync()).ErrorCode);
        Assert.True((await api.EnsureKeyAsync()).Success);
        var url = (await api.GetSubscriptionAsync()).Subscription!.SubscriptionUrl!;
        Assert.Equal(url, (await api.GetProfileAsync()).User!.SubscriptionUrl);

        var handler = new Rewrite(stub.Url);
        var client = new SubscriptionClient(StubServer.Device("hwid-sub"), handler);
        // No subscription yet: the expiry check serves only 0.0.0.0 entries, whose remarks become notices.
        var expired = ServerCatalog.Parse((await client.FetchAsync(url)).Json);
        Assert.True(expired.IsEmpty);
        Assert.Contains("Подписка истекла", expired.Notices);

        Assert.Equal(7, (await api.RedeemPromoAsync("SOLNORO7", default)).DaysGranted);
        handler.Down.Add(new Uri(url).Host);
        var snap = await client.FetchAsync(url);
        Assert.Equal($"https://{SubscriptionClient.MirrorHosts[0]}{new Uri(url).AbsolutePath}", snap.SourceUrl);
        Assert.Contains(ServerCatalog.Parse(snap.Json).Items, i => i.Kind == ServerKind.Location);
        Assert.Equal(100L * 1024 * 1024 * 1024, snap.Usage!.Total);
        Assert.InRange(snap.Usage.Expire!.Value, DateTimeOffset.UtcNow.AddDays(6.9), DateTimeOffset.UtcNow.AddDays(7.1));

        var path = Path.Combine(Path.GetTempPath(), "solnoro-" + Guid.NewGuid() + ".bin");
        var cache = new SubscriptionCache(path, new PlainDataProtector());
        cache.Save(snap);
        var back = cache.Load()!;
        Assert.Equal((snap.Json, snap.SourceUrl, snap.Usage), (back.Json, back.SourceUrl, back.Usage));
        cache.Clear();
        Assert.Null(cache.Load());
    }

    [Fact]
    public async Task Devices_listed_from_sign_in_and_subscription_then_deleted()
    {
        var (api, _, _) = await stub.SignedIn("hwid-a");
        await api.EnsureKeyAsync();
        var url = (await api.GetSubscriptionAsync()).Subscription!.SubscriptionUrl!;
        await new SubscriptionClient(new DeviceIdentity("hwid-b", "14", "Phone"), new Rewrite(stub.Url)).FetchAsync(url);

        var devices = await api.GetDevicesAsync();
        Assert.Equal(OrrisServer.Store.DeviceLimit, devices.Limit);
        Assert.Equal(["hwid-a", "hwid-b"], devices.Devices!.Select(d => d.Hwid));
        Assert.Equal(("Windows", "Phone"), (devices.Devices[1].Platform, devices.Devices[1].DeviceModel));

        var left = await api.DeleteDeviceAsync("hwid-b");
        Assert.Equal(["hwid-a"], left.Devices!.Select(d => d.Hwid));
        Assert.False((await api.DeleteDeviceAsync("hwid-b")).Success);
    }

    [Fact]
    public async Task Promo_extends_once_and_unknown_codes_fail()
    {
        var (api, _, _) = await stub.SignedIn();
        var first = await api.RedeemPromoAsync("solnoro7", default);
        Assert.True(first.Success);
        Assert.Equal("active", (await api.GetProfileAsync()).User!.SubscriptionStatus);
        Assert.Equal("PROMO_USED", (await api.RedeemPromoAsync("SOLNORO7", default)).ErrorCode);
        Assert.Equal("PROMO_NOT_FOUND", (await api.RedeemPromoAsync("NOPE", default)).ErrorCode);
    }

    [Fact]
    public async Task Plans_personal_prices_and_an_order_whose_amount_differs()
    {
        var anon = await new OrrisApi(StubServer.Device(), () => "", new Rewrite(stub.Url)).GetPlansAsync();
        var month = anon.Plans!.Single(p => p.Id == "month");
        Assert.Equal(new PlanDisplayPrice(299m, 399m, false), PlanPricing.Display(month, "RUB"));
        Assert.Null(PlanPricing.Display(month, "KZT"));

        var (api, _, _) = await stub.SignedIn();
        var plans = await api.GetPlansAsync();
        var shown = PlanPricing.Display(plans.Plans!.Single(p => p.Id == "month"), "RUB")!;
        Assert.Equal(new PlanDisplayPrice(269.1m, 299m, true), shown);
        Assert.Equal(10m, plans.PersonalDiscount!.Percent);

        await api.RedeemPromoAsync("GIFT100", default); // a balance that pays part of the order
        var order = await api.CreateOrderAsync("month", "RUB");
        Assert.True(order.Success && !order.Free);
        Assert.Equal(169.1m, order.Order!.Amount);
        Assert.True(PlanPricing.Differs(shown.Price, order.Order.Amount));

        Assert.Contains("не оплачен", await stub.Http.GetStringAsync("/pay/" + order.Order.Token));
        Assert.Equal("expired", (await api.GetProfileAsync()).User!.SubscriptionStatus);
        (await stub.Http.PostAsync($"/stub/orders/{order.Order.Token}/pay", null)).EnsureSuccessStatusCode();
        Assert.Equal("active", (await api.GetProfileAsync()).User!.SubscriptionStatus);
    }

    [Fact]
    public async Task Support_send_reply_attachment_and_read()
    {
        var (api, email, _) = await stub.SignedIn();
        var sent = await api.SendSupportMessageAsync("Не подключается", default);
        Assert.Equal("Не подключается", sent.Sent!.Content);

        var file = new byte[] { 1, 2, 3, 250 };
        var attached = await api.SendSupportAttachmentAsync("log.txt", "text/plain", file, "лог", default, replyTo: sent.Sent.Id);
        Assert.Equal(sent.Sent.Id, attached.Sent!.ReplyTo);
        Assert.Equal(file, await api.DownloadAttachmentAsync(attached.Sent.AttachmentUrl!, default));

        await stub.Post("/stub/support/reply", new { email, content = "Попробуйте режим TUN" });
        var list = await api.GetSupportMessagesAsync();
        Assert.Equal(1, list.Unread);
        Assert.True((await api.MarkSupportReadAsync(list.Messages!.Last().Id, default)).Success);
        Assert.Equal(0, (await api.GetSupportMessagesAsync()).Unread);
    }

    [Fact]
    public async Task App_config_version_and_whoami()
    {
        var (api, _, _) = await stub.SignedIn();
        Assert.True((await api.GetAppConfigAsync()).Features!.SupportChatEnabled);
        var version = await api.CheckVersionAsync("ru", default);
        Assert.False(version.UpdateRequired);
        Assert.Equal("1.2.0", version.LatestVersion);
        Assert.Equal(64, version.Sha256!.Length);
        Assert.Equal("crimea", (await api.WhoAmIAsync("wifi")).Region);
    }

    [Fact]
    public async Task Session_tracker_starts_recovers_and_ends_the_server_session()
    {
        var (api, _, _) = await stub.SignedIn();
        var item = ServerCatalog.Parse(Subs.Json(new OrrisServer.ServerDef($"{Subs.De} Германия · Vision", "198.51.100.2", 443))).Items[0];
        using var tracker = new SessionTracker(api, heartbeat: TimeSpan.FromHours(1));

        tracker.OnEngineState(new EngineState(VpnStatus.Connecting, item));
        tracker.OnEngineState(new EngineState(VpnStatus.Connected, item, item.Variants[0]));
        await tracker.FlushAsync();
        var first = tracker.CurrentId!.Value;
        Assert.Contains("Vision", await stub.Http.GetStringAsync("/stub/sessions"));

        await stub.Http.DeleteAsync($"/stub/sessions/{first}"); // the server closed it: the heartbeat meets SESSION_NOT_FOUND
        tracker.Pulse();
        await tracker.FlushAsync();
        Assert.NotNull(tracker.CurrentId);
        Assert.NotEqual(first, tracker.CurrentId);

        var second = tracker.CurrentId!.Value;
        tracker.OnEngineState(new EngineState(VpnStatus.Disconnected));
        await tracker.FlushAsync();
        Assert.Null(tracker.CurrentId);
        Assert.DoesNotContain($"\"id\":{second},", await stub.Http.GetStringAsync("/stub/sessions"));
    }

    [Fact]
    public async Task Fallback_host_tunnels_and_sticks_when_the_primary_is_down()
    {
        var (api, _, handler) = await stub.SignedIn();
        handler.Down.Add(new Uri(OrrisApi.BaseUrl).Host);

        Assert.True((await api.GetProfileAsync()).Success);
        Assert.True(api.UsingFallback);
        handler.Seen.Clear();
        var sent = await api.SendSupportMessageAsync("через резерв", default);
        Assert.Equal("через резерв", sent.Sent!.Content);
        // Sticky: straight to the fallback host, the POST carried as a GET tunnel.
        Assert.StartsWith("GET https://api.fallback.example/api/v2/user/support/messages?_r=", Assert.Single(handler.Seen));
    }

    [Fact]
    public async Task Session_revoked_on_401_and_on_a_blocked_account()
    {
        var (api, email, _) = await stub.SignedIn();
        string? reason = "none";
        api.SessionRevoked += r => reason = r;
        await stub.Http.PostAsync($"/stub/users/{email}/block", null);
        Assert.Equal("USER_BLOCKED", (await api.GetDevicesAsync()).ErrorCode);
        Assert.Equal("Аккаунт заблокирован", reason);

        var stale = new OrrisApi(StubServer.Device(), () => "stale-token", new Rewrite(stub.Url));
        string? staleReason = "none";
        stale.SessionRevoked += r => staleReason = r;
        Assert.Equal(401, (await stale.GetProfileAsync()).HttpStatus);
        Assert.Null(staleReason);
    }

    [Fact]
    public async Task Update_download_resumes_a_partial_file_and_rejects_a_wrong_sha()
    {
        var (api, _, _) = await stub.SignedIn();
        var version = await api.CheckVersionAsync("ru", default);
        var handler = new Rewrite(stub.Url);
        var path = Path.Combine(Path.GetTempPath(), "solnoro-update-" + Guid.NewGuid() + ".exe");
        var whole = await new HttpClient(new Rewrite(stub.Url)).GetByteArrayAsync(version.DownloadUrl);
        await File.WriteAllBytesAsync(path, whole[..50_000]);

        await new UpdateDownloader(handler).DownloadAsync(version.DownloadUrl!, path, version.Sha256, null, default);
        Assert.Equal(whole, await File.ReadAllBytesAsync(path));
        Assert.EndsWith("bytes=50000-", Assert.Single(handler.Seen));

        File.Delete(path);
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            new UpdateDownloader(handler).DownloadAsync(version.DownloadUrl!, path, new string('0', 64), null, default));
        Assert.False(File.Exists(path));
    }
}
