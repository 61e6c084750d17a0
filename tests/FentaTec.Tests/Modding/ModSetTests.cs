using System.Text;
using FentaTec.Core.Configuration;
using FentaTec.Core.Content;
using FentaTec.Core.Titles;
using FentaTec.Engine.Resources;
using FentaTec.Engine.Titles;
using FentaTec.Engine.Vfs;
using FentaTec.Formats;
using FentaTec.Modding;

namespace FentaTec.Tests.Modding;

/// <summary>Mods read from their folders, layered over the title's data and configured by their code.</summary>
public sealed class ModSetTests : IDisposable
{
    private readonly DirectoryInfo _root = Directory.CreateTempSubdirectory("fentatec-mods-");

    public void Dispose() => _root.Delete(recursive: true);

    /// <summary>The title as it stands without mods: its own modules and no content folders.</summary>
    private sealed class BaseRuntime : IGameTitleRuntime
    {
        public GameTitle Title => GameTitle.Igi1;
        public ITitleDataLayout Layout => null!;
        public AssetFormatProfile Formats => null!;
        public IReadOnlyList<IContentModule> Modules { get; } = [];
    }

    private sealed class FastMod : IFentaTecMod
    {
        public void Configure(IModBuilder builder) => builder.Settings.Bool("fast", true, "Runs faster.");
    }

    /// <summary>Writes a mod folder with its manifest and reads it back as an installed mod.</summary>
    private InstalledMod Install(string id, int apiVersion, IFentaTecMod? code = null)
    {
        string directory = Path.Combine(_root.FullName, "mods", id);
        Directory.CreateDirectory(directory);
        File.WriteAllText(Path.Combine(directory, ModManifest.FileName),
            $$"""{ "id": "{{id}}", "name": "{{id}}", "version": "1.0", "apiVersion": {{apiVersion}}, "titles": ["igi1"] }""");
        return new InstalledMod(ModManifest.Parse(File.ReadAllText(Path.Combine(directory, ModManifest.FileName))), directory, code);
    }

    [Fact]
    public void ModDataIsReadInPlaceOfTheTitlesOwnFile()
    {
        string game = Path.Combine(_root.FullName, "game");
        Directory.CreateDirectory(Path.Combine(game, "missions", "location0"));
        File.WriteAllText(Path.Combine(game, "missions", "location0", "objects.qsc"), "base");
        File.WriteAllText(Path.Combine(game, "missions", "location0", "terrain.qsc"), "base");
        InstalledMod mod = Install("ducops", ModApi.Version);
        string modData = Path.Combine(mod.Directory, ModSet.DataDirectoryName, "missions", "location0");
        Directory.CreateDirectory(modData);
        File.WriteAllText(Path.Combine(modData, "objects.qsc"), "mod");

        IGameTitleRuntime runtime = new ModSet([mod]).Extend(new BaseRuntime());

        // As the host mounts it: the game's tree, and each content folder as an override layer over it.
        VirtualFileSystem files = new();
        files.RegisterDevice(new LocalFileDevice(game));
        ResourceOverrides overrides = new([.. runtime.ContentFolders.Select(folder => new OverrideLayer(folder.Id, folder.Name, folder.Root))]);
        overrides.Rescan();
        _ = new ResourceRegistry(files) { Overrides = overrides };

        Assert.Equal("mod", Encoding.ASCII.GetString(files.ReadAllBytes("LOCAL:missions/location0/objects.qsc")));
        Assert.Equal("base", Encoding.ASCII.GetString(files.ReadAllBytes("LOCAL:missions/location0/terrain.qsc")));
    }

    [Theory]
    [InlineData("other", ModApi.Version + 1)] // written for another modding API
    [InlineData("DucOps", ModApi.Version)] // the id of a mod already in the set
    public void AModTheSetCannotCarryIsRefused(string id, int apiVersion)
    {
        InstalledMod first = Install("ducops", ModApi.Version);
        InstalledMod second = Install(id, apiVersion);

        Assert.Throws<ModLoadException>(() => new ModSet([first, second]));
    }

    [Fact]
    public void ModCodeDeclaresItsSettingsUnderItsOwnPrefixAndSaved()
    {
        InstalledMod mod = Install("fast-mod", ModApi.Version, new FastMod());

        new ModSet([mod]).Extend(new BaseRuntime());

        Assert.True(CVarRegistry.Default.TryGet("mod_fast_mod_fast", out ICVar? setting));
        Assert.True(setting.Flags.HasFlag(CVarOptions.Archive));
    }
}
