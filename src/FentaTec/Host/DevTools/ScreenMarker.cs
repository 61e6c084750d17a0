namespace FentaTec.Host.DevTools;

/// <summary>
/// Where an entity sits on screen: its position, how far away it is, and whether
/// it is in front of the camera.
/// </summary>
public readonly record struct ScreenMarker(float X, float Y, double DistanceMetres, bool IsInFront);
