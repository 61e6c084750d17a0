using FentaTec.Core.Numerics;
using FentaTec.Editor.Core.Commands;
using FentaTec.Game.World;

namespace FentaTec.Editor.Terrain;

/// <summary>
/// Adds a mountain heightfield to the terrain grid at a point, and takes it back on undo
/// through <see cref="IEditableTerrain.RemoveMountain"/>.
/// </summary>
internal sealed class AddMountainCommand : IEditorCommand
{
    public AddMountainCommand(IEditableTerrain terrain, Vector3d pointMetres)
    {
        _terrain = terrain;
        _point = pointMetres;
    }

    public string Name => "Add Mountain Area";

    public bool TryApply()
    {
        // A null result means the terrain refused the mountain, and TryApply reports that as
        // failure.
        _area = _terrain.AddMountain(_point);
        return _area is not null;
    }

    /// <summary>
    /// The mountain is only re-added when it is absent, so applying twice does not stack two
    /// mountains.
    /// </summary>
    public void Apply() => _area ??= _terrain.AddMountain(_point);

    public void Undo()
    {
        if (_area is { } area)
        {
            _terrain.RemoveMountain(area);
            _area = null;
        }
    }

    private readonly IEditableTerrain _terrain;
    private readonly Vector3d _point;
    private ITerrainHeightGrid? _area;
}
