using System.Reflection;

namespace FentaTec.Core.Configuration;

/// <summary>
/// Where FentaTec keeps its settings and other user data.
/// </summary>
/// <remarks>
/// Portable install -> AppData fallback. A file next to the executable wins, so a portable copy
/// on a USB stick keeps its own settings; otherwise per-user data goes under %APPDATA%\FentaTec
/// while the application bundle (shaders, Data) stays where packaging put it.
/// </remarks>
public static class SettingsPaths
{
	public const string SettingsFileName = "settings.cfg";
	public const string ProductFolder = "FentaTec";

	/// <summary>
	/// The folder that marks a portable install.
	/// </summary>
	public static string PortableDirectory => ExecutableDirectory;

	/// <summary>
	/// The executable's own directory when the process is named after the entry assembly;
	/// otherwise <see cref="AppContext.BaseDirectory"/>.
	/// </summary>
	public static string ExecutableDirectory
	{
		get
		{
			// Under a host such as dotnet, the process is not named after the entry assembly, so
			// the base directory is used instead.
			var path = Environment.ProcessPath;
			var entry = Assembly.GetEntryAssembly()?.GetName().Name;
			if (path is not null && entry is not null
				&& string.Equals(Path.GetFileNameWithoutExtension(path), entry, StringComparison.OrdinalIgnoreCase))
			{
				var inExecutable = Path.GetDirectoryName(path);
				if (!string.IsNullOrEmpty(inExecutable))
				{
					return inExecutable;
				}
			}

			return AppContext.BaseDirectory;
		}
	}

	/// <summary>
	/// The per-user FentaTec directory, created on demand. Falls back to the install directory
	/// when the environment offers no application-data location, so a headless runner still works.
	/// </summary>
	public static string GetUserDirectory()
	{
		var appData = Environment.GetFolderPath(
			Environment.SpecialFolder.ApplicationData,
			Environment.SpecialFolderOption.Create);
		// An empty result means no application-data folder exists, so settings sit beside the
		// executable.
		if (string.IsNullOrEmpty(appData))
		{
			return PortableDirectory;
		}

		var directory = Path.Combine(appData, ProductFolder);
		// CreateDirectory does nothing when the folder already exists.
		Directory.CreateDirectory(directory);
		return directory;
	}

	/// <summary>
	/// Where the settings file lives right now: beside the executable if one is there, otherwise
	/// in the user directory. Never creates the install directory tree, which may be read-only.
	/// </summary>
	public static string GetSettingsPath()
	{
		return GetFilePath(SettingsFileName);
	}

	/// <summary>
	/// Where a content file lives right now: beside the executable if one is there, otherwise in
	/// the user directory.
	/// </summary>
	public static string GetFilePath(string fileName)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(fileName);

		var portable = Path.Combine(PortableDirectory, fileName);
		// The portable copy wins only when the file already exists there; otherwise the path
		// points into the user directory, which is created if needed.
		return File.Exists(portable) ? portable : Path.Combine(GetUserDirectory(), fileName);
	}
}
