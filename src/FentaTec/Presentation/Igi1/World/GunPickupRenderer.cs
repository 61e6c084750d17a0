/*
 * Keeps one weapon-model renderer per gun pickup and draws each model at its pickup's draw
 * position and orientation until the pickup is collected. Load swaps in a whole new set, Add
 * builds and loads one renderer and, for dynamic pickups, gives the pickup the model's collider,
 * and Remove drops a single entry. BeginFrame calls Present on every pickup before Draw reads
 * DrawPosition and DrawOrientation. The renderers are owned here and are disposed on Load, Remove
 * and Dispose.
 */
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Resources;
using FentaTec.Game.Physics;
using FentaTec.Game.Player;
using FentaTec.Game.World;
using FentaTec.Rendering;

namespace FentaTec.Presentation.Igi1.World;

/// <summary>IGI-1 gun pickup renderer: draws the weapon model of every pickup that has not been collected.</summary>
internal sealed class GunPickupRenderer : IGunPickupPresenter, IDisposable
{
    private readonly IGraphicsDevice _device;
    private readonly ResourceRegistry _resources;
    private readonly MagicObjectRegistry _magic;
    private readonly IFentaTecLogger _logger;
    /// <summary>
    /// Pairs each pickup with the renderer it owns, in the order Add was called.
    /// </summary>
    private readonly List<Entry> _entries = [];
    private bool _disposed;

    /// <summary>Mission material cache handed to each weapon renderer.</summary>
    public MaterialLibrary? Materials { get; set; } = MaterialLibrary.Empty;

    public GunPickupRenderer(IGraphicsDevice device, ResourceRegistry resources, MagicObjectRegistry magic, IFentaTecLogger? logger = null)
    {
        _device = device ?? throw new ArgumentNullException(nameof(device));
        _resources = resources ?? throw new ArgumentNullException(nameof(resources));
        _magic = magic ?? throw new ArgumentNullException(nameof(magic));
        _logger = logger ?? NullLogger.Instance;
    }

    /// <summary>
    /// Replaces the drawn set with every authored pickup; pickups whose model fails to load are
    /// skipped.
    /// </summary>
    public void Load(LoadedMission mission, IReadOnlyList<GunPickup> pickups)
    {
        ArgumentNullException.ThrowIfNull(mission);
        ArgumentNullException.ThrowIfNull(pickups);
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Old renderers are disposed before clearing so their models are released, and an empty
        // pickup list leaves nothing drawn.
        foreach (var entry in _entries) entry.Renderer.Dispose();
        _entries.Clear();
        foreach (var pickup in pickups)
            Add(mission, pickup);
    }

    public void Add(LoadedMission mission, GunPickup pickup)
    {
        ArgumentNullException.ThrowIfNull(mission);
        ArgumentNullException.ThrowIfNull(pickup);
        ObjectDisposedException.ThrowIf(_disposed, this);

        // Materials is read only here, so a later change to it does not reach renderers that
        // already exist.
        var weapon = new HeldWeaponRenderer(_device, _resources, _magic, _logger) { Materials = Materials ?? MaterialLibrary.Empty };
        // A failed model load disposes the renderer and adds no entry, so that pickup gets no
        // collider and is never drawn.
        if (!weapon.Load(mission, pickup.Weapon.GunModel))
        {
            weapon.Dispose();
            return;
        }

        // When CreatePickupCollider returns null, the pickup keeps whatever collider it already
        // had.
        if (pickup.IsDynamic)
        {
            var collider = weapon.CreatePickupCollider();
            if (collider is not null)
                pickup.UseCollider(collider);
        }

        _entries.Add(new Entry(pickup, weapon));
    }

    /// <summary>Takes one pickup out of the draw and releases its weapon model.</summary>
    public void Remove(GunPickup pickup)
    {
        ArgumentNullException.ThrowIfNull(pickup);
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Matching is by reference, so a distinct but equal pickup is not found, and a pickup
        // added twice loses one entry per call.
        var index = _entries.FindIndex(entry => ReferenceEquals(entry.Pickup, pickup));
        if (index < 0) return;
        _entries[index].Renderer.Dispose();
        _entries.RemoveAt(index);
    }

    public void BeginFrame(float tickFraction, bool smooth)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Collected pickups are presented too, and Draw filters them out.
        foreach (var entry in _entries)
            entry.Pickup.Present(tickFraction, smooth);
    }

    /// <summary>Draws visible pickups; collected entries are skipped.</summary>
    public void Draw(in Camera3D camera, in Matrix4f projection)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        foreach (var entry in _entries)
        {
            if (entry.Pickup.IsCollected)
                continue;
            // Sun is copied on every draw, so a new Sun reaches each renderer on the next frame.
            entry.Renderer.Sun = Sun;
            entry.Renderer.Draw(new BoneAttachment(entry.Pickup.DrawPosition, entry.Pickup.DrawOrientation),
                in camera, in projection, false, 0);
        }
    }

    public FixedFunctionSun? Sun { get; set; }

    public void Dispose()
    {
        // A second Dispose does nothing, while the other members throw ObjectDisposedException
        // once disposed.
        if (_disposed) return;
        _disposed = true;
        foreach (var entry in _entries) entry.Renderer.Dispose();
        _entries.Clear();
    }

    void IGunPickupPresenter.Draw(in Camera3D camera, in Matrix4f projection) => Draw(in camera, in projection);

    private sealed record Entry(GunPickup Pickup, HeldWeaponRenderer Renderer);
}
