using GarnoVik.Core.Graphics;

namespace GarnoVik.Presentation;

/// <summary>
/// Where to point the world camera while a computer screen runs, taken from
/// the address mode's own records so the panel and its map agree on one
/// coordinate convention.
/// </summary>
public readonly record struct MapSceneView(
    Camera3D Camera,
    float FieldOfView,
    Viewport Viewport);
