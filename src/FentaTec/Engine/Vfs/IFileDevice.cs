using System.IO;
using System.Collections.Generic;

namespace FentaTec.Engine.Vfs;

/// <summary>
/// Read-only relative-path file provider.
/// </summary>
public interface IFileDevice
{
	/// <summary>The device's name.</summary>
	string Name { get; }
	/// <summary>Case-insensitive file or directory existence.</summary>
	bool Exists(string path);
	/// <summary>Opens a file for reading, or returns false.</summary>
	bool TryOpenRead(string path, out Stream? stream);
	/// <summary>Files under a directory matching a search pattern.</summary>
	IEnumerable<string> EnumerateFiles(string path, string searchPattern);
	/// <summary>Immediate child directories of a directory.</summary>
	IEnumerable<string> EnumerateDirectories(string path);
}
