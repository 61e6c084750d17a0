using System;
using System.Collections.Generic;
using FentaTec.Core.Configuration;
using FentaTec.UI.Widgets;

namespace FentaTec.Frontend.Settings;

/// <summary>
/// Joins preset dropdowns to cvars. One dropdown per <see cref="QualityGroup"/>: its
/// rows are the group's levels plus a trailing <see cref="CustomOption"/> row that is
/// always last. <see cref="Dropdown.OptionEnabled"/> keeps the trailing row from being
/// picked by hand; it is shown only when no level matches.
/// </summary>
public static class QualityBinding
{
    /// <summary>
    /// The trailing row's caption, shown when the members' values match no level.
    /// </summary>
    public const string CustomOption = "Custom";

    /// <summary>
    /// Binds a control to its group over <paramref name="cvars"/>' own instances.
    /// A half-registered group (any member missing, or no usable level) binds
    /// nothing: the control answers <see langword="null"/>.
    /// </summary>
    public static Dropdown? CreateControl(UiTheme theme, CVarRegistry cvars,
        QualityGroup group, ICollection<IDisposable>? lifetime = null)
    {
        // The registry is checked here because the lookup built from it dereferences it on every
        // call.
        ArgumentNullException.ThrowIfNull(cvars);

        return CreateControl(theme, Lookup(cvars), group, lifetime);
    }

    /// <summary>
    /// Binds a control to <paramref name="group"/> over an arbitrary lookup, such as
    /// a settings draft's stand-ins. Selecting a level writes each of its values.
    /// </summary>
    /// <param name="lifetime">
    /// When non-null, the control's subscriptions to its members' changes go here
    /// and unhook on disposal.
    /// </param>
    public static Dropdown? CreateControl(UiTheme theme, Func<string, ICVar?> find,
        QualityGroup group, ICollection<IDisposable>? lifetime = null)
    {
        ArgumentNullException.ThrowIfNull(theme);
        ArgumentNullException.ThrowIfNull(find);
        ArgumentNullException.ThrowIfNull(group);

        // Members are resolved once up front so the subscriptions below and their unhook act on
        // the same instances.
        List<ICVar> members = new();
        foreach (string name in group.Variables)
        {
            ICVar? member = find(name);
            if (member is null)
            {
                return null;
            }

            members.Add(member);
        }

        // A group with no levels has no rows to pick, and one with no members would match its
        // first level always, so neither binds.
        if (members.Count == 0 || group.Levels.Count == 0)
        {
            return null;
        }

        // Three levels give four rows: indexes 0 to 2 for the levels and 3 for the trailing custom
        // row.
        string[] choices = new string[group.Levels.Count + 1];
        for (int index = 0; index < group.Levels.Count; index++)
        {
            choices[index] = group.Levels[index].Name;
        }
        int customIndex = group.Levels.Count;
        choices[customIndex] = CustomOption;

        BindingGate gate = new();
        // The initial row comes from the values held now, falling back to the custom row when
        // nothing matches.
        Dropdown dropdown = new(theme, group.Caption, choices, Detect(find, group) ?? customIndex)
        {
            OptionEnabled = index => index != customIndex,
        };

        // Selecting a level writes each of its values through the gate.
        dropdown.SelectionChanged += index =>
        {
            // The gate drops selections raised by reconciliation's own write to SelectedIndex, and
            // the range check ignores the custom row and no-selection indexes.
            if (gate.Busy || index < 0 || index >= group.Levels.Count)
            {
                return;
            }

            // Each write below raises Changed on a member; running inside the gate lets those
            // handlers still reconcile while this handler stays out.
            gate.Run(() =>
            {
                foreach ((string variable, string text) in group.Levels[index].Values)
                {
                    // A member gone from the lookup is skipped and a refused text is ignored, so a
                    // level can land partly applied and show as custom.
                    find(variable)?.TrySetText(text, out _);
                }
            });
        };

        // Reconciliation follows every member whatever changed it: a console edit, a
        // reset, or the control's own writes. The level is derived from the values
        // the members hold rather than from the selection.
        EventHandler<CVarChangedEventArgs> changed = (_, _) =>
            gate.Run(() => dropdown.SelectedIndex = Detect(find, group) ?? customIndex);
        foreach (ICVar member in members)
        {
            member.Changed += changed;
        }
        // Without a lifetime the handlers stay on the members for as long as the members live.
        lifetime?.Add(new Unhook(() =>
        {
            foreach (ICVar member in members)
            {
                member.Changed -= changed;
            }
        }));

        return dropdown;
    }

    /// <summary>
    /// The level whose every value the registry currently holds, or
    /// <see langword="null"/> when none does. Reads through
    /// <see cref="CVarRegistry.TryGet"/>, which creates nothing.
    /// </summary>
    public static int? Detect(CVarRegistry cvars, QualityGroup group)
    {
        ArgumentNullException.ThrowIfNull(cvars);

        return Detect(Lookup(cvars), group);
    }

    /// <summary>
    /// The level whose every value <paramref name="find"/>' cvars currently hold:
    /// a custom mix is matched by no level, and when two levels name the same
    /// values the first of the two is returned. A member the lookup does not
    /// supply disqualifies its level.
    /// </summary>
    public static int? Detect(Func<string, ICVar?> find, QualityGroup group)
    {
        ArgumentNullException.ThrowIfNull(find);
        ArgumentNullException.ThrowIfNull(group);

        // Levels are tried in order, so on a tie the earlier level wins.
        for (int position = 0; position < group.Levels.Count; position++)
        {
            bool all = true;
            foreach ((string variable, string text) in group.Levels[position].Values)
            {
                ICVar? current = find(variable);
                // A missing member fails the level rather than the whole detection.
                if (current is null || !current.MatchesText(text))
                {
                    all = false;
                    break;
                }
            }

            if (all)
            {
                return position;
            }
        }

        return null;
    }

    private static Func<string, ICVar?> Lookup(CVarRegistry cvars) =>
        name => cvars.TryGet(name, out ICVar? cvar) ? cvar : null;

    /// <summary>Runs its action once, whatever ends the lifetime first.</summary>
    private sealed class Unhook : IDisposable
    {
        private Action? _action;

        public Unhook(Action action) => _action = action;

        public void Dispose()
        {
            _action?.Invoke();
            _action = null;
        }
    }
}
