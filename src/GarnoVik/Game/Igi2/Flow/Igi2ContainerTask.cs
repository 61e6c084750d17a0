using GarnoVik.Engine.Tasks;

namespace GarnoVik.Game.Igi2.Flow;

/// <summary>
/// IGI 2 primitive <c>Container</c>. It executes its children unconditionally.
/// </summary>
public sealed partial class Igi2ContainerTask : Igi2Task
{
    public const string TypeName = "Container";

    [ScriptParam(ScriptParamType.Bool8, "Exclude from lightmaps")]
    public bool ExcludeFromLightmaps { get; set; }

    /// <summary>
    /// Runs every child regardless of state; the lightmap flag plays no part here.
    /// </summary>
    public override void Run(Igi2LevelRun level)
    {
        ArgumentNullException.ThrowIfNull(level);
        level.RunChildren(this);
    }
}
