using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using FentaTec.Core.Titles;
using FentaTec.Game.Hosting;

namespace FentaTec.Host.Titles;

/// <summary>
/// The integration host's view of the game titles IGI can run.
/// </summary>
public interface ITitleCatalog
{
    /// <summary>Every title the catalogue knows.</summary>
    IReadOnlyList<GameTitle> Titles { get; }

    /// <summary>
    /// Whether <paramref name="title"/> can run right now, and the binding that
    /// makes it so.
    /// </summary>
    bool TryResolve(GameTitle title, [NotNullWhen(true)] out TitleBinding? binding);

    /// <summary>
    /// The engine-owned mission that lets a referenced title's scripts drive the
    /// level. Null for titles without a binding.
    /// </summary>
    IHostedMission? CreateHostedMission(IMissionHostServices services);
}
