using System;
using System.Collections.Generic;
using GarnoVik.Core.Configuration;
using GarnoVik.Core.Diagnostics;
using GarnoVik.Core.Graphics;
using GarnoVik.Core.Numerics;
using GarnoVik.Engine.Resources;
using GarnoVik.Formats.World;
using GarnoVik.Game.Physics;
using GarnoVik.Game.Player;
using GarnoVik.Game.World;
using GarnoVik.Presentation.Rendering;
using GarnoVik.Rendering;

namespace GarnoVik.Presentation.Igi1.World;

/// <summary>
/// A weapon's world form: its model's object tree, flattened into parts placed relative to the gun's
/// origin. A bone attachment carries the gun; during a reload, magazine and moving parts ride on the
/// bones the reload names. The muzzle flame draws only on the tick the gun fired.
/// </summary>
internal sealed class HeldWeaponRenderer : IHeldWeaponPresenter, IDisposable
{
    private const string LogCategory = "Weapon";
    private readonly IGraphicsDevice _device;
    private readonly ResourceRegistry _resources;
    private readonly MagicObjectRegistry _magic;
    private readonly IGarnoVikLogger _logger;
    /// <summary>A gun's muzzle flame: drawn from the task stream, only when fired.</summary>
    private const string GunFlameTaskType = "TASKTYPE_GUNFLAME";

    /// <summary>The smallest change in flame strength that re-uploads the dimmed flame mesh.</summary>
    private const float FlameStrengthStep = 1f / 255f;

    /// <summary>Reloading parts, keyed by task type: each replaces the held magazine while in motion.</summary>
    private static readonly Dictionary<string, WeaponAttachSlot> SlotByTaskType = new(StringComparer.Ordinal)
    {
        ["TASKTYPE_GUNCLIP"] = WeaponAttachSlot.Magazine,
        ["TASKTYPE_CABARREL"] = WeaponAttachSlot.Magazine,
        ["TASKTYPE_GUNX2"] = WeaponAttachSlot.Magazine,
        ["TASKTYPE_GUNMOVINGPART"] = WeaponAttachSlot.MovingPart,
        ["TASKTYPE_CACLIP"] = WeaponAttachSlot.MovingPart,
    };

    /// <summary>
    /// The flame's roll steps, in degrees about Y; one is picked per shot.
    /// </summary>
    private static readonly float[] GunFlameRolls = { 0f, 4f, 7f };

    /// <summary>The flame's look in code: luminous, and lit by nothing.</summary>
    private static readonly SurfaceMaterial GunFlameMaterial = new(1f, 0f, 1f, false, true, false, false, false);

    /// <summary>
    /// The loaded model's parts, in the order the object tree is walked.
    /// </summary>
    private readonly List<Part> _parts = new();

    private string _modelName = string.Empty;
    private MaterialLibrary _materials = MaterialLibrary.Empty;
    private TexTextureCache? _textureCache;
    private Matrix3f _gunFlameRotation = Matrix3f.Identity;
    private int _lastShotSequence = -1;
    private bool _disposed;

    public HeldWeaponRenderer(
        IGraphicsDevice device,
        ResourceRegistry resources,
        MagicObjectRegistry magic,
        IGarnoVikLogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(resources);
        ArgumentNullException.ThrowIfNull(magic);

        _device = device;
        _resources = resources;
        _magic = magic;
        _logger = logger ?? NullLogger.Instance;
    }

    /// <summary>The gun model currently loaded, or empty when none is.</summary>
    public string ModelName => _modelName;

    /// <summary>Whether a gun's model is loaded to draw.</summary>
    public bool IsReady => _parts.Count > 0;

    /// <summary>
    /// Where the muzzle flame stands, in metres from the gun's origin, or <c>null</c> when the loaded
    /// model carries none.
    /// </summary>
    public Vector3f? MuzzleMetres
    {
        get
        {
            // The first flame part in walk order wins if the model carries more than one.
            foreach (Part part in _parts)
                if (part.IsGunFlame) return part.PositionMetres;

            return null;
        }
    }

