/*
 * Holds the script parameters of a level's AI graph task and exposes them in three ways.
 * BindScriptParameters fills them from a script argument stream in the order of
 * GeneratedScriptParameters. TryGetScriptValue and TrySetScriptValue read and write them by script
 * name. Placement combines three of them with the parent task into a placement value.
 * ResourceNameFor derives the graph resource name from a task id, formatted with the invariant
 * culture, so id 7 gives MISSION:graphs/graph7.dat. Both cover offset setters scale any value
 * above 100 by 1/4096, so every path that assigns them applies the same rule.
 */
using System.Globalization;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi2.Ai;

/// <summary>
/// Задача AI-графа уровня: параметры графа путей ботов и его посадки в мире.
/// </summary>
public sealed class Igi2AiGraphTask : Igi2Task
{
    public const string TypeName = "AIGraph";

    /// <summary>
    /// Leaves every property at its default. GraphData starts as three zeros, so Placement gives
    /// MaxNodes 0 until script data is bound or set.
    /// </summary>
    public Igi2AiGraphTask()
    {
    }

    /// <summary>Имя ресурса графа для задачи с этим id.</summary>
    public static string ResourceNameFor(int taskId) =>
        string.Create(CultureInfo.InvariantCulture, $"MISSION:graphs/graph{taskId}.dat");

    /// <summary>
    /// Passed unchanged into Placement together with IsRelative and the parent cast to
    /// IAttachParent. That cast yields null when the parent is not an IAttachParent.
    /// </summary>
    [ScriptParam(ScriptParamType.Real64x3, "Graph position")]
    public Vector3d GraphPosition { get; set; }

    [ScriptParam(ScriptParamType.Bool8, "Relative")]
    public bool IsRelative { get; set; }

    [ScriptParam(ScriptParamType.PushButton, "Update")]
    public bool IsUpdate { get; set; }

    /// <summary>
    /// Values up to and including 100 are stored as given, while larger ones are multiplied by
    /// 1/4096. So 100 stays 100, 4096 becomes 1.0 and 8192 becomes 2.0.
    /// </summary>
    [ScriptParam(ScriptParamType.Real64, "Node cover midoffset")]
    public double MidCoverOffset { get => _midCoverOffset; set => _midCoverOffset = value > 100 ? value * (1.0 / 4096.0) : value; }

    /// <summary>
    /// Same rule as MidCoverOffset, so 50 is kept as 50 while 4096 is stored as 1.0.
    /// </summary>
    [ScriptParam(ScriptParamType.Real64, "Node cover topoffset")]
    public double TopCoverOffset { get => _topCoverOffset; set => _topCoverOffset = value > 100 ? value * (1.0 / 4096.0) : value; }

    /// <summary>
    /// These backing fields hold the already scaled value, so the getters return it without any
    /// further conversion.
    /// </summary>
    private double _midCoverOffset;
    private double _topCoverOffset;

    [ScriptParam(ScriptParamType.Real64, "Max height difference between linked nodes")]
    public double MaxHeightDifference { get; set; }

    [ScriptParam(ScriptParamType.Real64, "Width of node links")]
    public double LinkWidth { get; set; }

    [ScriptParam(ScriptParamType.Real64, "Link maximum distance to ground")]
    public double LinkMaxGroundDistance { get; set; }

    [ScriptParam(ScriptParamType.Real64, "Max Link-length")]
    public double MaxLinkLength { get; set; }

    [ScriptParam(ScriptParamType.Bool8, "Use precise link method (SLOW!)")]
    public bool IsPreciseLink { get; set; }

    [ScriptParam(ScriptParamType.Real64, "Precise link method step value")]
    public double PreciseLinkStep { get; set; }

    [ScriptParam(ScriptParamType.Bool8, "Update & Display CoverInfo")]
    public bool IsUpdateCover { get; set; }

    /// <summary>Данные графа из скрипта; второй элемент идёт в <c>MaxNodes</c> посадки.</summary>
    [ScriptParam(ScriptParamType.Graph, "Graphdata")]
    public float[] GraphData { get; set; } = new float[3];

    /// <summary>Куда и как ставят этот граф в мире.</summary>
    public Igi2AiGraphPlacement Placement => new(
        GraphData.Length > 1 ? (int)GraphData[1] : 0, IsRelative, GraphPosition, Parent as IAttachParent);

    /// <summary>
    /// Returns the one static array shared by all instances. Its order differs from the property
    /// declarations, with Graphdata fourth, ahead of the two cover offsets.
    /// </summary>
    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;
    /// <summary>
    /// The order of this list matches the read order in BindScriptParameters; keep both in step.
    /// </summary>
    private static readonly TaskParameter[] GeneratedScriptParameters = [
        new("Graph position", ScriptParamType.Real64x3),
        new("Relative", ScriptParamType.Bool8),
        new("Update", ScriptParamType.PushButton),
        new("Graphdata", ScriptParamType.Graph),
        new("Node cover midoffset", ScriptParamType.Real64),
        new("Node cover topoffset", ScriptParamType.Real64),
        new("Max height difference between linked nodes", ScriptParamType.Real64),
        new("Width of node links", ScriptParamType.Real64),
        new("Link maximum distance to ground", ScriptParamType.Real64),
        new("Max Link-length", ScriptParamType.Real64),
        new("Use precise link method (SLOW!)", ScriptParamType.Bool8),
        new("Precise link method step value", ScriptParamType.Real64),
        new("Update & Display CoverInfo", ScriptParamType.Bool8),
    ];

