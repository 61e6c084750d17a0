using System.Diagnostics.CodeAnalysis;
using FentaTec.Core.Titles;

namespace FentaTec.Engine.Titles;

/// <summary>
/// Resolves a game's content root.
/// </summary>
public interface ITitleDataLocator
{
	/// <summary>True, with the game's root, when one is found.</summary>
	bool TryGetDataRoot(GameTitle title, [NotNullWhen(true)] out string? dataRoot);
}
