using FentaTec.Core.Diagnostics;
using FentaTec.Engine.Audio;
using FentaTec.Engine.Flow;
using FentaTec.Engine.Titles;
using FentaTec.Engine.Vfs;
using FentaTec.Game.Config;
using FentaTec.Game.World;
using FentaTec.Input;
using FentaTec.Rendering;
using FentaTec.Scripting.Expressions;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Presentation;

/// <summary>
/// The renderer + display-mode control surface the retail menu exposes to its
/// Settings screen — the host's <see cref="IGraphicsDevice"/> subset in the exact
/// shape the screen reads (<c>RendererName</c>, <c>DisplayModes</c>) and applies
/// (<c>ApplyResolution</c>), so the pure screen never references the backend.
/// </summary>
public sealed record RetailMenuDisplay(
    Func<string> RendererName,
    Func<IEnumerable<(int Width, int Height)>> DisplayModes,
    Action<int, int> ApplyResolution);

/// <summary>
/// Everything the presenter needs to load and run the retail main menu inside an
/// already-open shell: the device, virtual file system and game loop it is
/// navigated on; the active configuration plus the display control surface for
/// the settings screen; the mission catalogue and menu string table; the host's
/// input/batch/viewport and scale; the sound system; the screen to start on; the
/// optional external script natives; the shell's leave callback; and the logger.
/// </summary>
public readonly record struct RetailMenusRequest(
    IGraphicsDevice Device,
    VirtualFileSystem FileSystem,
    GameLoop Loop,
    GameConfig Configuration,
    RetailMenuDisplay Display,
    Func<IMissionCatalogue<MissionDescriptor>> Missions,
    Func<MenuStringTable> Strings,
    InputState Input,
    SpriteBatch Batch,
    Func<int> ScreenWidth,
    Func<int> ScreenHeight,
    int Scale,
    SoundSystem Sounds,
    int StartScreen,
    Func<string, ScriptArguments, QvmValue?>? ExternalNatives,
    Action<bool> Leave,
    IFentaTecLogger Logger);
