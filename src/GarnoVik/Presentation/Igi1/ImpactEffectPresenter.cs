namespace GarnoVik.Presentation.Igi1;

using Presentation.Graphics;
using Game.Igi1.World;
using Game.World;
using UI.Rhi;
using UI.Rhi.Graphics3D;
using UI.Rhi.Native;
using Core.Graphics;
using Core.Numerics;
using Core.Runtime;
using System.Buffers.Binary;

/// <summary>
/// Presents Igi1 fire, ax impact, puff, and recursive dust smoke as
/// octree-selected depth-only worldmesh replacement bindings.
/// </summary>
public interface IImpactEffectPresenter : IDisposable
{
    int MistFrameCount { get; }
    bool SpritesAvailable { get; }
    /// <summary>Uploads native impact textures and installs AX6s in selected nodes.</summary>
    int Load(LoadedMission mission);
    /// <summary>Draws the prepared replacement bindings into depth only.</summary>
    void Draw(
        ImpactEffectRuntime effects,
        in Camera3D camera,
        in Matrix4f projection,
        float blend);
}
/// <summary>
/// Probed and Tick say whether Height and Normal still hold a valid ground sample.
/// </summary>
internal struct ShadowGround
{
    public bool Probed;
    public long Tick;
    public double Height;
    public Vector3f Normal;
}
