/*
 * Contract for a catalog that lists game titles, resolves a title to its binding, and creates
 * hosted missions.
 */
using System.Diagnostics.CodeAnalysis;
using GarnoVik.Core.Titles;
using GarnoVik.Game.Hosting;

namespace GarnoVik.Host.Titles;

public interface ITitleCatalog
{
    IReadOnlyList<GameTitle> Titles { get; }

    /// <summary>
    /// The NotNullWhen attribute tells callers that binding is non-null whenever this returns true.
    /// </summary>
    bool TryResolve(GameTitle title, [NotNullWhen(true)] out TitleBinding? binding);

    IHostedMission CreateHostedMission(IMissionHostServices services);
}
