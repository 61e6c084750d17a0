using System;
using System.Collections.Generic;
using FentaTec.Core.Titles;
using FentaTec.Presentation;

namespace FentaTec.Modding.Presentation;

/// <summary>
/// Presentation-domain authoring on a <see cref="IModBuilder"/>. It lets a mod
/// contribute <b>screens and widgets</b> to the <see cref="PresenterRegistry"/>,
/// and <see cref="Apply"/> stages them onto the registry at startup.
///
/// <para>
/// Contributions ride the generic <see cref="IModBuilder.Properties"/> bag
/// under a single key. A contributed builder-action receives the live
/// <see cref="PresenterRegistry"/> to register its presenters against. The
/// applicator additionally takes the <see cref="GameTitle"/> being booted and
/// only stages mods bound to it.
/// </para>
/// </summary>
public static class PresentationMods
{
    // A single well-known key so stacking several builder-actions all ride
    // the same Properties entry.
    private const string Key = "FentaTec.Modding.Presentation.Presenters";

    /// <summary>
    /// Contribute a builder-action that populates the
    /// <see cref="PresenterRegistry"/> with the screens and widgets this
    /// mod exposes. The action is captured and staged onto the registry by
    /// <see cref="Apply"/> at startup.
    /// </summary>
    public static IModBuilder Presenters(
        this IModBuilder mod,
        Action<PresenterRegistry> configure)
    {
        // Rejecting null here keeps Apply from invoking a null delegate later.
        ArgumentNullException.ThrowIfNull(configure);

        // Capture the builder-action in the generic Properties bag. Stacking
        // multiple Presenters() calls appends to the same list.
        if (
            !mod.Properties.TryGetValue(Key, out var existing)
            || existing is not List<Action<PresenterRegistry>> actions
        )
        {
            // A missing entry or one holding another type is replaced with a fresh list,
            // discarding that foreign value.
            actions = [];
            mod.Properties[Key] = actions;
        }

        actions.Add(configure);

        // Returning the same builder lets authoring calls chain.
        return mod;
    }

    /// <summary>
    /// Stage the contributed screens and widgets of every mod that
    /// <see cref="ModSet.For"/> yields for <paramref name="title"/> onto the
    /// given presenter registry, in order.
    /// </summary>
    /// <returns>
    /// The number of mods that contributed screens or widgets (i.e. that were
    /// staged onto the registry for <paramref name="title"/>).
    /// </returns>
    public static int Apply(ModSet mods, GameTitle title, PresenterRegistry presenters)
    {
        ArgumentNullException.ThrowIfNull(mods);
        ArgumentNullException.ThrowIfNull(title);
        ArgumentNullException.ThrowIfNull(presenters);

        int staged = 0;

        foreach (var mod in mods.For(title))
        {
            // A mod with no list under the key, or a value of another type there, is skipped and
            // not counted, so the result counts only mods that actually carried presenter actions.
            if (
                !mods.PropertiesOf(mod, title).TryGetValue(Key, out var existing)
                || existing is not List<Action<PresenterRegistry>> actions
            )
            {
                continue;
            }

            // Actions run in the order Presenters() appended them, against the one shared
            // registry, so a later action sees what earlier ones and earlier mods registered.
            foreach (var action in actions)
            {
                action(presenters);
            }

            // Counted once per mod, not per action, even when several stacked actions ran or the
            // list is empty.
            staged++;
        }

        return staged;
    }
}
