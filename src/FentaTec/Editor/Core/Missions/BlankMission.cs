using System.Globalization;
using FentaTec.Scripting.Qsc;

namespace FentaTec.Editor.Core.Missions;

/// <summary>
/// A blank mission built from a base level's own mission file.
/// It keeps the level's ground and player, empties the tasks that hold the base's game logic, and adds an exit area with an objective that ends the mission.
/// </summary>
public static class BlankMission
{
    /// <summary>
    /// The types the base level has to declare.
    /// </summary>
    private static readonly string[] Needed =
    [
        "LevelFlow",
        "HumanPlayer",
        "AreaActivate",
        "DefineComputerObjective"
    ];

    /// <summary>
    /// The text resource of the objective's line.
    /// </summary>
    public const string ObjectiveText = "M2_OBJ3";

    /// <summary>
    /// How far ahead of the player the exit lies.
    /// </summary>
    public const double ExitDistanceMetres = 50;

    /// <summary>
    /// One metre in the level's own distance unit.
    /// </summary>
    public const double UnitsPerMetre = 4096;

    /// <summary>
    /// The text shown on completing.
    /// </summary>
    public const string CompleteText = "MISSION_COMPLETE";

    /// <summary>
    /// The text shown on failing.
    /// </summary>
    public const string FailedText = "MISSION_FAILED";

    /// <summary>
    /// The blank mission document, built from what the base's own mission file holds.
    /// </summary>
    /// <param name="baseObjects">The base level's own mission .qsc file.</param>
    public static MissionDocument Make(ReadOnlyMemory<byte> baseObjects)
    {
        MissionDocument document = MissionDocument.Read(baseObjects);
        // Every needed type must be declared before anything changes, so a level that lacks one
        // fails without any partial edit.
        string? gap = Needed.FirstOrDefault(t => !document.Declarations.ContainsKey(t));
        if (gap != null)
            throw new ArgumentException($"This level does not declare {gap}, which a blank mission needs.", nameof(baseObjects));
        MissionTask player = document.EnumerateTasks().FirstOrDefault(t => t.TypeName == "HumanPlayer")
            ?? throw new ArgumentException("This level has no player to keep.", nameof(baseObjects));
        MissionTask level = document.RootTasks.FirstOrDefault(t => t.TypeName == "LevelFlow")
            ?? throw new ArgumentException("This level has no LevelFlow to end it.", nameof(baseObjects));
        // The player comes out first so the draining below can not remove it; it is inserted again
        // into the mission container.
        document.Remove(player);
        MissionTask? modifiers = document.EnumerateTasks().FirstOrDefault(t => t.Label == "TerrainModifiers");
        // Ground tasks outside the modifiers container are moved into it, which is created where the base has none.
        MissionTask[] paints = [.. document.EnumerateTasks().Where(t => IsGround(t) && !Within(t, modifiers))];
        foreach (MissionTask paint in paints)
            document.Remove(paint);
        if (modifiers == null && paints.Length != 0)
        {
            modifiers = new MissionTask("Container", "TerrainModifiers");
            document.Insert(modifiers, new TaskLocation(null, 0));
        }
        if (modifiers != null)
            foreach (MissionTask paint in paints)
                document.Insert(paint, new TaskLocation(modifiers, modifiers.Children.Count));
        void Drain(MissionTask container)
        {
            foreach (MissionTask child in container.Children.ToList())
            {
                if (child == modifiers)
                    continue;
                // A container that holds the modifiers further down is only emptied around them,
                // never removed itself.
                if (modifiers != null && Within(modifiers, child))
                    Drain(child);
                else
                    document.Remove(child);
            }
        }
        // Every root task but the level flow, EnvironmentalEffects and the modifiers is emptied, keeping only the containers that lead to the modifiers.
        foreach (MissionTask task in document.RootTasks.ToList())
        {
            if (task.TypeName != "LevelFlow" && (task.Label != "EnvironmentalEffects") && task != modifiers)
                Drain(task);
        }
        // An empty root container holds the mission, or a new one where there is none.
        MissionTask mission = document.RootTasks
                                  .FirstOrDefault(t => (t.TypeName is "Container" or "Dynamic") && t.Label != "EnvironmentalEffects" && t.Children.Count == 0)
            ?? AddContainer(document);
        document.Insert(player, new TaskLocation(mission, mission.Children.Count));
        // New ids start at 100 and skip every id already in the document, including the kept
        // player and ground.
        HashSet<int> used = new(document.EnumerateTasks().Select(t => t.Id));
        int provide()
        {
            int candidate = 100;
            while (used.Contains(candidate))
                candidate++;
            used.Add(candidate);
            return candidate;
        }
        // The mission ends with an area check ahead of the player and an objective completed by that check's nActive.
        MissionTask exit = New(document, "AreaActivate", "Exit", provide());
        double[] start = Numbers(player, "Position") ?? [0, 0, 0];
        double[]? heading = Numbers(player, "Gamma");
        // The heading is taken in radians from the first Gamma value, and without one the exit
        // lies along +Y.
        double angle = heading is { Length: >= 1 } ? heading[0] : 0;
        // 50 m is 204800 level units.
        double distance = ExitDistanceMetres * UnitsPerMetre;
        // Straight ahead is the rotation of (0, 1) about the world Z by the player's heading.
        Set(document, exit, "Position", [start[0] - (Math.Sin(angle) * distance), start[1] + (Math.Cos(angle) * distance), start[2]]);
        Set(document, exit, "Dimensions", [UnitsPerMetre * 8, UnitsPerMetre * 8, UnitsPerMetre * 6]);
        Text(document, exit, "Criteria", "CRITERIA_HUMAN0");
        document.Insert(exit, new TaskLocation(mission, mission.Children.Count));
        // The complete expression refers to the exit by its type and id, so the id has to be final
        // before this point.
        string declared = "AreaActivate_" + exit.Id.ToString(CultureInfo.InvariantCulture);
        string reached = declared + ".nActive";
        MissionTask objective = New(document, "DefineComputerObjective", "Objectives", provide());
        Text(document, objective, "Objective 1 Text Resource", ObjectiveText);
        Set(document, objective, "Objective 1 Link To Position", [exit.Id]);
        Text(document, objective, "Objective 1 Complete Expression", reached);
        // Every other objective the declaration has is unlinked.
        foreach (MissionParameter link in objective.Parameters.Where(p => p.Name.EndsWith("Link To Position", StringComparison.Ordinal) && !p.Name.StartsWith("Objective 1 ", StringComparison.Ordinal)))
            Set(document, objective, link.Name, [-1]);
        document.Insert(objective, new TaskLocation(mission, mission.Children.Count));
        string died = "HumanPlayer_" + player.Id.ToString(CultureInfo.InvariantCulture) + ".isDead";
        // A base that declares no StatusMessage still ends the mission, only without a banner.
        if (!document.Declarations.ContainsKey("StatusMessage"))
        {
            Text(document, level, "Complete", reached);
            Text(document, level, "Failed", died);
            return document;
        }
        // Both messages sit at the exit, or at the player's start if the exit has no Position
        // parameter.
        double[] at = Numbers(exit, "Position") ?? start;
        MissionTask complete = Message(document, "Mission Complete", provide(), at, reached, CompleteText, "message");
        MissionTask fail = Message(document, "Mission Failed", provide(), at, died, FailedText, "fail");
        document.Insert(complete, new TaskLocation(mission, mission.Children.Count));
        document.Insert(fail, new TaskLocation(mission, mission.Children.Count));
        // The level ends only after the message has stood past GAME_FREQUENCY ticks, so its banner
        // is seen first.
        Text(document, level, "Complete", Shown(complete));
        Text(document, level, "Failed", Shown(fail));
        return document;
    }

