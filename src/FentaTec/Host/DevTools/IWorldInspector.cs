using FentaTec.Presentation.Rendering;

namespace FentaTec.Host.DevTools;

/// <summary>
/// Host-side view of the running simulation, exposed to the developer
/// console's <c>inspect</c>, <c>info</c>, <c>goto</c>, <c>tp</c> verbs.
/// Implemented by <c>Game</c>; the panel only sees the abstraction so Host
/// stays free of Game imports.
/// </summary>
public interface IWorldInspector
{
    /// <summary>
    /// Appends the entities matching filter into the caller's list.
    /// </summary>
    void Describe(string filter, List<InspectableEntity> into);

    /// <summary>
    /// Appends the entity's detail lines into the caller's list.
    /// </summary>
    void Detail(int id, List<string> into);
    bool TryTeleportPlayerTo(int id);
    bool TryMoveCameraTo(int id);
    /// <summary>
    /// False when the entity has no marker on screen.
    /// </summary>
    bool TryProject(int id, out ScreenMarker marker);
}
