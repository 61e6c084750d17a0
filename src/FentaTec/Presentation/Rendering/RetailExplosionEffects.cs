/*
 * Loads a fireball model and its numbered animation frame textures from a mission's packs, then
 * draws each active fireball from an explosion scene as that model turned to face the camera. Load
 * or UseFireBall fills the shared geometry, frames and blend mode, and each of them first releases
 * whatever was held before. Draw uploads the geometry to a device mesh on first use, then picks a
 * frame, fade and scale per fireball. Release destroys the mesh, and destroys the textures only
 * when Load supplied them.
 */
using System.Collections.Concurrent;
using System.Numerics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Resources;
using FentaTec.Rendering;
using FentaTec.Formats.World;
using FentaTec.Game.World;
using FentaTec.Shaders;
using Core3D = FentaTec.Core.Graphics;

namespace FentaTec.Presentation.Rendering;

/// <summary>Retail fireball MEF membership, model releases, and model facing.</summary>
public sealed partial class RetailExplosionEffects
{
    private const float UnitsPerMetre = 4096f;
    private const float RetailFireballSizeDivisor = 2048f;
    private const float RetailFireballDepthFloor = 0.01f;
    private const string RetailFireballModelName = "1006_01_1";
    private readonly IGraphicsDevice _device;
    private readonly ResourceRegistry _resources;
    private MeshGeometry? _retailFireballGeometry;
    /// <summary>
    /// Created lazily by the first draw that has fireballs and destroyed on release, so a later
    /// draw builds it again.
    /// </summary>
    private MeshHandle _retailFireballMesh = MeshHandle.None;
    private TextureHandle[] _retailFireballFrameTextures = Array.Empty<TextureHandle>();
    private BlendMode _retailFireballBlend = BlendMode.Additive;
    /// <summary>
    /// Read by ReleaseRetailFireballModel, so each caller must release before changing it. The
    /// previous strip is then freed under the old ownership.
    /// </summary>
    private bool _ownsFireballTextures = true;
    public RetailExplosionEffects(IGraphicsDevice device, ResourceRegistry resources) { _device = device; _resources = resources; }
    public bool UsesRetailFireballModel => _retailFireballGeometry is not null && _retailFireballFrameTextures.Length > 0;
    public int RetailFireballModelFrameCount => _retailFireballFrameTextures.Length;
    public BlendMode RetailFireballBlend => _retailFireballBlend;

    /// <summary>Loads the retail fireball MEF geometry from pack instances.</summary>
    public bool Load(FentaTec.Game.World.LoadedMission mission)
    {
        ReleaseRetailFireballModel();
        _ownsFireballTextures = true;
        if (_resources is null) return false;
        // The level pack is searched after the common pack, so a usable match there replaces one
        // from the common pack.
        foreach (var pack in new[] { mission.CommonPack, mission.LevelPack })
        foreach (var instance in pack.Instances)
        {
            if (!string.Equals(instance.Name, RetailFireballModelName, StringComparison.OrdinalIgnoreCase)
                || !pack.TryGetModel(instance, out var mefData) || mefData is null) continue;
            var geometry = MefMeshBuilder.Build(mefData);
            if (geometry is not null && pack.TryGetTextureName(instance, 0, out var firstFrame))
            {
                // A model with no loadable frames is skipped and any earlier match is kept.
                var frames = LoadRetailAnimationFrames(firstFrame);
                if (frames.Length > 0)
                {
                    // Frees an earlier match before it is replaced. Ownership is still true here,
                    // so those textures are destroyed.
                    ReleaseRetailFireballModel();
                    _retailFireballGeometry = geometry;
                    _retailFireballFrameTextures = frames;
                    // Additive, alpha and opaque draw records each keep their own mode.
                    _retailFireballBlend = BlendOf(mefData);
                }
            }
        }

        return UsesRetailFireballModel;
    }

