using System;
using System.Collections.Generic;
using FentaTec.Core;
using FentaTec.Core.Numerics;
using FentaTec.Formats.World;
using FentaTec.Game.Igi2.Ai;
using FentaTec.Game.Igi2.Ai.Runtime;
using FentaTec.Game.Igi2.Audio;
using FentaTec.Game.Igi2.Collision;
using FentaTec.Game.Igi2.Weapons;
using FentaTec.Game.Igi2.World;
using FentaTec.Game.Physics;

namespace FentaTec.Game.Igi2.Player;

/// <summary>
/// The level's mine world: the mines laid in it, and the world services (collision, models,
/// explosions, notify list) they are built against, also when recreated from save data.
/// </summary>
public sealed class Igi2LevelMines(
    Igi2TitlePlayer player,
    Igi2CollisionWorld collision,
    Func<string, MefModel?> models,
    Igi2NotifyList notified) : IIgi2MineWorld
{
    private readonly List<Igi2Mine> _laid = [];

    public IReadOnlyList<Igi2Mine> Laid => _laid;

    public Igi2CollisionWorld? Collision { get; } = collision;

    public Func<string, MefModel?> Models { get; } = models;

    public Igi2ExplosionWorld? Explosions => player.Explosions;

    public Igi2NotifyList Notified { get; } = notified;

    /// <summary>
    /// Lays a mine: tracks it, runs it as a dynamic task, adds its solid to the collision
    /// world and registers it with the explosions and the notify list.
    /// </summary>
    public void Lay(Igi2Mine mine)
    {
        ArgumentNullException.ThrowIfNull(mine);
        _laid.Add(mine);
        player.Dynamic.Add(mine);
        // Collision is null-forgiven here, so a mine with a solid needs a collision world. Mines
        // without a solid skip it.
        if (mine.Solid is { } solid) Collision!.AddObject(solid);
        // Explosions may be absent; then the mine is not made an explosion target.
        player.Explosions?.AddTarget(mine);
        Notified.Add(mine);
    }

    /// <summary>
    /// Deletes every laid mine and drops it from the level.
    /// </summary>
    public void DeleteAll()
    {
        // Copies the list first because Remove takes each mine out of _laid while the loop runs.
        foreach (var mine in _laid.ToArray())
        {
            // Delete runs before Remove, so the mine is still tracked by the collision world,
            // explosions and notify list while it is deleted.
            mine.Delete();
            Remove(mine);
        }
    }

    /// <summary>
    /// Rebuilds a saved mine from the weapon types' fire types: the first remote or proximity
    /// mine task that matches the saved mine's kind supplies the explosion radius.
    /// </summary>
    public Igi2Mine? Recreate(in Igi2Mine.Saved saved, Igi2WeaponTables tables)
    {
        ArgumentNullException.ThrowIfNull(tables);
        foreach (var weaponType in tables.WeaponTypes)
            for (var fireType = 0; fireType < 2; fireType++)
            {
                var explosionRadius = weaponType.FireType(fireType) switch
                {
                    Igi2RemoteMineTask remote when saved.IsRemote => remote.ExplosionRadiusMeters,
                    Igi2ProximityMineTask proximity when !saved.IsRemote => proximity.ExplosionRadiusMeters,
                    _ => (float?)null,
                };
                // A fire type that is not a mine task of the saved kind gives no radius and is
                // skipped.
                if (explosionRadius is not { } radius) continue;
                var mine = new Igi2Mine(this, saved.Position, saved.Frame, weaponType.FixedModel,
                    saved.ArmTicks, saved.TimeBeforeExplode, saved.DetectionRadius, radius, saved.IsRemote);
                // The saved state is applied before Lay, so the mine is registered with its
                // restored values.
                mine.Apply(in saved);
                Lay(mine);
                return mine;
            }
        // Null when no weapon type has a mine task of the saved kind, so the mine is not rebuilt.
        return null;
    }

    /// <summary>
    /// Drops a mine from the laid list, the collision world, the explosion targets and the
    /// notify list.
    /// </summary>
    public void Remove(Igi2Mine mine)
    {
        ArgumentNullException.ThrowIfNull(mine);
        _laid.Remove(mine);
        // Mirrors Lay, but does not take the mine out of player.Dynamic.
        if (mine.Solid is { } solid) Collision!.RemoveObject(solid);
        player.Explosions?.RemoveTarget(mine);
        Notified.Remove(mine);
    }

    public void PlaySoundAt(string sound, Vector3d position) =>
        player.Sounds.New(sound, position);
}

