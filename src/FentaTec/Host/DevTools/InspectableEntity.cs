using FentaTec.Core.Numerics;

namespace FentaTec.Host.DevTools;

/// <summary>
/// One row of the 3-D world inspector: an entity with just enough to list it,
/// plus where it sits.
/// </summary>
public readonly record struct InspectableEntity(int Id, string Kind, string Name, Vector3d Position,
    string State, double DistanceMetres = 0.0);
