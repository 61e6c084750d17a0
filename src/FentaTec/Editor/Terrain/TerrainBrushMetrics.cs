using FentaTec.Editor.Panels;

namespace FentaTec.Editor.Terrain;

/// <summary>The terrain brush variants.</summary>
internal enum TerrainBrushMode
{
    /// <summary>
    /// Raise is the first member, so it is the default brush.
    /// </summary>
    Raise,
    Lower,
    Smooth,
    Flatten,
    Paint,
}

/// <summary>How objects on the ground respond to terrain edits.</summary>
internal enum TerrainObjectMode
{
    /// <summary>
    /// First member, so a default mode moves objects along with the ground.
    /// </summary>
    MoveWithGround,
    Protect,
    Ignore,
}
