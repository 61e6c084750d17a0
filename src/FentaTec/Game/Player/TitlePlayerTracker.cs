/*
 * Declares the raw title-screen key bits, a mission outcome, and the interfaces the title player
 * is reached through for placement, diagnostics, binoculars, the computer map, sound and
 * first-person view.
 */
using FentaTec.Core.Numerics;
using FentaTec.Engine.Audio;
using FentaTec.Engine.Vfs;
using FentaTec.Game.Ai;
using FentaTec.Game.Config;
using FentaTec.Game.Menus;
using FentaTec.Game.Weapons;
using FentaTec.Game.World;
using FentaTec.Input;

namespace FentaTec.Game.Player;

/// <summary>
/// Uses bits 0 to 10, one per key or button, so several can be held in one value and tested with a
/// mask.
/// </summary>
[Flags]
public enum TitleRawKeys
{
    None = 0,
    MouseLeft = 1 << 0,
    MouseRight = 1 << 1,
    WheelUp = 1 << 2,
    WheelDown = 1 << 3,
    Up = 1 << 4,
    Down = 1 << 5,
    Left = 1 << 6,
    Right = 1 << 7,
    Enter = 1 << 8,
    Home = 1 << 9,
    Control = 1 << 10
}

/// <summary>
/// Running is 0, so a default TitleMissionOutcome reads as Running.
/// </summary>
public enum TitleMissionOutcome
{
    Running = 0,
    Completed = 1,
    Failed = 2
}

public interface ITitlePlayerPlacement
{
    bool TryPlace(Vector3d cameraPosition, float yaw);
}

public interface ITitlePlayerDiagnostics
{
    IEnumerable<string> DescribeActors();
}

public interface ITitlePlayerOptics
{
    bool IsBinocularsOpen { get; }

    float BinocularHeadingRadians { get; }

    float BinocularMagnification { get; }

    /// <summary>
    /// This is nullable, so a binocular view can report no range at all.
    /// </summary>
    float? BinocularRangeMetres { get; }

    IReadOnlyList<TitleBinocularContact> BinocularContacts { get; }
}

public interface ITitlePlayerComputer
{
    bool ComputerMapAvailable { get; }

    IComputerObjectives ComputerObjectives { get; }

    /// <summary>
    /// Where the living men of other teams stand, for the computer map's contact dots.
    /// </summary>
    IReadOnlyList<Vector3d> ComputerMapContacts { get; }

    /// <summary>
    /// The lit highlights the computer map marks, each at the place it stands.
    /// </summary>
    IReadOnlyList<ComputerMapHighlight> ComputerMapHighlights { get; }
}

public interface ITitleSoundSet
{
    void Tick(Vector3d positionInUnits, IReadOnlyList<float> parameters);

    void Silence();
}

public interface ITitleAudioMixer
{
    /// <summary>
    /// Opens from a file system, sound definitions and bank directories, and returns the
    /// ITitleAudio to use.
    /// </summary>
    ITitleAudio Open(VirtualFileSystem files, ISoundDefinitionLookup definitions,
        IReadOnlyList<string> bankDirectories);
}

public interface ITitleFirstPerson
{
    TitleFirstPersonView FirstPerson { get; }
}
