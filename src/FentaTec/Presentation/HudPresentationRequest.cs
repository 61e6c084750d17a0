using FentaTec.Core.Diagnostics;
using FentaTec.Rendering;

namespace FentaTec.Presentation;

/// <summary>
/// What a HUD presenter needs to build its textures. The logger is optional — null means quiet.
/// </summary>
public readonly record struct HudPresentationRequest(IGraphicsDevice Device, IFentaTecLogger? Logger);
