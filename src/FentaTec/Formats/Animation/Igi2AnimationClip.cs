using System.Buffers.Binary;
using System.Text;
using FentaTec.Core;
using FentaTec.Core.Numerics;
using FentaTec.Formats.Ilff;

namespace FentaTec.Formats.Animation;

/// <summary>
/// An IGI 2 animation clip read from a MINA form: its header, its bone hierarchy, its key tracks,
/// its triggers and links, and its attach objects.
/// </summary>
/// <remarks>
/// The header holds the version at byte 8, the loop flag at 12, the total time at 16, the bone
/// count at 20, the declared event count at 28 and the attach object count at 36, then the name
/// from byte 52. Only version 4 clips are read.
/// </remarks>
public sealed class Igi2AnimationClip
{
    /// <summary>The chunk holding the header: tag 'DHNA'.</summary>
    public static readonly FourCc HeaderChunk = FourCc.FromString("DHNA");

    /// <summary>The chunk holding the bone hierarchy.</summary>
    public static readonly FourCc HierarchyChunk = Igi2BoneHierarchy.ChunkTag;

    /// <summary>The chunk holding the events: tag 'TNVE'.</summary>
    public static readonly FourCc EventChunk = FourCc.FromString("TNVE");

    /// <summary>The chunk holding the attach objects' settings: tag 'ATTA'.</summary>
    public static readonly FourCc AttachChunk = FourCc.FromString("ATTA");

    /// <summary>The only clip version the reader decodes, from its header's version field.</summary>
    public const int SupportedVersion = 4;

    /// <summary>An attach object's setting record, in bytes.</summary>
    public const int AttachObjectSize = 80;

    /// <summary>
    /// The bytes of the header before the name.
    /// </summary>
    private const int HeaderFieldsSize = 52;

    /// <summary>An event's header in bytes: its type, argument and length, its time and its next link.</summary>
    private const int EventHeaderSize = 12;

    /// <summary>The next link that ends a chain of events.</summary>
    private const int NoNext = 0;

    /// <summary>
    /// One rotation track per bone, indexed by bone; a bone with no track holds an empty array.
    /// </summary>
    private readonly Igi2RotationKey[][] _rotations;

    private Igi2AnimationClip(
        string name,
        bool loops,
        int totalTime,
        Igi2BoneHierarchy hierarchy,
        int declaredEventCount,
        Igi2TranslationKey[] translation,
        Igi2RotationKey[][] rotations,
        Igi2AnimationTrigger[] triggers,
        Igi2AnimationLink[] links,
        int inertTailLinks,
        Igi2AnimationAttachObject[] attachObjects)
    {
        Name = name;
        Loops = loops;
        TotalTime = totalTime;
        Hierarchy = hierarchy;
        DeclaredEventCount = declaredEventCount;
        Translation = translation;
        _rotations = rotations;
        Triggers = triggers;
        Links = links;
        InertTailLinks = inertTailLinks;
        AttachObjects = attachObjects;
    }

    /// <summary>The clip's name.</summary>
    public string Name { get; }

    /// <summary>Whether the header's loop flag is set.</summary>
    public bool Loops { get; }

    /// <summary>The clip's length, in the time units its keys are dated in.</summary>
    public int TotalTime { get; }

    /// <summary>The number of bones in the hierarchy.</summary>
    public int BoneCount => Hierarchy.BoneCount;

    /// <summary>The bone hierarchy.</summary>
    public Igi2BoneHierarchy Hierarchy { get; }

    /// <summary>The event count the header declares.</summary>
    public int DeclaredEventCount { get; }

    /// <summary>The root translation track's keys.</summary>
    public IReadOnlyList<Igi2TranslationKey> Translation { get; }

    /// <summary>The clip's triggers, in the order the event stream holds them.</summary>
    public IReadOnlyList<Igi2AnimationTrigger> Triggers { get; }

    /// <summary>The clip's links, in the order the event stream holds them.</summary>
    public IReadOnlyList<Igi2AnimationLink> Links { get; }

    /// <summary>How many link records lie past the event stream's end record.</summary>
    public int InertTailLinks { get; }

    /// <summary>The clip's attach objects, in the order its 'ATTA' chunk holds them.</summary>
    public IReadOnlyList<Igi2AnimationAttachObject> AttachObjects { get; }

