namespace FentaTec.Editor.Core.Missions;

using System;
using System.Collections.Generic;

using FentaTec.Editor.Core.Commands;
using FentaTec.Editor.Core.Projects;

using FentaTec.Core.Numerics;
using FentaTec.Scripting.Expressions;
using FentaTec.Scripting.Vocabulary;

/// <summary>A command one click can apply on an issue's behalf: "Set pickup type".</summary>
public sealed record IssueFix(string Label, Func<IEditorCommand> Make);

/// <summary>One validation finding, with the commands that can fix it.</summary>
public sealed record MissionIssue(IssueSeverity Severity, MissionTask Task, string Message)
{
    /// <summary>
    /// Empty until a check sets it; it names the MissionCheck that raised the finding.
    /// </summary>
    public string Check { get; init; } = string.Empty;

    /// <summary>
    /// Empty rather than null when no fix applies, so callers can list fixes without a null check.
    /// </summary>
    public IReadOnlyList<IssueFix> Fixes { get; init; } = Array.Empty<IssueFix>();
}

/// <summary>Facts about the level the target cannot see until it is resolved.</summary>
public interface IMissionFacts
{
    /// <summary>
    /// The level object the mission task refers to, as the facts see it after resolution.
    /// </summary>
    MissionTarget Target { get; }

    /// <summary>Does the model resolve?  Null when not known.</summary>
    bool? HasModel(string model);

    /// <summary>
    /// The ground height under a point, or null when none is known.
    /// </summary>
    double? GroundUnder(Vector3d pointMetres);

    /// <summary>A command that limits the level to FentaTec's own content.</summary>
    IEditorCommand MakeFentaTecOnly();

    /// <summary>
    /// The project's own script and expression conventions, or null when it declares none.
    /// </summary>
    public ScriptVocabulary? Vocabulary => null;

    /// <summary>The limits a level expression is held to; the game's own (<see cref="LevelExpressionDialect.Igi2"/>) unless told otherwise.</summary>
    public LevelExpressionDialect Dialect => LevelExpressionDialect.Igi2;
}

/// <summary>A check the validator runs, with its name and explanation.</summary>
public sealed record MissionCheck(string Name, string Explanation);

/// <summary>How a command should generate a level's travel graph.  Distances are in metres.</summary>
public sealed record NavGraphRequest(
    Vector3d CentreMetres,
    double SideMetres = 200d,
    int MaximumNodes = 256)
{
    /// <summary>
    /// Candidate nodes closer together than this are not both kept; with the default 200 m side
    /// that allows at most about 33 by 33 points before MaximumNodes caps the graph at 256.
    /// </summary>
    public double MinimumSpacingMetres { get; init; } = 6d;

    /// <summary>Cos of the worst surface a bot will walk.</summary>
    public double MaximumSlope { get; init; } = 0.7d;

    /// <summary>How far above the terrain a node may hover.</summary>
    public double MaximumGroundGapMetres { get; init; } = 1d;
}
