using System;
using System.Collections.Generic;
using FentaTec.Core.Configuration;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Resources;
using FentaTec.Formats.World;
using FentaTec.Game.Physics;
using FentaTec.Game.Player;
using FentaTec.Game.World;
using FentaTec.Presentation.Rendering;
using FentaTec.Rendering;

namespace FentaTec.Presentation.Igi1.World;

/// <summary>
///     Draws the local player's held weapon as a child of its hand bone, on the per-tick
///     bone pose (<c>BoneAttachment</c>) of the character frame's animation.
/// </summary>
/// <remarks>
///     Each part's position comes from the hand bone: one part, one mesh, drawn under that
///     bone's frame composed with the part's own orientation. Sub-parts whose task type
///     moves on its own (magazine, moving part) can draw on their own bones. Task types are
///     resolved through the level's magic table.
/// </remarks>
internal sealed class HeldWeaponRenderer : IHeldWeaponPresenter, IDisposable
{
  /// <summary>
  /// The task types whose parts attach to a movable slot of their own.
  /// </summary>
  private static readonly Dictionary<string, WeaponAttachSlot> SlotByTaskType =
    new(StringComparer.Ordinal)
    {
      ["TASKTYPE_GUNCLIP"] = WeaponAttachSlot.Magazine,
      ["TASKTYPE_CABARREL"] = WeaponAttachSlot.Magazine,
      ["TASKTYPE_GUNX2"] = WeaponAttachSlot.Magazine,
      ["TASKTYPE_GUNMOVINGPART"] = WeaponAttachSlot.MovingPart,
      ["TASKTYPE_CACLIP"] = WeaponAttachSlot.MovingPart,
    };

  /// <summary>
  /// The roll steps, in degrees, one of which the flame turns by on each new shot.
  /// </summary>
  private static readonly float[] GunFlameRolls = [0f, 4f, 7f];
  private const string LogCategory = "Weapon";
  private const string GunFlameTaskType = "TASKTYPE_GUNFLAME";

  /// <summary>
  /// How much the flame strength may change before the flame mesh is re-uploaded.
  /// </summary>
  private const float FlameStrengthStep = 1f / 255f;

  /// <summary>
  /// The muzzle flame's surface: self-lit, without specular and without depth writes.
  /// </summary>
  private static readonly SurfaceMaterial GunFlameMaterial = new(
    Roughness: 1f,
    Metallic: 0f,
    Emissive: 1f,
    CastsOcclusion: false);
  private readonly IGraphicsDevice _device;
  private readonly ResourceRegistry _resources;
  private readonly MagicObjectRegistry _magic;
  private readonly IFentaTecLogger _logger;
  private readonly List<Part> _parts = [];
  private TexTextureCache? _textureCache;
  private string _modelName = string.Empty;
  private MaterialLibrary _materials = MaterialLibrary.Empty;

  private Matrix3f _gunFlameRotation = Matrix3f.Identity;

  // The shot sequence the current roll was derived at, so the roll turns over on a new
  // shot and holds between shots.
  private int _lastShotSequence = -1;

  private bool _disposed;

  public HeldWeaponRenderer(
    IGraphicsDevice device,
    ResourceRegistry resources,
    MagicObjectRegistry magic,
    IFentaTecLogger? logger = null)
  {
    ArgumentNullException.ThrowIfNull(device);
    ArgumentNullException.ThrowIfNull(resources);
    ArgumentNullException.ThrowIfNull(magic);

    _device = device;
    _resources = resources;
    _magic = magic;
    _logger = logger ?? NullLogger.Instance;
  }

  public string ModelName => _modelName;

  public bool IsReady => _parts.Count > 0;

  /// <summary>
  /// The gun model's muzzle-flame attach point, for where a spawned round begins; null
  /// when the loaded model has no flame part or before a model loads.
  /// </summary>
  public Vector3f? MuzzleMetres
  {
    get
    {
      // The first flame part in load order wins, and its position is in the gun's model frame, not
      // on the bone.
      foreach (var part in _parts)
        if (part.IsGunFlame)
          return part.PositionMetres;
      return null;
    }
  }

