using System;
using System.Runtime.CompilerServices;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Vfs;
using FentaTec.Rendering;

namespace FentaTec.Presentation.Rendering;

/// <summary>
/// Draws smoke2.spr puffs as translucent camera-facing cards. Each puff drifts, rises, swells
/// and fades over its life.
/// </summary>
public sealed partial class SmokeSpriteRenderer : IDisposable
{
    /// <summary>The data name — a sprite asset in GLOBAL.SFS, resolved through the VFS.</summary>
    public const string SpriteName = "smoke2.spr";

    /// <summary>The game spawns four at a time; we allow a few bursts to overlap before dropping.</summary>
    public const int MaximumPuffs = 512;

    // Half a metre — clear of the near plane and any geometry the camera is pressed into.
    public const float NearCullMetres = 0.5f;
    /// <summary>
    /// Distance over which a puff fades in beyond the near cull, so it never pops in at half a
    /// metre; full brightness is reached at 2.5 m.
    /// </summary>
    public const float NearFadeMetres = 2f;
    public const float FarCullMetres = 195.3125f;

    /// <summary>
    /// Matches MaximumPuffs, so every live puff can get a card; AddCard still guards the bound.
    /// </summary>
    private const int MaximumVertices = 4 * 512; // four corners per puff

    private readonly FentaTec.Rendering.IGraphicsDevice _device;
    private readonly VirtualFileSystem _fileSystem;
    private readonly string _spriteArchive;
    private readonly IFentaTecLogger _logger;
    private readonly IgiRandom _random = new(1);
    private readonly Puff[] _puffs = new Puff[MaximumPuffs];
    private readonly Vertex3D[] _vertices = new Vertex3D[MaximumVertices];

    /// <summary>One translucent unlit polygon, billboarded towards the camera.</summary>
    private static readonly SurfaceMaterial GlowMaterial = new(Emissive: 1f, CastsOcclusion: false);

    private FentaTec.Rendering.MeshHandle _mesh = MeshHandle.None;
    private SpriteResource? _sprite;
    private FentaTec.Formats.Sprites.SpriteFrame _frame;
    private int _count;
    private int _lastUsed;
    private bool _loadTried;
    private bool _disposed;

    /// <summary>
    /// Loads smoke2.spr from the VFS on first use.
    /// </summary>
    public SmokeSpriteRenderer(
        FentaTec.Rendering.IGraphicsDevice device,
        VirtualFileSystem fileSystem,
        string spriteArchive,
        IFentaTecLogger? logger = null)
    {
        _spriteArchive = spriteArchive ?? throw new ArgumentNullException(nameof(spriteArchive));
        _device = device ?? throw new ArgumentNullException(nameof(device));
        _fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
        _logger = logger ?? NullLogger.Instance;
    }

    /// <summary>True once smoke2.spr has been read and uploaded.</summary>
    public bool IsAvailable => EnsureLoaded();

    /// <summary>Number of puffs currently alive.</summary>
    public int LiveCount => _count;

