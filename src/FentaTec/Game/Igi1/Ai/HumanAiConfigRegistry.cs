/*
 * Keeps one AI configuration row and one derived AiCombatParameters snapshot for each pairing of
 * 29 AI types and 3 difficulties, in three parallel 87-slot arrays that share one index. Load runs
 * the settings QVM script with the caller's natives, then walks the task tree for item rows and
 * records them in _declared. FillGaps then rebuilds _rows and _resolved, putting a default row
 * wherever nothing was declared. Item, Parameters and IsDeclared read those arrays. Because the
 * constructor also calls FillGaps, the lookups return defaults even before any Load.
 */
using FentaTec.Core.Diagnostics;
using FentaTec.Engine.Resources;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Ai;
using FentaTec.Scripting.Qvm;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.Igi1.Ai;

/// <summary>
/// Player-facing registry over <c>common/ai/settings.qvm</c>.
///
/// Values are recorded in <see cref="HumanAiConfigItemTask"/> rows and resolved into
/// <see cref="AiCombatParameters"/> snapshots through this registry.
/// </summary>
public sealed class HumanAiConfigRegistry
{
    public const string ScriptResource = "LOCAL:common/ai/settings.qvm";
    public const string ConfigType = "HumanAIConfig";
    public const string ConfigItemType = "HumanAIConfigItem";
    public const int AiTypeCount = 29;
    public const int DifficultyCount = 3;

    /// <summary>
    /// Position in this array is the AiDifficulty value, so ParseDifficulty and NameOf convert by
    /// index alone.
    /// </summary>
    private static readonly string[] DifficultyNames = ["GD_1", "GD_2", "GD_3"];
    private const string LogCategory = "Ai";

    private readonly IFentaTecLogger _logger;
    /// <summary>
    /// Holds only rows found in the tree; null slots mark pairs the script did not declare and are
    /// what DeclaredRowCount and DefaultedRowCount count.
    /// </summary>
    private readonly HumanAiConfigItemTask?[] _declared = new HumanAiConfigItemTask?[AiTypeCount * DifficultyCount];
    private readonly HumanAiConfigItemTask[] _rows = new HumanAiConfigItemTask[AiTypeCount * DifficultyCount];
    /// <summary>
    /// Rebuilt together with _rows by FillGaps, so each snapshot is derived from the row in the
    /// same slot.
    /// </summary>
    private readonly AiCombatParameters[] _resolved = new AiCombatParameters[AiTypeCount * DifficultyCount];

    public HumanAiConfigRegistry(IFentaTecLogger? logger = null)
    {
        _logger = logger ?? NullLogger.Instance;
        // Fills every slot with defaults so Item and Parameters never return null before Load.
        FillGaps();
    }

    public int DeclaredRowCount => _declared.Count(row => row is not null);
    public int DefaultedRowCount => _declared.Length - DeclaredRowCount;

    public static void RegisterTypes(TaskTypeRegistry types, TaskType? parent = null)
    {
        ArgumentNullException.ThrowIfNull(types);
        types.Register<HumanAiConfigTask>(ConfigType, parent);
        types.Register<HumanAiConfigItemTask>(ConfigItemType, parent);
    }

    public static AiDifficulty? ParseDifficulty(string? name)
    {
        // An unknown or null name gives -1 and so null; for example "GD_2" gives index 1.
        int index = Array.IndexOf(DifficultyNames, name);
        return index >= 0 ? (AiDifficulty)index : null;
    }

    public static string NameOf(AiDifficulty difficulty)
        => (int)difficulty is >= 0 and < DifficultyCount
            ? DifficultyNames[(int)difficulty]
            : throw new ArgumentOutOfRangeException(nameof(difficulty));

    /// <summary>
    /// Executes AI settings against caller-owned step natives and collects rows below <paramref name="tree"/>'s
    /// root.
    /// </summary>
    public int Load(ResourceRegistry resources, NativeRegistry natives, TaskTree tree)
    {
        ArgumentNullException.ThrowIfNull(resources);
        ArgumentNullException.ThrowIfNull(natives);
        ArgumentNullException.ThrowIfNull(tree);

        // Clears previous declarations so pairs missing from this run fall back to defaults; if a
        // later step throws, _rows and _resolved keep what the previous FillGaps built.
        Array.Clear(_declared);

        if (!resources.TryLoad(ScriptResource, out ReadOnlyMemory<byte> programBytes))
        {
            throw new EngineFatalException($"Couldn't load script: {ScriptResource}");
        }

        QvmProgram program;
        try { program = QvmProgram.Read(programBytes); }
        catch (QvmFormatException fault) { throw new EngineFatalException($"Couldn't load script: {ScriptResource}", fault); }

        var vm = new QvmInterpreter(program, natives);
        QvmError faultCode = vm.Run();
        // Any fault code aborts the whole load before the tree is read.
        if (faultCode != QvmError.None)
        {
            throw new EngineFatalException($"{ScriptResource} faulted with {faultCode}: {vm.ErrorMessage}");
        }

        // Collect must run before FillGaps so the gaps are filled around the newly collected
        // declarations.
        Collect(tree.Root);
        FillGaps();
        _logger.Information(LogCategory, $"Registered {DeclaredRowCount} AI configuration row(s); {DefaultedRowCount} defaulted.");
        return DeclaredRowCount;
    }

    public HumanAiConfigItemTask Item(AiType type, AiDifficulty difficulty) => _rows[IndexOf(type, difficulty)];
    public AiCombatParameters Parameters(AiType type, AiDifficulty difficulty) => _resolved[IndexOf(type, difficulty)];
    public bool IsDeclared(AiType type, AiDifficulty difficulty) => _declared[IndexOf(type, difficulty)] is not null;

    private static int IndexOf(AiType type, AiDifficulty difficulty)
    {
        int typeIndex = (int)type;
        int difficultyIndex = (int)difficulty;
        ArgumentOutOfRangeException.ThrowIfNegative(typeIndex);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(typeIndex, AiTypeCount);
        ArgumentOutOfRangeException.ThrowIfNegative(difficultyIndex);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(difficultyIndex, DifficultyCount);
        // Type-major layout: type 2 with difficulty index 2 lands at 2 + 3 * 2 = 8, and the last
        // slot is 2 + 3 * 28 = 86.
        return difficultyIndex + (DifficultyCount * typeIndex);
    }

    private void Collect(GameTask task)
    {
        foreach (GameTask child in task.Children)
        {
            // Rows whose type or difficulty did not resolve are skipped; a later row for the same
            // pair, in depth-first order, overwrites an earlier one.
            if (child is HumanAiConfigItemTask row && row.ResolvedType is { } type && row.ResolvedDifficulty is { } difficulty)
            {
                _declared[IndexOf(type, difficulty)] = row;
            }

            // Recurses into every child, matched rows included, so rows nested at any depth are
            // found.
            Collect(child);
        }
    }

    private void FillGaps()
    {
        for (int typeIndex = 0; typeIndex < AiTypeCount; typeIndex++)
        {
            for (int difficultyIndex = 0; difficultyIndex < DifficultyCount; difficultyIndex++)
            {
                int index = difficultyIndex + (DifficultyCount * typeIndex);
                // A default row has only its type and difficulty names set here.
                _rows[index] = _declared[index] ?? new HumanAiConfigItemTask
                {
                    AiTypeName = AiScriptApi.TypeName((AiType)typeIndex),
                    DifficultyName = DifficultyNames[difficultyIndex],
                };
                // A new snapshot is built for every slot on each call, declared or not.
                _resolved[index] = new AiCombatParameters(_rows[index]);
            }
        }
    }
}
