// Stand-in for the SolnoRo (Orris) backend, for tests and local tries; not the product's server.
// In memory, it does the work of the endpoints that OrrisApi, SubscriptionClient, UpdateDownloader and
// GoogleDesktopAuth call: /api/v2/..., the subscription /sub/{key}, and /downloads/{file}.
// Plain stand-ins inside it: the mail (server log + GET /stub/mail/{email}), the Telegram bot
// (POST /stub/telegram/start), the device-login page (/device), Google sign-in (/o/oauth2/v2/auth, /token),
// the pay page (/pay/{token}); orders stay unpaid unless POST /stub/orders/{token}/pay is called.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace OrrisServer;

public static class StubApp
{
    public static void Main(string[] args) => Build(args).Run();

    /// <summary>The stand-in server, built and ready to start (tests start it on 127.0.0.1:0).</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.AddSingleton<Store>();
        var app = builder.Build();
        var store = app.Services.GetRequiredService<Store>();
        var log = app.Logger;
        var crimeaIps = (app.Configuration["CrimeaIps"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var latest = app.Configuration["LatestVersion"] ?? "1.2.0";
        var minimum = app.Configuration["MinimumVersion"] ?? "1.0.0";
        var installer = Enumerable.Range(0, 200 * 1024).Select(i => (byte)(i * 31 % 251)).ToArray();
        var installerSha = Convert.ToHexString(SHA256.HashData(installer));

        // The fallback host's tunnel: a GET with X-Orris-Method (and X-Orris-Body, base64) is that method with that body.
        app.Use(async (ctx, next) =>
        {
            if (HttpMethods.IsGet(ctx.Request.Method) && ctx.Request.Headers["X-Orris-Method"].ToString() is { Length: > 0 } method)
            {
                ctx.Request.Method = method;
                if (ctx.Request.Headers["X-Orris-Body"].ToString() is { Length: > 0 } body)
                {
                    var bytes = Convert.FromBase64String(body);
                    ctx.Request.Body = new MemoryStream(bytes);
                    ctx.Request.ContentType = "application/json";
                    ctx.Request.ContentLength = bytes.Length;
                }
            }
            await next();
        });
        app.UseRouting();

        // The reply's own fields plus "success" (and, on failure, "error_code" and "message").
        IResult Reply(int status, object? data, string? code = null, string? message = null)
        {
            var o = data is null ? new JsonObject() : JsonNode.Parse(System.Text.Json.JsonSerializer.Serialize(data))!.AsObject();
            o["success"] = code is null;
            if (code is not null)
            {
                o["error_code"] = code;
                o["message"] = message;
            }
            return Results.Text(o.ToJsonString(), "application/json", statusCode: status);
        }
        IResult Ok(object? data = null) => Reply(200, data);
        IResult Fail(int status, string code, string message, object? extra = null) => Reply(status, extra, code, message);
        async Task<JsonObject> Body(HttpRequest r)
        {
            try { return JsonNode.Parse(await new StreamReader(r.Body).ReadToEndAsync()) as JsonObject ?? []; }
            catch (System.Text.Json.JsonException) { return []; }
        }
        string? Str(JsonObject b, string key) => b[key]?.GetValue<string>();
        string BaseOf(HttpRequest r) => $"{r.Scheme}://{r.Host}";
        string SubUrl(HttpRequest r, string key) => $"{BaseOf(r)}/sub/{key}";

        object UserJson(Account a, HttpRequest r) => new
        {
            display_name = a.Email ?? "@" + a.Telegram,
            email = a.Email,
            telegram_username = a.Telegram,
            subscription_status = a.Active ? "active" : "expired",
            subscription_expires_at = a.Expires,
            subscription_url = a.Key is null ? null : SubUrl(r, a.Key),
        };

        void SeeDevice(Account a, string? hwid, string? platform, string? model = null, string? os = null)
        {
            if (string.IsNullOrEmpty(hwid)) return;
            if (!a.Devices.TryGetValue(hwid, out var d)) a.Devices[hwid] = d = new Device { Hwid = hwid };
            d.Platform = platform ?? d.Platform;
            d.Model = model ?? d.Model;
            d.OsVersion = os ?? d.OsVersion;
            d.UpdatedAt = DateTimeOffset.UtcNow;
        }

        IResult SignedIn(Account a, HttpRequest r, string? hwid, string? platform)
        {
            SeeDevice(a, hwid ?? r.Headers["X-Device-Id"], platform ?? r.Headers["X-Platform"]);
            return Ok(new { token = store.IssueToken(a), user = UserJson(a, r) });
        }

        void SendMail(string to, string subject, string code)
        {
            store.Mail.Add((to, subject, code));
            log.LogInformation("mail to {To}: {Subject}: {Code}", to, subject, code);
        }

        // Runs the handler for the account behind the bearer token: 401 without one, 403 for a blocked account.
        async Task<IResult> Authed(HttpRequest r, Func<Account, Task<IResult>> handler)
        {
            var h = r.Headers.Authorization.ToString();
            Account? a;
            lock (store.Lock) a = h.StartsWith("Bearer ") ? store.Tokens.GetValueOrDefault(h[7..]) : null;
            if (a is null) return Fail(401, "UNAUTHORIZED", "Требуется вход");
            if (a.Blocked) return Fail(403, "USER_BLOCKED", "Аккаунт заблокирован");
            return await handler(a);
        }
        Task<IResult> Sync(Func<IResult> f) { lock (store.Lock) return Task.FromResult(f()); }

        var api = app.MapGroup("/api/v2");

        // ===== accounts =====
        api.MapPost("auth/register", async (HttpRequest r) =>
        {
            var b = await Body(r);
            var email = Str(b, "email")?.Trim() ?? "";
            var password = Str(b, "password") ?? "";
            lock (store.Lock)
            {
                if (!email.Contains('@') || password.Length < 8) return Fail(400, "INVALID_INPUT", "Неверный e-mail или короткий пароль");
                if (store.ByEmail(email) is not null) return Fail(409, "EMAIL_TAKEN", "Этот e-mail уже зарегистрирован");
                var a = new Account { Email = email, Password = password, VerifyCode = Store.Digits() };
                store.Accounts.Add(a);
                SendMail(email, "verify", a.VerifyCode);
                return Ok(new { needs_verification = true, email });
            }
        });
        api.MapPost("auth/verify-email", async (HttpRequest r) =>
        {
            var b = await Body(r);
            lock (store.Lock)
            {
                var a = store.ByEmail(Str(b, "email"));
                if (a is null || a.VerifyCode is null || a.VerifyCode != Str(b, "code")) return Fail(400, "INVALID_CODE", "Неверный код");
                a.Verified = true;
                a.VerifyCode = null;
                return SignedIn(a, r, Str(b, "hwid"), null);
            }
        });
        api.MapPost("auth/resend-code", async (HttpRequest r) =>
        {
            var b = await Body(r);
            lock (store.Lock)
            {
                if (store.ByEmail(Str(b, "email")) is { Verified: false } a)
                    SendMail(a.Email!, "verify", a.VerifyCode = Store.Digits());
                return Ok();
            }
        });
        api.MapPost("auth/login", async (HttpRequest r) =>
        {
            var b = await Body(r);
            lock (store.Lock)
            {
                var a = store.ByEmail(Str(b, "email"));
                if (a is null || a.Password != Str(b, "password")) return Fail(400, "INVALID_CREDENTIALS", "Неверный e-mail или пароль");
                if (!a.Verified) return Fail(403, "EMAIL_NOT_VERIFIED", "Подтвердите e-mail", new { email = a.Email });
                if (a.Blocked) return Fail(403, "USER_BLOCKED", "Аккаунт заблокирован");
                return SignedIn(a, r, Str(b, "hwid"), Str(b, "platform"));
            }
        });
        api.MapPost("auth/password-reset/request", async (HttpRequest r) =>
        {
            var b = await Body(r);
            lock (store.Lock)
            {
                if (store.ByEmail(Str(b, "email")) is { } a)
                    SendMail(a.Email!, "reset", a.ResetCode = Store.Digits());
                return Ok();
            }
        });
        api.MapPost("auth/password-reset/confirm", async (HttpRequest r) =>
        {
            var b = await Body(r);
            lock (store.Lock)
            {
                var a = store.ByEmail(Str(b, "email"));
                if (a is null || a.ResetCode is null || a.ResetCode != Str(b, "code")) return Fail(400, "INVALID_CODE", "Неверный код");
                if ((Str(b, "newPassword") ?? "").Length < 8) return Fail(400, "INVALID_INPUT", "Короткий пароль");
                a.Password = Str(b, "newPassword");
                a.ResetCode = null;
                a.Verified = true; // the code reached the mailbox
                return Ok();
            }
        });
        api.MapPost("auth/google", async (HttpRequest r) =>
        {
            var b = await Body(r);
            lock (store.Lock)
            {
                if (Str(b, "idToken") is not { } idToken || !store.GoogleIdTokens.Remove(idToken, out var email))
                    return Fail(401, "GOOGLE_TOKEN_INVALID", "Вход через Google не подтверждён");
                var a = store.ByEmail(email);
                if (a is null) store.Accounts.Add(a = new Account { Email = email, Verified = true });
                return SignedIn(a, r, Str(b, "hwid"), Str(b, "platform"));
            }
        });

        // ===== device-code and Telegram sign-in =====
        IResult Check(Dictionary<string, PendingCode> codes, string code, HttpRequest r)
        {
            lock (store.Lock)
            {
                if (!codes.TryGetValue(code, out var p) || p.Expires < DateTimeOffset.UtcNow)
                    return Fail(410, "CODE_EXPIRED", "Код истёк", new { status = "expired" });
                if (p.Approved is not { } a) return Results.Json(new { success = false, status = "pending" });
                codes.Remove(code);
                return SignedIn(a, r, null, null);
            }
        }
        api.MapGet("auth/device/code", (HttpRequest r) => Sync(() =>
        {
            var code = Store.Random(4).ToUpperInvariant();
            store.DeviceCodes[code] = new PendingCode { Expires = DateTimeOffset.UtcNow.AddMinutes(10) };
            return Ok(new { code, verification_url = BaseOf(r) + "/device", expires_in = 600 });
        }));
        api.MapGet("auth/device/check/{code}", (string code, HttpRequest r) => Check(store.DeviceCodes, code, r));
        api.MapGet("auth/telegram/code", () => Sync(() =>
        {
            var code = Store.Random(4);
            store.TelegramCodes[code] = new PendingCode { Expires = DateTimeOffset.UtcNow.AddMinutes(3) };
            return Ok(new { code, bot_username = "solnoro_bot" });
        }));
        api.MapGet("auth/telegram/check/{code}", (string code, HttpRequest r) => Check(store.TelegramCodes, code, r));

        // Stand-in for the device-login web page: signs in with e-mail and password and approves the code.
        app.MapGet("/device", (string? code) => Results.Content(
            $"<form method=post><input name=code value='{System.Net.WebUtility.HtmlEncode(code)}'><input name=email>" +
            "<input name=password type=password><button>Войти</button></form>", "text/html; charset=utf-8"));
        app.MapPost("/device", async (HttpRequest r) =>
        {
            var f = await r.ReadFormAsync();
            lock (store.Lock)
            {
                var a = store.ByEmail(f["email"]);
                if (a is null || !a.Verified || a.Password != f["password"]) return Results.Content("Неверный e-mail или пароль", statusCode: 403);
                if (!store.DeviceCodes.TryGetValue(f["code"].ToString().ToUpperInvariant(), out var p) || p.Expires < DateTimeOffset.UtcNow)
                    return Results.Content("Код истёк", statusCode: 410);
                p.Approved = a;
                return Results.Content("Устройство подключено, вернитесь в приложение");
            }
        });
        // Stand-in for the Telegram bot: the user sends "/start login_CODE"; the account is the one with that username.
        app.MapPost("/stub/telegram/start", async (HttpRequest r) =>
        {
            var b = await Body(r);
            lock (store.Lock)
            {
                var user = Str(b, "username") ?? "";
                var text = Str(b, "text") ?? "";
                if (user.Length == 0 || !text.StartsWith("/start login_")) return Results.BadRequest();
                if (!store.TelegramCodes.TryGetValue(text["/start login_".Length..], out var p) || p.Expires < DateTimeOffset.UtcNow)
                    return Results.Content("Код истёк", statusCode: 410);
                var a = store.Accounts.FirstOrDefault(x => x.Telegram == user);
                if (a is null) store.Accounts.Add(a = new Account { Telegram = user, Verified = true });
                p.Approved = a;
                return Results.Ok();
            }
        });
        // Stand-in for the mailbox.
        app.MapGet("/stub/mail/{email}", (string email) => Sync(() => Results.Json(
            store.Mail.Where(m => m.To.Equals(email, StringComparison.OrdinalIgnoreCase)).Select(m => new { m.Subject, m.Code }))));

        // Stand-in for Google's consent screen and token endpoint. The consent is given at once for login_hint
        // (or a fixed stand-in account); the code is bound to the PKCE challenge and the redirect.
        app.MapGet("/o/oauth2/v2/auth", (string redirect_uri, string state, string code_challenge, string? login_hint) => Sync(() =>
        {
            var code = Store.Random(16);
            store.GoogleCodes[code] = (login_hint ?? "google.user@example.test", code_challenge, redirect_uri);
            return Results.Redirect($"{redirect_uri}?state={Uri.EscapeDataString(state)}&code={code}");
        }));
        app.MapPost("/token", async (HttpRequest r) =>
        {
            var f = await r.ReadFormAsync();
            lock (store.Lock)
            {
                if (!store.GoogleCodes.Remove(f["code"].ToString(), out var g) || g.Redirect != f["redirect_uri"]) return Results.BadRequest(new { error = "invalid_grant" });
                var challenge = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(f["code_verifier"].ToString())))
                    .TrimEnd('=').Replace('+', '-').Replace('/', '_');
                if (challenge != g.Challenge) return Results.BadRequest(new { error = "invalid_grant" });
                var idToken = "stub." + Store.Random(24);
                store.GoogleIdTokens[idToken] = g.Email;
                return Results.Json(new { id_token = idToken, access_token = Store.Random(16), token_type = "Bearer", expires_in = 3600 });
            }
        });

