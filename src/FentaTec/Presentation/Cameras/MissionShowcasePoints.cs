using System.Collections.Generic;
using System.Linq;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Formats.World;
using FentaTec.Game.Player;
using FentaTec.Game.World;

namespace FentaTec.Presentation.Cameras;

/// <summary>
/// Picks the shots the game-select cycle aims at from a level that has
/// nothing to say on its own: a triangle of three buildings and something
/// standing inside it.
/// </summary>
public static class MissionShowcasePoints
{
    private const string LogCategory = "Preview";

    /// <summary>
    /// The task-name prefix of the structures a level declares itself.
    /// </summary>
    private const string BuildingTaskPrefix = "Building_";

    /// <summary>
    /// How many declared structures a level needs before they are used
    /// instead of judging the geometry.
    /// </summary>
    private const int FewestDeclaredBuildings = 3;

    /// <summary>
    /// The smallest horizontal radius, in metres, a model needs to count as a
    /// structure.
    /// </summary>
    private const double MinimumStructureRadius = 6.0;

    /// <summary>
    /// The largest horizontal radius, in metres, a model may have and still
    /// count as a structure.
    /// </summary>
    private const double MaximumStructureRadius = 45.0;

    /// <summary>
    /// The fewest triangles a model needs to count as a structure.
    /// </summary>
    private const int MinimumTriangles = 120;

    /// <summary>
    /// The distance, in metres, within which placements count as standing
    /// around a structure.
    /// </summary>
    private const double NeighbourhoodMetres = 60.0;

    /// <summary>
    /// A structure has to have this much standing near it before it is
    /// preferred as the middle of a shot.
    /// </summary>
    private const int MinimumNeighbours = 5;

    /// <summary>
    /// The candidates are reduced by an even grid of this many cells across
    /// their ground before the triangle is looked for among them, one from
    /// each occupied cell.
    /// </summary>
    private const int ShortlistCellsAcross = 8;

    /// <summary>
    /// The factor a triangle's score is multiplied by when two of its corners
    /// share a family.
    /// </summary>
    private const double FamilyRepeatPenalty = 0.4;

    /// <summary>
    /// The shortest triangle side, in metres, below which the level is noted
    /// as compact.
    /// </summary>
    private const double CompactTriangleSide = 110.0;

    /// <summary>
    /// The smallest circle, in metres, that has to fit inside the triangle for
    /// anything to be shot from its middle; the share of each edge a point
    /// inside has to keep clear of; and the smallest spacing between shots, as
    /// a fraction of the shortest side with a floor in metres.
    /// </summary>
    private const double InteriorInradiusMetres = 55.0;
    private const double InteriorMargin = 0.14;
    private const double InteriorGapFraction = 0.28;
    private const double InteriorMinimumGap = 70.0;

    /// <summary>
    /// The most shots taken from inside the triangle once its corners are found.
    /// </summary>
    private const int MaximumInteriorPoints = 2;

    /// <summary>
    /// The half-width of the band of heights a level is built on, as a
    /// multiple of the interquartile spread of the heights of everything
    /// placed, either side of the median.
    /// </summary>
    private const double HeightBandSpreads = 3.0;

    /// <summary>
    /// The narrowest the half-width of the band is allowed to come out, in
    /// metres — so a flat level has one at all.
    /// </summary>
    private const double NarrowestHeightBandMetres = 80.0;

    /// <summary>
    /// World units per metre.
    /// </summary>
    private const double UnitsPerMetre = 4096.0;

