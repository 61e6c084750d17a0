using FentaTec.Core.Numerics;
using FentaTec.Editor.Core.Commands;
using FentaTec.Editor.Core.Scene;
using FentaTec.Editor.Shell;
using FentaTec.Editor.Terrain;
using FentaTec.Editor.Viewport;
using FentaTec.Host.Editor;
using FentaTec.Presentation.Presenters.Igi;
using FentaTec.Presentation.Presenters.Igi.Editor;
using FentaTec.UI;
using FentaTec.UI.Editor;
using FentaTec.UI.Kit;
using NvGizmoMode = FentaTec.UI.Editor.GizmoMode;
using NvVec3 = FentaTec.Core.Numerics.Vector3f;
using NvVertex = FentaTec.UI.Editor.LineVertex;

namespace FentaTec.Editor.Panels;

/// <summary>Active viewport tool.</summary>
internal enum ViewportTool
{
    /// <summary>
    /// Move, Rotate and Scale come first; Terrain and Patrol are the non-transform tools.
    /// </summary>
    Move,
    Rotate,
    Scale,
    Terrain,
    Patrol,
}
