using System.Diagnostics.CodeAnalysis;

namespace GarnoVik.Engine.Titles;

/// <summary>A module's read-only view of the services the catalog is building.</summary>
public interface IServiceCatalog
{
    bool TryGet<T>(
        [NotNullWhen(true)]
        out T? service)
        where T : class;

    /// <summary>
    /// Unlike TryGet, expects the service to be present.
    /// </summary>
    T Require<T>()
        where T : class;
}