        // ===== profile, devices, promo =====
        api.MapGet("user/profile", (HttpRequest r) => Authed(r, a => Sync(() => Ok(new { user = UserJson(a, r) }))));
        api.MapGet("user/subscription", (HttpRequest r) => Authed(r, a => Sync(() => a.Key is null
            ? Fail(404, "NO_KEY", "Ключ ещё не создан")
            : Ok(new { subscription = new { subscription_url = SubUrl(r, a.Key) } }))));
        api.MapPost("user/generate-key", (HttpRequest r) => Authed(r, async a =>
        {
            var b = await Body(r);
            lock (store.Lock)
            {
                a.Key ??= Store.Random(16);
                SeeDevice(a, Str(b, "hwid"), Str(b, "platform"));
                return Ok();
            }
        }));
        object DevicesJson(Account a) => new
        {
            devices = a.Devices.Values.OrderBy(d => d.UpdatedAt).Select(d => new
            {
                hwid = d.Hwid, platform = d.Platform, device_model = d.Model, os_version = d.OsVersion, updated_at = d.UpdatedAt,
            }),
            limit = Store.DeviceLimit,
        };
        api.MapGet("user/devices", (HttpRequest r) => Authed(r, a => Sync(() => Ok(DevicesJson(a)))));
        api.MapDelete("user/devices/{hwid}", (string hwid, HttpRequest r) => Authed(r, a => Sync(() =>
            a.Devices.Remove(hwid) ? Ok(DevicesJson(a)) : Fail(404, "DEVICE_NOT_FOUND", "Устройство не найдено"))));
        api.MapPost("promo/redeem", (HttpRequest r) => Authed(r, async a =>
        {
            var b = await Body(r);
            lock (store.Lock)
            {
                var promo = store.Promos.FirstOrDefault(p => p.Code.Equals(Str(b, "code")?.Trim(), StringComparison.OrdinalIgnoreCase));
                if (promo is null) return Fail(404, "PROMO_NOT_FOUND", "Промокод не найден");
                if (!a.UsedPromos.Add(promo.Code)) return Fail(409, "PROMO_USED", "Промокод уже использован");
                if (promo.Days > 0) a.Extend(promo.Days);
                a.Balance["RUB"] = a.Balance.GetValueOrDefault("RUB") + promo.BalanceRub;
                a.Balance["USD"] = a.Balance.GetValueOrDefault("USD") + promo.BalanceUsd;
                return Ok(new { days_granted = promo.Days, subscription_expires_at = a.Expires });
            }
        }));
        api.MapGet("app-config", () => Ok(new { features = new { support_chat_enabled = true } }));
        api.MapGet("version/check", (string version, HttpRequest r) =>
        {
            var v = Version.TryParse(version, out var parsed) ? parsed : new Version(0, 0);
            return Ok(new
            {
                update_required = v < Version.Parse(minimum),
                latest_version = latest,
                download_url = $"{BaseOf(r)}/downloads/SolnoRo-Setup-{latest}.exe",
                sha256 = installerSha,
                notes = "Исправления и улучшения",
            });
        });
        api.MapGet("user/network/whoami", (HttpContext ctx) =>
            Ok(new { region = crimeaIps.Contains(ctx.Connection.RemoteIpAddress?.MapToIPv4().ToString()) ? "crimea" : "other" }));

