using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;

namespace FentaTec.Game.Igi1.Computer;

/// <summary>One live object shown on the computerised map.</summary>
/// <param name="Task">The underlying level task (alarm, lift, trigger…).</param>
/// <param name="Kind">Render role.</param>
/// <param name="Position">World position projected onto the map.</param>
/// <param name="Yaw">Heading radians (arrows and directional buttons).</param>
/// <param name="Radius">World extent (triggers / lifts).</param>
public readonly record struct ComputerObject(
    GameTask Task,
    ComputerObjectKind Kind,
    Vector3d Position,
    float Yaw,
    float Radius)
{
    /// <summary>0 green, 1 blue, 2 red team (buttons).</summary>
    public int Team { get; init; } = 0;

    /// <summary>Alarms: armed and not destroyed.</summary>
    public bool IsLive { get; init; } = false;

    /// <summary>Alarms: destroyed.</summary>
    public bool IsExploded { get; init; } = false;

    /// <summary>Alarms: backed by a remote control.</summary>
    public bool IsRemote { get; init; } = false;

    /// <summary>Lift hilight frame selector (records <c>nInt1</c>).</summary>
    public int Frame { get; init; } = 0;

    /// <summary>Variable-name label shown while a name mode is on.</summary>
    public string Name { get; init; } = "";
}
