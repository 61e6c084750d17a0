using FentaTec.Core.Numerics;
using FentaTec.Game.World;

namespace FentaTec.Game.Weapons;

/// <summary>
/// A world trace that knows which missile is flying, so the missile's own launcher can be left out:
/// true with the hit when the segment from <paramref name="from"/> to <paramref name="to"/> strikes
/// something.
/// </summary>
public delegate bool MissileWorldTraceCast(LiveMissile missile, Vector3d from, Vector3d to, out WorldTraceHit hit);
