namespace GarnoVik.Game.Player;

/// <summary>
/// One sampled point of the sight zoom curve — the camera's world-space tan against the
/// weapon body's, at the same moment.
/// </summary>
/// <param name="TanX">The camera's world-space horizontal tangent. Drives every screen
/// primitive drawn in the camera's space, the world included.</param>
/// <param name="ViewModelTanX">The weapon body's horizontal tangent. Drives the body
/// alone, so the muzzle effect rides the barrel wherever it happens to have moved.</param>
public readonly record struct SightZoomFrame(float TanX, float ViewModelTanX);
