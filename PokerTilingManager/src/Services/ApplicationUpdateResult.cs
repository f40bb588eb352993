/*
 * Positional record pairing an ApplicationUpdateState with a LatestVersion string, compared by
 * value.
 */
namespace PokerTilingManager.Services;

internal sealed record ApplicationUpdateResult(ApplicationUpdateState State, string LatestVersion);
