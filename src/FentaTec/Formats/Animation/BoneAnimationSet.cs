/*
 * Decodes a BOBJ IFF form into a skeleton and its animations, or builds the same set from objects
 * through Create. Read decodes the BOBH skeleton first, because its bone count fixes how many
 * rotation tracks each BOAN group must carry. It then reads BOAL, checking every id against the
 * BALH limit and the final total against BALH's declared count. Both paths keep two views: the
 * file-order array, and a dense array indexed by id in which unused ids stay null. Every bad size,
 * bad count or missing chunk surfaces as IffFormatException through Require.
 */
using System.Buffers.Binary;
using FentaTec.Core.Numerics;
using FentaTec.Formats.Iff;

namespace FentaTec.Formats.Animation;

/// <summary>
/// A set of bone animations over one shared <see cref="BoneSkeleton"/>, the in-memory form of the
/// <c>BOBJ</c> object. Every animation must carry one track per bone of that skeleton.
/// </summary>
public sealed class BoneAnimationSet
{
    /// <summary>
    /// Indexed by animation id, and its length is the id limit. Slots for unused ids hold null, and
    /// when two animations share an id the later one wins here while both stay in _animations.
    /// </summary>
    private readonly BoneAnimation[] _byId;
    private readonly BoneAnimation[] _animations;

    private BoneAnimationSet(BoneSkeleton skeleton, BoneAnimation[] animations, BoneAnimation[] byId)
    {
        Skeleton = skeleton;
        _animations = animations;
        _byId = byId;
    }

    /// <summary>
    /// Checks every animation, then sizes the id table at one past the largest id: ids 0 and 3 give
    /// a limit of 4, with slots 1 and 2 left empty. An empty argument gives limit 0, so TryGet then
    /// always fails.
    /// </summary>
    public static BoneAnimationSet Create(BoneSkeleton skeleton, params BoneAnimation[] animations)
    {
        ArgumentNullException.ThrowIfNull(skeleton);
        ArgumentNullException.ThrowIfNull(animations);

        var idLimit = 0;
        foreach (var animation in animations)
        {
            ArgumentNullException.ThrowIfNull(animation);
            if (animation.Id < 0)
                throw new ArgumentException($"Animation id {animation.Id} is negative.", nameof(animations));
            if (animation.BoneCount != skeleton.BoneCount)
            {
                throw new ArgumentException(
                    $"Animation {animation.Id} carries {animation.BoneCount} tracks for {skeleton.BoneCount} bones.",
                    nameof(animations));
            }

            idLimit = Math.Max(idLimit, animation.Id + 1);
        }

        var byId = new BoneAnimation[idLimit];
        foreach (var animation in animations)
            byId[animation.Id] = animation;

        // ToArray copies the params array, so later writes by the caller to that array do not
        // reach the set.
        return new BoneAnimationSet(skeleton, animations.ToArray(), byId);
    }

    public BoneSkeleton Skeleton { get; }

    /// <summary>The animations in file order.</summary>
    public IReadOnlyList<BoneAnimation> Animations => _animations;

    /// <summary>
    /// The size of the id space: one past the largest animation id. Ids may have gaps, so
    /// <see cref="Animations"/> is not indexed by id.
    /// </summary>
    public int IdLimit => _byId.Length;

    public bool TryGet(int id, out BoneAnimation animation)
    {
        // Rejects negative ids, ids at or past the limit, and empty slots in one test.
        if (id < 0 || id >= _byId.Length || _byId[id] == null)
        {
            // The out value is null on failure, so callers must check the return value before
            // using it.
            animation = null!;
            return false;
        }

        animation = _byId[id];
        return true;
    }

    public static BoneAnimationSet Read(ReadOnlyMemory<byte> data)
    {
        var root = IffFile.ReadForm(data, BoneAnimationTags.BoneObject);
        var skeleton = ReadSkeleton(root.FirstGroup(BoneAnimationTags.BoneHierarchy)
            ?? throw new IffFormatException("The set has no BOBH bone hierarchy."));
        var list = root.FirstGroup(BoneAnimationTags.AnimationList)
            ?? throw new IffFormatException("The set has no BOAL animation list.");

        // BALH holds two little-endian ints: the animation count, then the id limit.
        var header = Payload(list, BoneAnimationTags.AnimationListHeader, 8).Span;
        var count = BinaryPrimitives.ReadInt32LittleEndian(header);
        var idLimit = BinaryPrimitives.ReadInt32LittleEndian(header[4..]);
        if (count < 0 || idLimit < 0)
            throw new IffFormatException($"BALH declares {count} animations, limit {idLimit}.");

        var animations = new List<BoneAnimation>();
        // Sized by the declared limit rather than by the ids seen, so IdLimit reports the file's
        // value even when no animation uses the top ids.
        var byId = new BoneAnimation[idLimit];
        foreach (var group in list.GroupsWithType(BoneAnimationTags.Animation))
        {
            var animation = ReadAnimation(group, skeleton.BoneCount);
            // A duplicate id overwrites the earlier entry in byId, but both animations stay in the
            // list, so the count check below counts them both.
            if (animation.Id < 0 || animation.Id >= idLimit)
            {
                throw new IffFormatException(
                    $"Animation id {animation.Id} is outside the declared limit of {idLimit}.");
            }

            animations.Add(animation);
            byId[animation.Id] = animation;
        }

        // Checked only after all groups are read, so a mismatch is reported even when every
        // animation was valid.
        if (animations.Count != count)
        {
            throw new IffFormatException(
                $"BALH declares {count} animations but the list holds {animations.Count}.");
        }

        return new BoneAnimationSet(skeleton, animations.ToArray(), byId);
    }