    /// <summary>
    /// Chooses the shots. A level with three or more structures to choose from
    /// gets a triangle of them and up to two standing inside it; a level with
    /// fewer gets those it has; a level with none gets its player spawn.
    /// </summary>
    /// <param name="levelRoot">
    /// The level's own root task, searched for the <see cref="PlayerSpawn"/>
    /// when nothing in the level reads as a building.
    /// </param>
    public static IReadOnlyList<ShowcasePoint> Extract(
        WorldScene scene,
        GameTask levelRoot,
        int count,
        MenuCameraSpec fallback,
        IFentaTecLogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(scene);
        // With no placements, the height band and ranking have nothing to work on.
        if (count <= 0 || scene.Placements.Count == 0)
        {
            return [];
        }

        var structures = FindBuildings(scene, logger);
        if (structures.Count == 0)
        {
            logger?.Information(LogCategory, "Nothing in this level reads as a building; showing the spawn instead.");
            return SpawnOnly(levelRoot, fallback);
        }

        var chosen = new List<Structure>(count);
        if (structures.Count < 3)
        {
            // The structures are already best score first, so one or two of them are shown as they
            // rank.
            chosen.AddRange(structures.Take(count));
            logger?.Information(LogCategory, $"Only {structures.Count} building(s) to show; no triangle to draw between them.");
        }
        else
        {
            var triangle = PickTriangle(structures, logger);
            chosen.AddRange(triangle);
            // The three corners are always taken even when fewer shots were asked for, so count
            // below three can still yield three.
            var wanted = Math.Min(count - chosen.Count, MaximumInteriorPoints);
            if (wanted > 0)
            {
                chosen.AddRange(PickInside(triangle, structures, wanted, logger));
            }
        }

        var views = new List<ShowcasePoint>(chosen.Count);
        foreach (var structure in chosen)
        {
            views.Add(structure.ToPoint(fallback));
            logger?.Information(LogCategory, $"  {structure.Task} ({structure.Model}), {structure.Radius * 2.0:0} m across, {structure.Neighbours} object(s) around it.");
        }

        TightenOverlappingShots(views);
        logger?.Information(LogCategory, $"{views.Count} showcase point(s) from {scene.Placements.Count} placement(s).");
        return views;
    }

    /// <summary>
    /// The shot a level gets when nothing reads as a building: a close orbit
    /// over the player spawn.
    /// </summary>
    private static IReadOnlyList<ShowcasePoint> SpawnOnly(GameTask? levelRoot, MenuCameraSpec fallback)
    {
        PlayerSpawnPoint spawn = default;
        if (levelRoot is null || !PlayerSpawn.TryFind(levelRoot, out spawn))
        {
            return [];
        }

        // Four metres above the spawn origin.
        var subject = new Vector3d(
            spawn.Position.X / UnitsPerMetre,
            spawn.Position.Y / UnitsPerMetre,
            (spawn.Position.Z / UnitsPerMetre) + 4.0);
        // MenuCameraSpec is changed only in this copy; the orbit's other settings are kept from
        // the fallback.
        var cruise = fallback;
        cruise.Radius = 30.0;
        cruise.Height = 13.0;
        cruise.StartAngleRadians = 0.0;
        return [new ShowcasePoint(subject, cruise)];
    }

    /// <summary>
    /// The band of heights a level is built on, read off the level itself.
    /// </summary>
    private static (double Lowest, double Highest) HeightBand(WorldScene scene)
    {
        var heights = scene.Placements.Select(p => p.Position.Z).Order().ToArray();
        if (heights.Length == 0)
        {
            // Unreachable behind Extract's own placement-count guard; a band
            // that keeps everything if that is ever wrong.
            return (double.MinValue, double.MaxValue);
        }

        // The median and quartiles are picked by index from the sorted heights, without
        // interpolation. Eight heights take the median from index 4 and the quartiles from indices
        // 2 and 6.
        var median = heights[heights.Length / 2];
        var spread = heights[Math.Min(heights.Length - 1, heights.Length * 3 / 4)]
            - heights[heights.Length / 4];
        // The floor keeps a band of at least 80 either side of the median when the quartiles
        // coincide. With a spread of 10 the half-width is 80, not 30.
        var half = Math.Max(spread * HeightBandSpreads, NarrowestHeightBandMetres);
        return (median - half, median + half);
    }

