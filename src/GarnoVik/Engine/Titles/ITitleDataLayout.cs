/*
 * Describes where a title's data lives: startup aliases, the mission root and script names, the
 * first mission id, and the shared, per-language string and sound locations, plus the structural
 * task types. A separate locator finds a title's data root.
 */
using System.Diagnostics.CodeAnalysis;
using GarnoVik.Core.Titles;

namespace GarnoVik.Engine.Titles;

public interface ITitleDataLayout
{
    IReadOnlyList<KeyValuePair<string, string>> StartupAliases { get; }

    string MissionRoot { get; }

    string MissionScriptName { get; }

    string LevelScriptName { get; }

    int FirstMissionId { get; }

    string CommonSearchDirectory { get; }

    IReadOnlyList<string> SharedArchives { get; }

    /// <summary>Language-suffixed archives, e.g. <c>common\english\strings0.xlsp</c>.</summary>
    IReadOnlyList<string> StringArchives(string language);

    IReadOnlyList<string> SoundDirectories { get; }

    IReadOnlyList<string> StructuralTaskTypes { get; }
}

public interface ITitleDataLocator
{
    /// <summary>
    /// NotNullWhen(true) guarantees a non-null root whenever this returns true.
    /// </summary>
    bool TryGetDataRoot(GameTitle title, [NotNullWhen(true)] out string? dataRoot);
}
