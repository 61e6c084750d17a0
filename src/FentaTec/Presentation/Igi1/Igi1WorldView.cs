using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Vfs;
using FentaTec.Game;
using FentaTec.Game.Ai;
using FentaTec.Game.Igi1.World;
using FentaTec.Game.Weapons;
using FentaTec.Game.World;
using FentaTec.Presentation;

namespace FentaTec.Presentation.Igi1;

/// <summary>
/// Thin runtime-presentation coordinator for the loose gun pickups, projectiles, impact
/// marks and glows that belong to the gameplay world. Each presenter is created through
/// <see cref="PresenterRegistry"/> and disposed here when its level is released.
/// </summary>
internal sealed class Igi1WorldView : IMissionWorldView, IDisposable
{
    private Igi1Gameplay _gameplay;
    private IGunPickupPresenter? _pickups;
    private IGrenadePresenter? _grenades;
    private IMissilePresenter? _missiles;
    private IBulletMarkPresenter? _marks;
    private ICameraStatusLightPresenter? _lamps;

    public Igi1WorldView(Igi1Gameplay gameplay) => _gameplay = gameplay;

    /// <summary>
    /// The held weapon the first-person pass may draw this frame. <b>False</b> while there
    /// is no player or the player's weapons hide the first-person weapon.
    /// </summary>
    public bool TryHeldWeapon(out int shotSequence)
    {
        var camera = _gameplay.World.Player;
        // A null weapons set counts as not hidden, because only an explicit true hides the
        // first-person weapon.
        if (camera is not null && camera.Weapons?.HideFirstPersonWeapon != true)
        {
            shotSequence = camera.ShotSequence;
            return true;
        }

        // The out value must be assigned on the false path as well. Callers should ignore it
        // whenever the method returns false.
        shotSequence = 0;
        return false;
    }

    /// <summary>
    /// (Re)creates the pickup presenter and sprite atlas for a level's lying weapons,
    /// releasing the previous level's. A null <paramref name="lying"/> leaves the pickup
    /// slot untouched, so restarts that rebuild only marks/lamps are unaffected; an empty
    /// list still creates it so drops within the level have somewhere to render.
    /// </summary>
    public void LoadLooseObjects(in WorldObjectsRequest request, IReadOnlyList<GunPickup>? lying)
    {
        if (lying is not null)
        {
            var models = request.Models;
            // The previous pickup presenter is not disposed here, so a caller reloading pickups is
            // expected to call ReleaseLyingWeaponsAndMarks first.
            _pickups = request.Presenters.Create<ViewModelPresentationRequest, IGunPickupPresenter>(
                in models);
            // Create may return null. In that case no pickups are drawn, and WeaponDropped,
            // WeaponRemoved and Light do nothing for pickups.
            if (_pickups is not null)
            {
                _pickups.Materials = request.Materials;
                _pickups.Load(request.Mission, lying);
            }
        }

        // Grenades do not survive a level change (the world is rebuilt); like the
        // pickup atlas, dispose the old and create fresh rather than Resetting.
        _grenades?.Dispose();
        // Grenades and missiles are always rebuilt, even when lying is null. Both use the same
        // model request.
        var projectileModels = request.Models;
        _grenades = request.Presenters.Create<ViewModelPresentationRequest, IGrenadePresenter>(
            in projectileModels);
        // A null from Create leaves that projectile slot empty, and the draw calls skip it.
        _grenades?.Load(request.Mission);
        _missiles?.Dispose();
        _missiles = request.Presenters.Create<ViewModelPresentationRequest, IMissilePresenter>(
            in projectileModels);
        _missiles?.Load(request.Mission);
    }

    /// <summary>
    /// Create the impact-mark overlay presenter from its construction request. The atlas
    /// is compiled when the presenter is later published with its view references.
    /// </summary>
    public void LoadMarks(in WorldObjectsRequest request)
    {
        // The old marks presenter is disposed before it is replaced, so calling LoadMarks again
        // releases the previous overlay.
        _marks?.Dispose();
        var effects = request.Effects;
        _marks = request.Presenters.Create<EffectsPresentationRequest, IBulletMarkPresenter>(in effects);
    }

