using FentaTec.Core.Diagnostics;
using FentaTec.Engine.Resources;
using FentaTec.Engine.Vfs;
using FentaTec.Scripting.Qvm;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.Weapons;

/// <summary>
/// The ammunition-type table: the per-ammo <c>ammo.qvm</c> scripts each call
/// <c>DefineAmmoType</c> once, building the table that weapon projectiles and the runtime
/// consult — each type's tunables, optionally surfaced under its script id so gameplay
/// code can read e.g. <c>ARMOUR_PIERCING</c>. Loaded once at boot; no per-level work
/// (<c>AmmoType_Open</c>).
/// </summary>
public sealed class AmmoTypeRegistry(IFentaTecLogger? logger = null)
{
	/// <summary>The logging category's name.</summary>
	private const string LogCategory = "Weapons";

	/// <summary>The native that records one ammunition type.</summary>
	public const string DefineNative = "DefineAmmoType";

	/// <summary>The VFS subtree the per-ammo directories live in.</summary>
	public const string AmmoDirectory = "LOCAL:ammo";

	/// <summary>The script each ammo directory holds.</summary>
	public const string AmmoScriptName = "ammo.qvm";

	/// <summary>The calibre number the special-ammo range begins at.</summary>
	public const int FirstSpecialCalibre = 10000;

	/// <summary>The logger to use.</summary>
	private readonly IFentaTecLogger _logger = logger ?? NullLogger.Instance;

	/// <summary>Every registered ammunition type, in load order (a type's <c>Index</c>).</summary>
	private readonly List<AmmoType> _types = [];

	/// <summary>Every registered ammunition type by its id.</summary>
	private readonly Dictionary<int, AmmoType> _byId = [];

	/// <summary>Every registered ammunition type by its calibre number.</summary>
	private readonly Dictionary<int, AmmoType> _byCalibre = [];

	/// <summary>Gets the registered ammunition types, in load order.</summary>
	public IReadOnlyList<AmmoType> Types => _types;

	/// <summary>Gets the registered ammunition types keyed by id.</summary>
	public IReadOnlyDictionary<int, AmmoType> ById => _byId;

	/// <summary>Registers <see cref="DefineNative"/> on the engine native registry.</summary>
	public void Register(NativeRegistry natives)
	{
		ArgumentNullException.ThrowIfNull(natives);
		natives.RegisterFunction(DefineNative, Define, argumentCount: 0, returnType: default);
	}

	/// <summary>
	/// Builds the table from the ammunition scripts: every <c>LOCAL:ammo/*/ammo.qvm</c>, run
	/// directory-sorted so the load order is stable across hosts. Must be driven only after
	/// <see cref="Register"/> has wired the registry's native onto the native registry.
	/// </summary>
	/// <returns>How many ammunition types were registered.</returns>
	public int Load(VirtualFileSystem fileSystem, ResourceRegistry resources, NativeRegistry natives)
	{
		ArgumentNullException.ThrowIfNull(fileSystem);
		ArgumentNullException.ThrowIfNull(resources);
		ArgumentNullException.ThrowIfNull(natives);

		// A reload starts from an empty table, so indices restart at zero and no type from an
		// earlier load survives.
		_types.Clear();
		_byId.Clear();
		_byCalibre.Clear();

		List<string> directories = [.. fileSystem.EnumerateDirectories(AmmoDirectory)];
		// Ordinal sort fixes the run order regardless of how the file system enumerates, so each
		// type's Index is the same on every host.
		directories.Sort(StringComparer.Ordinal);

		foreach (string directory in directories)
		{
			// Every ammo directory must hold this script; a missing one stops the boot rather than
			// leaving a gap in the table.
			string scriptPath = directory + "/" + AmmoScriptName;
			if (!resources.TryLoad(scriptPath, out ReadOnlyMemory<byte> script))
				throw new EngineFatalException($"AmmoType_Open(): Couldn't load script: {scriptPath}");

			QvmInterpreter interpreter;
			try
			{
				// A malformed script is rethrown as fatal with its path, so the failing ammo
				// directory is named in the error.
				interpreter = new QvmInterpreter(QvmProgram.Read(script), natives);
			}
			catch (QvmFormatException cause)
			{
				throw new EngineFatalException($"AmmoType_Open(): Couldn't load script: {scriptPath}", cause);
			}

			// Running the script is what calls DefineAmmoType; a fault in any one script aborts
			// the whole load.
			QvmError error = interpreter.Run();
			if (error != QvmError.None)
				throw new EngineFatalException($"{scriptPath} faulted with {error}: {interpreter.ErrorMessage}");
		}

		_logger.Information(LogCategory, $"Registered {_types.Count} ammunition type(s).");
		return _types.Count;
	}

	/// <summary>Looks up an ammunition type by id.</summary>
	public bool TryGet(int ammoId, out AmmoType type) => _byId.TryGetValue(ammoId, out type!);

	/// <summary>Looks up an ammunition type by its script id.</summary>
	public bool TryGetByScriptId(string scriptId, out AmmoType type)
	{
		ArgumentException.ThrowIfNullOrEmpty(scriptId);

		// A linear scan, case-insensitive, over load order: the first matching type wins when two
		// share a script id.
		type = _types.FirstOrDefault(candidate => string.Equals(candidate.ScriptId, scriptId, StringComparison.OrdinalIgnoreCase))!;
		return type is not null;
	}

	/// <summary>Looks up an ammunition type by its calibre number (a weapon's <c>CalibreId</c>).</summary>
	public bool TryGetByCalibre(int calibreId, out AmmoType type) => _byCalibre.TryGetValue(calibreId, out type!);

	/// <summary>The <c>DefineAmmoType</c> native: records one type and, when its ammo script
	/// carries a script id, surfaces that id as a script constant too.</summary>
	private QvmValue Define(QvmCallContext call)
	{
		// Argument 0 is the id, 1 the script id; arguments 6-8 and 9-11 are the near and far
		// tracer colour components.
		string scriptId = call.GetString(1);
		AmmoType record = new()
		{
			Index = _types.Count,
			AmmoId = call.GetInt32(0),
			ScriptId = scriptId,
			DisplayName = call.GetString(2),
			Description = call.GetString(3),
			CalibreId = call.GetInt32(4),
			MassInGrams = call.GetSingle(5),
			NearColour = new TracerColour(call.GetInt32(6), call.GetInt32(7), call.GetInt32(8)),
			FarColour = new TracerColour(call.GetInt32(9), call.GetInt32(10), call.GetInt32(11)),
			DrawsTracer = call.GetInt32(12) != 0,
			Model = call.GetString(13),
			Sound = call.GetString(14),
		};

		// The list keeps every call, even duplicates; the id and calibre maps keep only the first
		// type for a key, since TryAdd never overwrites.
		_types.Add(record);
		_byId.TryAdd(record.AmmoId, record);
		_byCalibre.TryAdd(record.CalibreId, record);

		// The (optional) script id also becomes a constant so the gameplay scripts can
		// reference the type by its script name. Only when not already bound — an ammo type
		// can't claim a name another native owns.
		if (scriptId.Length > 0 && !call.Interpreter.Natives.Contains(scriptId))
			call.Interpreter.Natives.RegisterConstant(scriptId, record.AmmoId);

		// The native always reports success to the script.
		return QvmValue.FromInt32(1);
	}
}
