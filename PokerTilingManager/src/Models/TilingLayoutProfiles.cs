/*
 * Cleans up a stored set of tiling layouts and checks layout names. Normalize drops layouts with
 * blank ids, keeps the first layout for each case-insensitive id, clamps rows and columns to 1–6,
 * and trims and shortens names. It then renames clashing names and picks a valid active id.
 * NextNewLayoutName and TryValidateName use the same case-insensitive name comparison and
 * 50-character limit.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PokerTilingManager.Models;

public static class TilingLayoutProfiles
{
    public const string DefaultLayoutId = "default";
    public const string DefaultLayoutName = "Default layout";
    public const int MaximumNameLength = 50;

    public static (string ActiveId, List<TilingLayout> Layouts) Normalize(TilingSettings settings)
    {
        var layouts = settings.EffectiveLayouts
            .Where(layout => !string.IsNullOrWhiteSpace(layout.Id))
            .GroupBy(layout => layout.Id, StringComparer.OrdinalIgnoreCase)
            .Select(group => Normalize(group.First()))
            .ToList();

        // When no usable layouts remain, one is built from the top-level settings fields, so
        // layouts[0] below always exists.
        if (layouts.Count == 0)
        {
            layouts.Add(new TilingLayout(
                DefaultLayoutId,
                DefaultLayoutName,
                settings.MonitorDeviceName,
                Math.Clamp(settings.Rows, 1, 6),
                Math.Clamp(settings.Columns, 1, 6),
                [.. settings.EffectivePriority],
                [.. settings.EffectiveSlots],
                ""));
        }

        // This runs after names are trimmed and cut, because cutting two long names to 50
        // characters can make them equal.
        EnsureUniqueNames(layouts);

        // A matching active id is kept with its stored casing; otherwise the first layout becomes
        // active.
        var activeId = layouts.Any(layout => string.Equals(
                layout.Id, settings.ActiveLayoutId, StringComparison.OrdinalIgnoreCase))
            ? settings.ActiveLayoutId
            : layouts[0].Id;
        return (activeId, layouts);
    }

    /// <summary>
    /// Picks the lowest free number, compared case-insensitively; with "New layout 1" and "new
    /// layout 2" taken, the result is "New layout 3".
    /// </summary>
    public static string NextNewLayoutName(IEnumerable<TilingLayout> layouts)
    {
        var usedNames = layouts.Select(layout => layout.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var sequence = 1;
        while (true)
        {
            var suggested = $"New layout {sequence}";
            if (!usedNames.Contains(suggested))
                return suggested;
            sequence++;
        }
    }

    public static bool TryValidateName(
        string? value,
        IEnumerable<TilingLayout> layouts,
        string activeLayoutId,
        out string name,
        out string error)
    {
        name = (value ?? string.Empty).Trim();
        if (name.Length == 0)
        {
            error = "Enter a name for this layout.";
            return false;
        }

        if (name.Length > MaximumNameLength)
        {
            error = $"Layout names can contain up to {MaximumNameLength} characters.";
            return false;
        }

        var candidateName = name;
        // Names are compared against every layout except the one whose id equals activeLayoutId,
        // so keeping a layout's current name is not a duplicate. The copy to candidateName is
        // needed because a lambda cannot capture an out parameter.
        var hasDuplicate = layouts.Any(layout =>
            !string.Equals(layout.Id, activeLayoutId, StringComparison.OrdinalIgnoreCase)
            && string.Equals(layout.Name, candidateName, StringComparison.OrdinalIgnoreCase));
        if (hasDuplicate)
        {
            error = "A layout with that name already exists.";
            return false;
        }

        error = string.Empty;
        return true;
    }

    static TilingLayout Normalize(TilingLayout layout) => layout with
    {
        Name = NormalizeStoredName(layout.Name),
        Rows = Math.Clamp(layout.Rows, 1, 6),
        Columns = Math.Clamp(layout.Columns, 1, 6),
        PriorityOrder = [.. layout.EffectivePriority],
        Slots = [.. layout.EffectiveSlots]
    };

    /// <summary>
    /// A blank name becomes the default name, and a longer name is cut to its first 50 characters.
    /// </summary>
    static string NormalizeStoredName(string? name)
    {
        var normalized = (name ?? string.Empty).Trim();
        if (normalized.Length == 0) return DefaultLayoutName;
        return normalized.Length <= MaximumNameLength
            ? normalized
            : normalized[..MaximumNameLength];
    }

    static void EnsureUniqueNames(List<TilingLayout> layouts)
    {
        var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < layouts.Count; i++)
        {
            var original = layouts[i].Name;
            var candidate = original;
            var counter = 2;
            // Tries suffixes " 2", " 3" and so on, shortening the base so the name stays within 50
            // characters; a clashing 50-character name becomes its first 48 characters,
            // end-trimmed, plus " 2".
            while (!usedNames.Add(candidate))
            {
                var suffix = $" {counter}";
                var maxBaseLength = Math.Max(1, MaximumNameLength - suffix.Length);
                candidate = original[..Math.Min(original.Length, maxBaseLength)].TrimEnd()
                    + suffix;
                counter++;
            }

            if (!string.Equals(candidate, original, StringComparison.Ordinal))
                layouts[i] = layouts[i] with { Name = candidate };
        }
    }
}
