using FentaTec.Host.Editor;

namespace FentaTec.Editor.Viewport;

/// <summary>
/// Everything one frame needs to project and place things in the viewport panel — strokes,
/// gizmo, grid all from the same <see cref="EditorView"/>. Nothing caches a projection.
/// </summary>
internal readonly struct ViewportProjector
{
    /// <summary>
    /// This is built fresh per frame from the view, so every user sees the same camera state.
    /// </summary>
    private readonly EditorView _view;

    public ViewportProjector(EditorView view)
    {
        _view = view;
    }
}
