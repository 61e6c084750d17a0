using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using GarnoVik.Core.Diagnostics;
using GarnoVik.Scripting.Qvm;
using GarnoVik.Scripting.Runtime;

namespace GarnoVik.Game.Config;

/// <summary>
/// Loads <c>config.qvm</c> into a <see cref="GameConfig"/>.
/// </summary>
/// <remarks>
/// Nothing here parses the script. <see cref="QvmProgram.Read"/> reads
/// its container, the interpreter runs it, and this class records each
/// native the script calls.
/// </remarks>
public sealed class ConfigScript
{
    private const string LogCategory = "Config";

    /// <summary>The name a retail game installation has this asset under.</summary>
    public const string RetailPath = "LOCAL:config.qvm";

    /// <summary>The path of this engine's own config file.</summary>
    public const string GarnoVikPath = "LOCAL:GarnoVik-config.qvm";

    /// <summary>
    /// Runs <paramref name="script"/> and returns the settings it declares.
    /// </summary>
    /// <remarks>
    /// Per-profile natives apply to the profile the last <c>GOPlayer</c>
    /// declared; those called before any <c>GOPlayer</c> are ignored.
    /// </remarks>
    public static GameConfig Load(
        ReadOnlyMemory<byte> script,
        IGarnoVikLogger? logger = null,
        string? source = null)
    {
        logger ??= NullLogger.Instance;

        // Loader writes into this instance; the same object is returned even when the script
        // faults.
        var config = new GameConfig();
        var loader = new Loader(config);
        var natives = new NativeRegistry();
        // Natives are registered before the symbol loop below, so Contains sees them and a script
        // symbol never shadows a real native.
        loader.Register(natives);

        var program = QvmProgram.Read(script);

        // Every other symbol the script names resolves to an interned
        // token, so GOInRemap's arguments can be turned back into names.
        // This runs after the registry above so a real native of the same
        // name still wins.
        foreach (var symbol in program.SymbolNames)
        {
            // Null entries in the symbol table are skipped rather than interned.
            if (symbol is null || natives.Contains(symbol))
            {
                continue;
            }

            // Tokens are handed out in symbol-table order starting at 0, so a GOInRemap argument
            // is the token of the symbol it named, and NameOf can map it back.
            natives.RegisterConstant(symbol, loader.Intern(symbol));
        }

        var interpreter = new QvmInterpreter(program, natives);
        QvmError error = interpreter.Run();

        // A fault is logged; whatever the script declared before it stays.
        if (error != QvmError.None)
        {
            logger.Warning(
                LogCategory,
                $"{source ?? RetailPath} faulted with {error} at offset {interpreter.ErrorOffset}: "
                + interpreter.ErrorMessage);
        }

        // GOStart is applied only here, after the run, so its position in the script does not
        // matter and a fault still keeps the last value it set (0 if never called).
        loader.Finish();
        // Runs after Finish so profiles with no GOInRemap calls get their bindings back before the
        // config is returned.
        config.RestoreMissingProfileBindings();

        logger.Information(
            LogCategory,
            $"Loaded {config.Profiles.Count} profile(s), active '{config.Active?.Name}'.");
        return config;
    }

    /// <summary>
    /// Every native <see cref="Load"/> registers.
    /// </summary>
    public static IReadOnlyList<string> NativeNames { get; } =
    [
        "GOStart",
        "GOContentControlPW",
        "GOControlsVersion",
        "GOPlayer",
        "GOActiveMission",
        "GOInMouInv",
        "GOInMouSens",
        "GOInRemap",
        "GOGfxDisp",
        "GOGfxDevice",
        "GOGfxGamma",
        "GOGfxPerformance",
        "GOGameLang",
        "GOGameDiff",
        "GOIsBlood",
        "GOSoundSpeech",
        "GOSoundMusic",
        "GOSoundFX",
    ];

    /// <summary>
    /// Receives the natives <c>config.qvm</c> calls and records what they
    /// were called with.
    /// </summary>
    /// <remarks>
    /// Each <c>GOPlayer</c> starts a profile that the per-profile natives
    /// after it fill in. Symbol names are interned to tokens so the
    /// arguments of <c>GOInRemap</c> can be mapped back to names.
    /// </remarks>
    private sealed class Loader(GameConfig config)
    {
        private readonly Dictionary<string, int> _interned = new(StringComparer.Ordinal);
        private readonly List<string> _names = [];
        private PlayerProfile? _current;
        /// <summary>
        /// Held back until Finish; setting ActiveIndex while profiles are still being added could
        /// point past the list.
        /// </summary>
        private int _pendingActive;

