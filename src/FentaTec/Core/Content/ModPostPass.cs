using FentaTec.Core.Graphics;

namespace FentaTec.Core.Content;

/// <summary>
///     A post pass a mod inserts into a frame and the stage it lands at.
/// </summary>
/// <param name="Name">
///     The pass's identifier.
/// </param>
/// <param name="Module">
///     The shader module the pass executes.
/// </param>
public sealed record ModPostPass(
    string Name,
    string Module)
{
    /// <summary>
    ///     The feature whose enabled state gates the pass, or <c>null</c> when it is always on.
    /// </summary>
    public string? Toggle { get; init; }

    /// <summary>
    ///     Where in the frame the pass lands.
    /// </summary>
    public PostPassStage Stage { get; init; }

    /// <summary>
    ///     The names of the pass's parameters; empty when it has none.
    /// </summary>
    public IReadOnlyList<string> Parameters { get; init; } = [];
}
