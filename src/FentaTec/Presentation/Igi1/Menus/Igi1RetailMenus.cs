/*
 * Loads the main menu script, wraps it in a host that draws its screens, and wires the manager's
 * configuration and external bindings before initialising it. When the menus are left, the host
 * reports to the caller's leave callback whether a game should start. Closing screens and disposal
 * go to the host; actions run through the manager.
 */
using System;
using FentaTec.Core.Diagnostics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Menus;
using FentaTec.Game.Igi1.Config;
using FentaTec.Rendering;

namespace FentaTec.Presentation.Igi1.Menus;

/// <summary>
/// The retail menus : the menu system's screens, the native bindings their scripts call,
/// and the host that presents them.
/// A launch leaves at once with what it decided, for the caller to switch to.
/// </summary>
internal sealed class Igi1RetailMenus : IRetailMenus, System.IDisposable
{
    private readonly RetailMenuHost _shell;
    private readonly MenuSystem _menu;

    public Igi1RetailMenus(in RetailMenusRequest request)
    {
        var menu = MenuSystem.Load(request.FileSystem.ReadAllBytes("LOCAL:menusystem/mainmenu.qvm"), request.Loop, request.Logger);
        _menu = menu;
        // Copied to a local because a lambda cannot capture an in parameter.
        var leave = request.Leave;
        // Any leaving state other than StartGame reaches the caller as false.
        _shell = new RetailMenuHost(new RetailMenuPresentationRequest(
            request.Device,
            request.FileSystem,
            menu.Manager.ResourcePath,
            request.Strings() ?? throw new InvalidOperationException("The language's text is loaded before the menus start."),
            ["LOCAL:menusystem/missionsprites.res"],
            request.Input,
            request.Batch,
            request.ScreenWidth,
            request.ScreenHeight,
            request.Scale,
            request.Sounds,
            leaving => leave(leaving == MenuManagerState.StartGame),
            request.Logger));
        // Zero or a negative value keeps the manager's own first screen.
        if (request.StartScreen > 0)
            menu.Manager.CurrentMenuScreen = request.StartScreen;
        var display = request.Display;
        menu.Manager.Configuration = new ConfigNatives(
            request.Configuration,
            new MenuConfigHost(display.RendererName, display.DisplayModes, display.ApplyResolution,
                request.Missions, request.Strings));
        menu.Manager.ExternalNatives = request.ExternalNatives;
        // Called only after the start screen, configuration and external natives are assigned.
        menu.Manager.Initialize(menu, _shell, request.Logger, null);
    }

    /// <inheritdoc />
    public void CloseScreens() => _shell.CloseScreens();

    /// <inheritdoc />
    public void RunAction(string expression) => _menu.Manager.RunAction(expression);

    /// <inheritdoc />
    public void Dispose() => _shell.Dispose();
}
