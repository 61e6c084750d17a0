/*
 * Connects the retail impact renderer and explosion effects to the gameplay's impact state. Load
 * prepares both parts for a mission but returns only the renderer's result. Draw renders impacts
 * and then explosions with the same camera, projection and blend. Dispose releases the explosions
 * and disposes the renderer.
 */
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Game.Igi1.World;
using FentaTec.Game.World;
using FentaTec.Presentation.Rendering;

namespace FentaTec.Presentation.Igi1;

/// <summary>
/// IGI-1's impact presentation. The runtimes themselves live on the gameplay's impact bundle.
/// </summary>
internal sealed class Igi1ImpactView(RetailImpactRenderer renderer, RetailExplosionEffects explosions, Igi1Gameplay gameplay) : IMissionImpactView
{
    private readonly RetailImpactRenderer _renderer = renderer;
    private readonly RetailExplosionEffects _explosions = explosions;
    private readonly Igi1Gameplay _gameplay = gameplay;

    public int MistFrameCount => _renderer.MistFrameCount;

    public bool SpritesAvailable => _renderer.SpritesAvailable;

    public int Load(LoadedMission mission)
    {
        _explosions.Load(mission);

        return _renderer.Load(mission);
    }

    public void Draw(in Camera3D camera, in Matrix4f projection, float blend)
    {
        // The gameplay's impact bundle is read on every draw instead of being cached.
        _renderer.Draw(_gameplay.Impacts.Runtime, in camera, in projection, blend);
        _explosions.Draw(_gameplay.Impacts.Explosions, in camera, in projection, blend);
    }

    public void Dispose()
    {
        _explosions.Release();
        _renderer.Dispose();
    }
}
