using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Engine.Audio;
using FentaTec.Engine.Vfs;
using FentaTec.Game.Menus;
using FentaTec.Game.World;
using FentaTec.Input;
using FentaTec.Rendering;
using FentaTec.UI;

namespace FentaTec.Presentation.Igi1.Menus;

/// <summary>
/// Everything the retail menu screen needs from the loop wiring, carried as one value instead
/// of separate constructor parameters.
/// </summary>
public readonly record struct RetailMenuPresentationRequest(
    IGraphicsDevice Device,
    VirtualFileSystem FileSystem,
    string ResourcePath,
    MenuStringTable Strings,
    IReadOnlyList<string> ExtraArchives,
    InputState Input,
    SpriteBatch Batch,
    Func<int> ScreenWidth,
    Func<int> ScreenHeight,
    int Scale,
    SoundSystem Sounds,
    Action<MenuManagerState> Leave,
    IFentaTecLogger? Logger);
