/*
 * Contract for showing impact effects: Load prepares them for a loaded mission and returns a
 * count, Draw renders them with a camera, projection and blend factor, and Dispose releases them.
 */
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Game.Igi1.World;
using FentaTec.Game.World;

namespace FentaTec.Presentation.Igi1;

public interface IImpactEffectPresenter : IDisposable
{
    int MistFrameCount { get; }
    bool SpritesAvailable { get; }
    int Load(LoadedMission mission);
    void Draw(ImpactEffectRuntime effects, in Camera3D camera, in Matrix4f projection, float blend);
}
