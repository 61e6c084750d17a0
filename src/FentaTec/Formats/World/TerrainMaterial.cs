using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace FentaTec.Formats.World;

/// <summary>
/// One terrain material: an id and a flags word, then 32 records of seven values, one per
/// band.
/// </summary>
public sealed class TerrainMaterial
{
	/// <summary>The number of band records, one per exponent.</summary>
	public const int BandCount = 32;

	/// <summary>The values each band record holds, in file order.</summary>
	public const int ValuesPerBand = 7;

	/// <summary>The number of 16-bit arguments the two blocks spend between them.</summary>
	public const int ArgumentCount = 226;

	/// <summary>
	/// Kept beside the read-only view so Band can index the array directly; both share the caller's
	/// array rather than copying it.
	/// </summary>
	private readonly TerrainMaterialBand[] _bands;

	/// <summary>
	/// Builds a material from its stored parts; bands must be the 32 records.
	/// </summary>
	public TerrainMaterial(int id, int flags, TerrainMaterialBand[] bands)
	{
		ArgumentNullException.ThrowIfNull(bands);
		// Exactly 32 records, one per exponent, so Band can index by any exponent 0..31 without a
		// further check.
		if (bands.Length != BandCount)
		{
			throw new ArgumentException($"A terrain material has {BandCount} bands, got {bands.Length}.", nameof(bands));
		}
		Id = id;
		Flags = flags;
		_bands = bands;
		// The view wraps the passed array, so later writes to that array by the caller show
		// through Bands.
		Bands = new ReadOnlyCollection<TerrainMaterialBand>(bands);
	}

	/// <summary>The material's id.</summary>
	public int Id { get; }

	/// <summary>The flags word.</summary>
	public int Flags { get; }

	/// <summary>The flags word, read as the index into the game's terrain-material-name table.</summary>
	public int GameMaterialIndex => Flags;

	/// <summary>The 32 bands, exponent zero first.</summary>
	public IReadOnlyList<TerrainMaterialBand> Bands { get; }

	/// <summary>The band for the given exponent.</summary>
	public TerrainMaterialBand Band(int exponent)
	{
		// Exponents run 0..31; anything else throws rather than reading past the array.
		ArgumentOutOfRangeException.ThrowIfNegative(exponent);
		ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(exponent, BandCount);
		return _bands[exponent];
	}

	public override string ToString() => $"terrain material {Id} (flags {Flags})";
}

/// <summary>
/// One band's seven values, in file order.
/// </summary>
public readonly record struct TerrainMaterialBand(
	int Enabled,
	float Unknown1,
	float Unknown2,
	float Scale0,
	int TileMap0,
	float Scale1,
	int TileMap1);
