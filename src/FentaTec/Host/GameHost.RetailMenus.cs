using FentaTec.Core.Diagnostics;
using FentaTec.Presentation;
using FentaTec.Scripting.Qvm;

namespace FentaTec.Host;

public sealed partial class GameHost
{
    /// <summary>
    /// The retail menus the title's presentation builds over this loop, where the main menu has no
    /// cinematic shell: they run and draw as the loop's tasks, a launch starts the profile's
    /// chosen mission and any other leave ends the run. A menu script that cannot be read is
    /// logged and leaves none.
    /// </summary>
    private IRetailMenus? StartRetailMenus(FrameLoopState state)
    {
        _menuDisplay ??= new RetailMenuDisplay(GetRendererName, GetDisplayModes, ApplyResolution);
        try
        {
            return _presentation.Presenters.Create<RetailMenusRequest, IRetailMenus>(new RetailMenusRequest(
                _device, _fileSystem, _loop, _configuration!, _menuDisplay,
                () => _menuMissions ?? _missions!, () => _menuStrings!,
                _window.Input, state.Batch, () => _window.Width, () => _window.Height, _options.UiScale,
                _audioOut.Sounds!, _options.StartScreen, null,
                startGame =>
                {
                    if (startGame) RequestMission(_configuration?.Active?.ActiveMission);
                    else state.Running = false;
                },
                _logger));
        }
        catch (Exception exception) when (exception is EngineFatalException or IOException or InvalidDataException or QvmFormatException)
        {
            _logger.Warning("Menu", $"The retail menus could not be started: {exception.Message}");
            return null;
        }
    }
}
