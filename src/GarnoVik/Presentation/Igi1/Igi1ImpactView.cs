using GarnoVik.Core.Graphics;
using GarnoVik.Core.Numerics;
using GarnoVik.Game.Igi1.World;
using GarnoVik.Game.World;
using GarnoVik.Presentation.Rendering;

namespace GarnoVik.Presentation.Igi1;

/// <summary>
/// IGI-1's <see cref="IMissionImpactView"/>: the bullet impacts (<see cref="ImpactRuntime"/>)
/// with their mist and spark sprites, plus the explosion effects.
/// </summary>
internal sealed class Igi1ImpactView : IMissionImpactView, IDisposable
{
  private readonly RetailImpactRenderer _renderer;
  private readonly RetailExplosionEffects _explosions;
  private readonly Igi1Gameplay _gameplay;

  /// <summary>Frames in the loaded bullet-mist animation.</summary>
  public int MistFrameCount => _renderer.MistFrameCount;

  /// <inheritdoc />
  public bool SpritesAvailable => _renderer.SpritesAvailable;

  /// <summary>Builds the impact view over its two renderers.</summary>
  public Igi1ImpactView(RetailImpactRenderer renderer, RetailExplosionEffects explosions, Igi1Gameplay gameplay)
  {
    _renderer = renderer;
    _explosions = explosions;
    _gameplay = gameplay;
  }

  /// <inheritdoc />
  public int Load(LoadedMission mission)
  {
    _explosions.Load(mission);
    // Explosions load first; the returned count comes from the impact renderer only.
    return _renderer.Load(mission);
  }

  /// <inheritdoc />
  public void Draw(in Camera3D camera, in Matrix4f projection, float blend)
  {
    ImpactRuntime? impacts = _gameplay.Impacts.Runtime;
    // A null runtime is passed on to the renderer as is.
    _renderer.Draw(impacts, in camera, in projection, blend);
    _explosions.Draw(_gameplay.Impacts.Explosions, camera, in projection, blend);
  }

  /// <inheritdoc />
  public void Dispose()
  {
    // Explosion effects are released and the impact renderer disposed; the gameplay object is not
    // owned and is left alone.
    _explosions.Release();
    _renderer.Dispose();
  }
}
