/*
 * Loads the main-menu script into a MenuSystem and wraps its manager in a RetailMenuHost, which
 * draws through the caller's device, sprite batch, input and sounds. The host is built first, then
 * configuration natives, external natives and any start screen are set before Initialize hands the
 * manager the loaded menu and the host. When the menus are left, the host reports the manager's
 * state, and the caller's callback receives true only for Quit. Afterwards, closing screens and
 * disposal go to the host, while script actions go to the manager.
 */
using GarnoVik.Game.Igi1.Config;
using GarnoVik.Game.Menus;
using GarnoVik.Game.World;
using GarnoVik.Rendering;

namespace GarnoVik.Presentation.Igi1.Menus;

/// <summary>The shipping interpreter bound to the shipping renderer.</summary>
internal sealed class Igi1RetailMenus : IRetailMenus
{
    private readonly RetailMenuHost _shell;
    private readonly MenuSystem _menu;

    public Igi1RetailMenus(in RetailMenusRequest request)
    {
        _menu = MenuSystem.Load(request.FileSystem.ReadAllBytes("LOCAL:menusystem/mainmenu.qvm"), request.Loop, request.Logger);

        // The delegate is copied into a local because a lambda cannot capture an in parameter such
        // as request.
        Action<bool> leave = request.Leave;
        // The host gets the manager's resource path, the mission sprite archive as its one extra
        // archive, and the strings already loaded; if Strings() returns null, construction stops
        // with InvalidOperationException.
        _shell = new RetailMenuHost(new RetailMenuPresentationRequest(
            request.Device, request.FileSystem, _menu.Manager.ResourcePath,
            request.Strings() ?? throw new InvalidOperationException("The language's text is loaded before the menus start."),
            ["LOCAL:menusystem/missionsprites.res"], request.Input, request.Batch, request.ScreenWidth, request.ScreenHeight, request.Scale, request.Sounds,
            leaving => leave(leaving is MenuManagerState.Quit),
            request.Logger));

        // Opens on the screen the caller asked for, if any.
        if (request.StartScreen > 0) _menu.Manager.CurrentMenuScreen = request.StartScreen;

        RetailMenuDisplay display = request.Display;
        // The config host receives the Strings delegate itself rather than the table just read.
        _menu.Manager.Configuration = new ConfigNatives(request.Configuration, new MenuConfigHost(
            display.RendererName, display.DisplayModes, display.ApplyResolution, request.Missions, request.Strings));
        _menu.Manager.ExternalNatives = request.ExternalNatives;
        _menu.Manager.Initialize(_menu, _shell, request.Logger);
    }

    public void CloseScreens() => _shell.CloseScreens();
    public void RunAction(string expression) => _menu.Manager.RunAction(expression);
    public void Dispose() => _shell.Dispose();
}

/// <summary>What the retail menus present through.</summary>
public readonly record struct RetailMenuPresentationRequest(
    IGraphicsDevice Device,
    Engine.Vfs.VirtualFileSystem FileSystem,
    string ResourcePath,
    MenuStringTable? Strings,
    IReadOnlyList<string> ExtraArchives,
    Input.InputState Input,
    SpriteBatch Batch,
    Func<int> ScreenWidth,
    Func<int> ScreenHeight,
    int Scale,
    Engine.Audio.SoundSystem? Sounds,
    Action<MenuManagerState> Leave,
    Core.Diagnostics.IGarnoVikLogger Logger);