        // ===== plans and orders =====
        api.MapGet("payments/plans", (HttpRequest r) =>
        {
            Account? a = null;
            var h = r.Headers.Authorization.ToString();
            lock (store.Lock)
            {
                if (h.StartsWith("Bearer ") && (a = store.Tokens.GetValueOrDefault(h[7..])) is null)
                    return Fail(401, "UNAUTHORIZED", "Требуется вход");
                return Ok(new
                {
                    plans = store.Plans.Select(p => new
                    {
                        id = p.Id, name = p.Name, name_en = p.NameEn, description = p.Description, description_en = p.DescriptionEn,
                        prices = p.Prices.ToDictionary(kv => kv.Key, kv => new { price = kv.Value.Price, old_price = kv.Value.Old }),
                        personal = a is { Paid: false } ? p.Prices.ToDictionary(kv => kv.Key, kv => new { price = Store.Personal(a, kv.Value.Price), old_price = (decimal?)null }) : null,
                    }),
                    personal_discount = a is { Paid: false } ? new { percent = Store.FirstPurchaseDiscount * 100 } : null,
                });
            }
        });
        api.MapPost("payments/create-order", (HttpRequest r) => Authed(r, async a =>
        {
            var b = await Body(r);
            lock (store.Lock)
            {
                var plan = store.Plans.FirstOrDefault(p => p.Id == Str(b, "planId"));
                var currency = (Str(b, "currency") ?? "").ToUpperInvariant();
                if (plan is null || !plan.Prices.TryGetValue(currency, out var price)) return Fail(400, "PLAN_NOT_FOUND", "Тариф недоступен");
                var due = Store.Personal(a, price.Price) ?? price.Price;
                var balance = a.Balance.GetValueOrDefault(currency);
                var amount = Math.Max(0, due - balance);
                if (amount == 0)
                {
                    // Nothing is due: the balance pays the whole plan.
                    a.Balance[currency] = balance - due;
                    a.Extend(plan.Days);
                    return Ok(new { free = true });
                }
                var order = new Order(Store.Random(12), a, plan, currency, price.Price, amount);
                store.Orders[order.Token] = order;
                return Ok(new
                {
                    free = false,
                    order = new
                    {
                        token = order.Token, currency, original_price = price.Price, discount = price.Price - amount,
                        amount_rub = currency == "RUB" ? amount : (decimal?)null,
                        amount_usd = currency == "USD" ? amount : (decimal?)null,
                        amount_kzt = currency == "KZT" ? amount : (decimal?)null,
                    },
                });
            }
        }));
        // Stand-in for the pay page: it shows the order and takes no money.
        app.MapGet("/pay/{token}", (string token) => Sync(() => store.Orders.TryGetValue(token, out var o)
            ? Results.Content($"Заказ {o.Token}: {o.Amount} {o.Currency}, {(o.PaidOut ? "оплачен" : "не оплачен")}")
            : Results.NotFound()));
        // Only a test's own call pays an order.
        app.MapPost("/stub/orders/{token}/pay", (string token) => Sync(() =>
        {
            if (!store.Orders.TryGetValue(token, out var o) || o.PaidOut) return Results.NotFound();
            o.PaidOut = true;
            var a = o.Account;
            a.Balance[o.Currency] = Math.Max(0, a.Balance.GetValueOrDefault(o.Currency) - (o.Original - o.Amount));
            a.Paid = true;
            a.Extend(o.Plan.Days);
            return Results.Ok();
        }));

