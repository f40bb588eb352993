/*
 * Replaces any undefined lookup-mode value with CopyNames and returns defined values unchanged.
 */
namespace PokerTilingManager.Models;

public static class PlayerLookupModes
{
    public static PlayerLookupMode Normalize(PlayerLookupMode mode) =>
        Enum.IsDefined(mode) ? mode : PlayerLookupMode.CopyNames;
}
