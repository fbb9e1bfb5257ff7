using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http.Json;

namespace IxvoLin.Stubs.Worker;

/// <summary>The stand-in's routes and in-memory state (see Program.cs).</summary>
public static class WorkerStandIn
{
    // The pricing it serves: $5 to $30 a month in $1 steps, $4 off a year, 2,000 tokens a cent.
    private const int MinCents = 500, MaxCents = 3000, StepCents = 100, YearlySavingCents = 400, TokensPerCent = 2000;
    private const int StartingBalance = 100_000;
    // 5% for each friend who buys, the fifth bringing 10% for a full 30%; 5% off for an invited friend.
    private const int PercentPerFriend = 5, MaxFriends = 5, MaxPercent = 30, InvitedPercent = 5;
    private const int ChatCost = 500;

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.Configure<JsonOptions>(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
        var app = builder.Build();
        var state = new State();

        // The email a person types on the sign-in page signs into that account where it exists.
        app.MapGet("/auth/start", (string redirect_uri, string? email) =>
        {
            var account = state.Accounts.Values.FirstOrDefault(a => a.Email == email) ?? state.NewAccount();
            string separator = redirect_uri.Contains('?') ? "&" : "?";
            return Results.Redirect($"{redirect_uri}{separator}token={account.Token}&email={Uri.EscapeDataString(account.Email)}");
        });

        app.MapGet("/balance", (HttpRequest request) => state.With(request, a => Results.Ok(new
        {
            balance = a.Balance,
            pricing = new { min_cents = MinCents, max_cents = MaxCents, step_cents = StepCents, yearly_saving_cents = YearlySavingCents, tokens_per_cent = TokensPerCent },
        })));

        app.MapPost("/checkout", (HttpRequest request, CheckoutRequest body) => state.With(request, a =>
        {
            if (body.Cents < MinCents || body.Cents > MaxCents) return Error(400, "That amount can't be bought");
            if (body.Recurring && a.Subscription is not null) return Error(409, "A monthly top-up already runs on this account");
            var checkout = new Checkout(Guid.NewGuid().ToString("N"), a, body.Cents, body.Yearly, body.Recurring);
            state.Checkouts[checkout.Id] = checkout;
            return Results.Ok(new { url = $"{Base(request)}/checkout/{checkout.Id}" });
        }));

        app.MapGet("/checkout/{id}", (string id) => state.Checkouts.TryGetValue(id, out var c)
            ? Results.Content($"<html><body><h1>Checkout</h1><p>{c.Cents} cents, {(c.Paid ? "paid" : "not paid")}.</p></body></html>", "text/html")
            : Results.NotFound());

        // Billing stand-in: only a test's own call settles a checkout.
        app.MapPost("/test/checkout/{id}/pay", (string id) =>
        {
            if (!state.Checkouts.TryGetValue(id, out var c) || c.Paid) return Error(404, "No such open checkout");
            lock (c.Account)
            {
                c.Paid = true;
                c.Account.HasPurchased = true;
                int months = c.Yearly ? 12 : 1;
                c.Account.Balance += (long)c.Cents * TokensPerCent * months;
                if (c.Recurring)
                {
                    c.Account.Subscription = new Subscription(
                        c.Yearly ? c.Cents * 12 - YearlySavingCents : c.Cents,
                        c.Cents * TokensPerCent * months,
                        DateTime.UtcNow.AddMonths(months),
                        false, c.Yearly, c.Cents);
                }
            }
            return Results.Ok(new { paid = true });
        });

        app.MapGet("/subscription", (HttpRequest request) => state.With(request, a => Results.Ok(new { subscription = a.Subscription })));

        app.MapPost("/subscription/cancel", (HttpRequest request) => state.With(request, a =>
        {
            if (a.Subscription is null) return Error(404, "There is no subscription to cancel");
            a.Subscription = a.Subscription with { CancelsAtPeriodEnd = true };
            return Results.Ok(new { subscription = a.Subscription });
        }));

        app.MapGet("/referral", (HttpRequest request) => state.With(request, a => Results.Ok(state.Referral(request, a))));

        app.MapPost("/referral/claim", (HttpRequest request, ClaimRequest body) => state.With(request, a =>
        {
            var owner = state.Accounts.Values.FirstOrDefault(o => string.Equals(o.Code, body.Code?.Trim(), StringComparison.OrdinalIgnoreCase));
            if (owner is null) return Error(400, "That invite code doesn't exist");
            if (owner == a) return Error(400, "That's your own invite code");
            if (a.HasPurchased) return Error(400, "Invite codes only work before your first purchase");
            if (a.InvitedBy is not null) return Error(400, "You've already used an invite code");
            a.InvitedBy = owner;
            return Results.Ok(state.Referral(request, a));
        }));

        app.MapPost("/withdrawal", (HttpRequest request) => state.With(request, a =>
        {
            var received = DateTime.UtcNow;
            string reference = "WD-" + Interlocked.Increment(ref state.Withdrawals).ToString("D6");
            return Results.Ok(new
            {
                reference,
                received_at = received.ToString("O"),
                message = $"We received your withdrawal request on {received:d MMM yyyy} and will confirm it by email to {a.Email}.",
            });
        }));

        app.MapGet("/integrations", (HttpRequest request) => state.With(request, a => Results.Ok(new { connected = a.Connected.ToArray() })));

        app.MapPost("/integrations/{id}/connect", (HttpRequest request, string id) => state.With(request, a =>
        {
            string consent = Guid.NewGuid().ToString("N");
            state.Consents[consent] = (a, id);
            return Results.Ok(new { url = $"{Base(request)}/consent/{consent}" });
        }));

        // The consent page: visiting it grants the connection.
        app.MapGet("/consent/{id}", (string id) =>
        {
            if (!state.Consents.TryRemove(id, out var consent)) return Results.NotFound();
            lock (consent.Account) consent.Account.Connected.Add(consent.Provider);
            return Results.Content("<html><body><p>Connected. You can close this tab.</p></body></html>", "text/html");
        });

        app.MapPost("/integrations/{id}/disconnect", (HttpRequest request, string id) => state.With(request, a =>
        {
            a.Connected.Remove(id);
            return Results.Ok(new { connected = a.Connected.ToArray() });
        }));

        app.MapPost("/integrations/google/calendar/list_events", (HttpRequest request, JsonObject? body) => state.With(request, a =>
        {
            if (!a.Connected.Contains("google")) return Error(409, "Google Calendar is not connected");
            int max = body?["maxResults"]?.GetValue<int>() ?? 10;
            // The events still to come, soonest first: a timed one from now, an all-day one from today.
            var now = DateTimeOffset.Now;
            var upcoming = a.Events
                .Select(e => (Event: e, Raw: e["start"]?.GetValue<string>() ?? ""))
                .Select(e => (e.Event, e.Raw, Start: DateTimeOffset.TryParse(e.Raw, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var at) ? at : DateTimeOffset.MinValue))
                .Where(e => e.Raw.Contains('T') ? e.Start >= now : e.Start.Date >= now.Date)
                .OrderBy(e => e.Start)
                .Select(e => e.Event);
            return Results.Ok(new { events = upcoming.Take(max).ToArray() });
        }));

        // A test's own call puts events on the signed-in account's calendar.
        app.MapPost("/test/calendar/events", (HttpRequest request, JsonObject[] events) => state.With(request, a =>
        {
            a.Events.AddRange(events);
            return Results.Ok(new { count = a.Events.Count });
        }));

        app.MapGet("/voices", () => Results.Ok(new
        {
            voices = new[]
            {
                new { id = "aria", name = "Aria", traits = "Warm · steady" },
                new { id = "rowan", name = "Rowan", traits = "Bright · quick" },
                new { id = "sage", name = "Sage", traits = "Calm · low" },
            },
        }));

        // Model stand-in: the answer is built from the last message; every reply costs tokens.
        app.MapPost("/chat", (HttpRequest request, JsonObject body) => state.With(request, a =>
        {
            if (a.Balance <= 0) return Error(402, "You're out of tokens");
            a.Balance = Math.Max(0, a.Balance - ChatCost);
            return Results.Ok(ModelStandIn.Answer(body));
        }));

        // Speech stand-in: a WAV whose length follows the text and the speed.
        app.MapPost("/tts", (HttpRequest request, JsonObject body) => state.With(request, a =>
        {
            string text = body["text"]?.GetValue<string>() ?? "";
            double speed = body["speed"]?.GetValue<double>() ?? 1;
            if (text.Length == 0 || speed <= 0) return Error(400, "Nothing to say");
            return Results.Bytes(ModelStandIn.Speech(text, speed), "audio/wav");
        }));

        // A test's own call sets the account's balance.
        app.MapPost("/test/balance", (HttpRequest request, JsonObject body) => state.With(request, a =>
        {
            a.Balance = body["balance"]?.GetValue<long>() ?? a.Balance;
            return Results.Ok(new { balance = a.Balance });
        }));

        // The account's synced agents and memories, as the last computer to push left them.
        app.MapGet("/sync", (HttpRequest request) => state.With(request, a => Results.Ok(new { agents = a.SyncedAgents, memories = a.SyncedMemories })));

        app.MapPut("/sync", (HttpRequest request, SyncCopy copy) => state.With(request, a =>
        {
            a.SyncedAgents = copy.Agents ?? new JsonArray();
            a.SyncedMemories = copy.Memories ?? new JsonArray();
            return Results.Ok(new { agents = a.SyncedAgents.Count, memories = a.SyncedMemories.Count });
        }));

        app.MapDelete("/sync", (HttpRequest request) => state.With(request, a =>
        {
            a.SyncedAgents = new JsonArray();
            a.SyncedMemories = new JsonArray();
            return Results.Ok(new { agents = 0, memories = 0 });
        }));

        // The newest build is whatever a test last published; a published status makes the route fail.
        app.MapGet("/updates/latest", (HttpRequest request) => state.Latest switch
        {
            null => Results.Ok(new { version = (string?)null, url = (string?)null }),
            { Status: not 200 } failing => Error(failing.Status, "The update service is unavailable"),
            var build => Results.Ok(new { version = build.Version, url = $"{Base(request)}/updates/installer/{build.Version}" }),
        });

        app.MapGet("/updates/installer/{version}", (string version) => state.Latest is { } build && build.Version == version
            ? Results.Bytes(build.Installer, "application/octet-stream")
            : Results.NotFound());

        app.MapPost("/test/updates/latest", (PublishedBuild build) =>
        {
            state.Latest = build with { Installer = System.Text.Encoding.UTF8.GetBytes($"installer {build.Version} ").SelectMany(b => Enumerable.Repeat(b, 4096)).ToArray() };
            return Results.Ok(new { version = build.Version });
        });

        app.MapGet("/email-preferences", (HttpRequest request) => state.With(request, a => Results.Ok(new { product_updates = a.ProductUpdates })));

        app.MapPost("/email-preferences", (HttpRequest request, JsonObject body) => state.With(request, a =>
        {
            if (body["product_updates"] is not JsonValue value || !value.TryGetValue(out bool on)) return Error(400, "product_updates must be true or false");
            a.ProductUpdates = on;
            return Results.Ok(new { product_updates = a.ProductUpdates });
        }));

        return app;
    }

