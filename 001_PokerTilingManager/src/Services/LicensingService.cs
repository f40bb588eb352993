using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace PokerTilingManager.Services
{
    /// <summary>
    /// Billing and refresh fields default to null, so a session can be built from access-token data
    /// alone.
    /// </summary>
    public sealed record LicensingSession(
        string AccessToken,
        string Email,
        string SubscriptionStatus,
        DateTimeOffset ExpiresAtUtc,
        SubscriptionBilling? Billing = null,
        string? RefreshToken = null,
        DateTimeOffset? RefreshExpiresAtUtc = null);

    /// <summary>
    /// Error and Session are both nullable and nothing here ties either to Success.
    /// </summary>
    public sealed record SignInResult(bool Success, string? Error, LicensingSession? Session);
}
