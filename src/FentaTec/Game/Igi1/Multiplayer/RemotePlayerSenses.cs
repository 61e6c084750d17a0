using System;
using System.Collections.Generic;
using FentaTec.Core.Numerics;
using FentaTec.Game.Igi1.World;
using FentaTec.Game.Multiplayer;

namespace FentaTec.Game.Igi1.Multiplayer;

//   A remote player's senses. The server's ears are his controls — but not his body: the effects
// cues and the sounds they call for come from what he hit, and now what another player did is
// what he hit. The shake (position units of his view, a heading for each eye, ticks over which
// they fade — meta.qvm's G_PlayerGetHit), the flash (the way he must turn), the impact sounds,
// the sounds he made, and falling — each crosses in their own frame.

internal sealed class RemotePlayerSenses : IPlayerSenses
{
    /// <summary>
    /// Both are read on each record rather than captured once, so a sense takes the entity and tick
    /// current at the moment it happens.
    /// </summary>
    public RemotePlayerSenses(Func<int> entity, Func<long> commandTick)
    {
        _entity = entity;
        _tick = commandTick;
    }

    /// <summary>Moves what was blown into a frame, the remaining ticks computed as the frame
    /// goes, and empties for the next.</summary>
    public void TakeInto(List<ReplicatedSense> into)
    {
        var now = _tick();
        foreach (var (index, shovedAt) in _shoves)
        {
            // long.MinValue from either side stands for no tick known, and the shove then carries
            // 0; otherwise the age is clamped to 0..255 so it fits a byte, e.g. 300 ticks out
            // carries 255.
            var carried = now == long.MinValue || shovedAt == long.MinValue
                ? 0 : (int)Math.Clamp(now - shovedAt, 0L, byte.MaxValue);
            // The record is rebuilt with the new Ticks; the stored index stays valid only because
            // _pending and _shoves are cleared together below.
            _pending[index] = _pending[index] with { Ticks = carried };
        }

        // Order is kept, so senses replay in the order they were recorded.
        into.AddRange(_pending);
        _pending.Clear();
        _shoves.Clear();
    }

    /// <summary>Unpacks a blown sense and the ticks it had been out.</summary>
    public static bool TryShove(in ReplicatedSense sense, out Vector3f push, out int carried)
    {
        push = sense.Vector;
        carried = sense.Ticks;
        return sense.Kind == (byte)SenseKind.Shove;
    }

    /// <summary>A blast, eddied by a body it passed through — stamped with the tick, so the
    /// receiving end can carry what has been out in the air, into the frame it blows.</summary>
    public void Shoved(float x, float y)
    {
        // The index is taken before the Add, so it points at the shove about to be appended.
        _shoves.Add((_pending.Count, _tick()));
        _pending.Add(new(_entity(), (byte)SenseKind.Shove, new(x, y, 0), 0, 0, 0, string.Empty));
    }

    /// <summary>
    /// The byte values travel in ReplicatedSense.Kind, so reordering or inserting members changes
    /// what the other end replays.
    /// </summary>
    private enum SenseKind : byte
    { Grunt, Blow, HitShake, Shake, FlashFrom, FlashCorners, FlashCentre, Sound, Shove }

    /// <summary>
    /// Shove is left out of the switch; it is unpacked through TryShove instead, and unknown kinds
    /// are ignored.
    /// </summary>
    public static void Replay(in ReplicatedSense sense, IPlayerSenses senses)
    {
        ArgumentNullException.ThrowIfNull(senses);
        switch ((SenseKind)sense.Kind)
        {
            case SenseKind.Grunt: senses.Grunt(); break;
            case SenseKind.Blow: senses.Blow(); break;
            case SenseKind.HitShake: senses.HitShake(); break;
            case SenseKind.Shake: senses.Shake(sense.A, sense.B, sense.Ticks); break;
            case SenseKind.FlashFrom: senses.FlashFrom(sense.Vector); break;
            case SenseKind.FlashCorners: senses.FlashCorners(); break;
            case SenseKind.FlashCentre: senses.FlashCentre(); break;
            case SenseKind.Sound: senses.Sound(sense.Text); break;
        }
    }

    public void Grunt() => Record(SenseKind.Grunt);
    public void Blow() => Record(SenseKind.Blow);
    public void HitShake() => Record(SenseKind.HitShake);
    public void Shake(float positionUnits, float angleRadians, int ticks) =>
        _pending.Add(new(_entity(), (byte)SenseKind.Shake, default, positionUnits, angleRadians, ticks, string.Empty));
    public void FlashFrom(Vector3f travel) =>
        _pending.Add(new(_entity(), (byte)SenseKind.FlashFrom, travel, 0, 0, 0, string.Empty));
    public void FlashCorners() => Record(SenseKind.FlashCorners);
    public void FlashCentre() => Record(SenseKind.FlashCentre);
    public void Sound(string definition) =>
        _pending.Add(new(_entity(), (byte)SenseKind.Sound, default, 0, 0, 0, definition));

    void IPlayerSenses.Died(in PlayerFall fall) => Died(in fall);

    /// <summary>
    /// Falling re-animates the server's body wholesale, and the frame that carries the
    /// re-animated limbs carries the landing too — a behind rides the body rather than saying it
    /// twice. Nothing to record here.
    /// </summary>
    public void Died(in PlayerFall fall) { }        //   handled by the re-animated limbs

    /// <summary>
    /// Reviving records nothing for the remote side.
    /// </summary>
    public void Revived() { }

    private readonly Func<int> _entity;
    private readonly Func<long> _tick;
    private readonly List<ReplicatedSense> _pending = [];
    /// <summary>
    /// Pairs of a shove's position in _pending and the tick it was recorded, used by TakeInto to
    /// fill in its age.
    /// </summary>
    private readonly List<(int index, long tick)> _shoves = [];

    private void Record(SenseKind kind) =>
        _pending.Add(new(_entity(), (byte)kind, default, 0, 0, 0, string.Empty));
}
