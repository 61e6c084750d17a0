using System.Diagnostics.CodeAnalysis;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Titles;
using FentaTec.Engine.Titles;
using FentaTec.Game.Player;
using FentaTec.Game.World;
using FentaTec.Presentation;

namespace FentaTec.Host.Titles;

/// <summary>
/// Everything that is specific to one release, gathered behind one seam.
///
/// <para>
/// The runtime, the presentation, the world composition, the mission table and
/// the rules of play are five seams, and this record names one implementation of
/// each so that they agree about which release they mean.
/// </para>
/// </summary>
public sealed record TitlePackage(
    IGameTitleRuntime Runtime,
    ITitlePresentationProvider Presentation,
    ITitleWorldBuilder WorldBuilder,
    Func<IFentaTecLogger, IMissionCatalogue<MissionDescriptor>> Missions,
    ITitleGameplay? Gameplay = null)
{
    /// <summary>The release these parts describe.</summary>
    public GameTitle Title => this.Runtime.Title;

    /// <summary>
    /// The package pointed at one install's data root.
    /// </summary>
    public TitleBinding Bind(string dataRoot) => new(this.Runtime,
        this.Presentation, this.WorldBuilder,
        log => this.Missions(log), dataRoot, this.Gameplay);
}

/// <summary>
/// The releases this build knows how to run, and their seams.
/// </summary>
public sealed class TitleRegistry
{
    /// <summary>
    /// Kept in registration order, with at most one package for each title id regardless of case.
    /// </summary>
    private readonly List<TitlePackage> _packages = [];

    public IReadOnlyList<TitlePackage> Packages => this._packages;

    public TitleRegistry Register(TitlePackage package)
    {
        ArgumentNullException.ThrowIfNull(package);

        // Ids are compared ignoring case, so a second registration that differs only in case is
        // rejected as well.
        if (this.IndexOf(package.Title.Id) >= 0)
        {
            throw new ArgumentException(
                $"A title '{package.Title.Id}' is registered already.", nameof(package));
        }

        this._packages.Add(package);
        return this;
    }

    /// <summary>
    /// Changes a registered package rather than adding a release.
    /// </summary>
    public TitleRegistry Replace(TitlePackage package)
    {
        ArgumentNullException.ThrowIfNull(package);

        // Replace keeps the package in its slot, so the order of Packages stays the same.
        var index = this.IndexOf(package.Title.Id);
        if (index < 0)
        {
            throw new KeyNotFoundException($"No title '{package.Title.Id}' is registered.");
        }

        this._packages[index] = package;
        return this;
    }

    public bool TryGet(string id, [NotNullWhen(true)] out TitlePackage? package)
    {
        // Null or blank ids find nothing without a search; other ids have their surrounding spaces
        // trimmed before the case-insensitive match.
        var index = string.IsNullOrWhiteSpace(id) ? -1 : this.IndexOf(id.Trim());
        package = index < 0 ? null : this._packages[index];
        return package is not null;
    }

    public bool TryGet(GameTitle title, [NotNullWhen(true)] out TitlePackage? package)
    {
        ArgumentNullException.ThrowIfNull(title);

        package = this._packages.Find(p => p.Title == title);
        return package is not null;
    }

    public TitlePackage Get(GameTitle title)
        => this.TryGet(title, out var package)
            ? package
            : throw new ArgumentException($"This build has no title '{title.Id}'.", nameof(title));

    private int IndexOf(string id)
        => this._packages.FindIndex(p => string.Equals(p.Title.Id, id, StringComparison.OrdinalIgnoreCase));
}
