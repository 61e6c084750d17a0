using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.World;

namespace FentaTec.Game.Multiplayer.Modes;

/// <summary>
/// Prepares a level's switch-worked doors for an arena. A door whose
/// <c>Open door expression</c> names switches is grouped with every other door sharing
/// one of them into a gate. Each door of a gate is made to shut by the gate's switches
/// as well. On a mirrored level, a gate whose switches all sit on one side of the line
/// through its doors also gets reflected copies of those switches on the far side, and
/// opens by them too.
/// </summary>
public static partial class ArenaGates
{
    /// <summary>
    /// How far from the nearest door of a gate a switch may sit and still be taken as
    /// one authored for that gate.
    /// </summary>
    public const double SwitchReach = 24576;

    /// <summary>
    /// How far from the line through a gate's doors a switch must sit to count as on
    /// one side of it. Two doors closer together than this draw no line.
    /// </summary>
    public const double SideMargin = 6553.6 / 16;

    /// <summary>
    /// How close a moving platform carrying a switch must be to it for the switch's
    /// copy to ride a reflected copy of that platform.
    /// </summary>
    public const double StandReach = SwitchReach / 4;

    private const string DoorType = "Door";
    private const string SwitchType = "Switch";
    private const string OpenExpression = "Open door expression";
    private const string CloseExpression = "Close door expression";

    /// <summary>How many doors were found with switches, and which switches were mirrored, as original and copy IDs.</summary>
    public readonly record struct Report(int Toggles, IReadOnlyList<(int From, int To)> Mirrored);

    /// <summary>Makes every switch-opened door below <paramref name="root"/> shut by its gate's switches and, when <paramref name="mirror"/> is set, open by far-side copies of them as well.</summary>
    public static Report Prepare(GameTask root, bool mirror = true)
    {
        ArgumentNullException.ThrowIfNull(root);

        TaskTree tree = root.Tree;
        // Doors are matched by type name only; a door without switch names in its open expression
        // is dropped further down.
        List<DeclaredTask> doors = [.. root.Descendants().OfType<DeclaredTask>().Where(t => t.Type.Name == DoorType)];

        Dictionary<DeclaredTask, List<DeclaredTask>> switchesOf = new(ReferenceEqualityComparer.Instance);
        foreach (DeclaredTask door in doors)
        {
            // IDs that resolve to nothing or to a task that is not a switch are skipped, and a
            // switch named twice is kept once.
            List<DeclaredTask> switches =
            [
                .. SwitchIds(Text(door, OpenExpression))
                    .Select(tree.FromId)
                    .OfType<DeclaredTask>()
                    .Where(s => s.Type.Name == SwitchType)
                    .Distinct(),
            ];

            // Doors with no resolvable switches stay out of the map, so they take part in no gate
            // and are not counted in the report.
            if (switches.Count > 0)
            {
                switchesOf[door] = switches;
            }
        }

        List<(int From, int To)> mirrored = [];
        foreach (List<DeclaredTask> gate in Gates(switchesOf))
        {
            List<DeclaredTask> switches =
            [
                .. gate
                    .SelectMany(door => switchesOf[door])
                    .Distinct(),
            ];

            if (mirror)
            {
                List<(DeclaredTask Original, DeclaredTask Copy)>? far = FarSideSwitches(gate, switches);
                if (far != null)
                {
                    foreach ((DeclaredTask original, DeclaredTask copy) in far)
                    {
                        mirrored.Add((original.Id, copy.Id));
                        // The copies join the gate's switches before the close step, so a door
                        // also shuts when a copy is pressed.
                        switches.Add(copy);
                    }

                    // Every door of the gate gets the same copies, so the whole gate opens
                    // together from the far side.
                    foreach (DeclaredTask door in gate)
                    {
                        string old = Text(door, OpenExpression);
                        // The authored open expression is bracketed before the copies are or-ed
                        // on, so a low-precedence operator inside it cannot bind to them.
                        door.TrySetScriptValue(OpenExpression, $"({old}) || {Pressed(far.Select(m => m.Copy))}");
                    }
                }
            }

            foreach (DeclaredTask door in gate)
            {
                ShutToSwitches(door, switches);
            }
        }

        // Toggles counts doors that had switches, not gates.
        return new(switchesOf.Count, mirrored);
    }

    /// <summary>
    /// Makes a door shut by its gate's switches. An authored close expression is kept
    /// and or-ed with them; one that already names them all is left alone.
    /// </summary>
    private static void ShutToSwitches(DeclaredTask door, IReadOnlyList<DeclaredTask> switches)
    {
        string old = Text(door, CloseExpression);

        HashSet<int> named = [];
        foreach (int id in SwitchIds(old)) named.Add(id);
        // Checking ID coverage keeps repeated runs from or-ing the same switches onto the close
        // expression again.
        if (switches.All(s => named.Contains(s.Id))) return;

        string shut = Pressed(switches);
        // An empty or blank expression is replaced outright, because "() || …" would not parse as
        // an expression.
        door.TrySetScriptValue(CloseExpression, string.IsNullOrWhiteSpace(old) ? shut : $"({old}) || {shut}");
    }

