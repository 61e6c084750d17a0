using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace FentaTec.Formats.World;

/// <summary>
/// One 32-byte node of a terrain tree: the sixteen-bit child links of its eight child slots,
/// the eight orientation bytes, the child mask, and the world-table offset of the geometry
/// block the node draws.
///
/// The two child words pack four child indices each, in slot order, 65535 standing for none.
/// The orientation word packs one byte a child, indexed by the child's slot. A node whose
/// mask is clear is a leaf.
/// </summary>
public readonly struct TerrainNode
{
	/// <summary>Where a node's record begins.</summary>
	public const int Stride = 32;

	/// <summary>The child index that stands for none.</summary>
	public const ushort NoChild = 0xFFFF;

	private readonly ulong _children0;
	private readonly ulong _children1;
	private readonly ulong _orientations;

	/// <summary>Reads one node of the record this span covers, which must be
	/// <see cref="Stride"/> bytes.</summary>
	public TerrainNode(ReadOnlySpan<byte> record)
	{
		if (record.Length != Stride)
		{
			throw new ArgumentException($"A terrain node is {Stride} bytes, got {record.Length}.", nameof(record));
		}
		// Slots 0-3 sit in the first eight bytes and slots 4-7 in the next eight, two
		// little-endian bytes per slot.
		_children0 = BinaryPrimitives.ReadUInt64LittleEndian(record);
		_children1 = BinaryPrimitives.ReadUInt64LittleEndian(record[8..]);
		_orientations = BinaryPrimitives.ReadUInt64LittleEndian(record[16..]);
		// Bytes 25 to 27 are skipped and never read.
		ChildMask = record[24];
		CommandOffset = BinaryPrimitives.ReadUInt32LittleEndian(record[28..]);
	}

	/// <summary>One bit per present child, bit 0 for slot zero.</summary>
	public byte ChildMask { get; }

	/// <summary>The byte offset, relative to the world-table start, of what this node draws.</summary>
	public uint CommandOffset { get; }

	/// <summary>Whether this node is a leaf, that is, has no child.</summary>
	public bool IsLeaf => ChildMask == 0;

	/// <summary>The record index stored for the child in <paramref name="slot"/>.</summary>
	public ushort Child(int slot)
	{
		ArgumentOutOfRangeException.ThrowIfNegative(slot);
		ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(slot, 8);
		var half = slot < 4 ? _children0 : _children1;
		// Slot 5, for example, takes the second word and shifts it right by 16, giving bytes 10-11
		// of the record.
		return (ushort)((half >> (16 * (slot & 3))) & 0xFFFF);
	}

	/// <summary>The orientation byte of the child in <paramref name="slot"/>; only present
	/// children carry a meaningful one.</summary>
	public byte Orientation(int slot)
	{
		ArgumentOutOfRangeException.ThrowIfNegative(slot);
		ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(slot, 8);
		// Slot 3 shifts by 24 and so reads byte 19 of the record.
		return (byte)((_orientations >> (8 * slot)) & 0xFF);
	}

	/// <summary>Whether the mask turns this child slot on.</summary>
	public bool HasChild(int slot) => (uint)slot < 8 && ((ChildMask >> slot) & 1) != 0;

	/// <summary>
	/// Compares every stored field, including the child words of slots the mask leaves off.
	/// </summary>
	public bool Equals(TerrainNode other) =>
		_children0 == other._children0
		&& _children1 == other._children1
		&& _orientations == other._orientations
		&& ChildMask == other.ChildMask
		&& CommandOffset == other.CommandOffset;

	public override bool Equals(object? obj) => obj is TerrainNode other && Equals(other);
	public override int GetHashCode() => HashCode.Combine(_children0, _children1, _orientations, ChildMask, CommandOffset);
	public override string ToString() => IsLeaf ? $"leaf, block +{CommandOffset}" : $"mask 0x{ChildMask:X2}, block +{CommandOffset}";
	public static bool operator ==(TerrainNode left, TerrainNode right) => left.Equals(right);
	public static bool operator !=(TerrainNode left, TerrainNode right) => !left.Equals(right);
}

/// <summary>
/// Validates the records of a terrain subchunk's tree: that the stream divides into 32-byte
/// nodes, that it has a root to descend from, and that every child slot the masks turn on points
/// at a record the stream holds. The root is record 1.
///
/// A stream that fails validation still reads; its problems are listed in <see cref="Defects"/>.
/// </summary>
public sealed class TerrainOctree
{
	/// <summary>The width, in atoms along x, y or z, of the root node's cube.</summary>
	public const int RootExtent = 1 << 30;

	/// <summary>The record the tree descends from.</summary>
	public const int RootIndex = 1;

	private readonly TerrainNode[] _nodes;

	private TerrainOctree(TerrainNode[] nodes, IReadOnlyList<string> defects, ReadOnlyMemory<byte> data)
	{
		_nodes = nodes;
		Defects = defects;
		Data = data;
	}