  /// <summary>
  /// The dropped gun the player's build leaves behind: the held parts' vertices in model
  /// space, scaled to world units, so the landed weapon rests among the bodies instead of
  /// hanging at its balance point. Null before a gun loads or when nothing of it draws.
  /// </summary>
  public DroppedGunCollider? CreatePickupCollider()
  {
    var points = new List<Vector3f>();
    // The parts are kept in metres, so each vertex is scaled back up by 4096: a vertex 0.25 m from
    // the root lands 1024 world units out, matching the scale the world draws at.
    const float worldUnitsPerMetre = 4096f;
    foreach (var part in _parts)
    {
      // The flame is left out of the collider, so it never adds to the dropped gun's shape.
      if (part.IsGunFlame)
        continue;
      // The orientation is stored world-to-local, so the point goes back out through its
      // transpose and then through the part's own position.
      foreach (var vertex in part.Geometry.Vertices)
        points.Add((part.PositionMetres + part.Orientation.Transposed()
          .Transform(vertex.Position)) * worldUnitsPerMetre);
    }

    // When no vertex is collected, there is no collider at all rather than an empty one.
    return points.Count == 0 ? null : new DroppedGunCollider(points);
  }

  /// <summary>
  /// The gun's draw look, re-applied to every held part on the next draw.
  /// </summary>
  public MaterialLibrary Materials
  {
    get => _materials;
    set => _materials = value ?? throw new ArgumentNullException(nameof(value));
  }

  /// <summary>
  /// Loads the gun model's parts; their meshes are created on the first draw.
  /// </summary>
  /// <returns>
  /// True when the model is ready to draw; false when the mission's packs do not hold
  /// it or it has nothing to draw. A new model releases the previous one's meshes.
  /// </returns>
  public bool Load(LoadedMission mission, string gunModel)
  {
    ArgumentNullException.ThrowIfNull(mission);
    ArgumentException.ThrowIfNullOrWhiteSpace(gunModel);
    ObjectDisposedException.ThrowIf(_disposed, this);

    // Loading the same model again, with any letter case, keeps the current parts and meshes and
    // reports whether they are ready.
    if (string.Equals(_modelName, gunModel, StringComparison.OrdinalIgnoreCase))
      return IsReady;

    // The previous model's meshes are destroyed and the flame roll and shot sequence are reset
    // before the new model builds, so a failed load leaves nothing to draw.
    Release();
    _modelName = gunModel;

    // The model resolves through the mission's packs and the magic table.
    if (!WorldObject.TryBuild(gunModel, mission.TryGetModel, _magic, out var model) ||
        model == null)
    {
      _logger.Warning(LogCategory,
        $"The mission's packs do not hold the gun model '{gunModel}'.");
      return false;
    }

    AddParts(mission, model, PartFrame.Root, PartFrame.Root, WeaponAttachSlot.Primary);
    if (_parts.Count == 0)
    {
      _logger.Warning(LogCategory, $"Gun model '{gunModel}' has nothing to draw.");
      return false;
    }

    _logger.Information(LogCategory,
      $"Gun model '{gunModel}' draws as {_parts.Count} attached part(s).");
    return true;
  }

  /// <summary>
  /// Draws the held parts this tick, each on its own attach bone's current pose. The
  /// movable slots attach to their own part's bone and fall
  /// back to the gun's bone; <paramref name="parts"/> omits the flame or the gun parts.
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

    if (_parts.Count == 0)
      return;

    _device.SetProjection(projection);

    // The held weapon draws without culling and tests depth at less-or-equal.
    _device.SetCullMode(CullMode.None);
    _device.SetDepthState(DepthState.TestAndWrite);

