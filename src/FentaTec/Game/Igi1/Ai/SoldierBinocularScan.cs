using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Ai;
using FentaTec.Game.Igi1.Player;
using FentaTec.Game.Player;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi1.Ai;

/// <summary>
/// The binocular target analysis: a prepared camera frustum is tested against every seated soldier and every
/// joined level element, and each one in sight gets at most one marker.
/// </summary>
[System.Diagnostics.CodeAnalysis.SuppressMessage("Maintainability", "MA0048:File name must match type name",
    Justification = "single type with requested file name")]
internal sealed class SoldierBinocularScan
{
    /// <summary>
    /// Joined elements take marker ids from this base upward, so they stay apart from the runtime
    /// ids soldiers use, provided those stay below it.
    /// </summary>
    private const int JoinedSlotBase = 0x40000000;
    private readonly SoldierContext _context;
    public SoldierBinocularScan(SoldierContext context)
    {
        _context = context;
        Overlay = new();
        Detected = new();
        Visibility = new();
        JoinedDetected = new();
        JoinedVisibility = new();
        // MinValue marks the stored sight answers as belonging to no tick, so the first scan with
        // a real tick clears and restamps them.
        VisibilityTick = int.MinValue;
    }
    /// <summary>The reusable screen-marker state for binocular targets.</summary>
    public EnemyDetectorOverlay Overlay { get; }
    /// <summary>The soldiers a current binocular scan showed on screen, with the colour each was marked in.</summary>
    public Dictionary<SoldierView, BinocularMarkerColor> Detected { get; }
    /// <summary>The binocular's sight answer for each soldier it considered, keyed by the soldier.</summary>
    public Dictionary<SoldierView, bool> Visibility { get; }
    /// <summary>The joined (non-soldier) elements a current binocular scan detected, with their marker colour.</summary>
    public Dictionary<IAiDetectable, BinocularMarkerColor> JoinedDetected { get; }
    /// <summary>The sight answer this frame resolved for each joined element the scan considered.</summary>
    public Dictionary<IAiDetectable, bool> JoinedVisibility { get; }
    /// <summary>The level's joined elements, so the binocular scan can detect them alongside the soldiers; null until the service assembly wires them.</summary>
    public LevelJoiners? Joined { get; set; }
    /// <summary>The simulation tick the stored binocular sight answers belong to.</summary>
    public int VisibilityTick { get; set; }
    /// <summary>
    /// Detects, for the player's binocular, which tracked entities the prepared camera frustum currently shows and
    /// places a marker on each. It relocates and tints the markers the view still shows; the caller reads the returned
    /// renderable boxes as its current binocular answer.
    /// </summary>
    /// <remarks>
    /// It is skipped outright when no positive horizontal tangent is given. A soldier is shown when enough of his body is
    /// inside the tangent envelope and he stands within <paramref name="maxDetectionMetres"/>; his marker is drawn as
    /// occluded unless the sight ray to his eyes clears the blockers, and he is only recorded as detected when it does.
    /// A shown soldier is marked blue when he sits on the blue side, red otherwise. Each joined level element is tested the
    /// same way at its chest, with its head and feet as further sight targets, and is marked only when one of them is in sight.
    /// </remarks>
    public IReadOnlyList<EnemyOverlayBox> BinocularTargets(
        Camera3D camera,
        float horizontalTangent,
        int screenWidth,
        int screenHeight,
        int tick,
        float maxDetectionMetres,
        int simulationTick = int.MinValue)
    {
        // A zero or negative tangent gives no usable frustum and would divide by zero below, so
        // every marker is dropped and nothing is returned.
        if (horizontalTangent <= 0f)
        {
            Overlay.Clear();
            return [];
        }

        // Sight answers are cached per simulation tick. Several render frames in one tick reuse
        // them, and a new tick clears both caches first. MinValue means no caching at all.
        if (simulationTick != int.MinValue && VisibilityTick != simulationTick)
        {
            Visibility.Clear();
            JoinedVisibility.Clear();
            VisibilityTick = simulationTick;
        }

        Overlay.BeginScan();
        Detected.Clear();
        JoinedDetected.Clear();
        // Vertical tangent follows the aspect ratio; for example 0.5 at 1920 by 1080 gives
        // 0.28125. The width is clamped to at least 1 so a zero width cannot divide by zero.
        float verticalTangent = horizontalTangent * screenHeight / MathF.Max(1f, screenWidth);
        // Camera position is in metres and world units are 4096 to the metre, so the observer is
        // scaled up into world units for the sight trace.
        Vector3d observer = new(camera.Position.X * 4096d, camera.Position.Y * 4096d, camera.Position.Z * 4096d);
        foreach ((SoldierView soldier, Igi1HumanAi brain) in _context.Brains)
        {
            if (soldier.IsDead || !ConditionalContainerGate.IsTaskActive(soldier.Soldier))
            {
                continue;
            }

            float markerScale = soldier.DetectorMarkerScaleMetres;
            // A soldier with no positive marker size is never marked.
            if (markerScale <= 0f)
            {
                continue;
            }

            Vector3d origin = SoldierContext.OccupantOrigin(soldier);
            // The occupant origin is converted from world units to metres relative to the camera
            // before it is rotated into view space.
            Vector3d targetMetres = new(
                origin.X / 4096d - camera.Position.X,
                origin.Y / 4096d - camera.Position.Y,
                origin.Z / 4096d - camera.Position.Z);
            Matrix3f cameraBasis = camera.Orientation;
            // The transposed orientation takes the world offset into camera space, with Z as depth
            // along the view.
            Vector3d viewSpace = cameraBasis.Transposed().Transform(targetMetres);
            // Targets behind the camera or past the detection range are skipped. This also keeps Z
            // positive for the divisions below.
            if (viewSpace.Z <= 0d || viewSpace.Z > maxDetectionMetres)
            {
                continue;
            }

            // Projects with the tangents, so a point on the frustum edge lands on the screen edge.
            // Y is flipped because screen rows grow downward.
            float screenX = screenWidth * 0.5f + (float)(viewSpace.X / (viewSpace.Z * horizontalTangent) * screenWidth * 0.5);
            float screenY = screenHeight * 0.5f - (float)(viewSpace.Y / (viewSpace.Z * verticalTangent) * screenHeight * 0.5);
            if (OutsideView(viewSpace, markerScale, horizontalTangent, verticalTangent))
            {
                continue;
            }

            bool hasSight = true;
            // The trace runs when there is no per-tick cache or this soldier has no cached answer.
            // Without a sight trace every shown soldier counts as seen.
            if (_context.SightTrace is not null && (simulationTick == int.MinValue || !Visibility.TryGetValue(soldier, out hasSight)))
            {
                int seen = soldier.Soldier.Id;
                // Blockers whose owner the gun-aside test accepts for this soldier do not stop the
                // ray to his eyes.
                hasSight = SoldierSightQueries.HasLineOfSight(
                    _context.SightTrace,
                    observer,
                    brain.EyePosition(),
                    double.Epsilon,
                    null,
                    (GameTask owner) => _context.GunStandsAside(owner, -1, seen));
                if (simulationTick != int.MinValue)
                {
                    Visibility[soldier] = hasSight;
                }
            }
            float depth = (float)viewSpace.Z;
            // Marker size in pixels shrinks with depth. Depth is clamped to a millimetre so
            // nothing can blow up near the camera.
            float renderedWidth = (float)(markerScale * screenWidth / (Math.Max(0.001, viewSpace.Z) * horizontalTangent));
            float renderedHeight = (float)(markerScale * screenHeight / (Math.Max(0.001, viewSpace.Z) * verticalTangent));
            // Occluded soldiers are still placed, drawn as occluded, but only sighted ones go into
            // Detected.
            Overlay.Upsert(brain.RuntimeId, depth, 1, screenX, screenY, !hasSight ? 1 : 0, soldier.Soldier.Team != _context.PlayerTeam ? 1 : 0, 0, tick, renderedWidth, renderedHeight);
            if (hasSight)
            {
                Detected[soldier] = soldier.Soldier.Team == _context.PlayerTeam ? BinocularMarkerColor.Team : BinocularMarkerColor.Hostile;
            }
        }

        if (Joined is not null)
        {
            int index = 0;
            foreach (IAiDetectable joined in Joined.Seen)
            {
                // The index grows for every element, skipped ones included, so each element keeps
                // the same id from scan to scan while the list order holds.
                int objectId = JoinedSlotBase + index++;
                AiDetectionInfo info = joined.DetectionInfo();
                if (!info.IsAlive || !info.IsActive || joined.IsGone)
                {
                    continue;
                }

                Vector3d worldFeet = info.Feet;
                // Half the feet-to-head height places the chest. Elements with no upward extent
                // are skipped.
                double bodyHalfHeight = Math.Max(0d, info.Head.Z - info.Feet.Z) * 0.5;
                if (bodyHalfHeight <= 0d)
                {
                    continue;
                }

                Vector3d chestPoint = new(worldFeet.X, worldFeet.Y, worldFeet.Z + bodyHalfHeight);
                Vector3d chestMetres = new(
                    chestPoint.X / 4096d - camera.Position.X,
                    chestPoint.Y / 4096d - camera.Position.Y,
                    chestPoint.Z / 4096d - camera.Position.Z);
                Matrix3f cameraBasis = camera.Orientation;
                Vector3d viewSpace = cameraBasis.Transposed().Transform(chestMetres);
                if (viewSpace.Z <= 0d || viewSpace.Z > maxDetectionMetres)
                {
                    continue;
                }

                float screenX = screenWidth * 0.5f + (float)(viewSpace.X / (viewSpace.Z * horizontalTangent) * screenWidth * 0.5);
                float screenY = screenHeight * 0.5f - (float)(viewSpace.Y / (viewSpace.Z * verticalTangent) * screenHeight * 0.5);

                // Joined elements are culled by screen position with an 8 pixel slack instead of
                // the sphere test soldiers use.
                const float edgeSlack = 8f;
                if (screenX < -edgeSlack || screenX > screenWidth + edgeSlack || screenY < -edgeSlack || screenY > screenHeight + edgeSlack)
                {
                    continue;
                }

                if (_context.Sight is not null)
                {
                    if (simulationTick == int.MinValue || !JoinedVisibility.TryGetValue(joined, out bool hasSight))
                    {
                        // Chest, head and feet are tried in turn, and the first clear ray ends the
                        // check.
                        hasSight = SoldierSightQueries.HasLineOfSight(_context.Sight, observer, chestPoint)
                            || SoldierSightQueries.HasLineOfSight(_context.Sight, observer, info.Head)
                            || SoldierSightQueries.HasLineOfSight(_context.Sight, observer, worldFeet);
                        if (simulationTick != int.MinValue)
                        {
                            JoinedVisibility[joined] = hasSight;
                        }
                    }

                    if (!hasSight)
                    {
                        continue;
                    }
                }

                // The marker is sized from the body half-height converted to metres.
                double markerMetres = bodyHalfHeight / 4096d;
                float rw = (float)(markerMetres * screenWidth / (Math.Max(0.001, viewSpace.Z) * horizontalTangent));
                float rh = (float)(markerMetres * screenHeight / (Math.Max(0.001, viewSpace.Z) * verticalTangent));
                Overlay.Upsert(objectId, (float)viewSpace.Z, 1, screenX, screenY, 0, info.Team != _context.PlayerTeam ? 1 : 0, 0, tick, rw, rh);
                JoinedDetected[joined] = info.Team == _context.PlayerTeam ? BinocularMarkerColor.Team : BinocularMarkerColor.Hostile;
            }
        }

        // Markers not updated this scan are expired before the boxes are read, so targets that
        // have left the view disappear.
        Overlay.ExpireInactive(tick);
        return Overlay.OverlayBoxes(tick);
    }
    /// <summary>
    /// A soldier counts as in view while any part of a sphere of the marker radius around him lies inside the
    /// tangent form of the frustum; he is rejected only when that sphere is wholly outside it.
    /// </summary>
    private static bool OutsideView(Vector3d point, double radius, double tanX, double tanY) =>
        Outside(point.X, point.Z, radius, tanX) || Outside(point.Y, point.Z, radius, tanY);
    /// <summary>
    /// Signed distance from the point to a frustum side plane, normalised by that plane's slope;
    /// for example a tangent of 1 divides by the square root of 2. The point counts as outside only
    /// when it is more than one radius beyond the plane.
    /// </summary>
    private static bool Outside(double across, double depth, double radius, double tangent) =>
        (depth * tangent - Math.Abs(across)) / Math.Sqrt(1d + tangent * tangent) < -radius;
}
