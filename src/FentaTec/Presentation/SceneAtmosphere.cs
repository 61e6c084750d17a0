using FentaTec.Core.Numerics;

namespace FentaTec.Presentation;

/// <summary>Colour atmosphere of an authored scene.</summary>
/// <param name="FogColour">Fog colour, linear 0..1.</param>
/// <param name="FogDensity">Fog density, or zero for no fog.</param>
/// <param name="Ambient">Ambient light colour, linear 0..1.</param>
public readonly record struct SceneAtmosphere(Vector3f FogColour, float FogDensity, Vector3f Ambient);
