/*
 * Runs LicensingClient against LoopbackService endpoints. Each endpoint answers every request with
 * one fixed status and JSON body, so each block ties one server reply to one client outcome. The
 * file also checks which base addresses count as configured, the billing line from
 * BillingStatusText.Format, and AtomicFile's replace-and-delete behaviour in a throwaway temp
 * folder.
 */
using PokerTilingManager.Services;
using Xunit;

namespace PokerTilingManager.Tests;

public class LicensingTests
{
    /// <summary>
    /// Only the first ProductConfiguration argument, the licensing base address, is set; the other
    /// two stay null.
    /// </summary>
    private static LicensingClient Client(string? apiBaseUrl) => new(new ProductConfiguration(apiBaseUrl, null, null));

    /// <summary>
    /// Shared session that expires an hour after the class loads and carries a refresh token; it is
    /// the input to RefreshAsync and SignOutAsync.
    /// </summary>
    private static readonly LicensingSession Stored = new("access", "player@example.com", "active", DateTimeOffset.UtcNow.AddHours(1), RefreshToken: "refresh");

    [Fact]
    public async Task SignInGivesTheServicesRefusalOrAnActiveSession()
    {
        // On a 401 reply the client returns the service's error text unchanged, and the recorded
        // paths show exactly one request, to the sign-in path.
        using (var refusing = new LoopbackService(401, """{"error":"No active licence for this account."}"""))
        {
            var refused = await Client(refusing.BaseUrl).SignInAsync("player@example.com", "password123");
            Assert.False(refused.Success);
            Assert.Equal("No active licence for this account.", refused.Error);
            Assert.Equal(["/auth/sign-in"], refusing.Paths);
        }

        // The round-trip "O" format gives an ISO 8601 timestamp one day ahead, which the client
        // can parse back as the session expiry.
        var expires = DateTimeOffset.UtcNow.AddDays(1).ToString("O");
        // In a $$ raw string single braces are literal JSON and double braces interpolate the
        // expiry.
        using (var granting = new LoopbackService(200, $$"""{"accessToken":"a","email":"player@example.com","subscriptionStatus":"trialing","expiresAtUtc":"{{expires}}","refreshToken":"r"}"""))
        {
            var result = await Client(granting.BaseUrl).SignInAsync("player@example.com", "password123");
            Assert.True(result.Success);
            Assert.Equal("trialing", result.Session!.SubscriptionStatus);
        }

        // A 200 reply whose subscription status is "canceled" still fails, while "trialing" above
        // succeeds, so success depends on the subscription status and not only on the HTTP status.
        using var lapsed = new LoopbackService(200, $$"""{"accessToken":"a","email":"player@example.com","subscriptionStatus":"canceled","expiresAtUtc":"{{expires}}"}""");
        Assert.False((await Client(lapsed.BaseUrl).SignInAsync("player@example.com", "password123")).Success);
    }

    [Fact]
    public async Task RefreshIsTransientOnlyWhenTheServiceCouldNotAnswer()
    {
        // A 401 means the service did answer, so refresh returns null and the failure is not
        // flagged as transient.
        using (var refusing = new LoopbackService(401, """{"error":"Session revoked."}"""))
        {
            var client = Client(refusing.BaseUrl);
            Assert.Null(await client.RefreshAsync(Stored));
            Assert.False(client.LastRefreshWasTransientFailure);
        }
        // A 503 with an empty body counts as the service being unable to answer, so it is flagged
        // as transient.
        using (var failing = new LoopbackService(503, ""))
        {
            var client = Client(failing.BaseUrl);
            Assert.Null(await client.RefreshAsync(Stored));
            Assert.True(client.LastRefreshWasTransientFailure);
        }
        // Disposing the listener at once leaves an address where nothing listens, so the request
        // fails to connect instead of getting a status.
        string unreachable;
        using (var closed = new LoopbackService(200, "")) unreachable = closed.BaseUrl;
        var offline = Client(unreachable);
        Assert.Null(await offline.RefreshAsync(Stored));
        Assert.True(offline.LastRefreshWasTransientFailure);
        // Sign-out to the unreachable address has no assertion; the test only needs it to complete
        // without throwing.
        await offline.SignOutAsync(Stored);
    }

    [Fact]
    public async Task AClientWithoutAnAddressOrOverPlainRemoteHttpIsNotConfigured()
    {
        // With a null base address the client is not configured, and sign-in returns an error
        // containing "not connected".
        var none = Client(null);
        Assert.False(none.IsConfigured);
        Assert.Contains("not connected", (await none.SignInAsync("player@example.com", "password123")).Error);
        Assert.False(Client("http://licences.example/").IsConfigured);
        Assert.True(Client("https://licences.example/").IsConfigured);
    }

    [Fact]
    public void BillingLineShowsRenewalPaymentEndOrCancellation()
    {
        // A fixed instant keeps the formatted text independent of the clock.
        var now = new DateTimeOffset(2026, 12, 15, 12, 0, 0, TimeSpan.Zero);
        var end = now.AddDays(10);
        // With no billing data the line is empty. In the cases below, a set third value gives
        // "Next payment", a null third value gives "Renews", a past end with "past_due" gives
        // "Ended", and the flag set to true gives the cancellation text.
        Assert.Equal("", BillingStatusText.Format(null, now));
        Assert.StartsWith("Next payment", BillingStatusText.Format(new("active", end, end.AddDays(1), false), now));
        Assert.StartsWith("Renews", BillingStatusText.Format(new("active", end, null, false), now));
        Assert.StartsWith("Ended", BillingStatusText.Format(new("past_due", now.AddDays(-1), null, false), now));
        Assert.StartsWith("Cancelled · ends", BillingStatusText.Format(new("active", end, end, true), now));
    }

    [Fact]
    public void AtomicFileReplacesTheTargetAndDeletesIt()
    {
        // A unique subfolder per run lets the file count below see only this test's files.
        var path = Path.Combine(Path.GetTempPath(), "ptm-tests-" + Guid.NewGuid().ToString("N"), "session.bin");
        AtomicFile.Write(path, temporary => File.WriteAllText(temporary, "old"));
        AtomicFile.Write(path, temporary => File.WriteAllText(temporary, "new"));
        Assert.Equal("new", File.ReadAllText(path));
        // Only the target remains, so the temporary file handed to the callback does not survive a
        // successful write.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)!));

        // The callback's exception propagates and the earlier content stays in place, so a failed
        // write never replaces the target.
        Assert.Throws<IOException>(() => AtomicFile.Write(path, _ => throw new IOException("disk full")));
        Assert.Equal("new", File.ReadAllText(path));
        Assert.True(AtomicFile.TryDelete(path));
        Assert.False(File.Exists(path));
        // A non-recursive delete works here only because TryDelete left the folder empty.
        Directory.Delete(Path.GetDirectoryName(path)!);
    }
}