    private static BoneSkeleton ReadSkeleton(IffChunk hierarchy)
    {
        // BOSH stores the unit first and the bone count second, and at least one bone is required.
        var size = Payload(hierarchy, BoneAnimationTags.SkeletonHeader, 8).Span;
        var boneCount = BinaryPrimitives.ReadInt32LittleEndian(size[4..]);
        var unit = BinaryPrimitives.ReadInt32LittleEndian(size);
        if (boneCount <= 0)
            throw new IffFormatException($"BOSH declares {boneCount} bones.");

        // A minimum size of 0 only demands that the chunk exists; its length is checked against
        // boneCount next. Division rounds down, so 10 bytes cover 2 parent ids, and bytes past the
        // needed span are ignored.
        var parents = Payload(hierarchy, BoneAnimationTags.ParentList, 0).Span;
        Require(
            boneCount <= parents.Length / 4,
            $"'{BoneAnimationTags.ParentList}' holds {parents.Length} bytes for {boneCount} bones.");
        var positions = Payload(hierarchy, BoneAnimationTags.TranslationList, 0).Span;
        Require(
            boneCount <= positions.Length / 12,
            $"'{BoneAnimationTags.TranslationList}' holds {positions.Length} bytes for {boneCount} bones.");
        var parentIds = new int[boneCount];
        var positionsData = new Vector3f[boneCount];
        for (var i = 0; i < boneCount; i++)
        {
            parentIds[i] = BinaryPrimitives.ReadInt32LittleEndian(parents[(4 * i)..]);
            positionsData[i] = ReadVector3(positions[(12 * i)..]);
        }

        return new BoneSkeleton(unit, parentIds, positionsData);
    }

    private static BoneAnimation ReadAnimation(IffChunk group, int boneCount)
    {
        // BOAH is 12 bytes: the duration as a float, the flags as a uint, then the id as an int.
        var header = Payload(group, BoneAnimationTags.AnimationHeader, 12).Span;
        var duration = BinaryPrimitives.ReadSingleLittleEndian(header);
        var flags = BinaryPrimitives.ReadUInt32LittleEndian(header[4..]);
        var id = BinaryPrimitives.ReadInt32LittleEndian(header[8..]);

        var translation = ReadTranslationTrack(group);
        var rotations = ReadRotationTracks(group, boneCount);
        var events = ReadEvents(group);
        return new BoneAnimation(id, duration, flags, translation, rotations, events);
    }

    private static BoneTranslationKey[] ReadTranslationTrack(IffChunk group)
    {
        // A missing BOTH gives no keys, and then BOTD need not exist.
        var count = ReadCount(group, BoneAnimationTags.TranslationHeader);
        if (count == 0)
            return [];

        var data = group.RequireChild(BoneAnimationTags.TranslationData).Payload.Span;
        // Tangents are read only when there are two or more keys. A lone key gets zero tangents,
        // yet its record still spans the full 40 bytes.
        var tangented = count > 1;
        const int recordSize = 3 * 4 + 4 + (2 * 3 * 4);
        // Dividing the length by the stride, instead of multiplying count by stride, keeps a huge
        // declared count from overflowing; 100 bytes allow at most 2 keys.
        Require(count <= data.Length / recordSize, $"BOTD holds {data.Length} bytes for {count} key(s).");

        var keys = new BoneTranslationKey[count];
        for (var i = 0; i < count; i++)
        {
            var span = data[(recordSize * i)..];
            keys[i] = new BoneTranslationKey(
                ReadVector3(span),
                BinaryPrimitives.ReadSingleLittleEndian(span[12..]),
                tangented ? ReadVector3(span[16..]) : default,
                tangented ? ReadVector3(span[28..]) : default);
        }

        return keys;
    }

