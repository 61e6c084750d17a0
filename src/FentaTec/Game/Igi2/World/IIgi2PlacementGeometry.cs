/*
 * Turns a loaded model into mesh geometry on request.
 */
namespace FentaTec.Game.Igi2.World;

using global::FentaTec.Formats.World;
using global::FentaTec.Game.World;

public interface IIgi2PlacementGeometry
{
	MeshGeometry Build(MefModel model);
}
