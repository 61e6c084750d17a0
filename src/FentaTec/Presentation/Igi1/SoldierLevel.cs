/*
 * Holds one lower level's model, built geometry, placed instance and pack.
 */
using FentaTec.Formats.World;
using FentaTec.Game.World;

namespace FentaTec.Presentation.Igi1;

internal sealed record SoldierLevel(MefModel Model, MeshGeometry Geometry, MtpInstance? Instance, LoadedPack Pack);
