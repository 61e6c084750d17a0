using System.Globalization;
using FentaTec.Core.Configuration;
using FentaTec.Core.Numerics;
using FentaTec.Game.Multiplayer.Modes;
using FentaTec.Host.Audio;
using FentaTec.Presentation.Rendering;

namespace FentaTec.Host;

// The bomb modes' bomb as the local player hears it, and the console's blast test.
public sealed partial class GameHost
{
    /// <summary>The fuse left when the bomb was last heard, in seconds; null while none is planted.</summary>
    private double? _bombFuseHeard;

    /// <summary>Whether someone was at work on the planted bomb when it was last heard.</summary>
    private bool _bombDefusing;

    /// <summary>
    /// The planted bomb's sounds, from the mode's report: the plant when it goes down, a tick
    /// each second of its fuse, the sharper warning tick twice a second in the last
    /// <see cref="BombWarnSeconds"/> and four times a second in the last
    /// <see cref="BombHurrySeconds"/>; then the defuse, or the explosion, close or distant, when
    /// it leaves the report.
    /// </summary>
    private void UpdateBombSounds()
    {
        ModeReport? report = (TickObserver as ISessionScoreboard)?.ModeReport;
        double now = _loop!.TimeSource.Milliseconds / 1000.0;
        var sounds = _audioOut.Sounds;

        if (report is { BombAt: { } at, Planted.Length: > 0 })
        {
            if (_bombBlowsAt is null || _bombLastAt is null)
            {
                // The report's fuse was measured when it was sent; the HUD's counts it down since.
                double fuse = CurrentMatchHud() is { Fuse: not null } hud
                    ? hud.FuseFraction * report.FuseSeconds
                    : report.FuseLeft;
                _bombBlowsAt = now + fuse;
                // Only a bomb that has just gone down is heard being planted, not one found
                // planted on joining.
                if (fuse >= report.FuseSeconds - 1)
                    sounds?.PlayExternal(BombSounds.Plant, at, 1f, 150, 1f, 2f, 60f);
            }

            double left = Math.Max(0, _bombBlowsAt.Value - now);
            double beat = left <= BombHurrySeconds ? 0.25 : left <= BombWarnSeconds ? 0.5 : 1.0;
            // A tick sounds each time the fuse crosses a beat since it was last heard.
            if (_bombFuseHeard is { } heard && left > 0 && Math.Floor(heard / beat) != Math.Floor(left / beat))
                sounds?.PlayExternal(left <= BombWarnSeconds ? BombSounds.Warning : BombSounds.Tick, at, 1f, 140, 1f, 2f, 40f);

            _bombFuseHeard = left;
            _bombLastAt = at;
            _bombDefusing = report.Working.Count > 0;
            return;
        }

        // Leaving the match with a bomb down sounds nothing; a report without it does.
        if (report is not null && _bombLastAt is { } gone && _bombFuseHeard is { } last)
        {
            if (_bombDefusing && last > 0.5)
            {
                sounds?.PlayExternal(BombSounds.Defuse, gone, 1f, 150, 1f, 2f, 40f);
            }
            else if (last <= 1.0)
            {
                // Within twice the blast's reach the blast itself is heard; farther off, its echo.
                double reach = new BombSettings().BlastMetres * 2;
                bool close = _earCamera is not { } ear || Vector3d.Distance(ear.Position, gone / TitleUnitsPerMetre) <= reach;
                if (close)
                    sounds?.PlayExternal(BombSounds.Explosion, gone, 1f, 200, 1f, 10f, (float)(reach * 4));
                else
                    sounds?.PlayExternal(BombSounds.DistantExplosion, null, 1f, 200);
            }
        }

        _bombBlowsAt = null;
        _bombLastAt = null;
        _bombFuseHeard = null;
        _bombDefusing = false;
    }

    /// <summary>
    /// Registers blast_test: the bomb modes' blast, its fireball, shake and debris, set off ahead of
    /// the camera to look at the effects without a match.
    /// </summary>
    private void RegisterBlastCommands(ConsoleSystem console)
    {
        console.Commands.Add("blast_test", "Sets off the bomb's blast ahead of the camera: blast_test [distance metres] [radius metres]; blast_test clear ends the blasts.", context =>
        {
            if (string.Equals(context[0], "clear", StringComparison.OrdinalIgnoreCase))
            {
                _effects.Bomb.Clear();
                context.Print("Blasts cleared.");
                return;
            }

            if (_scene is not { } scene)
            {
                context.Warn("blast_test needs a loaded level.");
                return;
            }

            var invariant = CultureInfo.InvariantCulture;
            double distance = double.TryParse(context[0], NumberStyles.Float, invariant, out double ahead) ? ahead : 20;
            double radius = double.TryParse(context[1], NumberStyles.Float, invariant, out double wide) && wide > 0
                ? wide : new BombSettings().BlastMetres;
            var eye = _inspectorEye;
            var forward = eye.Orientation.Row3;
            Vector3d at = (eye.Position + new Vector3d(forward.X, forward.Y, forward.Z) * distance) * TitleUnitsPerMetre;
            bool started = _effects.StartBomb(at, (float)(radius * TitleUnitsPerMetre), _earCamera?.Position ?? eye.Position,
                scene, _world as IShatterableWorld, null);
            context.Print(started
                ? string.Create(invariant, $"Blast of {radius:0.#} m set off {distance:0.#} m ahead.")
                : "The blast effects are off at this quality.");
        }, "", CommandOptions.None);
    }
}
