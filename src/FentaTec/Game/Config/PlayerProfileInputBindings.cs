/*
 * Answers input queries by action name against a player's binding rows. Each query uses the
 * profile's Bindings, or DefaultBindings when the profile or its list is null, and walks the rows
 * in list order, matching the action case-insensitively. IsDown and WasPressed both go through
 * Resolve, which tests every matching row against the frame's InputState, so an action bound to
 * several controls fires from any of them. The BoundKeyName and TryBound queries instead stop at
 * the first matching row of the kind they report.
 */
using System;
using System.Collections.Generic;
using FentaTec.Input;

namespace FentaTec.Game.Config;

/// <summary>
/// Bridges a <see cref="PlayerProfile.Bindings"/> list and the
/// <see cref="InputState"/> the shell consults each frame. Falls back to
/// <see cref="PlayerProfile.DefaultBindings"/> when the profile or its
/// bindings are null.
/// </summary>
public static class PlayerProfileInputBindings
{
    /// <summary>
    /// The smallest absolute WheelDelta that counts as a wheel step: 0.05 is ignored, while 0.1 or
    /// more counts toward its sign.
    /// </summary>
    public const float WheelNoiseFloorNotches = 0.1f;

    public static bool IsDown(PlayerProfile? profile, InputState input, string action)
    {
        return Resolve(profile, input, action, requirePressed: false);
    }

    /// <summary>
    /// The same walk as IsDown, but it asks the keyboard and mouse for WasPressed instead.
    /// </summary>
    public static bool WasPressed(PlayerProfile? profile, InputState input, string action)
    {
        return Resolve(profile, input, action, requirePressed: true);
    }

    /// <summary>
    /// Human-readable label for the action's first binding, or
    /// <c>null</c> when the action has no binding in <paramref name="profile"/>.
    /// </summary>
    public static string? BoundKeyName(PlayerProfile? profile, string action)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(action);

        // An empty but non-null list does not fall back, so a profile with no rows reports null.
        IReadOnlyList<InputBinding> bindings = profile?.Bindings ?? PlayerProfile.DefaultBindings;
        foreach (InputBinding binding in bindings)
        {
            if (string.Equals(binding.Action, action, StringComparison.OrdinalIgnoreCase))
            {
                // The first matching row is labelled whatever its device, through DisplayName's
                // fixed order of checks.
                return InputBindingKeyNames.DisplayName(binding);
            }
        }

        return null;
    }

    /// <summary>
    /// Host-neutral keyboard and/or mouse trigger for <paramref name="action"/>.
    /// Non-dispatchable device rows (for example joystick) report no control.
    /// </summary>
    public static bool TryBoundControl(
        PlayerProfile? profile,
        string action,
        out KeyCode key,
        out MouseButton? button)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(action);

        key = KeyCode.Unknown;
        button = null;

        IReadOnlyList<InputBinding> bindings = profile?.Bindings ?? PlayerProfile.DefaultBindings;
        foreach (InputBinding binding in bindings)
        {
            if (!string.Equals(binding.Action, action, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // A matching row whose key fails to parse does not end the walk; later rows for the
            // same action are still tried.
            if (string.Equals(binding.Device, InputBindingKeyNames.KeyboardDevice, StringComparison.OrdinalIgnoreCase) &&
                InputBindingKeyNames.TryParseKeyboardKey(binding.Key, out key))
            {
                return true;
            }

            if (string.Equals(binding.Device, InputBindingKeyNames.MouseDevice, StringComparison.OrdinalIgnoreCase) &&
                InputBindingKeyNames.TryParseMouseButton(binding.Key, out MouseButton mb))
            {
                button = mb;
                return true;
            }
        }

        // A failed keyboard parse on an earlier row has written into key, so this reset makes
        // every false result carry Unknown.
        key = KeyCode.Unknown;
        return false;
    }

    /// <summary>
    /// Only mouse-device wheel rows count. On a false result, direction stays 0 because
    /// TryParseMouseWheel writes 0 when it fails.
    /// </summary>
    public static bool TryBoundWheel(PlayerProfile? profile, string action, out int direction)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(action);
        direction = 0;

        IReadOnlyList<InputBinding> bindings = profile?.Bindings ?? PlayerProfile.DefaultBindings;
        foreach (InputBinding binding in bindings)
        {
            if (!string.Equals(binding.Action, action, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (string.Equals(binding.Device, InputBindingKeyNames.MouseDevice, StringComparison.OrdinalIgnoreCase) &&
                InputBindingKeyNames.TryParseMouseWheel(binding.Key, out direction))
            {
                return true;
            }
        }

        return false;
    }

    private static bool Resolve(PlayerProfile? profile, InputState input, string action, bool requirePressed)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentException.ThrowIfNullOrWhiteSpace(action);

        IReadOnlyList<InputBinding> bindings = profile?.Bindings ?? PlayerProfile.DefaultBindings;
        foreach (InputBinding binding in bindings)
        {
            if (!string.Equals(binding.Action, action, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // A keyboard row whose key fails to parse falls through to the mouse branches, which
            // skip it because the device differs.
            if (string.Equals(binding.Device, InputBindingKeyNames.KeyboardDevice, StringComparison.OrdinalIgnoreCase) &&
                InputBindingKeyNames.TryParseKeyboardKey(binding.Key, out KeyCode key))
            {
                bool hit = requirePressed ? input.Keyboard.WasPressed(key) : input.Keyboard.IsDown(key);
                if (hit)
                {
                    return true;
                }
            }
            else if (string.Equals(binding.Device, InputBindingKeyNames.MouseDevice, StringComparison.OrdinalIgnoreCase) &&
                     InputBindingKeyNames.TryParseMouseButton(binding.Key, out MouseButton button))
            {
                bool hit = requirePressed ? input.Mouse.WasPressed(button) : input.Mouse.IsDown(button);
                if (hit)
                {
                    return true;
                }
            }
            else if (string.Equals(binding.Device, InputBindingKeyNames.MouseDevice, StringComparison.OrdinalIgnoreCase) &&
                     InputBindingKeyNames.TryParseMouseWheel(binding.Key, out int wheelDirection) &&
                     IsWheelNotch(input.Mouse.WheelDelta, wheelDirection))
            {
                // Wheel rows reach this branch only after TryParseMouseButton rejects their name.
                // They ignore requirePressed, so they fire for IsDown and WasPressed alike
                // whenever the delta passes the floor.
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Needs both enough size and a matching sign. A delta of −0.3 with direction −1 is true, 0.3
    /// with direction −1 is false, and direction 0 never matches.
    /// </summary>
    private static bool IsWheelNotch(float delta, int direction)
    {
        return MathF.Abs(delta) >= WheelNoiseFloorNotches &&
               ((direction > 0 && delta > 0f) || (direction < 0 && delta < 0f));
    }
}
