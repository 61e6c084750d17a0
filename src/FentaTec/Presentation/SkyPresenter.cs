namespace FentaTec.Presentation;

using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Resources;
using FentaTec.Engine.Tasks;
using FentaTec.Engine.Vfs;
using FentaTec.Rendering;

/// <summary>What the game feeds the sky presenter to build: a device, a level root, and the file system and resource registry the model and texture binds resolve through.</summary>
public readonly record struct SkyPresentationRequest(IGraphicsDevice Device, GameTask LevelRoot,
    VirtualFileSystem FileSystem, ResourceRegistry Resources, float FarPlane, IFentaTecLogger Logger);

/// <summary>What the sky presenter needs for one frame: the camera, the view projection, and the clock.</summary>
public readonly record struct SkyFrame(Camera3D Camera, Matrix4f Projection, float Seconds);
