using FentaTec.Host.Editor;

namespace FentaTec.Editor;

/// <summary>
/// The editor project as a dynamically loaded plug-in's entry point (<see cref="IEditorFactory"/>).
/// </summary>
public sealed class EditorFactory : IEditorFactory
{
    /// <summary>
    /// Folder chooser supplied by the host, handed on to every session it opens.
    /// </summary>
    public Func<string, string, Task<string?>>? PickFolder { get; init; }

    /// <inheritdoc />
    public IEditorSession Open(IEditorHost host)
    {
        ArgumentNullException.ThrowIfNull(host);
        // Each session gets the same chooser; a factory built without one hands on null, and
        // sessions must cope with that.
        return new EditorSession(host) { PickFolder = PickFolder };
    }
}
