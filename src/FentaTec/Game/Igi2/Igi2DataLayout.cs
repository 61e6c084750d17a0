using FentaTec.Engine.Titles;
using FentaTec.Game.Igi2.Flow;

namespace FentaTec.Game.Igi2;

/// <summary>
/// IGI-2's native data tree, and the name building blocks used to locate its mission and common files.
/// </summary>
public sealed class Igi2DataLayout : ITitleDataLayout
{
    /// <inheritdoc />
    public string MissionRoot => "LOCAL:missions";

    /// <inheritdoc />
    public string MissionScriptName => "mission.qvm";

    /// <inheritdoc />
    public string LevelScriptName => "objects.qvm";

    /// <inheritdoc />
    public int FirstMissionId => 1;

    /// <inheritdoc />
    public string CommonSearchDirectory => "LOCAL:common/";

    /// <inheritdoc />
    public IReadOnlyList<KeyValuePair<string, string>> StartupAliases { get; } =
        [new("MENUSYS:", "LOCAL:menusystem/"), new("COMPUTER:", "LOCAL:computer/")];

    /// <inheritdoc />
    public IReadOnlyList<string> StringArchives(string language) => Igi2Strings.Archives(language);

    /// <inheritdoc />
    public IReadOnlyList<string> SharedArchives { get; } = [];

    /// <inheritdoc />
    public IReadOnlyList<string> SoundDirectories { get; } = ["LOCAL:common/sounds", "MISSION:sounds"];

    /// <inheritdoc />
    public IReadOnlyList<string> StructuralTaskTypes { get; } =
        ["Level", "Static", "Dynamic", "Idle", "CameraBase"];
}
