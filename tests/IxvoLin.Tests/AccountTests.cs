/*
 * Checks the app's account services against the Worker service that the shared fixture supplies:
 * sign-in and sign-out, checkout and subscription, withdrawal, invite codes, integrations with the
 * calendar peek, voices and the email preference. Most tests get a signed-in AuthManager from the
 * fixture and wrap it in a store or integrations manager. They then assert on that manager's state
 * and on the Worker's own error text, which reaches the app unchanged. Some tests also call the
 * Worker's /test routes over the fixture's HttpClient, to pay a checkout or add calendar events.
 */
using System.Net;
using System.Net.Http.Json;
using IxvoLin.Services;
using Xunit;

namespace IxvoLin.Tests;

/// <summary>
/// xUnit runs the tests of one collection one after another and gives them the same WorkerFixture
/// instance, so they share one Worker.
/// </summary>
[Collection("Worker")]
public class AccountTests(WorkerFixture worker)
{
    [Fact]
    public async Task SignInKeepsTheSessionAcrossARestartAndSignOutEndsIt()
    {
        var auth = await worker.SignedInAsync();
        Assert.Matches(@"^user\d+@example\.com$", auth.CurrentUserEmail);
        string? token = await auth.CurrentAccessTokenAsync();
        Assert.False(string.IsNullOrEmpty(token));

        // A second AuthManager built from nothing reports the same email and token, so the session
        // is kept outside the first instance.
        var restarted = new AuthManager();
        Assert.Equal(auth.CurrentUserEmail, restarted.CurrentUserEmail);
        Assert.Equal(token, await restarted.CurrentAccessTokenAsync());

        // Signing out through the second instance also ends the session for a third, newly built
        // one, as the last assert shows.
        restarted.SignOut();
        Assert.Null(await restarted.CurrentAccessTokenAsync());
        Assert.False(new AuthManager().IsSignedIn);
    }

    [Fact]
    public async Task ACheckoutStaysUnpaidUntilPaidThenARecurringOneShowsASubscriptionThatCanBeCancelled()
    {
        var store = new DravezoStoreManager(await worker.SignedInAsync());
        // The expected subscription below shows what this asks for: 1500 cents a month, not
        // yearly, recurring.
        await store.OpenTokenCheckoutAsync(1500, false, true);
        Assert.True(store.HasBrowserCheckoutOpen);
        Assert.Null(store.CheckoutError);
        // The checkout URL is taken from the pages the fixture recorded as opened, the last one
        // that contains /checkout/.
        string page = worker.OpenedPages.Last(p => p.Contains("/checkout/"));

        // While the checkout is unpaid there is no subscription yet.
        await store.RefreshSubscriptionStatusAsync();
        Assert.Null(store.ActiveSubscription);

        // The page URL is turned into the Worker's test pay route: for example .../checkout/abc
        // becomes .../test/checkout/abc/pay.
        var paid = await worker.Http.PostAsync(page.Replace("/checkout/", "/test/checkout/") + "/pay", null);
        Assert.Equal(HttpStatusCode.OK, paid.StatusCode);
        await store.WaitForSubscriptionAsync(CancellationToken.None);
        // NextChargeAt is copied from the actual value because it depends on the clock. The other
        // fields are checked exactly: 1500 cents and 1500 × 2000 = 3,000,000 tokens, not
        // cancelling, not yearly, 1500 cents a month.
        Assert.Equal(new ActiveTokenSubscription(1500, 1500 * 2000, store.ActiveSubscription!.NextChargeAt, false, false, 1500),
            store.ActiveSubscription);

        // A second recurring plan is refused in the Worker's own words.
        store.ResetCheckoutState();
        await store.OpenTokenCheckoutAsync(1500, false, true);
        Assert.False(store.HasBrowserCheckoutOpen);
        Assert.Equal("A monthly top-up already runs on this account", store.CheckoutError);

        await store.CancelSubscriptionAsync();
        // Cancelling keeps the subscription and only marks it to end at the close of the period.
        Assert.True(store.ActiveSubscription!.CancelsAtPeriodEnd);
    }

    [Fact]
    public async Task AWithdrawalRequestIsAcknowledgedWithAReference()
    {
        var store = new DravezoStoreManager(await worker.SignedInAsync());
        await store.RequestWithdrawalAsync();
        Assert.Null(store.WithdrawalError);
        Assert.StartsWith("WD-", store.WithdrawalAcknowledgment!.Reference);

        // Resetting clears the acknowledgment, so an earlier request doesn't show in a later one.
        store.ResetWithdrawalState();
        Assert.Null(store.WithdrawalAcknowledgment);
    }

    [Fact]
    public async Task AFriendsInviteCodeIsClaimedOnceWhileUnknownAndOwnCodesAreRefused()
    {
        var friend = new DravezoStoreManager(await worker.SignedInAsync());
        await friend.RefreshReferralAsync();
        string code = friend.Referral!.Code;

        var store = new DravezoStoreManager(await worker.SignedInAsync());
        // An unknown code is refused, and the Worker's message becomes InviteCodeError.
        Assert.False(await store.ClaimInviteCodeAsync("NOPE0000"));
        Assert.Equal("That invite code doesn't exist", store.InviteCodeError);

        // The code is sent padded with spaces and lowercased, yet it is accepted, so the match
        // ignores surrounding spaces and letter case.
        Assert.True(await store.ClaimInviteCodeAsync(" " + code.ToLowerInvariant() + " "));
        Assert.Null(store.InviteCodeError);
        Assert.Equal(code, store.Referral!.InvitedWith);
        Assert.False(store.Referral.CanEnterCode);
        // Its own 5% is its discount, which the panel reads as the customer's.
        Assert.Equal((5, 5), (store.Referral.DiscountPercent, store.Referral.InvitedPercent));

        // The friend tries its own code, which is refused even though the friend has bought
        // nothing.
        Assert.False(await friend.ClaimInviteCodeAsync(code));
        Assert.Equal("That's your own invite code", friend.InviteCodeError);
        await friend.RefreshReferralAsync();
        // After a refresh, the friend's referral counts the account that claimed its code.
        Assert.Equal(1, friend.Referral!.FriendsJoined);
    }