    /// <summary>
    /// Create the camera status-lamp billboard presenter and discover its generated texture.
    /// </summary>
    public void LoadLamps(in WorldObjectsRequest request, VirtualFileSystem fileSystem)
    {
        // The old lamp presenter is disposed before it is replaced, so calling LoadLamps again
        // does not keep both alive.
        _lamps?.Dispose();
        var effects = request.Effects;
        _lamps = request.Presenters.Create<EffectsPresentationRequest, ICameraStatusLightPresenter>(
            in effects);
        // A lamp presenter whose Load fails is disposed and cleared. This leaves null as the only
        // state that means no lamps, and DrawCameraLamps and DrawGlows then do nothing.
        if (_lamps is not null && !_lamps.Load(fileSystem))
        {
            _lamps.Dispose();
            _lamps = null;
        }
    }

    /// <summary>
    /// Releases the weapon pickups and impact marks while keeping the grenade, missile
    /// and lamp presenters alive.
    /// </summary>
    public void ReleaseLyingWeaponsAndMarks()
    {
        // Each field is set to null after Dispose, so calling this twice, or calling ReleaseLevel
        // afterwards, never disposes a presenter twice.
        _pickups?.Dispose();
        _pickups = null;
        _marks?.Dispose();
        _marks = null;
    }

    public void ReleaseLevel()
    {
        // Pickups and marks are released first, and then the presenters that
        // ReleaseLyingWeaponsAndMarks keeps alive are released as well.
        ReleaseLyingWeaponsAndMarks();
        _lamps?.Dispose();
        _lamps = null;
        _grenades?.Dispose();
        _grenades = null;
        _missiles?.Dispose();
        _missiles = null;
    }

    /// <summary>
    /// Dispose is the same as releasing the level, and it can be called more than once because
    /// every slot is cleared.
    /// </summary>
    public void Dispose() => ReleaseLevel();

    /// <summary>
    /// Hand the pickup, grenade and missile presenters the level's directional sun, or
    /// null where this mission holds none.
    /// </summary>
    public void Light(FixedFunctionSun? sun)
    {
        // Presenters created after this call do not get the sun, so Light has to run after
        // LoadLooseObjects. Marks and lamps never get a sun here.
        if (_pickups is not null)
        {
            _pickups.Sun = sun;
        }
        if (_grenades is not null)
        {
            _grenades.Sun = sun;
        }
        if (_missiles is not null)
        {
            _missiles.Sun = sun;
        }
    }

    /// <summary>
    /// Advance volatile pickup presentation state to the unchanged simulation snapshot,
    /// using the tick fraction supplied by the frame clock.
    /// </summary>
    public void BeginFrame(float tickFraction, bool smooth) =>
        _pickups?.BeginFrame(tickFraction, smooth);

    /// <summary>
    /// A dropped weapon spun into the arena; create its world model the moment it
    /// materialises. A no-op where no pickup presenter exists.
    /// </summary>
    public void WeaponDropped(LoadedMission mission, GunPickup pickup) =>
        _pickups?.Add(mission, pickup);

    /// <summary>
    /// A dropped weapon was collected; remove its model now.
    /// </summary>
    public void WeaponRemoved(GunPickup pickup) => _pickups?.Remove(pickup);

    public void DrawLyingWeapons(in FentaTec.Core.Graphics.Camera3D eye, in FentaTec.Core.Numerics.Matrix4f projection) =>
        _pickups?.Draw(in eye, in projection);

