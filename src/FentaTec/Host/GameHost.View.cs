/*
 * Draws the bomb for the "sd" session mode at the position in the mode report. The BombRenderer is
 * created on first use and released by DisposeModePoints.
 */
using FentaTec.Audio;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Formats.Textures;
using FentaTec.Game.Player;
using FentaTec.Game.World;
using FentaTec.Host.Infrastructure;
using FentaTec.Input;
using FentaTec.Presentation;
using FentaTec.Rendering;

namespace FentaTec.Host;

public sealed partial class GameHost
{
    private void DrawBombs(in Camera3D eye, in Matrix4f projection)
    {
        if (TickObserver is not Multiplayer.ISessionMode session || session.Mode != "sd" ||
            TickObserver is not ISessionScoreboard board || board.ModeReport is not { } report)
        {
            return;
        }
        // BombAt comes first. A dropped position is used only while the bomb is not flying, and
        // otherwise nothing is drawn.
        if ((report.BombAt ?? (report.BombFlies ? null : report.DroppedAt)) is not { } position)
        {
            return;
        }
        _bombs ??= new BombRenderer(_device, _logger);
        // The sun direction is copied in each frame before drawing.
        _bombs.Sun = _bombSun;
        _bombs.Draw([(position, report.BombYaw)], in eye, in projection);
    }
}
