/*
 * Names which 3D viewport camera drag is in progress: none, look, pan or orbit.
 */
using FentaTec.Core.Numerics;
using FentaTec.Editor.Core.Commands;
using FentaTec.Editor.Panels;
using FentaTec.UI;
using FentaTec.UI.Editor;

namespace FentaTec.Editor.Viewport;

/// <summary>Active 3D viewport camera drag.</summary>
internal enum CameraDrag
{
    None,
    Look,
    Pan,
    Orbit,
}
