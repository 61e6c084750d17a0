using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Formats.World;
using FentaTec.Game.Igi2.Flow;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi2.World;

/// <summary>
/// The one sun a level's world light produces under fixed-function lighting. It is a level constant rather than
/// per-command work.
/// </summary>
/// <param name="Ambient">The scene's object ambient, with no directional contribution.</param>
/// <param name="Colour">The light's diffuse colour.</param>
/// <param name="Direction">Unit vector pointing AWAY from the light's source (<c>(cosβ cosγ, -cosβ sinγ, sinβ)</c>).</param>
public readonly record struct Igi2FixedFunctionSun(Vector3f Ambient, Vector3f Colour, Vector3f Direction)
{
    /// <summary>
    /// The sun that <see cref="Igi2DirlightTask"/> settles on at the starting camera's time. A level without one falls
    /// back to its raw directional light.
    /// </summary>
    /// <param name="levelRoot">The level's tree.</param>
    /// <param name="sun">The resolved sun; <see langword="default"/> when none is found.</param>
    /// <returns><see langword="true"/> when the level carries a sun.</returns>
    public static bool TryRead(GameTask levelRoot, out Igi2FixedFunctionSun sun)
    {
        ArgumentNullException.ThrowIfNull(levelRoot);

        sun = default;
        // Without an atmosphere the ambient is zero.
        Vector3f ambient = Igi2SceneAtmosphere.TryRead(levelRoot, out Igi2SceneAtmosphere atmosphere) ? atmosphere.ObjectAmbient : Vector3f.Zero;
        if (FindTyped(levelRoot) is { } light)
        {
            // The light is prepared and moved to the starting camera's time before its colour and
            // direction are read, so the result matches what the level shows on its first frame.
            light.Prepare();
            light.SetTime(Igi2LevelFlowTask.StartingCameraTime(levelRoot));
            // A dirlight task without keyframes counts as no sun. The raw directional light is
            // then not tried as a fallback.
            if (!light.Children.OfType<Igi2DirlightKeyframeTask>().Any())
                return false;
            sun = new Igi2FixedFunctionSun(ambient, light.FrontColour, light.Direction);
            return true;
        }

        // A level with no dirlight task may still carry a raw directional light.
        DirectionalLightSettings directional = default;
        // This fallback is reached only when the tree has no dirlight task at all.
        if (!DirectionalLightSettings.TryRead(levelRoot, out directional))
            return false;
        sun = new Igi2FixedFunctionSun(ambient, directional.Colour, DirectionFrom(directional.Beta, directional.Gamma));
        return true;
    }

    private static Igi2DirlightTask? FindTyped(GameTask task)
    {
        if (task is Igi2DirlightTask match)
            return match;
        foreach (GameTask child in task.Children)
            if (FindTyped(child) is { } found)
                return found;
        return null;
    }

    /// <summary>The light's travel direction for its placement: <c>beta</c> above/below the horizon, <c>gamma</c> turned around the world up axis.</summary>
    /// <param name="beta">Pitch above the horizon, radians.</param>
    /// <param name="gamma">Yaw, radians.</param>
    /// <returns>The unit vector pointing AWAY from the light's source.</returns>
    public static Vector3f DirectionFrom(float beta, float gamma)
    {
        // Scaling the horizontal part by cos(beta) keeps the result unit length. For example, beta
        // 0 and gamma 0 give (1, 0, 0).
        float length = MathF.Cos(beta);
        return new Vector3f(length * MathF.Cos(gamma), -length * MathF.Sin(gamma), MathF.Sin(beta));
    }
}
