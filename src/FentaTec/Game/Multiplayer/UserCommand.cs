namespace FentaTec.Game.Multiplayer;

/// <summary>A client's recorded intent for one tick, stamped with its ordinal.</summary>
/// <param name="Tick">Which fixed tick the commands apply on.</param>
/// <param name="Channels">One value per command channel, in the player's schema order.</param>
/// <param name="ViewTick">The server tick whose state this client was showing when it
/// issued these intents, or <see cref="long.MinValue"/> when it sent no view. The server
/// can rewind to it to judge a fire against what the client saw.
/// Carried per command, not per packet, because the most recent command can be lost and the
/// last one that survived must still tell the server where to look.</param>
/// <param name="ViewFraction">How far between <paramref name="ViewTick"/> and the next tick
/// the client's presentation was, so the rewind can land between two snapshots rather than
/// snapping back to the earlier one.</param>
public readonly record struct UserCommand(
    long Tick,
    float[] Channels,
    long ViewTick = long.MinValue,
    float ViewFraction = 0.0f);