    // The roll turns over once per new shot and holds between shots, so the flame
    // tumbles per round.
    if (firedThisTick && shotSequence != _lastShotSequence)
    {
      // Recording the sequence here keeps a tick that reports the same shot twice from adding a
      // second roll.
      _lastShotSequence = shotSequence;
      // The new step is multiplied onto the previous rotation, so the roll builds up shot after
      // shot instead of jumping between three fixed angles; a 0° step leaves the flame as it was.
      _gunFlameRotation = Matrix3f.RotationY(
        GunFlameRolls[Random.Shared.Next(GunFlameRolls.Length)] * (MathF.PI / 180f)) *
        _gunFlameRotation;
    }

    // The configured muzzle-flash strength; zero hides the flame.
    var flameStrength = CombatEffectCVars.MuzzleFlash.Value;

    foreach (var part in _parts)
    {
      if (part.IsGunFlame)
      {
        // The flame draws only on the tick a shot is fired, and a strength of zero or below hides
        // it without touching its mesh.
        if (!firedThisTick || parts == WeaponDrawParts.BodyOnly || flameStrength <= 0f)
          continue;
      }
      else if (parts == WeaponDrawParts.FlameOnly)
        continue;

      // A flame mesh uploaded at another strength is re-uploaded with the current one.
      if (part.Mesh.IsValid && part.IsGunFlame &&
          MathF.Abs(part.FlameStrength - flameStrength) >= FlameStrengthStep)
      {
        _device.DestroyMesh(part.Mesh);
        part.Mesh = MeshHandle.None;
      }

      if (!part.Mesh.IsValid)
      {
        try
        {
          // Below full strength the flame uploads a darkened copy of its vertices; at 1 or above
          // it uses the model's own colours, so the stored geometry is never changed.
          part.Mesh = _device.CreateMesh(part.IsGunFlame && flameStrength < 1f
            ? Dimmed(part.Geometry.Vertices, flameStrength) : part.Geometry.Vertices, part.Geometry.Indices);
          // The strength is recorded only after a successful upload, so a failed upload is tried
          // again on the next draw.
          part.FlameStrength = flameStrength;
        }
        catch (Exception ex) when (ex is ArgumentException or GraphicsDeviceException)
        {
          _logger.Warning(LogCategory,
            $"Gun part '{part.Name}' did not upload: {ex.Message}");
          // A part that fails to upload is skipped for this draw only; its mesh stays invalid, so
          // the upload is tried again next tick.
          continue;
        }
      }

      // A movable part draws on its slot's bone, with its anchored frame, when one is
      // given; any other part keeps the gun's pose.
      var boneAttachment = attachment;
      var position = part.PositionMetres;
      var orientation = part.Orientation;
      // A slot bone replaces the gun's bone only when the caller passes one; otherwise a magazine
      // or moving part keeps its gun-frame position and orientation.
      if (part.Slot switch
      {
        WeaponAttachSlot.Magazine => magazineAttachment,
        WeaponAttachSlot.MovingPart => movingPartAttachment,
        _ => null,
      } is { } slotAttachment)
      {
        boneAttachment = slotAttachment;
        position = part.AnchoredPositionMetres;
        orientation = part.AnchoredOrientation;
      }

      // Children move with their parent bone: the bone's own position and rotation are the
      // model→world transform of the frame the children sit in, and a child's matrix is
      // stored world→local, so it goes out through its transpose.
      var bonePosition = boneAttachment.Position;
      // Bone positions are in world units, 4096 to the metre; a bone at X = 8192 sits 2 metres
      // out, and the part's offset in metres is then added in that same scale.
      var framePosition = new Vector3d(bonePosition.X / 4096d,
        bonePosition.Y / 4096d, bonePosition.Z / 4096d);
      // The part's offset is in the bone's frame, while the bone rotation maps world to local, so
      // the offset leaves through the transpose to land in world space.
      var childDirection = boneAttachment.Rotation.Transposed().Transform(position);
      var translation = new Vector3d(
        framePosition.X + childDirection.X,
        framePosition.Y + childDirection.Y,
        framePosition.Z + childDirection.Z);

      // The muzzle flame carries the current roll, applied in the gun's own frame so it
      // tumbles with the gun.
      if (part.IsGunFlame)
        orientation = _gunFlameRotation * orientation;

      // The part's orientation is applied in the bone's frame, then the bone rotation takes it out
      // to the world.
      var rotation = boneAttachment.Rotation * orientation;
      var modelView = camera.CreateModelView(translation, rotation);

      // The sun is in the model's own frame, taken from the part's bone orientation.
      // The muzzle flame is self-lit: no sun.
      _device.SetVertexSun(Sun.HasValue && !part.IsGunFlame
        ? rotation.Transform(Sun.Value.Direction)
        : Vector3f.Zero);

      // The muzzle flame draws only where it is strictly nearer than the buffer's depth.
      _device.SetDepthState(part.IsGunFlame ? DepthState.TestAndWrite : DepthState.TestAndWrite);
      var (textures, materials) = Resolve(part);
      for (var i = 0; i < part.Geometry.Subsets.Length; i++)
      {
        var subset = part.Geometry.Subsets[i];
        // Subsets with no indices are skipped, so the device is never asked to draw an empty
        // range.
        if (subset.IndexCount == 0)
          continue;

        var texture = textures[i];
        _device.SetMaterialOverride(materials[i]);

        // The flame adds onto what lies behind it.
        _device.DrawMesh(part.Mesh, subset.IndexOffset, subset.IndexCount, modelView, texture,
          TextureHandle.None, part.IsGunFlame ? BlendMode.Additive : BlendMode.Opaque);
      }
    }