    // A status message shown once for two seconds with the given text and sound.
    private static MissionTask Message(MissionDocument document, string label, int id, double[] at, string send, string text, string sound)
    {
        MissionTask message = New(document, "StatusMessage", label, id);
        Set(document, message, "Position", [at[0], at[1], at[2]]);
        Text(document, message, "Send", send);
        Text(document, message, "Text", text);
        Text(document, message, "Sound", sound);
        Set(document, message, "Is send once", [1]);
        Set(document, message, "Cutscene message", [0]);
        Set(document, message, "Duration", [2]);
        return message;
    }

    // A message counts as shown once it has stood far enough past the tick it finished.
    private static string Shown(MissionTask message) => "StatusMessage_" + message.Id.ToString(CultureInfo.InvariantCulture) + ".nTicksSinceFinishedDisplay > GAME_FREQUENCY";

    /// <summary>
    /// Whether a file of the base level set is kept: everything but the ai/ directory, bar its settings.qvm files, and the graphs/ directory.
    /// </summary>
    public static bool Keeps(string relativePath)
    {
        ArgumentNullException.ThrowIfNull(relativePath);
        string kept = relativePath.Replace('\\', '/');
        // Paths are compared case-insensitively with forward slashes, so "AI\\x\\settings.qvm" is
        // kept and "ai/path.dat" is not.
        return (!kept.StartsWith("ai/", StringComparison.OrdinalIgnoreCase) || kept.EndsWith("/settings.qvm", StringComparison.OrdinalIgnoreCase)) && !kept.StartsWith("graphs/", StringComparison.OrdinalIgnoreCase);
    }

    // The tasks a ground paint is made of.
    private static bool IsGround(MissionTask task) =>
        task.TypeName is "HeightMap" or "TerrainLightMap" or "TextureModifier";

    // Whether a task sits under a container, by walking up its parents.
    private static bool Within(MissionTask task, MissionTask container)
    {
        // The task itself does not count as within, and a null container is never matched, so with
        // no modifiers this always returns false.
        for (MissionTask? parent = task.Parent; parent != null; parent = parent.Parent)
        {
            if (parent == container)
                return true;
        }
        return false;
    }

    private static MissionTask AddContainer(MissionDocument document)
    {
        MissionTask container = new("Container", "Mission");
        document.Insert(container, new TaskLocation(null, document.RootTasks.Count()));
        return container;
    }

    // A task of a declared type with every parameter the declaration has.
    private static MissionTask New(MissionDocument document, string type, string label, int id)
    {
        MissionTask task = new(type, label, id);
        document.ApplyDeclaration(task);
        return task;
    }

    private static double[]? Numbers(MissionTask task, string parameter)
    {
        MissionParameter? found = task.FindParameter(parameter);
        return found != null && found.TryGetNumbers(out double[]? values) ? values : null;
    }

    private static void Set(MissionDocument document, MissionTask task, string parameter, params double[] values)
    {
        MissionParameter? found = task.FindParameter(parameter);
        // A parameter the declaration does not have is skipped silently; the same holds for Text.
        if (found != null)
            document.SetArguments(task, parameter, found.WithNumbers(values));
    }

    private static void Text(MissionDocument document, MissionTask task, string parameter, string text)
    {
        if (task.FindParameter(parameter) != null)
            document.SetArguments(task, parameter, [new QscStringLiteral(text)]);
    }
}
