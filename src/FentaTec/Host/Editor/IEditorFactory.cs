namespace FentaTec.Host.Editor;

/// <summary>
/// Opens an editor session over a host.
/// </summary>
public interface IEditorFactory
{
    /// <summary>
    /// The session is disposable; the caller disposes it.
    /// </summary>
    IEditorSession Open(IEditorHost host);
}
