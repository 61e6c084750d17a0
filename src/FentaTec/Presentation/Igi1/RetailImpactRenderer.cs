/*
 * Loads a mission's explosion fragment meshes and draws them each frame together with the impact
 * particle sprites. Load drops any earlier fragment models, then scans the common and level packs
 * for instances named in the fixed fragment list. It builds each geometry scaled into metres and
 * loads its first texture through the resource registry; with no registry it loads nothing and
 * returns 0. GPU meshes are created lazily on first draw and stored on the cached FragmentModel.
 * Draw renders fragments, then particles only when all three checked sprites have textures.
 */
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Resources;
using FentaTec.Engine.Vfs;
using FentaTec.Formats.World;
using FentaTec.Game.Igi1.World;
using FentaTec.Game.World;
using FentaTec.Presentation.Rendering;
using FentaTec.Rendering;

namespace FentaTec.Presentation.Igi1;

/// <summary>Draws the explosion fragment models and the impact particle sprites.</summary>
public sealed class RetailImpactRenderer : IImpactEffectPresenter, IDisposable
{
    public const string SpriteArchive = "LOCAL:common/sprites/sprites.res";
    private static readonly string[] FragmentModels = ["1009_01_1", "1011_01_1", "1012_01_1", "1013_01_1"];
    /// <summary>
    /// Engine units are divided by this to get metres; a fragment at x = 8192 is drawn at 2 metres,
    /// and mesh vertices get the same 1/4096 scale so both agree.
    /// </summary>
    private const float UnitsPerMetre = 4096f;
    private readonly IGraphicsDevice _device;
    private readonly ResourceRegistry? _resources;
    /// <summary>
    /// Keyed case-insensitively by instance name and holding one model per name, so the common
    /// pack, scanned first, wins over the level pack.
    /// </summary>
    private readonly Dictionary<string, FragmentModel> _fragmentModels = new(StringComparer.OrdinalIgnoreCase);
    private readonly Particle2DRenderer _particles;
    private bool _disposed;

    public RetailImpactRenderer(IGraphicsDevice device, ResourceRegistry? resources = null, VirtualFileSystem? fileSystem = null)
    {
        ArgumentNullException.ThrowIfNull(device);
        _device = device;
        _resources = resources;
        _particles = new Particle2DRenderer(device, fileSystem, SpriteArchive);
    }

    /// <summary>
    /// Clamped so a blood1.spr with zero frames still reports one.
    /// </summary>
    public int MistFrameCount => Math.Max(1, _particles.Sprite("blood1.spr").Frames.Length);

    public bool SpritesAvailable => EnsureSprites();

    public int Load(LoadedMission mission)
    {
        ArgumentNullException.ThrowIfNull(mission);
        ObjectDisposedException.ThrowIf(_disposed, this);

        // Frees the previous mission's meshes and textures before rebuilding, so a reload does not
        // keep device resources twice.
        ReleaseFragmentModels();
        // The result is ignored, so missing sprites never stop fragment models from loading.
        EnsureSprites();
        if (_resources is null)
        {
            return 0;
        }

        foreach (LoadedPack pack in new[] { mission.CommonPack, mission.LevelPack })
        {
            foreach (MtpInstance instance in pack.Instances)
            {
                // Skips names already built, names outside the fragment list and instances with no
                // model; both name checks ignore case.
                if (_fragmentModels.ContainsKey(instance.Name) ||
                    !FragmentModels.Contains(instance.Name, StringComparer.OrdinalIgnoreCase) ||
                    !pack.TryGetModel(instance, out MefModel? model) || model is null)
                {
                    continue;
                }

                MeshGeometry geometry = MefMeshBuilder.Build(model, 1f / UnitsPerMetre);
                // Only texture slot 0 is looked up; an instance without one is skipped.
                if (geometry is null || !pack.TryGetTextureName(instance, 0, out string textureName))
                {
                    continue;
                }

                TextureHandle texture = SpriteStrip.LoadTexture(_device, _resources, textureName);
                // A texture that fails to load drops the fragment, and the geometry built for it
                // is discarded.
                if (texture.IsValid)
                {
                    _fragmentModels[instance.Name] = new FragmentModel(geometry, texture);
                }
            }
        }

        // Distinct fragment models ready, from 0 up to the four listed names.
        return _fragmentModels.Count;
    }

