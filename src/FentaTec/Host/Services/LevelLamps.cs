namespace FentaTec.Host.Services;

using System.Globalization;
using FentaTec.Core.Configuration;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Game.World;
using FentaTec.Host.Lighting;
using FentaTec.Rendering;

/// <summary>
/// The level's lamps as the host tends them: the console commands that switch or break the lamp
/// under the crosshair, the daylight rule and the lamps' sounds each frame, and the lamps nearest
/// the player.
/// </summary>
internal sealed class LevelLamps : IHostService, IDisposable
{
    private IGraphicsDevice _device;
    private ILevelLampsHost _host;

    public LevelLamps(IGraphicsDevice device, ILevelLampsHost host)
    {
        _device = device;
        _host = host;
        _lampDaylight = new();
        _lampSounds = new();
        // 160 is the budget for the nearest lamps. SelectNearest never returns more than this.
        _nearestOrder = new int[160];
        _nearestRank = new float[160];
    }

    public string Name => "Lamps";

    /// <summary>
    /// The crosshair's reach for picking a lamp up, in metres.
    /// </summary>
    private const double LampReach = 60.0;

    /// <summary>
    /// The daylight rule over the level's lamps - which of the indoor ones the level's own
    /// photometer area switches off at dusk, read by the lamp counters.
    /// </summary>
    private readonly LampDaylightControl _lampDaylight;

    /// <summary>
    /// The millisecond the previous frame was at - the lamps' elapsed time is the difference.
    /// </summary>
    private int _lampMilliseconds;

    /// <summary>
    /// The lamps' own voices, where a lamp hums and what it sounds like broken.
    /// </summary>
    private readonly LampSoundPlayer _lampSounds;

    /// <summary>
    /// How far in front of a lamp's glass a struck surface may sit before it counts as standing
    /// between the player and the lamp.
    /// </summary>
    private const double LampOcclusionSlack = 0.5;

    /// <summary>
    /// The nearest lamps to the player, kept sorted nearest-first by hull distance, and the hull
    /// distance each entry was inserted at.
    /// </summary>
    private readonly int[] _nearestOrder;
    private readonly float[] _nearestRank;

    public void RegisterCommands(ConsoleSystem console)
    {
        // Both commands are static lambdas and capture nothing. The switchboard and the lamp index
        // are passed in by AimedLamp.
        console.Commands.Add("lamp_switch", "Switches the lamp under the crosshair off, or a switched-off one back on.", context => this.AimedLamp(context, static (board, index) => board.Switch(index)));
        console.Commands.Add("lamp_break", "Makes the lamp under the crosshair flicker like a failing tube, or repairs one that does.", context => this.AimedLamp(context, static (board, index) => board.Break(index)));
        console.Commands.Add("lamp_reset", "Puts every lamp in the level back on.", context =>
        {
            LampSwitchboard? board = _host.Gi.LampSwitchboard;
            if (board == null || board.Count <= 0)
            {
                context.Warn("This level has no lamps to reset.");
                return;
            }

            board.Reset();
            context.Print($"Every one of the level's {board.Count} lamp(s) is back on at the wall; the daylight still " +
                "decides which of them are lit.");
        });
    }

