using FentaTec.Core.Numerics;
using FentaTec.Game.World;
namespace FentaTec.Game.Player;

/// <summary>Immersive-title player state: a sampled input snapshot, then Tick and extension queries.</summary>
public interface ITitlePlayer
{
    Vector3d Position { get; }
    Vector3d EyePosition { get; }
    /// <summary>Camera orientation.</summary>
    Matrix3f ViewOrientation { get; }

    /// <summary>
    /// Takes the input by readonly reference, so one snapshot is passed per Tick without being
    /// changed.
    /// </summary>
    void Tick(in TitlePlayerInput input);

    /// <summary>Scales the world camera's FOV. 1 = normal.</summary>
    float FieldOfViewScale => 1f;
    /// <summary>
    /// Every member from here on has a default body, so a player needs to provide only Position,
    /// EyePosition, ViewOrientation and Tick.
    /// </summary>
    float? Heading => null;
    bool IsCutscenePlaying => false;
    bool IsMenuEnabled => true;
    bool IsWeatherHidden => false;
    IPlacementMotion? Motions => null;
    IPlacementDestruction? Destruction => null;
    IPlacementPresence? Presence => null;
    IPlacementVisibility? Visibility => null;
    IPlacementVariant? Variants => null;
    /// <summary>Save/Load for this player. Null means there is nothing to save.</summary>
    ITitleSaveGames? SaveGames => null;
    /// <summary>How the mission stands.</summary>
    TitleMissionOutcome Outcome => TitleMissionOutcome.Running;
    /// <summary>
    /// By default this does nothing with the next mission id.
    /// </summary>
    void MissionCompleted(int nextMissionId) { }
}
