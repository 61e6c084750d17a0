/*
 * Builds a one-level task tree with Door tasks declared on a manual-time loop, lets
 * DoorRegistry.Build read them, and drives every door by calling the registry's Tick a counted
 * number of times. The tests check swing timing and the one-shot open cue through a sound sink,
 * the return to the state recorded by MarkLevelStart, a lift reversed mid-climb, and a door whose
 * task sits under another door's task getting that door as Parent while keeping its own swing.
 */
using FentaTec.Core.Numerics;
using FentaTec.Engine.Flow;
using FentaTec.Engine.Tasks;
using FentaTec.Engine.Time;
using FentaTec.Game.Flow;
using FentaTec.Game.World;

namespace FentaTec.Tests.Igi1;

/// <summary>
/// A level's doors as the mission ticks them: the registry reads every Door task the level declares,
/// a door latched open swings to its stop over its open time and sounds its open cue once there, a
/// door latched shut swings back, and a retried level puts its doors back as the level began.
/// </summary>
public sealed class DoorRegistryTests
{
    /// <summary>
    /// Declares the Door type with the three parameters the registry reads and creates one door
    /// task under a level task; the task is returned so a test can check that the registry's door
    /// wraps that same task.
    /// </summary>
    private static (DoorRegistry Doors, GameTask Task) Level(float maxAngle, float openSeconds)
    {
        GameLoop loop = new(new ManualTimeSource());
        Igi1LevelTaskTypes.RegisterFlow(loop.Types);
        TaskType door = loop.Types.Declare(DoorTask.TypeName, [
            new TaskParameter("Position start", ScriptParamType.Real64x3),
            new TaskParameter("Max angle", ScriptParamType.Real32),
            new TaskParameter("Open time", ScriptParamType.Real32),
        ]);
        GameTask level = loop.Tasks.New(loop.Flow, loop.Types.Get(EngineTaskTypes.Level));
        GameTask task = loop.Tasks.New(level, door, new Dictionary<string, object>
        {
            ["Position start"] = new Vector3d(8192, 4096, 0),
            ["Max angle"] = maxAngle,
            ["Open time"] = openSeconds,
        });
        return (DoorRegistry.Build(level), task);
    }

    private static void Tick(DoorRegistry doors, int ticks)
    {
        for (int tick = 0; tick < ticks; tick++)
            doors.Tick();
    }

    [Fact]
    public void A_door_latched_open_swings_to_its_stop_over_its_open_time_and_back()
    {
        var (doors, task) = Level(maxAngle: 90f, openSeconds: 1f);
        PlacedDoor door = Assert.Single(doors.Doors);
        Assert.Same(task, door.Task);
        List<DoorSoundEvent> cues = [];
        doors.SetSoundSink((_, cue) => cues.Add(cue));

        door.State.CommandOpen();
        // One second is thirty ticks of three degrees each.
        Tick(doors, 29);
        // After 29 ticks of 3 degrees the door stands at 87 degrees, short of its 90-degree stop;
        // the thirtieth tick reaches it.
        Assert.False(door.State.IsFullyOpen);
        Tick(doors, 1);
        Assert.True(door.State.IsFullyOpen);
        Assert.Equal(90f, door.State.AngleDegrees, 3);
        // Five further ticks at the stop must not sound the open cue again, so the count stays at
        // 1.
        Tick(doors, 5);
        Assert.Equal(1, cues.Count(cue => cue == DoorSoundEvent.Open));

        // Closing takes the same thirty ticks back to 0 and adds a Close cue.
        door.State.CommandClosed();
        Tick(doors, 30);
        Assert.True(door.State.IsFullyClosed);
        Assert.Equal(0f, door.State.AngleDegrees);
        Assert.Contains(DoorSoundEvent.Close, cues);
    }