    [Fact]
    public async Task CallsWithoutASessionFailWithoutThrowing()
    {
        // Signing out a new AuthManager makes sure no session stored by an earlier test is still
        // in use.
        var signedOut = new AuthManager();
        signedOut.SignOut();
        var store = new DravezoStoreManager(signedOut);
        await store.RefreshReferralAsync();
        Assert.True(store.ReferralLoadFailed);
        await store.OpenTokenCheckoutAsync(1500, false, false);
        Assert.Equal("Sign in first", store.CheckoutError);
        // A token the Worker doesn't know gives Unavailable, not NotConnected, and no event.
        Assert.Equal((CalendarPeekStatus.Unavailable, null), await CalendarPeek.FetchAsync("not-a-session"));
        // Both saving with a bad token and fetching with no token give null rather than throwing.
        Assert.Null(await DravezoEmailPreferences.SaveAsync("not-a-session", true));
        Assert.Null(await DravezoEmailPreferences.FetchAsync(null));

        // Signed in again, the next refresh of the connections leaves no old error.
        var integrations = new DravezoIntegrationsManager(signedOut);
        await integrations.RefreshStatusAsync();
        Assert.Equal("Sign in first", integrations.ErrorMessage);
        // The same manager, refreshed after signing in, must clear the earlier "Sign in first"
        // error.
        Assert.True(await signedOut.SignInAsync());
        await integrations.RefreshStatusAsync();
        Assert.Null(integrations.ErrorMessage);
    }

    [Fact]
    public async Task GoogleCalendarConnectsThroughItsConsentPageAndFeedsTheCalendarPeek()
    {
        var auth = await worker.SignedInAsync();
        string token = (await auth.CurrentAccessTokenAsync())!;
        var integrations = new DravezoIntegrationsManager(auth);
        // Before any connection the peek reports NotConnected, which is different from the
        // Unavailable of a bad session.
        Assert.Equal((CalendarPeekStatus.NotConnected, null), await CalendarPeek.FetchAsync(token));

        // When ConnectAsync returns, Google is already connected and no connection is still in
        // progress.
        await integrations.ConnectAsync("google");
        Assert.True(integrations.IsGoogleConnected);
        Assert.False(integrations.IsConnecting("google"));
        Assert.Equal((CalendarPeekStatus.Ok, null), await CalendarPeek.FetchAsync(token));

        // The next event is the earliest still to come, whatever order they were added in.
        var tomorrow = new DateTimeOffset(DateTime.Today.AddDays(1).AddHours(9.75));
        // Three events: an all-day date two days ahead with no summary, a timed one at 09:45
        // yesterday, and the timed one tomorrow. The timed ones carry their UTC offset (zzz). The
        // one from yesterday is past and the all-day one comes later, so "Design sync" must be the
        // result.
        using var add = new HttpRequestMessage(HttpMethod.Post, worker.Url + "/test/calendar/events")
        {
            Content = JsonContent.Create(new object[]
            {
                new { start = DateTime.Today.AddDays(2).ToString("yyyy-MM-dd") },
                new { summary = "Yesterday's standup", start = tomorrow.AddDays(-2).ToString("yyyy-MM-ddTHH:mm:sszzz") },
                new { summary = "Design sync", start = tomorrow.ToString("yyyy-MM-ddTHH:mm:sszzz"), location = "Room 4" },
            }),
        };
        add.Headers.Authorization = new("Bearer", token);
        (await worker.Http.SendAsync(add)).EnsureSuccessStatusCode();
        var (status, peek) = await CalendarPeek.FetchAsync(token);
        Assert.Equal(CalendarPeekStatus.Ok, status);
        Assert.Equal(new CalendarEventPeek("Design sync", tomorrow, false, "Room 4", 1), peek);

        // Disconnecting the only provider leaves no connection, and the peek falls back to
        // NotConnected.
        await integrations.DisconnectAsync("google");
        Assert.False(integrations.HasAnyConnection);
        Assert.Equal(CalendarPeekStatus.NotConnected, (await CalendarPeek.FetchAsync(token)).Status);
    }

    [Fact]
    public async Task TheVoiceListAndTheProductUpdateEmailPreferenceComeFromTheWorker()
    {
        var voices = await EvronixVoices.FetchAsync();
        Assert.Contains(voices, v => v.Id == "aria" && v.Name == "Aria");

        string token = (await (await worker.SignedInAsync()).CurrentAccessTokenAsync())!;
        // The product-update preference starts off for the account, and one save turns it on.
        Assert.False(await DravezoEmailPreferences.FetchAsync(token));
        Assert.True(await DravezoEmailPreferences.SaveAsync(token, true));
        Assert.True(await DravezoEmailPreferences.FetchAsync(token));
    }
}