/// <summary>
/// Level-scoped gunshot impact effects: sounds, AI events, and impact fragments started in
/// the level's <see cref="Igi2ExplosionWorld"/>.
/// </summary>
internal sealed class Igi2LevelImpactEffects(Igi2Sounds sounds, Igi2AiWorld? ai = null) : IIgi2GunShotEffects
{
    public bool NewSound(string sound, Vector3d position) => sounds.New(sound, position) is not null;

    /// <summary>
    /// Does nothing when the level has no AI world.
    /// </summary>
    public void SendAiEvent(in Igi2WeaponAiEvent aiEvent) => ai?.SendEvent(new Igi2AiEvent(
        aiEvent.Event, aiEvent.Team, aiEvent.Flags, aiEvent.Radius,
        aiEvent.Position, aiEvent.Direction, aiEvent.Originator, aiEvent.Reference));

    public void Tracer(in Igi2Tracer tracer)
    {
        // tracers are not drawn here
    }

    public Igi2ExplosionWorld? Explosions { get; set; }

    public void Fragments(in Igi2ImpactFragments fragments) =>
        Explosions?.Start(new Igi2ExplosionRequest(
            fragments.Position, 1, 0, 0f, 2048f, 0f, 0f, fragments.Fragments, 0, null,
            // The burst raises AIEVENT_BULLETIMPACT (42) with the explosions' event flags.
            fragments.Model, string.Empty, 42,
            1026, 49152f,
            fragments.Direction, 0.5235988f, 340f, 680f, null, null, Igi2ExplosionFalloff.Linear),
           fragments.Spin);

    public void WaterSplash(in Igi2WaterSplash splash)
    {
        // the water surface reacts where a bullet dips through it
        if (splash.Intersection.HitObject is Igi2WaterBody wave)
            // The water's own shot effect names the splash it throws up.
            wave.Module.BulletEffect(wave, splash.Intersection.Position, splash.Penetration,
                splash.Parameters.PenetratingBulletHole);
    }

    public void BulletHole(in Igi2BulletHoleMark hole)
    {
        // bullet holes are not placed here
    }

    public void Smoke(in Igi2ImpactSmoke smoke)
    {
        // impact smoke is not drawn here
    }
}

/// <summary>
/// Level-scoped explosion effects: effect sounds through the shared sound manager and
/// explosion AI events into the level's AI world.
/// </summary>
internal sealed class Igi2LevelExplosionEffects(Igi2Sounds sounds, Igi2AiWorld? ai = null)
    : IIgi2ExplosionEffects
{
    public void BurnMark(WorldIntersection ground, float radius)
    {
        // burn marks are not placed here
    }

    public void Sound(string sound, Vector3d position) => sounds.New(sound, position);

    public void AiEvent(int aiEvent, int flags, Vector3d position, float range, int team = 1) =>
        ai?.SendEvent(new Igi2AiEvent(aiEvent, team, flags, range, position, default, null));
}