    /// <summary>
    /// Each read consumes the next argument in turn, so reordering these lines shifts every value
    /// after the change.
    /// </summary>
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        // The null check runs before any read, so a null reader leaves every property untouched.
        ArgumentNullException.ThrowIfNull(reader);
        GraphPosition = reader.ReadReal64x3();
        IsRelative = reader.ReadBool8();
        IsUpdate = reader.ReadBool8();
        // The array read here replaces GraphData whole. If it has fewer than two elements,
        // Placement falls back to MaxNodes 0.
        GraphData = reader.ReadGraph();
        // Assignment goes through the property setter, so values above 100 are scaled here too.
        MidCoverOffset = reader.ReadReal64();
        TopCoverOffset = reader.ReadReal64();
        MaxHeightDifference = reader.ReadReal64();
        LinkWidth = reader.ReadReal64();
        LinkMaxGroundDistance = reader.ReadReal64();
        MaxLinkLength = reader.ReadReal64();
        IsPreciseLink = reader.ReadBool8();
        PreciseLinkStep = reader.ReadReal64();
        // This is the thirteenth and last read, matching the thirteen entries of
        // GeneratedScriptParameters one for one.
        IsUpdateCover = reader.ReadBool8();
    }

    /// <summary>
    /// Names must match the ScriptParam names exactly, including case; any other name falls through
    /// to the base class.
    /// </summary>
    public override bool TryGetScriptValue(string name, out object value)
    {
        switch (name)
        {
            case "Graph position": value = GraphPosition; return true;
            case "Relative": value = IsRelative; return true;
            case "Update": value = IsUpdate; return true;
            case "Graphdata": value = GraphData; return true;
            // Returns the stored value, which is already scaled if a value above 100 was assigned
            // earlier.
            case "Node cover midoffset": value = MidCoverOffset; return true;
            case "Node cover topoffset": value = TopCoverOffset; return true;
            case "Max height difference between linked nodes": value = MaxHeightDifference; return true;
            case "Width of node links": value = LinkWidth; return true;
            case "Link maximum distance to ground": value = LinkMaxGroundDistance; return true;
            case "Max Link-length": value = MaxLinkLength; return true;
            case "Use precise link method (SLOW!)": value = IsPreciseLink; return true;
            case "Precise link method step value": value = PreciseLinkStep; return true;
            case "Update & Display CoverInfo": value = IsUpdateCover; return true;
            default: return base.TryGetScriptValue(name, out value);
        }
    }

    /// <summary>
    /// A value of the wrong type returns false and leaves the property unchanged. No conversion is
    /// done, so a boxed int is not accepted for a double parameter.
    /// </summary>
    public override bool TrySetScriptValue(string name, object? value)
    {
        // A null value fails every type test below, so a known name with null returns false and
        // changes nothing. Unknown names pass to the base class with the value unchanged.
        switch (name)
        {
            case "Graph position": if (value is Vector3d graph_position_val) { GraphPosition = graph_position_val; return true; } return false;
            case "Relative": if (value is bool relative_val) { IsRelative = relative_val; return true; } return false;
            case "Update": if (value is bool update_val) { IsUpdate = update_val; return true; } return false;
            // Accepts an array of any length, including an empty one. With an empty or one-element
            // array, Placement gives MaxNodes 0.
            case "Graphdata": if (value is float[] graphdata_val) { GraphData = graphdata_val; return true; } return false;
            // Goes through the scaling setter, so setting 8192.0 and then reading this name back
            // through TryGetScriptValue gives 2.0.
            case "Node cover midoffset": if (value is double node_cover_midoffset_val) { MidCoverOffset = node_cover_midoffset_val; return true; } return false;
            case "Node cover topoffset": if (value is double node_cover_topoffset_val) { TopCoverOffset = node_cover_topoffset_val; return true; } return false;
            case "Max height difference between linked nodes": if (value is double max_height_difference_val) { MaxHeightDifference = max_height_difference_val; return true; } return false;
            case "Width of node links": if (value is double width_of_node_links_val) { LinkWidth = width_of_node_links_val; return true; } return false;
            case "Link maximum distance to ground": if (value is double link_maximum_distance_to_ground_val) { LinkMaxGroundDistance = link_maximum_distance_to_ground_val; return true; } return false;
            case "Max Link-length": if (value is double max_link_length_val) { MaxLinkLength = max_link_length_val; return true; } return false;
            case "Use precise link method (SLOW!)": if (value is bool use_precise_link_method_slow_val) { IsPreciseLink = use_precise_link_method_slow_val; return true; } return false;
            case "Precise link method step value": if (value is double precise_link_method_step_value_val) { PreciseLinkStep = precise_link_method_step_value_val; return true; } return false;
            // Like the other flags, this needs a boxed bool, so a boxed int 1 returns false and
            // leaves IsUpdateCover as it was.
            case "Update & Display CoverInfo": if (value is bool update_display_coverinfo_val) { IsUpdateCover = update_display_coverinfo_val; return true; } return false;
            default: return base.TrySetScriptValue(name, value);
        }
    }
}
