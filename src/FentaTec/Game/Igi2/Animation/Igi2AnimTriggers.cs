using FentaTec.Core.Diagnostics;
using FentaTec.Engine.Resources;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Igi2.Scripting;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.Igi2.Animation;

/// <summary>
/// <c>animtrigger.qvm</c>'s catalogue, read once: the trigger types the content
/// declares.
/// </summary>
/// <remarks>
/// The script declares its types through one native,
/// <c>DefineAnimTrigger</c>.
/// </remarks>
public sealed class Igi2AnimTriggers
{
	/// <summary>The script's resource path.</summary>
	public const string Script = "LOCAL:animtrigger/animtrigger.qvm";

	/// <summary>The native the script declares each trigger type with — <c>DefineAnimTrigger(type, taskType, …)</c>.</summary>
	public const string DefineNative = "DefineAnimTrigger";

	/// <summary>The log category.</summary>
	private const string LogCategory = "AnimTrigger";
	private readonly IFentaTecLogger _logger;
	private readonly List<Igi2AnimTriggerType> _types = [];
	private readonly Dictionary<string, int> _typeIds = new(StringComparer.Ordinal);

	/// <summary>An instance logging to <paramref name="logger"/>, or nowhere.</summary>
	/// <param name="logger">The scope the catalogue narrates into; null narrates nowhere.</param>
	public Igi2AnimTriggers(IFentaTecLogger? logger = null) => _logger = logger ?? NullLogger.Instance;

	/// <summary>The declared types, in declaration order.</summary>
	public IReadOnlyList<Igi2AnimTriggerType> Types => _types;

	/// <summary>
	/// Registers the script's constants and its one native.
	/// </summary>
	/// <param name="natives">The native registry.</param>
	/// <param name="types">The session's task-type registry.</param>
	/// <remarks>
	/// Before the script runs. The task types the script names are taken from
	/// the registry, or declared there when missing.
	/// </remarks>
	public void Register(NativeRegistry natives, TaskTypeRegistry types)
	{
		ArgumentNullException.ThrowIfNull(natives);
		ArgumentNullException.ThrowIfNull(types);
		foreach (var (name, id) in Igi2HumanAnimTrigger.Constants)
			natives.RegisterConstant(name, id);

		// Reusing an existing type keeps its id stable across sessions; only missing names are
		// declared, with no parameters.
		foreach (var (constant, name) in TaskTypes)
		{
			var type = types.TryGet(name, out var existing)
				? existing
				: types.Declare(name, []);
			// Kept so IsAnsweredBy can compare a task type name against the id a trigger records.
			_typeIds[name] = type.Id;
			natives.RegisterConstant(constant, type.Id);
		}

		natives.RegisterFunction(DefineNative, Define);
	}

	/// <summary>The task types the script names: constant → type name.</summary>
	private static readonly (string Constant, string Name)[] TaskTypes =
	[
		("TASKTYPE_HUMAN", "Human"),
		("TASKTYPE_HUMANPLAYER", "HumanPlayer"),
		("TASKTYPE_HUMANSOLDIER", "HumanSoldier"),
		("TASKTYPE_ANIMSOUND", "AnimSound"),
	];

	/// <summary>
	/// Runs the script, leaving <see cref="Types"/> populated.
	/// </summary>
	/// <param name="resources">The resource registry.</param>
	/// <param name="natives">The native registry.</param>
	public void Load(ResourceRegistry resources, NativeRegistry natives)
	{
		// Clearing first makes a second Load replace the catalogue instead of appending
		// duplicates.
		_types.Clear();

		Igi2SessionScript.Run(resources, natives, Script);

		_logger.Information(LogCategory, $"{_types.Count} anim trigger types read.");
	}

	/// <summary>The declared type with the given id, or <see langword="false"/> when the catalogue has none.</summary>
	public bool TryGet(int id, out Igi2AnimTriggerType type)
	{
		// A linear scan that returns the first match, so if the script declares an id twice, the
		// earlier declaration wins.
		foreach (var entry in _types)
		{
			if (entry.Id == id)
			{
				type = entry;
				return true;
			}
		}

		type = null!;
		return false;
	}

	/// <summary>True when a task of <paramref name="taskType"/> will answer a <paramref name="type"/> trigger.</summary>
	public bool IsAnsweredBy(Igi2AnimTriggerType type, string taskType)
	{
		ArgumentNullException.ThrowIfNull(type);
		// A task type name not seen by Register never answers, whatever the trigger holds.
		return _typeIds.TryGetValue(taskType, out var id) && id == type.TaskType;
	}

	private QvmValue Define(QvmCallContext call)
	{
		// The first two arguments are the id and the task type; any further ones become the
		// parameters, and fewer than two arguments gives an empty list.
		var parameters = new QvmValue[Math.Max(call.ArgumentCount - 2, 0)];
		for (var i = 0; i < parameters.Length; i++)
			parameters[i] = call.GetValue(i + 2);

		// The task type is cut to its low 16 bits before storing, so IsAnsweredBy compares only
		// those bits.
		_types.Add(new Igi2AnimTriggerType(call.GetInt32(0), call.GetInt32(1) & 0xFFFF, parameters));
		// Always reports success to the script.
		return QvmValue.FromInt32(1);
	}
}
