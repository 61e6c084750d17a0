/*
 * Lists the viewport's tool modes: the Move, Rotate and Scale transforms, plus the Terrain and
 * Patrol modes.
 */
using FentaTec.Core.Numerics;
using FentaTec.Editor.Core.Commands;
using FentaTec.Editor.Terrain;
using FentaTec.Editor.Viewport;
using FentaTec.Host.Editor;
using FentaTec.UI;
using FentaTec.UI.Editor;
using FentaTec.UI.Kit;

namespace FentaTec.Editor.Panels;

/// <summary>Active viewport tool.</summary>
internal enum ViewportTool
{
    Move,
    Rotate,
    Scale,
    Terrain,
    Patrol,
}