        // ===== support =====
        object MessageJson(Message m) => new
        {
            id = m.Id, content = m.Content, from_support = m.FromSupport, reply_to = m.ReplyTo, attachment_name = m.AttachmentName,
            attachment_url = m.Data is null ? null : $"/api/v2/user/support/attachments/{m.Id}", read = m.Read, created_at = m.CreatedAt,
        };
        long? ReplyTo(JsonObject b) => b["replyTo"]?.GetValue<long>();
        api.MapGet("user/support/messages", (HttpRequest r) => Authed(r, a => Sync(() =>
            Ok(new { messages = a.Messages.Select(MessageJson), unread = a.Messages.Count(m => m.FromSupport && !m.Read) }))));
        api.MapPost("user/support/messages", (HttpRequest r) => Authed(r, async a =>
        {
            var b = await Body(r);
            lock (store.Lock)
            {
                if (string.IsNullOrWhiteSpace(Str(b, "content"))) return Fail(400, "EMPTY_MESSAGE", "Пустое сообщение");
                var m = new Message { Id = store.NextId(), Content = Str(b, "content")!, ReplyTo = ReplyTo(b) };
                a.Messages.Add(m);
                return Ok(new { message = MessageJson(m) });
            }
        }));
        api.MapPost("user/support/attachments", (HttpRequest r) => Authed(r, async a =>
        {
            var b = await Body(r);
            lock (store.Lock)
            {
                byte[] data;
                try { data = Convert.FromBase64String(Str(b, "base64") ?? ""); }
                catch (FormatException) { return Fail(400, "BAD_ATTACHMENT", "Файл повреждён"); }
                var m = new Message
                {
                    Id = store.NextId(), Content = Str(b, "content") ?? "", ReplyTo = ReplyTo(b),
                    AttachmentName = Str(b, "filename"), Mime = Str(b, "mime"), Data = data,
                };
                a.Messages.Add(m);
                return Ok(new { message = MessageJson(m) });
            }
        }));
        api.MapGet("user/support/attachments/{id:long}", (long id, HttpRequest r) => Authed(r, a => Sync(() =>
            a.Messages.FirstOrDefault(m => m.Id == id && m.Data is not null) is { } m
                ? Results.File(m.Data!, m.Mime ?? "application/octet-stream", m.AttachmentName)
                : Results.NotFound())));
        api.MapPost("user/support/read", (HttpRequest r) => Authed(r, async a =>
        {
            var b = await Body(r);
            var upTo = b["messageId"]?.GetValue<long>() ?? 0;
            lock (store.Lock)
                foreach (var m in a.Messages.Where(m => m.FromSupport && m.Id <= upTo)) m.Read = true;
            return Ok();
        }));
        // Stand-in for the support agent's answer.
        app.MapPost("/stub/support/reply", async (HttpRequest r) =>
        {
            var b = await Body(r);
            lock (store.Lock)
            {
                if (store.ByEmail(Str(b, "email")) is not { } a) return Results.NotFound();
                var m = new Message { Id = store.NextId(), Content = Str(b, "content") ?? "", FromSupport = true, ReplyTo = ReplyTo(b) };
                a.Messages.Add(m);
                return Results.Json(new { id = m.Id });
            }
        });

