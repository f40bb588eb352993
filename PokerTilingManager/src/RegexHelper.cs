using System.Text.RegularExpressions;

namespace PokerTilingManager;

/// <summary>
/// Source-generated compiled regexes.  Each lives as a [GeneratedRegex] partial method below.
/// </summary>
public static partial class RegexHelper
{
    /// <summary>Matches the window class name of a Qt top-level window,
    /// e.g. "Qt5QWindowIcon" (case-insensitive).</summary>
    [GeneratedRegex(@"^Qt\d+QWindowIcon$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    public static partial Regex QWindowIconRegex();

    /// <summary>Matches a poker table title bar: table name and number, limit
    /// (NL/PL/FL or spelled out), Hold'em or an Omaha variant, an optional
    /// tournament level, the blinds with optional currency symbols, an optional
    /// ante and a trailing client version such as "v.1.2.3".</summary>
    [GeneratedRegex(@"\A.+\s+\d+\s*\|\s*(?:NL|PL|FL|No Limit|Pot Limit|Fixed Limit)\s+(?:Hold['’]?em|Omaha(?:\s+(?:Hi[ /-]?Lo|Hi|H/L|\d))?)\s*\|\s*(?:Level\s+\d+\s*\|\s*)?\p{Sc}?\s*\d[\d.,]*\s*/\s*\p{Sc}?\s*\d[\d.,]*(?:\s*\|\s*Ante\s+\p{Sc}?\s*\d[\d.,]*)?\s+v\.\d+(?:\.\d+){2,3}\s*\z",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    public static partial Regex PokerTableHeaderRegex();
}