    // Puts back the depth test set before the loop, because the last part may have left it at
    // strict less for the flame.
    _device.SetDepthState(DepthState.TestAndWrite);

    // Reset the per-draw material and sun so later draws this frame start from the defaults.
    _device.SetMaterialOverride(SurfaceMaterial.Default);
    _device.SetVertexSun(Vector3f.Zero);
  }

  private TexTextureCache Textures =>
    _textureCache ??= new TexTextureCache(_device, _resources, _logger, LogCategory,
      TextureAddressMode.Repeat, null);

  private (TextureHandle[] Textures, SurfaceMaterial[] Materials) Resolve(Part part)
  {
    var cache = Textures;
    // The cached arrays are reused only while the texture cache, the material library object and
    // the cache generation all match; a change to any one of them resolves the part again.
    if (part.SubsetTextures is { } cachedTextures &&
        part.SubsetMaterials is { } cachedMaterials &&
        ReferenceEquals(part.ResolvedFrom, cache) &&
        ReferenceEquals(part.ResolvedMaterials, _materials) &&
        part.ResolvedGeneration == cache.Generation)
      return (cachedTextures, cachedMaterials);

    var count = part.Geometry.Subsets.Length;
    var textures = new TextureHandle[count];
    var materials = new SurfaceMaterial[count];
    for (var i = 0; i < count; i++)
    {
      var subset = part.Geometry.Subsets[i];
      textures[i] = TextureHandle.None;

      // Each subset starts untextured with the default look; the flame always keeps its own
      // self-lit material, even when it has a texture.
      materials[i] = part.IsGunFlame ? GunFlameMaterial : _materials.Default;
      if (!subset.HasMaterial ||
          !part.Pack.TryGetTextureName(part.Instance, subset.MaterialSlot, out var textureName)) continue;

      textures[i] = cache.Get(textureName);
      if (!part.IsGunFlame)
        materials[i] = _materials.For(textureName);
    }

    part.SubsetTextures = textures;
    part.SubsetMaterials = materials;
    part.ResolvedFrom = cache;
    part.ResolvedMaterials = _materials;
    part.ResolvedGeneration = cache.Generation;
    return (textures, materials);
  }

  /// <summary>
  /// The sun the held parts are lit by; none leaves them unlit by it.
  /// </summary>
  public FixedFunctionSun? Sun
  {
    get;
    set;
  }

  public void Dispose()
  {
    if (_disposed)
      return;
    _disposed = true;
    Release();
    // The texture cache is cleared after the meshes are released; it is created lazily, so it may
    // never have existed.
    _textureCache?.Clear();
  }

  private void AddParts(
    LoadedMission mission,
    WorldObject node,
    PartFrame model,
    PartFrame anchored,
    WeaponAttachSlot slot)
  {
    // A node whose task type moves on its own starts a new slot, anchored afresh at that
    // node; its children inherit the slot.
    if (SlotOf(node.Name) is { } nodeSlot)
    {
      slot = nodeSlot;
      // Only the anchored frame restarts; the model frame keeps descending, so the same part can
      // still draw in the gun's own pose.
      anchored = PartFrame.Root;
    }

    var isFlame = string.Equals(TaskTypeOf(node.Name), GunFlameTaskType, StringComparison.Ordinal);
    // Nodes with no instance in the mission's packs, or with no mesh geometry, add no part, but
    // their children are still visited.
    if (FindInstance(mission, node.Name) is var (pack, instance))
    {
      // The 1/4096 scale turns the model's world units into metres, the same scale as the part
      // positions, so the mesh and its offset combine without another conversion.
      var geometry = MefMeshBuilder.Build(node.Models.Highest, 1f / 4096f);
      if (geometry != null)
        _parts.Add(new Part(node.Name, geometry, pack, instance, model.PositionMetres, model.Task,
          anchored.PositionMetres, anchored.Task, isFlame, slot));
    }

    foreach (var child in node.Children)
      AddParts(mission, child, model.Descend(child), anchored.Descend(child), slot);
  }

  private string TaskTypeOf(string modelName)
  {
    return _magic.TryGet(modelName, out var definition)
      ? _magic.TaskTypeName(definition.TaskType)
      : string.Empty;
  }

  /// <summary>
  /// The named sub-part's slot when its task type moves on its own: a magazine model's
  /// clip or barrel, or the moving part of some two-part gun models.
  /// </summary>
  private WeaponAttachSlot? SlotOf(string modelName)
  {
    return SlotByTaskType.TryGetValue(TaskTypeOf(modelName), out var slot) ? slot : null;
  }

  private static (LoadedPack Pack, MtpInstance Instance)? FindInstance(
    LoadedMission mission,
    string modelName)
  {
    return mission.TryFindInstance(modelName, out var pack, out var instance, true, false)
      ? (pack, instance)
      : null;
  }

  private void Release()
  {
    foreach (var part in _parts)
      if (part.Mesh.IsValid)
        _device.DestroyMesh(part.Mesh);
    _parts.Clear();
    _modelName = string.Empty;
    _gunFlameRotation = Matrix3f.Identity;
    _lastShotSequence = -1;
  }

  private static Vertex3D[] Dimmed(Vertex3D[] vertices, float factor)
  {
    var copy = new Vertex3D[vertices.Length];
    for (var i = 0; i < vertices.Length; i++)
    {
      var vertex = vertices[i];

      // The product is truncated toward zero and clamped to a byte, so a factor of 0.5 turns 255
      // into 127.
      static byte Scale(byte value, float f) => (byte)Math.Clamp((int)(value * f), 0, 255);

      // Each colour channel is scaled by the factor; alpha is kept and the specular cleared.
      var colour = vertex.Colour;
      // The specular colour is cleared and alpha is kept, so a dimmed flame can only get darker
      // and never brighter.
      copy[i] = new Vertex3D(vertex.Position, vertex.Normal, vertex.DiffuseU, vertex.DiffuseV,
        vertex.LightmapU, vertex.LightmapV,
        new Bgra32(Scale(colour.B, factor), Scale(colour.G, factor),
          Scale(colour.R, factor), colour.A),
        default);
    }

    return copy;
  }

  /// <summary>
  /// One node's frame: its position and its two orientations.
  /// </summary>
  /// <remarks>
  /// The draw descent composes each child's orientation, the task descent its transpose.
  /// </remarks>
  private readonly record struct PartFrame(Vector3f Position, Matrix3f Draw, Matrix3f Task)
  {
    /// <summary>
    /// The held model root: a gun model's nodes each carry their own frame.
    /// </summary>
    public static PartFrame Root { get; } = new(Vector3f.Zero, Matrix3f.Identity, Matrix3f.Identity);

    /// <summary>
    /// The node's position in the held model, metres from the model root.
    /// </summary>
    public Vector3f PositionMetres => Position / 4096f;

    /// <summary>
    /// The frame one child level down, composing both descents with the child's orientation.
    /// </summary>
    public PartFrame Descend(WorldObject child)
    {
      // The parent's draw orientation is stored world-to-local, so the child's offset goes out
      // through its transpose before adding; the task descent composes transposes instead, so the
      // two matrices stay inverses of each other.
      return new PartFrame(Position + Draw.Transposed().Transform(child.Position),
        Draw * child.Orientation, Task * child.Orientation.Transposed());
    }
  }

  /// <summary>
  /// One drawable part of the held gun model.
  /// </summary>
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
    public string Name { get; } = name;
    public MeshGeometry Geometry { get; } = geometry;

    /// <summary>
    /// The pack whose reader opened the instance.
    /// </summary>
    public LoadedPack Pack { get; } = pack;

    /// <summary>
    /// The gun model's own instance of this part.
    /// </summary>
    public MtpInstance Instance { get; } = instance;

    /// <summary>
    /// The part's position in the held model, metres from the model root.
    /// </summary>
    public Vector3f PositionMetres { get; } = positionMetres;

    /// <summary>
    /// The part's own orientation, descended through the gun model's own hierarchy.
    /// </summary>
    public Matrix3f Orientation { get; } = orientation;

    /// <summary>
    /// The part's position in the frame anchored at its movable node, used when it draws
    /// on its slot's own bone.
    /// </summary>
    public Vector3f AnchoredPositionMetres { get; } = anchoredPositionMetres;
    public Matrix3f AnchoredOrientation { get; } = anchoredOrientation;

    /// <summary>
    /// True for the gun model's own muzzle-flame part.
    /// </summary>
    public bool IsGunFlame { get; } = isGunFlame;

    /// <summary>
    /// Which hand-bone slot a movable part attaches to.
    /// </summary>
    public WeaponAttachSlot Slot { get; } = slot;

    /// <summary>
    /// Created on the first draw; destroyed when the model is released.
    /// </summary>
    public MeshHandle Mesh { get; set; } = MeshHandle.None;

    /// <summary>
    /// <see cref="CombatEffectCVars.MuzzleFlash"/>'s value when the mesh was uploaded, so a
    /// change of strength re-uploads the recoloured copy.
    /// </summary>
    public float FlameStrength { get; set; } = 1f;

    // Resolved like the world draw does, on the first draw and again when the gun's
    // materials are replaced.
    public TextureHandle[]? SubsetTextures { get; set; }
    public SurfaceMaterial[]? SubsetMaterials { get; set; }
    public TexTextureCache? ResolvedFrom { get; set; }
    public MaterialLibrary? ResolvedMaterials { get; set; }
    public int ResolvedGeneration { get; set; }
  }

  #region IHeldWeaponPresenter

  void IHeldWeaponPresenter.Draw(BoneAttachment attachment, in Camera3D camera, in Matrix4f projection,
    bool firedThisTick, int shotSequence, WeaponDrawParts parts, BoneAttachment? magazineAttachment,
    BoneAttachment? movingPartAttachment)
  {
    Draw(attachment, camera, projection, firedThisTick, shotSequence, parts, magazineAttachment,
      movingPartAttachment);
  }

  #endregion
}
