using System.Diagnostics.CodeAnalysis;
using FentaTec.Core.Configuration;
using FentaTec.Core.Content;
using FentaTec.Core.Titles;
using FentaTec.Engine.Titles;
using FentaTec.Formats;
using FentaTec.Game.Level;
using FentaTec.Scripting.Vocabulary;

namespace FentaTec.Modding;

/// <summary>The mods one game launch carries, in the order they load.</summary>
/// <remarks>
/// <para>
/// An empty set folds back to the plain runtime, so a launch without mods is the engine it was.
/// </para>
/// </remarks>
public sealed class ModSet
{
  /// <summary>A mod's data, laid out as the title's own tree is.</summary>
  public const string DataDirectoryName = "data";

  /// <summary>A mod's shader packages, reachable through a declared post-process pass.</summary>
  public const string ShadersDirectoryName = "shaders";

  private readonly List<InstalledMod> _mods;
  /// <summary>
  /// Keyed by mod id and title id, so one mod configured for two titles keeps a separate bag for
  /// each; a later Extend of the same pair replaces the earlier bag.
  /// </summary>
  private readonly Dictionary<(string Mod, string Title), IReadOnlyDictionary<string, object>> _properties = [];

  /// <param name="mods">The mods, in load order.</param>
  public ModSet(IEnumerable<InstalledMod> mods)
  {
    ArgumentNullException.ThrowIfNull(mods);

    // Copied once, so the caller's sequence is enumerated a single time and later changes to it do
    // not reach the set.
    _mods = [.. mods];

    // Ids compare ignoring case, so "Foo" and "foo" count as the same mod and the second one is
    // refused.
    HashSet<string> ids = new(StringComparer.OrdinalIgnoreCase);
    foreach (var mod in _mods)
    {
      if (!ids.Add(mod.Manifest.Id))
        throw new ModLoadException($"Two mods are named '{mod.Manifest.Id}'.");

      // The API level must match exactly; a mod written for an older or a newer level is refused
      // alike.
      if (mod.Manifest.ApiVersion != ModApi.Version)
        throw new ModLoadException($"The mod '{mod.Manifest.Id}' was written for modding API {mod.Manifest.ApiVersion}; this build offers {ModApi.Version}.");
    }
  }

  /// <summary>The mods, in the order they load.</summary>
  public IReadOnlyList<InstalledMod> Mods => _mods;

  /// <summary>
  /// What a mod put on a runtime, returned to whoever built it.
  /// </summary>
  /// <remarks>
  /// <para>
  /// Empty for a mod that has not been configured for the title.
  /// </para>
  /// </remarks>
  public IReadOnlyDictionary<string, object> PropertiesOf(InstalledMod mod, GameTitle title)
  {
    ArgumentNullException.ThrowIfNull(mod);
    ArgumentNullException.ThrowIfNull(title);

    // A mod with no code, or one not yet extended onto this title, gets a fresh empty dictionary
    // rather than null.
    return _properties.TryGetValue((mod.Manifest.Id, title.Id), out var bag)
      ? bag
      : new Dictionary<string, object>();
  }

  /// <summary>The mods that extend a title.</summary>
  public IEnumerable<InstalledMod> For(GameTitle title) => _mods.Where(mod => mod.Manifest.AppliesTo(title));

