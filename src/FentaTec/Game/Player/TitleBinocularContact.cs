using FentaTec.Core.Numerics;
namespace FentaTec.Game.Player;

/// <summary>One thing worth marking in the sights.</summary>
public readonly record struct TitleBinocularContact(
    object Body, Vector3d Centre, double HalfHeight, BinocularMarkerColor Marker, int Id, float Alpha, float PulseScale);
