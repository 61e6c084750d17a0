/*
 * Sets the numbering of AI events and the contracts a brain works through. Events arrive by
 * SendEvent, other humans are read through IAiHuman, and things that can be spotted are read
 * through IAiDetectable. The player is read through IAiPlayer, which adds a keeping-low test and a
 * detection callback to the IAiHuman members it inherits.
 */
using FentaTec.Core.Numerics;
using FentaTec.Formats.Ai;
using FentaTec.Game.Player;
using FentaTec.Game.World;

namespace FentaTec.Game.Ai;

/// <summary>
/// Each member has an explicit number from 0 to 23, so moving a line does not change its value; a
/// default AiEvent is Create.
/// </summary>
public enum AiEvent
{
    Create = 0,
    Delete = 1,
    Dead = 2,
    Animation = 3,
    Idle = 4,
    Alert = 5,
    AlertResponse = 6,
    Combat = 7,
    AlarmOn = 8,
    AlarmOff = 9,
    Walk = 10,
    GroundImpact = 11,
    Door = 12,
    Fence = 13,
    Ladder = 14,
    TakingDamage = 15,
    Gunshot = 16,
    GrenadeThrown = 17,
    GrenadeLand = 18,
    Flashbang = 19,
    GunshotMiss = 20,
    Explosion = 21,
    EnemyDetection = 22,
    FriendlyDetection = 23
}

/// <summary>
/// Something a brain can listen to.
/// </summary>
public interface IHumanAiEventTarget
{
    /// <summary>
    /// The in modifier makes aiEvent read-only inside SendEvent.
    /// </summary>
    void SendEvent(in HumanAiEvent aiEvent);
}

/// <summary>
/// A human as the i-type brains can sense.
/// </summary>
public interface IAiHuman
{
    Vector3d Position { get; }

    int Team { get; }

    bool IsDead { get; }

    Vector3d OriginalViewPosition { get; }
}

public interface IAiDetectable
{
    Vector3d DetectablePosition { get; }

    float DetectableRadius { get; }

    float? VisibilityFactor { get; }

    bool IsGone { get; }

    AiDetectionInfo DetectionInfo();
}

public interface IAiPlayer
    : IAiHuman
{
    bool IsKeepingLow { get; }

    void NoteDetected();
}
