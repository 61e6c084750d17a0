/*
 * Serves rounds fired in a hosted level. Cast first traces the host's scenery, leaving out
 * colliders owned by soldiers. It then asks the soldier simulation for a body hit and keeps
 * whichever stop is nearer. The contact's payload records which kind of stop it was, and Strike
 * dispatches on that payload: a soldier goes to StrikeWithRound, and a scenery collider goes to
 * its IWeaponHitTarget handler. Level material rows become arsenal materials through the
 * materialOf lookup. Sounds and impact effects go to optional callbacks.
 */
using FentaTec.Core.Numerics;
using FentaTec.Game.Igi1.Ai;
using FentaTec.Game.Igi1.Player;
using FentaTec.Game.Igi1.Weapons;
using FentaTec.Game.Weapons;
using FentaTec.Game.Physics;
using FentaTec.Game.Player;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi1.Systems;

// IGI-1: The gun-shot world of a hosted level: rounds strike the level's
// soldiers and its hittable scenery, and their sounds and impact effects are
// handed to the host.
internal sealed class Igi1HostRounds : IGunShotWorld
{
    /// <summary>
    /// Every Cast reuses this one-line trace and refills its slot 0.
    /// </summary>
    private readonly WorldLineTrace _trace = new(1);
    private IHostCollisionWorld _world;
    private SoldierSimulation _soldiers;
    private Igi1Arsenal _arsenal;
    /// <summary>
    /// Maps a level material row to an id in the arsenal's material registry, or to null.
    /// </summary>
    private readonly Func<int, int?> _materialOf;
    private readonly Func<object, bool> _isSoldier;

    public Igi1HostRounds(IHostCollisionWorld world, SoldierSimulation soldiers, Igi1Arsenal arsenal, Func<int, int?> materialOf, Func<object, bool> isSoldier)
    {
        _world = world;
        _soldiers = soldiers;
        _arsenal = arsenal;
        _materialOf = materialOf;
        _isSoldier = isSoldier;
        // DamageScale starts at 1 and is applied only to scenery hits in Strike, never to soldier
        // hits.
        DamageScale = 1f;
    }

    public float DamageScale { get; set; }

    public Action<string, Vector3d>? Sound { get; set; }

    public Action<GunShotRound, GunShotRecord>? Impact { get; set; }

    /// <summary>
    /// The nearest stop along a round's cast from <paramref name="start"/> to <paramref name="limit"/>:
    /// the level's scenery, leaving out the soldiers' own colliders, or a soldier's body, whichever
    /// is nearer.
    /// </summary>
    public bool Cast(GunShotRound round, Vector3d start, Vector3d limit, out GunShotContact contact)
    {
        contact = default;
        bool found = false;
        // Nearest starts at infinity, so a body hit is kept even when the scenery trace misses.
        double nearest = double.PositiveInfinity;

        _trace.Count = 1;
        _trace.Starts[0] = start;
        _trace.Ends[0] = limit;
        // The soldiers are cast against below, through their bodies rather than their colliders.
        _trace.Includes = owner => !_isSoldier(owner);
        WorldIntersection scenery = _trace.Intersections[0];
        // Clearing first keeps an earlier cast's hit from being read as this one's.
        scenery.Clear();
        _world.TraceLines(_trace);
        if (scenery.IsHit)
        {
            contact = new GunShotContact(scenery.Position, scenery.Normal, scenery.Distance,
                Material(scenery.EnterMaterial), Material(scenery.LeaveMaterial), scenery.HitObject is not null, false,
                new LevelContact(scenery.HitObject, scenery.Position, scenery.Normal));
            nearest = scenery.Distance;
            found = true;
        }

        // A shooter that is not a soldier counts as team 1.
        SoldierView? shooter = round.Shooter as SoldierView;
        int team = shooter?.Soldier.Team ?? 1;
        // The body must be strictly nearer. For example, scenery at 12.0 and a body at 12.0 leave
        // the scenery contact in place.
        if (_soldiers.TryCastRoundAtSoldiers(start, limit, shooter, team, out SoldierView struck, out HumanHit body)
            && struck is not null && body.Distance < nearest)
        {
            // A body's unknown material reads as flesh; an exit carries it on the exit side.
            GameMaterial? flesh = body.Material >= 0 && _arsenal.Materials.TryGet(body.Material, out GameMaterial? worn) ? worn
                : _arsenal.Materials.TryGetByName("Flesh", out GameMaterial? named) ? named : null;
            // When neither the body's material nor one named Flesh is found, both material sides
            // are null.
            contact = new GunShotContact(body.Position, body.Normal, body.Distance,
                body.IsExit ? null : flesh, body.IsExit ? flesh : null, true, true, new SoldierContact(struck, body));
            found = true;
        }

        return found;
    }

