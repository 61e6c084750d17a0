using GarnoVik.Core.Diagnostics;
using GarnoVik.Engine.Resources;
using GarnoVik.Engine.Vfs;
using GarnoVik.Scripting.Qvm;
using GarnoVik.Scripting.Runtime;

namespace GarnoVik.Game.Weapons;

/// <summary>
/// Catalogue of ammunition types declared by the
/// <c>LOCAL:ammo/&lt;typeId&gt;/ammo.qvm</c> scripts.
///
/// <para>Every subdirectory of <c>LOCAL:ammo</c> has its <c>ammo.qvm</c> run through the
/// QVM interpreter, which is expected to call <c>DefineAmmoType</c>.  Each call files the
/// result into the catalogue; the engine then asks the catalogue which round an ammo id,
/// script id or calibre resolves to.</para>
/// </summary>
public sealed class AmmoTypeRegistry
{
    private const string LogCategory = "Weapons";

    /// <summary>Native name scripts call to declare a round.</summary>
    public const string DefineNative = "DefineAmmoType";

    /// <summary>VFS directory the content is enumerated from.</summary>
    public const string AmmoDirectory = "LOCAL:ammo";

    /// <summary>Per-type manifest loaded inside <see cref="AmmoDirectory"/>.</summary>
    public const string AmmoScriptName = "ammo.qvm";

    /// <summary>
    /// Calibre ids at and above this are the "special" calibre band.
    /// </summary>
    public const int FirstSpecialCalibre = 10_000;

    /// <summary>
    /// Only Define writes these; Load clears them first, so the catalogue holds only what the last
    /// Load declared.
    /// </summary>
    private readonly IGarnoVikLogger _logger;
    private readonly List<AmmoType> _types = [];
    private readonly Dictionary<int, AmmoType> _byId = [];
    private readonly Dictionary<int, AmmoType> _byCalibre = [];

    /// <summary>Creates a registry. <paramref name="logger"/> defaults to the no-op logger.</summary>
    public AmmoTypeRegistry(IGarnoVikLogger? logger = null)
    {
        _logger = logger ?? NullLogger.Instance;
    }

    /// <summary>All declared types, in declaration order.</summary>
    public IReadOnlyList<AmmoType> Types => _types;

    /// <summary>Types keyed by ammo id.</summary>
    public IReadOnlyDictionary<int, AmmoType> ById => _byId;

    /// <summary>Registers the <see cref="DefineNative"/> native. Call before <see cref="Load"/>.</summary>
    /// <param name="natives">The resource-style native registry to add the native to.</param>
    public void Register(NativeRegistry natives)
    {
        ArgumentNullException.ThrowIfNull(natives);
        natives.RegisterFunction(DefineNative, Define, 0, QvmValueKind.Integer);
    }

    /// <summary>
    /// Runs every ammo script under <see cref="AmmoDirectory"/>, in ordinal order of
    /// their directory names.
    /// </summary>
    public int Load(
        VirtualFileSystem fileSystem,
        ResourceRegistry resources,
        NativeRegistry natives)
    {
        ArgumentNullException.ThrowIfNull(fileSystem);
        ArgumentNullException.ThrowIfNull(resources);
        ArgumentNullException.ThrowIfNull(natives);

        // Reset so a second Load rebuilds the catalogue rather than adding duplicates; ids owned
        // by the previous run would otherwise keep winning through TryAdd.
        _types.Clear();
        _byId.Clear();
        _byCalibre.Clear();

        List<string> directories = [.. fileSystem.EnumerateDirectories(AmmoDirectory)];

        // Ordinal sort fixes declaration order independent of how the file system enumerates, so
        // which duplicate id or calibre wins stays the same on every run.
        directories.Sort(StringComparer.Ordinal);

        // Reused across iterations as the out target of TryLoad.
        ReadOnlyMemory<byte> bytes = default;

        foreach (string directory in directories)
        {
            string script = directory + "/" + AmmoScriptName;

            // A missing script is fatal rather than skipped, so every ammo directory must hold an
            // ammo.qvm.
            if (!resources.TryLoad(script, out bytes))
            {
                throw new EngineFatalException(
                    "AmmoType_Open(): Couldn't load script: " + script);
            }

            QvmProgram program;

            try
            {
                program = QvmProgram.Read(bytes);
            }
            catch (QvmFormatException e)
            {
                throw new EngineFatalException(
                    "AmmoType_Open(): Couldn't load script: " + script, e);
            }

            // Each script gets its own interpreter but shares the native registry, so constants
            // registered by earlier scripts are visible to later ones.
            QvmInterpreter vm = new(program, natives);

            // The script runs once and any fault is fatal.
            QvmError status = vm.Run();

            // Any status other than Success aborts loading; types declared before the fault stay
            // in the lists until the exception propagates.
            if (status != QvmError.Success)
            {
                throw new EngineFatalException(
                    $"{script} faulted with {status}: {vm.ErrorMessage}");
            }
        }

        _logger.Information(LogCategory,
            $"Registered {_types.Count} ammunition type(s).");

        // Counts every Define call, including duplicates that lost the id or calibre lookup.
        return _types.Count;
    }

