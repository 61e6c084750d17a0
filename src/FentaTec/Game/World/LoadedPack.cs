using System.Collections.ObjectModel;
using FentaTec.Core.Diagnostics;
using FentaTec.Engine.Resources;
using FentaTec.Formats;
using FentaTec.Formats.Animation;
using FentaTec.Formats.Ilff;
using FentaTec.Formats.Iff;
using FentaTec.Formats.World;

namespace FentaTec.Game.World;

/// <summary>
/// A level's <c>.mtp</c>, read, with its models archive decoded and its textures archive registered.
/// </summary>
public sealed class LoadedPack
{
  private const string LogCategory = "Pack";

  /// <summary>The common root a pack's animation sets are looked up under first.</summary>
  public const string AnimationSetRoot = "LOCAL:common/";

  /// <summary>The level's own root, searched for a set the common root does not hold.</summary>
  public const string PackAnimationSetRoot = "LOCAL:";

  /// <summary>The models, by their bare archive name rather than the <c>LOCAL:</c> path the
  /// registry reports.</summary>
  private readonly Dictionary<string, MefModel> _models;

  /// <summary>The names the pack <i>lists</i> as its own, built on first lookup by name.</summary>
  private HashSet<string>? _registered;

  /// <summary>Each instance, by its own name and by the model it places.
  ///
  /// Built lazily, on the first lookup that needs it.</summary>
  private Dictionary<string, MtpInstance>? _byModelName;

  /// <summary>
  /// Initializes a new instance of the <see cref="LoadedPack"/> class from an already-parsed pack and
  /// decoded models. Callers use <see cref="Open"/>.
  /// </summary>
  private LoadedPack(
    string name,
    string directory,
    MtpPack pack,
    Dictionary<string, MefModel> models,
    IReadOnlyList<string> missingModels,
    IReadOnlyList<BoneAnimationSet> animationSets)
  {
    Name = name;
    Directory = directory;
    Pack = pack;
    _models = models;
    MissingModels = missingModels;
    AnimationSets = animationSets;
  }

  /// <summary>Gets the level's name, the one its pack is built from.</summary>
  public string Name { get; }

  /// <summary>Gets the directory its pack and archives were opened from, with a trailing separator.</summary>
  public string Directory { get; }

  /// <summary>Gets the parsed .mtp archive for the level.</summary>
  public MtpPack Pack { get; }

  /// <summary>
  /// Names the pack lists but its own models archive does not hold.
  /// </summary>
  public IReadOnlyList<string> MissingModels { get; }

  /// <summary>The pack's instances, in archive order.</summary>
  public IReadOnlyList<MtpInstance> Instances => Pack.Instances;

  /// <summary>
  /// The level's animation sets, in the order they were read.
  /// </summary>
  public IReadOnlyList<BoneAnimationSet> AnimationSets { get; }

