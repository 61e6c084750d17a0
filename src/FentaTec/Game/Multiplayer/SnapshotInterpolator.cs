/*
 * Buffers snapshots sorted by tick and answers where a human or lift was at a fractional tick.
 * Sample finds the last snapshot at or before the tick that holds the subject and the next later
 * one that does. It then blends between them, holds the earlier state across a teleport-sized
 * jump, or extrapolates by velocity when no later report exists.
 */
using FentaTec.Core.Numerics;

namespace FentaTec.Game.Multiplayer;

// Large gaps are teleports, not invitations to slide.
public sealed class SnapshotInterpolator
{
    private readonly List<Snapshot> _snapshots=new();
    public double MaxExtrapolationTicks{get;set;}=6d;
    public double TeleportUnitsPerTick{get;set;}=12288d;
    public double TeleportSlackUnits{get;set;}=8192d;
    public SnapshotInterpolator(int capacity=64)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity,2);
        Capacity=capacity;
    }
    public int Capacity{get;}
    public long OldestTick=>_snapshots.Count>0?_snapshots[0].Tick:long.MaxValue;
    public long NewestTick=>_snapshots.Count>0?_snapshots[^1].Tick:long.MinValue;
    public void Add(Snapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // Finds the insertion point that keeps ticks sorted. A snapshot whose tick is already
        // present is dropped, and the oldest entries are trimmed past Capacity.
        int index=_snapshots.FindIndex(s=>s.Tick>=snapshot.Tick);
        if(index>=0 && _snapshots[index].Tick==snapshot.Tick) return;
        _snapshots.Insert(index<0?_snapshots.Count:index,snapshot);
        while(_snapshots.Count>Capacity) _snapshots.RemoveAt(0);
    }
    public bool Sample(double tick,int id,out ReplicatedHuman human)
    {
        human=default;
        int later=_snapshots.FindIndex(s=>s.Tick>tick);
        int earlier=(later<0?_snapshots.Count:later)-1;
        while(earlier>=0 && !_snapshots[earlier].TryGet(id,out _)) earlier--;
        if(earlier<0) return false;
        var a=_snapshots[earlier]; a.TryGet(id,out var before);
        // Later snapshots can omit the subject. Only interpolate toward snapshots that actually report it.
        int nextPresent=later<0?-1:_snapshots.FindIndex(later,s=>s.TryGet(id,out _));
        if(nextPresent<0)
        {
            // a.Tick never exceeds tick here, so extra is not negative; the cap keeps a stalled
            // stream from drifting far.
            double extra=Math.Min(tick-a.Tick,MaxExtrapolationTicks);
            human=before with { Position=Int3.From(before.Position.ToVector()+ToDouble(before.Velocity)*extra) };
            return true;
        }
        var b=_snapshots[nextPresent]; b.TryGet(id,out var after);
        // The allowed distance grows with the gap: two ticks apart allows 2*12288+8192=32768
        // units, and anything farther shows the earlier state unchanged.
        double tolerance=(b.Tick-a.Tick)*TeleportUnitsPerTick+TeleportSlackUnits;
        if((after.Position.ToVector()-before.Position.ToVector()).LengthSquared>tolerance*tolerance)
        {
            human=before;
            return true;
        }
        // t lies in [0,1), since a.Tick <= tick < b.Tick.
        double t=(tick-a.Tick)/(b.Tick-a.Tick);
        human=before with
        {
            Position=Int3.From(Vector3d.Lerp(before.Position.ToVector(),after.Position.ToVector(),t)),
            Velocity=new Vector3f((float)(before.Velocity.X+((after.Velocity.X-before.Velocity.X)*t)),(float)(before.Velocity.Y+((after.Velocity.Y-before.Velocity.Y)*t)),(float)(before.Velocity.Z+((after.Velocity.Z-before.Velocity.Z)*t))),
            Yaw=LerpAngle(before.Yaw,after.Yaw,t),Pitch=LerpAngle(before.Pitch,after.Pitch,t),
            ClipTime=LerpClipTime(before,after,b.Tick-a.Tick,t)
        };
        return true;
    }
    // Use valid clip times as motion hints. State changes and large jumps must not be blended.
    private static ushort LerpClipTime(in ReplicatedHuman a,in ReplicatedHuman b,long ticks,double t)
    {
        // Both states must carry flag bit 32 and share State. For a 2-tick gap ClipTime may move
        // at most (2+1)*16=48, or the earlier value is held.
        const byte valid=32;
        return ((byte)a.Flags&(byte)b.Flags&valid)==0 || a.State!=b.State || Math.Abs(b.ClipTime-a.ClipTime)>(ticks+1)*16
            ? a.ClipTime : (ushort)Math.Round(a.ClipTime+((b.ClipTime-a.ClipTime)*t));
    }
    public bool SampleLift(double tick,int index,out Vector3d position)
    {
        position=default;
        int later=_snapshots.FindIndex(s=>s.Tick>tick);
        int earlier=(later<0?_snapshots.Count:later)-1;
        while(earlier>=0 && !HasLift(_snapshots[earlier],index)) earlier--;
        if(earlier<0) return false;
        var a=_snapshots[earlier];
        // Lifts are matched by array index; without a later report the earlier position is held,
        // with no extrapolation.
        position=a.Lifts![index].Position.ToVector();
        int nextPresent=later<0?-1:_snapshots.FindIndex(later,s=>HasLift(s,index));
        if(nextPresent<0) return true;
        var b=_snapshots[nextPresent];
        double t=(tick-a.Tick)/(b.Tick-a.Tick);
        position=Vector3d.Lerp(position,b.Lifts![index].Position.ToVector(),t);
        return true;
    }
    private static bool HasLift(Snapshot snapshot,int index)=>snapshot.Lifts is { } lifts && (uint)index<(uint)lifts.Length;
    public void Clear()=>_snapshots.Clear();
    private static Vector3d ToDouble(Vector3f value)=>new(value.X,value.Y,value.Z);
    /// <summary>
    /// Casting the difference to short takes the shorter way round the 16-bit circle: from 65000 to
    /// 500 the step is 1036, so t=0.5 gives 65518.
    /// </summary>
    private static ushort LerpAngle(ushort a,ushort b,double t)=>(ushort)(a+(int)Math.Round((short)(b-a)*t));
}
