/*
 * Immutable value pairing a resolution kind with an exact name, compared by value.
 */
namespace PokerTilingManager.Services;

internal readonly record struct PokerStarsExactNameResolution(
    PokerStarsExactNameResolutionKind Kind,
    string ExactName)
{
}
