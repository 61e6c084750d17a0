/*
 * Gives the debug overlays everything they draw from: the scene they inspect (world and terrain
 * presenters, camera, viewpoint, collision solids, soldiers), the renderer and sun gizmo they draw
 * with, resource lookup and overrides, the safe window size, and a text describing the aimed-at
 * lamp.
 */
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Game.Ai;
using FentaTec.Game.World;
using FentaTec.Presentation;
using FentaTec.Presentation.Cameras;
using FentaTec.Presentation.Rendering;

namespace FentaTec.Host.Services;

internal interface IDebugOverlaysHost
{
    IWorldPresenter World { get; }

    FreeCamera Camera { get; }
    ITerrainPresenter Terrain { get; }
    ObjectCollisionIndex Solids { get; }
    ISoldierBodies? Soldiers { get; }
    bool PlayerMode { get; }
    IMissionViewpoint Viewpoint { get; }

    DebugOverlayRenderer Overlay { get; }
    SunGizmo SunGizmo { get; }

    Engine.Resources.ResourceOverrides? Overrides { get; }
    Engine.Resources.ResourceRegistry Resources { get; }
    int SafeWindowWidth { get; }
    int SafeWindowHeight { get; }

    string DescribeAimedLamp();
}
