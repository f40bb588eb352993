/*
 * Builds the one-line billing summary from the first case that applies: cancellation, then a
 * future next payment, then renewal or end of the current period.
 */
namespace PokerTilingManager.Services;

/// <summary>The sidebar line under the licence status.</summary>
internal static class BillingStatusText
{
    internal static string Format(SubscriptionBilling? billing, DateTimeOffset now)
    {
        if (billing is null) return "";
        if (billing.CancelAtPeriodEnd)
            return billing.CurrentPeriodEndUtc is { } end
                ? $"Cancelled · ends {Date(end)}"
                : "Cancelled · ends at the end of the current period";
        // A next-payment time already in the past is ignored, and the period end decides instead.
        if (billing.NextPaymentAtUtc is { } payment && payment > now) return $"Next payment {Date(payment)}";
        if (billing.CurrentPeriodEndUtc is { } periodEnd)
            return periodEnd > now ? $"Renews {Date(periodEnd)}" : $"Ended {Date(periodEnd)}";
        return "";
    }

    /// <summary>
    /// Converts to local time and formats with the invariant culture: the day without a leading
    /// zero, an abbreviated English month and a four-digit year.
    /// </summary>
    private static string Date(DateTimeOffset value) => value.ToLocalTime().ToString("d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture);
}
