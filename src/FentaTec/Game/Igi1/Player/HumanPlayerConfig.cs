using FentaTec.Core.Diagnostics;
using FentaTec.Engine.Resources;
using FentaTec.Game.Player;
using FentaTec.Scripting.Qvm;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.Igi1.Player;

/// <summary>
/// The player's gameplay parameters loaded from humanplayer.qvm: the general numbers, the
/// weapon cycle, the weapon categories and the ammo limits. The script hands them back
/// through four natives registered here.
/// </summary>
public sealed class HumanPlayerConfig
{
    private const string LogCategory = "Player";

    public const string ScriptResource = "LOCAL:humanplayer/humanplayer.qvm";
    public const string DefineGeneralNative = "DefineHumanPlayerGeneral";
    public const string DefineWeaponCycleNative = "DefineHumanPlayerWeaponCycle";
    public const string DefineWeaponCategoryNative = "DefineHumanPlayerWeaponCategory";
    public const string DefineAmmoLimitNative = "DefineHumanPlayerAmmoLimit";

    /// <summary>The prefixes of the script's weapon- and ammo-id placeholder symbols.</summary>
    public const string WeaponIdPrefix = "WEAPON_ID_";
    public const string AmmoIdPrefix = "AMMO_ID_";

    private readonly IFentaTecLogger _logger;
    private readonly List<int> _weaponCycle = [];
    private readonly List<HumanPlayerWeaponCategory> _categories = [];
    private readonly Dictionary<int, int> _ammoLimits = [];
    private readonly Dictionary<string, int> _placeholderIds = new(StringComparer.Ordinal);

    public HumanPlayerConfig(IFentaTecLogger? logger = null) => _logger = logger ?? NullLogger.Instance;

    /// <summary>The loaded general parameters; null until the script has defined them.</summary>
    public HumanPlayerParameters? Parameters { get; private set; }
    public IReadOnlyList<int> WeaponCycle => _weaponCycle;
    public IReadOnlyList<HumanPlayerWeaponCategory> Categories => _categories;

    /// <summary>Ammo limits, id to rounds carried.</summary>
    public IReadOnlyDictionary<int, int> AmmoLimits => _ammoLimits;

    /// <summary>
    /// The weapon- and ammo-id placeholder symbols the script reads that had no value
    /// registered, with the numbers Load gave them, counting from 1 in symbol order.
    /// </summary>
    public IReadOnlyDictionary<string, int> PlaceholderIds => _placeholderIds;

    /// <summary>
    /// Must run before Load: the script calls these natives while it runs.
    /// </summary>
    public void Register(NativeRegistry natives)
    {
        ArgumentNullException.ThrowIfNull(natives);
        natives.RegisterFunction(DefineGeneralNative, DefineGeneral, 0, QvmValueKind.Integer);
        natives.RegisterFunction(DefineWeaponCycleNative, DefineWeaponCycle, 0, QvmValueKind.Integer);
        natives.RegisterFunction(DefineWeaponCategoryNative, DefineWeaponCategory, 0, QvmValueKind.Integer);
        natives.RegisterFunction(DefineAmmoLimitNative, DefineAmmoLimit, 0, QvmValueKind.Integer);
    }

