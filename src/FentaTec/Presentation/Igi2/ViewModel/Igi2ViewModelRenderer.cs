using System.Runtime.InteropServices;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Core.Threading;
using FentaTec.Engine.Resources;
using FentaTec.Formats.Animation;
using FentaTec.Formats.World;
using FentaTec.Game.Igi2.Animation;
using FentaTec.Game.Player;
using FentaTec.Game.World;
using FentaTec.Game.World.Particles;
using FentaTec.Presentation.Rendering;
using FentaTec.Rendering;

namespace FentaTec.Presentation.Igi2.ViewModel;

/// <summary>
/// Draws I.G.I. 2's own models: the first-person arms and what they hold, and the models a level
/// places in the world — pickups, thrown grenades and missiles, stand-in bodies, casings and
/// explosion fragments. Each is looked up by name in the level's packs, drawn one subset per
/// material and, when it carries a pose, skinned by it first. The renderer also draws the muzzle
/// flashes of the weapons it drew last, the level's explosions and particles, and the binocular
/// outlines of marked actors.
/// </summary>
/// <remarks>
/// Models are authored 4096 units to the metre and are placed in metres around the camera.
/// A model no pack holds is logged once and then skipped.
/// </remarks>
public sealed class Igi2ViewModelRenderer : ITitleViewModelPresenter, ITitleWorldModelPresenter, IDisposable
{
    /// <summary>The log category.</summary>
    public const string LogCategory = "igi2.models";

    private const float UnitsPerMetre = 4096f;

    private readonly IGraphicsDevice _device;
    private readonly ResourceRegistry _resources;
    private readonly IFentaTecLogger _logger;
    private readonly IWorkScheduler? _images;
    private readonly Dictionary<string, Model?> _models = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, TextureHandle> _decodedTextures = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _flashTextures = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<Flash> _worldFlashes = [];
    private readonly List<Flash> _viewFlashes = [];
    private readonly List<MeshDrawRange> _ranges = [];
    private readonly TexTextureCache _textures;
    private readonly TexTextureCache _flashTextureCache;
    private IReadOnlyList<LoadedPack> _packs = [];
    private TextureDecodeCache? _decoded;
    private Particle2DRenderer? _particles;
    private RetailExplosionEffects? _explosions;
    private TextureHandle[] _fireballFrames = [];
    private bool _disposed;

