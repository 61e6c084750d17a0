using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Igi2.Ai;
using FentaTec.Game.Igi2.Collision;
using FentaTec.Game.Igi2.Humans;
using FentaTec.Game.Igi2.Player;
using FentaTec.Game.Igi2.Soldiers;
using FentaTec.Game.Igi2.Weapons;
using FentaTec.Game.Igi2.World;
using FentaTec.Game.Physics;
using FentaTec.Game.World;

namespace FentaTec.Tests.Igi2;

/// <summary>
/// A level's explosion goes off among its soldiers: the ones inside its full range take the whole
/// damage, the ones in the falloff ring a share of it, and the ones past it nothing.
/// </summary>
public sealed class Igi2ExplosionTests
{
    private sealed class Level : GameTask;

    /// <summary>A level with no collision, sound or screen: every service answers that nothing is there; the sounds started are kept.</summary>
    internal sealed class QuietSurroundings : IIgi2HumanSurroundings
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
        public List<string> Started { get; } = [];
        public IIgi2SoundInstance? StartSound(string name) { Started.Add(name); return null; }
    }

    /// <summary>Soldiers spawned from their tasks at the given distances along X, each with ten hit points.</summary>
    private static IReadOnlyList<Igi2HumanSoldier> Spawn(params double[] distances)
    {
        var level = new Level();
        var tasks = distances.Select(x => new Igi2HumanSoldierTask { Position = new Vector3d(x, 0, 0) }).ToList();
        foreach (var task in tasks)
            level.AppendChild(task);
        Igi2Soldiers.Spawn(level,
            (_, rig) => (new QuietSurroundings(), new Igi2NoWeaponControl(),
                new Igi2HumanAnimation(null, rig, Igi2SoldierStateAnimations.Table, () => [])),
            _ => null, new IgiRandom());
        float[] table = new float[Igi2HumanDamage.PartCount];
        Array.Fill(table, 1f);
        foreach (var task in tasks)
        {
            task.Body!.AfterLoad(table);
            task.Body.Damage.MaxDamage = 10f;
        }
        return [.. tasks.Select(task => task.Body!)];
    }

    /// <summary>An explosion world over an empty level: nothing stands between a blast and its targets.</summary>
    private static Igi2ExplosionWorld World(DynamicTasks dynamic) =>
        new(new IgiRandom(), new Igi2CollisionWorld([], null!), new Igi2GameMaterials(), dynamic);

    [Fact]
    public void AnExplosionDamagesTheSoldiersInItsRangeByTheirDistanceAndSparesTheRest()
    {
        // Soldiers have a radius of 1: the first stands inside the full range, the second half way
        // across the falloff ring, the third past it.
        var soldiers = Spawn(0, 4097 + 2048, 4097 + 4096 + 100);
        var dynamic = new DynamicTasks();
        var world = World(dynamic);
        foreach (var soldier in soldiers)
            world.AddTarget(soldier);

        world.New(new Vector3d(0, 0, 0), 1, 1, 10f, 4096f, 4096f, 0f, 0, 0, null!, string.Empty,
            string.Empty, -1, 0, 0f, null, null, Igi2ExplosionFalloff.Linear);
        // Nothing is struck before the explosion's first period runs out.
        Assert.All(soldiers, soldier => Assert.Equal(0f, soldier.Damage.Damage));

        dynamic.Run();

        Assert.Equal(10f, soldiers[0].Damage.Damage);
        Assert.True(soldiers[0].IsDead);
        Assert.Equal(5f, soldiers[1].Damage.Damage, 1e-4f);
        Assert.False(soldiers[1].IsDead);
        Assert.Equal(0f, soldiers[2].Damage.Damage);
        // The explosion went off once and is gone.
        Assert.Empty(dynamic.Tasks.OfType<Igi2Explosion>());
    }

    [Theory]
    // Inside the full range the whole damage, whatever the falloff.
    [InlineData(3000d, Igi2ExplosionFalloff.Linear, 8f)]
    [InlineData(3000d, Igi2ExplosionFalloff.Exponential, 8f)]
    // A quarter of the way across the ring: three quarters linear, nine sixteenths exponential.
    [InlineData(4097d + 1024d, Igi2ExplosionFalloff.Linear, 6f)]
    [InlineData(4097d + 1024d, Igi2ExplosionFalloff.Exponential, 4.5f)]
    // Past the ring's far edge, nothing.
    [InlineData(4097d + 4096d + 16d, Igi2ExplosionFalloff.Linear, 0f)]
    [InlineData(20000d, Igi2ExplosionFalloff.Exponential, 0f)]
    public void TheBlastFallsOffAcrossItsRingByItsFalloff(double distance, Igi2ExplosionFalloff falloff, float damage)
    {
        var hit = new Igi2ExplosionHit(null, new Vector3d(0, 0, 0), -1, 8f, 4096f, 4096f,
            Igi2ExplosionWorld.ShakeTime, new Igi2WeaponTypeTask(), null, falloff);

        // The distance is taken in single precision, so a share carries its last bits of rounding.
        Assert.Equal(damage, Igi2ExplosionWorld.Reach(in hit, new Vector3d(distance, 0, 0), 1f).F, 1e-4f);
    }
}
