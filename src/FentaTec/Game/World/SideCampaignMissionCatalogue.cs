using FentaTec.Scripting.Runtime;
using System.Diagnostics.CodeAnalysis;
using FentaTec.Engine.Resources;
using FentaTec.Engine.Titles;
using FentaTec.Engine.Vfs;

namespace FentaTec.Game.World;

/// <summary>The playable mission catalogue, with sidequests kept apart from the campaigns.</summary>
/// <remarks>
/// An <see cref="IMissionCatalogue{TMission}"/> decorator: it scans exactly as the catalogue it
/// wraps does and leaves the sidequest missions out of the campaign and progression orders.
/// </remarks>
public sealed class SideCampaignMissionCatalogue : IMissionCatalogue<MissionDescriptor>
{
    private readonly IMissionCatalogue<MissionDescriptor> _inner;
    private readonly HashSet<int> _side;

    /// <summary>Wrap <paramref name="inner"/>, treating every mission of <paramref name="campaigns"/> as a sidequest.</summary>
    public SideCampaignMissionCatalogue(
        IMissionCatalogue<MissionDescriptor> inner,
        IReadOnlyList<TitleCampaign> campaigns)
    {
        _inner = inner;
        var side = new HashSet<int>();
        // Duplicate ids across campaigns collapse in the set. That membership is all the filters
        // below need.
        foreach (int mission in campaigns.SelectMany(c => c.Missions))
        {
            side.Add(mission);
        }
        _side = side;
        // The list is kept as given, and InSideCampaignOrder takes entries from it to list their
        // missions.
        Campaigns = campaigns;
    }

    /// <summary>The sidequest campaigns.</summary>
    public IReadOnlyList<TitleCampaign> Campaigns { get; }

    /// <inheritdoc cref="IMissionCatalogue{TMission}.Count" />
    public int Count => _inner.Count;

    /// <inheritdoc cref="IMissionCatalogue{TMission}.Missions" />
    public IReadOnlyList<MissionDescriptor> Missions => _inner.Missions;

    /// <summary>Install the native surface the mission modules link against -- unchanged from the wrapped catalogue.</summary>
    public void Register(NativeRegistry natives) => _inner.Register(natives);

    /// <summary>Scan as the wrapped catalogue does. Sidequests stay reachable through <see cref="InSideCampaignOrder"/>.</summary>
    public int Scan(VirtualFileSystem fileSystem, ResourceRegistry resources, NativeRegistry natives)
        => _inner.Scan(fileSystem, resources, natives);

    /// <inheritdoc cref="IMissionCatalogue{TMission}.TryGet" />
    public bool TryGet(int id, [NotNullWhen(true)] out MissionDescriptor? descriptor) => _inner.TryGet(id, out descriptor);

    /// <summary>The wrapped catalogue's campaign order, without the sidequest missions.</summary>
    public IEnumerable<MissionDescriptor> InCampaignOrder()
        => _inner.InCampaignOrder().Where(mission => !_side.Contains(mission.Id));

    /// <summary>The wrapped catalogue's progression order, without the sidequest missions.</summary>
    public IEnumerable<MissionDescriptor> InProgressionOrder()
        => _inner.InProgressionOrder().Where(mission => !_side.Contains(mission.Id));

    /// <summary>The missions of a sidequest campaign that the catalogue knows, in the order the campaign names them.</summary>
    public IEnumerable<MissionDescriptor> InSideCampaignOrder(TitleCampaign campaign)
    {
        ArgumentNullException.ThrowIfNull(campaign);

        foreach (int mission in campaign.Missions)
        {
            // Ids the wrapped catalogue does not know are skipped quietly, so the result may be
            // shorter than the campaign's list.
            if (_inner.TryGet(mission, out MissionDescriptor? descriptor))
            {
                yield return descriptor;
            }
        }
    }
}