    /// <summary>
    /// Runs humanplayer.qvm under the registry's natives and captures what it hands back.
    /// A missing resource, a malformed script or a script fault is fatal.
    /// </summary>
    public void Load(ResourceRegistry resources, NativeRegistry natives)
    {
        ArgumentNullException.ThrowIfNull(resources);
        ArgumentNullException.ThrowIfNull(natives);
        // Load clears everything first, so a reload never mixes with earlier results; Parameters
        // stays null if the script never calls DefineGeneral.
        _weaponCycle.Clear();
        _categories.Clear();
        _ammoLimits.Clear();
        _placeholderIds.Clear();
        Parameters = null;
        if (!resources.TryLoad(ScriptResource, out ReadOnlyMemory<byte> program))
        {
            throw new EngineFatalException("HumanPlayer_LoadParameters: Couldn't load script \"" + ScriptResource + "\"");
        }

        QvmProgram qvm;
        try { qvm = QvmProgram.Read(program); }
        catch (QvmFormatException e) { throw new EngineFatalException("Couldn't load script: " + ScriptResource, e); }

        // Placeholder ids must be registered before the interpreter starts, since the script reads
        // them as it runs.
        DeclareWeaponAndAmmoIds(qvm, natives);
        QvmInterpreter machine = new(qvm, natives);
        QvmError error = machine.Run();
        if (error != QvmError.None)
        {
            throw new EngineFatalException($"{ScriptResource} faulted with {error}: {machine.ErrorMessage}");
        }
        _logger.Information(LogCategory, $"Player parameters loaded: {_weaponCycle.Count} weapon(s) in the cycle, " +
            $"{_categories.Count} categor(ies), {_ammoLimits.Count} ammo limit(s).");
    }

    /// <summary>
    /// Gives every unregistered WEAPON_ID_*/AMMO_ID_* symbol an integer, counting from 1 in
    /// symbol order, records the pairs and warns when any were numbered.
    /// </summary>
    private void DeclareWeaponAndAmmoIds(QvmProgram program, NativeRegistry natives)
    {
        int next = 1;
        foreach (string symbol in program.SymbolNames)
        {
            // Null entries in the symbol list are skipped.
            if (symbol is null) continue;
            if (!symbol.StartsWith(WeaponIdPrefix, StringComparison.Ordinal)
                && !symbol.StartsWith(AmmoIdPrefix, StringComparison.Ordinal))
                continue;
            // A symbol with a registered value keeps it and does not use up a number.
            if (natives.Contains(symbol)) continue;
            natives.RegisterConstant(symbol, next);
            _placeholderIds[symbol] = next;
            // Numbers stay consecutive over the symbols numbered, e.g. three unregistered symbols
            // get 1, 2 and 3.
            next++;
        }
        if (_placeholderIds.Count > 0)
        {
            _logger.Warning(LogCategory, $"{_placeholderIds.Count} weapon/ammo id(s) had no registered value and " +
                "were numbered by symbol order; the weapon system owns the real ones.");
        }
    }

    private QvmValue DefineGeneral(QvmCallContext call)
    {
        // Always 43 values; extra arguments past 43 are ignored.
        float[] values = new float[43];
        for (int i = 0; i < values.Length; i++)
        {
            // A short call leaves the tail at zero.
            values[i] = i < call.ArgumentCount ? call.GetSingle(i) : 0f;
        }
        Parameters = new HumanPlayerParameters(values);
        return QvmValue.FromInt32(1);
    }

    private QvmValue DefineWeaponCycle(QvmCallContext call)
    {
        // Each call replaces the previous cycle rather than appending.
        _weaponCycle.Clear();
        for (int i = 0; i < call.ArgumentCount; i++) _weaponCycle.Add(call.GetInt32(i));
        return QvmValue.FromInt32(1);
    }

    private QvmValue DefineWeaponCategory(QvmCallContext call)
    {
        _categories.Clear();
        int index = 0;
        // Reads at most nine categories, each a count followed by that many ids; a count running
        // past the end stops at the last argument.
        while (_categories.Count < 9 && index < call.ArgumentCount)
        {
            int ids = call.GetInt32(index++);
            List<int> members = [];
            for (int i = 0; i < ids && index < call.ArgumentCount; i++) members.Add(call.GetInt32(index++));
            _categories.Add(new HumanPlayerWeaponCategory(members));
        }
        return QvmValue.FromInt32(1);
    }

    private QvmValue DefineAmmoLimit(QvmCallContext call)
    {
        _ammoLimits.Clear();
        // Arguments are read as id, limit pairs; an odd trailing argument is ignored and a
        // repeated id keeps its last limit.
        for (int i = 0; i + 1 < call.ArgumentCount; i += 2)
            _ammoLimits[call.GetInt32(i)] = call.GetInt32(i + 1);
        return QvmValue.FromInt32(1);
    }
}
