using System.Diagnostics.CodeAnalysis;
using FentaTec.Engine.Resources;
using FentaTec.Engine.Titles;
using FentaTec.Engine.Vfs;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.World;

/// <summary>
/// Presents the retail missions the port has implemented as the campaign that can be played.
///
/// Which missions are offered is a policy decision and so lives here in the game project,
/// not beside <see cref="MissionCatalogue"/>. The underlying catalogue keeps every retail
/// mission it indexed: the offer is a property of the campaign now, not of the engine.
///
/// Registration and scanning are delegated unchanged. What <see cref="Missions"/>,
/// <see cref="InProgressionOrder"/>, <see cref="InCampaignOrder"/>, and mission-id navigation
/// report is filtered to the offered missions.
/// </summary>
public sealed class CampaignLimitedMissionCatalogue : IMissionCatalogue<MissionDescriptor>
{
    private readonly IMissionCatalogue<MissionDescriptor> _inner;
    private readonly int _limit;

    /// <summary>
    /// Replaced wholesale on each refresh rather than mutated, so a list handed out by Missions
    /// keeps its earlier snapshot.
    /// </summary>
    private List<MissionDescriptor> _offered = new();
    private HashSet<int> _offeredIds = new();

    /// <summary>
    /// Wraps <paramref name="inner"/> so that only its first <paramref name="limit"/> missions in
    /// progression order are offered.
    ///
    /// The wrapper snapshots the inner catalogue as it stands. Wrap the catalogue once it has
    /// been scanned; wrapping a still-empty one yields an empty selection until
    /// <see cref="Scan"/> is called through this wrapper.
    /// </summary>
    public CampaignLimitedMissionCatalogue(IMissionCatalogue<MissionDescriptor> inner, int limit)
    {
        ArgumentNullException.ThrowIfNull(inner);
        ArgumentOutOfRangeException.ThrowIfLessThan(limit, 1, nameof(limit));

        _inner = inner;
        _limit = limit;
        // Snapshot now so Missions and Count are valid before any Scan through this wrapper.
        Refresh();
    }

    /// <summary>The number of missions, in progression order, this catalogue will offer.</summary>
    public int Limit => _limit;

    public IReadOnlyList<MissionDescriptor> Missions => _offered;

    /// <summary>The number of missions offered, which is the campaign's, not the data tree's.</summary>
    public int Count => _offered.Count;

    /// <inheritdoc cref="MissionCatalogue.Register" />
    public void Register(NativeRegistry natives) => _inner.Register(natives);

    /// <inheritdoc cref="MissionCatalogue.Scan" />
    public int Scan(VirtualFileSystem fileSystem, ResourceRegistry resources, NativeRegistry natives)
    {
        _inner.Scan(fileSystem, resources, natives);
        // Refresh after the inner scan, since the wrapper otherwise keeps the snapshot taken at
        // construction.
        Refresh();
        return Count;
    }

    /// <returns>The offered missions, in playable order.</returns>
    public IEnumerable<MissionDescriptor> InCampaignOrder() => _offered;

    /// <returns>The offered missions, in the inner catalogue's progression order.</returns>
    public IEnumerable<MissionDescriptor> InProgressionOrder() => _offered;

    /// <returns>True only when <paramref name="id"/> is offered; a real mission the campaign withholds is unknown here.</returns>
    public bool TryGet(int id, [NotNullWhen(true)] out MissionDescriptor? descriptor)
    {
        if (_offeredIds.Contains(id))
        {
            // The id is offered, so the inner catalogue holds it; the lookup only fetches the
            // descriptor.
            return _inner.TryGet(id, out descriptor);
        }

        descriptor = null;
        return false;
    }

    /// <returns>
    /// <paramref name="missionId"/> when it is offered, or when nothing is offered at all.
    /// A real mission the campaign withholds maps to the last offered mission, on the
    /// assumption that an out-of-range chain id means the authentic campaign was finished
    /// rather than that content went missing. A genuinely unknown id is left alone.
    /// </returns>
    public int ClampToOffered(int missionId)
    {
        // With nothing offered there is no last mission to clamp to, so the id passes through
        // unchanged.
        if (_offeredIds.Contains(missionId) || _offered.Count == 0)
        {
            return missionId;
        }

        // Only ids the inner catalogue knows count as withheld; this walks its full progression
        // order, not the offered slice.
        foreach (MissionDescriptor descriptor in _inner.InProgressionOrder())
        {
            if (descriptor.Id == missionId)
            {
                // Offered is non-empty here, so the last element always exists.
                return _offered[^1].Id;
            }
        }

        return missionId;
    }

    /// <summary>
    /// Recomputes the offered selection. The inner catalogue does the sorting and the
    /// progression rule; ordering twice would only re-run that work to reach the same answer.
    /// </summary>
    private void Refresh()
    {
        // Take on a shorter sequence yields fewer items rather than failing; with limit 3 and two
        // indexed missions both are offered.
        _offered = _inner.InProgressionOrder().Take(_limit).ToList();
        // The id set mirrors the list and is rebuilt with it, so membership tests never disagree
        // with Missions.
        _offeredIds = new HashSet<int>(_offered.Select(static mission => mission.Id));
    }
}
