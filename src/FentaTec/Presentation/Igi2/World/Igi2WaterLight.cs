namespace FentaTec.Presentation.Igi2.World;

using FentaTec.Core.Numerics;

/// <summary>The single directional light a water fragment is lit by.</summary>
public readonly record struct Igi2WaterLight(Vector3f SunDirection,Vector3f SunColour,Vector3f Ambient);
