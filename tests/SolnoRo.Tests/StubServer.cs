using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using OrrisServer;
using SolnoRo.Core.Api;
using SolnoRo.Core.Platform;

namespace SolnoRo.Tests;

/// <summary>The stand-in Orris server on a free loopback port, one per test run.</summary>
public sealed class StubServer : IAsyncLifetime
{
    private WebApplication? _app;
    private int _users;
    public Uri Url { get; private set; } = null!;
    public HttpClient Http { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        _app = StubApp.Build(["--urls", "http://127.0.0.1:0", "--CrimeaIps", "127.0.0.1", "--Logging:LogLevel:Default", "Warning"]);
        await _app.StartAsync();
        Url = new Uri(_app.Urls.First());
        Http = new HttpClient { BaseAddress = Url, Timeout = TimeSpan.FromSeconds(10) };
    }

    public async Task DisposeAsync()
    {
        if (_app is not null) await _app.DisposeAsync();
    }

    public static DeviceIdentity Device(string hwid = "hwid-test") => new(hwid, "10.0.26100", "Test PC");

    public string NewEmail() => $"user{Interlocked.Increment(ref _users)}@example.test";

    /// <summary>The last code the stand-in mailbox holds for that address.</summary>
    public async Task<string> MailCode(string email)
    {
        using var doc = JsonDocument.Parse(await Http.GetStringAsync("/stub/mail/" + email));
        return doc.RootElement.EnumerateArray().Last().GetProperty("code").GetString()!;
    }

    /// <summary>A registered, verified account and an API client signed in to it.</summary>
    public async Task<(OrrisApi Api, string Email, Rewrite Handler)> SignedIn(string hwid = "hwid-test")
    {
        var email = NewEmail();
        string token = "";
        var handler = new Rewrite(Url);
        var api = new OrrisApi(Device(hwid), () => token, handler);
        await api.RegisterAsync(email, "password1", default);
        token = (await api.VerifyEmailAsync(email, await MailCode(email), default)).Token!;
        return (api, email, handler);
    }

    public Task Post(string path, object body) => Http.PostAsJsonAsync(path, body);
}

[CollectionDefinition("stub")]
public sealed class StubCollection : ICollectionFixture<StubServer>;

/// <summary>
/// Sends every request meant for the product's hosts to the stand-in, keeping the original host in
/// the Host header; hosts in <see cref="Down"/> fail as an unreachable host would.
/// </summary>
public sealed class Rewrite(Uri target, bool redirects = true) : DelegatingHandler(new SocketsHttpHandler { AllowAutoRedirect = redirects })
{
    public HashSet<string> Down { get; } = new(StringComparer.OrdinalIgnoreCase);
    public ConcurrentQueue<string> Seen { get; } = new();

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var original = request.RequestUri!;
        Seen.Enqueue($"{request.Method} {original} {request.Headers.Range}".TrimEnd());
        if (Down.Contains(original.Host)) throw new HttpRequestException("host down: " + original.Host);
        request.Headers.Host = original.Authority;
        request.RequestUri = new UriBuilder(original) { Scheme = "http", Host = target.Host, Port = target.Port }.Uri;
        return base.SendAsync(request, ct);
    }
}
