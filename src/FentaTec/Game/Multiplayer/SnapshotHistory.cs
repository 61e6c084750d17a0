/*
 * Keeps recent snapshots in a fixed ring indexed by tick modulo capacity, so a newer tick
 * overwrites an older one in its slot and Get checks the stored tick to detect that. The
 * acknowledged snapshot only moves forward, and only to a tick still held.
 */
namespace FentaTec.Game.Multiplayer;

public sealed class SnapshotHistory
{
    private readonly Snapshot?[] _ring;
    private Snapshot? _acknowledged;
    public SnapshotHistory(int capacity=64)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity,1);
        _ring=new Snapshot?[capacity];
    }
    public int Capacity=>_ring.Length;
    public Snapshot? Newest{get;private set;}
    // Deltas may only use a state still retained locally and explicitly acknowledged.
    public Snapshot? Baseline=>_acknowledged is not null && Get(_acknowledged.Tick) is not null ? _acknowledged : null;
    public void Add(Snapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        _ring[Slot(snapshot.Tick)]=snapshot;
        if(Newest is null || snapshot.Tick>Newest.Tick) Newest=snapshot;
    }
    public Snapshot? Get(long tick)
    {
        var snapshot=_ring[Slot(tick)];
        return snapshot is null || snapshot.Tick!=tick ? null : snapshot;
    }
    public void Acknowledge(long tick){ if(Get(tick) is {} snapshot && (_acknowledged is null || tick>_acknowledged.Tick)) _acknowledged=snapshot; }
    public void Clear(){ Array.Clear(_ring); _acknowledged=null; Newest=null; }
    /// <summary>
    /// Negative ticks are wrapped too: with capacity 64, tick -1 maps to slot 63.
    /// </summary>
    private int Slot(long tick)=>(int)(((tick%_ring.Length)+_ring.Length)%_ring.Length);
}
