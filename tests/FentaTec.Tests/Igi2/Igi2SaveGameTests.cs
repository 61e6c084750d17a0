/*
 * Saves a task tree to a script and loads it back after the referenced task has been deleted. The
 * reference must read as null, and the reader must stay in step so the number written after it
 * still loads.
 */
using FentaTec.Engine.Tasks;
using FentaTec.Game.Igi2.Saves;
using FentaTec.Game.Igi2.Scripting;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Tests.Igi2;

/// <summary>A level's tasks written to a save script and read back from it.</summary>
public sealed class Igi2SaveGameTests
{
    /// <summary>A task whose state is a reference to another task, then a number.</summary>
    private sealed class Pointer : GameTask, IIgi2Serialized
    {
        public GameTask? Target { get; set; }
        public int Value { get; set; }

        /// <summary>
        /// The reference is written before the number, and ReadState must read them in that same
        /// order, or the number would be read from the reference's place.
        /// </summary>
        public void WriteState(Igi2StateWriter writer)
        {
            writer.TaskReference(Target);
            writer.Int(Value);
        }

        public void ReadState(Igi2StateReader reader)
        {
            Target = reader.TaskReference();
            Value = reader.Int();
        }
    }

    private sealed class Other : GameTask;

    [Fact]
    public void AReferenceToATaskGoneByTheLoadReadsAsNoneAndTheStateAfterItStillLoads()
    {
        var types = new TaskTypeRegistry(null);
        var tree = new TaskTree(types, new LevelTask());
        var pointer = (Pointer)tree.New(tree.Root, types.Register<Pointer>("Pointer"));
        var other = tree.New(tree.Root, types.Register<Other>("Other"));
        tree.TryBindId(1, pointer);
        tree.TryBindId(2, other);
        pointer.Target = other;
        pointer.Value = 7;
        string script = Igi2SaveGame.Create(tree.Root, new Igi2SaveInfo(Igi2SaveInfo.CurrentVersion, 1, 30));

        tree.Delete(other);
        // The value is reset after saving, so a 7 after the load can only come from the script.
        pointer.Value = 0;
        Igi2SaveGame.Load(script, tree.Root, new NativeRegistry(), new Igi2ScriptFunctions());

        Assert.Null(pointer.Target);
        Assert.Equal(7, pointer.Value);
    }
}
