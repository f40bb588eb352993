/*
 * Rolls 1 to 100 inclusive (GetInt32's upper bound is exclusive), allows refresh intervals of only
 * 1, 2 or 5 seconds, and formats elapsed time.
 */
using System.Security.Cryptography;

namespace PokerTilingManager.Services;

public static class RandomNumberService
{
    public static int Roll() => RandomNumberGenerator.GetInt32(1, 101);

    public static TimeSpan? RefreshInterval(int seconds) => seconds is 1 or 2 or 5
        ? TimeSpan.FromSeconds(seconds)
        : null;

    public static string FormatElapsed(TimeSpan elapsed)
    {
        if (elapsed < TimeSpan.Zero) elapsed = TimeSpan.Zero;
        // Floors the total hours so 26h 3m 4s formats as "26:03:04" instead of wrapping at a day;
        // negative values show 00:00:00.
        var hours = (long)Math.Floor(elapsed.TotalHours);
        return $"{hours:00}:{elapsed.Minutes:00}:{elapsed.Seconds:00}";
    }
}
