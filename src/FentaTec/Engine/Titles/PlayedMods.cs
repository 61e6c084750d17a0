using FentaTec.Core.Content;

namespace FentaTec.Engine.Titles;

/// <summary>
/// The mods the current play session was started against.
/// </summary>
/// <param name="Mods">The set play is running against this session.</param>
public sealed record PlayedMods(IReadOnlyList<ModReference> Mods)
{
    /// <summary>The empty set.</summary>
    public static PlayedMods None { get; } = new([]);
}
