/*
 * Classifies a process name and its file metadata into a PokerClientIdentity for known poker
 * sites. MatchProcess checks a normalized name against a fixed alias table, first exactly and then
 * as a stem plus a regional suffix. GetSkinHint maps other brand spellings to the site families
 * they may belong to, and IsCandidateProcess is a looser filter built from both. ResolveMetadata
 * accepts an identity only when a fixed pairing of publisher and company strings agrees with the
 * name-based matches and the skin families. Each entry point normalizes its input first and
 * rejects names flagged by IsDisallowedProcess; the static tables are only read after type
 * initialization.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PokerTilingManager.Models;

namespace PokerTilingManager.Services;

public static class PokerClientProfiles
{
    /// <summary>
    /// One alias row: Name is compared with the normalized process, Site and Brand are reported,
    /// Region is fixed by the alias, and the flag is copied into identities from exact matches.
    /// </summary>
    private sealed record ProcessProfile(
        string Name,
        PokerSite Site,
        string Brand,
        string Region = "",
        bool RequiresStructuralSignature = false);

    /// <summary>
    /// MatchProcess returns the first row that fits, so row order decides ties. Rows with a
    /// non-empty Region are matched only exactly; the suffix pass skips them, so they never act as
    /// a stem.
    /// </summary>
    private static readonly ProcessProfile[] CanonicalProfiles =
    [
        new("CoinPoker", PokerSite.CoinPoker, "CoinPoker"),
        new("GGPoker", PokerSite.GGPoker, "GGPoker"),
        new("GGnet", PokerSite.GGPoker, "GGPoker"),
        new("GGPokerClient", PokerSite.GGPoker, "GGPoker"),
        new("PokerStars", PokerSite.PokerStars, "PokerStars"),
        new("PokerStarsUK", PokerSite.PokerStars, "PokerStars", "UK"),
        new("PokerStars.EU", PokerSite.PokerStars, "PokerStars", "EU"),
        new("PokerStarsEU", PokerSite.PokerStars, "PokerStars", "EU"),
        new("PokerStarsOnBetfair", PokerSite.PokerStars, "PokerStars on Betfair"),
        new("Winning Poker Network", PokerSite.Wpn, "Winning Poker Network"),
        new("AmericasCardroom", PokerSite.Wpn, "Americas Cardroom"),
        new("ACRPoker", PokerSite.Wpn, "ACR Poker"),
        new("BlackChipPoker", PokerSite.Wpn, "Black Chip Poker"),
        new("TruePoker", PokerSite.Wpn, "True Poker"),
        new("YaPoker", PokerSite.Wpn, "Ya Poker"),
        new("Ya Poker", PokerSite.Wpn, "Ya Poker"),
        new("PartyPoker", PokerSite.PartyPoker, "PartyPoker"),
        new("PartyGaming", PokerSite.PartyPoker, "PartyPoker"),
        new("PartyDenmark", PokerSite.PartyPoker, "PartyPoker", "DK", true),
        new("poker", PokerSite.EightEightPoker, "888poker"),
        new("888poker", PokerSite.EightEightPoker, "888poker"),
        new("PokerClient", PokerSite.IPoker, "iPoker")
    ];

    /// <summary>
    /// Case-insensitive suffix tokens accepted after a stem. Some are three letters, which is why
    /// TryReadRegion allows up to four extra characters: one separator plus three.
    /// </summary>
    private static readonly HashSet<string> RegionalSuffixes = new(System.StringComparer.OrdinalIgnoreCase)
    {
        "FR", "IT", "ES", "PT", "UK", "EU", "DE", "CA", "AT", "BE", "BG", "BR", "CH", "CZ", "DK", "EE", "FI", "GR",
        "HR", "HU", "IE", "IN", "IS", "LT", "LU", "LV", "MT", "MX", "NL", "NO", "NZ", "PL", "RO", "SE", "SI", "SK",
        "US", "AR", "AU", "CY", "RS", "UA", "COM", "NET", "NJ", "PA", "MI", "ON"
    };

    /// <summary>
    /// Matched as case-insensitive substrings anywhere in the normalized name, so a name containing
    /// any marker is rejected even if it also equals an alias.
    /// </summary>
    private static readonly string[] DisallowedMarkers =
    [
        "helper", "browser", "chrome", "chromium", "msedge", "firefox", "opera", "brave", "iexplore", "explorer",
        "safari", "vivaldi", "waterfox", "webview", "cef", "electron", "notes", "notepad", "updat", "crash",
        "reporter", "launcher", "installer", "uninstall", "communicat", "gameutil", "tracer", "opengl", "support",
        "service", "replay", "history", "tracker", "hud", "stub"
    ];

    /// <summary>
    /// Families lists the only sites a skin may resolve to; ResolveMetadata discards a result whose
    /// Site is not among them.
    /// </summary>
    internal sealed record SkinHint(string Brand, PokerSite[] Families);

    /// <summary>
    /// Built once during type initialization; keys are compared case-insensitively.
    /// </summary>
    private static readonly Dictionary<string, SkinHint> SkinHints = BuildSkinHints();

    private static Dictionary<string, SkinHint> BuildSkinHints()
    {
        var hints = new Dictionary<string, SkinHint>(System.StringComparer.OrdinalIgnoreCase);
        // Every spelling maps to the same SkinHint instance. Dictionary.Add throws on a duplicate
        // key, so reusing a spelling (in any letter case) makes type initialization fail.
        void Add(string brand, PokerSite[] families, params string[] names)
        {
            var hint = new SkinHint(brand, families);
            foreach (var name in names) hints.Add(name, hint);
        }
        Add("Natural8", [PokerSite.GGPoker], "Natural8", "Natural 8", "Natural8Poker");
        Add("OlyBet Poker", [PokerSite.GGPoker], "OlyBet", "OlyBetPoker", "OlyBet Poker");
        Add("Danske Spil Poker", [PokerSite.GGPoker, PokerSite.PartyPoker], "DanskeSpil", "DanskeSpilPoker", "Danske Spil Poker");
        Add("PokerOK", [PokerSite.GGPoker], "PokerOK", "Poker OK");
        Add("7XL", [PokerSite.GGPoker], "7XL", "7XLPoker", "7XL Poker");
        Add("PokerArabia", [PokerSite.GGPoker], "PokerArabia", "Poker Arabia");
        Add("PokerKing", [PokerSite.Wpn], "PokerKing", "Poker King");
        Add("Paddy Power Poker", [PokerSite.PokerStars, PokerSite.IPoker], "PaddyPower", "PaddyPowerPoker", "Paddy Power Poker");
        Add("Sky Poker", [PokerSite.PokerStars, PokerSite.IPoker], "SkyPoker", "Sky Poker");
        Add("Sisal Poker", [PokerSite.PokerStars, PokerSite.IPoker], "Sisal", "SisalPoker", "Sisal Poker");
        Add("SNAI Poker", [PokerSite.PokerStars, PokerSite.IPoker], "SNAI", "SNAIPoker", "SNAI Poker");
        Add("PokerStars on FanDuel", [PokerSite.IPoker], "FanDuelPoker", "PokerStarsOnFanDuel", "PokerStarsExclusivelyOnFanDuel");
        Add("bwin Poker", [PokerSite.PartyPoker, PokerSite.IPoker], "bwin", "bwinPoker", "bwin Poker");
        Add("Gioco Digitale Poker", [PokerSite.PartyPoker, PokerSite.IPoker], "GiocoDigitale", "GiocoDigitalePoker", "Gioco Digitale Poker");
        Add("bet365 Poker", [PokerSite.IPoker], "bet365", "bet365Poker", "bet365 Poker");
        Add("Grosvenor Poker", [PokerSite.IPoker], "GrosvenorPoker", "Grosvenor Poker");
        Add("PMU Poker", [PokerSite.IPoker], "PMUPoker", "PMU Poker");
        Add("Betsson Poker", [PokerSite.IPoker], "BetssonPoker", "Betsson Poker");
        Add("Sportium Poker", [PokerSite.IPoker], "SportiumPoker", "Sportium Poker");
        Add("William Hill Poker", [PokerSite.IPoker], "WilliamHillPoker", "William Hill Poker");
        Add("Betfred Poker", [PokerSite.IPoker], "BetfredPoker", "Betfred Poker");
        Add("RedStar Poker", [PokerSite.IPoker], "RedStarPoker", "RedStar Poker");
        Add("Fortuna Poker", [PokerSite.IPoker], "FortunaPoker", "Fortuna Poker");
        Add("Svenska Spel Poker", [PokerSite.IPoker], "SvenskaSpelPoker", "Svenska Spel Poker");
        Add("Holland Casino Poker", [PokerSite.IPoker], "HollandCasinoPoker", "Holland Casino Poker");
        Add("Swiss Casinos Poker", [PokerSite.IPoker], "SwissCasinosPoker", "Swiss Casinos Poker");
        Add("win2day Poker", [PokerSite.IPoker], "win2dayPoker", "win2day Poker");
        Add("Veikkaus Poker", [PokerSite.IPoker], "VeikkausPoker", "Veikkaus Poker");
        Add("Lottomatica Poker", [PokerSite.IPoker], "LottomaticaPoker", "Lottomatica Poker");
        Add("GoldBet Poker", [PokerSite.IPoker], "GoldBetPoker", "GoldBet Poker");
        Add("Eurobet Poker", [PokerSite.IPoker], "EurobetPoker", "Eurobet Poker");
        Add("BetFlag Poker", [PokerSite.IPoker], "BetFlagPoker", "BetFlag Poker");
        Add("BetMGM Poker", [PokerSite.PartyPoker], "BetMGMPoker", "BetMGM Poker");
        Add("Borgata Poker", [PokerSite.PartyPoker], "BorgataPoker", "Borgata Poker");
        Add("Ladbrokes Poker", [PokerSite.PartyPoker], "LadbrokesPoker", "Ladbrokes Poker");
        Add("Coral Poker", [PokerSite.PartyPoker], "CoralPoker", "Coral Poker");
        return hints;
    }

    /// <summary>
    /// Returns null for names that normalize to empty or are disallowed. The exact pass reports the
    /// row's own region, and its Method text depends on the row's flag.
    /// </summary>
    public static PokerClientIdentity? MatchProcess(string process)
    {
        var normalized = NormalizeProcess(process);
        if (normalized.Length == 0 || IsDisallowedProcess(normalized)) return null;
        foreach (var profile in CanonicalProfiles)
        {
            if (normalized.Equals(profile.Name, System.StringComparison.OrdinalIgnoreCase))
            {
                return new PokerClientIdentity(
                    profile.Site, profile.Brand, profile.Region,
                    profile.RequiresStructuralSignature ? "Observed regional process alias" : "Canonical process alias",
                    profile.RequiresStructuralSignature);
            }
        }
        // Second pass: a stem with a one-to-four character regional tail, e.g. stem plus "-UK"
        // gives region "UK". Identities found this way always require a structural signature.
        foreach (var profile in CanonicalProfiles)
        {
            if (profile.Region.Length == 0 && TryReadRegion(normalized, profile.Name, out var region))
            {
                return new PokerClientIdentity(profile.Site, profile.Brand, region, "Regional process alias", true);
            }
        }
        return null;
    }

    /// <summary>
    /// Broader than MatchProcess: true for an alias match, a skin spelling, or any of four fixed
    /// substrings, provided the name is not disallowed.
    /// </summary>
    public static bool IsCandidateProcess(string process)
    {
        var normalized = NormalizeProcess(process);
        if (normalized.Length == 0 || IsDisallowedProcess(normalized)) return false;
        return MatchProcess(normalized) is not null ||
               GetSkinHint(normalized) is not null ||
               normalized.Contains("poker", System.StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains("ggnet", System.StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains("partygaming", System.StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains("americascardroom", System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Tries an exact spelling first, then splits at the last '.', '-' or '_'. If the tail is a
    /// regional suffix, the head is looked up: "Name_UK" retries "Name". A space is not a divider,
    /// and divider &gt; 0 keeps the head non-empty.
    /// </summary>
    internal static SkinHint? GetSkinHint(string process)
    {
        var normalized = NormalizeProcess(process);
        if (SkinHints.TryGetValue(normalized, out var hint)) return hint;
        var divider = normalized.LastIndexOfAny(['.', '-', '_']);
        return divider > 0 && RegionalSuffixes.Contains(normalized[(divider + 1)..]) ? SkinHints.GetValueOrDefault(normalized[..divider]) : null;
    }

    /// <summary>
    /// Compares the hint's Brand label, not the process spelling, using ordinal case-sensitive
    /// string equality.
    /// </summary>
    internal static bool IsNatural8Candidate(string process) => GetSkinHint(process)?.Brand == "Natural8";

    /// <summary>
    /// An empty normalized result counts as disallowed, so names with invalid characters or over
    /// 128 characters are rejected here too.
    /// </summary>
    public static bool IsDisallowedProcess(string process)
    {
        var normalized = NormalizeProcess(process);
        return normalized.Length == 0 ||
               normalized.Equals("PokerTilingManager", System.StringComparison.OrdinalIgnoreCase) ||
               normalized.Equals("ObsaDexCompanion", System.StringComparison.OrdinalIgnoreCase) ||
               normalized.Equals("ObsaDex.App", System.StringComparison.OrdinalIgnoreCase) ||
               DisallowedMarkers.Any(marker => normalized.Contains(marker, System.StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// structuralCandidate lets process names that fail IsCandidateProcess through, and it is
    /// required by the skin-based branches below. At most one publisher branch runs, and the checks
    /// after the branches must all pass.
    /// </summary>
    public static PokerClientIdentity? ResolveMetadata(
        string process,
        string originalFilename,
        string productName,
        string companyName,
        string verifiedPublisher,
        bool structuralCandidate = false)
    {
        // Any null metadata, any value longer than 256 characters or containing a control
        // character, or a blank publisher rejects the whole call. Later code relies on this when
        // it trims the strings.
        if (IsDisallowedProcess(process) ||
            (!structuralCandidate && !IsCandidateProcess(process)) ||
            !IsSafeMetadata(originalFilename) || !IsSafeMetadata(productName) ||
            !IsSafeMetadata(companyName) || !IsSafeMetadata(verifiedPublisher) ||
            string.IsNullOrWhiteSpace(verifiedPublisher))
        {
            return null;
        }

        // The original filename is parsed with the same alias rules as the running name, so both
        // can be compared with the resolved identity.
        var processIdentity = MatchProcess(process);
        var originalIdentity = MatchProcess(originalFilename);
        var skinHint = GetSkinHint(process);
        PokerClientIdentity? resolved = null;

        // EqualsCompany ignores trailing periods, so the company string matches with or without a
        // final '.'.
        if (EqualsMetadata(verifiedPublisher, "TSG INTERACTIVE SERVICES LIMITED") && EqualsCompany(companyName, "Rational Intellectual Holdings Ltd"))
        {
            if (TryReadProductRegion(productName, "PokerStars", out var region) &&
                originalIdentity is { Site: PokerSite.PokerStars, Brand: "PokerStars" } &&
                CompatibleRegion(region, originalIdentity.Region))
            {
                // The region read from the product name wins; otherwise the filename alias's
                // region is kept. CompatibleRegion has already ruled out a conflict.
                resolved = originalIdentity with { Region = region.Length > 0 ? region : originalIdentity.Region };
            }
            else if (TryReadProductRegion(productName, "PokerStars On Betfair", out region) &&
                     (NormalizeProcess(originalFilename).Equals("Betfair", System.StringComparison.OrdinalIgnoreCase) ||
                      originalIdentity is { Site: PokerSite.PokerStars, Brand: "PokerStars on Betfair" }))
            {
                // A region conflict ends resolution with null rather than trying the later
                // branches.
                if (!CompatibleRegion(region, originalIdentity?.Region ?? string.Empty)) return null;
                resolved = new PokerClientIdentity(PokerSite.PokerStars, "PokerStars on Betfair", region.Length > 0 ? region : originalIdentity?.Region ?? "", "", true);
            }
        }
        else if (EqualsMetadata(verifiedPublisher, "Lunar Software Inc.") && EqualsMetadata(companyName, "Winning Poker Network, Inc.") &&
            TryReadProductRegion(productName, "ACR Poker", out var acrRegion) &&
            originalIdentity is { Site: PokerSite.Wpn, Brand: "ACR Poker" } &&
            CompatibleRegion(acrRegion, originalIdentity.Region))
        {
            // Same region precedence as the first branch: the product-name region first, then the
            // filename alias's region.
            resolved = originalIdentity with { Region = acrRegion.Length > 0 ? acrRegion : originalIdentity.Region };
        }
        else if (structuralCandidate && skinHint?.Brand == "PokerKing" &&
                 EqualsMetadata(verifiedPublisher, "Lunar Software Inc.") && EqualsMetadata(companyName, "Winning Poker Network, Inc.") &&
                 GetSkinHint(originalFilename)?.Brand == "PokerKing" &&
                 GetSkinHint(productName)?.Brand == "PokerKing")
        {
            // Reached only when the process, the original filename and the product name all map to
            // the same skin brand; no region is recorded.
            resolved = new PokerClientIdentity(PokerSite.Wpn, skinHint.Brand, "", "", true);
        }
        else if (structuralCandidate && skinHint is not null && skinHint.Families.Contains(PokerSite.GGPoker) &&
                 EqualsMetadata(verifiedPublisher, "NSUS Ltd.") &&
                 ((originalIdentity is { Site: PokerSite.GGPoker }) ||
                  string.IsNullOrWhiteSpace(originalFilename) && string.IsNullOrWhiteSpace(productName) && string.IsNullOrWhiteSpace(companyName)))
        {
            // Accepts either a filename alias of the same site or all three of filename, product
            // and company blank. The network brand is reported, not the skin's.
            resolved = new PokerClientIdentity(PokerSite.GGPoker, "GGPoker", originalIdentity?.Region ?? "", "", true);
        }
        else if (EqualsMetadata(verifiedPublisher, "\"CoinGames\" EOOD") && EqualsMetadata(companyName, "CoinPoker") &&
                 TryReadProductRegion(productName, "CoinPoker", out var coinRegion) &&
                 (originalIdentity is { Site: PokerSite.CoinPoker } ||
                  string.IsNullOrWhiteSpace(originalFilename) && processIdentity is { Site: PokerSite.CoinPoker }))
        {
            // Same rule as the earlier product-region branch: a conflicting region returns null
            // immediately.
            if (!CompatibleRegion(coinRegion, originalIdentity?.Region ?? string.Empty)) return null;
            // The product-name region takes precedence over the filename alias region.
            resolved = new PokerClientIdentity(PokerSite.CoinPoker, "CoinPoker", coinRegion.Length > 0 ? coinRegion : originalIdentity?.Region ?? "", "", true);
        }
        else if (EqualsMetadata(verifiedPublisher, "888 holdings PLC") && EqualsMetadata(companyName, "random") &&
                 EqualsMetadata(productName, "random poker") &&
                 originalIdentity is { Site: PokerSite.EightEightPoker })
        {
            // The filename alias identity is used unchanged, including its region.
            resolved = originalIdentity;
        }
        else if (EqualsMetadata(verifiedPublisher, "Playtech Software Limited") && EqualsMetadata(companyName, "Playtech") && EqualsMetadata(productName, "Playtech Poker") &&
                 (originalIdentity is { Site: PokerSite.IPoker } ||
                  string.IsNullOrWhiteSpace(originalFilename) &&
                  (processIdentity is { Site: PokerSite.IPoker } ||
                   (structuralCandidate && skinHint?.Families.Contains(PokerSite.IPoker) == true))))
        {
            // Preference order is the filename identity, then the process identity, then a plain
            // identity with empty region.
            resolved = originalIdentity ?? processIdentity ?? new PokerClientIdentity(PokerSite.IPoker, "iPoker", "", "", true);
        }

        // && binds tighter than ||: with a skin hint present, the resolved site must be in its
        // Families. For example, a hint with families [A] and a resolved site B gives null.
        if (resolved is null || skinHint is not null && !skinHint.Families.Contains(resolved.Site)) return null;
        if (processIdentity is not null)
        {
            // A process alias must name the same site and brand. When both sides carry a region
            // they must match exactly (ordinal, case-sensitive), and the process region then
            // replaces any empty resolved region.
            if (processIdentity.Site != resolved.Site || processIdentity.Brand != resolved.Brand) return null;
            if (processIdentity.Region.Length > 0 && resolved.Region.Length > 0 && processIdentity.Region != resolved.Region) return null;
            if (processIdentity.Region.Length > 0) resolved = resolved with { Region = processIdentity.Region };
        }
        // Whatever branch produced it, Method is overwritten and the structural-signature flag is
        // forced on.
        return resolved with { Method = "Verified publisher and client metadata", RequiresStructuralSignature = true };
    }

    /// <summary>
    /// Returns an empty string as the reject signal, which callers test with Length == 0.
    /// </summary>
    internal static string NormalizeProcess(string? process)
    {
        var value = (process ?? string.Empty).Trim();
        // Trims first, then rejects empty or over-128 input, strips one trailing ".exe" in any
        // case, and rejects any character outside ASCII letters, digits, space, '-', '.' and '_'.
        // So "  Abc.EXE " gives "Abc" and "Abc!" gives "".
        if (value.Length is > 128 or 0) return string.Empty;
        if (value.EndsWith(".exe", System.StringComparison.OrdinalIgnoreCase)) value = value[..^4];
        return value.Length == 0 || value.Any(character => !char.IsAsciiLetterOrDigit(character) && character is not (' ' or '-' or '.' or '_')) ? string.Empty : value;
    }

    /// <summary>
    /// The value must start with stem (case-insensitive) and be one to four characters longer. One
    /// leading separator is dropped and the rest must be a listed suffix, returned upper-cased:
    /// stem "Abc" with "abc_nl" gives "NL", and "AbcNL" also works.
    /// </summary>
    private static bool TryReadRegion(string value, string stem, out string region)
    {
        region = string.Empty;
        if (value.Length <= stem.Length || value.Length > stem.Length + 4 ||
            !value.AsSpan(0, stem.Length).Equals(stem.AsSpan(), System.StringComparison.OrdinalIgnoreCase))
            return false;
        var suffix = value[stem.Length..];
        // suffix is non-empty because the length check above requires value to be longer than
        // stem. A bare separator such as "Abc-" leaves an empty token, which is not in the set.
        if (suffix[0] is '-' or '.' or '_') suffix = suffix[1..];
        if (!RegionalSuffixes.Contains(suffix)) return false;
        region = suffix.ToUpperInvariant();
        return true;
    }

    /// <summary>
    /// An exact product match succeeds with an empty region. Otherwise it tries stem plus suffix,
    /// then "Product UK" with a space, which is rewritten as "Product.UK" for the suffix check.
    /// </summary>
    private static bool TryReadProductRegion(string value, string product, out string region)
    {
        value = value.Trim();
        region = string.Empty;
        if (value.Equals(product, System.StringComparison.OrdinalIgnoreCase)) return true;
        if (TryReadRegion(value, product, out region)) return true;
        // The rewritten string always begins with product, so the return re-checks that the
        // original value really starts with it.
        if (value.Length > product.Length && value[product.Length] == ' ' &&
            TryReadRegion(product + "." + value[(product.Length + 1)..], product, out region))
            return value.AsSpan(0, product.Length).Equals(product.AsSpan(), System.StringComparison.OrdinalIgnoreCase);
        return false;
    }

    /// <summary>
    /// Null is rejected here, before any Trim call in the helpers below.
    /// </summary>
    private static bool IsSafeMetadata(string value) => value is not null && value.Length <= 256 && !value.Any(char.IsControl);
    /// <summary>
    /// An empty region on either side acts as a wildcard.
    /// </summary>
    private static bool CompatibleRegion(string first, string second) => first.Length == 0 || second.Length == 0 || first.Equals(second, System.StringComparison.OrdinalIgnoreCase);
    private static bool EqualsMetadata(string value, string expected) => value.Trim().Equals(expected, System.StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Trims only the value, then drops trailing periods from both sides before a case-insensitive
    /// compare.
    /// </summary>
    private static bool EqualsCompany(string value, string expected) => value.Trim().TrimEnd('.').Equals(expected.TrimEnd('.'), System.StringComparison.OrdinalIgnoreCase);
}
