/*
 * Round-trips game state through SaveSlots files kept in a temporary directory. The first test
 * fills a GrenadeSimulation with a grenade in flight and a part-armed mine, then saves slot 2
 * through a Grenades section bound to Exchange. It then clears the simulation, loads the slot and
 * compares the state field by field. The second test saves under version 2 and expects a version 3
 * reader to reject the slot. The third writes a single named part of a task and checks that
 * loading sends the data back into that part.
 */
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Saves;
using FentaTec.Game.Weapons;

namespace FentaTec.Tests.Game;

/// <summary>
/// A mission save through its slot files: the player's grenades in flight and laid mines go out
/// in a section of the save script and come back to the same state when the slot is loaded.
/// </summary>
public sealed class SaveRoundTripTests : IDisposable
{
    /// <summary>
    /// xUnit makes a class instance per test, so each test gets a fresh directory and Dispose
    /// removes it.
    /// </summary>
    private readonly DirectoryInfo _root = Directory.CreateTempSubdirectory("fentatec-saves-");

    public void Dispose() => _root.Delete(recursive: true);

    private sealed class Level : GameTask;

    [Fact]
    public void GrenadesAndMinesWrittenToASlotLoadBackToTheSameState()
    {
        var grenades = new GrenadeSimulation();
        Assert.True(grenades.SpawnWithVelocity(new Vector3d(4096, -2048, 512), new Vector3f(120f, 0f, 60f),
            GrenadeExplosionType.Flashbang, fuseTicks: 75, radiusMetres: 6f));
        var laid = new PlacedMine(new Vector3d(8192, 1024, 0), Matrix3f.Identity, "mine_model",
            armSeconds: 1f, countdownSeconds: 0.5f, activateRadiusMetres: 1.5f, explosionRadiusMetres: 4f);
        grenades.Lay(laid);
        // A few ticks into its arming delay, so the save holds a fuse part-way through.
        for (int tick = 0; tick < 7; tick++) laid.Run();
        int armLeft = laid.Fuse.ArmTicks;
        // 23 is 30 - 7, so the one-second arm delay is counted here as 30 ticks.
        Assert.Equal(23, armLeft);

        var context = new SaveContext
        {
            Version = 3,
            Sections = [new ExchangedSection("Grenades", grenades.Exchange)],
        };
        var slots = new SaveSlots(_root.FullName, "saves", ".sav", 3);
        var owner = new SaveOwner(Profile: 0, Difficulty: 0, Mission: 4);
        Level level = new();
        Assert.True(slots.Save(owner, 2, level, ticks: 900, context));

        // Emptying the simulation before the load makes the later asserts prove the state came
        // from the file.
        grenades.Clear();
        Assert.Empty(grenades.Mines);

        SaveInfo info = slots.Load(owner, 2, level, context);
        // Expected to carry the context's version, the owner's mission, the saved tick count and a
        // valid flag.
        Assert.Equal(new SaveInfo(3, 4, 900, true), info);

        LiveGrenade grenade = Assert.Single(grenades.Grenades);
        Assert.Equal((new Vector3d(4096, -2048, 512), new Vector3f(120f, 0f, 60f), GrenadeExplosionType.Flashbang, 75),
            (grenade.Position, grenade.Velocity, grenade.Type, grenade.FuseTicks));
        PlacedMine mine = Assert.Single(grenades.Mines);
        // Compared field by field rather than by reference.
        Assert.Equal((laid.Position, laid.Model, laid.ExplosionRadiusUnits), (mine.Position, mine.Model, mine.ExplosionRadiusUnits));
        // The arm ticks must come back as the 23 left at save time, not as the full delay.
        Assert.Equal((armLeft, laid.Fuse.CountdownTicks, laid.Fuse.ActivateRadiusMetres),
            (mine.Fuse.ArmTicks, mine.Fuse.CountdownTicks, mine.Fuse.ActivateRadiusMetres));
    }

    [Fact]
    public void ASaveOfAnOlderVersionDoesNotLoad()
    {
        var grenades = new GrenadeSimulation();
        // A mine is saved so that an empty Mines after the refused load shows none of the old data
        // was read in.
        grenades.Lay(new PlacedMine(new Vector3d(1, 2, 3), Matrix3f.Identity, "m"));
        var old = new SaveContext { Version = 2, Sections = [new ExchangedSection("Grenades", grenades.Exchange)] };
        var slots = new SaveSlots(_root.FullName, "saves", ".sav", 3);
        var owner = new SaveOwner(0, 0, 1);
        Assert.True(slots.Save(owner, 0, new Level(), 10, old));
        grenades.Clear();

        var current = new SaveContext { Version = 3, Sections = [new ExchangedSection("Grenades", grenades.Exchange)] };
        // Check is expected to refuse the slot by itself, before any load is tried.
        Assert.False(slots.Check(owner, 0).IsValid);
        Assert.False(slots.Load(owner, 0, new Level(), current).IsValid);
        Assert.Empty(grenades.Mines);
    }

    /// <summary>A saved number, standing as a task's part or as a task of its own.</summary>
    private sealed class Count : ISavedState
    {
        public int Value { get; set; }
        public void WriteState(StateWriter writer) => writer.Int(Value);
        public void ReadState(StateReader reader) => Value = reader.Int();
    }

    /// <summary>
    /// Carrier lists a saved part named Weapon, the same name its child task's type is registered
    /// under.
    /// </summary>
    private sealed class Carrier : GameTask, ISavedState
    {
        public Count Weapon { get; } = new();
        public IReadOnlyList<SavedPart> SavedParts => [new SavedPart("Weapon", Weapon)];
        public void WriteState(StateWriter writer) { }
        public void ReadState(StateReader reader) { }
    }

    private sealed class Weapon : GameTask, ISavedState
    {
        public Count Count { get; } = new();
        public void WriteState(StateWriter writer) => Count.WriteState(writer);
        public void ReadState(StateReader reader) => Count.ReadState(reader);
    }

    [Fact]
    public void APartWrittenAloneLoadsBackIntoThePartNotIntoAChildOfItsType()
    {
        var types = new TaskTypeRegistry(null);
        var tree = new TaskTree(types, new LevelTask());
        var carrier = (Carrier)tree.New(tree.Root, types.Register<Carrier>("Carrier"));
        var child = (Weapon)tree.New(carrier, types.Register<Weapon>("Weapon"));
        tree.TryBindId(1, carrier);
        carrier.Weapon.Value = 7;
        var context = new SaveContext { Version = 3 };
        // Writes only the carrier's Weapon part; the null-forgiving operator marks that a null
        // script is not expected here.
        string script = SaveScript.CreatePart(carrier, "Weapon", new SaveInfo(3, 1, 0, true), context)!;

        // Zeroing the part lets the assert show that the load wrote 7 back.
        carrier.Weapon.Value = 0;
        SaveScript.Load(script, tree.Root, context);

        // The child's count staying 0 shows the part's data did not land in the Weapon child task.
        Assert.Equal((7, 0), (carrier.Weapon.Value, child.Count.Value));
    }
}
