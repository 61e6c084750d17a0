namespace FentaTec.Engine.Vfs;

/// <summary>
/// A layer of files supplied over the base resources.
/// </summary>
public interface IFileOverlay
{
	/// <summary>Whether the overlay supplies this relative path.</summary>
	bool Supplies(string relativePath);

	/// <summary>The supplied bytes, if present.</summary>
	bool TryRead(string relativePath, out ReadOnlyMemory<byte> data);

	/// <summary>Whether the overlay supplies this relative path.</summary>
	bool HasFile(string relativePath);

	/// <summary>The supplied bytes, if present.</summary>
	bool TryReadFile(string relativePath, out ReadOnlyMemory<byte> data);

	/// <summary>Files this overlay contributes under a directory.</summary>
	IEnumerable<string> EnumerateFiles(string relativeDirectory, string searchPattern);

	/// <summary>Directories this overlay contributes under a directory.</summary>
	IEnumerable<string> EnumerateDirectories(string relativeDirectory);
}
