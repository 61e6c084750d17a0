using System.Collections.Generic;
using System.Globalization;

using FentaTec.Core.Diagnostics;
using FentaTec.Scripting.Qvm;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.Config;

public sealed class ConfigScript
{
    private const string LogCategory = "Config";

    public const string RetailPath = "LOCAL:config.qvm";
    public const string FentaTecPath = "LOCAL:fentatec-config.qvm";

    /// <summary>
    /// Load a <c>config.qvm</c>-or-compatible script image, returning
    /// the populated <see cref="GameConfig"/>. The numbered callbacks from
    /// the original scripts are enumerated in <see cref="NativeNames"/>.
    /// </summary>
    public static GameConfig Load(ReadOnlyMemory<byte> script, IFentaTecLogger? logger = null, string? source = null)
    {
        IFentaTecLogger log = logger ?? NullLogger.Instance;
        GameConfig config = new();
        // Intern ids are dense and start at 0, so registering symbols below gives each undeclared
        // name its position in first-seen order.
        Loader loader = new(config);
        NativeRegistry natives = new();
        loader.Register(natives);

        QvmProgram program = QvmProgram.Read(script);
        // Register any symbol the file declares that we haven't already bound.
        foreach (string? symbol in program.SymbolNames)
        {
            // A symbol already bound as a GO* callback keeps its function; only names left over
            // become constants.
            if (symbol is null || natives.Contains(symbol))
            {
                continue;
            }
            // Symbols that only ever appear as data tokens become numeric
            // constants keyed by an interned id.
            natives.RegisterConstant(symbol, loader.Intern(symbol));
        }
        QvmInterpreter vm = new(program, natives);
        // A fault is logged rather than thrown, so the calls that ran before the fault still fill
        // the config and loading carries on.
        QvmError status = vm.Run();
        if (status != QvmError.None)
        {
            log.Warning(LogCategory, $"{source ?? RetailPath} faulted with {status} at offset {vm.ErrorOffset}: {vm.ErrorMessage}");
        }
        // Apply whatever GOStart selected now that every profile exists.
        loader.Finish();
        // Runs after Finish so profiles built from the script also pick up default bindings the
        // file lacked.
        config.RestoreMissingProfileBindings();
        log.Information(LogCategory, $"Loaded {config.Profiles.Count} profile(s), active '{config.Active?.Name}'.");
        return config;
    }

    // Every native the config scripts reference, in the order the writer emits them.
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
    /// Bridge between the native callbacks and the mutable
    /// <see cref="GameConfig"/> model. The <c>GO*</c> callbacks build up the
    /// current profile and settings imperatively.
    /// </summary>
    private sealed class Loader(GameConfig config)
    {
        // GOStart runs before the profiles exist, so its index can't be applied
        // eagerly; park it here and let Finish promote it to the config once
        // the whole script has run.
        private int _pendingActive;
        /// <summary>
        /// Null until the first GOPlayer; per-profile callbacks before it are ignored by OnProfile.
        /// </summary>
        private PlayerProfile? _current;

        // Tokens are numbered in first-seen order. The id is never persisted,
        // only the name.
        private readonly Dictionary<string, int> _interned = new(StringComparer.Ordinal);
        private readonly List<string> _names = [];

        /// <summary>
        /// Out-of-range values are clamped by the ActiveIndex setter, e.g. 7 with three profiles
        /// becomes 2.
        /// </summary>
        public void Finish() => config.ActiveIndex = _pendingActive;

        public int Intern(string name)
        {
            if (_interned.TryGetValue(name, out int token))
            {
                return token;
            }
            // The next id equals the list length, so _names[token] always maps back to the name.
            token = _names.Count;
            _interned[name] = token;
            _names.Add(name);
            return token;
        }

        /// <summary>
        /// An integer that was never interned is kept as its decimal text instead of failing, e.g.
        /// 42 becomes "42".
        /// </summary>
        private string NameOf(int token)
            => token >= 0 && token < _names.Count ? _names[token] : token.ToString(CultureInfo.InvariantCulture);

