/*
 * Produces a copy-on-write edit of a terrain octree and its command stream. Rewrite checks the
 * table, then has a private Writer walk the tree depth-first from record 1. Writer calls the
 * callers' delegates at each node, queues changed records and new command blocks, and hands each
 * parent the new record index of any child that moved. Finish then joins the original bytes with
 * everything queued. Record 1 is the only record patched in place; each other changed node gets a
 * new record index, so its parent changes too, all the way up to the root.
 */
namespace FentaTec.Formats.World;

using System.Buffers.Binary;

/// <summary>
/// Rewrites a terrain octree: edited command blocks are appended to the
/// command stream and changed nodes to the record table, so the original
/// records stay as they were. Only the root record is changed in place.
/// </summary>
public static class TerrainOctreeRewriter
{
    /// <summary>
    /// Walks the tree from the root, asking <paramref name="edit"/> for new
    /// geometry and <paramref name="replace"/> for replacement children at
    /// every node <paramref name="reaches"/> accepts. Returns null when nothing
    /// changed.
    /// </summary>
    public static (byte[] Ctr, byte[] Cmd)? Rewrite(ReadOnlyMemory<byte> ctr,
        ReadOnlyMemory<byte> cmd,
        Func<TerrainNodePlace, bool> reaches,
        Func<TerrainNodePlace, TerrainCommandBlock, byte[]> edit,
        Func<TerrainNodePlace, int, TerrainChildReplacement?>? replace = null)
    {
        // Only replace may be null: without it, leaf nodes are never asked for replacement
        // children.
        ArgumentNullException.ThrowIfNull(reaches);
        ArgumentNullException.ThrowIfNull(edit);

        // The tree must pass its own checks before anything is read, so Writer can index records
        // and child links without re-checking them.
        var tree = TerrainOctree.Read(ctr);
        if (!tree.IsUsable)
            throw new PackFormatException(
                "The terrain octree cannot be rewritten: " + string.Join("; ", tree.Defects) + ".");

        var writer = new Writer(tree, ctr, TerrainCommands.Read(cmd), cmd.Length, reaches, edit, replace);
        // The root starts at record 1, centred on the origin, at exponent 0 and in identity
        // orientation (0).
        writer.Visit(new TerrainNodePlace(1, 0L, 0L, 0L, 0, 0));
        if (!writer.Changed) return null;
        return writer.Finish(cmd);
    }

