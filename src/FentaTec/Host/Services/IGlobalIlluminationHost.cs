using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Game.World;
using FentaTec.Host.Lighting;
using FentaTec.Presentation;
using FentaTec.Rendering;
using FentaTec.UI;

namespace FentaTec.Host.Services;

/// <summary>
/// The host as the <see cref="GlobalIllumination"/> service consumes it:
/// frame count, the active level, and the world surface.
///
/// Extracted from <c>App</c> as the global-illumination extraction. The
/// service holds one instance for its whole life; every member reads app
/// state <em>at call time</em>, so levels loaded after construction
/// and the in-flight scene are never snapshotted.
/// </summary>
internal interface IGlobalIlluminationHost
{
    /// <summary>The active level's resolved scene.</summary>
    FentaTec.Game.World.WorldScene? Scene { get; }

    /// <summary>The world presenter.</summary>
    FentaTec.Presentation.IWorldPresenter? World { get; }

    /// <summary>Authored sun; null on a level with no directional light.</summary>
    DirectionalLightSettings? Sun { get; }

    /// <summary>The sun the GI bake lights by — the cycle can override the authored one.</summary>
    DirectionalLightSettings? EffectiveSun { get; }

    /// <summary>A level is loaded and GI has a scene to bake.</summary>
    bool HasLevel { get; }

    /// <summary>Active mission id, or null outside a mission.</summary>
    int? CurrentMissionId { get; }

    /// <summary>The app frame counter.</summary>
    int FrameCount { get; }

    /// <summary>The process's cached distance field.</summary>
    DistanceFieldCache FieldCache { get; }

    /// <summary>Advances the sun cycle.</summary>
    DirectionalLightSettings CycleSun();

    /// <summary>Flat sky fill colour.</summary>
    Vector3f SkyFillColour();

    /// <summary>Lets the atmosphere pick its profile off the skydome's art.</summary>
    void UpdateBackdropProfile();

    /// <summary>Updates the terrain raster.</summary>
    void UpdateTerrainRaster();

    /// <summary>The mission's solid geometry as a GPU distance field, or null.</summary>
    DistanceFieldBinding DescribeDistanceField(Vector3d eye);

    /// <summary>The probe field the renderer keeps; null before a bake lands.</summary>
    IrradianceVolume? ProbeField { get; }
}