    /// <summary>Test seam for a renderer-owned, pre-loaded retail animation strip.</summary>
    public bool UseFireBall(FentaTec.Game.World.MeshGeometry geometry, TextureHandle[] frames, BlendMode blend)
    {
        ArgumentNullException.ThrowIfNull(geometry); ArgumentNullException.ThrowIfNull(frames);
        ReleaseRetailFireballModel();
        _ownsFireballTextures = false;
        _retailFireballGeometry = geometry;
        // Invalid handles are dropped. If none remain, UsesRetailFireballModel is false and
        // nothing is drawn.
        _retailFireballFrameTextures = frames.Where(frame => frame.IsValid).ToArray();
        _retailFireballBlend = blend;
        return UsesRetailFireballModel;
    }
    public void Draw(IExplosionScene scene, in Core3D.Camera3D camera, in Matrix4f projection, float alpha)
    { ArgumentNullException.ThrowIfNull(scene); DrawRetailFireballs(scene, in camera, in projection); }
    public void Release() => ReleaseRetailFireballModel();

    /// <summary>
    /// Draws every burning fireball as the retail fireball model turned to face the eye, scaled by
    /// its size, on the animation frame its age has reached and dimmed over its fade-out. Nothing
    /// while no model is loaded; a fireball still in its delay is not drawn yet.
    /// </summary>
    private void DrawRetailFireballs(IExplosionScene scene, in Core3D.Camera3D camera, in Matrix4f projection)
    {
        // Returning before the mesh is created means an empty scene never uploads geometry.
        if (!UsesRetailFireballModel || scene.FireBalls.Count == 0 || _retailFireballGeometry is not { } geometry)
        {
            return;
        }

        if (!_retailFireballMesh.IsValid)
        {
            _retailFireballMesh = _device.CreateMesh(geometry.Vertices, geometry.Indices);
        }

        _device.SetProjection(in projection);
        // Both faces of the model are drawn.
        _device.SetCullMode(CullMode.None);
        // Tested against the scene but never written, so bursts do not hide one another.
        _device.SetDepthState(DepthState.TestOnly);
        // The ambient colour is reused as a per-fireball dimmer, so the caller's value is put back
        // in the finally block.
        var savedAmbient = _device.ModelAmbient;
        try
        {
            foreach (var fireball in scene.FireBalls)
            {
                if (fireball.Delay > 0 || fireball.TotalLifetime <= 0)
                {
                    continue;
                }

                // The frames play once over the animation's duration (or the whole life), then
                // hold on the last.
                int age = fireball.TotalLifetime - fireball.Lifetime;
                int duration = fireball.AnimationDuration > 0 ? fireball.AnimationDuration : fireball.TotalLifetime;
                int frames = _retailFireballFrameTextures.Length;
                // With TotalLifetime 60, Lifetime 45, AnimationDuration 0 and 8 frames, age is 15
                // and the index is 15*8/60 = 2. Ages past the duration clamp to 7. Max guards a
                // zero duration.
                var frame = _retailFireballFrameTextures[Math.Clamp(age * frames / Math.Max(1, duration), 0, frames - 1)];
                // The last Fadeout ticks dim the burst towards nothing.
                float fade = fireball.Fadeout > 0 && fireball.Lifetime < fireball.Fadeout
                    ? (float)fireball.Lifetime / fireball.Fadeout
                    : 1f;
                // With Fadeout 10 and Lifetime 4, the model is drawn at 0.4 brightness.
                _device.SetModelAmbient(new Vector3f(fade, fade, fade));

                // For example, 8192 units on an axis become 2 metres.
                var position = fireball.Position / UnitsPerMetre;
                // The model is authored in game units; the size scales it and the units become metres.
                float scale = MathF.Max(fireball.Size / RetailFireballSizeDivisor / UnitsPerMetre, RetailFireballDepthFloor);
                var facing = FacingEye(position, camera.Position, scale, scale);
                var modelView = camera.CreateModelView(position, facing);
                foreach (var subset in geometry.Subsets)
                {
                    if (subset.IndexCount > 0)
                    {
                        _device.DrawMesh(_retailFireballMesh, subset.IndexOffset, subset.IndexCount, in modelView,
                            frame, TextureHandle.None, _retailFireballBlend);
                    }
                }
            }
        }
        finally
        {
            _device.SetModelAmbient(savedAmbient);
            _device.SetDepthState(DepthState.TestAndWrite);
        }
    }
    /// <summary>
    /// Builds a rotation-and-scale matrix whose local Z points from the position to the eye. If the
    /// two points coincide, Z falls back to +X.
    /// </summary>
    internal static Matrix3f FacingEye(Vector3d positionMetres, Vector3d eyeMetres, float across, float depth)
    {
        var eye = new Vector3f((float)(eyeMetres.X - positionMetres.X), (float)(eyeMetres.Y - positionMetres.Y), (float)(eyeMetres.Z - positionMetres.Z));
        var zAxis = eye.LengthSquared > 0f ? eye.Normalized() : new Vector3f(1f, 0f, 0f);
        Vector3f xAxis, yAxis;
        // When the eye lies straight along Z, the XY-plane perpendicular below would have zero
        // length. Fixed axes are chosen instead, with Y flipped by the sign of Z.
        if (zAxis.X == 0f && zAxis.Y == 0f)
        {
            xAxis = new Vector3f(1f, 0f, 0f);
            yAxis = new Vector3f(0f, zAxis.Z > 0 ? 1f : -1f, 0f);
        }
        else { xAxis = new Vector3f(-zAxis.Y, zAxis.X, 0f).Normalized(); yAxis = Vector3f.Cross(zAxis, xAxis).Normalized(); }
        // The axes are scaled as rows, then transposed so they become the matrix columns.
        return Matrix3f.FromRows(xAxis * across, yAxis * across, zAxis * depth).Transposed();
    }
    private void ReleaseRetailFireballModel()
    {
        if (_retailFireballMesh.IsValid) { _device.DestroyMesh(_retailFireballMesh); _retailFireballMesh = MeshHandle.None; }
        // Textures from UseFireBall belong to the caller and are left alone. Only handles from
        // Load are destroyed.
        foreach (var frame in _retailFireballFrameTextures) if (frame.IsValid && _ownsFireballTextures) _device.DestroyTexture(frame);
        _retailFireballFrameTextures = Array.Empty<TextureHandle>(); _retailFireballGeometry = null;
    }
    private TextureHandle[] LoadRetailAnimationFrames(string firstFrame) => AnimationFrames(firstFrame, name => SpriteStrip.LoadTexture(_device, _resources, name));
    /// <summary>Resolves consecutively suffixed retail frames; a non-numeric name remains a single texture.</summary>
    public static TextureHandle[] AnimationFrames(string firstFrame, Func<string, TextureHandle> load)
    {
        ArgumentNullException.ThrowIfNull(firstFrame); ArgumentNullException.ThrowIfNull(load);
        // Only a name ending in three ASCII digits counts as a frame sequence. A shorter or
        // non-numeric name loads one texture, or none if it is invalid.
        if (firstFrame.Length < 3 || !firstFrame[^3..].All(char.IsAsciiDigit))
        {
            var single = load(firstFrame);
            return single.IsValid ? new[] { single } : Array.Empty<TextureHandle>();
        }
        var frames = new List<TextureHandle>();
        string prefix = firstFrame[..^3];
        // Starting from "fire005", this tries fire005, fire006 and so on. It stops at the first
        // invalid load or after 999, and returns an empty array if the first frame fails.
        for (int number = int.Parse(firstFrame[^3..], System.Globalization.CultureInfo.InvariantCulture); number < 1000; number++)
        {
            var frame = load(prefix + number.ToString("D3", System.Globalization.CultureInfo.InvariantCulture));
            if (!frame.IsValid) break;
            frames.Add(frame);
        }
        return frames.ToArray();
    }
    public static BlendMode BlendOf(MefModel model)
    { if (model.DrawRecords.Any(record => record.IsAdditive)) return BlendMode.Additive; return model.DrawRecords.Any(record => record.IsTransparent) ? BlendMode.AlphaBlend : BlendMode.Opaque; }
}