    /// <summary>
    /// Groups the doors into gates: doors that share a switch, directly or through
    /// another door, end up in the same gate.
    /// </summary>
    private static List<List<DeclaredTask>> Gates(Dictionary<DeclaredTask, List<DeclaredTask>> switchesOf)
    {
        List<List<DeclaredTask>> gates = [];
        foreach ((DeclaredTask door, List<DeclaredTask> switches) in switchesOf)
        {
            // A new door can bridge several existing gates at once; all of them are merged with it
            // so that gates stay disjoint and share no switch.
            List<List<DeclaredTask>> shared = [.. gates.Where(g => g.Any(other => switchesOf[other].Intersect(switches).Any()))];
            List<DeclaredTask> gate = [door];
            foreach (List<DeclaredTask> part in shared)
            {
                gate.AddRange(part);
                gates.Remove(part);
            }
            gates.Add(gate);
        }
        return gates;
    }

    /// <summary>
    /// Reflects a gate's own switches in the line through its first two doors. Needs
    /// at least two doors far enough apart to draw that line, and switches within reach
    /// that all sit clearly on one side of it. Without that, or when no copy could be
    /// placed, it returns nothing, and the gate still opens by its own switches.
    /// </summary>
    private static List<(DeclaredTask Original, DeclaredTask Copy)>? FarSideSwitches(
        List<DeclaredTask> gate, List<DeclaredTask> switches)
    {
        List<Vector3d> doors = [.. gate.Select(d => Position(d, "Position start")).OfType<Vector3d>()];
        if (doors.Count < 2) return null;

        // Flattened so that a height difference between the doors does not tilt the line; only
        // ground-plane distance decides whether the doors are far enough apart.
        Vector3d span = Flat(doors[1] - doors[0]);
        if (span.Length < SideMargin) return null;
        span /= span.Length;

        // The normal to the span, on the ground plane.
        Vector3d normal = new(-span.Y, span.X, 0);
        Vector3d origin = doors[0];

        List<(DeclaredTask Switch, double Side)> beside = [];
        foreach (DeclaredTask s in switches)
        {
            if (Position(s, "Position") is not { } at) continue;

            // Distance to the nearest door, so a switch beside any door of a long gate still
            // counts.
            double reach = doors.Min(l => Flat(at - l).Length);
            if (reach > SwitchReach) continue; // only the ones authored for this gate

            beside.Add((s, Vector3d.Dot(Flat(at - origin), normal)));
        }
        // Mirroring is refused when any switch is too near the line to tell its side, or when the
        // switches already sit on both sides, since reflected copies would then land beside
        // existing ones.
        if (beside.Count == 0
            || beside.Any(o => Math.Abs(o.Side) < SideMargin)
            || (beside.Any(o => o.Side > 0) && beside.Any(o => o.Side < 0)))
        {
            return null;
        }

        List<(DeclaredTask Original, DeclaredTask Copy)> copied = [];
        foreach ((DeclaredTask original, _) in beside)
        {
            DeclaredTask? copy = Mirror(original, origin, normal);
            if (copy != null)
            {
                copied.Add((original, copy));
            }
        }
        return copied.Count > 0 ? copied : null;
    }

    /// <summary>
    /// Copies a task under its own parent, at the highest ID nothing holds, with its
    /// position and heading reflected in the gate's line.
    /// </summary>
    private static DeclaredTask? Mirror(DeclaredTask original, Vector3d origin, Vector3d normal)
    {
        TaskTree tree = original.Tree;
        // A copy needs a parent to sit under and a free ID; failing either, the switch is simply
        // not mirrored.
        if (original.Parent is not { } parent || FreeId(tree) is not { } id)
        {
            return null;
        }

        // A switch riding a moving platform close by gets a reflected copy of that
        // platform to ride; otherwise the copy stays under the original's parent.
        GameTask anchor = parent;
        DeclaredTask? platform = null;
        if (parent is DeclaredTask { Type.Name: "EditRigidObj" } train
            && train.Parent is { } home
            && Position(train, "Position") is { } table
            && Position(original, "Position") is { } side
            && Flat(table - side).Length <= StandReach)
        {
            // The platform copy takes -1 as its ID, not a free one; when it cannot be placed,
            // Place deletes it and the switch copy stays under the original parent.
            DeclaredTask copied = train.CopyUnder(home, -1);
            if (Place(copied, train, origin, normal))
            {
                anchor = copied;
                platform = copied;
            }
        }

        // The platform copy is made first, so the switch copy can be put under it.
        DeclaredTask copy = original.CopyUnder(anchor, id);
        if (Place(copy, original, origin, normal)) return copy;
        // Without the switch copy to ride it, the platform copy is taken back out too.
        if (platform != null) platform.Tree.Delete(platform);
        return null;
    }

