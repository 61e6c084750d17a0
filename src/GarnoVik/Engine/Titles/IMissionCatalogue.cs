/*
 * Declares a catalogue of mission descriptors of a caller-chosen class. It registers natives,
 * scans files and resources and returns a count, lists missions in two orders, and finds one by
 * id.
 */
using System.Diagnostics.CodeAnalysis;
using GarnoVik.Scripting.Runtime;
using GarnoVik.Engine.Resources;
using GarnoVik.Engine.Vfs;

namespace GarnoVik.Engine.Titles;

public interface IMissionCatalogue<TDescriptor>
    where TDescriptor : class
{
    IReadOnlyList<TDescriptor> Missions { get; }

    int Count { get; }

    void Register(NativeRegistry natives);

    int Scan(VirtualFileSystem fileSystem, ResourceRegistry resources, NativeRegistry natives);

    IEnumerable<TDescriptor> InCampaignOrder();

    IEnumerable<TDescriptor> InProgressionOrder();

    /// <summary>
    /// NotNullWhen(true) guarantees the caller a non-null descriptor whenever this returns true.
    /// </summary>
    bool TryGet(int id, [NotNullWhen(true)] out TDescriptor? descriptor);
}
