using System.Collections.Generic;

namespace FentaTec.Game.World.Fracture;

/// <summary>The pulled-apart result of a breach cut: the kept mesh and the removed polygons.</summary>
public sealed record BreachCut(MeshGeometry Kept, IReadOnlyList<FracturePolygon> Removed);
