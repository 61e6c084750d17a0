/*
 * Serializes a Snapshot to a bit stream and back, optionally as a delta against an earlier
 * baseline snapshot that both ends still hold. Write emits the tick, then each human with either
 * all fields or a mask of fields changed since the baseline, then world arrays that can each be
 * flagged as unchanged, then the newest impacts and senses with their starting sequence numbers.
 * Read consumes the same bit order and resolves the baseline through a tick lookup. It rebuilds
 * humans from baseline copies and returns false on an unknown baseline, overflow or a count above
 * the writer's caps. Any change to one side's order must be mirrored in the other.
 */
using FentaTec.Core.Numerics;
using FentaTec.Net;

namespace FentaTec.Game.Multiplayer;

public static class SnapshotCodec
{
    /// <summary>
    /// The caps are shared by Write, which truncates to them, and Read, which rejects anything
    /// larger. FieldCount is the width of the per-human change mask.
    /// </summary>
    private const int FieldCount = 15, MaxDoorBytes = 512, MaxWreckBytes = 1024, MaxTaskBytes = 4096;
    /// <summary>
    /// All fifteen mask bits set, 0x0001 through 0x4000, one per field handled by Changed,
    /// WriteFields and ReadFields.
    /// </summary>
    private const uint AllFields = 0x7fff;
    public static void Write(BitWriter writer, Snapshot snapshot, Snapshot? baseline)
    {
        ArgumentNullException.ThrowIfNull(writer); ArgumentNullException.ThrowIfNull(snapshot);
        // The 64-bit tick goes out as its low and then its high 32-bit half. The baseline flag
        // tells Read whether a tick delta follows.
        writer.WriteBits((uint)snapshot.Tick,32); writer.WriteBits((uint)(snapshot.Tick>>32),32); writer.WriteBool(baseline is not null);
        // The baseline is named by its distance back from this tick, so baseline.Tick is expected
        // not to exceed snapshot.Tick; tick 500 against baseline 496 sends 4.
        if(baseline is not null) writer.WriteVarUInt((uint)(snapshot.Tick-baseline.Tick));
        writer.WriteVarUInt((uint)snapshot.Humans.Length);
        int previous=-1;
        foreach(var h in snapshot.Humans)
        {
            // Ids are sent as gaps: one true bit when the id is the previous plus one, otherwise
            // false and the gap less two. With previous 3 and id 7 it writes 2, and Read recovers
            // 3+2+2=7. This relies on humans being ordered by strictly increasing Id; the first
            // human compares against -1, so id 0 costs one bit.
            bool e=h.Id==previous+1; writer.WriteBool(e); if(!e) writer.WriteVarUInt((uint)(h.Id-previous-2)); previous=h.Id;
            // full is true only when the baseline also holds this human; otherwise before stays
            // default and every field is sent.
            var before=default(ReplicatedHuman); bool full=baseline is not null && baseline.TryGet(h.Id,out before);
            writer.WriteBool(full);
            uint mask=AllFields;
            // A human identical to its baseline costs only the full bit and one false bit, with no
            // mask.
            if(full){ mask=Changed(before,h); writer.WriteBool(mask!=0); if(mask!=0) writer.WriteBits(mask,FieldCount); }
            // With no baseline entry, before is default, so the position deltas become absolute
            // coordinates measured from zero.
            WriteFields(writer,mask,before,h);
        }
        // When sameWorld is true, every per-section flag below is also true, so the six world
        // sections cost this single bit.
        bool sameWorld=baseline is not null && SameWorld(snapshot, baseline);
        writer.WriteBool(sameWorld);
        // Null arrays count as empty on both ends, and Read turns an empty list back into null.
        var doors=snapshot.Doors??[]; bool sameDoors=baseline is not null && doors.AsSpan().SequenceEqual(baseline.Doors??[]);
        if(!sameWorld) writer.WriteBool(sameDoors);
        // Counts are clipped to the limits Read enforces, so extra elements are dropped instead of
        // producing a stream Read would reject.
        if(!sameDoors){ int n=Math.Min(doors.Length,MaxDoorBytes); writer.WriteVarUInt((uint)n); for(int i=0;i<n;i++) writer.WriteBits(doors[i],8); }
        var lifts=snapshot.Lifts??[]; bool sameLifts=baseline is not null && lifts.AsSpan().SequenceEqual(baseline.Lifts??[]);
        if(!sameWorld) writer.WriteBool(sameLifts);
        if(!sameLifts){ int n=Math.Min(lifts.Length,64); writer.WriteVarUInt((uint)n); for(int i=0;i<n;i++) lifts[i].Write(writer); }
        var cameras=snapshot.Cameras??[]; bool sameCameras=baseline is not null && cameras.AsSpan().SequenceEqual(baseline.Cameras??[]);
        if(!sameWorld) writer.WriteBool(sameCameras);
        if(!sameCameras){ int n=Math.Min(cameras.Length,128); writer.WriteVarUInt((uint)n); for(int i=0;i<n;i++) cameras[i].Write(writer); }
        var wrecks=snapshot.Wrecks??[]; bool sameWrecks=baseline is not null && wrecks.AsSpan().SequenceEqual(baseline.Wrecks??[]);
        if(!sameWorld) writer.WriteBool(sameWrecks);
        if(!sameWrecks){ int n=Math.Min(wrecks.Length,MaxWreckBytes); writer.WriteVarUInt((uint)n); for(int i=0;i<n;i++) writer.WriteBits(wrecks[i],8); }
        var shots=snapshot.Projectiles??[]; bool sameShots=baseline is not null && shots.AsSpan().SequenceEqual(baseline.Projectiles??[]);
        if(!sameWorld) writer.WriteBool(sameShots);
        if(!sameShots){ int n=Math.Min(shots.Length,64); writer.WriteVarUInt((uint)n); for(int i=0;i<n;i++) shots[i].Write(writer); }
        // Passing null when there is no baseline forces a full send, since WriteBlob reports same
        // only against a non-null baseline.
        if(!sameWorld) WriteBlob(writer,snapshot.Tasks,baseline is null?null:baseline.Tasks??[],MaxTaskBytes);
        // Only the last 64 impacts are sent, and the sequence is advanced by the number skipped:
        // with 70 impacts and ImpactSequence 100, firstImpact is 6, the count is 64 and the sent
        // sequence is 106.
        var impacts=snapshot.Impacts??[]; int firstImpact=Math.Max(0,impacts.Length-64);
        writer.WriteBool(impacts.Length>firstImpact);
        if(impacts.Length>firstImpact){ writer.WriteVarUInt((uint)(impacts.Length-firstImpact)); writer.WriteBits(snapshot.ImpactSequence+(uint)firstImpact,32); }
        // The loop runs only when impacts were flagged above, so it stays in step with that flag.
        for(int i=firstImpact;i<impacts.Length;i++) impacts[i].Write(writer);
        // Senses follow the same newest-only scheme with a cap of 32.
        var senses=snapshot.Senses??[]; int firstSense=Math.Max(0,senses.Length-32);
        writer.WriteBool(senses.Length>firstSense);
        if(senses.Length>firstSense){ writer.WriteVarUInt((uint)(senses.Length-firstSense)); writer.WriteBits(snapshot.SenseSequence+(uint)firstSense,32); for(int i=firstSense;i<senses.Length;i++) senses[i].Write(writer); }
    }
    /// <summary>
    /// Returns false, with snapshot left null, when the stream is malformed or names a baseline the
    /// callback cannot supply.
    /// </summary>
    public static bool Read(ref BitReader reader, Func<long,Snapshot?> baselineByTick, out Snapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(baselineByTick); snapshot=null!;
        long tick=(long)reader.ReadBits(32)|((long)reader.ReadBits(32)<<32);
        Snapshot? baseline=null;
        // A missing baseline aborts the read, because delta humans and kept sections depend on it.
        if(reader.ReadBool()){ long baseTick=tick-reader.ReadVarUInt(); baseline=baselineByTick(baseTick); if(baseline is null) return false; }
        uint count=reader.ReadVarUInt(); if(reader.IsOverflowed || count>1024) return false;
        var humans=new ReplicatedHuman[(int)count]; int previous=-1;
        for(int i=0;i<humans.Length;i++)
        {
            int id=reader.ReadBool()?previous+1:previous+2+(int)reader.ReadVarUInt(); previous=id;
            bool full=reader.ReadBool(); uint mask=AllFields; ReplicatedHuman before=default;
            // A human sent as a delta but absent from the baseline cannot be rebuilt, so the whole
            // snapshot is rejected. A false mask-present bit means nothing changed and the mask is
            // 0.
            if(full){ if(baseline is null || !baseline.TryGet(id,out before)) return false; mask=reader.ReadBool()?reader.ReadBits(FieldCount):0; }
            // The Id is stamped onto the copied baseline state, and fields outside the mask keep
            // their baseline values.
            humans[i]=ReadFields(ref reader,mask,before with { Id=id }); if(reader.IsOverflowed) return false;
        }
        // A sameWorld claim without a baseline has nothing to copy and is refused.
        bool sameWorld=reader.ReadBool(); if(sameWorld && baseline is null) return false;
        byte[]? doors=baseline?.Doors;
        // Each of the five sections mirrors Write: sameWorld skips its flag, a true flag keeps the
        // baseline array and a false one reads a capped list. The else branch refuses a keep
        // request that has no baseline.
        if(!sameWorld && !reader.ReadBool())
        {
            uint n=reader.ReadVarUInt(); if(reader.IsOverflowed || n>MaxDoorBytes) return false;
            doors=n==0?null:new byte[(int)n]; for(int i=0;i<n;i++) doors![i]=(byte)reader.ReadBits(8);
        }
        else if(baseline is null) return false;
        ReplicatedLift[]? lifts=baseline?.Lifts;
        if(!sameWorld && !reader.ReadBool())
        {
            uint n=reader.ReadVarUInt(); if(reader.IsOverflowed || n>64) return false;
            lifts=n==0?null:new ReplicatedLift[(int)n]; for(int i=0;i<n;i++) lifts![i]=ReplicatedLift.Read(ref reader);
        }
        else if(baseline is null) return false;
        ReplicatedCamera[]? cameras=baseline?.Cameras;
        if(!sameWorld && !reader.ReadBool())
        {
            uint n=reader.ReadVarUInt(); if(reader.IsOverflowed || n>128) return false;
            cameras=n==0?null:new ReplicatedCamera[(int)n]; for(int i=0;i<n;i++) cameras![i]=ReplicatedCamera.Read(ref reader);
        }
        else if(baseline is null) return false;
        byte[]? wrecks=baseline?.Wrecks;
        if(!sameWorld && !reader.ReadBool())
        {
            uint n=reader.ReadVarUInt(); if(reader.IsOverflowed || n>MaxWreckBytes) return false;
            wrecks=n==0?null:new byte[(int)n]; for(int i=0;i<n;i++) wrecks![i]=(byte)reader.ReadBits(8);
        }
        else if(baseline is null) return false;
        ReplicatedProjectile[]? projectiles=baseline?.Projectiles;
        if(!sameWorld && !reader.ReadBool())
        {
            uint n=reader.ReadVarUInt(); if(reader.IsOverflowed || n>64) return false;
            projectiles=n==0?null:new ReplicatedProjectile[(int)n]; for(int i=0;i<n;i++) projectiles![i]=ReplicatedProjectile.Read(ref reader);
        }
        else if(baseline is null) return false;
        byte[]? tasks=baseline?.Tasks;
        // tasks already holds the baseline copy, which stands when sameWorld skips the blob.
        if(!sameWorld && !ReadBlob(ref reader,baseline,baseline?.Tasks,MaxTaskBytes,out tasks)) return false;
        // The 32-bit starting sequence is present only after a nonzero count, matching Write.
        uint impactCount=reader.ReadBool()?reader.ReadVarUInt():0,firstImpact=impactCount==0?0:reader.ReadBits(32);
        if(reader.IsOverflowed || impactCount>64) return false;
        var impacts=impactCount==0?null:new ReplicatedImpact[(int)impactCount];
        // impacts?.Length is null when there are none, and comparing with null is false, so the
        // loop is skipped.
        for(int i=0;i<impacts?.Length;i++) impacts[i]=ReplicatedImpact.Read(ref reader);
        uint senseCount=reader.ReadBool()?reader.ReadVarUInt():0,firstSense=senseCount==0?0:reader.ReadBits(32);
        if(reader.IsOverflowed || senseCount>32) return false;
        var senses=senseCount==0?null:new ReplicatedSense[(int)senseCount];
        for(int i=0;i<senses?.Length;i++) senses[i]=ReplicatedSense.Read(ref reader);
        // Element reads are not checked one by one, so this final check catches truncated impact
        // or sense data.
        if(reader.IsOverflowed) return false;
        snapshot=new Snapshot(tick,humans,doors,impacts,senses,lifts,cameras,wrecks,projectiles,tasks,firstImpact,firstSense);
        return true;
    }
    /// <summary>
    /// AsSpan on a null array gives an empty span, so a null left array matches an empty or null
    /// right one, as elsewhere.
    /// </summary>
    private static bool SameWorld(Snapshot a,Snapshot b) =>
        a.Doors.AsSpan().SequenceEqual(b.Doors??[]) && a.Lifts.AsSpan().SequenceEqual(b.Lifts??[]) && a.Cameras.AsSpan().SequenceEqual(b.Cameras??[]) &&
        a.Wrecks.AsSpan().SequenceEqual(b.Wrecks??[]) && a.Projectiles.AsSpan().SequenceEqual(b.Projectiles??[]) && a.Tasks.AsSpan().SequenceEqual(b.Tasks??[]);
    private static void WriteBlob(BitWriter writer,byte[]? blob,byte[]? baseline,int maxBytes)
    {
        var data=blob??[]; bool same=baseline is not null && data.AsSpan().SequenceEqual(baseline);
        writer.WriteBool(same);
        if(!same){ int n=Math.Min(data.Length,maxBytes); writer.WriteVarUInt((uint)n); for(int i=0;i<n;i++) writer.WriteBits(data[i],8); }
    }
    /// <summary>
    /// kept is returned when the stream says the blob is unchanged, which succeeds only if a
    /// baseline exists; a zero-length blob reads back as null.
    /// </summary>
    private static bool ReadBlob(ref BitReader reader,Snapshot? baseline,byte[]? kept,int maxBytes,out byte[]? blob)
    {
        blob=kept;
        if(reader.ReadBool()) return baseline is not null;
        uint n=reader.ReadVarUInt(); if(reader.IsOverflowed || n>maxBytes) return false;
        blob=n==0?null:new byte[(int)n]; for(int i=0;i<n;i++) blob![i]=(byte)reader.ReadBits(8);
        return true;
    }
    /// <summary>
    /// One bit per field in the order WriteFields and ReadFields use; a moved position plus new
    /// health gives 0x0081.
    /// </summary>
    private static uint Changed(in ReplicatedHuman a,in ReplicatedHuman b)
    {
        uint mask=0;
        if(a.Position!=b.Position) mask|=0x0001; if(!Same(a.Velocity,b.Velocity)) mask|=0x0002;
        if(a.Yaw!=b.Yaw) mask|=0x0004; if(a.Pitch!=b.Pitch) mask|=0x0008; if(a.State!=b.State) mask|=0x0010;
        if(a.Action!=b.Action) mask|=0x0020; if(a.Weapon!=b.Weapon) mask|=0x0040; if(a.Health!=b.Health) mask|=0x0080;
        if(a.Team!=b.Team) mask|=0x0100; if(a.Flags!=b.Flags) mask|=0x0200; if(a.Shots!=b.Shots) mask|=0x0400;
        if(a.ActionSequence!=b.ActionSequence) mask|=0x0800; if(a.ClipTime!=b.ClipTime) mask|=0x1000;
        if(a.Source!=b.Source) mask|=0x2000; if(a.Platform!=b.Platform) mask|=0x4000;
        return mask;
    }
    /// <summary>
    /// Compares the raw bits, so a NaN matches an identical NaN instead of marking velocity changed
    /// every snapshot, while 0 and -0 count as different.
    /// </summary>
    private static bool Same(Vector3f a,Vector3f b) =>
        BitConverter.SingleToUInt32Bits(a.X)==BitConverter.SingleToUInt32Bits(b.X) &&
        BitConverter.SingleToUInt32Bits(a.Y)==BitConverter.SingleToUInt32Bits(b.Y) &&
        BitConverter.SingleToUInt32Bits(a.Z)==BitConverter.SingleToUInt32Bits(b.Z);
    /// <summary>
    /// Position goes as a signed delta from before, so a move from X 1000 to 1003 writes 3.
    /// Velocity goes as raw singles, and the other fields use fixed widths or variable-length
    /// unsigned values.
    /// </summary>
    private static void WriteFields(BitWriter writer,uint mask,in ReplicatedHuman before,in ReplicatedHuman human)
    {
        if((mask&0x0001)!=0){ writer.WriteVarInt(human.Position.X-before.Position.X); writer.WriteVarInt(human.Position.Y-before.Position.Y); writer.WriteVarInt(human.Position.Z-before.Position.Z); }
        if((mask&0x0002)!=0){ writer.WriteSingle(human.Velocity.X); writer.WriteSingle(human.Velocity.Y); writer.WriteSingle(human.Velocity.Z); }
        if((mask&0x0004)!=0) writer.WriteBits(human.Yaw,16); if((mask&0x0008)!=0) writer.WriteBits(human.Pitch,16);
        if((mask&0x0010)!=0) writer.WriteVarUInt(human.State); if((mask&0x0020)!=0) writer.WriteVarUInt(human.Action);
        if((mask&0x0040)!=0) writer.WriteVarUInt(human.Weapon);
        if((mask&0x0080)!=0) writer.WriteBits(human.Health,8); if((mask&0x0100)!=0) writer.WriteBits(human.Team,8);
        if((mask&0x0200)!=0) writer.WriteBits((byte)human.Flags,8); if((mask&0x0400)!=0) writer.WriteBits(human.Shots,8);
        if((mask&0x0800)!=0) writer.WriteBits(human.ActionSequence,8); if((mask&0x1000)!=0) writer.WriteBits(human.ClipTime,16);
        if((mask&0x2000)!=0) writer.WriteVarUInt(human.Source);
        if((mask&0x4000)!=0) writer.WriteBits(human.Platform,8);
    }
    /// <summary>
    /// Takes human by value and replaces one field per set mask bit through a with-expression, in
    /// the same order WriteFields wrote.
    /// </summary>
    private static ReplicatedHuman ReadFields(ref BitReader reader,uint mask,ReplicatedHuman human)
    {
        if((mask&0x0001)!=0) human=human with { Position=new Int3(human.Position.X+reader.ReadVarInt(),human.Position.Y+reader.ReadVarInt(),human.Position.Z+reader.ReadVarInt()) };
        if((mask&0x0002)!=0) human=human with { Velocity=new Vector3f(reader.ReadSingle(),reader.ReadSingle(),reader.ReadSingle()) };
        if((mask&0x0004)!=0) human=human with { Yaw=(ushort)reader.ReadBits(16) }; if((mask&0x0008)!=0) human=human with { Pitch=(ushort)reader.ReadBits(16) };
        if((mask&0x0010)!=0) human=human with { State=(ushort)reader.ReadVarUInt() }; if((mask&0x0020)!=0) human=human with { Action=(ushort)reader.ReadVarUInt() };
        if((mask&0x0040)!=0) human=human with { Weapon=(ushort)reader.ReadVarUInt() };
        if((mask&0x0080)!=0) human=human with { Health=(byte)reader.ReadBits(8) }; if((mask&0x0100)!=0) human=human with { Team=(byte)reader.ReadBits(8) };
        // Flags travel as one byte, so only their low eight bits survive the round trip.
        if((mask&0x0200)!=0) human=human with { Flags=(ReplicatedHumanCondition)(byte)reader.ReadBits(8) }; if((mask&0x0400)!=0) human=human with { Shots=(byte)reader.ReadBits(8) };
        if((mask&0x0800)!=0) human=human with { ActionSequence=(byte)reader.ReadBits(8) }; if((mask&0x1000)!=0) human=human with { ClipTime=(ushort)reader.ReadBits(16) };
        if((mask&0x2000)!=0) human=human with { Source=(ushort)reader.ReadVarUInt() };
        if((mask&0x4000)!=0) human=human with { Platform=(byte)reader.ReadBits(8) };
        return human;
    }
}
