using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Igi2.Ai;
using FentaTec.Game.Igi2.Animation;
using FentaTec.Game.Igi2.Collision;
using FentaTec.Game.Igi2.Humans;
using FentaTec.Game.Igi2.Player;
using FentaTec.Game.Igi2.Soldiers;
using FentaTec.Game.Igi2.Weapons;
using FentaTec.Game.Physics;

namespace FentaTec.Tests.Igi2;

/// <summary>
/// A level's soldier, spawned from his task and given his type's damage table after the load,
/// takes a shot: the struck part's multiplier scales the damage, and the shot that fills his
/// hit points kills him.
/// </summary>
public sealed class Igi2SoldierShotTests
{
    private sealed class Level : GameTask;

    /// <summary>A level with no collision, sound or screen: every service answers that nothing is there.</summary>
    private sealed class QuietSurroundings : IIgi2HumanSurroundings
    {
        public bool IsOnElevator => false;
        public IIgi2CollisionQuery? Collision => null;
        public bool FitsLyingFlat() => true;
        public void SendLandingEvent() { }
        public bool IsUnderWater(out float depth) { depth = 0f; return false; }
        public void StirWater(bool isRunning) { }
        public Vector3f? PushOnConveyor(IWorldCollider? ground, WorldIntersection footing) => null;
        public string LandingSound(int material) => string.Empty;
        public void PlaySound(string name) { }
        public void ShowStatusMessage(string key) { }
        public IIgi2SoundInstance? StartSound(string name) => null;
    }

    private static Igi2HumanSoldier SpawnOne()
    {
        var level = new Level();
        var task = new Igi2HumanSoldierTask { Position = new Vector3d(4096, 8192, 0) };
        level.AppendChild(task);
        Igi2Soldiers.Spawn(level,
            (_, rig) => (new QuietSurroundings(), new Igi2NoWeaponControl(),
                new Igi2HumanAnimation(null, rig, Igi2SoldierStateAnimations.Table, () => [])),
            _ => null, new IgiRandom());
        return task.Body!;
    }

    private static Igi2WeaponHit Shot(float damage) =>
        new(new WorldIntersection(), damage, new Vector3f(0f, 1f, 0f), null,
            new Igi2WeaponTypeTask(), new Igi2AmmoTypeTask());

    [Fact]
    public void TheStruckPartsMultiplierScalesTheShotAndTheShotThatFillsHisHitPointsKillsHim()
    {
        Igi2HumanSoldier soldier = SpawnOne();
        float[] table = new float[Igi2HumanDamage.PartCount];
        Array.Fill(table, 1f);
        // A body without a model is struck on its first part.
        table[(int)Igi2DamagePart.RightFoot] = 0.5f;
        soldier.AfterLoad(table);
        soldier.Damage.MaxDamage = 10f;

        soldier.WeaponHit(Shot(8f));

        Assert.Equal(4f, soldier.Damage.Damage);
        Assert.Equal(4f, soldier.Damage.PartDamage(Igi2DamagePart.RightFoot));
        Assert.False(soldier.IsDead);

        soldier.WeaponHit(Shot(12f));

        Assert.Equal(10f, soldier.Damage.Damage);
        Assert.True(soldier.IsDead);
    }

    [Fact]
    public void ADamageTableNotCoveringEveryPartIsRefused()
    {
        Igi2HumanSoldier soldier = SpawnOne();

        Assert.Throws<ArgumentException>(() => soldier.AfterLoad(new float[Igi2HumanDamage.PartCount - 1]));
    }
}