    /// <summary>
    /// Builds a solid for a drop's resting gun from the model this renderer would draw, placed the way
    /// it stands on screen. Every loaded part is walked, so an attached magazine or barrel is part of the
    /// same footprint. Empty when the loaded model has no geometry.
    /// </summary>
    public DroppedGunCollider? CreatePickupCollider()
    {
        List<Vector3f> points = new();
        // Scales metre positions back to world units, the inverse of the 1/4096 the geometry was
        // built at: 0.5 m becomes 2048 units.
        const float toWorldUnits = 4096f; // 1/0.00024414

        foreach (Part part in _parts)
        {
            // The flame is left out so the resting gun's solid covers only the weapon itself.
            if (part.IsGunFlame) continue;

            foreach (Vertex3D vertex in part.Geometry.Vertices)
            {
                Matrix3f orientation = part.Orientation;
                // Each vertex turns by the transpose of the part's orientation.
                Vector3f local = orientation.Transposed().Transform(vertex.Position);
                // Part offsets are in metres, so position and vertex are summed before scaling;
                // scaling only one would misplace the part.
                points.Add((part.PositionMetres + local) * toWorldUnits);
            }
        }

        return points.Count > 0 ? new DroppedGunCollider(points) : null;
    }

    /// <summary>
    /// The surface looks the gun's subsets take, by texture name. Empty by default.
    /// </summary>
    public MaterialLibrary Materials
    {
        get => _materials;
        set => _materials = value ?? throw new ArgumentNullException(nameof(value));
    }

    /// <summary>
    /// Loads <paramref name="gunModel"/>'s geometry from the packs the mission plays, or returns without
    /// doing (and without failing) when the mission's packs do not hold it. Loading the model already
    /// loaded is a no-op; a different model replaces it.
    /// </summary>
    public bool Load(LoadedMission mission, string gunModel)
    {
        ArgumentNullException.ThrowIfNull(mission);
        ArgumentException.ThrowIfNullOrWhiteSpace(gunModel);
        ObjectDisposedException.ThrowIf(_disposed, this);

        // The match ignores case, so reloading the same name differently cased keeps the current
        // parts and reports whether they drew.
        if (string.Equals(_modelName, gunModel, StringComparison.OrdinalIgnoreCase)) return IsReady;
        // The old meshes are freed and the flame roll and shot counter reset before anything new
        // is tried, so a failed load leaves nothing loaded while ModelName still names the
        // request.
        Release();

        _modelName = gunModel;

        if (!WorldObject.TryBuild(gunModel, mission.TryGetModel, _magic, out WorldObject? tree) || tree is null)
        {
            _logger.Warning(LogCategory, $"The mission's packs do not hold the gun model '{gunModel}'.");
            return false;
        }

        // Both frames start at the root and every part starts in the primary slot until a reload
        // task type along the path names another.
        AddParts(mission, tree, PartFrame.Root, PartFrame.Root, WeaponAttachSlot.Primary);
        if (_parts.Count == 0)
        {
            _logger.Warning(LogCategory, $"Gun model '{gunModel}' has nothing to draw.");
            return false;
        }

        _logger.Information(LogCategory, $"Gun model '{gunModel}' draws as {_parts.Count} attached part(s).");
        return true;
    }

