using System;
using System.Collections.Generic;
using System.Linq;
using FentaTec.Core.Numerics;
using FentaTec.Net;

namespace FentaTec.Game.Multiplayer;

/// <summary>
/// The client's once-a-frame multiplayer duty, <b>pure orchestration</b> over a
/// <see cref="ClientSession"/> and any <see cref="IReplicatedClientWorld"/>. It decides
/// only <i>when</i> and <i>for whom</i> each step runs:
/// <list type="number">
///   <item><b>Receive every datagram first</b>, so the newest snapshot is in hand before
///   anything else is read.</item>
///   <item><b>A session that is behind does nothing but flush</b>; the world is left as
///   it is.</item>
///   <item><b>A level reset comes before anything else of the world</b>, then the items
///   and kits the server granted.</item>
///   <item><b>Apply the snapshot, then reconcile the local prediction</b> against the
///   server's position of the own player, with the server's lift positions.</item>
///   <item><b>Send the local command, then dress the crowd</b> from the scoreboard and
///   the interpolated sample.</item>
/// </list>
/// The server is the authority, so a client that predicts wrongly is corrected by the
/// next snapshot.
/// </summary>
public static class ClientReplication
{
    public static void Tick(ClientSession session, IReplicatedClientWorld world, double now)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(world);
        session.Receive(now);
        if (session.Behind)
        {
            session.Flush(now);
            return;
        }

        if (session.TakeLevelReset())
            world.ResetToLevelStart();
        var given = session.TakeGiven();
        // Decided before the kits are armed: an item is forged only if the local player
        // did not already carry it.
        bool[] forge = given.Select(g => !world.CarriesOwn(g.Name)).ToArray();
        foreach (var (attached, kit) in session.TakeKits())
            world.ArmOwn(kit, attached);
        for (int i = 0; i < given.Count; i++)
            world.GiveOwn(given[i].Name, given[i].Amount, forge[i]);

        var set = session.TakeLatest();
        if (set != null)
        {
            // Commands sent after the last one the server ran are still unacknowledged;
            // the count is clamped so it can be neither negative nor unbounded.
            long runTick = session.LastRunCommandTick != long.MinValue
                ? session.LastRunCommandTick
                : set.Tick;
            // Example: last sent tick 110 and last run tick 100 give 11 unacknowledged commands. A
            // command older than the run tick gives 0, and a long gap stops at 600.
            int unacked = session.SentCommands.Count > 0
                ? (int)Math.Clamp(session.SentCommands[^1].Tick + 1 - runTick, 0, 600)
                : 0;
            world.ApplyWorld(set, session.EntityId, unacked, session.Reconciler);
        }

        if (session.EntityId is int id && session.Latest is { } latestSet
            && latestSet.TryGet(id, out var own))
        {
            var serverLifts = latestSet.Lifts;
            // The lift lookup returns null for an index outside the server's lift array, or when
            // the snapshot carries no lifts. An out-of-range platform from the prediction
            // therefore finds no lift position.
            var checkFault = session.Reconciler.Check(
                session.LastRunCommandTick, own.Position.ToVector(),
                index => serverLifts is { } lifts && (uint)index < (uint)lifts.Length
                    ? lifts[index].Position.ToVector()
                    : null);
            // A correction moves the local body before the server state is applied. The ground
            // flag comes from the server's own view of the player.
            if (checkFault is { } fault)
                world.MoveLocal(fault, (own.Flags & ReplicatedHumanCondition.OnGround) != 0);
            world.ApplyOwn(own);
        }

        var frame = world.LocalFrame;
        const int firing = 9, bombbits = 6;
        bool? ownBomb = world.HoldsBomb;
        // The bomb input slot only counts as use when the world reports that the player holds the
        // bomb. A null or false HoldsBomb ignores that slot. Both slot indices are checked against
        // the frame length first.
        session.NoteUse(firing < frame.Length && frame[firing] > 0.5f
                        || ownBomb == true && bombbits < frame.Length && frame[bombbits] > 0.5f,
            now, ownBomb);
        // The prediction is recorded only for a command that was actually sent, together with the
        // position and platform it started from, so that Check can later compare against it.
        if (session.SendCommand(frame, now) is { } sent)
            session.Reconciler.Record(sent, world.LocalPosition, world.LocalPlatform);
        session.Flush(now);

        if (session.Scoreboard is { } board)
        {
            foreach (var line in board.Lines)
                if (line.Entity >= 0 && line.Entity != session.EntityId)
                {
                    world.Name(line.Entity, line.Name);
                    world.Skin(line.Entity, line.Skin);
                }

            // A player without an entity, or one missing from the scoreboard, has no team, and the
            // team mode defaults to coop when no match state is known.
            int? ownTeam = session.EntityId is int owned ? TeamOf(board, owned) : null;
            world.Sides(session.MatchState?.Mode ?? "coop",
                entity => TeamOf(board, entity), ownTeam);
        }

        if (session.TakeLevel() is { } rebuilt)
            world.ApplyLevel(rebuilt);

        var interpolation = session.Latest;
        // Remote players are drawn only once the clock has a sample to interpolate from.
        if (interpolation == null || session.Clock is not { HasSample: true } clock)
            return;

        double at = clock.InterpolationTick(now);
        session.DrawnTick = at;
        var present = new HashSet<int>();
        foreach (var remote in interpolation.Humans)
        {
            // The own player is excluded from the present set, so it is hidden if it was shown
            // earlier.
            if (remote.Id == session.EntityId)
                continue;
            present.Add(remote.Id);
            var drawn = session.Remote.Sample(at, remote.Id, out var interpolated)
                ? interpolated
                : remote;
            // Platform is stored one higher than the lift index, so zero means not on a lift and
            // the origin and lift sample use Platform - 1. The body is drawn unshifted if either
            // lookup fails.
            if (drawn.Platform > 0 && world.PlatformOrigin(drawn.Platform - 1) is { } origin
                && session.Remote.SampleLift(at, drawn.Platform - 1, out var liftNow))
                // A body standing on a lift is moved by the offset between the lift's
                // local origin and its sampled position.
                drawn = drawn with
                {
                    Position = Int3.From(drawn.Position.ToVector() + (origin - liftNow))
                };
            world.Show(drawn);
        }

        // The shown list is copied before Hide is called, so that hiding does not change the
        // sequence being read.
        foreach (int gone in world.Shown.Where(id => !present.Contains(id)).ToArray())
            world.Hide(gone);

        static int? TeamOf(Scoreboard board, int entity)
        {
            foreach (var line in board.Lines)
                if (line.Entity == entity)
                    return line.Team;
            return null;
        }
    }
}