    private static BoneRotationKey[][] ReadRotationTracks(IffChunk group, int boneCount)
    {
        // Headers and data are paired by position, so the n-th BORH and the n-th BORD form bone
        // n's track; each must appear exactly boneCount times.
        var headers = group.ChildrenWithId(BoneAnimationTags.RotationHeader).ToList();
        var datas = group.ChildrenWithId(BoneAnimationTags.RotationData).ToList();
        Require(
            headers.Count == boneCount && datas.Count == boneCount,
            $"An animation holds {headers.Count} BORH and {datas.Count} BORD for {boneCount} bones.");

        var tracks = new BoneRotationKey[boneCount][];
        for (var bone = 0; bone < boneCount; bone++)
        {
            Require(headers[bone].Payload.Length >= 4, "BORH is shorter than four bytes.");
            var count = BinaryPrimitives.ReadInt32LittleEndian(headers[bone].Payload.Span);
            Require(count >= 0, $"BORH declares {count} keys.");
            if (count == 0)
            {
                tracks[bone] = [];
                continue;
            }

            var data = datas[bone].Payload.Span;
            // Unlike translation, a lone rotation key copies its orientation into both tangents
            // instead of leaving them zero.
            var tangented = count > 1;
            // 52-byte stride: orientation at 0, time at 16, and the tangents at 20 and 36.
            const int recordSize = 4 * 4 + 4 + (2 * 4 * 4);
            Require(count <= data.Length / recordSize, $"BORD holds {data.Length} bytes for {count} key(s).");

            var keys = new BoneRotationKey[count];
            for (var i = 0; i < count; i++)
            {
                var span = data[(recordSize * i)..];
                var orientation = ReadQuaternion(span);
                keys[i] = new BoneRotationKey(
                    orientation,
                    BinaryPrimitives.ReadSingleLittleEndian(span[16..]),
                    tangented ? ReadQuaternion(span[20..]) : orientation,
                    tangented ? ReadQuaternion(span[36..]) : orientation);
            }

            tracks[bone] = keys;
        }

        return tracks;
    }

    private static BoneAnimationEvent[] ReadEvents(IffChunk group)
    {
        // Events are optional in the same way as translation keys: with no BOEH there are none,
        // and BOED is not read.
        var count = ReadCount(group, BoneAnimationTags.EventHeader);
        if (count == 0)
            return [];

        var data = group.RequireChild(BoneAnimationTags.EventData).Payload.Span;
        // 24-byte stride: event id, bone index, time, then position at offset 12.
        const int recordSize = 4 + 4 + 4 + (3 * 4);
        Require(count <= data.Length / recordSize, $"BOED holds {data.Length} bytes for {count} event(s).");

        var events = new BoneAnimationEvent[count];
        for (var i = 0; i < count; i++)
        {
            var span = data[(recordSize * i)..];
            events[i] = new BoneAnimationEvent(
                BinaryPrimitives.ReadInt32LittleEndian(span),
                BinaryPrimitives.ReadInt32LittleEndian(span[4..]),
                BinaryPrimitives.ReadSingleLittleEndian(span[8..]),
                ReadVector3(span[12..]));
        }

        return events;
    }

    /// <summary>
    /// An absent header means zero entries; a present one must hold at least four bytes and a
    /// non-negative count.
    /// </summary>
    private static int ReadCount(IffChunk group, FentaTec.Core.FourCc tag)
    {
        var header = group.FirstChild(tag);
        if (header == null)
            return 0;

        Require(header.Payload.Length >= 4, $"'{tag}' is shorter than four bytes.");
        var count = BinaryPrimitives.ReadInt32LittleEndian(header.Payload.Span);
        Require(count >= 0, $"'{tag}' declares {count} entries.");
        return count;
    }

    /// <summary>
    /// Requires the child to exist and to reach minimumSize, and returns its whole payload; callers
    /// slice out the fixed fields they need.
    /// </summary>
    private static ReadOnlyMemory<byte> Payload(IffChunk parent, FentaTec.Core.FourCc tag, int minimumSize)
    {
        var chunk = parent.RequireChild(tag);
        Require(
            chunk.Payload.Length >= minimumSize,
            $"'{tag}' holds {chunk.Payload.Length} bytes, needs {minimumSize}.");
        return chunk.Payload;
    }

    private static Vector3f ReadVector3(ReadOnlySpan<byte> span) =>
        new(
            BinaryPrimitives.ReadSingleLittleEndian(span),
            BinaryPrimitives.ReadSingleLittleEndian(span[4..]),
            BinaryPrimitives.ReadSingleLittleEndian(span[8..]));

    private static Quaternion32 ReadQuaternion(ReadOnlySpan<byte> span) =>
        new(
            BinaryPrimitives.ReadSingleLittleEndian(span),
            BinaryPrimitives.ReadSingleLittleEndian(span[4..]),
            BinaryPrimitives.ReadSingleLittleEndian(span[8..]),
            BinaryPrimitives.ReadSingleLittleEndian(span[12..]));

    private static void Require(bool condition, string message)
    {
        if (!condition)
            throw new IffFormatException(message);
    }
}