    public void Strike(GunShotRound round, in GunShotContact contact, Vector3f travel)
    {
        // Travel is an offset from the round's origin, so the hit point is the origin plus travel.
        Vector3d hit = new(round.Origin.X + travel.X, round.Origin.Y + travel.Y, round.Origin.Z + travel.Z);
        switch (contact.Payload)
        {
            case SoldierContact soldier:
                // Soldier hits pass round.DamageFactor on unscaled.
                _soldiers.StrikeWithRound(soldier.View, soldier.Hit, round.Origin, hit, round.Weapon, round.DamageFactor, round.Shooter as SoldierView);
                return;
            case LevelContact level:
                // A collider with no hit-target handler takes the round with no effect.
                if (level.Collider?.Handler is not IWeaponHitTarget target)
                {
                    return;
                }
                float length = MathF.Sqrt(travel.X * travel.X + travel.Y * travel.Y + travel.Z * travel.Z);
                // Dividing by length gives the direction. For example, travel (3,0,4) has length 5
                // and becomes (0.6,0,0.8). A zero travel gives a zero vector instead of dividing
                // by zero.
                Vector3f flight = length > 0f ? new Vector3f(travel.X / length, travel.Y / length, travel.Z / length) : default;
                // Damage is the factor times DamageScale, for example 2 × 0.5 = 1. The shooter's
                // soldier is passed when the shooter is a SoldierView, otherwise null.
                target.WeaponHit(new WeaponHit(level.Position, level.Normal, round.DamageFactor * DamageScale, flight, (round.Shooter as SoldierView)?.Soldier, Context: null, Category: round.Weapon.Category));
                return;
        }
    }

    public void PlaySound(string definition, Vector3d position) => Sound?.Invoke(definition, position);

    public void Effect(GunShotRound round, in GunShotRecord record) => Impact?.Invoke(round, record);

    public AmmoType? AmmunitionOf(FentaTec.Game.Weapons.WeaponType weapon)
        => _arsenal.Ammunition.TryGetByCalibre(weapon.CalibreId, out AmmoType? ammo) ? ammo : null;

    private GameMaterial? Material(int? levelRow)
        => levelRow is { } row && _materialOf(row) is { } materialId && _arsenal.Materials.TryGet(materialId, out GameMaterial? material) ? material : null;

    /// <summary>
    /// The explicit interface implementations forward to the public methods.
    /// </summary>
    void IGunShotWorld.Strike(GunShotRound round, in GunShotContact contact, Vector3f travel) => Strike(round, in contact, travel);

    void IGunShotWorld.Effect(GunShotRound round, in GunShotRecord record) => Effect(round, in record);

    /// <summary>
    /// These payloads ride inside GunShotContact from Cast to Strike, where the switch tells them
    /// apart.
    /// </summary>
    private sealed record LevelContact(IWorldCollider? Collider, Vector3d Position, Vector3f Normal);

    private sealed record SoldierContact(SoldierView View, HumanHit Hit);
}
