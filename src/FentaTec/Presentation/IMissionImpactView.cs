using FentaTec.Core.Graphics;
using FentaTec.Game.World;

namespace FentaTec.Presentation;

/// <summary>
/// Exhaust smoke and impact mist of the playing mission, as billboards on the world
/// pass.
/// </summary>
public interface IMissionImpactView : IDisposable
{
    /// <summary>Frames in the mist cel sheet – 0 until the first Load</summary>
    int MistFrameCount { get; }

    /// <summary>Whether the mist cel textures were decoded</summary>
    bool SpritesAvailable { get; }

    /// <summary>Decodes the cel sheets for the mission</summary>
    int Load(LoadedMission mission);

    /// <summary>
    /// Draws the impact and exhaust effects.
    /// </summary>
    void Draw(in Camera3D camera, in Core.Numerics.Matrix4f projection, float blend);
}
