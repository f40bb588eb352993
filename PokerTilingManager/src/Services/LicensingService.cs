/*
 * Talks to a licence web service over HTTP to sign in, renew and sign out, and turns its JSON
 * replies into LicensingSession records. The constructor checks the configured base address once;
 * when it is rejected, every call returns early without touching the network. Sign-in and refresh
 * both pass the returned session through Usable, so only an unexpired active or trialing
 * subscription comes back. Refresh and sign-out send the access token as a Bearer header and the
 * refresh token in the body, and refresh records whether its failure looked transient.
 */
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
    /// <summary>
    /// Signs in, renews and signs out against the licence service at ProductConfiguration.ApiBaseUrl.
    /// Only an active or trialing subscription that has not expired gives a session.
    /// </summary>
    public sealed class LicensingClient
    {
        /// <summary>
        /// One client is shared by every instance; a request that runs past 20 seconds surfaces as
        /// TaskCanceledException, which the catch blocks below treat as an unreachable service.
        /// </summary>
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
        /// <summary>
        /// Stays null when the address is missing, relative, or plain http to another machine;
        /// IsConfigured and every call check it.
        /// </summary>
        private readonly Uri? _apiBase;

        public LicensingClient() : this(ProductConfiguration.Load())
        {
        }

        internal LicensingClient(ProductConfiguration configuration)
        {
            // Only https, or http to this machine, may carry a password.
            if (Uri.TryCreate(configuration.ApiBaseUrl, UriKind.Absolute, out var api)
                && (api.Scheme == Uri.UriSchemeHttps || api.Scheme == Uri.UriSchemeHttp && api.IsLoopback))
            {
                _apiBase = new Uri(api.AbsoluteUri.TrimEnd('/') + "/");
            }
            // A purchase link that is not https is dropped, and OpenPurchasePage then does
            // nothing.
            PurchaseUri = Uri.TryCreate(configuration.PurchaseUrl, UriKind.Absolute, out var purchase) && purchase.Scheme == Uri.UriSchemeHttps ? purchase : null;
        }

        public Uri? PurchaseUri { get; }

        public bool IsConfigured => _apiBase is not null;

        /// <summary>True when the last refresh failed because the service could not be reached or failed on its side.</summary>
        public bool LastRefreshWasTransientFailure { get; private set; }

        public async Task<SignInResult> SignInAsync(string email, string password)
        {
            if (_apiBase is null) return new SignInResult(false, "The licence service is not connected yet. Please try again later.", null);
            try
            {
                using var response = await Http.PostAsJsonAsync(new Uri(_apiBase, "auth/sign-in"), new SignInRequest(email, password), Json);
                if (!response.IsSuccessStatusCode)
                    return new SignInResult(false, await ReadErrorAsync(response) ?? "Sign-in failed. Check your email address and password.", null);
                // A body of JSON null reads as a null session, which Usable rejects.
                var session = await response.Content.ReadFromJsonAsync<LicensingSession>(Json);
                return Usable(session)
                    ? new SignInResult(true, null, session)
                    : new SignInResult(false, "Sign-in failed: this account has no active licence.", null);
            }
            catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException or NotSupportedException)
            {
                // Transport errors, timeouts, malformed JSON and an unsupported content type all
                // map to this message; any other exception reaches the caller.
                return new SignInResult(false, "Sign-in failed: the licence service could not be reached. Check your connection and try again.", null);
            }
        }

        /// <summary>A renewed session, or null when the service refused it or could not be asked.</summary>
        public async Task<LicensingSession?> RefreshAsync(LicensingSession session)
        {
            // Cleared first so the flag describes only this call.
            LastRefreshWasTransientFailure = false;
            // A missing refresh token returns null with the flag left false, the same as a
            // refusal.
            if (_apiBase is null || string.IsNullOrEmpty(session.RefreshToken)) return null;
            try
            {
                using var request = Authorized(HttpMethod.Post, "auth/refresh", session);
                request.Content = JsonContent.Create(new RefreshRequest(session.RefreshToken), options: Json);
                using var response = await Http.SendAsync(request);
                // Server errors count as transient, while other non-success codes below count as a
                // refusal.
                if ((int)response.StatusCode >= 500)
                {
                    LastRefreshWasTransientFailure = true;
                    return null;
                }
                if (!response.IsSuccessStatusCode) return null;
                var renewed = await response.Content.ReadFromJsonAsync<LicensingSession>(Json);
                // When the renewed session carries no refresh token, the previous one is kept so a
                // later refresh can still be attempted.
                return Usable(renewed) ? renewed! with { RefreshToken = renewed!.RefreshToken ?? session.RefreshToken } : null;
            }
            catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
            {
                LastRefreshWasTransientFailure = true;
                return null;
            }
            catch (Exception exception) when (exception is System.Text.Json.JsonException or NotSupportedException)
            {
                // A malformed reply counts as a refusal, not a transient failure.
                return null;
            }
        }

        /// <summary>Tells the service to end the session; failures are ignored.</summary>
        public async Task SignOutAsync(LicensingSession session)
        {
            if (_apiBase is null) return;
            try
            {
                using var request = Authorized(HttpMethod.Post, "auth/sign-out", session);
                // The refresh token, possibly null, goes in the body alongside the Bearer access
                // token.
                request.Content = JsonContent.Create(new RefreshRequest(session.RefreshToken), options: Json);
                // The response is disposed without reading its status, since sign-out reports
                // nothing back.
                using var response = await Http.SendAsync(request);
            }
            catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
            {
            }
        }

        public void OpenPurchasePage()
        {
            if (PurchaseUri is not null) ExternalLinks.TryOpen(PurchaseUri.AbsoluteUri);
        }

        /// <summary>
        /// Web defaults give camelCase property names and case-insensitive reading, so
        /// SignInRequest is sent as "email" and "password".
        /// </summary>
        private static readonly System.Text.Json.JsonSerializerOptions Json = new(System.Text.Json.JsonSerializerDefaults.Web);

        /// <summary>
        /// Callers check _apiBase before calling, and each disposes the request it receives.
        /// </summary>
        private HttpRequestMessage Authorized(HttpMethod method, string path, LicensingSession session)
        {
            var request = new HttpRequestMessage(method, new Uri(_apiBase!, path));
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", session.AccessToken);
            return request;
        }

        /// <summary>
        /// The status match is case-sensitive, so "Active" or "past_due" fails; expiry is compared
        /// with the current UTC clock, so a session already past ExpiresAtUtc is refused even on a
        /// successful reply.
        /// </summary>
        private static bool Usable(LicensingSession? session) =>
            session is not null && !string.IsNullOrEmpty(session.AccessToken) && session.ExpiresAtUtc > DateTimeOffset.UtcNow
            && session.SubscriptionStatus is "active" or "trialing";

        private static async Task<string?> ReadErrorAsync(HttpResponseMessage response)
        {
            try
            {
                var error = await response.Content.ReadFromJsonAsync<ErrorResponse>(Json);
                // A missing or blank "error" field gives null, letting SignInAsync substitute its
                // default message.
                return string.IsNullOrWhiteSpace(error?.Error) ? null : error.Error;
            }
            catch (Exception exception) when (exception is System.Text.Json.JsonException or NotSupportedException)
            {
                return null;
            }
        }

        private sealed record SignInRequest(string Email, string Password);

        private sealed record RefreshRequest(string? RefreshToken);

        private sealed record ErrorResponse([property: JsonPropertyName("error")] string? Error);
    }
}
