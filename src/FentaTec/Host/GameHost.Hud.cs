/*
 * Draws bomb-site marks for the "sd" session mode and builds the match HUD with a running
 * money-change figure. DrawModePoints creates its renderer on first use, and DisposeModePoints
 * releases it together with the bomb renderer. CurrentMatchHud keeps the last money seen between
 * calls, so that changes arriving close together add up.
 */
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Engine;
using FentaTec.Game.Multiplayer;
using FentaTec.Game.Multiplayer.Modes;
using FentaTec.Game.Player;
using FentaTec.Game.World;
using FentaTec.Presentation;
using FentaTec.Rendering;
using FentaTec.Scripting;
using FentaTec.UI;

namespace FentaTec.Host;

public sealed partial class GameHost : IDisposable
{
    private void DrawModePoints(in Camera3D eye, in Matrix4f projection)
    {
        if (TickObserver is not Multiplayer.ISessionMode session || session.Mode != "sd" ||
            session.Layout is not { } layout)
        {
            return;
        }
        var report = (TickObserver as ISessionScoreboard)?.ModeReport;
        // The clock is taken in seconds modulo one hour so the float stays small; 3,700,000 ms
        // gives 3700 s, which becomes 100.
        var marks = ModePointRenderer.BombSites(layout, report, (float)(_loop.TimeSource.Milliseconds / 1000.0 % 3600.0));
        if (marks.Count == 0)
        {
            return;
        }
        _modePoints ??= new ModePointRenderer(_device);
        _modePoints.Draw(marks, in eye, in projection);
    }

    private void DisposeModePoints()
    {
        _modePoints?.Dispose();
        _modePoints = null;
        _bombs?.Dispose();
        _bombs = null;
    }

    private MatchHud? CurrentMatchHud()
    {
        var hud = (TickObserver as ISessionScoreboard)?.MatchHud(TitlePlayer?.Position);
        if (hud?.Money is not { } money)
        {
            // With no money shown the memory is cleared, so the next value seen is not compared
            // with a stale one.
            _moneySeen = null;
            return hud;
        }
        var now = _loop.TimeSource.Milliseconds;
        if (_moneySeen is { } before && money != before)
        {
            // Changes within MoneyChangeMilliseconds of the last add up: 800 to 1100 then 1400
            // gives +600, while a later change starts again from zero.
            _moneyChange = (now - _moneyChangedAt > MoneyChangeMilliseconds ? 0 : _moneyChange) + (money - before);
            _moneyChangedAt = now;
        }
        _moneySeen = money;
        return _moneyChange != 0 && now - _moneyChangedAt <= MoneyChangeMilliseconds
            ? hud with { MoneyChange = _moneyChange }
            : hud;
    }
}
