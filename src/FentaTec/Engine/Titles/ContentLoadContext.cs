using FentaTec.Engine.Tasks;
using FentaTec.Engine.Resources;
using FentaTec.Engine.Vfs;
using FentaTec.Core.Diagnostics;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Engine.Titles;

/// <summary>
/// The engine machinery a content module installs with: a tree to hang
/// its scopes under, the file system and resource registry to wire it
/// into, the natives its names need, the typed services it publishes
/// for the modules after it, and the logger.
/// </summary>
/// <remarks>
/// Deconstructing yields the FileSystem, Resources, Natives, Tasks,
/// Services and Logger, in that order.
/// </remarks>
public sealed record ContentLoadContext(
    VirtualFileSystem FileSystem,
    ResourceRegistry Resources,
    NativeRegistry Natives,
    TaskTree Tasks,
    IServiceCatalog Services,
    IFentaTecLogger Logger);
