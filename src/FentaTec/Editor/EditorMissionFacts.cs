using FentaTec.Core.Numerics;
using FentaTec.Editor.Core.Commands;
using FentaTec.Editor.Core.Missions;
using FentaTec.Editor.Core.Projects;
using FentaTec.Game.World;
using FentaTec.Host.Editor;

namespace FentaTec.Editor;

/// <summary>The host's mission engine bound to ONE mission — the editor's facade the mission
/// editor reads target, model presence and ground through. Live per open level: Ground is the
/// level's resolved heightfield, models what the host says.</summary>
internal sealed class EditorMissionFacts(IEditorHost host, MissionWorkspace workspace) : IMissionFacts
{
    /// <summary>How far below the point to look for ground (a mission's z is a playable position —
    /// on the surface or just above it) and how far above (a point marginally under the real
    /// surface must not read as off the world).</summary>
    private const double SearchDownMetres = 300, SearchUpMetres = 500;

    /// <summary>
    /// The host query starts this far above the point, so a point 0.2 m under the surface is
    /// searched from 0.1 m above the surface and still finds ground.
    /// </summary>
    private const double LeadMetres = 0.3;

    public MissionTarget Target => workspace.Mission is { } mission
        ? workspace.Project.TargetOf(mission.Id) : MissionTarget.Retail;

    public FentaTec.Scripting.Vocabulary.ScriptVocabulary? Vocabulary => host.Vocabulary;

    public FentaTec.Scripting.Expressions.LevelExpressionDialect Dialect =>
        FentaTec.Core.Titles.GameTitle.Igi2.Equals(host.Title)
            ? FentaTec.Scripting.Expressions.LevelExpressionDialect.Igi2
            : FentaTec.Scripting.Expressions.LevelExpressionDialect.Igi1;

    public bool? HasModel(string model) => host.HasModel(model);

    public double? GroundUnder(Vector3d pointMetres)
    {
        // the host's surface query first, the resolved heightfield (in 4096ths of a metre) as its
        // fallback, nothing off-world
        if (host.SurfaceBelow(pointMetres with { Z = pointMetres.Z + LeadMetres }, SearchDownMetres) is { } lifted)
            return lifted;
        // Metres to heightfield units: 2.5 m becomes 10240, and a cell height of 8192 reads back
        // as 2 m.
        const double cellMetres = 4096.0;
        // Null when the level has no heightfield or nothing is found.
        return host.Ground?.TryDrop(pointMetres.X * cellMetres, pointMetres.Y * cellMetres,
            (pointMetres.Z + SearchUpMetres) * cellMetres, (SearchUpMetres + SearchDownMetres) * cellMetres,
            upward: false, out var cell) == true
            ? cell.Height / cellMetres
            : null;
    }

    public IEditorCommand? MakeFentaTecOnly()
    {
        if (workspace.Mission is not { } mission) return null;
        var project = workspace.Project;
        // Captured now, so undo restores the target the mission had when the command was built.
        var before = project.TargetOf(mission.Id);
        return new DelegateCommand("Make Mission FentaTec Only",
            () => project.SetTarget(mission.Id, MissionTarget.FentaTec),
            () => project.SetTarget(mission.Id, before));
    }
}
