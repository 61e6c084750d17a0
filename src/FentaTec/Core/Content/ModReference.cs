using System.Text.Json;
using System.Text.Json.Serialization;

namespace FentaTec.Core.Content;

/// <summary>A mod identity: its manifest id and version (docs/formats.md).</summary>
public sealed record ModReference(string Id, string Version)
{
	/// <summary>References in <paramref name="saved"/> that are not an exact id + version match
	/// in <paramref name="playing"/> — a null saved list has none.</summary>
	public static IReadOnlyList<ModReference> Missing(
		IReadOnlyList<ModReference>? saved, IReadOnlyList<ModReference> playing)
	{
		ArgumentNullException.ThrowIfNull(playing);
		// A session with no readable list is treated as needing nothing, not as an error.
		if (saved is null)
			return [];

		// Ids match ignoring case but versions must match exactly, so "1.0" and "1.0.0" count as
		// missing.
		return [.. saved.Where(mod =>
			!playing.Any(p =>
				string.Equals(p.Id, mod.Id, StringComparison.OrdinalIgnoreCase)
				&& p.Version == mod.Version))];
	}

	/// <summary>
	/// Writes the references, deleting <paramref name="path"/> when the session used none. Each
	/// entry is <c>id</c> and <c>version</c>, in the given order (docs/formats.md).
	/// </summary>
	public static void WriteList(string path, IReadOnlyList<ModReference> mods)
	{
		ArgumentException.ThrowIfNullOrEmpty(path);
		ArgumentNullException.ThrowIfNull(mods);

		// An empty list deletes the file instead of writing "[]"; ReadList then returns null,
		// which Missing treats the same as empty.
		if (mods.Count == 0)
		{
			File.Delete(path);
			return;
		}

		File.WriteAllText(path, JsonSerializer.Serialize(
			mods.ToArray(), ModReferenceJson.Default.ModReferenceArray));
	}

	/// <summary>
	/// The references in <paramref name="path"/>, or null when it does not exist or cannot be
	/// read (docs/formats.md).
	/// </summary>
	public static IReadOnlyList<ModReference>? ReadList(string path)
	{
		ArgumentException.ThrowIfNullOrEmpty(path);
		// Only I/O, access and JSON errors become null; a null or empty path still throws before
		// this point.
		try
		{
			// A file holding the JSON literal null also yields null.
			return File.Exists(path)
				? JsonSerializer.Deserialize(File.ReadAllText(path), ModReferenceJson.Default.ModReferenceArray)
				: null;
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
		{
			return null;
		}
	}

	public override string ToString()
	{
		return Id + " " + Version;
	}
}

/// <summary>
/// Serializer metadata for trimming-safe mod-reference JSON.
/// </summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, WriteIndented = true)]
[JsonSerializable(typeof(ModReference[]))]
internal sealed partial class ModReferenceJson : JsonSerializerContext
{
}
