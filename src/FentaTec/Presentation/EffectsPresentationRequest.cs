using FentaTec.Core.Diagnostics;
using FentaTec.Engine.Resources;
using FentaTec.Engine.Vfs;
using FentaTec.Rendering;

namespace FentaTec.Presentation;

/// <summary>
/// What an effects cue needs to build its textures. The logger is optional — null means quiet.
/// </summary>
public readonly record struct EffectsPresentationRequest(IGraphicsDevice Device, ResourceRegistry Resources, IFentaTecLogger? Logger);