    /// <summary>
    /// Puts a copy where its original would stand reflected in the line with the given
    /// normal, with its heading reflected too. An orientation with a roll or a pitch has
    /// no such answer, and the copy is taken back out.
    /// </summary>
    private static bool Place(DeclaredTask copy, DeclaredTask original, Vector3d origin, Vector3d normal)
    {
        // Doors keep their location under "Position start"; other tasks keep it under "Position".
        string name = original.Type.Name == DoorType ? "Position start" : "Position";
        if (Position(original, name) is not { } at
            || !(original.TryGetValue("Orientation", out object? value) && value is Vector3f o
                && Math.Abs(o.X) <= 0.0001f && Math.Abs(o.Y) <= 0.0001f))
        {
            copy.Tree.Delete(copy);
            return false;
        }

        // Signed distance of the original from the gate's line on the ground plane; moving by
        // twice that along the normal lands it the same distance on the other side, with height
        // kept. Example: a switch at d = 800 moves 1600 against the normal and ends at d = -800.
        double d = Vector3d.Dot(Flat(at - origin), normal);
        copy.TrySetScriptValue(name, at - normal * (2 * d));
        copy.TrySetScriptValue("Orientation", new Vector3f(o.X, o.Y, MirroredGamma(o.Z, normal)));
        return true;
    }

    /// <summary>
    /// The heading, in <c>[0, 2π)</c>, of the facing of <paramref name="gamma"/>
    /// reflected in a line with the given normal.
    /// </summary>
    public static float MirroredGamma(float gamma, Vector3d normal)
    {
        Vector3d heading = Facing(gamma);
        Vector3d mirrored = heading - normal * 2 * Vector3d.Dot(heading, normal);

        // Which way a growing heading turns.
        Vector3d turn = Facing(gamma + 0.5f);
        // Cross product of two nearby facings: positive when a growing gamma turns
        // counterclockwise in X/Y, negative when it turns clockwise.
        double sign = Math.Sign(heading.X * turn.Y - heading.Y * turn.X);

        // Signed angle from the heading to its reflection, measured in world terms. Adding it with
        // the turn sign gives the heading value whose facing is the reflected one, whichever way
        // the scene's headings grow.
        double angle = Math.Atan2(heading.X * mirrored.Y - heading.Y * mirrored.X, Vector3d.Dot(heading, mirrored));
        // C# % keeps the sign of the dividend, so adding 2π and taking the remainder again folds a
        // negative result into [0, 2π).
        return (float)(((gamma + sign * angle) % (2 * Math.PI) + 2 * Math.PI) % (2 * Math.PI));
    }

    /// <summary>Where a heading about world up points, read back out of the scene's own orientation matrix.</summary>
    private static Vector3d Facing(float gamma)
    {
        Matrix3f matrix = WorldScene.ToOrientation(new(0, 0, gamma));
        // The second column's X and Y give the facing direction in the ground plane, taken from
        // the scene's own convention rather than assumed sin/cos.
        return new(matrix.M12, matrix.M22, 0);
    }

    /// <summary>
    /// The highest task ID below 4096 that nothing holds, or none.
    /// </summary>
    private static int? FreeId(TaskTree tree)
    {
        // The search runs down from 4095 and stops before 0, so 0 is never handed out.
        for (int id = 4095; id > 0; id--)
        {
            if (tree.FromId(id) == null) return id;
        }
        return null;
    }

    /// <summary>An expression that holds while any of these switches was the last pressed.</summary>
    private static string Pressed(IEnumerable<DeclaredTask> switches) =>
        string.Join(" || ", switches.Select(s => string.Create(System.Globalization.CultureInfo.InvariantCulture, $"Switch_{s.Id}.isLastPressed")));

    /// <summary>The IDs of every switch named in an expression, pressed now or pressed last.</summary>
    private static IEnumerable<int> SwitchIds(string expression) =>
        SwitchPress().Matches(expression).Select(m => int.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture));

    private static string Text(DeclaredTask task, string name) => task.TryGetValue(name, out object? value) && value is string text ? text : string.Empty;

    private static Vector3d? Position(DeclaredTask task, string name) => task.TryGetValue(name, out object? value) && value is Vector3d at ? at : null;

    private static Vector3d Flat(Vector3d v) => new(v.X, v.Y, 0);

    [GeneratedRegex(@"\bSwitch_(\d+)\.is(?:Last)?Pressed\b")]
    private static partial Regex SwitchPress();
}