    /// <summary>
    /// Records are 32 bytes: child indices as little-endian ushorts at 0-15 (0xFFFF means none),
    /// rotation bytes at 16-23, the child mask at 24, and the command offset as a uint at 28.
    /// </summary>
    private sealed class Writer(TerrainOctree tree,
        ReadOnlyMemory<byte> ctr,
        TerrainCommands commands,
        int cmdLength,
        Func<TerrainNodePlace, bool> reaches,
        Func<TerrainNodePlace, TerrainCommandBlock, byte[]> edit,
        Func<TerrainNodePlace, int, TerrainChildReplacement?>? replace)
    {
        /// <summary>
        /// A private copy of record 1, which Visit and WriteGenerated patch and Finish writes back
        /// over offset 32.
        /// </summary>
        private readonly byte[] _root = ctr.Slice(32, 32).ToArray();
        private readonly List<byte[]> _records = [];
        private readonly List<byte[]> _blocks = [];
        /// <summary>
        /// Starts at the original stream length, so each offset Place hands out is where Finish
        /// will copy that block.
        /// </summary>
        private long _cmdLength = cmdLength;
        /// <summary>
        /// Offset of the first all-zero eight-byte block placed, or -1 until one is placed.
        /// </summary>
        private long _emptyBlock = -1;
        /// <summary>
        /// These two maps compare nodes by reference, so a generated node reached from several
        /// parents is written and tested once.
        /// </summary>
        private readonly Dictionary<TerrainGeneratedNode, int> _written =
            new(ReferenceEqualityComparer.Instance);
        private readonly Dictionary<TerrainGeneratedNode, bool> _empty =
            new(ReferenceEqualityComparer.Instance);

        public bool Changed { get; private set; }

        /// <summary>
        /// Returns the record this node becomes - the node itself when nothing
        /// beneath it and nothing of its own changed.
        /// </summary>
        public int Visit(TerrainNodePlace place)
        {
            var record = place.Record;
            // A rejected node is skipped with its whole subtree, and the parent keeps its old
            // link.
            if (!reaches(place)) return record;
            var node = tree[record];

            byte[]? geometry = null;
            // Whenever the node has a command block, edit's result becomes new geometry, so that
            // node is always rewritten.
            if (commands.TryGetBlock(node.CommandOffset, out var block))
                geometry = edit(place, block);

            // -1 marks a slot whose link or rotation byte is kept.
            Span<int> child = stackalloc int[8], rot = stackalloc int[8];
            child.Fill(-1);
            rot.Fill(-1);
            var mask = (int)node.ChildMask;
            var linkChanged = false;
            // Exponent 30 is the deepest level that still has children: there half is 0x40000000
            // >> 30 = 1.
            if ((!node.IsLeaf || replace is not null) && place.Exponent < 30)
            {
                var exponent = place.Exponent + 1;
                var half = 0x40000000L >> exponent;
                for (var octant = 0; octant < 8; octant++)
                {
                    // Octants are spatial positions; the slot says which stored link serves that
                    // octant under the node's orientation.
                    var slot = TerrainOrientation.ChildSlot(place.Orientation, octant);

                    var replacement = replace?.Invoke(place, octant);
                    if (replacement is { Node: { } author })
                    {
                        child[slot] = WriteGenerated(author);
                        // The rotation that composes with the parent's orientation to give
                        // identity, so a generated subtree, laid out in identity order, is read as
                        // written.
                        rot[slot] = Undo(place.Orientation);
                        mask = IsEmpty(author)
                            ? mask & ~(1 << slot)
                            : mask | 1 << slot;
                        linkChanged = true;
                        continue;
                    }
                    // A replacement without a node removes the child.
                    if (replacement is not null)
                    {
                        if (node.HasChild(slot))
                        {
                            mask &= ~(1 << slot);
                            linkChanged = true;
                        }
                        continue;
                    }
                    if (!node.HasChild(slot)) continue;

                    // Octant bit 0 picks the x side, bit 1 y and bit 2 z; at exponent 1 each
                    // centre moves 0x20000000 from the parent's.
                    var cx = place.CentreX + ((octant & 1) != 0 ? half : -half);
                    var cy = place.CentreY + ((octant & 2) != 0 ? half : -half);
                    var cz = place.CentreZ + ((octant & 4) != 0 ? half : -half);
                    var desired = new TerrainNodePlace(node.Child(slot), cx, cy, cz, exponent,
                        TerrainOrientation.Compose(place.Orientation, node.Orientation(slot) & 7));
                    var result = Visit(desired);
                    // An unchanged index means nothing below changed.
                    if (result == node.Child(slot)) continue;
                    child[slot] = result;
                    linkChanged = true;
                }
            }
            if (geometry is null && !linkChanged) return record;

            Changed = true;
            // The root is patched in place; any other node is copied so its old record stays as it
            // was.
            var block128 = record == 1
                ? _root
                : ctr.Slice(record * 32, 32).ToArray();
            for (var slot = 0; slot < 8; slot++)
            {
                if (child[slot] >= 0)
                    BinaryPrimitives.WriteUInt16LittleEndian(block128.AsSpan(slot * 2), (ushort)child[slot]);
                if (rot[slot] >= 0) block128[16 + slot] = (byte)rot[slot];
                // This runs after the link write, so a slot removed from the mask gets 0xFFFF even
                // if it was also given a new child.
                if ((mask >> slot & 1) == 0 && (node.ChildMask >> slot & 1) != 0)
                    BinaryPrimitives.WriteUInt16LittleEndian(block128.AsSpan(slot * 2), 0xFFFF);
            }
            block128[24] = (byte)mask;

            if (geometry is not null)
                BinaryPrimitives.WriteUInt32LittleEndian(block128.AsSpan(28), Place(geometry));

            return record == 1 ? record : Append(block128);
        }

        private int WriteGenerated(TerrainGeneratedNode generated)
        {
            // Returns the earlier index, so shared nodes become shared records.
            if (_written.TryGetValue(generated, out var done)) return done;

            var block128 = new byte[32];
            var mask = 0;
            for (var octant = 0; octant < 8; octant++)
            {
                // Row 0 of the slot table is the identity, so slot equals octant here.
                var bit = TerrainOrientation.ChildSlot(0, octant);
                ushort target = 0xFFFF;
                var child = generated.Children[octant];
                if (child is not null)
                {
                    // Children are appended first, so the parent's record can hold their indices.
                    target = (ushort)WriteGenerated(child);
                    // An empty child is still linked but left out of the mask.
                    if (!IsEmpty(child)) mask |= 1 << bit;
                }
                BinaryPrimitives.WriteUInt16LittleEndian(block128.AsSpan(bit * 2), target);
            }
            block128[24] = (byte)mask;
            // Bytes 25 and 26 are copied from the root; the rotation bytes stay 0, the identity.
            block128[25] = _root[25];
            block128[26] = _root[26];
            BinaryPrimitives.WriteUInt32LittleEndian(block128.AsSpan(28), Place(generated.Block));
            Changed = true;
            var record = Append(block128);
            _written[generated] = record;
            return record;
        }

        /// <summary>
        /// A node is empty when its block is too short to hold counts or the
        /// two counts at offsets 4 and 6 add up to zero.
        /// </summary>
        private bool IsEmpty(TerrainGeneratedNode node)
            => _empty.TryGetValue(node, out var done)
                ? done
                : _empty[node] = node.Block.Length < 8 ||
                    BinaryPrimitives.ReadInt16LittleEndian(node.Block.AsSpan(4)) +
                    BinaryPrimitives.ReadInt16LittleEndian(node.Block.AsSpan(6)) == 0;

        private uint Place(byte[] block)
        {
            // An empty block is exactly eight zero bytes; only these are shared.
            var empty = block.Length == 8 && !block.AsSpan().ContainsAnyExcept((byte)0);
            // A second all-zero block reuses the first one's offset: with a 1000-byte stream, the
            // first goes to 1000 and later ones return 1000 too.
            if (empty && _emptyBlock >= 0) return (uint)_emptyBlock;
            // Offsets are stored as uint, so the end of the stream must stay within uint.MaxValue.
            if (_cmdLength + block.Length > uint.MaxValue)
                throw new PackFormatException(
                    "The terrain geometry would outgrow what a node's offset can address.");
            var position = (uint)_cmdLength;
            _blocks.Add(block);
            _cmdLength += block.Length;
            _emptyBlock = empty ? position : _emptyBlock;
            return position;
        }

        private int Append(byte[] record)
        {
            var index = tree.Count + _records.Count;
            // 0xFFFF is the no-child marker, so indices stop one below it. With 500 records in the
            // tree and two appended, the next index is 502.
            if (index >= 0xFFFF)
                throw new PackFormatException(
                    "The changed terrain needs more octree records than a child index can address.");
            _records.Add(record);
            return index;
        }

        private static int Undo(int parent)
        {
            for (var octant = 0; octant < 8; octant++)
                if (TerrainOrientation.Compose(parent, octant) == 0) return octant;
            // Thrown when no rotation composes with the parent's orientation to give 0.
            throw new InvalidOperationException($"Orientation {parent} has no inverse.");
        }

        public (byte[] Ctr, byte[] Cmd) Finish(ReadOnlyMemory<byte> cmd)
        {
            var table = new byte[ctr.Length + _records.Count * 32];
            ctr.Span.CopyTo(table);
            // Record 1 is overwritten with the patched root; appended records follow the original
            // bytes in the order Append numbered them.
            _root.CopyTo(table, 32);
            for (var i = 0; i < _records.Count; i++)
                _records[i].CopyTo(table, ctr.Length + i * 32);

            var command = new byte[_cmdLength];
            cmd.Span.CopyTo(command);
            var at = cmd.Length;
            // Blocks are copied in the order Place queued them, so each lands at the offset Place
            // returned.
            foreach (var block in _blocks)
            {
                block.CopyTo(command, at);
                at += block.Length;
            }
            return (table, command);
        }
    }
}