  /// <summary>Reads the pack and binds its models and textures archives relative to an opened directory.</summary>
  /// <param name="directory">Root directory that contains the pack and its sibling archives.</param>
  /// <param name="name">Bare pack name, without extension.</param>
  /// <param name="resources">Archive registry used to resolve LOCAL resource names.</param>
  /// <param name="logger">Optional diagnostic logger for missing or unreadable archive members.</param>
  /// <param name="profile">Era-matching archive parsing profile.</param>
  /// <returns>A loaded pack with decoded model resources and its animation sets.</returns>
  /// <exception cref="EngineFatalException">The <c>.mtp</c> is absent or malformed, or an archive is malformed.</exception>
  public static LoadedPack Open(
    string directory,
    string name,
    ResourceRegistry resources,
    IFentaTecLogger? logger = null,
    AssetFormatProfile? profile = null)
  {
    // Directory and name are joined into every archive path, so an empty one would point every
    // lookup at the wrong place.
    ArgumentException.ThrowIfNullOrEmpty(directory);
    ArgumentException.ThrowIfNullOrEmpty(name);
    ArgumentNullException.ThrowIfNull(resources);

    var log = logger ?? NullLogger.Instance;
    // A directory given without a trailing slash gets one, so "levels/level1" and "levels/level1/"
    // both yield "levels/level1/level1.mtp".
    var root = directory.EndsWith('/') ? directory : directory + '/';

    // The pack is read first because its name tables drive everything after it; a missing or
    // malformed pack throws here before any archive is touched.
    var pack = ReadPack(root + name + ".mtp", resources);

    // The pack's animation sets first, from the common root.
    var sets = new List<BoneAnimationSet>();
    var unresolvedSets = new List<string>();
    var undecodableSets = 0;
    foreach (var setName in pack.AnimationSetNames)
    {
      // A set that is present but unreadable is counted, not retried, so only sets the common root
      // lacks are searched for again.
      switch (ReadAnimationSet(resources, AnimationSetRoot + "anims/" + setName + ".iff", sets, log))
      {
        case AnimationSetSource.Absent:
          // Looked for again under the level's own root once the models are read.
          unresolvedSets.Add(setName);
          break;
        case AnimationSetSource.Unreadable:
          undecodableSets++;
          break;
      }
    }

    var models = new Dictionary<string, MefModel>(StringComparer.OrdinalIgnoreCase);
    var animationEntries = 0;
    var shadowModels = 0;

    // A missing models archive is not fatal: the pack opens with no models and every listed name
    // lands in MissingModels.
    var modelsRes = TryRegisterArchive(root + "models/" + name + ".res", resources, log, replaceExisting: true);
    if (modelsRes is not null)
    {
      foreach (var entry in modelsRes.Entries)
      {
        // Models are keyed by bare name, so "models\\tree.mef" and "tree" resolve alike, and a
        // later entry with the same bare name overwrites an earlier one.
        var bare = BareName(entry.Name);

        // The animation test runs before the shadow test; each reads the container on its own and
        // treats a malformed one as "no".
        if (IsAnimation(entry.Data))
        {
          // Animation sets ride beside the models in the same archive; they are not models.
          animationEntries++;
          continue;
        }

        if (IsShadowVolume(entry.Data))
        {
          // A shadow volume is an OCEM too, but not a render model.
          shadowModels++;
          continue;
        }

        try
        {
          // Only format errors are caught here, so one bad model is logged and skipped while any
          // other exception still aborts the open.
          models[bare] = profile is null ? MefModel.Read(entry.Data) : MefModel.Read(entry.Data, profile);
        }
        catch (Exception ex) when (ex is PackFormatException or IlffFormatException)
        {
          log.Warning(LogCategory, $"Model '{entry.Name}' in '{name}' did not parse: {ex.Message}");
        }
      }
    }

    // Second place for a set the common root does not hold: the level's own anims.
    var absentSets = 0;
    // This runs after the models archive is read, so each retry goes through the registry once
    // that archive is registered too.
    foreach (var setName in unresolvedSets)
    {
      switch (ReadAnimationSet(resources, PackAnimationSetRoot + "anims/" + setName + ".iff", sets, log))
      {
        case AnimationSetSource.Absent:
          absentSets++;
          break;
        case AnimationSetSource.Unreadable:
          undecodableSets++;
          break;
      }
    }

    // Only the unreadable count is tied to the MINA form in this message, though a set that fails
    // to parse as FORM is counted the same way.
    if (undecodableSets > 0)
    {
      log.Warning(
        LogCategory,
        $"{undecodableSets} of {pack.AnimationSetNames.Count} animation set(s) named by '{name}' are " +
        $"ILFF 'MINA' forms rather than IFF 'FORM' ones, which the set reader does not take yet.");
    }

    if (shadowModels > 0)
    {
      log.Information(LogCategory, $"'{name}' holds {shadowModels} shadow volume(s) beside its models, which are not render models.");
    }

    if (sets.Count > 0)
    {
      log.Information(LogCategory, $"'{name}' bound {sets.Count} of {pack.AnimationSetNames.Count} animation set(s).");
    }

    if (absentSets > 0)
    {
      log.Warning(
        LogCategory,
        $"{absentSets} of {pack.AnimationSetNames.Count} animation set(s) named by '{name}' are " +
        $"in neither {AnimationSetRoot}anims/ nor its own models archive.");
    }

    var missing = new List<string>();
    // Matching is case-insensitive because the models dictionary uses OrdinalIgnoreCase, so a
    // listed "Tree" finds an archived "tree".
    foreach (var named in pack.ModelNames)
    {
      if (!models.ContainsKey(named))
      {
        missing.Add(named);
      }
    }

    if (missing.Count > 0)
    {
      log.Warning(LogCategory, $"Pack '{name}' lists {missing.Count} model(s) its archive does not hold.");
    }

    // Textures ride in a third archive beside the models. A missing textures archive is
    // tolerable, not fatal: the models still bind.
    TryRegisterArchive(root + "textures/" + name + ".res", resources, log, replaceExisting: true);

    log.Information(
      LogCategory,
      $"Opened pack '{name}': {models.Count} model(s), {pack.TextureNames.Count} texture(s), {pack.Instances.Count} instance(s).");

    return new LoadedPack(
      name,
      root,
      pack,
      models,
      new ReadOnlyCollection<string>(missing),
      new ReadOnlyCollection<BoneAnimationSet>(sets));
  }

