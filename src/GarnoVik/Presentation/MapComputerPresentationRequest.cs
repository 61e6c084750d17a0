using GarnoVik.Core.Diagnostics;
using GarnoVik.Engine.Resources;
using GarnoVik.Game.World;
using GarnoVik.Rendering;

namespace GarnoVik.Presentation;

/// <summary>
/// Everything a computer-map presenter needs, packaged so the host passes one
/// value instead of assembling resolvers and handles at the call site, and so
/// a different presenter can be swapped in behind the same factory without
/// changing its caller.
/// </summary>
public readonly record struct MapComputerPresentationRequest(
    IGraphicsDevice Device,
    ResourceRegistry Resources,
    IGarnoVikLogger Logger,
    Func<string, string> ResolveText,
    IMissionGameplay? Gameplay = null);