        public void Register(NativeRegistry natives)
        {
            natives.RegisterFunction("GOStart", c => Set(() => _pendingActive = c.GetInt32(0)), 1, QvmValueKind.Integer);
            natives.RegisterFunction("GOContentControlPW", c => Set(() => config.ContentControlPassword = c.GetString(0)), 1, QvmValueKind.Integer);
            natives.RegisterFunction("GOControlsVersion", c => Set(() => config.ControlsVersion = c.GetInt32(0)), 1, QvmValueKind.Integer);
            natives.RegisterFunction("GOPlayer", c => Set(() =>
            {
                // Names are cut to 31 characters, the same limit CreateProfile and RenameProfile
                // apply.
                _current = new PlayerProfile { Name = GameConfig.Truncate(c.GetString(0)) };
                // Duplicate names are not rejected here, so a file repeating a name yields two
                // profiles.
                config.Add(_current);
            }), 1, QvmValueKind.Integer);
            natives.RegisterFunction("GOActiveMission", c => OnProfile(p => p.ActiveMission = c.GetInt32(0)), 1, QvmValueKind.Integer);
            natives.RegisterFunction("GOInMouInv", c => OnProfile(p => p.InvertMouse = c.GetInt32(0) != 0), 1, QvmValueKind.Integer);
            natives.RegisterFunction("GOInMouSens", c => OnProfile(p => p.MouseSensitivity = c.GetSingle(0)), 1, QvmValueKind.Integer);
            natives.RegisterFunction("GOInRemap", c => OnProfile(p =>
                p.Bindings.Add(new InputBinding(NameOf(c.GetInt32(0)), NameOf(c.GetInt32(1)), NameOf(c.GetInt32(2))))), 3, QvmValueKind.Integer);
            natives.RegisterFunction("GOGfxDisp", c => OnProfile(p => p.DisplayMode = c.GetInt32(0)), 1, QvmValueKind.Integer);
            natives.RegisterFunction("GOGfxDevice", c => OnProfile(p => p.DeviceGuid = c.GetString(0)), 1, QvmValueKind.Integer);
            natives.RegisterFunction("GOGfxGamma", c => OnProfile(p => p.Gamma = c.GetSingle(0)), 1, QvmValueKind.Integer);
            natives.RegisterFunction("GOGfxPerformance", c => OnProfile(p => p.PerformanceFlags = c.GetInt32(0)), 1, QvmValueKind.Integer);
            natives.RegisterFunction("GOGameLang", c => OnProfile(p => p.Language = c.GetInt32(0)), 1, QvmValueKind.Integer);
            natives.RegisterFunction("GOGameDiff", c => OnProfile(p => p.Difficulty = c.GetInt32(0)), 1, QvmValueKind.Integer);
            natives.RegisterFunction("GOIsBlood", c => OnProfile(p => p.BloodEnabled = c.GetInt32(0) != 0), 1, QvmValueKind.Integer);
            natives.RegisterFunction("GOSoundSpeech", c => OnProfile(p => p.SpeechVolume = c.GetSingle(0)), 1, QvmValueKind.Integer);
            natives.RegisterFunction("GOSoundMusic", c => OnProfile(p => p.MusicVolume = c.GetSingle(0)), 1, QvmValueKind.Integer);
            natives.RegisterFunction("GOSoundFX", c => OnProfile(p => p.SoundEffectsVolume = c.GetSingle(0)), 1, QvmValueKind.Integer);
        }

        /// <summary>
        /// Every callback returns 1, whatever the arguments held.
        /// </summary>
        private static QvmValue Set(Action action)
        {
            action();
            return QvmValue.FromInt32(1);
        }

        private QvmValue OnProfile(Action<PlayerProfile> action)
        {
            if (_current is not null)
            {
                action(_current);
            }
            return QvmValue.FromInt32(1);
        }
    }
}