  /// <summary>
  /// The model an instance places, or <see langword="null"/> when its slot is empty (a waypoint), common,
  /// or names a model this pack does not hold.
  /// </summary>
  /// <param name="instance">Level instance whose model slot should be resolved.</param>
  /// <param name="model">Loaded model geometry, material slots, and collision data when found.</param>
  /// <returns><see langword="true"/> when a matching model is available in this pack.</returns>
  public bool TryGetModel(MtpInstance instance, out MefModel? model)
  {
    model = null;

    // The index bound guards against a pack whose placement table points past its own model list;
    // such a slot resolves to nothing rather than throwing.
    if (instance.Model.IsNone || instance.Model.IsCommon || instance.Model.Index >= Pack.ModelNames.Count)
    {
      return false;
    }

    // Resolved by name: the pack and its archive need not list the same models in the same order.
    return _models.TryGetValue(Pack.ModelNames[instance.Model.Index], out model);
  }

  /// <summary>Resolves a model by name, refusing one the pack does not list as its own.</summary>
  /// <param name="name">Bare model name.</param>
  /// <param name="model">Loaded model when found.</param>
  /// <returns><see langword="true"/> when the pack lists the name and its archive holds the model.</returns>
  public bool TryGetModel(string name, out MefModel? model)
  {
    // Built on first use and kept, since the pack's model list is read once at open time.
    _registered ??= new HashSet<string>(Pack.ModelNames, StringComparer.OrdinalIgnoreCase);
    model = null;
    // The listed-name check comes first, so a model the archive holds but the pack does not list
    // is refused here; TryGetArchiveModel skips that check.
    return _registered.Contains(name) && _models.TryGetValue(name, out model);
  }

  /// <summary>Resolves a name against every model the archive held, whether or not the pack lists it.</summary>
  public bool TryGetArchiveModel(string name, out MefModel? model)
  {
    return _models.TryGetValue(name, out model);
  }

  /// <summary>The name a part's texture resolves to, against the pack's own tables.
  ///
  /// Empty when unresolved: the part is drawn plain.</summary>
  public bool TryGetTextureName(MtpInstance instance, int materialSlot, out string textureName)
  {
    var resolved = Pack.TryGetTextureName(instance, materialSlot, out var missing);
    // The pack's out value is passed through even when resolution fails, and null becomes empty,
    // so the out value is never null.
    textureName = missing ?? string.Empty;
    return resolved;
  }

