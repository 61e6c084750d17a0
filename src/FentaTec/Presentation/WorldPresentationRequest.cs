using FentaTec.Core.Diagnostics;
using FentaTec.Engine.Resources;
using FentaTec.Rendering;

namespace FentaTec.Presentation;

/// <summary>The shared creation inputs every presenter factory takes.</summary>
public readonly record struct WorldPresentationRequest(IGraphicsDevice Device, ResourceRegistry Resources,
    IFentaTecLogger Logger);
