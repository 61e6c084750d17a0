/*
 * Holds one scene's lighting parameters as an immutable record, with a preset Baked value whose
 * sun and ambient colours are black and whose sun points along +Z. WorldSunDirection is its only
 * computation: it turns the stored camera-space sun vector into a unit world-space vector.
 */
using System;
using FentaTec.Core.Numerics;

namespace FentaTec.Rendering;

/// <summary>Product light evaluation contract. Baked remains an explicit identity path.</summary>
public readonly record struct SceneLighting(
  LightingModel Model,
  Vector3f SunDirection,
  Vector3f SunColour,
  Vector3f AmbientColour,
  float Scale = 1f,
  bool CompleteBake = false,
  Vector3f SkyColour = default,
  float SkyLightIntensity = 1f,
  Vector3f? AtmosphereSunColour = null,
  NightSky Night = default,
  Vector3f? AtmosphereSunDirection = null,
  Vector3f AtmosphereMoonColour = default,
  float AtmosphereMoonScattering = 1f,
  float BakedShare = 0f)
{
  /// <summary>Identity state for original lightmaps.</summary>
  public static SceneLighting Baked { get; } = new(LightingModel.Baked, new Vector3f(0f, 0f, 1f), new Vector3f(0f, 0f, 0f), new Vector3f(0f, 0f, 0f));

  /// <summary>Transforms the camera-space sun direction into world space and normalises it.</summary>
  public Vector3f WorldSunDirection(in Matrix3f viewToWorld)
  {
    var sun = SunDirection;
    // Each component is the dot product of one matrix row with the sun vector, so the matrix is
    // applied to a column vector.
    var direction = new Vector3f(
      viewToWorld.M11 * sun.X + viewToWorld.M12 * sun.Y + viewToWorld.M13 * sun.Z,
      viewToWorld.M21 * sun.X + viewToWorld.M22 * sun.Y + viewToWorld.M23 * sun.Z,
      viewToWorld.M31 * sun.X + viewToWorld.M32 * sun.Y + viewToWorld.M33 * sun.Z);
    var length = MathF.Sqrt(direction.X * direction.X + direction.Y * direction.Y + direction.Z * direction.Z);
    // Lengths at or below 0.00001 would make the division blow up, so +Z is returned instead, the
    // same direction Baked uses; for example, (0,0,2) under an identity matrix has length 2 and
    // yields (0,0,1).
    return length > 0.00001f ? new(direction.X / length, direction.Y / length, direction.Z / length) : new(0f, 0f, 1f);
  }
}
