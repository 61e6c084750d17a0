using FentaTec.Formats.World;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi2.World;

/// <summary>
/// I.G.I. 2 power lines: the model stretched by <see cref="ScaleY"/>.
/// </summary>
public sealed record Igi2WireGeometry(float ScaleY) : IIgi2PlacementGeometry
{
    /// <summary>
    /// The stretch comes from the placement's ScaleY alone; the model itself carries no length.
    /// </summary>
    public MeshGeometry Build(MefModel model) => WireTransform.Stretch(model, ScaleY);
}
