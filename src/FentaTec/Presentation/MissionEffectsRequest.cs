using FentaTec.Engine.Resources;
using FentaTec.Engine.Vfs;
using FentaTec.Game.World;
using FentaTec.Rendering;

namespace FentaTec.Presentation;

/// <summary>Bundled inputs for the gameplay-driven effect sync.</summary>
public readonly record struct MissionEffectsRequest(
    IGraphicsDevice Device,
    ResourceRegistry Resources,
    VirtualFileSystem FileSystem,
    IMissionGameplay Gameplay);
