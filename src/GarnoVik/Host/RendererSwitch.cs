/*
 * Immutable request to switch renderers for one mission; the frame, target backend and shell tab
 * default to null when left out.
 */
using GarnoVik.Rendering;
namespace GarnoVik.Host;

public sealed record RendererSwitch(
int MissionId,
MissionConditions Conditions,
float TimeHours,
RendererSwitchPose? Pose,
RendererSwitchFrame? Frame = null,
RendererBackend? Target = null,
string? ShellTab = null);
