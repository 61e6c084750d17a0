using System;
using System.Collections.Generic;
using System.Linq;
using FentaTec.Core.Configuration;
using FentaTec.Frontend.Settings;
using FentaTec.UI.Widgets;

namespace FentaTec.Frontend.Screens;

/// <summary>
/// Builds settings rows from console variable names and sorts them into headed sections; a name
/// that cannot be bound is dropped rather than failing the screen.
/// </summary>
internal static class CvarGroupBuilder
{
    public static List<SettingsGroup> CvarGroups(SettingsRowBuilder rowBuilder,
        UiTheme theme, IReadOnlyList<string> names, string fallback)
    {
        // Settings that share a group word get a section of their own once there are
        // at least two of them; everything else collects under the fallback heading.
        var byGroup = new Dictionary<string, List<Control>>(StringComparer.Ordinal);
        var order = new List<string>();
        // Counts come from every requested name, including ones later skipped, so a group word can
        // reach two even when only one of its rows survives.
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var name in names)
        {
            var word = GroupWord(name);
            counts[word] = counts.GetValueOrDefault(word) + 1;
        }
        foreach (var (cvar, control) in CvarRows(rowBuilder, theme, names))
        {
            var word = GroupWord(cvar.Name);
            // Example: "r_shadow_quality" and "r_shadow_size" share "shadow" and go under
            // "Shadow"; a lone "r_fog_density" goes under the fallback.
            var heading = word.Length > 0 && counts.GetValueOrDefault(word) >= 2 ? Humanize(word) : fallback;

            if (!byGroup.TryGetValue(heading, out var bucket))
            {
                bucket = new List<Control>();
                byGroup[heading] = bucket;
                order.Add(heading);
            }

            bucket.Add(control);
        }

        // False sorts before true, so the fallback heading ends up first. The order of the other
        // headings depends on List.Sort, which is not stable, so their first-seen order is not
        // guaranteed.
        order.Sort((a, b) => (a != fallback).CompareTo(b != fallback));

        var groups = new List<SettingsGroup>(order.Count);
        foreach (var heading in order)
        {
            groups.Add(SettingsGroup.Of(heading, byGroup[heading]));
        }

        return groups;
    }

    /// <summary>
    /// Registers each row in BoundCvars and TabCvars as a side effect, so calling this twice for
    /// the same names registers them twice.
    /// </summary>
    public static List<(ICVar Cvar, Control Control)> CvarRows(SettingsRowBuilder rowBuilder,
        UiTheme theme, IReadOnlyList<string> names)
    {
        var rows = new List<(ICVar, Control)>();
        foreach (var name in names)
        {
            // A name the registry does not hold, or cannot bind, gets no row.
            if (!rowBuilder.Context.Cvars.TryGet(name, out var cvar) ||
                cvar is null || !CVarBinding.CanBind(cvar))
            {
                continue;
            }

            var control = CVarBinding.CreateControl(theme, cvar, null, rowBuilder.Bindings);
            if (control is null)
            {
                continue;
            }

            var description = cvar.Help;
            if (cvar.Flags.HasFlag(CVarOptions.RequiresRestart))
            {
                // A latched setting applies the next time the game starts.
                description += "\n\nTakes effect after a restart.";
            }
            // The raw name closes the tooltip so the console name stays findable even after a
            // label is given.
            control.Tooltip = description + "\n\n" + name;

            rowBuilder.BoundCvars[control] = cvar;
            rowBuilder.TabCvars.Add(cvar);
            rows.Add((cvar, control));
        }

        return rows;
    }

    public static List<string> NamesWithPrefix(CVarRegistry cvars, string prefix)
    {
        var names = new List<string>();
        foreach (var cvar in cvars.All)
        {
            // An alias is bound to its target's control, and the target's own name is in
            // this same list, so only the target gets a row.
            if (cvar.Name.StartsWith(prefix, StringComparison.Ordinal) &&
                !cvar.Flags.HasFlag(CVarOptions.Alias))
            {
                names.Add(cvar.Name);
            }
        }

        return names;
    }

    public static List<string> GameplayNames(CVarRegistry cvars)
    {
        var names = new List<string>();
        foreach (var cvar in cvars.All)
        {
            // Ordinal matching is case-sensitive, so "G_speed" is not picked up.
            if (!(cvar.Name.StartsWith("g_", StringComparison.Ordinal) ||
                  cvar.Name.StartsWith("ui_", StringComparison.Ordinal)))
            {
                continue;
            }

            // An alias is bound to its target's control, and the target's own name is in
            // this same list — both rows would hang off one box.
            if (!cvar.Flags.HasFlag(CVarOptions.Alias))
            {
                names.Add(cvar.Name);
            }
        }

        return names;
    }

    // The name's second segment, when it has at least three; a shorter name has no
    // word to sort by and collects under the fallback group.
    private static string GroupWord(string name)
    {
        var parts = name.Split('_', StringSplitOptions.RemoveEmptyEntries);
        // RemoveEmptyEntries means "r__x_y" splits into three parts, giving "x".
        return parts.Length >= 3 ? parts[1] : string.Empty;
    }

    // Only the first letter is upper-cased; the rest keeps its case.
    private static string Humanize(string word)
    {
        // An empty word comes back empty unchanged; indexing word[0] would throw on it.
        return word.Length == 0 ? word : char.ToUpperInvariant(word[0]) + word[1..];
    }
}
