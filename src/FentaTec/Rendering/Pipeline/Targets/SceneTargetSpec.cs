using FentaTec.Rendering.Rhi;

namespace FentaTec.Rendering.Pipeline.Targets;

/// <summary>
/// What one scene target needs — its contract, not its size or texture. All semantic; a backend
/// names no targets itself.
/// </summary>
public readonly record struct SceneTargetSpec(
    SceneTargetId Id,
    RhiTextureFormat Format,
    SceneTargetScale Scale,
    RhiTextureUsage Usage,
    SceneTargetHistory History = SceneTargetHistory.None);
