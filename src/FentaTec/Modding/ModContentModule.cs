using System.Diagnostics.CodeAnalysis;
using FentaTec.Core.Content;
using FentaTec.Core.Titles;
using FentaTec.Engine.Titles;
using FentaTec.Engine.Vfs;

namespace FentaTec.Modding;

/// <summary>
/// The module a mod contributes through <see cref="ModBuilder"/>, registering what the calls recorded.
/// </summary>
internal sealed class ModContentModule : IContentModule
{
    /// <summary>
    /// Shared with ModBuilder, so the missing-data warning is logged under the same category as
    /// this module.
    /// </summary>
    public const string LogCategory = "Mods";

    private readonly InstalledMod _mod;
    private readonly GameTitle _title;

    public ModContentModule(InstalledMod mod, GameTitle title)
    {
        _mod = mod;
        _title = title;
        // Both lists are filled by the builder before Register and LoadTables run; items added
        // later are seen only if those methods run after.
        Registrations = new List<Action<ContentRegistrationContext>>();
        Loads = new List<Action<IModContext>>();
    }

    /// <summary>What <see cref="IContentModule.Register"/> is to do, in the order the calls were made.</summary>
    public List<Action<ContentRegistrationContext>> Registrations { get; }

    /// <summary>What <see cref="IContentModule.LoadTables"/> is to do, in the order the calls were made.</summary>
    public List<Action<IModContext>> Loads { get; }

    /// <inheritdoc />
    public string Name => "Mod." + _mod.Manifest.Id;

    /// <inheritdoc />
    public void Register(ContentRegistrationContext context)
    {
        foreach (var register in Registrations)
            register(context);
    }

    /// <inheritdoc />
    public void LoadTables(ContentLoadContext context)
    {
        // With nothing recorded, no context is built.
        if (Loads.Count == 0)
            return;

        // One context is shared by every load action of this mod during a single LoadTables call.
        var modContext = new Context(_mod, _title, context);
        foreach (var load in Loads)
            load(modContext);
    }

    /// <summary>What a mod's <see cref="IContentModule.LoadTables"/> calls are given, over the game's own context.</summary>
    private sealed class Context : IModContext
    {
        private readonly InstalledMod _mod;
        private readonly GameTitle _title;
        private readonly ContentLoadContext _load;

        public Context(InstalledMod mod, GameTitle title, ContentLoadContext load)
        {
            _mod = mod;
            _title = title;
            _load = load;
        }

        public ModManifest Manifest => _mod.Manifest;
        public GameTitle Title => _title;
        public string Directory => _mod.Directory;
        public IServiceCatalog Services => _load.Services;
        /// <summary>
        /// Require is used here, unlike TryGet in TryGetDataRoot, so reading Events with no
        /// GameEvents service fails instead of returning null.
        /// </summary>
        public Engine.Events.GameEvents Events => _load.Services.Require<Engine.Events.GameEvents>();
        public VirtualFileSystem FileSystem => _load.FileSystem;
        public Engine.Resources.ResourceRegistry Resources => _load.Resources;
        public Core.Diagnostics.IFentaTecLogger Logger => _load.Logger;

        public bool TryGetDataRoot(GameTitle title, [NotNullWhen(true)] out string? root)
        {
            ArgumentNullException.ThrowIfNull(title);
            // Set first so root is null whenever the locator service is absent.
            root = null;
            return _load.Services.TryGet<ITitleDataLocator>(out var locator) && locator.TryGetDataRoot(title, out root);
        }
    }
}
