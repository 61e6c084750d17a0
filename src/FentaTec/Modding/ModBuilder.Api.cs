using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization.Metadata;
using FentaTec.Core.Content;
using FentaTec.Core.Titles;
using FentaTec.Engine.Resources;
using FentaTec.Engine.Titles;
using FentaTec.Engine.Vfs;
using FentaTec.Game.Level;

namespace FentaTec.Modding;

/// <summary>The one entry point a mod is handed: everything it may configure, and nothing behind it.</summary>
public interface IModBuilder
{
  /// <summary>The manifest of the mod being configured.</summary>
  ModManifest Manifest { get; }

  /// <summary>The title the mod is configured for.</summary>
  GameTitle Title { get; }

  /// <summary>The mod's own directory.</summary>
  string Directory { get; }

  /// <summary>Settings the mod declares; each is named under the mod's prefix, and saved between runs.</summary>
  ModSettings Settings { get; }

  /// <summary>Task types the mod adds, and the native ones it may replace, by name.</summary>
  ModTasks Tasks { get; }

  /// <summary>The scripts the mod provides.</summary>
  ModScripts Scripts { get; }

  /// <summary>Event listeners the mod attaches.</summary>
  ModEvents Events { get; }

  /// <summary>Values the mod hands back to whoever built the runtime; see <see cref="ModSet.PropertiesOf"/>.</summary>
  IDictionary<string, object> Properties { get; }

  /// <summary>The named, ordered changes <typeparamref name="TBuild"/>'s level system is assembled from.</summary>
  ModLevelSystems<TBuild> LevelSystems<TBuild>() where TBuild : LevelBuild;

  /// <summary>Reads and parses <paramref name="fileName"/> from the mod's own directory.</summary>
  T ReadConfig<T>(string fileName, JsonTypeInfo<T> typeInfo);

  /// <summary>Adds a content module to the title.</summary>
  IModBuilder AddModule(IContentModule contentModule);

  /// <summary>
  /// Mounts <paramref name="title"/>'s game data from the device <paramref name="deviceName"/>.
  /// </summary>
  IModBuilder MountTitleData(GameTitle title, string deviceName);

  /// <summary>Runs once the title is loaded, with the shared services available.</summary>
  IModBuilder OnStarted(Action<IModContext> started);
}

/// <summary>What a mod can reach once the game is up.</summary>
public interface IModContext
{
  /// <summary>The manifest of the mod being started.</summary>
  ModManifest Manifest { get; }

  /// <summary>The title running.</summary>
  GameTitle Title { get; }

  /// <summary>The mod's own directory.</summary>
  string Directory { get; }

  /// <summary>The title's own root, when its game data is mounted through the file system; <see langword="false"/> otherwise.</summary>
  bool TryGetDataRoot(GameTitle title, [NotNullWhen(true)] out string? root);

  /// <summary>The shared services.</summary>
  IServiceCatalog Services { get; }

  /// <summary>The game's events; what a started mod attaches its own listeners to.</summary>
  FentaTec.Engine.Events.GameEvents Events { get; }

  /// <summary>The virtual file system the game reads its data through.</summary>
  VirtualFileSystem FileSystem { get; }

  /// <summary>The resource cache.</summary>
  ResourceRegistry Resources { get; }

  /// <summary>The process log.</summary>
  FentaTec.Core.Diagnostics.IFentaTecLogger Logger { get; }
}

/// <summary>An FentaTec mod's code.</summary>
public interface IFentaTecMod
{
  /// <summary>
  /// Adds content modules, overrides, settings and tasks through <paramref name="builder"/>. Called each time a title's runtime is extended by the mod.
  /// </summary>
  void Configure(IModBuilder builder);
}

/// <summary>The modding API level a build of the game offers.</summary>
public static class ModApi
{
  /// <summary>The modding API level this build offers; a mod written for another level is refused.</summary>
  public const int Version = 1;
}
