using FentaTec.Core.Diagnostics;
using FentaTec.Core.Threading;
using FentaTec.Engine.Resources;
using FentaTec.Game.World;
using FentaTec.Rendering;

namespace FentaTec.Presentation;

/// <summary>The shared creation inputs of every own-player/HUD presenter factory.</summary>
public readonly record struct ViewModelPresentationRequest(
    IGraphicsDevice Device,
    ResourceRegistry Resources,
    MagicObjectRegistry Magic,
    IFentaTecLogger Logger,
    IWorkScheduler? Work = null);
