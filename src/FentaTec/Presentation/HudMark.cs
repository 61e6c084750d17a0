using System;
using System.Collections.Generic;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Vfs;
using FentaTec.Game.Ai;
using FentaTec.Game.World;

namespace FentaTec.Presentation;

/// <summary>
/// A HUD marker anchored at a world position.
/// </summary>
public readonly record struct HudMark(
    Vector3d AnchorMetres, string Name, float Opacity);

/// <summary>Draws the status lights of security cameras.</summary>
public interface ICameraStatusLightPresenter : IDisposable
{
    /// <summary>
    /// Draw is meaningful only once IsReady is true, which a successful Load is expected to set.
    /// </summary>
    bool IsReady { get; }
    /// <summary>
    /// Returns false when loading fails, letting the caller skip the presenter.
    /// </summary>
    bool Load(VirtualFileSystem fileSystem);
    /// <summary>
    /// tickFraction defaults to 1, the full tick, when smoothing between ticks is not requested.
    /// </summary>
    void Draw(
        IReadOnlyList<SecurityCamera> cameras, in Camera3D eye, in Matrix4f projection,
        float tickFraction = 1f, bool smooth = false);

    /// <summary>
    /// Draws world glows. Defaulted to do nothing so implementations without glows keep working.
    /// </summary>
    public void DrawGlows(
        IReadOnlyList<WorldGlow> glows, in Camera3D eye, in Matrix4f projection)
    {
    }
}
