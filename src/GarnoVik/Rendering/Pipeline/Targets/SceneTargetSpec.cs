using GarnoVik.Rendering.Rhi;

namespace GarnoVik.Rendering.Pipeline.Targets;

/// <summary>
/// Inputs for one scene target definition.
/// </summary>
public readonly record struct SceneTargetSpec(
    SceneTargetId Id,
    RhiTextureFormat Format,
    SceneTargetScale Scale,
    RhiTextureUsage Usage,
    SceneTargetHistory History = SceneTargetHistory.None);