  /// <summary>Resolves model-level texture lookup to the first instance that places it.</summary>
  /// <param name="model">Model name from the level's placement table.</param>
  /// <param name="materialSlot">Zero-based material slot on the model.</param>
  /// <param name="textureName">Resolved texture name, or an empty string when unresolved.</param>
  /// <returns><see langword="true"/> when a texture name was found for the model material slot.</returns>
  public bool TryGetTextureName(string model, int materialSlot, out string textureName)
  {
    ArgumentException.ThrowIfNullOrEmpty(model);
    textureName = string.Empty;

    // Built once: a caller resolving every visible model's texture would otherwise scan every
    // instance once per model.
    _byModelName ??= BuildInstanceIndex();
    // Only the first instance per model is consulted, so two instances of one model with different
    // textures both resolve to the first one's.
    return _byModelName.TryGetValue(model, out var instance) && TryGetTextureName(instance, materialSlot, out textureName);
  }

  /// <summary>Looks up an instance by its own name or by the name of the model it places.</summary>
  public bool TryGetInstance(string model, out MtpInstance instance)
  {
    ArgumentException.ThrowIfNullOrEmpty(model);
    _byModelName ??= BuildInstanceIndex();
    return _byModelName.TryGetValue(model, out instance);
  }

  /// <summary>Builds a lookup from name to the first instance that carries or references it.</summary>
  Dictionary<string, MtpInstance> BuildInstanceIndex()
  {
    // The instance's own name first, then the name of the model it places.
    var index = new Dictionary<string, MtpInstance>(StringComparer.OrdinalIgnoreCase);
    foreach (var instance in Instances)
    {
      // TryAdd keeps the first entry for a name, so an instance name shadows a later instance's
      // model name of the same spelling.
      index.TryAdd(instance.Name, instance);

      // Waypoints and common models have no name in this pack's table, so only the instance's own
      // name is indexed for them.
      if (instance.Model.IsNone || instance.Model.IsCommon)
      {
        continue;
      }

      if (instance.Model.Index < Pack.ModelNames.Count)
      {
        index.TryAdd(Pack.ModelNames[instance.Model.Index], instance);
      }
    }

    return index;
  }

  /// <summary>Returns the LOCAL texture name a pack texture resolves through.</summary>
  /// <param name="textureName">Texture name stored in level or model metadata.</param>
  /// <returns>Resource path string understood by <see cref="ResourceRegistry"/>.</returns>
  public static string TextureResourceName(string textureName) => "LOCAL:textures/" + textureName + ".tex";

  /// <summary>Describes the loaded pack in terms of model and instance counts.</summary>
  /// <returns>Short human-readable summary of the loaded pack.</returns>
  public override string ToString() =>
    $"pack '{Name}' ({_models.Count} models, {Instances.Count} instances)";

  /// <summary>The entry's name without its directory and extension.</summary>
  private static string BareName(string resourceName)
  {
    var span = resourceName.AsSpan();
    // Both separators are stripped, because archive entry names may use either.
    var slash = span.LastIndexOfAny('\\', '/');
    if (slash >= 0)
    {
      span = span[(slash + 1)..];
    }

    var dot = span.LastIndexOf('.');
    // dot > 0 keeps a leading-dot name whole: ".mef" stays ".mef" rather than becoming empty.
    return (dot > 0 ? span[..dot] : span).ToString();
  }

  /// <summary>Why a set was or was not obtained.</summary>
  private enum AnimationSetSource { Absent, Read, Unreadable }

  /// <summary>Parses and appends an animation set, if the registry holds one at the path.</summary>
  /// <param name="resources">Registry of loaded archives.</param>
  /// <param name="path">LOCAL-rooted <c>.iff</c> path.</param>
  /// <param name="sets">Destination list.</param>
  /// <param name="log">Where a malformed set is reported.</param>
  /// <returns>Why the set was or was not obtained - absent, read, or unreadable.</returns>
  private static AnimationSetSource ReadAnimationSet(
    ResourceRegistry resources,
    string path,
    List<BoneAnimationSet> sets,
    IFentaTecLogger log)
  {
    if (!resources.TryLoad(path, out var data))
    {
      return AnimationSetSource.Absent;
    }

    // A MINA form is reported as unreadable without trying the FORM reader, since that reader does
    // not take it.
    if (IsAnimation(data))
    {
      return AnimationSetSource.Unreadable;
    }

    try
    {
      sets.Add(BoneAnimationSet.Read(data));
      return AnimationSetSource.Read;
    }
    catch (IffFormatException ex)
    {
      log.Warning(LogCategory, $"Animation set '{path}' did not parse: {ex.Message}");
      return AnimationSetSource.Unreadable;
    }
  }