/// <summary>
/// Level-scoped weapon effects: one sound per muzzle slot, the sequenced sounds, AI events,
/// casing ejection and the zoom overlay.
/// </summary>
internal sealed class Igi2LevelWeaponEffects(
    Igi2Sounds sounds,
    Func<Vector3d> view,
    Igi2AiWorld? ai = null,
    Action<Igi2CasingEjection>? casings = null) : IIgi2WeaponEffects
{
    private readonly Dictionary<int, Igi2Sound> _slots = new();
    private readonly List<SequencedSound> _sequence = [];

    public const int SequenceLength = 10;

    public const int SequenceNameLength = 31;

    public void CreateProjectile(in Igi2ProjectileLaunch launch)
    {
        // projectiles are not drawn here
    }

    public void SendAiEvent(in Igi2WeaponAiEvent aiEvent) =>
        ai?.SendEvent(new Igi2AiEvent(
            aiEvent.Event, aiEvent.Team, aiEvent.Flags, aiEvent.Radius,
            aiEvent.Position, aiEvent.Direction, aiEvent.Originator, aiEvent.Reference));

    public void MuzzleFlash(int weaponObject, string sprite, float size)
    {
        // muzzle flashes are not drawn here
    }

    public void EjectCasing(in Igi2CasingEjection casing) => casings?.Invoke(casing);

    public void PlaySound(int slot, string sound, bool looped)
    {
        // one sound per slot, the previous one stopped first; the sound follows the view
        if (_slots.Remove(slot, out var previous)) previous.Delete();
        // The view delegate is handed on so the sound follows the view. If New gives no sound, the
        // slot stays empty.
        if (sounds.New(sound, view(), view) is { } played) _slots[slot] = played;
    }

    public void StopAllSounds()
    {
        // Deletes every slot sound, then empties the map, so old sounds are not deleted twice
        // later.
        foreach (var played in _slots.Values) played.Delete();
        _slots.Clear();
        ClearSoundSequence();
    }

    public void ClearSoundSequence()
    {
        while (_sequence.Count > 0) DeleteFirst();
    }

    public void AddSoundToSequence(string sound, float timeToPlay)
    {
        ArgumentNullException.ThrowIfNull(sound);

        // Names longer than SequenceNameLength, or sounds added once SequenceLength entries are
        // queued, are dropped without notice. This keeps the queue at ten entries at most.
        if (sound.Length > SequenceNameLength || _sequence.Count >= SequenceLength) return;
        _sequence.Add(new SequencedSound(sound, timeToPlay));
    }

    /// <summary>
    /// Plays the queued sounds in turn: the head stays while it is alive and has not passed
    /// its time to play (a time that is not positive never runs out); once it is done it is
    /// dropped and the next one starts.
    /// </summary>
    public void MaintainSoundSequence()
    {
        // Only the head can be playing. A head with no sound yet has not been started, so the loop
        // stops and that head starts below.
        while (_sequence.Count > 0)
        {
            var head = _sequence[0];
            var sound = head.Sound;
            if (sound is null) break;
            var delay = head.TimeToPlay;
            // The head keeps playing while its sound is alive and, for a positive time, until
            // Seconds passes that time. A time of zero or less never runs out, so only the sound
            // ending moves the queue on.
            if (sound.IsAlive && (delay <= 0f || sound.Seconds <= delay)) return;
            DeleteFirst();
        }
        // After the finished heads are dropped, the new head is started once. Giving it a sound
        // makes the next call wait on it.
        if (_sequence.Count > 0)
            _sequence[0] = _sequence[0] with
            {
                Sound = sounds.New(_sequence[0].Name, view(), view, false),
            };
    }

    public void ShowOverlay(Igi2ZoomTask zoom) => Overlay = zoom;

    public void RemoveOverlay() => Overlay = null;

    /// <summary>
    /// The zoom overlay currently shown, or null when none is.
    /// </summary>
    public Igi2ZoomTask? Overlay { get; private set; }

    public void PlayViewSound(string sound) => sounds.New(sound, view(), view);

    private void DeleteFirst()
    {
        // Deletes the sound before the entry is removed, so a started sound is not left playing
        // once it leaves the queue.
        _sequence[0].Sound?.Delete();
        _sequence.RemoveAt(0);
    }

    private readonly record struct SequencedSound(string Name, float TimeToPlay, Igi2Sound? Sound = null);
}
