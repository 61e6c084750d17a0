using System.Buffers.Binary;
using FentaTec.Core;
using FentaTec.Core.Numerics;
using FentaTec.Formats.Ilff;

namespace FentaTec.Formats.Animation;

/// <summary>
/// An IGI 2 skeleton as the hierarchy chunk carries it: one byte of child count per bone in order,
/// padded to four bytes, then the rest translation of each bone, three single-precision values apiece.
/// <para>
/// The children of bone 0 are numbered first, then the children of bone 1, and so on in bone order.
/// </para>
/// </summary>
public sealed class Igi2BoneHierarchy
{
    /// <summary>The tag of the chunk that holds the hierarchy.</summary>
    public static readonly FourCc ChunkTag = FourCc.FromString("REIH");

    private readonly byte[] _counts;
    private readonly int[] _parents;
    private readonly Vector3f[] _translations;

    private Igi2BoneHierarchy(byte[] counts, int[] parents, Vector3f[] translations)
    {
        _counts = counts;
        _parents = parents;
        _translations = translations;
    }

    /// <summary>How many bones the chunk describes.</summary>
    public int BoneCount => _counts.Length;

    /// <summary>The child count of every bone, in bone order.</summary>
    public IReadOnlyList<byte> ChildCounts => _counts;

    /// <summary>The parent of every bone, <c>-1</c> for the one at the root.</summary>
    public IReadOnlyList<int> Parents => _parents;

    /// <summary>The rest translation of every bone, as the chunk stores it.</summary>
    public IReadOnlyList<Vector3f> Translations => _translations;

    /// <summary>The chunk's exact length for a skeleton of <paramref name="boneCount"/> bones.</summary>
    public static int ChunkSize(int boneCount) => ((boneCount + 3) & ~3) + boneCount * 12;

    /// <summary>
    /// How many bones the counts place, reading counts until every claimed bone has been visited.
    /// Throws when the bytes run out first, which a file cut short of its own hierarchy chunk looks like.
    /// </summary>
    public static int CountBones(ReadOnlySpan<byte> counts)
    {
        // The root is counted before any bytes are read.
        int placed = 1;
        int capacity = 0;
        for (int index = 0; index < counts.Length; index++)
        {
            placed += counts[index];
            // Each bone yields its children and uses up one open slot; when no slots are left
            // open, the tree is closed.
            capacity += counts[index] - 1;
            // For counts 2, 0, 0 the capacity goes 1, 0, -1, and 3 bones are returned after the
            // third byte.
            if (capacity + 1 <= 0) return placed;
        }

        throw new ArgumentException("The child counts end before the hierarchy closes.", nameof(counts));
    }

    /// <summary>The parent of every bone: the children of each bone are numbered after those of every bone before it.</summary>
    public static int[] ParentsOf(ReadOnlySpan<byte> counts)
    {
        int[] parents = new int[counts.Length];
        // An empty input gives an empty array with no root.
        if (parents.Length == 0) return parents;
        parents[0] = -1;
        int next = 1;
        for (int bone = 0; bone < counts.Length; bone++)
        {
            for (int child = 0; child < counts[bone]; child++)
            {
                // The bones are numbered breadth-first, so a child index past the end means the
                // counts claim more bones than were given.
                if (next >= parents.Length) throw new ArgumentException($"Bone {bone} claims more children than the {parents.Length} bones hold.", nameof(counts));
                parents[next++] = bone;
            }
        }

        // Fewer children than bones leaves some bones with no parent, so this is rejected as well.
        if (next != parents.Length) throw new ArgumentException($"The child counts place {next} bones, not {parents.Length}.", nameof(counts));
        return parents;
    }

    /// <summary>Reads the chunk payload for a skeleton that holds <paramref name="boneCount"/> bones.</summary>
    public static Igi2BoneHierarchy Read(ReadOnlySpan<byte> chunk, int boneCount)
    {
        // The translations start after the count bytes, padded to four.
        int translations = (boneCount + 3) & ~3;
        // A chunk longer than needed is accepted, and its extra bytes are ignored.
        if (boneCount <= 0 || chunk.Length < ChunkSize(boneCount))
            throw new IlffFormatException($"A {boneCount}-bone hierarchy needs {ChunkSize(boneCount)} bytes but the chunk holds {chunk.Length}.");

        var counts = chunk[..boneCount].ToArray();
        int[] parents;
        // Tree errors are rethrown as format errors, with the cause kept as the inner exception.
        try { parents = ParentsOf(counts); }
        catch (ArgumentException failure) { throw new IlffFormatException("A bone hierarchy is malformed: " + failure.Message, failure); }
        var positions = new Vector3f[boneCount];
        for (int bone = 0; bone < boneCount; bone++)
        {
            int at = translations + bone * 12;
            positions[bone] = new Vector3f(
                BinaryPrimitives.ReadSingleLittleEndian(chunk[at..]),
                BinaryPrimitives.ReadSingleLittleEndian(chunk[(at + 4)..]),
                BinaryPrimitives.ReadSingleLittleEndian(chunk[(at + 8)..]));
        }

        return new Igi2BoneHierarchy(counts, parents, positions);
    }

    /// <summary>Whether two skeletons share bone count and tree, which is what makes a clip of one portable to the other.</summary>
    public bool HasShapeOf(Igi2BoneHierarchy other)
    {
        ArgumentNullException.ThrowIfNull(other);
        // Equal child counts in bone order imply equal parents, because the parents are derived
        // from the counts alone.
        return MemoryExtensions.SequenceEqual<byte>(_counts.AsSpan(), other._counts);
    }

    /// <summary>
    /// The skeleton these translations build, with the root's set to zero,
    /// assembled the way <see cref="BoneSkeleton.Create"/> assembles any other rest pose.
    /// </summary>
    public BoneSkeleton CreateSkeleton()
    {
        var restOffsets = Translations.ToArray();
        // The root's stored translation is dropped; the root's placement comes from the clip's
        // root track.
        restOffsets[0] = default;
        return BoneSkeleton.Create(_parents, restOffsets, 0);
    }
}