    /// <summary>
    /// The structures a picture of this level can be made from, best score
    /// first.
    /// </summary>
    private static List<Structure> FindBuildings(WorldScene scene, IFentaTecLogger? logger)
    {
        var (lowest, highest) = HeightBand(scene);
        var outside = 0;
        var radii = new Dictionary<string, double>(StringComparer.Ordinal);
        var declared = new List<Structure>();
        var candidates = new List<Structure>();

        foreach (var each in scene.Placements)
        {
            if (each.Model.IsEmpty || each.Model.TriangleCount < MinimumTriangles)
            {
                continue;
            }

            // Radii are cached by instance name, so every placement sharing a name is taken to
            // share one model's footprint.
            if (!radii.TryGetValue(each.Instance.Name, out var radius))
            {
                radius = ModelRadiusMetres(each.Model);
                radii[each.Instance.Name] = radius;
            }

            // The radius is checked before the height band, so oversized or tiny models never
            // count towards the number skipped as outside.
            if (radius is < MinimumStructureRadius or > MaximumStructureRadius)
            {
                continue;
            }

            if (each.Position.Z < lowest || each.Position.Z > highest)
            {
                outside++;
                continue;
            }

            var structure = new Structure(
                each.Position,
                radius,
                each.Model.TriangleCount,
                Neighbours: 0,
                each.Instance.Name,
                each.TaskName);
            candidates.Add(structure);

            if (structure.IsDeclaredBuilding)
            {
                declared.Add(structure);
            }
        }

        if (outside > 0)
        {
            logger?.Information(LogCategory, $"{outside} candidate(s) sat outside the level's own heights ({lowest:0} to {highest:0} m) and were skipped.");
        }

        // Declared names are taken only when there are enough to work with.
        var fromDeclared = declared.Count >= FewestDeclaredBuildings ? declared : candidates;
        if (declared.Count < FewestDeclaredBuildings && candidates.Count > 0)
        {
            logger?.Information(LogCategory, "This level declares no buildings by name; falling back to judging the geometry.");
        }

        // Neighbour counts include every placement, the structure itself among them and those too
        // small to be candidates, so every candidate counts at least one.
        for (var index = 0; index < fromDeclared.Count; index++)
        {
            var standing = 0;
            foreach (var other in scene.Placements)
            {
                if (FlatDistanceSquared(other.Position, fromDeclared[index].Position) <= NeighbourhoodMetres * NeighbourhoodMetres)
                {
                    standing++;
                }
            }

            // Structure is a struct, so the list slot is overwritten with a copy; a change made
            // through a local copy would be lost.
            fromDeclared[index] = fromDeclared[index] with { Neighbours = standing };
        }

        var among = fromDeclared.FindAll(static s => s.Neighbours >= MinimumNeighbours);
        // The neighbourhood filter is dropped rather than leaving fewer than three, so that a
        // triangle can still be drawn.
        var ranked = among.Count >= 3 ? among : fromDeclared;
        ranked.Sort((a, b) =>
        {
            // Position keeps the order deterministic when scores tie —
            // Dictionary iteration order is not, and Sort is not stable.
            var byScore = b.Score.CompareTo(a.Score);
            if (byScore != 0)
            {
                return byScore;
            }

            return a.Position.X == b.Position.X
                ? a.Position.Y.CompareTo(b.Position.Y)
                : a.Position.X.CompareTo(b.Position.X);
        });

        logger?.Information(LogCategory, $"{ranked.Count} building(s) to choose from ({declared.Count} declared by the level), spread over {Extent(ranked):0} m.");
        return ranked;
    }