        /// <summary>Applies <c>GOStart</c>, which the script may call anywhere.</summary>
        public void Finish()
        {
            // The index is copied as the script gave it, with no range check here.
            config.ActiveIndex = _pendingActive;
        }

        public int Intern(string name)
        {
            if (_interned.TryGetValue(name, out int token))
            {
                return token;
            }

            // Tokens are dense, 0, 1, 2 and so on, so _names[token] is the interned name; a
            // repeated name returns its first token.
            token = _names.Count;
            _interned[name] = token;
            _names.Add(name);
            return token;
        }

        private string NameOf(int token)
        {
            // A token that was never handed out, for example 999 with five names, becomes the text
            // "999" instead of throwing, so a bad remap still yields a binding.
            return token >= 0 && token < _names.Count
                ? _names[token]
                : token.ToString(CultureInfo.InvariantCulture);
        }

        public void Register(NativeRegistry natives)
        {
            // Every native returns 1 to the script.
            static QvmValue Set(Action action)
            {
                action();
                return QvmValue.FromInt32(1);
            }

            // Per-profile natives called before any GOPlayer are dropped but still return 1, so
            // the script keeps running.
            QvmValue OnProfile(Action<PlayerProfile> action)
            {
                if (_current is not null)
                {
                    action(_current);
                }

                return QvmValue.FromInt32(1);
            }

            natives.RegisterFunction("GOStart", context => Set(() => _pendingActive = context.GetInt32(0)), 1);
            natives.RegisterFunction("GOContentControlPW", context => Set(() => config.ContentControlPassword = context.GetString(0)), 1);
            natives.RegisterFunction("GOControlsVersion", context => Set(() => config.ControlsVersion = context.GetInt32(0)), 1);

            natives.RegisterFunction("GOPlayer", context => Set(() =>
            {
                // Each GOPlayer always appends a new profile, so a repeated name gives two
                // profiles, and later per-profile calls go to the newest.
                _current = new PlayerProfile { Name = GameConfig.Truncate(context.GetString(0)) };
                config.Add(_current);
            }), 1);
            natives.RegisterFunction("GOActiveMission", context => OnProfile(p => p.ActiveMission = context.GetInt32(0)), 1);
            natives.RegisterFunction("GOInMouInv", context => OnProfile(p => p.InvertMouse = context.GetInt32(0) != 0), 1);
            natives.RegisterFunction("GOInMouSens", context => OnProfile(p => p.MouseSensitivity = context.GetSingle(0)), 1);
            natives.RegisterFunction(
                "GOInRemap",
                context => OnProfile(p => p.Bindings.Add(new InputBinding(
                    NameOf(context.GetInt32(0)),
                    NameOf(context.GetInt32(1)),
                    NameOf(context.GetInt32(2))))),
                3);

            natives.RegisterFunction("GOGfxDisp", context => OnProfile(p => p.DisplayMode = context.GetInt32(0)), 1);
            natives.RegisterFunction("GOGfxDevice", context => OnProfile(p => p.DeviceGuid = context.GetString(0)), 1);
            natives.RegisterFunction("GOGfxGamma", context => OnProfile(p => p.Gamma = context.GetSingle(0)), 1);
            natives.RegisterFunction("GOGfxPerformance", context => OnProfile(p => p.PerformanceFlags = context.GetInt32(0)), 1);
            natives.RegisterFunction("GOGameLang", context => OnProfile(p => p.Language = context.GetInt32(0)), 1);
            natives.RegisterFunction("GOGameDiff", context => OnProfile(p => p.Difficulty = context.GetInt32(0)), 1);
            natives.RegisterFunction("GOIsBlood", context => OnProfile(p => p.BloodEnabled = context.GetInt32(0) != 0), 1);
            natives.RegisterFunction("GOSoundSpeech", context => OnProfile(p => p.SpeechVolume = context.GetSingle(0)), 1);
            natives.RegisterFunction("GOSoundMusic", context => OnProfile(p => p.MusicVolume = context.GetSingle(0)), 1);
            natives.RegisterFunction("GOSoundFX", context => OnProfile(p => p.SoundEffectsVolume = context.GetSingle(0)), 1);
        }
    }
}