    /// <summary>
    /// A renderer over <paramref name="device"/> that reads textures from
    /// <paramref name="resources"/>. When <paramref name="images"/> is given, the textures of the
    /// packs handed to <see cref="Load(IReadOnlyList{LoadedPack})"/> are decoded ahead on it;
    /// without it each texture is decoded when first drawn.
    /// </summary>
    public Igi2ViewModelRenderer(
        IGraphicsDevice device,
        ResourceRegistry resources,
        IFentaTecLogger logger,
        IWorkScheduler? images = null)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(resources);
        _device = device;
        _resources = resources;
        _logger = logger ?? NullLogger.Instance;
        _images = images;
        _textures = new TexTextureCache(device, resources, _logger, LogCategory, TextureAddressMode.Repeat);
        // Flash textures are named by their full resource names.
        _flashTextureCache = new TexTextureCache(device, resources, _logger, LogCategory, TextureAddressMode.Clamp,
            static name => [name]);
    }

    /// <inheritdoc />
    public ObjectShading? Shading { get; set; }

    /// <summary>How many models were drawn by the last <see cref="DrawWorld"/>.</summary>
    public int DrawnModels { get; private set; }

    /// <summary>
    /// Takes the packs the models are looked up in, first pack first. Models resolved against
    /// earlier packs are dropped. True when there is at least one pack.
    /// </summary>
    public bool Load(IReadOnlyList<LoadedPack> packs)
    {
        ArgumentNullException.ThrowIfNull(packs);
        ObjectDisposedException.ThrowIf(_disposed, this);
        ReleaseModels();
        _packs = packs.ToArray();
        if (_images is not null && _packs.Count > 0)
        {
            _decoded = TextureDecodeCache.StartFor(_resources, TextureDecodeCache.AlphaTestCutoff, _images,
                only: TexturesOf(_packs));
        }

        LoadFireball();
        _logger.Information(LogCategory, $"Models: {_packs.Count} pack(s).");
        return _packs.Count > 0;
    }

    /// <summary>Takes the mission's packs in load order (see <see cref="Load(IReadOnlyList{LoadedPack})"/>).</summary>
    public bool Load(LoadedMission mission)
    {
        ArgumentNullException.ThrowIfNull(mission);
        return Load(mission.PacksInLoadOrder);
    }

    /// <summary>
    /// Draws the first-person parts in the view's own frame, each part placed by the view's origin
    /// and orientation; the muzzle flashes they carry are drawn with the world's.
    /// </summary>
    public void Draw(TitleFirstPersonView view, in Camera3D camera, in Matrix4f projection)
    {
        ArgumentNullException.ThrowIfNull(view);
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The flashes of the last view are replaced by this one's.
        _viewFlashes.Clear();
        Begin(in projection);
        var uses = new Dictionary<Model, int>();
        var origin = view.Origin / UnitsPerMetre;
        try
        {
            foreach (var part in view.Parts)
            {
                if (Resolve(part.Model) is not { } model)
                {
                    continue;
                }

                // A part's place is in the view's own frame, rows as axes.
                var offset = view.Orientation.Transform(part.Position) * (1f / UnitsPerMetre);
                var position = origin + new Vector3d(offset.X, offset.Y, offset.Z);
                var orientation = part.Orientation * view.Orientation;
                DrawModel(model, position, orientation, part.Pose, null, part.MuzzleFlashes, _viewFlashes, in camera, uses);
            }
        }
        finally
        {
            End();
        }
    }

    /// <inheritdoc />
    public void DrawWorld(IReadOnlyList<TitleWorldModel> models, in Camera3D camera, in Matrix4f projection,
        float blend = 1f)
    {
        ArgumentNullException.ThrowIfNull(models);
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The flashes of the last frame's world are replaced by this frame's.
        _worldFlashes.Clear();
        Begin(in projection);
        var uses = new Dictionary<Model, int>();
        var drawn = 0;
        try
        {
            foreach (var placed in models)
            {
                if (Resolve(placed.Model) is not { } model)
                {
                    continue;
                }

                DrawModel(model, placed.Position / UnitsPerMetre, Scaled(placed.Orientation, placed.Scale),
                    placed.Pose, placed.MorphWeights, placed.MuzzleFlashes, _worldFlashes, in camera, uses);
                drawn++;
            }
        }
        finally
        {
            End();
        }

        DrawnModels = drawn;
    }

    /// <inheritdoc />
    public void DrawWorldOutlines(IReadOnlyList<TitleWorldModel> models,
        IReadOnlyDictionary<object, BinocularMarkerColor> marked, in Camera3D camera, float radiusPixels,
        float blend = 1f)
    {
        ArgumentNullException.ThrowIfNull(models);
        ArgumentNullException.ThrowIfNull(marked);
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (marked.Count == 0)
        {
            return;
        }

        var uses = new Dictionary<Model, int>();
        foreach (var placed in models)
        {
            // Only a model tied to a live object can be marked.
            if (placed.Instance is not { } instance || !marked.TryGetValue(instance, out var marker)
                || Resolve(placed.Model) is not { } model)
            {
                continue;
            }

            var mesh = PosedMesh(model, placed.Pose, placed.MorphWeights, uses);
            _ranges.Clear();
            foreach (var subset in model.Geometry.Subsets)
            {
                if (subset.IndexCount > 0)
                {
                    _ranges.Add(new MeshDrawRange(subset.IndexOffset, subset.IndexCount));
                }
            }

            if (_ranges.Count == 0 || !mesh.IsValid)
            {
                continue;
            }

            var modelView = camera.CreateModelView(placed.Position / UnitsPerMetre, Scaled(placed.Orientation, placed.Scale));
            BinocularMarking.Draw(_device, mesh, CollectionsMarshal.AsSpan(_ranges), in modelView, marker, radiusPixels);
        }
    }

    /// <summary>
    /// The muzzle flashes of the weapons drawn in the last world and the last first-person view: each weapon's subsets
    /// textured with a flash's front or side texture, drawn added on in that texture and dimmed
    /// by the flash's intensity.
    /// </summary>
    public void DrawWorldMuzzleFlashes(in Camera3D camera, in Matrix4f projection)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_worldFlashes.Count == 0 && _viewFlashes.Count == 0)
        {
            return;
        }

        _device.SetProjection(in projection);
        _device.SetCullMode(CullMode.None);
        // Flashes are tested against the scene but never hide anything behind them.
        _device.SetDepthState(DepthState.TestOnly);
        var savedAmbient = _device.ModelAmbient;
        try
        {
            foreach (var flash in _worldFlashes.Concat(_viewFlashes))
            {
                var modelView = camera.CreateModelView(flash.Position, flash.Orientation);
                foreach (var look in flash.Looks)
                {
                    if (look.Intensity <= 0f)
                    {
                        continue;
                    }

                    var intensity = Math.Min(look.Intensity, 1f);
                    _device.SetModelAmbient(new Vector3f(intensity, intensity, intensity));
                    DrawFlashSubsets(flash, look.FrontTexture, in modelView);
                    if (look.SideTexture is { Length: > 0 } side)
                    {
                        DrawFlashSubsets(flash, side, in modelView);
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

    /// <inheritdoc />
    public void DrawParticles(Particle2DModule particles, in Camera3D camera, in Matrix4f projection, float blend)
    {
        ArgumentNullException.ThrowIfNull(particles);
        ObjectDisposedException.ThrowIf(_disposed, this);
        _particles ??= new Particle2DRenderer(_device, _resources.FileSystem);
        _particles.Draw(particles.Systems, in camera, in projection, blend);
    }

    /// <inheritdoc />
    public void DrawExplosions(IExplosionScene explosions, in Camera3D camera, in Matrix4f projection, float blend)
    {
        ArgumentNullException.ThrowIfNull(explosions);
        ObjectDisposedException.ThrowIf(_disposed, this);
        _explosions?.Draw(explosions, in camera, in projection, blend);
    }

    /// <summary>Releases every mesh and texture the renderer made.</summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        ReleaseModels();
        _textures.Dispose();
        _flashTextureCache.Dispose();
        _particles?.Dispose();
        _particles = null;
    }

    /// <inheritdoc />
    void ITitleViewModelPresenter.Draw(TitleFirstPersonView view, in Camera3D camera, in Matrix4f projection)
        => Draw(view, camera, projection);

    /// <inheritdoc />
    public override string ToString() =>
        $"I.G.I. 2 models, {_models.Count(m => m.Value is not null)} resolved over {_packs.Count} pack(s)";

    private void Begin(in Matrix4f projection)
    {
        _device.SetProjection(in projection);
        // The packs' models are not all closed, so both faces are drawn.
        _device.SetCullMode(CullMode.None);
        _device.SetDepthState(DepthState.TestAndWrite);
    }

    private void End()
    {
        _device.SetVertexSun(Vector3f.Zero);
        _device.SetMaterialOverride(SurfaceMaterial.Default);
    }

    /// <summary>
    /// Draws one model's subsets at its place, lit by the shading's sun turned into the model's
    /// frame. Subsets wearing a flash texture are left to the flash pass; the model's flashes are
    /// kept for it.
    /// </summary>
    private void DrawModel(Model model, Vector3d position, Matrix3f orientation, BonePose? pose,
        float[]? morphWeights, IReadOnlyList<TitleMuzzleFlash>? flashes, List<Flash> shown, in Camera3D camera,
        Dictionary<Model, int> uses)
    {
        var mesh = PosedMesh(model, pose, morphWeights, uses);
        if (!mesh.IsValid)
        {
            return;
        }

        if (flashes is { Count: > 0 })
        {
            foreach (var flash in flashes)
            {
                _flashTextures.Add(FileNameOf(flash.FrontTexture));
                if (flash.SideTexture is { Length: > 0 } side)
                {
                    _flashTextures.Add(FileNameOf(side));
                }
            }

            shown.Add(new Flash(model, mesh, position, orientation, flashes));
        }

        // The sun's direction is turned into the model's own frame for the vertex lighting.
        _device.SetVertexSun(Shading?.Sun is { } sun ? orientation.Rotate(sun.Direction) : Vector3f.Zero);
        var modelView = camera.CreateModelView(position, orientation);
        var subsets = model.Geometry.Subsets;
        for (var i = 0; i < subsets.Length; i++)
        {
            var subset = subsets[i];
            if (subset.IndexCount == 0 || _flashTextures.Contains(model.TextureNames[i]))
            {
                continue;
            }

            _device.SetMaterialOverride(SurfaceMaterial.Default);
            _device.DrawMesh(mesh, subset.IndexOffset, subset.IndexCount, in modelView,
                Texture(model, i), TextureHandle.None, BlendOf(subset.Blend));
        }
    }

    private void DrawFlashSubsets(Flash flash, string texture, in Matrix4f modelView)
    {
        var name = FileNameOf(texture);
        var handle = _flashTextureCache.Get(texture);
        var subsets = flash.Model.Geometry.Subsets;
        for (var i = 0; i < subsets.Length; i++)
        {
            if (subsets[i].IndexCount > 0 && string.Equals(flash.Model.TextureNames[i], name, StringComparison.OrdinalIgnoreCase))
            {
                _device.DrawMesh(flash.Mesh, subsets[i].IndexOffset, subsets[i].IndexCount, in modelView,
                    handle.IsValid ? handle : Texture(flash.Model, i), TextureHandle.None, BlendMode.Additive);
            }
        }
    }

    /// <summary>
    /// The mesh a model draws from: its static mesh, or, for a skinned model with a pose, one of
    /// its animated meshes skinned by that pose. Each use within one draw takes its own animated
    /// mesh, so two bodies of one model in a frame do not share vertices.
    /// </summary>
    private MeshHandle PosedMesh(Model model, BonePose? pose, float[]? morphWeights, Dictionary<Model, int> uses)
    {
        try
        {
            if (pose is null || model.Skin is not { } skin || pose.BoneCount < skin.BoneCount)
            {
                if (!model.Mesh.IsValid)
                {
                    model.Mesh = _device.CreateMesh(model.Geometry.Vertices, model.Geometry.Indices);
                }

                return model.Mesh;
            }

            var use = uses.GetValueOrDefault(model);
            uses[model] = use + 1;
            // The skin writes the base vertices; any further vertices keep their rest place.
            model.Geometry.Vertices.CopyTo(model.Scratch, 0);
            skin.Skin(pose, 1f / UnitsPerMetre, model.Scratch, morphWeights);
            if (use == model.Animated.Count)
            {
                model.Animated.Add(_device.CreateAnimatedMesh(model.Scratch, model.Geometry.Indices));
            }
            else
            {
                _device.UpdateAnimatedMesh(model.Animated[use], model.Scratch);
            }

            return model.Animated[use];
        }
        catch (Exception exception) when (exception is ArgumentException or GraphicsDeviceException)
        {
            _logger.Warning(LogCategory, $"Model '{model.Name}' did not upload: {exception.Message}");
            return MeshHandle.None;
        }
    }

    /// <summary>The model a name places, looked up once; null when no pack holds it.</summary>
    private Model? Resolve(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return null;
        }

        if (_models.TryGetValue(name, out var cached))
        {
            return cached;
        }

        Model? model = null;
        foreach (var pack in _packs)
        {
            if (TryFind(pack, name, out var mef, out var textureOf))
            {
                var geometry = MefMeshBuilder.Build(mef, 1f / UnitsPerMetre);
                if (geometry is null)
                {
                    _logger.Warning(LogCategory, $"Model '{name}' has no geometry.");
                    break;
                }

                var names = new string[geometry.Subsets.Length];
                for (var i = 0; i < names.Length; i++)
                {
                    var subset = geometry.Subsets[i];
                    names[i] = subset.HasMaterial && textureOf(subset.MaterialSlot) is { Length: > 0 } texture
                        ? texture
                        : string.Empty;
                }

                model = new Model(name, geometry, names, Igi2BoneSkin.Create(mef));
                break;
            }
        }

        if (model is null && _packs.Count > 0)
        {
            _logger.Warning(LogCategory, $"Model '{name}' is in none of the {_packs.Count} pack(s).");
        }

        _models[name] = model;
        return model;
    }

    /// <summary>
    /// A model in one pack: by the instance that names it, its mesh from the common pack when the
    /// instance says so, or else by the mesh's own name; with the way its material slots resolve
    /// to texture names.
    /// </summary>
    private bool TryFind(LoadedPack pack, string name, out MefModel model, out Func<int, string?> textureOf)
    {
        if (pack.TryGetInstance(name, out var instance) && !instance.Model.IsNone)
        {
            MefModel? found = null;
            if (instance.Model.IsCommon)
            {
                var common = _packs[0];
                if (instance.Model.Index < common.Pack.ModelNames.Count)
                {
                    common.TryGetArchiveModel(common.Pack.ModelNames[instance.Model.Index], out found);
                }
            }
            else
            {
                pack.TryGetModel(instance, out found);
            }

            if (found is not null)
            {
                model = found;
                textureOf = slot => pack.TryGetTextureName(instance, slot, out var texture) ? texture : null;
                return true;
            }
        }

        if ((pack.TryGetModel(name, out var named) || pack.TryGetArchiveModel(name, out named)) && named is not null)
        {
            model = named;
            textureOf = slot => pack.TryGetTextureName(name, slot, out var texture) ? texture : null;
            return true;
        }

        model = null!;
        textureOf = null!;
        return false;
    }

    /// <summary>A subset's texture: decoded ahead when the renderer decodes on a scheduler, else on first use.</summary>
    private TextureHandle Texture(Model model, int subset)
    {
        var name = model.TextureNames[subset];
        if (name.Length == 0)
        {
            return TextureHandle.None;
        }

        if (_decodedTextures.TryGetValue(name, out var decoded))
        {
            return decoded;
        }

        if (_decoded is not null && _decoded.TryTake(name, out var image) && image is not null)
        {
            try
            {
                var handle = _device.CreateTexture(
                    new TextureDescription(image.Width, image.Height, image.MipLevels, TextureFilter.Linear,
                        TextureAddressMode.Repeat),
                    image.Pixels);
                _decodedTextures[name] = handle;
                return handle;
            }
            catch (Exception exception) when (exception is ArgumentException or GraphicsDeviceException)
            {
                _logger.Warning(LogCategory, $"Texture '{name}' did not upload: {exception.Message}");
                _decodedTextures[name] = TextureHandle.None;
                return TextureHandle.None;
            }
        }

        return _textures.Get(name);
    }

    /// <summary>
    /// The fireball the level's explosions burn with, when its packs hold the fireball model and
    /// its animation frames.
    /// </summary>
    private void LoadFireball()
    {
        _explosions ??= new RetailExplosionEffects(_device, _resources);
        foreach (var pack in _packs)
        {
            if (!pack.TryGetInstance(ExplosionFireBall.Model, out var instance)
                || !pack.TryGetModel(instance, out var mef) || mef is null
                || MefMeshBuilder.Build(mef) is not { } geometry
                || !pack.TryGetTextureName(instance, 0, out var firstFrame))
            {
                continue;
            }

            var frames = RetailExplosionEffects.AnimationFrames(firstFrame,
                frame => SpriteStrip.LoadTexture(_device, _resources, frame));
            if (frames.Length == 0)
            {
                continue;
            }

            ReleaseFireballFrames();
            _fireballFrames = frames;
            _explosions.UseFireBall(geometry, frames, RetailExplosionEffects.BlendOf(mef));
        }
    }

    private void ReleaseFireballFrames()
    {
        _explosions?.Release();
        foreach (var frame in _fireballFrames)
        {
            if (frame.IsValid)
            {
                _device.DestroyTexture(frame);
            }
        }

        _fireballFrames = [];
    }

    private void ReleaseModels()
    {
        foreach (var model in _models.Values)
        {
            if (model is null)
            {
                continue;
            }

            if (model.Mesh.IsValid)
            {
                _device.DestroyMesh(model.Mesh);
            }

            foreach (var mesh in model.Animated)
            {
                _device.DestroyMesh(mesh);
            }
        }

        _models.Clear();
        _worldFlashes.Clear();
        _viewFlashes.Clear();
        foreach (var handle in _decodedTextures.Values)
        {
            if (handle.IsValid)
            {
                _device.DestroyTexture(handle);
            }
        }

        _decodedTextures.Clear();
        _decoded?.ReleaseUntaken();
        _decoded = null;
        ReleaseFireballFrames();
    }

    /// <summary>Every texture name the packs' instances paint their slots with.</summary>
    private static HashSet<string> TexturesOf(IReadOnlyList<LoadedPack> packs)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pack in packs)
        {
            foreach (var instance in pack.Instances)
            {
                for (var slot = 0; slot < instance.SlotCount; slot++)
                {
                    if (pack.TryGetTextureName(instance, slot, out var name) && name.Length > 0)
                    {
                        names.Add(name);
                    }
                }
            }
        }

        return names;
    }

    private static BlendMode BlendOf(SubsetBlend blend) => blend switch
    {
        SubsetBlend.Additive => BlendMode.Additive,
        SubsetBlend.Translucent => BlendMode.AlphaBlend,
        _ => BlendMode.Opaque,
    };

    /// <summary>The orientation with every axis stretched by the model's uniform scale.</summary>
    private static Matrix3f Scaled(Matrix3f orientation, float scale) => scale == 1f
        ? orientation
        : Matrix3f.FromRows(orientation.Row1 * scale, orientation.Row2 * scale, orientation.Row3 * scale);

    /// <summary>A texture's bare file name: no archive, directory or extension.</summary>
    private static string FileNameOf(string texture)
    {
        var start = Math.Max(texture.LastIndexOf('/'), texture.LastIndexOf(':')) + 1;
        var end = texture.LastIndexOf('.');
        return end > start ? texture[start..end] : texture[start..];
    }

    /// <summary>One model as the packs give it, with the meshes it has been drawn from.</summary>
    private sealed class Model(string name, MeshGeometry geometry, string[] textureNames, Igi2BoneSkin? skin)
    {
        public string Name { get; } = name;
        public MeshGeometry Geometry { get; } = geometry;

        /// <summary>The texture name of every subset, empty for none.</summary>
        public string[] TextureNames { get; } = textureNames;

        public Igi2BoneSkin? Skin { get; } = skin;
        public MeshHandle Mesh { get; set; } = MeshHandle.None;
        public List<MeshHandle> Animated { get; } = [];

        /// <summary>The vertices a pose is skinned into before upload.</summary>
        public Vertex3D[] Scratch { get; } = new Vertex3D[geometry.Vertices.Length];
    }

    /// <summary>A weapon drawn with flashes: where it stood and the flashes it showed.</summary>
    private sealed record Flash(Model Model, MeshHandle Mesh, Vector3d Position, Matrix3f Orientation,
        IReadOnlyList<TitleMuzzleFlash> Looks);
}