    /// <summary>
    /// The three corners that best balance spread, shape and score among the
    /// level's structures.
    /// </summary>
    private static Structure[] PickTriangle(List<Structure> candidates, IFentaTecLogger? logger)
    {
        var ranked = Shortlist(candidates);
        var best = candidates[0].Score;
        var bestScore = double.NegativeInfinity;
        // If every triangle is skipped for a zero perimeter, the first three of the shortlist are
        // kept. The shortlist always holds at least three here, since PickTriangle is only reached
        // with three or more candidates and all of them pass through when there are 64 or fewer.
        var best3 = (0, 1, 2);
        for (var i = 0; i < ranked.Count - 2; i++)
        {
            for (var j = i + 1; j < ranked.Count - 1; j++)
            {
                var ab = FlatDistance(ranked[i].Position, ranked[j].Position);
                for (var k = j + 1; k < ranked.Count; k++)
                {
                    var bc = FlatDistance(ranked[j].Position, ranked[k].Position);
                    var ca = FlatDistance(ranked[k].Position, ranked[i].Position);
                    var shortest = Math.Min(ab, Math.Min(bc, ca));
                    var perimeter = ab + bc + ca;
                    if (perimeter <= 0.0)
                    {
                        continue;
                    }

                    // The area ratio is scaled so an equilateral triangle
                    // scores one, and the corners' scores are raised to a
                    // third so one dominant structure cannot stand in every
                    // triangle.
                    var area = TriangleArea(ranked[i].Position, ranked[j].Position, ranked[k].Position);
                    // Scaled so an equilateral triangle scores one and a degenerate one zero: the
                    // ratio of area to squared perimeter is largest for the equilateral, where it
                    // is one over twelve times the square root of three. For sides of 100 m that
                    // is about 4330 over 90000, times about 20.8, which gives one.
                    var triangleness = 12.0 * Math.Sqrt(3.0) * area / (perimeter * perimeter);
                    // Each corner's score is divided by the best candidate's, so the product lies
                    // between zero and one. Shortlist keeps the first of each cell rather than the
                    // best, so the shortlist may lack this best candidate.
                    var headline = ranked[i].Score / best * (ranked[j].Score / best) * (ranked[k].Score / best);
                    var repeatsFamily =
                        ranked[i].Family == ranked[j].Family
                        || ranked[j].Family == ranked[k].Family
                        || ranked[k].Family == ranked[i].Family;
                    // The square root of the shortest side times the mean side rewards spread
                    // without letting one long side carry a thin triangle. Each shape or score
                    // term keeps a floor of 0.35 or 0.45, so neither term alone can zero a
                    // well-spread triangle.
                    var score = Math.Sqrt(shortest * (perimeter / 3.0))
                        * (0.35 + (0.65 * triangleness))
                        * (0.45 + (0.55 * Math.Cbrt(headline)))
                        * (repeatsFamily ? FamilyRepeatPenalty : 1.0);
                    if (score > bestScore)
                    {
                        bestScore = score;
                        best3 = (i, j, k);
                    }
                }
            }
        }

        var chosen = new[] { ranked[best3.Item1], ranked[best3.Item2], ranked[best3.Item3] };
        var side0 = FlatDistance(chosen[0].Position, chosen[1].Position);
        var side1 = FlatDistance(chosen[1].Position, chosen[2].Position);
        var side2 = FlatDistance(chosen[2].Position, chosen[0].Position);
        logger?.Information(LogCategory, $"Triangle of {ranked.Count} corner(s): sides {side0:0} / {side1:0} / {side2:0} m.");

        if (Math.Min(side0, Math.Min(side1, side2)) < CompactTriangleSide)
        {
            logger?.Information(LogCategory, "This level is barely wider than one compound; its three shots are as far apart as it gets.");
        }

        return chosen;
    }