    /// <summary>
    /// Draws the gun for one frame, at <paramref name="camera"/>'s vantage. Nothing when no model is loaded.
    /// <paramref name="firedThisTick"/> is whether the gun shot on the tick the pose was worked on:
    /// the held flame draws only then, and the roll it carries then is re-drawn only when the shot is a
    /// new one — <paramref name="shotSequence"/>, a counter that can wrap, keeps the spin still while
    /// the gun still shows the same shot.
    /// </summary>
    public void Draw(
        BoneAttachment attachment,
        in Camera3D camera,
        in Matrix4f projection,
        bool firedThisTick,
        int shotSequence,
        WeaponDrawParts parts = WeaponDrawParts.All,
        BoneAttachment? magazineAttachment = null,
        BoneAttachment? movingPartAttachment = null)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_parts.Count == 0) return;

        _device.SetProjection(projection);
        _device.SetCullMode(CullMode.CounterClockwise);
        _device.SetDepthState(DepthState.TestOnly);

        // Each shot spins the flame to one of its roll angles, held until the next shot.
        if (firedThisTick && shotSequence != _lastShotSequence)
        {
            _lastShotSequence = shotSequence;
            float degrees = GunFlameRolls[Random.Shared.Next(GunFlameRolls.Length)];
            _gunFlameRotation = Matrix3f.RotationY(degrees * (MathF.PI / 180f)) * _gunFlameRotation;
        }

        float intensity = CombatEffectCVars.MuzzleFlash.Value;

        foreach (Part part in _parts)
        {
            // The flame is drawn only on the tick the gun fired — and not at all while the effect is off.
            if (part.IsGunFlame)
            {
                // Even with the flame not drawn, its stored rotation has already advanced, so the
                // next visible flash keeps the spin going.
                if (!firedThisTick || parts == WeaponDrawParts.GunBody || intensity <= 0f)
                    continue;
            }
            else if (parts == WeaponDrawParts.Flame)
            {
                continue;
            }

            // A flame uploaded at one strength is dropped and rebuilt once the setting drifts by
            // at least one colour step, so moving the slider re-dims it; smaller drifts keep the
            // old upload. Body parts never rebuild here, their mesh lives until release.
            if (part.Mesh.IsValid && part.IsGunFlame
                && MathF.Abs(part.FlameStrength - intensity) >= FlameStrengthStep)
            {
                _device.DestroyMesh(part.Mesh);
                part.Mesh = MeshHandle.None;
            }

            if (!part.Mesh.IsValid)
            {
                try
                {
                    part.Mesh = _device.CreateMesh(
                        part.IsGunFlame && intensity < 1f ? Dimmed(part.Geometry.Vertices, intensity) : part.Geometry.Vertices,
                        part.Geometry.Indices);
                    // Recorded even for body parts, where it is never read, so the flame check
                    // above always compares against the strength actually uploaded.
                    part.FlameStrength = intensity;
                }
                catch (Exception e) when (e is ArgumentException or GraphicsDeviceException)
                {
                    _logger.Warning(LogCategory, $"Gun part '{part.Name}' did not upload: {e.Message}");
                    continue;
                }
            }

            // A part whose slot the current reload swaps out is carried on the bone the swap names, not
            // on the gun's own hand attachment.
            BoneAttachment partAttachment = attachment;
            Vector3f partPosition = part.PositionMetres;
            Matrix3f drawOrientation = part.Orientation;
            BoneAttachment? slotAttachment = part.Slot switch
            {
                WeaponAttachSlot.Magazine => magazineAttachment,
                WeaponAttachSlot.MovingPart => movingPartAttachment,
                _ => null,
            };

            // Only parts carrying a reload slot and given a bone this frame leave the hand; a slot
            // with no bone passed falls back to the hand attachment and the part's place within
            // the whole gun.
            if (slotAttachment is { } sa)
            {
                partAttachment = sa;
                partPosition = part.AnchoredPositionMetres;
                drawOrientation = part.AnchoredOrientation;
            }

            // Attachment positions are in world units; dividing by 4096 brings them to the metres
            // the part offsets use, so 8192 units is 2 m.
            Vector3d origin = new(
                partAttachment.Position.X / 4096d,
                partAttachment.Position.Y / 4096d,
                partAttachment.Position.Z / 4096d);

            // The part's offset turns with the attachment; its orientation composes after the
            // attachment's rotation.
            Vector3f offsetWorld = partAttachment.Rotation.Transposed().Transform(partPosition);
            Vector3d modelOrigin = new(origin.X + offsetWorld.X, origin.Y + offsetWorld.Y, origin.Z + offsetWorld.Z);
            if (part.IsGunFlame)
                drawOrientation = _gunFlameRotation * drawOrientation;

            Matrix3f orientation = partAttachment.Rotation * drawOrientation;
            Matrix4f modelView = camera.CreateModelView(modelOrigin, orientation);

            // The sun, turned into the part's frame. The flame is self-lit, so it's drawn without.
            _device.SetVertexSun(Sun is { } sun && !part.IsGunFlame
                ? orientation.Transform(sun.Direction)
                : Vector3f.Zero);

            // The additive flame neither tests nor writes depth so it always shows over the barrel
            // it sits in; the state is restored to test-only after the loop.
            _device.SetDepthState(part.IsGunFlame ? DepthState.NeitherTestNorWrite : DepthState.TestOnly);

            foreach (MeshSubset subset in part.Geometry.Subsets)
            {
                // Empty subsets are skipped so no zero-length draw reaches the device.
                if (subset.IndexCount == 0) continue;
                TextureHandle texture = TextureHandle.None;
                SurfaceMaterial surface = part.IsGunFlame ? GunFlameMaterial : _materials.Default;
                if (subset.HasMaterial && part.Pack.TryGetTextureName(part.Instance, subset.MaterialSlot, out string? name))
                {
                    texture = Textures.Get(name);
                    // The flame keeps its own self-lit material even when its subset names a
                    // texture; only the texture is taken.
                    if (!part.IsGunFlame) surface = _materials.For(name);
                }

                _device.SetMaterialOverride(surface);
                _device.DrawMesh(part.Mesh, subset.IndexOffset, subset.IndexCount, modelView, texture, details: TextureHandle.None,
                    blend: part.IsGunFlame ? BlendMode.Add : BlendMode.Opaque);
            }
        }

        _device.SetDepthState(DepthState.TestOnly);
        _device.SetMaterialOverride(SurfaceMaterial.Default);
        _device.SetVertexSun(Vector3f.Zero);
    }

    /// <summary>The world's directional light for the attached model's vertex shading.</summary>
    public FixedFunctionSun? Sun { get; set; }

    /// <summary>Releases the device mesh of each part and the textures of the current model.</summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Release();
        // The texture cache is cleared only here, not on each model change, so textures outlive a
        // reload of another gun.
        _textureCache?.Clear();
    }

    // A child's place and orientation follow from the frame its parent built.
    private readonly record struct PartFrame(Vector3f Position, Matrix3f Draw, Matrix3f Task)
    {
        public static PartFrame Root { get; } = new(Vector3f.Zero, Matrix3f.Identity, Matrix3f.Identity);

        /// <summary>The part's place, world units, from the gun's origin.</summary>
        public Vector3f Position { get; init; } = Position;

        /// <summary>The orientation composed from each child's own orientation.</summary>
        public Matrix3f Draw { get; init; } = Draw;

        /// <summary>The orientation composed from the transpose of each child's orientation.</summary>
        public Matrix3f Task { get; init; } = Task;

        /// <summary>The part's place in metres, from the gun's origin.</summary>
        public Vector3f PositionMetres => Position / 4096f;

        /// <summary>The frame of a child placed relative to the model this frame lays out.</summary>
        public PartFrame Descend(WorldObject child) => new(
            Position + Draw.Transposed().Transform(child.Position),
            Draw * child.Orientation,
            Task * child.Orientation.Transposed());
    }

    /// <summary>One attached part, copied into a mesh of its own.</summary>
    private sealed class Part(
        string name,
        MeshGeometry geometry,
        LoadedPack pack,
        MtpInstance instance,
        Vector3f positionMetres,
        Matrix3f orientation,
        Vector3f anchoredPositionMetres,
        Matrix3f anchoredOrientation,
        bool isGunFlame,
        WeaponAttachSlot slot)
    {
        /// <summary>The gun object's name, for the log.</summary>
        public string Name { get; } = name;

        public MeshGeometry Geometry { get; } = geometry;

        public LoadedPack Pack { get; } = pack;

        public MtpInstance Instance { get; } = instance;

        /// <summary>The part's place, in metres, from the gun's origin.</summary>
        public Vector3f PositionMetres { get; } = positionMetres;

        /// <summary>The part's orientation within the gun.</summary>
        public Matrix3f Orientation { get; } = orientation;

        /// <summary>The place a reload anchors this part at, in metres — from the part's own task.</summary>
        public Vector3f AnchoredPositionMetres { get; } = anchoredPositionMetres;

        /// <summary>The orientation a reload anchors this part at — from the part's own task.</summary>
        public Matrix3f AnchoredOrientation { get; } = anchoredOrientation;

        /// <summary>Whether the part is the gun's <c>GUNFLAME</c>, drawn when fired rather than resting.</summary>
        public bool IsGunFlame { get; } = isGunFlame;

        /// <summary>The swap slot the part's task names, or <see cref="WeaponAttachSlot.Primary"/>.</summary>
        public WeaponAttachSlot Slot { get; } = slot;

        /// <summary>Its mesh on the device; absent until the first frame uploads it.</summary>
        public MeshHandle Mesh { get; set; } = MeshHandle.None;

        /// <summary>The brightness scale the uploaded mesh was dimmed to, once a flame part has one.</summary>
        public float FlameStrength { get; set; } = 1f;
    }

    /// <summary><paramref name="vertices"/>' colours scaled by <paramref name="factor"/>, in a new copy.</summary>
    private static Vertex3D[] Dimmed(Vertex3D[] vertices, float factor)
    {
        // Scaling with a factor at or below zero clamps to black; alpha is left as it was so
        // coverage does not change.
        static byte Scale(byte value, float f) => (byte)Math.Clamp((int)(value * f), 0, 255);

        Vertex3D[] dimmed = new Vertex3D[vertices.Length];
        for (int i = 0; i < vertices.Length; i++)
        {
            Vertex3D vertex = vertices[i];
            Bgra32 colour = vertex.Colour;
            dimmed[i] = new Vertex3D(
                vertex.Position, vertex.Normal, vertex.DiffuseU, vertex.DiffuseV,
                vertex.LightmapU, vertex.LightmapV,
                new Bgra32(Scale(colour.B, factor), Scale(colour.G, factor), Scale(colour.R, factor), colour.A));
        }

        return dimmed;
    }

    /// <summary>
    /// Adds a part for each object of the weapon's model that has geometry, at the place its parent's
    /// frame gives it, and walks its children in that frame.
    /// </summary>
    private void AddParts(LoadedMission mission, WorldObject node, PartFrame model, PartFrame anchored, WeaponAttachSlot slot)
    {
        // An object whose task type names a weapon part carries its own place and slot.
        if (SlotOf(node.Name) is { } named)
        {
            slot = named;
            anchored = PartFrame.Root;
        }

        bool isGunFlame = string.Equals(TaskTypeOf(node.Name), GunFlameTaskType, StringComparison.Ordinal);

        if (FindInstance(mission, node.Name) is (var pack, var instance))
        {
            // The metres-scale geometry is the model's highest-detail build, like every other mesh draw.
            MeshGeometry? geometry = MefMeshBuilder.Build(node.Models.Highest, 1f / 4096f);

            if (geometry is not null)
                _parts.Add(new Part(node.Name, geometry, pack, instance, model.PositionMetres, model.Task, anchored.PositionMetres, anchored.Task, isGunFlame, slot));
        }

        foreach (WorldObject child in node.Children)
            AddParts(mission, child, model.Descend(child), anchored.Descend(child), slot);
    }

    private string TaskTypeOf(string modelName) => _magic.TryGet(modelName, out var definition) ? _magic.TaskTypeName(definition.TaskType) : string.Empty;

    private WeaponAttachSlot? SlotOf(string modelName) => SlotByTaskType.TryGetValue(TaskTypeOf(modelName), out WeaponAttachSlot slot) ? slot : null;

    /// <summary>The level pack first, then the common pack.</summary>
    private static (LoadedPack pack, MtpInstance instance)? FindInstance(LoadedMission mission, string modelName)
    {
        // The level pack wins: a model named in both packs is always taken from the level pack.
        foreach (LoadedPack pack in new[] { mission.LevelPack, mission.CommonPack })
        {
            foreach (MtpInstance instance in pack.Instances)
                if (pack.TryGetModel(instance, out _) && string.Equals(instance.Name, modelName, StringComparison.OrdinalIgnoreCase))
                    return (pack, instance);
        }

        return null;
    }

    /// <summary>Destroys each part's device mesh and forgets the loaded model.</summary>
    private void Release()
    {
        foreach (Part part in _parts)
            if (part.Mesh.IsValid) _device.DestroyMesh(part.Mesh);

        _parts.Clear();
        _modelName = string.Empty;
        // The flame roll restarts at identity with each model so a new gun's first flash is not
        // carried over from the last.
        _gunFlameRotation = Matrix3f.Identity;
        // Minus one forces the next fired shot to count as new, assuming the counter does not hold
        // that value.
        _lastShotSequence = -1;
    }

    private TexTextureCache Textures => _textureCache ??= new TexTextureCache(_device, _resources, _logger, LogCategory);

    void IHeldWeaponPresenter.Draw(
        BoneAttachment attachment, in Camera3D camera, in Matrix4f projection, bool firedThisTick, int shotSequence,
        WeaponDrawParts parts,
        BoneAttachment? magazineAttachment,
        BoneAttachment? movingPartAttachment)
        => Draw(attachment, camera, projection, firedThisTick, shotSequence, parts, magazineAttachment, movingPartAttachment);
}
