/*
 * Validates automatic layout rules and delays switching to them. Validate rejects bad or
 * overlapping table-count ranges. Observe is polled with the current count and clock, and returns
 * a rule's layout id only after that layout and count have held for 3000 clock units; otherwise it
 * returns null.
 */
using PokerTilingManager.Models;

namespace PokerTilingManager.Services;

/// <summary>
/// Requires a layout chosen for the same table count to be observed for three seconds
/// before applying — tables rarely open or close as one event.
/// </summary>
internal sealed class AutomaticLayoutSelector
{
    private string? _pending;
    private long _since;
    private int _count;

    internal void Reset() { _pending = null; _since = 0; _count = 0; }

    internal static bool Validate(
        IReadOnlyList<AutomaticLayoutRule> rules, IReadOnlyList<TilingLayout> layouts, out string error)
    {
        foreach (AutomaticLayoutRule rule in rules)
        {
            TilingLayout? layout = layouts.FirstOrDefault(l => l.Id == rule.LayoutId);
            // Rejects ranges outside 1 to 36, inverted ranges, unknown layout ids, and layouts
            // with fewer slots than the range's maximum.
            if (rule.MinimumTables is < 1 or > 36 || rule.MaximumTables > 36
                || rule.MaximumTables < rule.MinimumTables || layout is null
                || layout.EffectiveSlots.Count < rule.MaximumTables)
            {
                error = "Use ranges between 1 and 36, and a saved layout with enough spaces for the range's maximum.";
                return false;
            }
        }
        for (int i = 0; i < rules.Count; i++)
        {
            for (int j = i + 1; j < rules.Count; j++)
            {
                // Inclusive ranges overlap when each starts at or before the other's end, so 1–4
                // and 4–6 share 4 and are rejected.
                if (rules[i].MinimumTables <= rules[j].MaximumTables
                    && rules[j].MinimumTables <= rules[i].MaximumTables)
                {
                    error = "Table-count ranges must not overlap.";
                    return false;
                }
            }
        }
        error = "";
        return true;
    }

    internal string? Observe(
        int count, string? current, IReadOnlyList<AutomaticLayoutRule> rules, long now, bool blocked)
    {
        // A blocked or empty state clears any pending candidate, so timing starts over afterwards.
        if (blocked || count < 1) { Reset(); return null; }

        var matching = rules.Where(r => count >= r.MinimumTables && count <= r.MaximumTables).ToArray();
        // A candidate exists only when exactly one rule matches.
        string? wanted = matching.Length == 1 ? matching[0].LayoutId : null;
        if (wanted is null || wanted == current) { Reset(); return null; }
        // A new candidate or a changed count restarts the wait. Count 3 first seen at now 1000 is
        // returned from now 4000 onward.
        if (_pending != wanted || _count != count) { _pending = wanted; _count = count; _since = now; return null; }
        if (now - _since < 3000) return null;

        Reset();
        return wanted;
    }
}
