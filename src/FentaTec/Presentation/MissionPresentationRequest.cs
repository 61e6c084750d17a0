using FentaTec.Core.Diagnostics;
using FentaTec.Game.World;
using FentaTec.Rendering;

namespace FentaTec.Presentation;

/// <summary>The context of the per-tick mission tool presenter factory.</summary>
public readonly record struct MissionPresentationRequest(
    IGraphicsDevice Device, IMissionGameplay Gameplay, IFentaTecLogger Logger);
