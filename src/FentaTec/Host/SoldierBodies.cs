/*
 * Hands AI soldier drawing and per-task drawing to the renderer as one character presenter. Draw
 * sends the camera and projection first to the optional soldier source, then to each task in list
 * order with the stored blend.
 */
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Game.Ai;
using FentaTec.Presentation;

namespace FentaTec.Host;

// Glue between AI soldier data and renderer-facing presentation.
internal sealed class SoldierBodies : ICharacterPresenter
{
    private ISoldierBodies? _soldiers;
    private IReadOnlyList<ITaskPresenter> _tasks;
    /// <summary>
    /// Set only at construction and passed unchanged to every task's Draw.
    /// </summary>
    private float _blend;

    public SoldierBodies(ISoldierBodies? soldiers, IReadOnlyList<ITaskPresenter> tasks, float blend)
    {
        _soldiers = soldiers;
        _tasks = tasks;
        _blend = blend;
    }

    public void Draw(in Camera3D camera, in Matrix4f projection)
    {
        // A null soldier source skips only this step; tasks still draw.
        _soldiers?.Draw(camera, projection);
        foreach (ITaskPresenter task in _tasks) task.Draw(camera, projection, _blend);
    }

    public void DrawPlayerBody(in Camera3D camera, in Matrix4f projection)
    {
        _soldiers?.DrawPlayerBody(camera, projection);
    }

    /// <summary>
    /// Interface calls forward to the public methods, so both paths behave identically.
    /// </summary>
    void ICharacterPresenter.Draw(in Camera3D camera, in Matrix4f projection) => Draw(in camera, in projection);

    void ICharacterPresenter.DrawPlayerBody(in Camera3D camera, in Matrix4f projection) => DrawPlayerBody(in camera, in projection);
}
