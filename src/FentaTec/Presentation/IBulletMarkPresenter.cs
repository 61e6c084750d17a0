using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Game.World;

namespace FentaTec.Presentation;

/// <summary>
/// Draws the bullet marks left on the world.
/// </summary>
public interface IBulletMarkPresenter : IDisposable
{
    /// <summary>
    /// Poses are optional; with none given, marks are drawn without placement poses.
    /// </summary>
    void Draw(
        BulletMarks marks,
        in Camera3D camera,
        in Matrix4f projection,
        PlacementPose? poses = null);
}
