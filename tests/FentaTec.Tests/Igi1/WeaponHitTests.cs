using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;
using FentaTec.Formats.Animation;
using FentaTec.Game.Igi1.Ai;
using FentaTec.Game.Igi1.Player;
using FentaTec.Game.Player;
using FentaTec.Game.Weapons;

namespace FentaTec.Tests.Igi1;

/// <summary>
/// A gun's round as the game carries it: fired from the held gun, met against the soldier's body,
/// and taken by the soldiers' damage as the wound it deals and the shot it credits.
/// </summary>
public sealed class WeaponHitTests
{
    private const double Metre = 4096.0;

    private static readonly WeaponType Rifle = new()
    {
        WeaponId = 1,
        Category = WeaponCategory.Gun,
        DamageFactor = 0.1f,
        BulletsPerRound = 1,
        RoundsPerClip = 30,
        MaximumRoundsPerBurst = 3,
        RoundsPerMinute = 600,
        MuzzleVelocity = 700f,
        EffectiveRange = 100f,
    };

    private static readonly Vector3d Muzzle = new(0, 0, 1.5 * Metre);

    private static SoldierView SoldierAt(Vector3d feet)
    {
        var skeleton = BoneSkeleton.Create([BoneSkeleton.NoParent], [Vector3f.Zero]);
        var task = new HumanSoldierTask { BoneHierarchy = skeleton.Id, Position = feet };
        return new SoldierView(task, BoneAnimationSet.Create(skeleton));
    }

    /// <summary>Holds the trigger while the gun cycles, until it may fire again.</summary>
    private static void Cycle(HeldGun gun)
    {
        for (int tick = 0; tick < 30 && gun.State.CooldownTicks != 0; tick++)
            gun.Tick(true);
    }

    /// <summary>Fires one round along <paramref name="forward"/> and hands it to the soldiers' damage if it meets the body.</summary>
    private static bool Shoot(HeldGun gun, Vector3f forward, SoldierView soldier, SoldierDamage damage, ShotTally tally)
    {
        GunFireResult shot = gun.Fire(true, Muzzle, forward, Vector3f.UnitX, Vector3f.UnitZ, new IgiRandom(1));
        Assert.True(shot.Fired);
        GunProjectile bullet = Assert.Single(shot.Projectiles);
        Vector3d end = bullet.Origin + new Vector3d(bullet.Direction.X, bullet.Direction.Y, bullet.Direction.Z) * bullet.RangeInUnits;
        if (!HumanHitTest.TryCast(bullet.Origin, end, soldier.Position, new Vector3f(0, -1, 0), null, out HumanHit met))
            return false;
        damage.TakeRound(soldier, new Igi1WeaponHit(met, bullet.Origin, end, gun.Weapon.DamageFactor, gun.Weapon.Category,
            Shooter: null, FromPlayer: true, Credit: tally));
        return true;
    }

    [Fact]
    public void A_round_fired_at_a_soldier_wounds_him_and_credits_the_shooter()
    {
        var context = new SoldierContext(NullLogger.Instance);
        var damage = new SoldierDamage(context, new SoldierFootsteps(context), (_, _, _) => { });
        var soldier = SoldierAt(new Vector3d(0, 10 * Metre, 0));
        var gun = new HeldGun(Rifle);
        var tally = new ShotTally();

        Assert.True(Shoot(gun, Vector3f.UnitY, soldier, damage, tally));
        float first = soldier.Health.Damage;
        Assert.True(first > 0f);
        Assert.False(soldier.Health.IsDead);

        // A second round adds its own wound to the first.
        Cycle(gun);
        Assert.True(Shoot(gun, Vector3f.UnitY, soldier, damage, tally));
        Assert.True(soldier.Health.Damage > first);
        Assert.Equal(2, tally.SoldierHits);
        Assert.Equal(0, tally.Kills);
    }

    [Fact]
    public void A_round_on_a_dead_soldier_kills_him_no_second_time()
    {
        var context = new SoldierContext(NullLogger.Instance);
        var damage = new SoldierDamage(context, new SoldierFootsteps(context), (_, _, _) => { });
        var soldier = SoldierAt(new Vector3d(0, 10 * Metre, 0));
        var tally = new ShotTally();

        // A fresh gun for each round, so no burst limit holds the trigger back.
        for (int round = 0; round < 200 && soldier.Health?.IsDead != true; round++)
            Assert.True(Shoot(new HeldGun(Rifle), Vector3f.UnitY, soldier, damage, tally));
        Assert.True(soldier.Health!.IsDead);
        int hits = tally.SoldierHits;

        Assert.True(Shoot(new HeldGun(Rifle), Vector3f.UnitY, soldier, damage, tally));
        Assert.Equal(1, tally.Kills);
        Assert.Equal(hits, tally.SoldierHits);
    }

    [Fact]
    public void A_round_fired_past_the_soldier_leaves_him_unhurt()
    {
        var context = new SoldierContext(NullLogger.Instance);
        var damage = new SoldierDamage(context, new SoldierFootsteps(context), (_, _, _) => { });
        var soldier = SoldierAt(new Vector3d(0, 10 * Metre, 0));
        var tally = new ShotTally();

        // Aimed the other way: the round never crosses his body.
        Assert.False(Shoot(new HeldGun(Rifle), new Vector3f(0, -1, 0), soldier, damage, tally));
        Assert.Null(soldier.Health);
        Assert.Equal(0, tally.Hits);
    }

    [Fact]
    public void The_gun_fires_no_more_than_its_burst_while_the_trigger_stays_held()
    {
        var gun = new HeldGun(Rifle);
        var random = new IgiRandom(1);
        int fired = 0;
        for (int press = 0; press < 5; press++)
        {
            if (gun.Fire(true, Muzzle, Vector3f.UnitY, Vector3f.UnitX, Vector3f.UnitZ, random).Fired)
                fired++;
            Cycle(gun);
        }

        Assert.Equal(Rifle.MaximumRoundsPerBurst, fired);
    }
}
