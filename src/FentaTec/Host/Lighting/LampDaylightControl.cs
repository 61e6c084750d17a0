using FentaTec.Game.World;
using FentaTec.Presentation.Rendering;
using FentaTec.Rendering;
using FentaTec.Core.Numerics;
namespace FentaTec.Host.Lighting;
/// <summary>
///     The street-lamp daylight-cutoff feature, owned by the host and run each frame: decides which lamps follow
///     daylight and drives their photocells from the sun's height.
/// </summary>
internal sealed class LampDaylightControl
{
    private const float LampCloudDarkening = 0.05f;

    private FentaTec.Game.World.LampPhotocells? _lampPhotocells;
    private ShelterHeightField? _lampShelter;
    private WorldRayCast? _lampWalls;

    private LampDaylight? _lampDaylightMode;
    private int _lampDaylightEpoch = -1;

    /// <summary>
    ///     The photocell table this control last updated, recreated whenever the switchboard changes.
    ///     <c>null</c> before the first frame.
    /// </summary>
    public LampPhotocells? Photocells => _lampPhotocells;

    private const double LampRoofRing = 1.5;
    private const double LampEnclosureReach = 20.0;
    private const int LampEnclosureLeaks = 3;
    private const int LampEnclosureAzimuths = 16;
    private const double LampEnclosureDrop = 0.5;

    private static bool LampDaylightAvailable
        => FrameCVars.OffscreenScene.Value && LightingCVars.Deferred.Value;

    /// <summary>
    ///     Per-frame update: (re)creates the photocell table when the switchboard changes, decides the current
    ///     <see cref="FentaTec.Rendering.LampDaylight"/> mode, and runs
    ///     <see cref="FentaTec.Game.World.LampPhotocells.Update"/>. With the feature unavailable or the sun
    ///     overridden, no lamp follows daylight.
    /// </summary>
    public void Update(LampSwitchboard board, float elapsed, IReadOnlyList<LightFixture> fixtures, int missionId,
        ShelterHeightField shelter, WorldRayCast walls, bool sunOverridden,
        DayNightCycle dayNight, DirectionalLightSettings sun, float cloudCover)
    {
        // A new switchboard means a new photocell table; the cached area and mode are cleared so
        // the follow flags are worked out again below.
        if (!ReferenceEquals(_lampPhotocells?.Board, board))
        {
            _lampPhotocells = new LampPhotocells(board, fixtures, missionId);
            _lampShelter = null;
            _lampWalls = null;
            _lampDaylightMode = null;
        }

        LampPhotocells photocells = _lampPhotocells;
        // While the feature is unavailable or the sun is overridden the mode is forced Off, so no
        // lamp follows daylight.
        LampDaylight desired = LampDaylightAvailable && !sunOverridden ? ExposureCVars.LampDaylight.Value : LampDaylight.Off;
        bool areaChanged = !ReferenceEquals(_lampShelter, shelter) || !ReferenceEquals(_lampWalls, walls);
        // Follow flags are only worked out again when the mode or the shelter or wall source
        // changes, because IsIndoors casts up to 17 rays per lamp.
        if (desired != _lampDaylightMode || areaChanged)
        {
            _lampDaylightMode = desired;
            _lampShelter = shelter;
            _lampWalls = walls;
            for (int i = 0; i < fixtures.Count; i++)
            {
                photocells.SetFollows(i, desired == LampDaylight.Everywhere
                                              || (desired == LampDaylight.Outdoors && !IsIndoors(fixtures[i], shelter, walls)));
            }

            // Only a change of area unsettles the photocells; a change of mode alone just updates
            // the follow flags.
            if (areaChanged)
            {
                photocells.Unsettle();
            }
        }

        // A new level epoch from the day/night cycle unsettles the cells so they respond to the
        // new light level.
        if (dayNight.LevelEpoch != _lampDaylightEpoch)
        {
            _lampDaylightEpoch = dayNight.LevelEpoch;
            photocells.Unsettle();
        }

        // Clouds lower the effective sun height: full cloud cover takes 0.05 off, so a sun sine of
        // 0.10 becomes 0.05.
        float sunSine = dayNight.SunSine(sun) - LampCloudDarkening * cloudCover;
        photocells.Update(elapsed, sunSine);
    }

