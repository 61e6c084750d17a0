/*
 * Gathers one mod's contributions into lists that the loader shares, for use later. Settings,
 * Tasks, Scripts and Events receive Own as a factory, so the mod's ModContentModule is created
 * only when the first registration or load step needs it. That module is then appended once to the
 * shared module list. MountTitleData and OnStarted only queue actions that run when the module's
 * LoadTables runs. Level-system edits go directly into the shared LevelSystemEdits. ReadConfig
 * prefers a JSON file in the mod folder and otherwise falls back to an embedded resource.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using FentaTec.Core.Configuration;
using FentaTec.Core.Content;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Titles;
using FentaTec.Engine.Titles;
using FentaTec.Engine.Vfs;
using FentaTec.Formats;
using FentaTec.Game.Level;

namespace FentaTec.Modding;

/// <summary>
/// Collects a mod's contributions, then publishes them together.
/// </summary>
internal sealed class ModBuilder : IModBuilder
{
    private readonly InstalledMod _mod;
    private readonly List<IContentModule> _modules;
    private readonly LevelSystemEdits _edits;
    private ModContentModule? _own;

    public ModBuilder(InstalledMod mod, GameTitle title, List<IContentModule> modules, LevelSystemEdits edits, CVarRegistry settings)
    {
        _mod = mod;
        Title = title;
        _modules = modules;
        _edits = edits;
        Settings = new ModSettings(mod.Manifest.Id, settings);
        // The method group is passed rather than its result, so a mod that registers nothing never
        // adds an empty module.
        Tasks = new ModTasks(Own);
        Scripts = new ModScripts(Own);
        Events = new ModEvents(Own);
    }

    /// <inheritdoc />
    public IDictionary<string, object> Properties { get; } = new Dictionary<string, object>(StringComparer.Ordinal);

    /// <inheritdoc />
    public ModManifest Manifest => _mod.Manifest;

    /// <inheritdoc />
    public GameTitle Title { get; }

    /// <inheritdoc />
    public string Directory => _mod.Directory;

    /// <inheritdoc />
    public ModSettings Settings { get; }

    /// <inheritdoc />
    public ModTasks Tasks { get; }

    /// <inheritdoc />
    public ModScripts Scripts { get; }

    /// <inheritdoc />
    public ModEvents Events { get; }

    /// <inheritdoc />
    public ModLevelSystems<TBuild> LevelSystems<TBuild>() where TBuild : LevelBuild => new ModLevelSystems<TBuild>(_edits);

    /// <inheritdoc />
    public T ReadConfig<T>(string fileName, JsonTypeInfo<T> typeInfo)
    {
        ArgumentException.ThrowIfNullOrEmpty(fileName);
        ArgumentNullException.ThrowIfNull(typeInfo);

        string path = Path.Combine(Directory, fileName);
        try
        {
            // An empty Directory skips the disk check, because combining it would leave the bare
            // file name resolved against the working directory.
            if (!string.IsNullOrEmpty(Directory) && File.Exists(path))
            {
                using var stream = File.OpenRead(path);
                // A document that deserializes to null, such as the literal null, is reported as
                // empty instead of being returned.
                return JsonSerializer.Deserialize(stream, typeInfo) ?? throw new ModLoadException($"'{fileName}' is empty.");
            }

            // Beside the mod is where a user edits; embedded is what ships.
            Assembly assembly = _mod.Code?.GetType().Assembly ?? typeof(T).Assembly;
            // The resource name must equal fileName exactly. When the mod has no loaded code, the
            // assembly that defines T is searched instead.
            using var resource = assembly.GetManifestResourceStream(fileName)
                ?? throw new ModLoadException($"'{fileName}' is neither beside the mod nor embedded in {assembly.GetName().Name}.");
            return JsonSerializer.Deserialize(resource, typeInfo) ?? throw new ModLoadException($"'{fileName}' is empty.");
        }
        catch (JsonException ex)
        {
            // Only JSON errors are wrapped here; I/O failures propagate unchanged.
            throw new ModLoadException($"'{fileName}' is not valid: {ex.Message}", ex);
        }
    }

    /// <inheritdoc />
    public IModBuilder AddModule(IContentModule contentModule)
    {
        ArgumentNullException.ThrowIfNull(contentModule);
        // Modules are kept in the order of the calls, so one added before the first Own() call
        // precedes the mod's own module.
        _modules.Add(contentModule);
        return this;
    }

    /// <inheritdoc />
    public IModBuilder MountTitleData(GameTitle title, string deviceName)
    {
        ArgumentNullException.ThrowIfNull(title);
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceName);
        // A trailing colon is optional, so "base:" and "base" both register the device "base". The
        // same is true of "base::".
        string device = deviceName.TrimEnd(':');

        // Resolution is deferred, so the data root is looked up at load time from the services
        // present then.
        Own().Loads.Add(context =>
        {
            if (!context.TryGetDataRoot(title, out string? root))
            {
                // A warning rather than an exception, because a mod that reads another game it has no files for should leave this one running.
                context.Logger.Warning(ModContentModule.LogCategory,
                    $"The mod '{_mod.Manifest.Id}' reads {title.DisplayName}'s data, which is not installed; '{device}:' is not mounted.");
                return;
            }
            context.FileSystem.RegisterDevice(new LocalFileDevice(root, device));
        });
        return this;
    }

    /// <inheritdoc />
    public IModBuilder OnStarted(Action<IModContext> started)
    {
        ArgumentNullException.ThrowIfNull(started);
        Own().Loads.Add(started);
        return this;
    }

    private ModContentModule Own()
    {
        // The module's position in the shared list is fixed by whichever call reaches this method
        // first.
        if (_own is null)
        {
            _own = new ModContentModule(_mod, Title);
            _modules.Add(_own);
        }
        return _own;
    }
}
