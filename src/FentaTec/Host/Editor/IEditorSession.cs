using FentaTec.UI.Layout;

namespace FentaTec.Host.Editor;

/// <summary>The asset workbench's seam to the running game.</summary>
public interface IEditorSession : IDisposable
{
    /// <summary>The square the paused level fills; <c>null</c> outside.</summary>
    UiRect? Viewport { get; }
    bool IsPlaying { get; }

    /// <summary>A console line (<c>play N</c>, <c>stop</c>); the reply, empty for none.</summary>
    string RunCommand(IReadOnlyList<string> arguments);
    /// <summary>
    /// Ends play mode.
    /// </summary>
    void StopPlaying();

    /// <summary>One play frame over the level, or the idle space around it on a paused one.</summary>
    void Frame(float elapsedSeconds, bool hasInput);

    /// <summary>The game's picture, over the painter's own.</summary>
    void Draw(UI.UiPainter painter);
}