    /// <summary>
    ///     A fixture is indoors iff (a) it is under a roof (<see cref="IsUnderRoof"/>), <b>and</b> (b) either the
    ///     vertical sightline from it is clear, or no more than a few of the horizontal sightlines around it leave
    ///     the walls within <see cref="LampEnclosureReach"/>.
    /// </summary>
    public static bool IsIndoors(in LightFixture fixture, ShelterHeightField shelter, WorldRayCast? walls)
    {
        if (!IsUnderRoof(fixture, shelter))
        {
            return false;
        }

        if (walls is null)
        {
            return true; // No geometry → the trace cannot be leak-counted; the height-field verdict stands.
        }

        // Tests start 0.5 units below the fixture position.
        Vector3d lamp = fixture.Position - new Vector3d(0.0, 0.0, LampEnclosureDrop);

        // A clear vertical sightline leaves the roof verdict standing.
        if (!SolidAlong(walls, lamp, lamp - new Vector3d(0.0, 0.0, 15.0)))
        {
            return true;
        }

        int sightlines = 0;
        for (int i = 0; i < LampEnclosureAzimuths; i++)
        {
            // Offset by half a step, the 16 azimuths fall at 11.25°, 33.75° and so on, never on
            // the axes.
            double azimuth = (i + 0.5) * (2.0 * Math.PI / LampEnclosureAzimuths);
            Vector3d direction = new(Math.Cos(azimuth), Math.Sin(azimuth), 0.0);
            // Counting stops early: the fourth open sightline (more than LampEnclosureLeaks)
            // decides the lamp is outdoors.
            if (!SolidAlong(walls, lamp, lamp + direction * LampEnclosureReach) && ++sightlines > LampEnclosureLeaks)
            {
                return false; // Too many open sightlines: the lamp is not enclosed.
            }
        }

        return true;
    }

    /// <summary>
    ///     True iff the straight line from <paramref name="from"/> to <paramref name="to"/> hits something solid
    ///     before reaching it. A sight-transparent material does not stop the line; the sweep continues past it,
    ///     for at most eight hits, after which the line counts as clear.
    /// </summary>
    private static bool SolidAlong(WorldRayCast walls, Vector3d from, Vector3d to)
    {
        // Endpoints are turned into scene units before the ray cast; all later positions stay in
        // those units.
        Vector3d start = WorldScene.ToUnits(from);
        Vector3d end = WorldScene.ToUnits(to);
        WorldRayHit hit = default;
        // At most eight sight-transparent hits are passed through; if the eighth hit is also
        // transparent the line counts as clear.
        for (int pass = 0; pass < 8; pass++)
        {
            if (!walls(start, end, out hit))
            {
                return false;
            }

            if (!GameMaterial.IsSightTransparent(hit.Material))
            {
                return true;
            }

            Vector3d delta = end - hit.Position;
            double remaining = delta.Length;
            // A hit at or right by the end point counts as reaching it, and this also keeps the
            // division below from going to zero.
            if (remaining <= 1e-6)
            {
                return false;
            }

            // The next pass starts 4 units past the hit along the line, so the same face is not
            // hit again.
            start = hit.Position + delta * (4f / remaining); // Past the pane's own near face.
        }

        return false;
    }

    /// <summary>
    ///     True iff the fixture sits under a roof: its own position and eight points on a ring of
    ///     <see cref="LampRoofRing"/> around it are probed (ShelterHeightField.IsSheltered), and at least six
    ///     of the nine must report a roof above.
    /// </summary>
    public static bool IsUnderRoof(in LightFixture fixture, ShelterHeightField shelter)
    {
        // An empty height field lets every lamp pass the roof test, so only the wall tests can
        // then decide.
        if (shelter.IsEmpty)
        {
            return true; // No shelter height field → the roof test cannot rule a lamp out.
        }

        Vector3d lamp = fixture.Position;
        int sheltered = 0;
        if (shelter.IsSheltered(lamp.X, lamp.Y, lamp.Z, 0.05, double.MaxValue))
        {
            sheltered++;
        }

        for (int i = 0; i < 8; i++)
        {
            double azimuth = i * (2.0 * Math.PI / 8);
            double x = lamp.X + LampRoofRing * Math.Cos(azimuth);
            double y = lamp.Y + LampRoofRing * Math.Sin(azimuth);
            if (shelter.IsSheltered(x, y, lamp.Z, 0.05, double.MaxValue))
            {
                sheltered++;
            }
        }

        // Six of nine samples are needed, so a lamp near a roof edge with up to three open samples
        // still counts as under the roof.
        return sheltered >= 6;
    }
}
