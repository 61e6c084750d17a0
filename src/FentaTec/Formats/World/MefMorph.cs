using System.Buffers.Binary;
using FentaTec.Core.Numerics;

namespace FentaTec.Formats.World;

/// <summary>
/// A morph bank: sixteen channels, each a run of displaced vertices, blended by weight.
/// </summary>
/// <remarks>
/// Payload: sixteen four-byte channel counts, then that many (vertex index, delta x, delta y,
/// delta z) quadruples, the index an integer and the deltas floats. The deltas are added onto
/// the vertex scaled by the channel's weight.
/// </remarks>
public sealed class MefMorph
{
    /// <summary>The number of channels a model may carry.</summary>
    public const int Channels = 16;

    /// <summary>
    /// Sixteen four-byte counts: 16 * 4 = 64 bytes come before the first quadruple.
    /// </summary>
    private const int HeaderSize = 4 * Channels;

    /// <summary>One quadruple: an index and three deltas.</summary>
    private const int VertexSize = 16;

    private readonly int[] _counts;
    private readonly int[] _indices;
    private readonly Vector3f[] _offsets;

    private MefMorph(int[] counts, int[] indices, Vector3f[] offsets)
    {
        _counts  = counts;
        _indices = indices;
        _offsets = offsets;
    }

    /// <summary>The number of displaced vertices each channel carries.</summary>
    public ReadOnlySpan<int> ChannelVertexCounts => _counts;

    /// <summary>
    /// Every displaced vertex index, in channel order.
    /// </summary>
    public ReadOnlySpan<int> Indices => _indices;

    /// <summary>The displacement each entry in <see cref="Indices"/> adds to its vertex.</summary>
    public ReadOnlySpan<Vector3f> Offsets => _offsets;

    /// <summary>
    /// Reads a <c>HPRM</c> payload, or <see langword="null"/> if it does not even hold its own
    /// table of counts, a count is negative, or the payload is shorter than its counts claim.
    /// </summary>
    public static MefMorph? Read(ReadOnlySpan<byte> payload)
    {
        if (payload.Length < HeaderSize)
        {
            return null;
        }

        // Counts are kept per channel so Apply can find where each channel's entries begin.
        var counts = new int[Channels];
        long total = 0;

        for (var channel = 0; channel < Channels; channel++)
        {
            var count = BinaryPrimitives.ReadInt32LittleEndian(payload[(channel * 4)..]);
            if (count < 0)
            {
                return null;
            }

            counts[channel] = count;
            total += count;
        }

        // The total is summed in 64 bits, so sixteen counts near int.MaxValue cannot wrap negative
        // and slip past this check; a total that passes always fits the arrays below, since it is
        // bounded by the payload length.
        if (HeaderSize + total * VertexSize > payload.Length)
        {
            return null;
        }

        var indices = new int[total];
        var offsets = new Vector3f[total];

        for (var i = 0; i < total; i++)
        {
            var entry = payload.Slice(HeaderSize + (i * VertexSize), VertexSize);

            indices[i] = BinaryPrimitives.ReadInt32LittleEndian(entry);
            offsets[i] = new Vector3f(
                BinaryPrimitives.ReadSingleLittleEndian(entry[4..]),
                BinaryPrimitives.ReadSingleLittleEndian(entry[8..]),
                BinaryPrimitives.ReadSingleLittleEndian(entry[12..]));
        }

        return new MefMorph(counts, indices, offsets);
    }

    /// <summary>
    /// Adds a weighted displacement to <paramref name="positions"/> for each channel at a
    /// non-zero weight, in place. Weights beyond the bank's channels are ignored, and so are
    /// indices outside <paramref name="positions"/>.
    /// </summary>
    /// <returns><see langword="true"/> if any displacement was applied.</returns>
    /// <remarks>
    /// The members of a channel are applied in the order the storage lists them: a vertex named
    /// twice in one channel is moved twice.
    /// </remarks>
    public bool Apply(ReadOnlySpan<float> weights, Span<Vector3f> positions)
    {
        var applied = false;
        var at = 0;

        for (var channel = 0; channel < Channels; channel++)
        {
            var count = _counts[channel];
            // Fewer weights than channels is allowed: the missing channels read as zero and leave
            // the vertices alone.
            var weight = channel < weights.Length ? weights[channel] : 0f;

            // A zero weight would add nothing, so the whole channel is skipped and does not count
            // toward the return value.
            if (weight != 0f)
            {
                // Entries are laid out channel after channel, so a channel's entries start at the
                // running offset kept in at.
                for (var i = at; i < at + count; i++)
                {
                    var vertex = _indices[i];

                    // The unsigned compare rejects negative indices and those past the end in one
                    // test; such entries are skipped without error.
                    if ((uint)vertex < (uint)positions.Length)
                    {
                        var position = positions[vertex];
                        var offset = _offsets[i];

                        // Vertex plus weight times delta, computed in double and rounded once.
                        positions[vertex] = new Vector3f(
                            (float)(((double)offset.X * weight) + position.X),
                            (float)(((double)offset.Y * weight) + position.Y),
                            (float)(((double)offset.Z * weight) + position.Z));
                        applied = true;
                    }
                }
            }

            // The offset advances even for a skipped channel, so later channels still find their
            // own entries.
            at += count;
        }

        return applied;
    }
}