    [Fact]
    public void A_retried_level_puts_its_doors_back_as_the_level_began()
    {
        // A -60 stop over half a second is fifteen ticks of 4 degrees each, swinging the negative
        // way.
        var (doors, _) = Level(maxAngle: -60f, openSeconds: 0.5f);
        PlacedDoor door = Assert.Single(doors.Doors);
        // The start state is recorded while the door is still closed and uncommanded, and that is
        // what the reset restores.
        doors.MarkLevelStart();

        door.State.CommandOpen();
        Tick(doors, 15);
        // The stop's sign is the swing's direction.
        Assert.True(door.State.IsFullyOpen);
        Assert.Equal(-60f, door.State.AngleDegrees, 3);

        // The reset drops the open command and sets the angle straight back to 0 without ticking;
        // the door reports fully closed only after the next tick.
        doors.ResetToLevelStart(null!);
        Assert.False(door.State.IsCommandedOpen);
        Assert.Equal(0f, door.State.AngleDegrees);
        Tick(doors, 1);
        Assert.True(door.State.IsFullyClosed);
    }

    [Fact]
    public void A_lift_sent_back_between_floors_returns_to_the_floor_it_left()
    {
        // Two floors ten metres apart; the car climbs at one metre a second.
        ElevatorState lift = new(Vector3d.Zero, [new(1, Vector3d.Zero), new(2, new Vector3d(0, 0, 40960))], 4096, 4096);
        // One tick with floor-up pressed starts the climb, and an idle tick carries the car off Z
        // 0.
        lift.Tick(true, floorUp: true, floorDown: false);
        lift.Tick(true, floorUp: false, floorDown: false);
        Assert.True(lift.Position.Z > 0);

        // Pressing floor-down between floors reverses the car; sixty idle ticks cover the short
        // way back, after which it is at floor index 0 with no target floor.
        lift.Tick(true, floorUp: false, floorDown: true);
        for (int tick = 0; tick < 60; tick++)
            lift.Tick(true, floorUp: false, floorDown: false);
        Assert.Equal(Vector3d.Zero, lift.Position);
        Assert.Equal(0, lift.CurrentFloorIndex);
        Assert.Null(lift.TargetFloorIndex);
    }

    [Fact]
    public void A_door_hung_off_a_moving_door_keeps_its_own_swing()
    {
        GameLoop loop = new(new ManualTimeSource());
        Igi1LevelTaskTypes.RegisterFlow(loop.Types);
        // This declaration adds a Model parameter so the outer door can carry "frame"; the second
        // door's task is created under the frame's task, and the registry lists the outer door
        // first.
        TaskType type = loop.Types.Declare(DoorTask.TypeName, [
            new TaskParameter("Position start", ScriptParamType.Real64x3),
            new TaskParameter("Max angle", ScriptParamType.Real32),
            new TaskParameter("Open time", ScriptParamType.Real32),
            new TaskParameter("Model", ScriptParamType.VarString),
        ]);
        GameTask level = loop.Tasks.New(loop.Flow, loop.Types.Get(EngineTaskTypes.Level));
        GameTask frame = loop.Tasks.New(level, type, new Dictionary<string, object>
        {
            ["Position start"] = new Vector3d(8192, 4096, 0),
            ["Max angle"] = 90f,
            ["Open time"] = 1f,
            ["Model"] = "frame",
        });
        loop.Tasks.New(frame, type, new Dictionary<string, object>
        {
            ["Position start"] = new Vector3d(8192, 8192, 0),
            ["Max angle"] = 90f,
            ["Open time"] = 1f,
        });
        DoorRegistry doors = DoorRegistry.Build(level);
        PlacedDoor parent = doors.Doors[0], child = doors.Doors[1];
        Assert.Same(parent, child.Parent);

        // The hung door opens fully (thirty ticks at one second) before the outer door starts,
        // which then moves for ten ticks, a third of its swing.
        child.State.CommandOpen();
        Tick(doors, 30);
        parent.State.CommandOpen();
        Tick(doors, 10);

        // The hung door stays a quarter turn from the door it hangs off while that one swings.
        Matrix3f a = parent.DrawOrientation, b = child.DrawOrientation;
        // The dot product of the two matrices' first rows is the cosine of the angle between them,
        // so 0 to three places means they are 90 degrees apart.
        Assert.Equal(0f, a.M11 * b.M11 + a.M12 * b.M12 + a.M13 * b.M13, 3);
    }
}
