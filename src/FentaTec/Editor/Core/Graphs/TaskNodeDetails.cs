using System.Globalization;
using FentaTec.Editor.Core.Missions;
using FentaTec.Engine.Tasks;
using FentaTec.Scripting.Qsc;

namespace FentaTec.Editor.Core.Graphs;

/// <summary>
/// Picks the most informative settings of a task to show on its graph node.
/// </summary>
public static class TaskNodeDetails {
	/// <summary>The most settings shown at once — a node silenced with a dozen lines is
	/// one that says nothing.</summary>
	public const int Most = 4;

	/// <summary>
	/// Returns at most Most details, ordered by rank, with candidates of equal rank kept in
	/// parameter order. text may be null, and then no sentence is ever shown.
	/// </summary>
	public static IReadOnlyList<TaskNodeDetail> For(TaskGraphNode node, Func<string, string?>? text = null) {
		ArgumentNullException.ThrowIfNull(node);

		// Inputs that can be linked are drawn as pins on the node, so repeating their value as a
		// detail line would say it twice.
		var tied = new HashSet<string>(node.Definition.Inputs.Where(p => p.IsLinkable).Select(p => p.Name));

		// The candidates, each with how informative it reads: a setting's value in readable
		// words beats the value as the script writes it.
		var shown = new List<(int Rank, TaskNodeDetail Detail)>();
		foreach (MissionParameter parameter in node.Task.Parameters) {
			if (tied.Contains(parameter.Name) || parameter.Declaration.Type is not { } type) {
				continue;
			}

			// Only types that Rank knows are shown, and only when the setting holds exactly one
			// argument; a list or an empty setting has no single value to print.
			if (Rank(type) is not { } rank || parameter.Arguments.Count != 1) {
				continue;
			}

			string written = Written(parameter.Arguments[0]);
			if (written.Length == 0) {
				continue;
			}

			string? rewritten = text?.Invoke(written);
			// A rewrite that is empty, or identical to the written value, adds nothing, so the
			// plain detail is used instead.
			if (rewritten is { Length: > 0 } && !rewritten.Equals(written, StringComparison.Ordinal)) {
				// Both together: the engine's own term beside the sentence it means to
				// whoever reads. Worth the room, and the reason for the richer detail.
				shown.Add((0, new TaskNodeDetail(
					parameter.Name,
					"“" + rewritten + "”",
					$"{parameter.Name}: {written}\n“{rewritten}”")));
				continue;
			}

			shown.Add((rank, new TaskNodeDetail(parameter.Name, written, parameter.Name + ": " + written)));
		}

		var details = new List<TaskNodeDetail>();
		// OrderBy is stable, so with Most = 4 and five rank-1 settings, the first four in
		// parameter order are kept.
		details.AddRange(shown.OrderBy(s => s.Rank).Take(Most).Select(s => s.Detail));
		return details.AsReadOnly();
	}

	/// <summary>
	/// How much a setting tells a reader at a glance — lower ranks first.
	/// </summary>
	private static int? Rank(ScriptParamType type) {
		return type switch {
			ScriptParamType.VarString or ScriptParamType.String16 or ScriptParamType.String32
				or ScriptParamType.String256 or ScriptParamType.DropDownCombo => 1,
			ScriptParamType.EnumString16 or ScriptParamType.EnumString32 or ScriptParamType.EnumString256
				or ScriptParamType.Real32 or ScriptParamType.Real64
				or ScriptParamType.RangeReal32 or ScriptParamType.EnumReal32 => 2,
			ScriptParamType.Bool8 or ScriptParamType.LevelExpression or ScriptParamType.PushButton
				or ScriptParamType.Degrees or ScriptParamType.WaterLevel or ScriptParamType.EnumInt32
				or ScriptParamType.Angle or ScriptParamType.Int16 or ScriptParamType.Int32 => 3,
			_ => null,
		};
	}

	/// <summary>A single written argument: what the script itself says for it.</summary>
	private static string Written(QscExpression argument) {
		return argument switch {
			QscStringLiteral s => s.Value.Trim(),
			QscIntLiteral i => i.Value.ToString(CultureInfo.InvariantCulture),
			QscRealLiteral r => r.Value.ToString("0.###", CultureInfo.InvariantCulture),
			_ => QscPrinter.Print(argument),
		};
	}
}
