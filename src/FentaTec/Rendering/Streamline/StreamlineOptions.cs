namespace FentaTec.Rendering.Streamline;

/// <summary>
/// Runtime settings required to load and initialize the native Streamline SDK.
/// </summary>
/// <param name="Directory">Canonical directory containing Streamline and dependent NGX binaries.</param>
/// <param name="Development">Whether to load binaries from the nested development directory.</param>
/// <param name="LogDirectory">Directory where Streamline diagnostics are written.</param>
/// <param name="FrameGeneration">Whether upstream frame-generation plugins should be initialized.</param>
public sealed record class StreamlineOptions(
    string Directory,
    bool Development,
    string LogDirectory,
    bool FrameGeneration = false)
{
    /// <summary>
    /// Development builds load from a "development" subdirectory of Directory; otherwise Directory
    /// is used as given.
    /// </summary>
    public string EffectiveDirectory
        => Development ? System.IO.Path.Combine(Directory, "development") : Directory;
}
