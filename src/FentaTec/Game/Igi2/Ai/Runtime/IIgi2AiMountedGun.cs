using FentaTec.Core.Numerics;

namespace FentaTec.Game.Igi2.Ai.Runtime;

/// <summary>A stationary gun as a bot sees it, narrowed to the covering decisions.</summary>
public interface IIgi2AiMountedGun
{
    /// <summary>The entry the bot may man.</summary>
    int TaskId { get; }

    /// <summary>Where the gun's mount stands.</summary>
    Vector3d Position { get; }

    /// <summary>The gun's current facing.</summary>
    Vector3f Forward { get; }

    /// <summary>Whether anyone is using the gun now.</summary>
    bool IsManned { get; }

    /// <summary>Whether the gun is broken beyond use.</summary>
    bool IsWrecked { get; }

    /// <summary>The seat that fires the gun, to know whether the bot is the one.</summary>
    Igi2SeatView? Seat { get; }

    /// <summary>Let go of the firing trigger, so nobody else has to.</summary>
    void ReleaseTrigger();
}