        // ===== sessions =====
        api.MapPost("sessions/start", (HttpRequest r) => Authed(r, async a =>
        {
            var b = await Body(r);
            lock (store.Lock)
            {
                var s = new Session { Id = store.NextId(), Account = a, Hwid = Str(b, "hwid") ?? "", Server = Str(b, "serverName") ?? "", Protocol = Str(b, "protocol") ?? "" };
                store.Sessions[s.Id] = s;
                return Ok(new { session = new { id = s.Id } });
            }
        }));
        IResult SessionOp(Account a, long id, bool end)
        {
            lock (store.Lock)
            {
                if (!store.Sessions.TryGetValue(id, out var s) || s.Account != a) return Fail(404, "SESSION_NOT_FOUND", "Сессия не найдена");
                if (end) store.Sessions.Remove(id);
                else s.LastSeen = DateTimeOffset.UtcNow;
                return Ok();
            }
        }
        api.MapPost("sessions/heartbeat", (HttpRequest r) => Authed(r, async a => SessionOp(a, (await Body(r))["sessionId"]?.GetValue<long>() ?? 0, false)));
        api.MapPost("sessions/end", (HttpRequest r) => Authed(r, async a => SessionOp(a, (await Body(r))["sessionId"]?.GetValue<long>() ?? 0, true)));
        // Stand-ins for the panel's admin: the open sessions, closing one server-side, blocking an account.
        app.MapGet("/stub/sessions", () => Sync(() => Results.Json(store.Sessions.Values.Select(s => new { s.Id, s.Server, s.Protocol, s.Hwid }))));
        app.MapDelete("/stub/sessions/{id:long}", (long id) => Sync(() => store.Sessions.Remove(id) ? Results.Ok() : Results.NotFound()));
        app.MapPost("/stub/users/{email}/block", (string email) => Sync(() =>
        {
            if (store.ByEmail(email) is not { } a) return Results.NotFound();
            a.Blocked = true;
            return Results.Ok();
        }));

