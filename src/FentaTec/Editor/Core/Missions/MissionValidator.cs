using System.Collections.Frozen;
using System.Globalization;
using FentaTec.Core.Numerics;
using FentaTec.Editor.Core;
using FentaTec.Editor.Core.Commands;
using FentaTec.Editor.Core.Graphs;
using FentaTec.Editor.Core.Projects;
using FentaTec.Scripting.Expressions;
using FentaTec.Scripting.Qsc;
using FentaTec.Scripting.Vocabulary;

namespace FentaTec.Editor.Core.Missions;

/// <summary>
/// Finds what in a mission the game would get wrong without saying so: ids it cannot find, values it
/// cannot edit, references and expressions that read 0, models the level lacks, soldiers off the ground,
/// and features the mission's target cannot run.
/// </summary>
/// <remarks>The checks on models and ground need the level's answers; everything else is read from the
/// document and its graph.</remarks>
public static class MissionValidator
{
	private const string IdsCheck = "Ids";
	private const string DeclarationCheck = "Values";
	private const string ReferenceCheck = "References";
	private const string ModelCheck = "Models";
	private const string GroundCheck = "Ground";
	private const string TargetCheck = "Target";

	/// <summary>The marker model, which is not checked against the level.</summary>
	private const string EditorMarkerModel = "waypoint";

	/// <summary>How far a soldier may stand above the ground before it is plainly floating.</summary>
	private const double AboveGroundMetres = 2.5;

	/// <summary>How far below the ground it may stand before it is plainly buried: placements are seldom exact.</summary>
	private const double BelowGroundMetres = 0.75;

	/// <summary>The task types that stand on the ground.</summary>
	private static readonly HashSet<string> Standing = new(StringComparer.Ordinal) { "HumanSoldier", "HumanPlayer" };

	private const string LogicCheck = "Logic";

	private static void CheckIds(MissionDocument document, List<MissionIssue> issues)
	{
		var owners = new Dictionary<int, MissionTask>();
		// Holds every non-negative id in the mission, the duplicates and out-of-range ones
		// included, so FreeId never hands out an id that some task already shows.
		HashSet<int> used = [.. document.EnumerateTasks().Select(t => t.Id).Where(id => id >= 0)];
		foreach (MissionTask task in document.EnumerateTasks())
		{
			int id = task.Id;
			if (id >= MissionDocument.MaximumTaskId)
			{
				issues.Add(new MissionIssue(IssueSeverity.Error, task,
					string.Create(CultureInfo.InvariantCulture, $"Id {id} is past the game's 4096-slot id table; scripts cannot find this object."))
				{
					Check = IdsCheck,
					Fixes = [new("Give It a Free Id", () =>
						FreeId(used) is { } free ? Claim(used, free, new SetIdentityCommand(document, task, task.Label, free)) : null)],
				});
				// An id of 4096 or more is reported only as out of range. It never goes into
				// owners, so it cannot also be reported as a duplicate.
				continue;
			}

			// Negative ids mean no id and are never compared. TryAdd succeeds for the first task
			// holding an id, so only the second and later holders are reported, and each one is
			// set against that first owner.
			if (id < 0 || owners.TryAdd(id, task))
			{
				continue;
			}

			MissionTask owner = owners[id];
			issues.Add(new MissionIssue(IssueSeverity.Error, task,
				string.Create(CultureInfo.InvariantCulture, $"Id {id} is already used by '{owner.Label}'; the game creates this one without an id."))
				{
					Check = IdsCheck,
					Fixes = [new("Give It a Free Id", () => FreeId(used) is { } free
						? Claim(used, free, new SetIdentityCommand(document, task, task.Label, free))
						: null)],
				});
		}
	}

	/// <summary>The first id from 1 that no task of the mission has, below the game's id table.</summary>
	private static int? FreeId(HashSet<int> used)
	{
		// Starts at 1 because the reference check below treats 0 and negative numbers as no
		// reference. If 4095 ids are taken, the method returns null and the fix does nothing.
		for (int id = 1; id < MissionDocument.MaximumTaskId; id++)
		{
			if (!used.Contains(id))
			{
				return id;
			}
		}

		return null;
	}

	/// <summary>Records that <paramref name="id"/> is taken, so fixes for two tasks do not hand out the same one.</summary>
	private static IEditorCommand? Claim(HashSet<int> used, int id, IEditorCommand command)
	{
		// The fix reserves its id only when it runs, not when the issue is made, so two fixes that
		// run one after another get different ids, such as 17 and then 18.
		_ = used.Add(id);
		return command;
	}