	/// <summary>The raw records.</summary>
	public ReadOnlyMemory<byte> Data { get; }

	/// <summary>The nodes, in record order.</summary>
	public ReadOnlySpan<TerrainNode> Nodes => _nodes;

	/// <summary>The number of records read.</summary>
	public int Count => _nodes.Length;

	/// <summary>The node at <paramref name="index"/>.</summary>
	public TerrainNode this[int index]
	{
		get
		{
			ArgumentOutOfRangeException.ThrowIfNegative(index);
			ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, _nodes.Length);
			return _nodes[index];
		}
	}

	/// <summary>The node record 1 holds, the one the tree is drawn from.</summary>
	public TerrainNode Root => _nodes[RootIndex];

	/// <summary>What is wrong with the stream's structure, one line each; empty when it is
	/// sound.</summary>
	public IReadOnlyList<string> Defects { get; }

	/// <summary>Whether the stream's structure checks out.</summary>
	public bool IsUsable => Defects.Count == 0;

	/// <summary>The cube width, in atoms, of a node at a given exponent; each step of the
	/// exponent halves the width, exponent zero being the whole map.</summary>
	public static int ExtentOf(int exponent)
	{
		ArgumentOutOfRangeException.ThrowIfNegative(exponent);
		ArgumentOutOfRangeException.ThrowIfGreaterThan(exponent, 30);
		// Exponent 30 gives a width of 1, the smallest cube; the upper check stops the shift from
		// reaching zero or wrapping.
		return RootExtent >> exponent;
	}

	/// <summary>
	/// Reads a tree stream's data into validated nodes. Throws only when the data is not a whole
	/// number of node records or holds no root to descend from; structural problems inside the
	/// tree, such as links past its end, are listed in <see cref="Defects"/>.
	/// </summary>
	public static TerrainOctree Read(ReadOnlyMemory<byte> data)
	{
		var span = data.Span;
		// A partial trailing record throws instead of being dropped.
		if (span.Length % TerrainNode.Stride != 0)
		{
			throw new PackFormatException($"A terrain octree is {span.Length} bytes, not a whole number of {TerrainNode.Stride}-byte records.");
		}
		var count = span.Length / TerrainNode.Stride;
		// Record 0 is not the root, so at least two records are needed before Root can be read; a
		// 32-byte stream throws here.
		if (count <= RootIndex)
		{
			throw new PackFormatException($"A terrain octree needs at least {RootIndex + 1} records, got {count}.");
		}
		var nodes = new TerrainNode[count];
		for (var i = 0; i < count; i++)
		{
			// Each node is read from a 32-byte slice, so record i begins at byte i times 32.
			nodes[i] = new(span.Slice(i * TerrainNode.Stride, TerrainNode.Stride));
		}
		// Defects are wrapped read-only, so callers cannot alter the list.
		return new(nodes, new ReadOnlyCollection<string>(Validate(nodes)), data);
	}

	public override string ToString() => IsUsable ? $"terrain octree, {Count} nodes" : $"terrain octree, {Count} nodes, {Defects.Count} defect(s)";

	private static List<string> Validate(TerrainNode[] nodes)
	{
		var defects = new List<string>();
		int wrongLinks = 0, badOrientations = 0;
		for (var i = 0; i < nodes.Length; i++)
		{
			var node = nodes[i];
			for (var slot = 0; slot < 8; slot++)
			{
				// Slots the mask leaves off are not checked, so their link and orientation bytes
				// may hold anything.
				if (!node.HasChild(slot))
				{
					continue;
				}
				var child = node.Child(slot);
				// Index 65535 counts as broken even in a file that large; a link to record 0 or to
				// the node itself is accepted.
				if (child == TerrainNode.NoChild || child >= nodes.Length)
				{
					wrongLinks++;
				}
				// An orientation is only judged on a present child and must fall in 0..7.
				if (node.Orientation(slot) >= 8)
				{
					badOrientations++;
				}
			}
		}
		// Only totals are reported, one line per kind, and only when some were found.
		if (wrongLinks > 0)
		{
			defects.Add($"{wrongLinks} child link(s) point outside the file");
		}
		if (badOrientations > 0)
		{
			defects.Add($"{badOrientations} child orientation(s) are not 0..7");
		}
		return defects;
	}
}

/// <summary>
/// Where a node of a terrain tree sits and how large it is: its record, its centre in atoms,
/// its exponent and its orientation.
/// </summary>
public readonly record struct TerrainNodePlace(
	int Record,
	long CentreX,
	long CentreY,
	long CentreZ,
	int Exponent,
	int Orientation)
{
	/// <summary>The cube width of a node at this exponent.</summary>
	public long Extent => (long)TerrainOctree.RootExtent >> Exponent;

	/// <summary>A twenty-fourth of the cube width.</summary>
	public double Unit => Extent / 24.0;
}
