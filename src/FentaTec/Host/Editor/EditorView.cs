using FentaTec.Core.Numerics;

namespace FentaTec.Host.Editor;

/// <summary>What the viewport draws the world through this frame: the matrix, the eye behind it, and the size of
/// the picture.</summary>
/// <remarks>The editor projects things that have nothing to do with the camera flying about — the grid at the
/// selection's height, a sprite for an object with no model — and an editor used to redo that arithmetic for each
/// of them while the game's renderer did it once, so where the two were drawn apart was an accident of which free
/// function got which constant. Carrying the view here, and converting the world's units to the overlays' metres
/// once, is what makes them the same value.</remarks>
public readonly record struct EditorView(Vector3d Eye, Matrix4f ViewProjection, float Width, float Height);