	/// <summary>A task whose values do not match its type's declaration.</summary>
	private static void CheckDeclarations(MissionDocument document, List<MissionIssue> issues)
	{
		foreach (MissionTask task in document.EnumerateTasks())
		{
			// Values are flagged only when the type has a declaration they failed to fit. A task
			// with no declaration keeps its unnamed values without a warning.
			if (task.UnnamedArguments is { Count: > 0 } && task.Declaration is not null)
			{
				issues.Add(new MissionIssue(IssueSeverity.Warning, task,
					$"Its values do not match the '{task.TypeName}' declaration, so they are kept as written and cannot be edited.")
				{
					Check = DeclarationCheck,
				});
			}
		}
	}

	/// <summary>A model the level does not define, on a task that is not a human: only where the level can say so.</summary>
	private static void CheckModels(MissionDocument document, IMissionFacts facts, List<MissionIssue> issues)
	{
		foreach (MissionTask task in document.EnumerateTasks())
		{
			// Humans are skipped, and so is the marker model, compared without regard to case.
			// Only a single non-empty string literal is checked. HasModel must say false outright;
			// an unknown answer (null) raises nothing.
			if (!task.TypeName.StartsWith("Human", StringComparison.Ordinal)
				&& task.FindParameter("Model") is { Arguments.Count: 1, Arguments: [QscStringLiteral { Value: { Length: > 0 } model }] }
				&& !string.Equals(model, EditorMarkerModel, StringComparison.OrdinalIgnoreCase)
				&& facts.HasModel(model) == false)
			{
				issues.Add(new MissionIssue(IssueSeverity.Warning, task,
					$"Its model '{model}' is not in the level: it is not drawn and nothing collides with it.")
				{
					Check = ModelCheck,
				});
			}
		}
	}

	/// <summary>A soldier or the player well above or below the level's ground: only where the level model is there to ask.</summary>
	private static void CheckGround(MissionDocument document, IMissionFacts facts, List<MissionIssue> issues)
	{
		foreach (MissionTask task in document.EnumerateTasks())
		{
			// Skips the task when the position is not three plain numbers or when the level
			// reports no ground under it. Z is the height axis, because it alone is compared with
			// the ground.
			if (!Standing.Contains(task.TypeName)
				|| task.FindParameter("Position") is not { Arguments.Count: 3 } position
				|| !ScriptValues.TryGetNumber(position.Arguments[0], out double x)
				|| !ScriptValues.TryGetNumber(position.Arguments[1], out double y)
				|| !ScriptValues.TryGetNumber(position.Arguments[2], out double z)
				|| facts.GroundUnder(new Vector3d(WorldUnits.ToMetres(x), WorldUnits.ToMetres(y), WorldUnits.ToMetres(z))) is not { } ground)
			{
				continue;
			}

			double above = WorldUnits.ToMetres(z) - ground;
			// A soldier passes from 0.75 m below to 2.5 m above the ground, both ends included. At
			// 3 m above, above is 3 and it is reported; at 0.5 m below, above is -0.5 and it
			// passes.
			if (above is <= AboveGroundMetres and >= -BelowGroundMetres)
			{
				continue;
			}

			issues.Add(new MissionIssue(IssueSeverity.Warning, task,
				above > 0
					? string.Create(CultureInfo.InvariantCulture, $"It stands {above:0.#} m above the ground: it drops when the level starts.")
					: string.Create(CultureInfo.InvariantCulture, $"It is {-above:0.#} m below the ground."))
			{
				Check = GroundCheck,
				Fixes = [new("Drop to Ground", () =>
					SetParameterCommand.Numbers(document, task, "Position", x, y, WorldUnits.FromMetres(ground)))],
			});
		}
	}

	/// <summary>
	/// Everything the validator finds in the mission, errors first and then in the order of
	/// <see cref="Checks"/>.
	/// </summary>
	public static IReadOnlyList<MissionIssue> Validate(MissionDocument document)
		=> Validate(document, null);

	/// <inheritdoc cref="Validate(MissionDocument)"/>
	/// <param name="facts">The level's answers; without it nothing depending on the level is checked.</param>
	public static IReadOnlyList<MissionIssue> Validate(MissionDocument document, IMissionFacts? facts)
	{
		ArgumentNullException.ThrowIfNull(document);

		var issues = new List<MissionIssue>();
		CheckIds(document, issues);
		CheckDeclarations(document, issues);
		CheckGraph(document, facts, issues);
		if (facts is not null)
		{
			CheckModels(document, facts, issues);
			CheckGround(document, facts, issues);
		}

		// Sorts by severity, highest value first, so the enum's numeric order decides which issues
		// lead; within a severity, issues follow the order of Checks. The order of the calls above
		// matters only as the tie-break inside one check, since OrderBy and ThenBy are stable.
		return [.. issues.OrderByDescending(issue => issue.Severity).ThenBy(issue => CheckOrder(issue.Check))];
	}

