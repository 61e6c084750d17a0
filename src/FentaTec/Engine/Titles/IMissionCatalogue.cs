using System.Diagnostics.CodeAnalysis;
using FentaTec.Engine.Resources;
using FentaTec.Engine.Vfs;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Engine.Titles;

/// <summary>
/// Builds a mission catalogue from the native methods the admin scripts call.
/// </summary>
/// <typeparam name="TDescriptor">The game's mission record.</typeparam>
public interface IMissionCatalogue<TDescriptor> where TDescriptor : class
{
	/// <summary>Every catalogued mission.</summary>
	IReadOnlyList<TDescriptor> Missions { get; }

	/// <summary>Mission count.</summary>
	int Count { get; }

	/// <summary>Registers this game's admin natives.</summary>
	void Register(NativeRegistry natives);

	/// <summary>Clears current registrations and runs the admin scripts.</summary>
	int Scan(VirtualFileSystem fileSystem, ResourceRegistry resources, NativeRegistry natives);

	/// <summary>The missions in campaign order.</summary>
	IEnumerable<TDescriptor> InCampaignOrder();

	/// <summary>The missions in progression order.</summary>
	IEnumerable<TDescriptor> InProgressionOrder();

	/// <summary>Descriptor by mission id.</summary>
	bool TryGet(int id, [NotNullWhen(true)] out TDescriptor? descriptor);
}