    /// <summary>Looks a round up by ammo id.</summary>
    public bool TryGet(int ammoId, out AmmoType type)
    {
        return _byId.TryGetValue(ammoId, out type!);
    }

    /// <summary>Looks a round up by its script directory name (e.g. <c>"714_01_0"</c>).</summary>
    public bool TryGetByScriptId(string scriptId, out AmmoType type)
    {
        ArgumentException.ThrowIfNullOrEmpty(scriptId);

        // Linear scan in declaration order, case-insensitive, so the first declared match is
        // returned; an unmatched id leaves type null and returns false.
        type = _types.FirstOrDefault(candidate =>
            string.Equals(candidate.ScriptId, scriptId, StringComparison.OrdinalIgnoreCase))!;

        return type is not null;
    }

    /// <summary>
    /// The round a calibre id fires.  This is a direct lookup; a calibre
    /// with no declared round resolves to <c>false</c>.
    /// </summary>
    public bool TryGetByCalibre(int calibreId, out AmmoType type)
    {
        return _byCalibre.TryGetValue(calibreId, out type!);
    }

    /// <summary>
    /// Argument slots 0 to 14 are positional; reordering them here changes what every ammo script
    /// declares.
    /// </summary>
    private QvmValue Define(QvmCallContext call)
    {
        string scriptId = call.GetString(1);

        AmmoType type = new()
        {
            Index = _types.Count,
            AmmoId = call.GetInt32(0),
            ScriptId = scriptId,
            DisplayName = call.GetString(2),
            Description = call.GetString(3),
            CalibreId = call.GetInt32(4),
            MassInGrams = call.GetSingle(5),
            NearColour = new TracerColour(
                call.GetInt32(6), call.GetInt32(7), call.GetInt32(8)),
            FarColour = new TracerColour(
                call.GetInt32(9), call.GetInt32(10), call.GetInt32(11)),
            DrawsTracer = call.GetInt32(12) != 0,
            Model = call.GetString(13),
            Sound = call.GetString(14),
        };

        // Index equals the position in the list because it is taken from the count just before the
        // add.
        _types.Add(type);

        // First declaration owns the id/calibre.
        _byId.TryAdd(type.AmmoId, type);
        // A later round with the same calibre is still listed in Types and ById-independent
        // lookups, but TryGetByCalibre keeps returning the first.
        _byCalibre.TryAdd(type.CalibreId, type);

        // Content selects rounds by dir-name constant; expose those.
        if (scriptId.Length > 0 && !call.Interpreter.Natives.Contains(scriptId))
        {
            // Skipped when the name already exists, so the first script to use a directory name,
            // or any native of that name, keeps it.
            call.Interpreter.Natives.RegisterConstant(scriptId, type.AmmoId);
        }

        // Returns 1 for every call; callers cannot tell a duplicate from a fresh declaration.
        return QvmValue.FromInt32(1);
    }
}