        // ===== the subscription =====
        app.MapGet("/sub/{key}", (string key, HttpContext ctx) => Sync(() =>
        {
            var a = store.Accounts.FirstOrDefault(x => x.Key == key);
            if (a is null || a.Blocked) return Results.NotFound();
            var h = ctx.Request.Headers;
            SeeDevice(a, h["X-HWID"], h["X-Device-OS"], h["X-Device-Model"], h["X-Ver-OS"]);
            ctx.Response.Headers["subscription-userinfo"] =
                $"upload={a.Upload}; download={a.Download}; total={Store.TrafficTotal}; expire={a.Expires?.ToUnixTimeSeconds() ?? 0}";
            // The expiry check: an expired subscription serves only 0.0.0.0 entries whose remarks say so.
            var servers = a.Active ? store.Servers
                : [new("Подписка истекла", "0.0.0.0", 1), new("Продлите её в приложении SolnoRo", "0.0.0.0", 1)];
            return Results.Text(new JsonArray(servers.Select(s => (JsonNode)s.ToXray()).ToArray()).ToJsonString(), "application/json");
        }));

        // ===== the update file, with HTTP Range support =====
        app.MapGet("/downloads/{name}", (string name) =>
            name == $"SolnoRo-Setup-{latest}.exe" ? Results.File(installer, "application/octet-stream", name, enableRangeProcessing: true) : Results.NotFound());

        return app;
    }
}
