using FentaTec.Game.World;

namespace FentaTec.Presentation;

/// <summary>
/// Nightfall, CompleteBake and NightExposureDrop are carried here but never read by
/// DayNightBinding.Bind.
/// </summary>
public readonly record struct DeferredLighting(
    Core.Numerics.Vector3f Ambient, float Nightfall,
    AuthoredNight? Night = null, bool CompleteBake = false,
    float? NightExposureDrop = null);

public readonly record struct AuthoredNight(
    float ReferenceHour, Core.Numerics.Vector3f DaylightColour,
    Core.Numerics.Vector3f DaylightAmbient, bool SunIsMoon = true);

public static class DayNightBinding
{
    /// <summary>
    /// Applies the deferred day/night lighting to the authored directional light. Without
    /// lighting the authored settings are returned unchanged; without an authored night only
    /// the ambient is replaced; otherwise the authored night's values are used and the
    /// direction is reversed.
    /// </summary>
    public static DirectionalLightSettings Bind(DirectionalLightSettings authored, DeferredLighting? lighting)
    {
        // A null lighting means no deferred pass, so the authored light passes through untouched.
        if (lighting is not { } l) return authored;
        if (l.Night is not { } night)
        {
            // The copy is a struct value, so setting Ambient leaves the caller's authored settings
            // unchanged.
            return authored with { Ambient = l.Ambient };
        }
        // Direction is reversed, so a light authored pointing down (0,-1,0) becomes (0,1,0) under
        // an authored night.
        var authoredDirection = authored.Direction;
        return authored with
        {
            Direction = -authoredDirection,
            TimeOfDay = night.ReferenceHour,
            Colour = night.DaylightColour,
            Ambient = night.DaylightAmbient
        };
    }
}