    internal static IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);

    private static string Base(HttpRequest request) => $"{request.Scheme}://{request.Host}";

    public sealed record CheckoutRequest(int Cents, bool Yearly, bool Recurring);

    public sealed record ClaimRequest(string? Code);

    public sealed record SyncCopy(JsonArray? Agents, JsonArray? Memories);

    public sealed record PublishedBuild(string Version, int Status = 200)
    {
        public byte[] Installer { get; init; } = [];
    }

    internal sealed record Subscription(int AmountCents, int Tokens, DateTime NextChargeAt, bool CancelsAtPeriodEnd, bool IsYearly, int MonthlyCents);

    internal sealed record Checkout(string Id, Account Account, int Cents, bool Yearly, bool Recurring)
    {
        public bool Paid { get; set; }
    }

    internal sealed class Account(string token, string email, string code)
    {
        public string Token { get; } = token;
        public string Email { get; } = email;
        public string Code { get; } = code;
        public long Balance { get; set; } = StartingBalance;
        public bool HasPurchased { get; set; }
        public Subscription? Subscription { get; set; }
        public Account? InvitedBy { get; set; }
        public bool ProductUpdates { get; set; }
        public HashSet<string> Connected { get; } = new();
        public List<JsonObject> Events { get; } = new();
        public JsonArray SyncedAgents { get; set; } = new();
        public JsonArray SyncedMemories { get; set; } = new();
    }

    internal sealed class State
    {
        public readonly ConcurrentDictionary<string, Account> Accounts = new();
        public readonly ConcurrentDictionary<string, Checkout> Checkouts = new();
        public readonly ConcurrentDictionary<string, (Account Account, string Provider)> Consents = new();
        public int Withdrawals;
        public PublishedBuild? Latest;
        private int _signIns;

        public Account NewAccount()
        {
            int n = Interlocked.Increment(ref _signIns);
            var account = new Account(Guid.NewGuid().ToString("N"), $"user{n}@example.com", $"EVX{n:D4}");
            Accounts[account.Token] = account;
            return account;
        }

        /// <summary>Runs the route for the bearer's account, or answers 401 without one.</summary>
        public IResult With(HttpRequest request, Func<Account, IResult> route)
        {
            string header = request.Headers.Authorization.ToString();
            if (!header.StartsWith("Bearer ", StringComparison.Ordinal) || !Accounts.TryGetValue(header[7..], out var account))
                return Error(401, "Sign in first");
            lock (account) return route(account);
        }

        public object Referral(HttpRequest request, Account a)
        {
            var invited = Accounts.Values.Where(o => o.InvitedBy == a).ToList();
            int bought = invited.Count(o => o.HasPurchased);
            int rewarded = Math.Min(bought, MaxFriends);
            int earned = rewarded == MaxFriends ? MaxPercent : rewarded * PercentPerFriend;
            return new
            {
                code = a.Code,
                link = $"{Base(request)}/invite/{a.Code}",
                friends_joined = invited.Count,
                friends_bought = bought,
                max_friends = MaxFriends,
                max_percent = MaxPercent,
                percent_per_friend = PercentPerFriend,
                discount_percent = Math.Min(MaxPercent, earned + (a.InvitedBy is null ? 0 : InvitedPercent)),
                invited_with = a.InvitedBy?.Code,
                invited_percent = a.InvitedBy is null ? 0 : InvitedPercent,
                can_enter_code = a.InvitedBy is null && !a.HasPurchased,
            };
        }
    }
}