    /// <summary>
    /// Adds a puff at <paramref name="positionUnits"/> (index units — metres is ×4096), drifting with
    /// <paramref name="driftUnits"/>. Returns false when the sprite is unavailable or every slot is taken.
    /// </summary>
    public bool SpawnPuff(Vector3d positionUnits, Vector3f driftUnits, float sizeMetres, float growthMetresPerTick, int lifeTicks, float darkness)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!EnsureLoaded() || _count >= MaximumPuffs)
            return false;

        // Puffs stay packed in the first _count slots; Tick relies on this when it removes by
        // swapping with the last.
        _puffs[_count++] = new Puff
        {
            Position = positionUnits,
            PreviousPosition = positionUnits,
            Velocity = driftUnits,
            LifeTicks = Math.Max(1, lifeTicks),
            AgeTicks = 0,
            SizeMetres = sizeMetres,
            GrowthMetresPerTick = growthMetresPerTick,
            Roll = (float)_random.NextDouble() * (MathF.PI * 2f),
            // A night scene darkens the puff, but never below 55%.
            Shade = Math.Clamp(1f - 0.35f * darkness, 0.55f, 1f),
        };
        return true;
    }

    /// <summary>Ages the puffs one logic tick — drift slows and rises, the card swells.</summary>
    public void Tick()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Walks backwards so the puff swapped in from the end has already been aged this tick and
        // is not aged twice.
        for (var i = _count - 1; i >= 0; i--)
        {
            ref var puff = ref _puffs[i];
            if (++puff.AgeTicks >= puff.LifeTicks)
            {
                // Swap-remove: the last live puff moves into this slot, so order is not kept, and
                // order does not matter here.
                _puffs[i] = _puffs[--_count];
                continue;
            }

            // Kept for Draw, which lerps between the two positions by the frame's alpha.
            puff.PreviousPosition = puff.Position;
            // It carries its momentum briefly, then the rising smoke wins: the drift slows and the vertical grows.
            puff.Velocity = new Vector3f(
                puff.Velocity.X * 0.92f,
                puff.Velocity.Y * 0.92f,
                puff.Velocity.Z * 0.92f + 8f);
            // Velocity is in index units per tick, so with 4096 units to the metre, the +8 rise
            // adds about 2 mm per tick.
            puff.Position = new Vector3d(
                puff.Position.X + puff.Velocity.X,
                puff.Position.Y + puff.Velocity.Y,
                puff.Position.Z + puff.Velocity.Z);
            puff.SizeMetres += puff.GrowthMetresPerTick;
        }
    }

    /// <summary>
    /// Draws every live puff as a translucent camera-facing card. The caller provides the world camera and projection.
    /// </summary>
    public void Draw(in Camera3D camera, in Matrix4f projection, float alpha)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // _sprite is only set once a load has succeeded; with no puffs or an empty frame there is
        // nothing to draw.
        if (_sprite is null || _count == 0 || _frame.IsEmpty)
            return;

        var eye = camera.Position;
        var used = 0;
        for (var i = 0; i < _count; i++)
            used = AddCard(ref _puffs[i], eye, alpha, used);
        if (used == 0)
            return;
        // Zeroes the tail left by a larger earlier frame, so stale corners past `used` never hold
        // old cards.
        if (_lastUsed > used)
            Array.Clear(_vertices, used, _lastUsed - used);
        _lastUsed = used;

        _device.SetProjection(in projection);
        _device.SetCullMode(CullMode.None);
        // Depth is tested so puffs hide behind walls, but cards never occlude each other.
        _device.SetDepthState(DepthState.TestOnly); // translucent — never writes the depth buffer
        _device.SetMaterialOverride(GlowMaterial);
        try
        {
            // The mesh is built once, sized for every puff, and later frames only rewrite its
            // vertices.
            if (!_mesh.IsValid)
                _mesh = _device.CreateAnimatedMesh(_vertices, QuadIndices.Build(MaximumPuffs));
            _device.UpdateAnimatedMesh(_mesh, _vertices.AsSpan(0, used));
            _device.ClearPoseInterpolation();
            // Six indices per four-vertex card; for example 40 vertices give 10 cards and 60
            // indices.
            _device.DrawMesh(
                _mesh,
                indexOffset: 0,
                indexCount: used / 4 * 6,
                modelView: camera.CreateModelView(camera.Position),
                diffuse: _sprite.Textures[_frame.TextureIndex],
                lightmap: TextureHandle.None,
                blend: BlendMode.AlphaBlend);
        }
        catch (Exception ex) when (ex is GraphicsDeviceException or ArgumentException)
        {
            // The draw state must be restored whatever went wrong, or the sky, the sun and the weather are invisible.
        }

        // Reached on success and on the caught exceptions alike; other exception types skip this
        // restore.
        _device.SetDepthState(DepthState.TestAndWrite);
        _device.SetMaterialOverride(SurfaceMaterial.Default);
    }

    /// <summary>Forgets every puff — a level restart or a trip through the menus.</summary>
    public void Clear() => _count = 0;

    /// <summary>
    /// Releases the GPU mesh and the sprite archive’s textures.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        if (_mesh.IsValid)
        {
            _device.DestroyMesh(_mesh);
            _mesh = MeshHandle.None;
        }
        _sprite?.Dispose();
        _sprite = null;
    }

    /// <summary>
    /// Reads <see cref="SpriteName"/> out of the sprite archive and uploads it the first time it is
    /// asked for, keeping its first drawable frame for the cards. A load that fails is logged and
    /// not tried again; false until a load has succeeded.
    /// </summary>
    private bool EnsureLoaded()
    {
        if (_sprite is not null)
            return true;
        if (_loadTried)
            return false;

        _loadTried = true;
        try
        {
            var entry = _fileSystem.Exists(_spriteArchive)
                ? _fileSystem.ReadArchive(_spriteArchive).FindBody(SpriteName)
                : null;
            if (entry is null)
            {
                _logger.Warning("Smoke", $"{SpriteName} is not in {_spriteArchive}; smoke is not drawn.");
                return false;
            }

            var asset = FentaTec.Formats.Sprites.SpriteLoader.Load(entry.Data, SpriteName);
            foreach (var frame in asset.Frames)
            {
                if (!frame.IsEmpty && (uint)frame.TextureIndex < (uint)asset.Textures.Count)
                {
                    _frame = frame;
                    break;
                }
            }

            if (_frame.IsEmpty)
            {
                _logger.Warning("Smoke", $"{SpriteName} has no drawable frame; smoke is not drawn.");
                return false;
            }

            _sprite = SpriteResource.Upload(_device, asset, TextureFilter.Linear);
            return true;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException
            or FentaTec.Formats.World.PackFormatException or GraphicsDeviceException)
        {
            _logger.Warning("Smoke", $"{SpriteName} did not load: {ex.Message}");
            return false;
        }
    }

    private int AddCard(ref Puff p, in Vector3d eye, float alpha, int used)
    {
        // A full vertex buffer drops the rest of the puffs for this frame instead of overflowing.
        if (used + 4 > MaximumVertices)
            return used;

        // Fade in over the first 20% of life and out over the rest.
        var progress = p.AgeTicks / (float)p.LifeTicks;
        // Rises linearly to 1 at 20% of life, then falls linearly to 0 at the end; at 60% it is
        // 0.5.
        var fade = progress < 0.2f ? progress / 0.2f : 1f - (progress - 0.2f) / 0.8f;
        // Smoke is capped at 30% opacity; the negated tests below also reject NaN.
        var brightness = Math.Clamp(fade, 0f, 1f) * 0.3f;
        if (!(brightness > 0f))
            return used;

        // Positions are in index units; dividing by 4096 turns them into metres to match the
        // camera.
        var point = Vector3d.Lerp(p.PreviousPosition, p.Position, alpha) / 4096d;
        var toPuff = point - eye;
        var distance = toPuff.Length;
        // Also rejects a puff sitting on the eye, where toEye below would divide by zero.
        if (!(distance > 1e-6d) || distance <= NearCullMetres || distance >= FarCullMetres)
            return used;
        // Fades from 0 at 0.5 m to full at 2.5 m; at 1.5 m the brightness is halved.
        brightness *= (float)Math.Clamp((distance - NearCullMetres) / NearFadeMetres, 0d, 1d);
        if (!(brightness > 0f))
            return used;

        var half = p.SizeMetres * 0.5f;
        var toEye = toPuff / -distance;
        // Right = worldUp × toEye (or X when toEye is vertical, where the cross vanishes); Up = toEye × Right.
        var axis = Math.Abs(toEye.Z) < 0.9 ? new Vector3d(0, 0, 1) : new Vector3d(1, 0, 0);
        var right = Vector3d.Cross(axis, toEye);
        var rightLength = right.Length;
        if (!(rightLength > 1e-9d))
            return used;
        right /= rightLength;
        var up = Vector3d.Cross(toEye, right);

        var cos = MathF.Cos(p.Roll);
        var sin = MathF.Sin(p.Roll);
        // Turns the card's axes by its random roll, so neighbouring puffs do not look like copies.
        var rx = new Vector3d(right.X * cos + up.X * sin, right.Y * cos + up.Y * sin, right.Z * cos + up.Z * sin);
        var ry = new Vector3d(up.X * cos - right.X * sin, up.Y * cos - right.Y * sin, up.Z * cos - right.Z * sin);
        var rightOffset = new Vector3f((float)(rx.X * half), (float)(rx.Y * half), (float)(rx.Z * half));
        var upOffset = new Vector3f((float)(ry.X * half), (float)(ry.Y * half), (float)(ry.Z * half));
        // Vertices are relative to the eye; the model-view is built at the camera position, which
        // keeps float precision near the viewer.
        var centre = new Vector3f((float)toPuff.X, (float)toPuff.Y, (float)toPuff.Z);
        var neutralNormal = new Vector3f((float)toEye.X, (float)toEye.Y, (float)toEye.Z);
        // Drops the card if any corner would become NaN or infinite after the narrowing to float.
        if (!FiniteChecks.IsFinite(centre) || !FiniteChecks.IsFinite(rightOffset)
            || !FiniteChecks.IsFinite(upOffset) || !FiniteChecks.IsFinite(neutralNormal))
        {
            return used;
        }

        var shade = p.Shade;
        // Alpha is clamped to at least 1, so a card that passes every test above never writes
        // fully clear.
        var colour = new Bgra32((byte)Math.Clamp((int)(shade * 255f), 0, 255),
                                (byte)Math.Clamp((int)(shade * 255f), 0, 255),
                                (byte)Math.Clamp((int)(shade * 255f), 0, 255),
                                (byte)Math.Clamp((int)(brightness * 255f), 1, 255));

        _vertices[used    ] = new Vertex3D(centre - rightOffset - upOffset, neutralNormal,
                                           _frame.U0, _frame.V0, 0f, 0f, colour);
        _vertices[used + 1] = new Vertex3D(centre + rightOffset - upOffset, neutralNormal,
                                           _frame.U1, _frame.V0, 0f, 0f, colour);
        _vertices[used + 2] = new Vertex3D(centre + rightOffset + upOffset, neutralNormal,
                                           _frame.U1, _frame.V1, 0f, 0f, colour);
        _vertices[used + 3] = new Vertex3D(centre - rightOffset + upOffset, neutralNormal,
                                           _frame.U0, _frame.V1, 0f, 0f, colour);
        return used + 4;
    }

    private struct Puff
    {
        public Vector3d Position;
        public Vector3d PreviousPosition;
        public Vector3f Velocity;
        public int LifeTicks;
        public int AgeTicks;
        public float SizeMetres;
        public float GrowthMetresPerTick;
        public float Roll;
        public float Shade;
    }
}
