/*
 * Holds a subscription's status, period end, next payment and pending-cancellation flag.
 */
namespace PokerTilingManager.Services;
public sealed record SubscriptionBilling(string Status, DateTimeOffset? CurrentPeriodEndUtc,
    DateTimeOffset? NextPaymentAtUtc, bool CancelAtPeriodEnd);
