/*
 * Recognises window titles made of a name, a dash with spaces around it, then two to four
 * slash-separated amounts. Each amount may carry a currency symbol or code before or after it.
 * "Aurora - $0.05/$0.10" matches, while a single amount or a title without the dash does not.
 */
using System.Text.RegularExpressions;

namespace PokerTilingManager;

internal static partial class StakeTitleParsing
{
    [GeneratedRegex(@"\A[\p{L}\p{N}][\p{L}\p{M}\p{N} .,'’_&()+#:/-]*\s+[-–—]\s+(?<stakes>(?:(?:[A-Z]{0,4}\p{Sc}|(?<![\p{L}])" + CurrencyToken + @"(?![\p{L}]))\s*)?(?:(?:\p{Nd}{1,3}(?:[.,'’ ]\p{Nd}{3})+|\p{Nd}+)(?:[.,]\p{Nd}+)?|[.,]\p{Nd}+)(?:\s*(?:[A-Z]{0,4}\p{Sc}|(?<![\p{L}])" + CurrencyToken + @"(?![\p{L}])))?(?:\s*/\s*(?:(?:[A-Z]{0,4}\p{Sc}|(?<![\p{L}])" + CurrencyToken + @"(?![\p{L}]))\s*)?(?:(?:\p{Nd}{1,3}(?:[.,'’ ]\p{Nd}{3})+|\p{Nd}+)(?:[.,]\p{Nd}+)?|[.,]\p{Nd}+)(?:\s*(?:[A-Z]{0,4}\p{Sc}|(?<![\p{L}])" + CurrencyToken + @"(?![\p{L}])))?){1,3})\s*\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex StakeAmountRegex();

    internal static bool IsStakeTitle(string title) => StakeAmountRegex().IsMatch(title);

    /// <summary>
    /// A constant so it can be spliced into the attribute's pattern. IgnoreCase lets "usd" match as
    /// well, and the lookarounds stop a code from touching letters.
    /// </summary>
    private const string CurrencyToken = @"(?:USD|GBP|EUR|CAD|AUD|NZD|BRL|CNY|HKD|JPY|KRW|INR|CHF|SEK|NOK|DKK|PLN|CZK|RUB|MXN|ZAR|USDT|USDC)";
}