    /// <summary>
    /// Runs <paramref name="act"/> on the lamp the crosshair is under, and tells the console
    /// the lamp's number, how far away it sits, and where the switch left it.
    /// </summary>
    private void AimedLamp(ConsoleCommandContext context, Action<LampSwitchboard, int> act)
    {
        LampSwitchboard? board = _host.Gi.LampSwitchboard;
        if (board == null || board.Count <= 0)
        {
            context.Warn(
                !_host.HasScene ? "No level is loaded." :
                "This level proposes no lamps, so there is nothing to switch. r_gi_lamps 0 turns the detection off entirely, and a level whose fixtures file is empty has none.");
            return;
        }

        if (!TryAimedLamp(board, out int index, out double distance))
        {
            context.Print("No lamp under the crosshair.");
            return;
        }

        act(board, index);
        context.Print($"Lamp {index} at {distance.ToString("0.#", CultureInfo.InvariantCulture)} m is now {Describe(board, index)}.");
    }

    /// <summary>
    /// How a switchboard's reading of a lamp comes out in words: its mode, whether an off lamp
    /// has a faulty tube, and whether the lamp is supplied.
    /// </summary>
    private static string Describe(LampSwitchboard board, int index)
    {
        return board.ModeOf(index) switch
        {
            LampMode.Off => board.IsFaulty(index) ? "off, with a faulty tube" : "off",
            LampMode.Broken => board.IsSupplied(index) ? "broken, and flickering" : "broken, and dark until dusk",
            _ => board.IsSupplied(index) ? "on" : "on, and dark until dusk",
        };
    }

    /// <summary>
    /// The lamp the crosshair is under, and how far away it sits, unless solid geometry stands
    /// in front of it.
    /// </summary>
    private bool TryAimedLamp(LampSwitchboard board, out int index, out double distance)
    {
        Camera3D eye = _host.Eye;
        Vector3f forwardF = eye.Orientation.Row3;
        Vector3d forward = new(forwardF.X, forwardF.Y, forwardF.Z);
        // The lamp pick works in metres, and only within LampReach, 60 m.
        if (!board.TryPick(eye.Position, forward, LampReach, out index, out distance))
        {
            return false;
        }

        // A ray that strikes solid geometry nearer than the picked lamp's glass means a wall
        // stands in the path. A level with no collision is screened by nothing.
        if (_host.Solids == null)
        {
            return true;
        }

        // The collision query is in world units at 4096 per metre, so both ends of the ray are
        // scaled. For example, a lamp 10 m away gives a ray of 40960 units.
        const double PenetrationMetresToUnits = 4096.0;
        Vector3d origin = eye.Position * PenetrationMetresToUnits;
        Vector3d endPoint = origin + forward * (distance * PenetrationMetresToUnits);
        // A wall counts as blocking only if the ray hits it nearer than the lamp's distance minus
        // the slack and the fixture's extent. For a lamp at 10 m with an extent of 0.3, a hit
        // under 9.2 m blocks the pick.
        if (_host.Solids.TryIdentify(origin, endPoint, out _, out WorldRayHit struck)
            && struck.Distance / PenetrationMetresToUnits < distance - (LampOcclusionSlack + _host.Gi.LightFixtures[index].Extent))
        {
            // A blocked pick clears both outputs, so callers cannot act on a lamp behind a wall.
            index = -1;
            distance = 0.0;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Advances the level's lamps by the time since the previous frame: the daylight rule, the
    /// switchboard, the lamps' sounds, and the card lighting's lamp levels when they change.
    /// </summary>
    public void Update(int milliseconds, bool audible)
    {
        LampSwitchboard? board = _host.Gi.LampSwitchboard;
        if (board == null)
        {
            // With no switchboard, the clock is still kept current, so the first frame after lamps
            // arrive does not see a huge elapsed time.
            _lampMilliseconds = milliseconds;
            return;
        }

        // The step is clamped to 0 to 0.25 s, so a stall or a clock going backwards cannot jump
        // the lamps. For example, a 900 ms gap advances only 0.25 s.
        float seconds = Math.Clamp((milliseconds - _lampMilliseconds) / 1000f, 0f, 0.25f);
        _lampMilliseconds = milliseconds;
        // The daylight rule runs before the switchboard update, so the switchboard steps with this
        // frame's supply.
        _lampDaylight.Update(board, seconds, _host.Gi.LightFixtures, _host.Gi.LampsMissionId, _host.Shelter, _host.EffectWalls, _host.SunPinned, _host.TimeOfDay.DayNight, _host.TimeOfDay.BoundSun ?? _host.TimeOfDay.Sun ?? TimeOfDayLighting.FallbackSun, _host.TimeOfDay.WeatherCloudCover());

        board.Update(seconds);
        _lampSounds.Play(board, seconds, audible, _host.Sounds, _host.Gi.LightFixtures);
        // The card lighting is relit and the device notified only when the switchboard revision
        // has really changed since the last frame.
        if (board.Revision != _host.Gi.LampBounceRevision)
        {
            _host.Gi.LampBounceRevision = board.Revision;
            _host.Gi.CardLighting?.SetLocalLightLevels(board);
            _device.NoteLampLevelsChanged();
        }
    }

    /// <summary>
    /// The lamps <see cref="SelectNearest"/> picked, nearest first; only as many entries as it
    /// returned are valid.
    /// </summary>
    public ReadOnlySpan<int> NearestOrder => _nearestOrder;

    /// <summary>
    /// Selects the up-to-160 lamps nearest to the player by hull distance into
    /// <see cref="NearestOrder"/>, insertion-sorted nearest-first, skipping lamps whose level is
    /// nil. Returns the count selected.
    /// </summary>
    public int SelectNearest(Vector3d eye, float range)
    {
        int count = 0;
        for (int index = 0; index < _host.Gi.LightFixtures.Count; index++)
        {
            LightFixture fixture = _host.Gi.LightFixtures[index];
            // Lamps whose level is zero or below are skipped, because they add no light. Without a
            // switchboard, every fixture takes part.
            if (_host.Gi.LampSwitchboard is { } board && board.LevelOf(index) <= 0)
            {
                continue;
            }

            double dx = fixture.Position.X - eye.X;
            double dy = fixture.Position.Y - eye.Y;
            double dz = fixture.Position.Z - eye.Z;
            // The rank is the distance to the lamp's hull, centre distance minus radius. An eye
            // inside the radius gives a negative rank, which sorts first.
            float rank = (float)Math.Sqrt((dx * dx) + (dy * dy) + (dz * dz)) - fixture.Radius;

            // A full budget meeting a lamp it would not improve on - the common far-corridor case.
            if (count == _nearestOrder.Length && rank >= _nearestRank[count - 1])
            {
                continue;
            }

            // When the list is full, insertion starts at the last slot and overwrites the farthest
            // entry as nearer ones shift down.
            int position = Math.Min(count, _nearestOrder.Length - 1);
            while (position > 0 && _nearestRank[position - 1] > rank)
            {
                _nearestRank[position] = _nearestRank[position - 1];
                _nearestOrder[position] = _nearestOrder[position - 1];
                position--;
            }

            _nearestRank[position] = rank;
            _nearestOrder[position] = index;
            if (count < _nearestOrder.Length)
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// The daylight rule over the level's lamps - which of the indoor ones the level's own
    /// photometer area switches off at dusk, read by the lamp counters.
    /// </summary>
    public LampDaylightControl Daylight => _lampDaylight;

    public void Dispose()
    {
    }

    /// <summary>
    /// The lamp the crosshair is under, described as the level's designer reads it: what it is,
    /// how the switchboard carries it, where its circuit is on the dusk ramp, and how bright and
    /// how far it is. <see langword="null"/> when no level is loaded, the level has no lamps, or
    /// the crosshair is under none.
    /// </summary>
    public string? DescribeAimed()
    {
        LampSwitchboard? board = _host.Gi.LampSwitchboard;
        if (board == null || board.Count <= 0 || !TryAimedLamp(board, out int index, out double distance))
        {
            return null;
        }

        LightFixture fixture = _host.Gi.LightFixtures[index];
        // Lamps the photocells do not follow are reported as kept on by day.
        string cell = _lampDaylight.Photocells is { } cells && cells.Follows(index)
            ? string.Create(CultureInfo.InvariantCulture, $"dusk circuit {cells.CircuitOf(index)} on below {cells.ThresholdsOf(index).On:0.000}")
            : "kept on by day";
        return string.Create(CultureInfo.InvariantCulture, $"lamp: #{index} {Describe(board, index)} at {board.LevelOf(index) * 100f:F0}%, {distance:F1}m, {fixture.Texture}, {board.CharacterOf(index)}, {cell}");
    }
}