	private static int CheckOrder(string check)
	{
		for (int i = 0; i < Checks.Count; i++)
		{
			if (Checks[i].Name == check)
			{
				return i;
			}
		}

		// A check name not listed in Checks sorts after every listed one instead of failing.
		return Checks.Count;
	}

	/// <summary>
	/// Reports the expressions the game cannot read or resolve, then each task's wires and references,
	/// and, for a mission made for the original game, what only FentaTec has.
	/// </summary>
	private static void CheckGraph(MissionDocument document, IMissionFacts? facts, List<MissionIssue> issues)
	{
		// With no natives in the vocabulary, the unknown-name and unknown-call checks stay off.
		ScriptVocabulary vocabulary = facts?.Vocabulary ?? new ScriptVocabulary();
		// An empty vocabulary knows no natives, so every name and call would otherwise look
		// unknown and be reported.
		bool known = vocabulary.Natives.Count > 0;
		var catalogue = TaskCatalogue.Build(document.Declarations.Values, vocabulary);
		var graph = MissionGraph.Build(document, catalogue, vocabulary, facts?.Dialect ?? LevelExpressionDialect.Igi2);
		foreach (var expression in graph.Nodes.Values.OfType<ExpressionGraphNode>())
		{
			// Every expression node is taken to belong to a task node; the cast throws if its
			// owner is some other kind of node.
			MissionTask task = ((TaskGraphNode)graph.Nodes[expression.Owner.Item1]).Task;
			string where = $"Its {expression.Owner.Item2}";
			switch (expression.Kind)
			{
				case ExpressionNodeKind.UnresolvedField:
					issues.Add(Warn(task, ReferenceCheck,
						$"{where} reads {expression.Text}, which the mission does not have: that read is always 0."));
					break;
				case ExpressionNodeKind.Raw:
					issues.Add(Warn(task, LogicCheck,
						$"{where} is not an expression the game can read, so the game treats it as empty."));
					break;
				case ExpressionNodeKind.UnknownName:
					if (known)
					{
						issues.Add(Warn(task, LogicCheck,
							$"{where} names {expression.Text}, which the game does not know: it reads as 0."));
					}

					break;
				case ExpressionNodeKind.Call:
					if (known && expression.Native is null)
					{
						issues.Add(Warn(task, LogicCheck, $"{where} calls {expression.Text}, which the game does not have."));
					}

					break;
			}
		}

		foreach (var node in graph.TaskNodes)
		{
			CheckWires(graph, node, vocabulary, issues);
			CheckTaskReferences(document, node, issues);
		}

		if (facts?.Target == MissionTarget.Retail)
		{
			CheckRuntime(graph, vocabulary, facts, issues);
		}
	}

	/// <summary>
	/// What the mission says that a mission made for the original game cannot: a task type of its own, or a
	/// constant or call of its own.
	/// </summary>
	private static void CheckRuntime(MissionGraph graph, ScriptVocabulary vocabulary, IMissionFacts facts, List<MissionIssue> issues)
	{
		foreach (var node in graph.TaskNodes.Where(n => vocabulary.RuntimeOf(n.Task.TypeName) == ScriptRuntime.FentaTec))
		{
			issues.Add(Open(node.Task, $"It is a {node.Task.TypeName}, which only FentaTec has, but the mission is made for the original game."));
		}

		var offered = new HashSet<(GraphNodeKey Owner, string Text)>();
		foreach (var expression in graph.Nodes.Values.OfType<ExpressionGraphNode>()
			.Where(n => n.Kind is ExpressionNodeKind.Constant or ExpressionNodeKind.Call
				&& vocabulary.RuntimeOf(FieldName(n)) == ScriptRuntime.FentaTec))
		{
			// Reports each FentaTec-only name once for each owning task, even if that task uses the
			// name in several expressions.
			if (!offered.Add((expression.Owner.Item1, FieldName(expression))))
			{
				continue;
			}

			MissionTask task = ((TaskGraphNode)graph.Nodes[expression.Owner.Item1]).Task;
			issues.Add(Open(task, $"Its {expression.Owner.Item2} uses {FieldName(expression)}, which only FentaTec has, but the mission is made for the original game."));
		}

		MissionIssue Open(MissionTask task, string message) => new(IssueSeverity.Error, task, message)
		{
			Check = TargetCheck,
			Fixes = [new IssueFix("Make It FentaTec Only", facts.MakeFentaTecOnly)],
		};
	}

	/// <summary>
	/// Prefers the resolved native's name to the text as written, so the runtime lookup and the
	/// deduplication both use one spelling.
	/// </summary>
	internal static string FieldName(ExpressionGraphNode node) => node.Native?.Name ?? node.Text;

