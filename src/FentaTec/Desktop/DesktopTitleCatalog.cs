using System.Diagnostics.CodeAnalysis;
using FentaTec.Core.Titles;
using FentaTec.Game.Hosting;
using FentaTec.Game.Igi1;
using FentaTec.Game.Igi1.World;
using FentaTec.Game.World;
using FentaTec.Host.Titles;
using FentaTec.Modding;
using FentaTec.Presentation.Igi1;

namespace FentaTec.Desktop;

/// <summary>
/// The titles this desktop build runs, each package bound to the data root found for it.
/// </summary>
/// <remarks>
/// Title 1 brings no title gameplay of its own: its scripts drive the level through the
/// catalogue's hosted mission. Title 2 brings its gameplay, which the host runs as a title mission.
/// </remarks>
internal sealed partial class DesktopTitleCatalog : ITitleCatalog
{
    private readonly TitleRegistry _registry = new();
    private readonly Func<GameTitle, string?> _dataRoot;
    private readonly Func<GameTitle, ModSet> _mods;
    private readonly HashSet<GameTitle> _modded = [];

    /// <param name="dataRoot">Where each title's data is; null or empty where it is not installed.</param>
    /// <param name="mods">The mods each title runs with; none when not given.</param>
    public DesktopTitleCatalog(Func<GameTitle, string?> dataRoot, Func<GameTitle, ModSet>? mods = null)
    {
        _dataRoot = dataRoot;
        _mods = mods ?? (_ => ModSet.None);
        _registry.Register(new TitlePackage(
            new Igi1Runtime(),
            new Igi1PresentationProvider(),
            new Igi1WorldBuilder(),
            logger => new MissionRegistry(logger)));
        AddTitle2(_registry);
    }

    public IReadOnlyList<GameTitle> Titles => [.. _registry.Packages.Select(package => package.Title)];

    public bool TryResolve(GameTitle title, [NotNullWhen(true)] out TitleBinding? binding)
    {
        // The first time a title is resolved its runtime is grown by its mods, once, in its slot.
        if (_registry.TryGet(title, out TitlePackage? bare) && _modded.Add(title))
            _registry.Replace(bare with { Runtime = _mods(title).Extend(bare.Runtime) });
        binding = _registry.TryGet(title, out TitlePackage? package)
            ? package.Bind(_dataRoot(title) ?? string.Empty)
            : null;
        return binding is not null;
    }

    public IHostedMission? CreateHostedMission(IMissionHostServices services) => new Igi1Gameplay(services);

    /// <summary>Registers title 2 (in <c>DesktopTitleCatalog.Igi2.cs</c>); absent while that title is not built.</summary>
    static partial void AddTitle2(TitleRegistry registry);
}
