using System;
using System.Collections.Generic;
using System.Globalization;
using FentaTec.Game.Player;
using FentaTec.Game.World;

namespace FentaTec.Presentation.Rendering;

/// <summary>
/// Wording which keeps the prompt surfaces consistent: title, detail line,
/// progress and key badge.
///
/// The title follows the target's own action sprite, falling back to its
/// activation type.
/// </summary>
public static class InteractionPromptPresentation
{
    /// <summary>Script ticks per second.</summary>
    public const float TicksPerSecond = 30f;

    /// <summary>
    /// The polished ring-pill surface replaces the retail-format world sprite
    /// prompt only while remastered HUD skinning is enabled and interaction
    /// prompts remain enabled in Settings. Either switch off preserves the
    /// retail presentation path rather than silently revealing different UI.
    /// </summary>
    public static bool UsesWorldPrompt(bool remasteredHudEnabled, bool interactionPromptEnabled)
        => remasteredHudEnabled && interactionPromptEnabled;

    /// <summary>Timed searches, computers, explosives and locked doors are held; everything else is a press.</summary>
    public static InteractionPromptMethod Method(in InteractionPromptTarget target)
    {
        // A target with zero or negative duration is always a press, whatever its type.
        if (target.DurationTicks <= 0)
        {
            return InteractionPromptMethod.Press;
        }

        return target.Type switch
        {
            InteractionActivateType.Door       => target.Locked ? InteractionPromptMethod.Hold : InteractionPromptMethod.Press,
            InteractionActivateType.Cabinet or InteractionActivateType.Terminal
                or InteractionActivateType.Generic or InteractionActivateType.PlaceExplosive => InteractionPromptMethod.Hold,
            _ => InteractionPromptMethod.Press,
        };
    }

    /// <summary>
    /// The target's verb, from its own action sprite where it names one.
    /// An explicit <see cref="InteractionPromptTarget.Title"/> (the script's
    /// <c>InteractionInfo</c> text) is used first when authored - it is what
    /// retail names the thing.
    /// </summary>
    public static string Title(in InteractionPromptTarget target)
    {
        // An authored title wins over every derived one, including the door wording.
        if (target.Title is { } title)
        {
            return title;
        }

        if (target.Type == InteractionActivateType.Door)
        {
            return target.Locked ? "Pick Lock" : (target.DoorOpen ? "Close Door" : "Open Door");
        }

        // Sprite names match exactly and case-sensitively; any other name falls back to the
        // activation type.
        return target.ActionSprite switch
        {
            "a_ladder.spr"            => "Climb Ladder",
            "a_wire.spr"              => "Ride Zipline",
            "a_fence.spr"             => "Climb Fence",
            "action_pressbutton.spr"  => "Use Switch",
            "action_comput.spr"       => "Use Computer",
            "action_searchcab.spr"    => "Search Cabinet",
            "a_gun.spr" or "stationary.spr" => "Mount Gun",
            "a_vehicle.spr"           => "Drive",
            "weapon.spr"              => "Take Weapon",
            "note.spr"                => "Read Note",
            "anya.spr"                => "Talk",
            _ => TitleForType(target.Type),
        };
    }

    /// <summary>
    /// The target's modifiers as one short line: whether it is locked, and how
    /// long a hold takes.
    /// </summary>
    public static string Detail(in InteractionPromptTarget target)
    {
        List<string> parts = new();

        if (target.Locked)
        {
            parts.Add("Locked");
        }

        if (Method(in target) == InteractionPromptMethod.Hold)
        {
            float seconds = target.DurationTicks / TicksPerSecond;
            // Below 0.95 s the whole-second format would read "Hold 0s" or round oddly, so only
            // "Hold" is shown. For example, 45 ticks is 1.5 s, which the 0 format prints as "Hold
            // 2s".
            parts.Add(seconds >= 0.95f
                ? string.Create(CultureInfo.InvariantCulture, $"Hold {seconds:0}s")
                : "Hold");
        }

        // When the target is not locked and not held this returns an empty string.
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// The target's reported progress, clamped to 0..1, or null when it
    /// reports none.
    /// </summary>
    public static float? RingProgress(in InteractionPromptTarget target)
        => target.Progress is { } progress ? Math.Clamp(progress, 0f, 1f) : null;

    /// <summary>
    /// Short badge caption from a bound key's name: common long key names are
    /// abbreviated and the caption is capped at five characters.
    /// </summary>
    public static string BadgeLabel(string? boundKeyName)
    {
        if (string.IsNullOrWhiteSpace(boundKeyName))
        {
            return "USE";
        }

        string name = boundKeyName.Trim();

        // Mouse buttons become compact M1/M2 captions.
        if (name.StartsWith("Mouse Button ", StringComparison.OrdinalIgnoreCase))
        {
            // "Mouse Button 1" becomes "M1". The suffix is not capped, because this returns before
            // the five-character cap.
            return "M" + name["Mouse Button ".Length..];
        }

        // Matching uses the upper-cased name, so the captions are always upper case.
        string upper = name.ToUpperInvariant();
        string caption = upper switch
        {
            "SPACE" or "SPACEBAR" => "SPACE",
            "ENTER" or "RETURN" or "NUMPADENTER" => "ENTER",
            "LEFTCONTROL" or "RIGHTCONTROL" or "CONTROL" => "CTRL",
            "SHIFT" or "LEFTSHIFT" or "RIGHTSHIFT" => "SHIFT",
            "RIGHTALT" or "LEFTALT" or "ALT" => "ALT",
            "BACKSPACE" => "BKSP",
            "ESCAPE" => "ESC",
            "TAB" => "TAB",
            _ => upper,
        };

        // NumPad key names (NumPad0..NumPad9) become N0..N9.
        if (caption.StartsWith("NUMPAD", StringComparison.Ordinal) && caption.Length > "NUMPAD".Length)
        {
            // Runs after the switch, so "NUMPADENTER" has already become "ENTER" and is not turned
            // into "NENTE".
            caption = "N" + caption["NUMPAD".Length..];
        }

        // Anything longer is capped at five characters.
        return caption.Length <= 5 ? caption : caption[..5];
    }

    /// <summary>True when <see cref="BadgeLabel"/> needs the widened stadium chip.</summary>
    public static bool IsWideBadge(string badgeLabel)
        => !string.IsNullOrEmpty(badgeLabel) && badgeLabel.Length > 2;

    private static string TitleForType(InteractionActivateType type)
        => type switch
        {
            InteractionActivateType.Switch      => "Use Switch",
            InteractionActivateType.Cabinet       => "Search Cabinet",
            InteractionActivateType.Terminal     => "Use Computer",
            InteractionActivateType.StationaryGun or InteractionActivateType.MountedGunTransition => "Mount Gun",
            InteractionActivateType.Wire      => "Ride Zipline",
            InteractionActivateType.Ladder       => "Climb Ladder",
            InteractionActivateType.Fence        => "Climb Fence",
            InteractionActivateType.PlaceExplosive    => "Plant Explosive",
            _                                    => "Interact",
        };
}