	/// <summary>
	/// What each link into a task reads — a field its producer does not export — and what its calls come
	/// to: the number of arguments wired to each native.
	/// </summary>
	private static void CheckWires(MissionGraph graph, TaskGraphNode node, ScriptVocabulary vocabulary, List<MissionIssue> issues)
	{
		foreach (var link in graph.Links.Where(l => l.To.Node == node.Key))
		{
			// Links from something other than a task, and links to the producer itself, export no
			// field, so there is nothing to check on them.
			if (graph.Nodes[link.From.Node] is not TaskGraphNode producer || link.From.Pin == "self")
			{
				continue;
			}

			// Only producer types whose fields the vocabulary lists are checked; an unlisted type
			// could export anything.
			if (vocabulary.TaskFields.ContainsKey(producer.Task.TypeName) && producer.Definition.Outputs.All(o => o.Name != link.From.Pin))
			{
				issues.Add(Warn(node.Task, ReferenceCheck,
					$"Its {link.To.Pin} reads {link.From.Pin} of {producer.Task}, which a {producer.Task.TypeName} does not export: that read is always 0."));
			}
		}

		foreach (var call in graph.Nodes.Values.OfType<ExpressionGraphNode>().Where(n => n.Owner.Item1 == node.Key && n.Kind == ExpressionNodeKind.Call && n.Native is not null))
		{
			// Counts the links wired into this call node as its arguments.
			int wired = graph.Links.Count(l => l.To.Node == call.Key);
			if (!call.Native!.Accepts(wired))
			{
				issues.Add(Warn(node.Task, LogicCheck,
					string.Create(CultureInfo.InvariantCulture, $"Its {call.Owner.Item2} calls {call.Text} with {wired} argument(s), which the game does not run as written.")));
			}
		}
	}

	/// <summary>A number an input names by task id has to name a task the mission has, of the family the pin is typed as.</summary>
	private static void CheckTaskReferences(MissionDocument document, TaskGraphNode node, List<MissionIssue> issues)
	{
		var byId = new Dictionary<int, MissionTask>();
		foreach (var input in node.Definition.Inputs.Where(p => p.Type.Kind == ScriptTypeKind.TaskRef))
		{
			if (node.Task.FindParameter(input.Name) is not { } parameter || !parameter.TryGetNumbers(out var arguments))
			{
				continue;
			}

			// The id table is built lazily, once for each task, and only when the task has a
			// reference input holding numbers.
			if (byId.Count == 0)
			{
				foreach (MissionTask task in document.EnumerateTasks().Where(t => t.Id >= 0))
				{
					// TryAdd keeps the first task that holds a duplicated id, the same one
					// CheckIds treats as the owner.
					_ = byId.TryAdd(task.Id, task);
				}
			}

			// Each number is cut to an int, so 12.7 names task 12. Zero and negatives stand for no
			// reference and are skipped.
			foreach (int id in arguments.Select(v => (int)v).Where(v => v > 0))
			{
				MissionTask task = node.Task;
				string pin = input.Name;
				if (!byId.TryGetValue(id, out var target))
				{
					issues.Add(Warn(task, ReferenceCheck,
						string.Create(CultureInfo.InvariantCulture, $"Its {pin} is task {id}, which the mission does not have: it drives nothing."))
						with
					{
						// Clears the reference with -1, which this check skips from then on.
						Fixes = [new("Clear the reference", () => SetParameterCommand.Numbers(document, task, pin, -1d))],
					});
				}
				else if (input.Type.Family is { } family && target.TypeName != family)
				{
					issues.Add(Warn(task, ReferenceCheck,
						$"Its {pin} is {target}, but it wants a {family}: the game finds nothing there."));
				}
			}
		}
	}

	private static MissionIssue Warn(MissionTask task, string check, string message)
		=> new(IssueSeverity.Warning, task, message) { Check = check };

	/// <summary>The checks <see cref="Validate(MissionDocument)"/> may report, for sources that must show what CAN be asked rather than only what was.</summary>
	public static IReadOnlyList<MissionCheck> Checks { get; } =
	[
		new MissionCheck(IdsCheck,
			"An id past the game's 4096-slot table, or used twice: the game makes the task but nothing can find it by id."),
		new MissionCheck(DeclarationCheck,
			"Values that do not match the task type's declaration: kept as written, but they cannot be edited."),
		new MissionCheck(ReferenceCheck,
			"A condition, a field read or a reference naming a task the mission does not have, or the wrong kind: it reads 0, or drives nothing."),
		new MissionCheck(LogicCheck,
			"An expression the game cannot read, or a call or name it does not know: the game treats it as empty, or reads 0."),
		new MissionCheck(ModelCheck,
			"A model the level does not have: the object is not drawn and nothing collides with it."),
		new MissionCheck(GroundCheck,
			"A soldier or pickup well above or below the ground: it falls when the level starts, or is buried."),
		new MissionCheck(TargetCheck,
			"Something the mission's target cannot run: FentaTec features in a mission made for the original game."),
	];
}