  /// <summary>Grows '<paramref name="runtime"/>' by everything every mod configured onto it.</summary>
  /// <remarks>
  /// A mod that registers nothing lands nowhere, so a runtime with no mods, or with mods that configured nothing, comes back as it went in.
  /// </remarks>
  public IGameTitleRuntime Extend(IGameTitleRuntime runtime)
  {
    ArgumentNullException.ThrowIfNull(runtime);

    var modules = new List<IContentModule>();
    var edits = new LevelSystemEdits();
    var folders = new List<TitleContentFolder>();
    var campaigns = new List<TitleCampaign>();
    var multiplayerMods = new List<ModReference>();
    var postPasses = new List<TitlePostPass>();

    foreach (var mod in For(runtime.Title))
    {
      // The pass travels as declared, named under the mod and pointed at the mod's
      // own shader folder.
      var shaders = Path.Combine(mod.Directory, ShadersDirectoryName);
      // Prefixing the pass name with the mod id keeps two mods that declare a pass of the same
      // name apart.
      postPasses.AddRange(mod.Manifest.PostPasses.Select(p => new TitlePostPass(
        Name: $"{mod.Manifest.Id}.{p.Name}",
        ShadersDirectory: shaders,
        Module: p.Module,
        Toggle: p.Toggle,
        Parameters: p.Parameters,
        Stage: p.Stage)));

      // Only mods that change the simulation are listed for multiplayer; purely visual mods stay
      // out of that list.
      if (mod.Manifest.AffectsSimulation)
        multiplayerMods.Add(new ModReference(mod.Manifest.Id, mod.Manifest.Version));

      // A mod campaign arrives through the title's own list, behind the stock ones.
      campaigns.AddRange(mod.Manifest.Campaigns.Select(
        c => new TitleCampaign(c.Name, c.Missions)));

      if (mod.Code is { } code)
      {
        // Every mod's builder shares the same module list and edits, so later mods append behind
        // earlier ones.
        var builder = new ModBuilder(mod, runtime.Title, modules, edits, CVarRegistry.Default);
        code.Configure(builder);
        // The properties are copied with ordinal keys, so later writes to the builder's own
        // dictionary do not show up in what PropertiesOf returns.
        _properties[(mod.Manifest.Id, runtime.Title.Id)] = new Dictionary<string, object>(
          builder.Properties, StringComparer.Ordinal);
      }

      // A mod's data is only a root when it has any. Offering a missing folder still
      // costs a path probe per lookup.
      var dataRoot = Path.Combine(mod.Directory, DataDirectoryName);
      if (Directory.Exists(dataRoot))
        folders.Add(new TitleContentFolder("mod-" + mod.Manifest.Id, mod.Manifest.Name, dataRoot));
    }

    // When no mod contributed anything, the runtime passed in is returned as the same object
    // rather than wrapped.
    if (modules.Count == 0 && edits.Count == 0 && folders.Count == 0 &&
      campaigns.Count == 0 && multiplayerMods.Count == 0 && postPasses.Count == 0)
      return runtime;

    // Reversed, so the mod loaded last comes first.
    folders.Reverse();

    // Folders go ahead of the title's own, so mod data is found first, while campaigns, mods and
    // passes go after the stock ones.
    return new ModdedRuntime(
      inner: runtime,
      modules: modules.Count == 0 && edits.Count == 0
        ? runtime.Modules
        : [.. runtime.Modules, .. modules, new EditsModule(edits)],
      folders: [.. folders, .. runtime.ContentFolders],
      campaigns: [.. runtime.Campaigns, .. campaigns],
      mods: [.. runtime.Mods, .. multiplayerMods],
      postPasses: [.. runtime.PostPasses, .. postPasses]);
  }

  /// <summary>No mods; extending the result is the identity.</summary>
  public static ModSet None { get; } = new([]);

  private sealed class ModdedRuntime(
    IGameTitleRuntime inner,
    IReadOnlyList<IContentModule> modules,
    IReadOnlyList<TitleContentFolder> folders,
    IReadOnlyList<TitleCampaign> campaigns,
    IReadOnlyList<ModReference> mods,
    IReadOnlyList<TitlePostPass> postPasses) : IGameTitleRuntime
  {
    public GameTitle Title => inner.Title;
    public ITitleDataLayout Layout => inner.Layout;

    // The formats are the title's own; mods add modules and folders, not formats.
    public AssetFormatProfile Formats => inner.Formats;
    public IReadOnlyList<IContentModule> Modules => modules;
    public IReadOnlyList<TitleContentFolder> ContentFolders => folders;
    public IReadOnlyList<TitleCampaign> Campaigns => campaigns;
    public IReadOnlyList<ModReference> Mods => mods;
    public IReadOnlyList<TitlePostPass> PostPasses => postPasses;
    public string? CoopPreviewWeapon => inner.CoopPreviewWeapon;

    // The title's own vocabulary, with the additions the collected modules bring.
    public ScriptVocabulary CreateScriptVocabulary()
      => TitleScriptVocabulary.AddAdditions(inner.CreateScriptVocabulary(), inner.Modules, modules);
  }

  // Provides the level-system edits the mods recorded as a service.
  private sealed class EditsModule(LevelSystemEdits edits) : IContentModule
  {
    public string Name => "Mods";

    /// <summary>
    /// GetOrProvide keeps any edits service that is already registered instead of replacing it.
    /// </summary>
    public void Register(ContentRegistrationContext context) => context
      .Services.GetOrProvide(() => edits);
    public void LoadTables(ContentLoadContext context) { }
  }
}
