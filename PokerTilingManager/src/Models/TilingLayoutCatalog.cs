/*
 * Holds the stored tiling layout record and repairs loaded settings into a list of layouts that
 * always has at least one entry. Normalization drops layouts with a blank id, keeps the first of
 * any ids that differ only in case, clamps rows and columns to 1–6, replaces null lists, and trims
 * and truncates names. Duplicate names then get numeric suffixes. Name helpers propose and
 * validate names case-insensitively against the same list. Small records for automatic layout
 * rules and table hotkeys live alongside.
 */
namespace PokerTilingManager.Models;

public sealed record TilingLayout(
    string Id,
    string Name,
    string MonitorDeviceName = "",
    int Rows = 2,
    int Columns = 2,
    List<int>? PriorityOrder = null,
    List<TilingSlot>? Slots = null,
    string MonitorIdentity = "")
{
    /// <summary>
    /// When the list is null, each access returns a new empty list, so anything added to it is not
    /// kept on the record.
    /// </summary>
    public List<int> EffectivePriority => PriorityOrder ?? new List<int>();

    public List<TilingSlot> EffectiveSlots => Slots ?? new List<TilingSlot>();
}

public static class TilingLayoutProfiles
{
    public const string DefaultLayoutId = "default";
    public const string DefaultLayoutName = "Default layout";
    public const int MaximumNameLength = 50;

    // Guarantees at least one layout and that all layout names are unique, so
    // the layout list can be trusted everywhere downstream.
    public static (string ActiveLayoutId, List<TilingLayout> Layouts) Normalize(TilingSettings settings)
    {
        // GroupBy keeps the order of first appearance, so for ids "Main" and "main" only the
        // earlier layout survives.
        var layouts = settings.EffectiveLayouts
            .Where(layout => !string.IsNullOrWhiteSpace(layout.Id))
            .GroupBy(layout => layout.Id, StringComparer.OrdinalIgnoreCase)
            .Select(group => Normalize(group.First()))
            .ToList();

        if (layouts.Count == 0)
        {
            // When no usable layout remains, a default one is built from the flat settings fields,
            // with the same 1–6 clamping.
            layouts.Add(new TilingLayout(
                DefaultLayoutId,
                DefaultLayoutName,
                settings.MonitorDeviceName,
                Rows: Math.Clamp(settings.Rows, 1, 6),
                Columns: Math.Clamp(settings.Columns, 1, 6),
                PriorityOrder: settings.EffectivePriority.ToList(),
                Slots: settings.EffectiveSlots.ToList()));
        }

        EnsureUniqueNames(layouts);
        bool activeExists = layouts.Any(layout => string.Equals(layout.Id, settings.ActiveLayoutId, StringComparison.OrdinalIgnoreCase));
        // An active id that matches case-insensitively is returned with its stored casing.
        // Otherwise the first layout becomes active.
        return (activeExists ? settings.ActiveLayoutId : layouts[0].Id, layouts);
    }

    public static string NextNewLayoutName(IEnumerable<TilingLayout> layouts)
    {
        var usedNames = layouts.Select(layout => layout.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The search always ends because the set of used names is finite. If "New layout 1" and
        // "new layout 2" are taken, it returns "New layout 3".
        for (int number = 1; ; number++)
        {
            string candidateName = $"New layout {number}";
            if (!usedNames.Contains(candidateName))
            {
                return candidateName;
            }
        }
    }

    public static bool TryValidateName(
        string? value,
        IEnumerable<TilingLayout> layouts,
        string activeLayoutId,
        out string name,
        out string error)
    {
        // The trimmed name is written to the out parameter even when validation fails.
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

        string candidateName = name;
        // The active layout is excluded, so keeping its own name or changing only its case passes.
        if (layouts.Any(layout => !string.Equals(layout.Id, activeLayoutId, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(layout.Name, candidateName, StringComparison.OrdinalIgnoreCase)))
        {
            error = "A layout with that name already exists.";
            return false;
        }

        error = string.Empty;
        return true;
    }

    private static TilingLayout Normalize(TilingLayout layout) => layout with
    {
        Name = NormalizeStoredName(layout.Name),
        Rows = Math.Clamp(layout.Rows, 1, 6),
        Columns = Math.Clamp(layout.Columns, 1, 6),
        PriorityOrder = layout.EffectivePriority.ToList(),
        Slots = layout.EffectiveSlots.ToList()
    };

    private static string NormalizeStoredName(string? name)
    {
        string trimmed = (name ?? string.Empty).Trim();
        if (trimmed.Length == 0)
        {
            return DefaultLayoutName;
        }

        // A 60-character trimmed name keeps its first 50 characters.
        return trimmed.Length <= MaximumNameLength ? trimmed : trimmed[..MaximumNameLength];
    }

    private static void EnsureUniqueNames(List<TilingLayout> layouts)
    {
        var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int index = 0; index < layouts.Count; index++)
        {
            string originalName = layouts[index].Name;
            string uniqueName = originalName;
            // Add returns false for a name already taken, which triggers suffixes " 2", " 3" and
            // onward. For each suffix the base is cut so the total stays within 50 characters: a
            // second 50-character name becomes its first 48 characters plus " 2".
            for (int suffix = 2; !usedNames.Add(uniqueName); suffix++)
            {
                string suffixText = $" {suffix}";
                int availableBaseLength = Math.Max(1, MaximumNameLength - suffixText.Length);
                uniqueName = originalName[..Math.Min(originalName.Length, availableBaseLength)].TrimEnd() + suffixText;
            }

            // The record is replaced only when its name actually changed.
            if (!string.Equals(uniqueName, originalName, StringComparison.Ordinal))
            {
                layouts[index] = layouts[index] with { Name = uniqueName };
            }
        }
    }
}

public sealed record AutomaticLayoutRule(int MinimumTables, int MaximumTables, string LayoutId);

public sealed record TableHotkeyBinding(TableHotkeyAction Action, int VirtualKey, string LayoutId = "");
