using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Game.Igi2.Systems;
using FentaTec.Game.Igi2.World;
using FentaTec.Game.Player;
using FentaTec.Presentation.Igi2.ViewModel;
using FentaTec.Rendering;

namespace FentaTec.Presentation.Igi2.World;

/// <summary>
/// Draws a level assembled from I.G.I. 2's own data: its models, the muzzle flashes of
/// the guns firing in it, its explosions and particles, and the outlines of marked actors.
/// </summary>
public sealed class Igi2HostedLevelPresenter : ITaskPresenter, IDisposable
{
    private readonly Igi2HostedLevel _level;
    private readonly Igi2ViewModelRenderer _renderer;

    // The sub-tick blend the last frame was drawn at, kept so the marker outlines can run
    // with the same blend the models were drawn with.
    private float _blend = 1f;

    /// <summary>
    /// A presenter for <paramref name="level"/>, its models drawn with the resources and
    /// packs of <paramref name="content"/>.
    /// </summary>
    public Igi2HostedLevelPresenter(
        IGraphicsDevice device,
        Igi2GuestContent content,
        Igi2HostedLevel level,
        IFentaTecLogger logger)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(content);

        // Only level is null-checked by assignment; device and content are checked above, and
        // logger is passed to the renderer as given.
        _level = level ?? throw new ArgumentNullException(nameof(level));
        // The renderer gets no image source here, so anything it would draw from images has none
        // to draw from.
        _renderer = new Igi2ViewModelRenderer(device, content.Guest.Resources, logger, images: null);
        // The packs are loaded once at construction, before any draw, so every Draw call can
        // assume the renderer holds them.
        _renderer.Load(content.Packs);
    }

    public bool CastsShadow => true;

    /// <summary>Every model of the level.</summary>
    public void Draw(in Camera3D camera, in Matrix4f projection, float blend)
    {
        // Stored before drawing so DrawOutlines, which takes no blend of its own, reuses this
        // frame's value; before the first Draw it stays at 1.
        _blend = blend;
        _renderer.DrawWorld(_level.Models(), camera, projection, blend);
    }

    /// <summary>The muzzle flash of every gun that is firing.</summary>
    public void DrawMuzzleFlashes(in Camera3D camera, in Matrix4f projection) =>
        _renderer.DrawWorldMuzzleFlashes(camera, projection);

    /// <summary>
    /// The explosions and the particles of the level, each when the level has them.
    /// </summary>
    public void DrawParticles(in Camera3D camera, in Matrix4f projection, float blend)
    {
        // Explosions and particles are each optional on a level; a null one is skipped rather than
        // passed to the renderer.
        var explosions = _level.Explosions;
        if (explosions is not null)
            _renderer.DrawExplosions(explosions, camera, projection, blend);

        var particles = _level.Particles;
        if (particles is not null)
            _renderer.DrawParticles(particles, camera, projection, blend);
    }

    /// <summary>
    /// The outlines of the marked actors among the level's models, drawn with the blend
    /// of the last frame.
    /// </summary>
    public void DrawOutlines(
        IReadOnlyDictionary<object, BinocularMarkerColor> marked,
        in Camera3D camera,
        float radiusPixels) =>
        _renderer.DrawWorldOutlines(_level.Models(), marked, camera, radiusPixels, _blend);

    /// <summary>
    /// Disposing releases only the renderer; the level and the content stay with the caller.
    /// </summary>
    public void Dispose() => _renderer.Dispose();

    /// <inheritdoc/>
    void ITaskPresenter.Draw(in Camera3D camera, in Matrix4f projection, float blend) => Draw(camera, projection, blend);

    /// <inheritdoc/>
    void ITaskPresenter.DrawMuzzleFlashes(in Camera3D camera, in Matrix4f projection) => DrawMuzzleFlashes(camera, projection);

    /// <inheritdoc/>
    void ITaskPresenter.DrawParticles(in Camera3D camera, in Matrix4f projection, float blend) => DrawParticles(camera, projection, blend);

    /// <inheritdoc/>
    void ITaskPresenter.DrawOutlines(
        IReadOnlyDictionary<object, BinocularMarkerColor> marked,
        in Camera3D camera,
        float radiusPixels) => DrawOutlines(marked, camera, radiusPixels);
}