    public void Draw(ImpactEffectRuntime effects, in Camera3D camera, in Matrix4f projection, float blend)
    {
        ArgumentNullException.ThrowIfNull(effects);
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Fragments draw even when sprites are missing; the particle pass is skipped if any of the
        // three sprite textures is invalid.
        DrawFragments(effects, camera, projection, blend);
        if (EnsureSprites())
        {
            _particles.Draw(effects.Particles.Systems, camera, projection, blend);
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set first so a second Dispose returns early instead of destroying handles twice.
        _disposed = true;
        _particles.Dispose();
        ReleaseFragmentModels();
    }

    private void DrawFragments(ImpactEffectRuntime effects, in Camera3D camera, in Matrix4f projection, float blend)
    {
        // Returns before touching device state when there is nothing to draw.
        if (effects.Explosions.FragmentGroups.Count == 0 || _fragmentModels.Count == 0)
        {
            return;
        }

        // An ArgumentException or GraphicsDeviceException ends this frame's fragment pass without
        // propagating, so particles still draw.
        try
        {
            _device.SetProjection(in projection);
            // Culling is off so both faces of each fragment are drawn.
            _device.SetCullMode(CullMode.None);
            _device.SetDepthState(DepthState.TestAndWrite);
            foreach (ExplosionFragments group in effects.Explosions.FragmentGroups)
            {
                // Groups whose model name was not loaded are skipped without notice.
                if (group.Flying.Count == 0 || !_fragmentModels.TryGetValue(group.Model, out FragmentModel? resources))
                {
                    continue;
                }

                // The upload happens once per model and the handle is reused;
                // ReleaseFragmentModels destroys it.
                if (!resources.Mesh.IsValid)
                {
                    resources.Mesh = _device.CreateMesh(resources.Geometry.Vertices, resources.Geometry.Indices);
                }

                foreach (ExplosionFragment fragment in group.Flying)
                {
                    DrawFragment(resources, fragment, camera, blend);
                }
            }
        }
        catch (Exception exception) when (exception is ArgumentException or GraphicsDeviceException)
        {
        }
    }

    private void DrawFragment(FragmentModel model, ExplosionFragment fragment, in Camera3D camera, float blend)
    {
        // Blend interpolates between simulation steps; with blend 0.25, previous x = 0 and current
        // x = 4096, the centre is 1024, drawn at 0.25 m.
        Vector3d centre = Vector3d.Lerp(fragment.PreviousPosition, fragment.Position, blend);
        // The nine values are read as three rows of a 3x3 rotation.
        float[] o = fragment.Orientation;
        Matrix4f modelView = camera.CreateModelView(
            centre / UnitsPerMetre,
            Matrix3f.FromRows(
                new Vector3f(o[0], o[1], o[2]),
                new Vector3f(o[3], o[4], o[5]),
                new Vector3f(o[6], o[7], o[8])));
        // Fragment scale is applied to the axes after the camera transform is built.
        Matrix4f worldView = modelView.WithAxesScaled(fragment.Scale);
        foreach (MeshSubset subset in model.Geometry.Subsets)
        {
            // Subsets with no indices are not submitted; the rest draw opaque with no second
            // texture.
            if (subset.IndexCount != 0)
            {
                _device.DrawMesh(model.Mesh, subset.IndexOffset, subset.IndexCount, in worldView, model.Texture, TextureHandle.None, BlendMode.Opaque);
            }
        }
    }

    private bool EnsureSprites()
    {
        // The && chain stops at the first sprite without a valid texture.
        return _particles.Sprite("concrete1.spr").Texture.IsValid &&
               _particles.Sprite("blood1.spr").Texture.IsValid &&
               _particles.Sprite("blood2.spr").Texture.IsValid;
    }

    private void ReleaseFragmentModels()
    {
        foreach (FragmentModel model in _fragmentModels.Values)
        {
            if (model.Mesh.IsValid)
            {
                _device.DestroyMesh(model.Mesh);
            }

            if (model.Texture.IsValid)
            {
                _device.DestroyTexture(model.Texture);
            }
        }

        _fragmentModels.Clear();
    }

    void IImpactEffectPresenter.Draw(ImpactEffectRuntime effects, in Camera3D camera, in Matrix4f projection, float blend)
        => Draw(effects, camera, projection, blend);

    private sealed class FragmentModel
    {
        public FragmentModel(MeshGeometry geometry, TextureHandle texture)
        {
            Geometry = geometry;
            Texture = texture;
            // Stays None until DrawFragments first uploads the geometry.
            Mesh = MeshHandle.None;
        }

        public MeshGeometry Geometry { get; }

        public TextureHandle Texture { get; }

        public MeshHandle Mesh { get; set; }
    }
}
