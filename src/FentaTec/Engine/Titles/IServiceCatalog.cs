using System.Diagnostics.CodeAnalysis;

namespace FentaTec.Engine.Titles;

/// <summary>
/// Native methods' read-only view of registered table services.
/// </summary>
public interface IServiceCatalog
{
	/// <summary>Returns a required service, or false if absent.</summary>
	bool TryGet<T>([NotNullWhen(true)] out T? service) where T : class;

	/// <summary>Returns a required service or throws InvalidOperationException.</summary>
	T Require<T>() where T : class;
}