    /// <summary>
    /// Grenades and missiles (player, AI and vehicle) as 3-D models, read from the live
    /// mission world and view camera each frame like the pickups. Throw, flight and
    /// detonation are simulated by the mission world; this only draws what is in flight.
    /// </summary>
    public void DrawProjectiles(
        in FentaTec.Core.Graphics.Camera3D eye,
        in FentaTec.Core.Numerics.Matrix4f projection,
        float tickBlend)
    {
        // The fields are copied to locals once, so every draw below this frame uses the same
        // presenter instances.
        var grenades = _grenades;
        var missiles = _missiles;
        var world = _gameplay.World;
        var player = world.Player;
        // With no player there is nothing to draw for anyone, so remote partners and shown
        // projectiles are skipped as well.
        if (player is null)
        {
            return;
        }

        grenades?.Draw(player.Grenades, in eye, in projection, tickBlend);
        if (missiles is not null)
        {
            missiles.Draw(player.Missiles, in eye, in projection, tickBlend);
            // Missile-launcher vehicles fly their own missiles.
            missiles.Draw(world.VehicleMissiles, in eye, in projection, tickBlend);
            // The player's under-barrel M203 grenade. A player-only launcher, so
            // unlike the shared projectile pools above it is not mirrored per
            // network player below.
            missiles.Draw(player.M203, in eye, in projection, tickBlend);
        }

        // Mirror each multiplayer partner's flying projectiles (thrown grenades,
        // player missiles, M203 shots) from their per-actor pools.
        foreach (var remote in world.NetworkPlayers)
        {
            grenades?.Draw(remote.Player.Grenades, in eye, in projection, tickBlend);
            missiles?.Draw(remote.Player.Missiles, in eye, in projection, tickBlend);
            missiles?.Draw(remote.Player.M203, in eye, in projection, tickBlend);
        }

        // Other actors' shown projectiles, such as a launcher rocket a guard fired.
        if (world.ShownProjectiles.Count > 0)
        {
            // Only the missile presenter draws shown projectiles, so with no missile presenter
            // they are skipped. The count check skips this draw when the list is empty.
            missiles?.Draw(world.ShownProjectiles, in eye, in projection, tickBlend);
        }
    }

    /// <summary>
    /// Impact-mark sprite overlays over the committed surfaces, tracked on the given
    /// attacker pose; null holds the overlays in place.
    /// </summary>
    public void DrawMarks(
        in FentaTec.Core.Graphics.Camera3D eye,
        in FentaTec.Core.Numerics.Matrix4f projection,
        PlacementPose? poses)
    {
        // Marks come from the local player's pool only. No marks are drawn while there is no
        // player.
        if (_marks is not null && _gameplay.World.Player is { } player)
        {
            _marks.Draw(player.Marks, in eye, in projection, poses);
        }
    }

    /// <summary>Camera status-lamp billboards.</summary>
    public void DrawCameraLamps(
        IReadOnlyList<SecurityCamera> cameras,
        in FentaTec.Core.Graphics.Camera3D eye,
        in FentaTec.Core.Numerics.Matrix4f projection,
        float tickFraction,
        bool smooth) =>
        _lamps?.Draw(cameras, in eye, in projection, tickFraction, smooth);

    /// <summary>
    /// Activation-light blur streaks, drawn by the lamp presenter over the already-drawn
    /// lamps.
    /// </summary>
    public void DrawGlows(
        IReadOnlyList<WorldGlow> glows,
        in FentaTec.Core.Graphics.Camera3D eye,
        in FentaTec.Core.Numerics.Matrix4f projection) =>
        _lamps?.DrawGlows(glows, in eye, in projection);

    /// <summary>
    /// The explicit interface members forward to the public methods, so the behaviour is the same
    /// whichever way they are called.
    /// </summary>
    void IMissionWorldView.LoadLooseObjects(in WorldObjectsRequest request, IReadOnlyList<GunPickup>? lying) =>
        LoadLooseObjects(in request, lying);

    void IMissionWorldView.LoadMarks(in WorldObjectsRequest request) => LoadMarks(in request);

    void IMissionWorldView.LoadLamps(in WorldObjectsRequest request, VirtualFileSystem fileSystem) =>
        LoadLamps(in request, fileSystem);

    void IMissionWorldView.DrawLyingWeapons(in Camera3D eye, in Matrix4f projection) =>
        DrawLyingWeapons(in eye, in projection);

    void IMissionWorldView.DrawProjectiles(in Camera3D eye, in Matrix4f projection, float tickBlend) =>
        DrawProjectiles(in eye, in projection, tickBlend);

    void IMissionWorldView.DrawMarks(in Camera3D eye, in Matrix4f projection, PlacementPose? poses) =>
        DrawMarks(in eye, in projection, poses);

    void IMissionWorldView.DrawCameraLamps(IReadOnlyList<SecurityCamera> cameras, in Camera3D eye,
        in Matrix4f projection, float tickFraction, bool smooth) =>
        DrawCameraLamps(cameras, in eye, in projection, tickFraction, smooth);

    void IMissionWorldView.DrawGlows(IReadOnlyList<WorldGlow> glows, in Camera3D eye, in Matrix4f projection) =>
        DrawGlows(glows, in eye, in projection);
}
