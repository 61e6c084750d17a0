/*
 * Connects a hosted level to rendering by drawing its soldiers and the gun pickups lying in the
 * world. Pickups are handled only when the guest session offers a MagicObjectRegistry. In that
 * case the presenter subscribes to the pickup registry so that guns spawned later, such as dropped
 * weapons, are added to the pickup renderer. The soldier renderer also serves as the set of
 * shootable bodies. Dispose unsubscribes first and then releases both renderers.
 */
namespace FentaTec.Presentation.Igi1.World;

using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Game.Igi1.Systems;
using FentaTec.Game.World;
using FentaTec.Rendering;

public sealed class Igi1HostedLevelPresenter : ITaskPresenter, IDisposable
{
    private readonly SoldierRenderer _renderer;
    private readonly GunPickupRenderer? _pickups;
    private readonly GunPickupRegistry _lying;
    private readonly LoadedMission _mission;
    public Igi1HostedLevelPresenter(IGraphicsDevice device, Igi1GuestContent content, Igi1HostedLevel level, IFentaTecLogger logger)
    {
        ArgumentNullException.ThrowIfNull(device); ArgumentNullException.ThrowIfNull(content); ArgumentNullException.ThrowIfNull(level);
        // Without this service, soldiers are still drawn, but there is no pickup renderer and no
        // spawn subscription.
        var magic = content.Guest.Session.Services.TryGet<MagicObjectRegistry>(out var service) ? service : null;
        _renderer = new(device, content.Guest.Resources, logger, magic, null, level.Soldiers);
        // The soldier groups are presented before weapons are assigned from the arsenal.
        _renderer.Present(content.Mission, level.Groups);
        _renderer.Arm(content.Mission, content.Arsenal.Weapons);
        _lying = level.GunPickups; _mission = content.Mission;
        if (magic is not null)
        {
            _pickups = new GunPickupRenderer(device, content.Guest.Resources, magic, logger);
            // Pickups already in the registry are loaded now. Later ones arrive through the
            // Spawned event.
            _pickups.Load(_mission, _lying.Items);
            _lying.Spawned += AddDropped;
        }
    }
    public FentaTec.Game.Weapons.IShootableBodies Bodies => _renderer;
    public bool CastsShadow => true;
    public void Draw(in Camera3D camera, in Matrix4f projection, float blend)
    {
        // Order per frame: record the view, start the frame with the interpolation blend, draw
        // ground shadows, then the soldiers, then the pickups.
        _renderer.ObserveView(camera, projection);
        _renderer.BeginFrame(blend, true);
        _renderer.DrawGroundShadows(camera, projection);
        _renderer.Draw(camera, projection);
        _pickups?.BeginFrame(blend, true);
        _pickups?.Draw(camera, projection);
    }
    public void DrawMuzzleFlashes(in Camera3D camera, in Matrix4f projection) => _renderer.DrawMuzzleFlashes(camera, projection);
    public void Dispose()
    {
        // Removing the handler is harmless even when it was never added because the service was
        // missing.
        _lying.Spawned -= AddDropped;
        _pickups?.Dispose();
        _renderer.Dispose();
    }
    private void AddDropped(GunPickup pickup) => _pickups?.Add(_mission, pickup);
    void ITaskPresenter.Draw(in Camera3D camera, in Matrix4f projection, float blend) => Draw(camera, projection, blend);
    void ITaskPresenter.DrawMuzzleFlashes(in Camera3D camera, in Matrix4f projection) => DrawMuzzleFlashes(camera, projection);
}