    /// <summary>One bone's rotation track, its keys in time order.</summary>
    public IReadOnlyList<Igi2RotationKey> Rotations(int bone)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(bone);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(bone, _rotations.Length);
        return _rotations[bone];
    }

    /// <summary>Reads one MINA form's header, its hierarchy, its events and its attach objects.</summary>
    /// <exception cref="T:FentaTec.Formats.Ilff.IlffFormatException">The form is not a MINA, its version is not the supported one, or its data is malformed.</exception>
    public static Igi2AnimationClip Read(ReadOnlyMemory<byte> data)
    {
        IlffContainer form = IlffContainer.Read(data);
        if (form.FormType != IlffTags.Mina)
        {
            throw new IlffFormatException($"An animation clip is a '{form.FormType}' form, not 'MINA'.");
        }
        ReadOnlySpan<byte> header = Require(form, HeaderChunk).Span;
        // All header fields up to byte 52 are read unchecked below, so a shorter header is refused
        // first.
        if (header.Length < HeaderFieldsSize)
        {
            throw new IlffFormatException($"An animation header is {header.Length} bytes, too short for its fields.");
        }
        int version = ReadInt(header, 8);
        if (version != SupportedVersion)
        {
            throw new IlffFormatException($"An animation clip is version {version}, not {SupportedVersion}.");
        }
        bool loops = ReadInt(header, 12) != 0;
        int totalTime = ReadInt(header, 16);
        int boneCount = ReadInt(header, 20);
        int declaredEventCount = ReadInt(header, 28);
        int attachObjectCount = ReadInt(header, 36);
        // The name runs from byte 52 to its first zero byte or the header's end.
        string name = ReadName(header[HeaderFieldsSize..]);
        // A negative count would fail when the rotation array is sized, so it is refused with the
        // clip's name instead.
        if (boneCount < 0)
        {
            throw new IlffFormatException($"Animation '{name}' declares {boneCount} bones.");
        }
        Igi2BoneHierarchy hierarchy = Igi2BoneHierarchy.Read(Require(form, HierarchyChunk).Span, boneCount);
        // The hierarchy is read before the events, so a malformed hierarchy is reported first.
        EventStream events = EventStream.Read(Require(form, EventChunk), name);

        Igi2RotationKey[][] rotations = new Igi2RotationKey[boneCount][];
        // Every bone gets its own rotation track, keyed by the bone index as the event's argument
        // byte.
        for (int bone = 0; bone < boneCount; bone++)
        {
            rotations[bone] = events.Track(Igi2AnimationEventType.Rotation, bone, ReadRotationKey);
        }
        // The 'ATTA' chunk is optional: without it the clip has no attach objects, whatever count
        // the header declares.
        Igi2AnimationAttachObject[] attachObjects = form.TryFindChunk(AttachChunk, out IlffChunk attached)
            ? ReadAttachObjects(attached.Payload.Span, attachObjectCount, events, name)
            : Array.Empty<Igi2AnimationAttachObject>();
        return new(
            name,
            loops,
            totalTime,
            hierarchy,
            declaredEventCount,
            events.Track(Igi2AnimationEventType.Translation, 0, ReadTranslationKey),
            rotations,
            events.Records(Igi2AnimationEventType.Trigger, ReadTrigger),
            events.Records(Igi2AnimationEventType.Link, ReadLink),
            events.TailCount(Igi2AnimationEventType.Link),
            attachObjects);
    }

    private static ReadOnlyMemory<byte> Require(IlffContainer container, FourCc chunk)
    {
        if (!container.TryFindChunk(chunk, out IlffChunk found))
        {
            throw new IlffFormatException($"An animation clip has no '{chunk}' chunk.");
        }
        return found.Payload;
    }

    private static Igi2AnimationAttachObject[] ReadAttachObjects(
        ReadOnlySpan<byte> chunk, int count, EventStream events, string clip)
    {
        // The long product keeps a large count from overflowing before the comparison; a count of
        // 0 reads no records.
        if (count < 0 || chunk.Length < (long)count * AttachObjectSize)
        {
            throw new IlffFormatException($"Animation '{clip}' declares {count} attach objects but its chunk holds {chunk.Length} bytes.");
        }
        Igi2AnimationAttachObject[] objects = new Igi2AnimationAttachObject[count];
        for (int index = 0; index < count; index++)
        {
            ReadOnlySpan<byte> @object = chunk.Slice(index * AttachObjectSize, AttachObjectSize);
            // The dword offset of the first key record in the event stream; zero means the object
            // has no keys.
            int keys = ReadInt(@object, 76);
            objects[index] = new Igi2AnimationAttachObject(
                ReadName(@object[..16]),
                ReadVector(@object, 16),
                ReadMatrix(@object, 28),
                ReadInt(@object, 68),
                ReadInt(@object, 72),
                keys == NoNext
                    ? Array.Empty<Igi2AttachKey>()
                    : events.Chain(keys, Igi2AnimationEventType.AttachKey, index, ReadAttachKey));
        }
        return objects;
    }

    private static Igi2TranslationKey ReadTranslationKey(ReadOnlySpan<byte> record, int time)
    {
        RequireLength(record, EventHeaderSize + 12, Igi2AnimationEventType.Translation);
        return new(time, ReadVector(record, EventHeaderSize));
    }

    private static Igi2RotationKey ReadRotationKey(ReadOnlySpan<byte> record, int time)
    {
        // 68 bytes hold the 12-byte header, a rotation at 12, an ops word at 28, and tangents at
        // 32 and 52.
        RequireLength(record, 68, Igi2AnimationEventType.Rotation);
        return new(
            time,
            ReadQuaternion(record, EventHeaderSize),
            ReadQuaternion(record, 32),
            ReadQuaternion(record, 52),
            BinaryPrimitives.ReadInt32LittleEndian(record[28..]));
    }

    private static Igi2AttachKey ReadAttachKey(ReadOnlySpan<byte> record, int time)
    {
        RequireLength(record, 40, Igi2AnimationEventType.AttachKey);
        return new(time, ReadVector(record, EventHeaderSize), ReadQuaternion(record, 24));
    }

    private static Igi2AnimationTrigger ReadTrigger(ReadOnlySpan<byte> record, int time)
    {
        RequireLength(record, 32, Igi2AnimationEventType.Trigger);
        // The trigger's int at 12, its short at 16 and its vector at 20 end at byte 32.
        return new(time, ReadInt(record, EventHeaderSize), BinaryPrimitives.ReadInt16LittleEndian(record[16..]), ReadVector(record, 20));
    }

    private static Igi2AnimationLink ReadLink(ReadOnlySpan<byte> record, int time)
    {
        RequireLength(record, 68, Igi2AnimationEventType.Link);
        // Byte 1, the event's argument, is passed on as the link's own value.
        return new(time, record[1], ReadInt(record, EventHeaderSize), ReadMatrix(record, 16), ReadVector(record, 56));
    }

    private static void RequireLength(ReadOnlySpan<byte> record, int size, Igi2AnimationEventType type)
    {
        if (record.Length < size)
        {
            throw new IlffFormatException($"A {type} event of {record.Length} bytes is too short for its {size} bytes of fields.");
        }
    }

    private static int ReadInt(ReadOnlySpan<byte> data, int offset)
    {
        return BinaryPrimitives.ReadInt32LittleEndian(data[offset..]);
    }

    private static float ReadFloat(ReadOnlySpan<byte> data, int offset)
    {
        return BinaryPrimitives.ReadSingleLittleEndian(data[offset..]);
    }

    private static Vector3f ReadVector(ReadOnlySpan<byte> data, int offset)
    {
        return new(ReadFloat(data, offset), ReadFloat(data, offset + 4), ReadFloat(data, offset + 8));
    }

    private static Quaternion32 ReadQuaternion(ReadOnlySpan<byte> data, int offset)
    {
        return new(ReadFloat(data, offset), ReadFloat(data, offset + 4), ReadFloat(data, offset + 8), ReadFloat(data, offset + 12));
    }

    private static Matrix3f ReadMatrix(ReadOnlySpan<byte> data, int offset)
    {
        Span<float> values = stackalloc float[9];
        for (int index = 0; index < values.Length; index++)
        {
            values[index] = ReadFloat(data, offset + index * 4);
        }
        return Matrix3f.FromRowMajor(values);
    }

    private static string ReadName(ReadOnlySpan<byte> data)
    {
        int terminator = data.IndexOf((byte)0);
        // The bytes are decoded as ASCII, so bytes above 127 become replacement characters.
        return Encoding.ASCII.GetString(terminator < 0 ? data : data[..terminator]);
    }

    /// <summary>
    /// The 'TNVE' chunk's events. Every record is indexed by the dword it starts at; the stream
    /// holds the records up to and including the end record. A track is read by following its
    /// first record's next links to the end.
    /// </summary>
    private sealed class EventStream
    {
        private readonly ReadOnlyMemory<byte> _chunk;
        /// <summary>
        /// Maps each record's starting dword to its length in dwords, over the whole chunk
        /// including records past the end record.
        /// </summary>
        private readonly Dictionary<int, int> _lengthAt;
        /// <summary>
        /// Starting dwords of the records up to and including the end record, in chunk order.
        /// </summary>
        private readonly List<int> _stream;
        private readonly string _clip;

        private EventStream(ReadOnlyMemory<byte> chunk, Dictionary<int, int> lengthAt, List<int> stream, string clip)
        {
            _chunk = chunk;
            _lengthAt = lengthAt;
            _stream = stream;
            _clip = clip;
        }

        public delegate T RecordReader<out T>(ReadOnlySpan<byte> record, int time);

        /// <summary>
        /// Indexes every record of the chunk by its length, the second word of a record giving
        /// its length in dwords, and collects the records up to the end record.
        /// </summary>
        public static EventStream Read(ReadOnlyMemory<byte> chunk, string clip)
        {
            ReadOnlySpan<byte> data = chunk.Span;
            Dictionary<int, int> lengthAt = [];
            List<int> stream = [];
            bool endReached = false;
            int offset = 0;
            // Trailing bytes too short for an event header are ignored.
            while (offset + EventHeaderSize <= data.Length)
            {
                // The length is an unsigned 16-bit count of dwords at byte 2, so a record spans at
                // most 262140 bytes.
                int length = BinaryPrimitives.ReadUInt16LittleEndian(data[(offset + 2)..]);
                // A record shorter than its header would make the loop stall or misread fields;
                // one past the chunk's end would read out of range.
                if (length * 4 < EventHeaderSize || offset + length * 4 > data.Length)
                {
                    throw new IlffFormatException(
                        $"Animation '{clip}' has an event of {length} dwords at byte {offset} of a {data.Length}-byte stream.");
                }
                lengthAt[offset / 4] = length;
                if (!endReached)
                {
                    stream.Add(offset / 4);
                    // A first byte of 255 marks the end record; later records are still indexed so
                    // links can reach them.
                    endReached = data[offset] == 255;
                }
                offset += length * 4;
            }
            // Without an end record the stream has no defined extent.
            if (!endReached)
            {
                throw new IlffFormatException($"Animation '{clip}' has no end record.");
            }
            return new(chunk, lengthAt, stream, clip);
        }

        /// <summary>The number of records of a type past the end record.</summary>
        public int TailCount(Igi2AnimationEventType type)
        {
            int count = 0;
            foreach ((int start, _) in _lengthAt)
            {
                // Only records starting after the end record count, so the end record itself is
                // never counted.
                if (start > _stream[^1] && Record(start)[0] == (int)type)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>Every event of a type, in the stream's order, for the types that stand alone.</summary>
        public T[] Records<T>(Igi2AnimationEventType type, RecordReader<T> read)
        {
            List<T> records = [];
            foreach (int start in _stream)
            {
                ReadOnlySpan<byte> record = Record(start);
                if (record[0] == (int)type)
                {
                    records.Add(read(record, Time(record)));
                }
            }
            return records.ToArray();
        }

        /// <summary>The first event of a type and argument, and the rest following its next links.</summary>
        public T[] Track<T>(Igi2AnimationEventType type, int argument, RecordReader<T> read)
        {
            foreach (int start in _stream)
            {
                ReadOnlySpan<byte> record = Record(start);
                // Only the first matching record in stream order starts the track; the rest come
                // through its links.
                if (record[0] == (int)type && record[1] == argument)
                {
                    return Chain(start, type, argument, read);
                }
            }
            return Array.Empty<T>();
        }

        /// <summary>
        /// Follows next links from a record's dword, checking every record's type, argument and
        /// strictly rising time.
        /// </summary>
        public T[] Chain<T>(int first, Igi2AnimationEventType type, int argument, RecordReader<T> read)
        {
            List<T> records = [];
            // Starts below every possible time, so the first key's time is always accepted.
            int previous = int.MinValue;
            int start = first;
            do
            {
                // A link pointing mid-record or past the chunk is refused rather than read from
                // the wrong offset.
                if (!_lengthAt.ContainsKey(start))
                {
                    throw new IlffFormatException($"Animation '{_clip}' links to dword {start}, which starts no record.");
                }
                ReadOnlySpan<byte> record = Record(start);
                int time = Time(record);
                // Strictly rising times also keep a looping chain from running forever, since it
                // would have to repeat a time.
                if (record[0] != (int)type || record[1] != argument || time <= previous)
                {
                    throw new IlffFormatException($"Animation '{_clip}' links a {type} {argument} track to a type-{record[0]} record for {record[1]} at {time}.");
                }
                records.Add(read(record, time));
                previous = time;
                // The next link is the dword at byte 8; zero ends the chain, so a chain can never
                // link to the record at dword 0.
                start = BinaryPrimitives.ReadInt32LittleEndian(record[8..]);
            }
            while (start != NoNext);
            return records.ToArray();
        }

        private ReadOnlySpan<byte> Record(int index)
        {
            // Dword offsets and lengths are scaled by 4 to bytes; e.g. index 3 with length 17
            // slices bytes 12 to 80.
            return _chunk.Span.Slice(index * 4, _lengthAt[index] * 4);
        }

        private static int Time(ReadOnlySpan<byte> record)
        {
            // The event's time is the int at byte 4.
            return BinaryPrimitives.ReadInt32LittleEndian(record[4..]);
        }
    }
}

/// <summary>A translation track's key: its time and its translation.</summary>
public readonly record struct Igi2TranslationKey(int Time, Vector3f Translation);

/// <summary>A rotation track's key: its time, its rotation, its two tangents and its ops word.</summary>
public readonly record struct Igi2RotationKey(
    int Time,
    Quaternion32 Rotation,
    Quaternion32 IncomingTangent,
    Quaternion32 OutgoingTangent,
    int Ops = default);