    /// <summary>
    /// The structures worth looking for a triangle among, best score first:
    /// all of them when there are few, otherwise the first of each cell of an
    /// even grid over their ground.
    /// </summary>
    private static List<Structure> Shortlist(List<Structure> candidates)
    {
        // With 64 or fewer candidates every triple is tried, about 41,664 at most; above that the
        // grid bounds the shortlist to 81 heads.
        const int earliest = 64;
        if (candidates.Count <= earliest)
        {
            return candidates;
        }

        var smallestX = double.MaxValue;
        var smallestY = double.MaxValue;
        var largestX = double.MinValue;
        var largestY = double.MinValue;
        foreach (var each in candidates)
        {
            smallestX = Math.Min(smallestX, each.Position.X);
            smallestY = Math.Min(smallestY, each.Position.Y);
            largestX = Math.Max(largestX, each.Position.X);
            largestY = Math.Max(largestY, each.Position.Y);
        }

        // The larger of the two spans sets a square cell, with a floor of one unit so that a
        // cluster of candidates at one point does not divide by zero. A span of 800 gives cells of
        // 100.
        var cell = Math.Max(1.0, Math.Max(largestX - smallestX, largestY - smallestY) / ShortlistCellsAcross);
        var heads = new Dictionary<(int, int), Structure>();
        foreach (var each in candidates)
        {
            // Cells run from zero to eight: the structures with the largest coordinate land one
            // past the last cell. Candidates arrive best score first, so the first one stored in a
            // cell is its best.
            var key = ((int)((each.Position.X - smallestX) / cell), (int)((each.Position.Y - smallestY) / cell));
            if (!heads.ContainsKey(key))
            {
                heads[key] = each;
            }
        }

        var shortlist = new List<Structure>(heads.Values);
        shortlist.Sort((a, b) =>
        {
            var byScore = b.Score.CompareTo(a.Score);
            if (byScore != 0)
            {
                return byScore;
            }

            return a.Position.X == b.Position.X
                ? a.Position.Y.CompareTo(b.Position.Y)
                : a.Position.X.CompareTo(b.Position.X);
        });
        return shortlist;
    }

    /// <summary>
    /// What to look at from the middle of the triangle, in order.
    /// </summary>
    private static List<Structure> PickInside(
        Structure[] triangle,
        List<Structure> candidates,
        int wanted,
        IFentaTecLogger? logger)
    {
        var inside = new List<Structure>(wanted);
        var pa = triangle[0].Position;
        var pb = triangle[1].Position;
        var pc = triangle[2].Position;
        var side0 = FlatDistance(pa, pb);
        var side1 = FlatDistance(pb, pc);
        var side2 = FlatDistance(pc, pa);
        var perimeter = side0 + side1 + side2;
        if (perimeter <= 0.0)
        {
            return inside;
        }

        // Twice the area over the perimeter, rather than the area alone: a
        // long thin triangle can have plenty of area and nowhere to stand.
        var inradius = 2.0 * TriangleArea(pa, pb, pc) / perimeter;
        if (inradius < InteriorInradiusMetres)
        {
            logger?.Information(LogCategory, $"The triangle's middle is only {inradius:0} m across; nothing to show inside it.");
            return inside;
        }

        // A triangle whose shortest side is 400 m gives a gap of 112; below 250 m the 70 floor
        // applies.
        var gap = Math.Max(
            InteriorMinimumGap,
            Math.Min(side0, Math.Min(side1, side2)) * InteriorGapFraction);

        // The corners' own kind is left out before anything is judged.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            triangle[0].Family,
            triangle[1].Family,
            triangle[2].Family,
        };

        var contained = 0;
        var kindshare = 0;
        var crowded = 0;
        foreach (var each in candidates)
        {
            if (!IsWellInside(each.Position, pa, pb, pc))
            {
                continue;
            }

            contained++;
            if (used.Contains(each.Family))
            {
                kindshare++;
                continue;
            }

            if (IsCrowded(each.Position, triangle, inside, gap))
            {
                crowded++;
                continue;
            }

            // Counting goes on after the list is full, so the logged totals describe every
            // candidate inside the triangle.
            if (inside.Count >= wanted)
            {
                continue;
            }

            inside.Add(each);
            used.Add(each.Family);
        }

