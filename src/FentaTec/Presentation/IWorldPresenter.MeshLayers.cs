using FentaTec.Core.Graphics;
using FentaTec.Game.World;
using FentaTec.Presentation.Rendering;
using FentaTec.Rendering;

namespace FentaTec.Presentation;

/// <summary>
/// World geometry, measurement walls, transition areas, and actor okay zones
/// kept as separate presentation layers.
/// </summary>
public interface IWorldPresenter : IDisposable
{
    /// <summary>
    /// These counts reflect the last Load.
    /// </summary>
    int MeshCount { get; }
    int TriangleCount { get; }
    int MeasurementWallCount { get; }
    int TransitionAreaCount { get; }
    int OkayZoneCount { get; }

    /// <summary>
    /// Returns the loaded count, and the counts above are set from it; Draw skips the layers left
    /// out of the flags.
    /// </summary>
    int Load(LoadedMission mission);
    void Draw(
        in Camera3D camera,
        in Core.Numerics.Matrix4f projection,
        WorldDrawLayer layers,
        TriangleMarkPass marks,
        int selectedMesh,
        IWorldHoleSource? wounds,
        IShatterableWorld? shatter);

    /// <summary>Draws only the meshes whose tags match the given prefixes</summary>
    void DrawZoomedMeshes(
        in Camera3D camera,
        in Core.Numerics.Matrix4f projection,
        IReadOnlySet<int> prefixes,
        WorldDrawLayer layers);

    /// <summary>Frustum-culled mesh bounds for the current camera/projection</summary>
    int CountVisibleMeshes(
        in Camera3D camera,
        in Core.Numerics.Matrix4f projection,
        float marginMetres = 0f);

    /// <summary>One-line summary of the current frame's world statistics</summary>
    string Summary { get; }

    /// <summary>Reverts the dynamic surfaces to their static state.</summary>
    void ResetDynamicSurfaces();
}
