using FentaTec.Core.Diagnostics;
using FentaTec.Engine.Resources;
using FentaTec.Engine.Tasks;
using FentaTec.Engine.Titles;
using FentaTec.Formats.World;
using FentaTec.Rendering;

namespace FentaTec.Presentation;

/// <summary>
/// The inputs needed to mount a raw scene.
/// The device backs every uploaded texture; the root is the task tree the
/// scene's tasks join; the resources are borrowed, not owned; and the delegates
/// resolve assets by name.
/// <see cref="Services"/> is an optional service catalogue; <c>null</c> by default.
/// </summary>
/// <param name="Device">The graphics device the scene draws on and uploads textures to.</param>
/// <param name="LevelRoot">The game-task root the scene's AI tasks join.</param>
/// <param name="Resources">The resource registry borrowed for the scene's assets.</param>
/// <param name="Models">Resolves a model name to its model archive.</param>
/// <param name="MaterialTextures">Resolves a texture slot of an archived model to a texture name.</param>
public readonly record struct ScenePresentationRequest(
    IGraphicsDevice Device,
    GameTask LevelRoot,
    ResourceRegistry Resources,
    Func<string, MefModel> Models,
    Func<string, int, string> MaterialTextures,
    IFentaTecLogger Logger,
    IServiceCatalog? Services = null);
