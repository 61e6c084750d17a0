using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Core.Titles;
using FentaTec.Rendering;

namespace FentaTec.Host;

/// <summary>
/// What a restart carries across a renderer switch: the mission and its
/// conditions and clock, and optionally the player pose, a frame from the
/// previous renderer, the target backend, the shell tab, the title and the
/// data root.
/// </summary>
public sealed record RendererSwitch(
    int MissionId,
    MissionConditions Conditions,
    float TimeHours,
    RendererSwitchPose? Pose,
    RendererSwitchFrame? Frame = null,
    RendererBackend? Target = null,
    string? ShellTab = null,
    GameTitle? Title = null,
    string? DataRoot = null);

/// <summary>The player body carried across a renderer switch.</summary>
public readonly record struct RendererSwitchPose(
    Vector3d Position, float Yaw, float Pitch, bool Flying);

/// <summary>
/// One previous renderer's frame, handed across the switch as pixels.
/// </summary>
public sealed record RendererSwitchFrame(
    int Width, int Height, Bgra32[] Pixels);
