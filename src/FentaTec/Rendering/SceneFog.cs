using System;
using FentaTec.Core.Numerics;

namespace FentaTec.Rendering;

/// <summary>
/// Global atmospheric fog applied to the scene.
/// Density is measured along the camera ray per metre.
/// </summary>
public readonly record struct SceneFog(Vector3f Colour, float DensityPerMetre)
{
  /// <summary>Scale applied after the amount has been capped.</summary>
  public const float DistanceScale = 0.001f;

  /// <summary>Scale applied to the fog amount before it is capped.</summary>
  public const float AmountScale = 0.0005f;

  /// <summary>Upper bound for the scaled fog amount.</summary>
  public const float MaximumDensity = 16384f;

  /// <summary>Half-strength target colour factor.</summary>
  public const float HalfTarget = 0.498039216f;

  /// <summary>Disabled atmosphere; opaque pixels remain unchanged.</summary>
  public static SceneFog None => new(default, 0f);

  /// <summary>Whether fog can contribute to the scene.</summary>
  public bool IsEnabled => DensityPerMetre > 0f;

  /// <summary>Converts a scalar fog amount to an exponential density per metre.</summary>
  /// <param name="amount">Positive fog amount; zero or a non-positive value disables fog.</param>
  /// <param name="unitsPerMetre">Simulation units per metre.</param>
  /// <returns>Density per metre.</returns>
  public static float DensityFor(float amount, float unitsPerMetre = 4096f) =>
    amount > 0f ? MathF.Min(amount * AmountScale, MaximumDensity) * DistanceScale * unitsPerMetre : 0f;

  /// <summary>Creates atmosphere from a retained global light's colour and amount.</summary>
  public static SceneFog FromGlobalLight(Vector3f colour, float amount, float unitsPerMetre = 4096f) =>
    new(new(Math.Clamp(colour.X, 0f, 1f), Math.Clamp(colour.Y, 0f, 1f), Math.Clamp(colour.Z, 0f, 1f)), DensityFor(amount, unitsPerMetre));

  /// <summary>Returns the fog target colour for the blend mode; additive blends fade towards black.</summary>
  public Vector3f ColourFor(BlendMode blend) => blend is BlendMode.Additive or BlendMode.AddColour ? default : Colour;

  /// <summary>Returns a blend-independent or half-scene target colour.</summary>
  public Vector3f ColourFor(BlendMode blend, FogTarget target) => target switch
  {
    FogTarget.HalfScene or FogTarget.MaterialWeightedHalfScene => Colour * HalfTarget,
    FogTarget.White => Vector3f.One,
    _ => ColourFor(blend)
  };

  /// <summary>Computes the exponential fog factor; zero depth or disabled fog returns 1.0.</summary>
  /// <param name="viewDepthMetres">Camera-space ray distance in metres.</param>
  public float FactorAt(float viewDepthMetres) => IsEnabled
    ? Math.Clamp(MathF.Exp(-DensityPerMetre * MathF.Max(viewDepthMetres, 0f)), 0f, 1f)
    : 1f;
}
