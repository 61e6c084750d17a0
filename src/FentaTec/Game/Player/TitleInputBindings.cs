using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using FentaTec.Game.Config;
using FentaTec.Input;

namespace FentaTec.Game.Player;

/// <summary>
/// The front-end's actions: rows restored into a profile, labelled, reset and
/// sampled against the keys the player rebound.
/// </summary>
public static class TitleInputBindings
{
    /// <summary>
    /// What <see cref="Sample"/> reads the bindings a profile lacks through:
    /// one borrowed profile per stock binding, kept for the process.
    /// </summary>
    private static readonly ConcurrentDictionary<InputBinding, PlayerProfile> Defaults = new();

    /// <summary>
    /// Adds to <paramref name="profile"/> any <paramref name="bindings"/> row
    /// the profile left out (a save from before a later item grew the list).
    /// A row whose key the profile already uses is added without a key.
    /// </summary>
    public static void RestoreMissing(PlayerProfile profile, IReadOnlyList<TitleInputBinding> bindings)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(bindings);
        foreach (TitleInputBinding binding in bindings)
        {
            // A row the profile already has, rebound or not, is left alone.
            if (profile.Bindings.Exists(b => string.Equals(b.Action, binding.Default.Action, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            // Only rows the overlay shows count as taking a key. A hidden or replaced row does not
            // block the stock key.
            bool taken = profile.Bindings.Exists(b => Label(b.Action, bindings) is not null
                && string.Equals(b.Device, binding.Default.Device, StringComparison.OrdinalIgnoreCase)
                && string.Equals(b.Key, binding.Default.Key, StringComparison.OrdinalIgnoreCase));
            // KEY_NONE keeps the row in the list without binding two actions to one key, so the
            // player can bind it later.
            profile.Bindings.Add(taken ? binding.Default with { Key = "KEY_NONE" } : binding.Default);
        }
    }

    /// <summary>
    /// The actions the listed bindings replace outright.
    /// </summary>
    public static PlayerAction ReplacedActions(IReadOnlyList<TitleInputBinding> bindings)
    {
        ArgumentNullException.ThrowIfNull(bindings);
        PlayerAction replaced = PlayerAction.None;
        foreach (TitleInputBinding binding in bindings)
        {
            // Flags combine, so two bindings that replace the same action give it once.
            replaced |= binding.Replaces;
        }

        return replaced;
    }

    /// <summary>
    /// The rebind overlay's label for a row of the profile: null for a
    /// replaced action and for a <c>Title_</c> row not in the list.
    /// </summary>
    public static string? Label(string action, IReadOnlyList<TitleInputBinding> bindings)
    {
        ArgumentNullException.ThrowIfNull(action);
        ArgumentNullException.ThrowIfNull(bindings);
        foreach (TitleInputBinding binding in bindings)
        {
            // Rows are checked in list order. If a row's own action matches before a replacing
            // row, it is labelled, not hidden.
            if (string.Equals(binding.Default.Action, action, StringComparison.OrdinalIgnoreCase))
            {
                // A binding with no label of its own shows its action name.
                return binding.Label ?? action;
            }

            if (binding.Replaces != PlayerAction.None
                && string.Equals(PlayerInputBindings.ConfigName(binding.Replaces), action, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
        }

        // Every other row shows under its own name, so the overlay lists plain actions the list
        // knows nothing of.
        return action.StartsWith("Title_", StringComparison.OrdinalIgnoreCase) ? null : action;
    }

    /// <summary>
    /// The Reset command: the shared defaults of every labelled action and the
    /// listed rows, and nothing else; a key the player added of their own stays.
    /// </summary>
    public static void Reset(PlayerProfile profile, IReadOnlyList<TitleInputBinding> bindings)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(bindings);
        foreach (FentaTec.Game.Config.InputBinding shared in PlayerProfile.DefaultBindings)
        {
            // Hidden actions are skipped, so Reset never brings back a row the list replaced.
            if (Label(shared.Action, bindings) is null)
            {
                continue;
            }

            // Only the first matching row is overwritten; any later duplicate stays as it is.
            int point = profile.Bindings.FindIndex(b => string.Equals(b.Action, shared.Action, StringComparison.OrdinalIgnoreCase));
            if (point < 0)
            {
                profile.Bindings.Add(shared);
            }
            else
            {
                profile.Bindings[point] = shared;
            }
        }

        // The listed rows go last, so their stock keys win over a shared default for the same
        // action.
        foreach (TitleInputBinding binding in bindings)
        {
            int point = profile.Bindings.FindIndex(
                b => string.Equals(b.Action, binding.Default.Action, StringComparison.OrdinalIgnoreCase));
            if (point < 0)
            {
                profile.Bindings.Add(binding.Default);
            }
            else
            {
                profile.Bindings[point] = binding.Default;
            }
        }
    }

    /// <summary>
    /// Resolves the listed bindings against <paramref name="input"/> into one
    /// mask, using <paramref name="profile"/>'s keys where it has the action
    /// and the stock ones where it does not.
    /// </summary>
    public static ulong Sample(PlayerProfile? profile, InputState input, IReadOnlyList<TitleInputBinding> bindings, bool pressed)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(bindings);
        ulong mask = 0;
        foreach (TitleInputBinding binding in bindings)
        {
            // A profile that lacks the action falls back to its stock key. A null profile reads
            // every binding from the stock keys.
            PlayerProfile effective = profile?.Bindings.Exists(
                b => string.Equals(b.Action, binding.Default.Action, StringComparison.OrdinalIgnoreCase)) == true
                ? profile
                : Defaults.GetOrAdd(binding.Default, held =>
                {
                    // The borrowed profile is emptied first, so only the one stock row can answer
                    // for it.
                    PlayerProfile borrowed = new();
                    borrowed.Bindings.Clear();
                    borrowed.Bindings.Add(held);
                    return borrowed;
                });
            // The pressed flag picks edge or held sampling for every binding in one call.
            bool wants = pressed
                ? PlayerProfileInputBindings.WasPressed(effective, input, binding.Default.Action)
                : PlayerProfileInputBindings.IsDown(effective, input, binding.Default.Action);
            if (wants)
            {
                mask |= binding.Mask;
            }
        }

        return mask;
    }
}