  /// <summary>True when the data is an ILFF <c>MINA</c> form, which the <see cref="BoneAnimationSet"/>
  /// reader does not take.</summary>
  private static bool IsAnimation(ReadOnlyMemory<byte> data)
  {
    try
    {
      // Any container that fails to read is simply not an animation, so a plain IFF FORM reaches
      // BoneAnimationSet.Read.
      return IlffContainer.Read(data).FormType == IlffTags.Mina;
    }
    catch (IlffFormatException)
    {
      return false;
    }
  }

  /// <summary>True for an <c>OCEM</c> shadow volume: carries no mesh and does carry a shadow mesh.</summary>
  private static bool IsShadowVolume(ReadOnlyMemory<byte> data)
  {
    try
    {
      var container = IlffContainer.Read(data);
      if (container.FormType != IlffTags.Ocem)
      {
        return false;
      }

      var hasShadow = false;
      foreach (var chunk in container.Chunks)
      {
        // One Mesh chunk decides it at once, whatever order the chunks come in.
        if (chunk.Id == MefTags.Mesh)
        {
          // An OCEM that does model an object is not a shadow volume.
          return false;
        }

        hasShadow |= chunk.Id == MefTags.ShadowMesh;
      }

      // An OCEM with neither a mesh nor a shadow mesh is not a shadow volume, so it still goes to
      // the model reader.
      return hasShadow;
    }
    catch (IlffFormatException)
    {
      return false;
    }
  }

  /// <summary>Parses a pack archive and reports a missing or malformed one as fatal.</summary>
  /// <param name="path">Resource path passed to the registry.</param>
  /// <param name="resources">Registry that owns the file navigator and resolved data.</param>
  /// <returns>Parsed pack metadata for the opened level.</returns>
  private static MtpPack ReadPack(string path, ResourceRegistry resources)
  {
    if (!resources.TryLoad(path, out var data))
    {
      // An absent pack cannot be tolerated like an absent archive: nothing about the level is
      // known without it.
      throw new EngineFatalException($"Pack_Open(): couldn't load '{path}'.");
    }

    try
    {
      return MtpPack.Read(data);
    }
    catch (PackFormatException ex)
    {
      throw new EngineFatalException($"Pack_Open(): '{path}' is malformed: {ex.Message}", ex);
    }
  }

  /// <summary>Parses a sibling archive if it is present. Returns <see langword="null"/> when the file is absent.</summary>
  /// <param name="path">Archive path to look up in the resource registry.</param>
  /// <param name="resources">Registry that owns the LOCAL resource paths.</param>
  /// <param name="logger">Diagnostics sink used when an archive is absent.</param>
  /// <param name="replaceExisting">
  /// When set, the archive is freed and registered again so its own definitions replace any an
  /// earlier archive already bound.
  /// </param>
  /// <returns>Parsed pack archive data, or <see langword="null"/> with a warning.</returns>
  private static IresArchive? TryRegisterArchive(string path, ResourceRegistry resources, IFentaTecLogger logger, bool replaceExisting = false)
  {
    if (!resources.TryLoad(path, out var data))
    {
      logger.Warning(LogCategory, $"Archive '{path}' is absent.");
      return null;
    }

    try
    {
      var archive = IresArchive.Read(data);
      if (replaceExisting)
      {
        // The old entry is freed before registering, so the archive's definitions replace any an
        // earlier archive bound under the same path.
        resources.Free(path);
        resources.Register(path, data, replaceExisting: true);
      }

      return archive;
    }
    catch (IlffFormatException ex)
    {
      // A present but malformed archive is fatal, unlike an absent one, which only warns.
      throw new EngineFatalException($"Pack_Bind(): '{path}' is malformed: {ex.Message}", ex);
    }
  }
}