        logger?.Information(LogCategory, $"{inside.Count} shot(s) inside a triangle {inradius:0} m across at its widest, of {contained} building(s) standing in it ({kindshare} a corner's kind, {crowded} too close).");
        return inside;
    }

    /// <summary>
    /// Whether a point lies inside the triangle and keeps at least
    /// <see cref="InteriorMargin"/> of it clear of every edge.
    /// </summary>
    private static bool IsWellInside(Vector3d point, Vector3d a, Vector3d b, Vector3d c)
    {
        // Twice the signed area of the triangle; near zero it is collinear and no barycentric
        // weights exist.
        var denominator = ((b.Y - c.Y) * (a.X - c.X)) + ((c.X - b.X) * (a.Y - c.Y));
        if (Math.Abs(denominator) < 1e-6)
        {
            return false;
        }

        var wa = ((b.Y - c.Y) * (point.X - c.X) + (c.X - b.X) * (point.Y - c.Y)) / denominator;
        var wb = ((c.Y - a.Y) * (point.X - c.X) + (a.X - c.X) * (point.Y - c.Y)) / denominator;
        var wc = 1.0 - wa - wb;
        // Each weight is the share of the way from the opposite edge, so 0.14 keeps a point at
        // least 14% of each height clear of that edge.
        return wa >= InteriorMargin && wb >= InteriorMargin && wc >= InteriorMargin;
    }

    private static bool IsCrowded(Vector3d position, IReadOnlyList<Structure> triangle, IReadOnlyList<Structure> inside, double gap)
    {
        var gapsquared = gap * gap;
        foreach (var each in triangle)
        {
            if (FlatDistanceSquared(position, each.Position) < gapsquared)
            {
                return true;
            }
        }

        foreach (var each in inside)
        {
            if (FlatDistanceSquared(position, each.Position) < gapsquared)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Pulls in any two of a level's shots that turned up side by side.
    /// </summary>
    private static void TightenOverlappingShots(List<ShowcasePoint> points)
    {
        for (var i = 0; i < points.Count; i++)
        {
            var nearest = double.MaxValue;
            for (var j = 0; j < points.Count; j++)
            {
                if (i != j)
                {
                    nearest = Math.Min(nearest, FlatDistanceSquared(points[i].Centre, points[j].Centre));
                }
            }

            // A lone shot, or one sharing its centre with another, is left as it is.
            if (nearest == double.MaxValue || nearest <= 0.0)
            {
                continue;
            }

            // Each orbit is held to 45% of the distance to its nearest neighbour, so two orbits
            // leave a gap between them.
            var share = Math.Sqrt(nearest) * 0.45;
            var orbit = points[i].Orbit;
            if (orbit.Radius <= share)
            {
                continue;
            }

            // Shrinking stops at 35% of the orbit and at floors of 20 radius and 8 height. Orbits
            // of 60 with a neighbour 50 away shrink to 22.5.
            var factor = Math.Max(0.35, share / orbit.Radius);
            // ShowcasePoint is written back whole, because the list's indexer returns a copy.
            var point = points[i];
            var pulled = orbit;
            pulled.Radius = Math.Max(Structure.ClosestOrbitMetres, orbit.Radius * factor);
            pulled.Height = Math.Max(Structure.LowestOrbitMetres, orbit.Height * factor);
            point.Orbit = pulled;
            points[i] = point;
        }
    }

    /// <summary>
    /// The radius of a model in metres: half the diagonal of its horizontal
    /// footprint, its own origin not being its middle.
    /// </summary>
    private static double ModelRadiusMetres(MefModel model)
    {
        var minX = float.MaxValue;
        var minY = float.MaxValue;
        var maxX = float.MinValue;
        var maxY = float.MinValue;
        foreach (var vertex in model.Vertices)
        {
            minX = MathF.Min(minX, vertex.Position.X);
            minY = MathF.Min(minY, vertex.Position.Y);
            maxX = MathF.Max(maxX, vertex.Position.X);
            maxY = MathF.Max(maxY, vertex.Position.Y);
        }

        // A model with no vertices leaves the minimum above the maximum and gets a radius of zero,
        // which the size test then rejects.
        if (minX > maxX)
        {
            return 0.0;
        }

        var halfX = (maxX - minX) * 0.5 / UnitsPerMetre;
        var halfY = (maxY - minY) * 0.5 / UnitsPerMetre;
        return Math.Sqrt((halfX * halfX) + (halfY * halfY));
    }

    private static double Extent(IReadOnlyList<Structure> candidates)
    {
        var xMin = double.MaxValue;
        var yMin = double.MaxValue;
        var xMax = double.MinValue;
        var yMax = double.MinValue;
        foreach (var each in candidates)
        {
            xMin = Math.Min(xMin, each.Position.X);
            yMin = Math.Min(yMin, each.Position.Y);
            xMax = Math.Max(xMax, each.Position.X);
            yMax = Math.Max(yMax, each.Position.Y);
        }

        return candidates.Count == 0 ? 0.0 : Math.Max(xMax - xMin, yMax - yMin);
    }

    private static double TriangleArea(Vector3d a, Vector3d b, Vector3d c) =>
        Math.Abs(((b.X - a.X) * (c.Y - a.Y)) - ((c.X - a.X) * (b.Y - a.Y))) / 2.0;

    private static double FlatDistance(Vector3d a, Vector3d b) => Math.Sqrt(FlatDistanceSquared(a, b));

    private static double FlatDistanceSquared(Vector3d a, Vector3d b)
    {
        var dx = a.X - b.X;
        var dy = a.Y - b.Y;
        return (dx * dx) + (dy * dy);
    }

    /// <summary>
    /// One candidate: where it stands and what it is, worked out once.
    /// </summary>
    private readonly record struct Structure(
        Vector3d Position,
        double Radius,
        int Triangles,
        int Neighbours,
        string Model,
        string Task)
    {
        /// <summary>
        /// The closest an orbit is put to a structure, in metres: close enough
        /// that the building fills the frame.
        /// </summary>
        public const double ClosestOrbitMetres = 20.0;

        /// <summary>
        /// And no lower than this over its own ground, so the camera does not
        /// come out looking straight up at it.
        /// </summary>
        public const double LowestOrbitMetres = 8.0;

        /// <summary>
        /// Whether the level declares this structure by its task name.
        /// </summary>
        public bool IsDeclaredBuilding => Task.StartsWith(BuildingTaskPrefix, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The asset's own kind, the word before its first underscore.
        /// </summary>
        public string Family
        {
            get
            {
                var cut = Model.IndexOf('_', StringComparison.Ordinal);
                // A name that starts with an underscore or has none is its own family.
                return cut <= 0 ? Model : Model[..cut];
            }
        }

        /// <summary>
        /// How good a place to point at is: its triangles, weighted by what
        /// stands around it and by its size.
        /// </summary>
        public double Score => Triangles * (1.0 + Math.Sqrt(Neighbours)) * (1.0 + (Radius / ClosestOrbitMetres));

        public ShowcasePoint ToPoint(MenuCameraSpec fallback)
        {
            // The stand-off grows with size, but stays between 20 and the 70 m interior gap. A 10
            // m radius gives 22.
            var standOff = Math.Clamp((Radius * 1.3) + 9.0, ClosestOrbitMetres, InteriorMinimumGap);
            // A 10 m radius gives a height of 9.5; the height stays between 8 and 20.
            var height = Math.Clamp((Radius * 0.35) + 6.0, LowestOrbitMetres, ClosestOrbitMetres);
            var subject = new Vector3d(
                Position.X,
                Position.Y,
                Position.Z + Math.Clamp(Radius * FamilyRepeatPenalty, 3.0, 16.0));
            var orbit = fallback;
            orbit.Radius = standOff;
            orbit.Height = height;
            return new ShowcasePoint(subject, orbit);
        }
    }
}
