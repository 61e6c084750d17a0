/*
 * Keeps the player profiles and global graphics settings that a QVM configuration script fills in
 * through the native functions registered here. Load runs the script against whatever natives the
 * registry holds, so these handlers only take effect if Register was called on the same registry
 * first. During a run, GOStart clears the profiles, each GOPlayer appends one, and every later
 * profile call writes into the most recently appended profile. GOComplete marks the run as
 * finished; without it, Load puts back the single default profile. The Config_* functions read or
 * change the active profile while the game runs, and the GfxOptions setters write the shared Gfx
 * object.
 */
using FentaTec.Engine.Resources;
using FentaTec.Scripting.Qvm;
using FentaTec.Scripting.Runtime;

using ScriptCallbacks = FentaTec.Game.Igi2.Scripting.Igi2ScriptFunctions;
using ScriptCall = FentaTec.Game.Igi2.Scripting.Igi2ScriptCall;
using ScriptFunction = FentaTec.Game.Igi2.Scripting.Igi2ScriptFunction;

namespace FentaTec.Game.Igi2.Config;

/// <summary>Default IGI 2 game settings and their QVM configuration reader.</summary>
public sealed class Igi2GameConfig
{
    /// <summary>Resource path executed by <see cref="Load"/>.</summary>
    public const string Script = "LOCAL:config.qvm";

    /// <summary>Version compared with <c>GOVersion</c>; below it enables
    /// <c>BreakScript</c>.</summary>
    public const int BreakVersion = 5;

    /// <summary>
    /// Only GOComplete sets this. Load clears it before running the script and checks it
    /// afterwards, so a script that stops early keeps only the defaults.
    /// </summary>
    private bool _isComplete;
    /// <summary>
    /// Set by GOVersion and cleared by Load, so a script that never calls GOVersion can never
    /// break.
    /// </summary>
    private bool _isBreakEnabled;
    private readonly List<Igi2PlayerProfile> _profiles = [];

    public Igi2GameConfig()
    {
        // Starts with one default profile so Active is non-null before any script has loaded.
        SetDefaults();
    }

    /// <summary>All player profiles in config.qvm order.</summary>
    public IReadOnlyList<Igi2PlayerProfile> Profiles => _profiles;

    /// <summary>Index of the active profile.</summary>
    public int ActiveIndex { get; set; }

    /// <summary>Active profile, or null when the index is out of range.</summary>
    public Igi2PlayerProfile? Active => (uint)ActiveIndex < (uint)_profiles.Count
        ? _profiles[ActiveIndex]
        : null;

    /// <summary>Global graphics settings.</summary>
    public Igi2GfxOptions Gfx { get; private set; } = new();

    /// <summary>Content-control password supplied by the script.</summary>
    public string ContentControlPassword { get; set; } = string.Empty;

    /// <summary>Global detail preset read from the configuration script, clamped to 0–3.</summary>
    public int GfxDetailLevel { get; set; }

    /// <summary>Invoked when a script asks to save the configuration.</summary>
    public Action<Igi2GameConfig>? Save { get; set; }

    /// <summary>Installs a fresh built-in configuration.</summary>
    public void SetDefaults()
    {
        // Only the profiles and the index are reset. Gfx, ContentControlPassword and
        // GfxDetailLevel keep whatever an earlier script run stored in them.
        _profiles.Clear();
        _profiles.Add(new Igi2PlayerProfile { CallSign = "David Jones" });
        // Index 0 points at the single profile just added, so Active resolves to it.
        ActiveIndex = 0;
    }

    /// <summary>Registers the configuration and script-control world functions.</summary>
    public void Register(NativeRegistry natives, ScriptCallbacks? functions = null)
    {
        ArgumentNullException.ThrowIfNull(natives);
        RegisterReader(natives);
        RegisterGfxOptions(natives);
        RegisterSettings(natives, functions);
        // The flag is read when BreakScript is called, so it depends on a GOVersion call earlier
        // in the same run.
        natives.RegisterFunction("BreakScript", _ =>
        {
            if (_isBreakEnabled) _.Interpreter.Break();
            return QvmValue.Zero;
        }, 0);
    }

    /// <summary>Loads the archive script, falling back to defaults on missing or corrupt data.</summary>
    public void Load(ResourceRegistry resources, NativeRegistry natives)
    {
        ArgumentNullException.ThrowIfNull(resources); ArgumentNullException.ThrowIfNull(natives);
        SetDefaults();
        _isComplete = false; _isBreakEnabled = false;
        // If the resource is missing, nothing runs and the defaults are restored. Only
        // QvmFormatException is caught, so other exceptions pass to the caller. The catch clears
        // the flag even if GOComplete already ran.
        if (resources.TryLoad(Script, out var bytes)) try { new QvmInterpreter(QvmProgram.Read(bytes), natives).Run(); } catch (QvmFormatException) { _isComplete = false; }
        // A second reset discards any profiles that a partial or failed run appended.
        if (!_isComplete) SetDefaults();
    }

    /// <summary>
    /// Return value for natives that produce no result.
    /// </summary>
    private static QvmValue Done() => QvmValue.Zero;
    /// <summary>
    /// The target of every profile setter. It is null after GOStart until the first GOPlayer, and
    /// calls made then are ignored.
    /// </summary>
    private Igi2PlayerProfile? Last => _profiles.Count > 0 ? _profiles[^1] : null;

    private void RegisterReader(NativeRegistry natives)
    {
        // For example, version 4 is below 5 and enables BreakScript, while version 5 or higher
        // disables it.
        natives.RegisterFunction("GOVersion", c => { _isBreakEnabled = c.GetInt32(0) < BreakVersion; return Done(); }, 1);
        natives.RegisterFunction("GOStart", c =>
        {
            // The index is not checked here. If it is 2 and the script declares only two players,
            // Active is null and the Config_* getters return 0.
            _profiles.Clear(); ActiveIndex = c.GetInt32(0); return Done();
        }, 1);
        natives.RegisterFunction("GOContentControlPW", c => { ContentControlPassword = c.GetString(0); return Done(); }, 1);
        natives.RegisterFunction("GOPlayer", c =>
        {
            // The new profile's call sign keeps at most the first 31 characters, so a 40-character
            // name is cut to 31.
            var name = c.GetString(0);
            // A new profile resets inverted mouse, sensitivity, difficulty,
            // blood and voice/music/sound.
            _profiles.Add(new Igi2PlayerProfile
            {
                CallSign = name.Length > 31 ? name[..31] : name,
                InvertMouse = false, MouseSensitivity = 0, Difficulty = 0, Blood = false, Speech = new(), Music = new(), SoundEffects = new(),
            });
            return Done();
        }, 1);
        natives.RegisterFunction("GOComplete", _ => { _isComplete = true; return Done(); }, 0);
        // The uint cast rejects negative slots along with slots above 2. For example, (1, 7) sets
        // slot 1, while (3, 7) or (-1, 7) does nothing.
        Profile(natives, "GOActiveMission", 2, (p, c) => { if ((uint)c.GetInt32(0) <= 2) p.ActiveMission[c.GetInt32(0)] = c.GetInt32(1); });
        Profile(natives, "GOInMouInv", 1, (p, c) => p.InvertMouse = c.GetInt32(0) != 0);
        Profile(natives, "GOInMouSens", 1, (p, c) => p.MouseSensitivity = c.GetSingle(0));
        // Each call appends a binding, and duplicates are kept.
        Profile(natives, "GOInRemap", 3, (p, c) => p.Bindings.Add(new(c.GetInt32(0), c.GetInt32(1), c.GetInt32(2))));
        Profile(natives, "GOGfxDisp", 3, (p, c) => p.Display = (c.GetInt32(0), c.GetInt32(1), c.GetInt32(2)));
        Profile(natives, "GOGfxDevice", 1, (p, c) => p.Device = c.GetString(0));
        Profile(natives, "GOGfxGamma", 1, (p, c) => p.Gamma = c.GetSingle(0));
        Profile(natives, "GOGfxCrossHairAlpha", 1, (p, c) => p.CrossHairAlpha = c.GetSingle(0));
        Profile(natives, "GoGfxCrossHairThickness", 1, (p, c) => p.ThickCrossHair = c.GetInt32(0) != 0);
        Profile(natives, "GoGfxCrossHairColour", 3, (p, c) => p.CrossHairColour = (c.GetSingle(0), c.GetSingle(1), c.GetSingle(2)));
        Profile(natives, "GOGfxForceSoftwareVP", 1, (p, c) => p.ForceSoftwareVertexProcessing = c.GetInt32(0) != 0);
        Profile(natives, "GOGameLang", 1, (p, c) => p.Language = c.GetInt32(0));
        Profile(natives, "GOGameDiff", 1, (p, c) => p.Difficulty = c.GetInt32(0));
        Profile(natives, "GOIsBlood", 1, (p, c) => p.Blood = c.GetInt32(0) != 0);
        Profile(natives, "GOGameIsHideInventory", 1, (p, c) => p.HideInventory = c.GetInt32(0) != 0);
        // The first argument is an on/off flag taken from a non-zero int, and the second is the
        // volume. The same pattern is used for music and effects.
        Profile(natives, "GOSoundSpeech", 2, (p, c) => p.Speech = new(c.GetInt32(0) != 0, c.GetSingle(1)));
        Profile(natives, "GOSoundMusic", 2, (p, c) => p.Music = new(c.GetInt32(0) != 0, c.GetSingle(1)));
        Profile(natives, "GOSoundFX", 2, (p, c) => p.SoundEffects = new(c.GetInt32(0) != 0, c.GetSingle(1)));
        Profile(natives, "GO3DSoundProvider", 1, (p, c) => p.Sound3DProvider = c.GetInt32(0));
        Profile(natives, "GOSpeakerSetup", 1, (p, c) => p.SpeakerSetup = c.GetInt32(0));
        Profile(natives, "GOPlayerMissionStats", 25, (p, c) =>
        {
            // Calls that do not pass exactly 25 arguments are ignored.
            if (c.ArgumentCount != 25) return;
            var ints = new int[10];
            // Arguments 0 to 9 are read as ints and arguments 10 to 24 as floats.
            for (var i = 0; i < ints.Length; i++) ints[i] = c.GetInt32(i);
            var floats = new float[15];
            for (var i = 0; i < floats.Length; i++) floats[i] = c.GetSingle(10 + i);

            p.MissionStats.Add(new Igi2MissionStats(ints, floats));
        });
    }

    private void RegisterGfxOptions(NativeRegistry natives)
    {
        // Graphics setters write the shared Gfx object, not a profile. They take effect even when
        // no profile exists yet.
        GfxSetter(natives, "GfxOptions_SetStencilShadows", (g, c) => g.StencilShadows = c.GetInt32(0) != 0);
        GfxSetter(natives, "GfxOptions_SetTextureCompression", (g, c) => g.TextureCompression = c.GetInt32(0) != 0);
        GfxSetter(natives, "GfxOptions_SetHighQualityForests", (g, c) => g.HighQualityForests = c.GetInt32(0) != 0);
        GfxSetter(natives, "GfxOptions_SetWindOnForests", (g, c) => g.WindOnForests = c.GetInt32(0) != 0);
        GfxSetter(natives, "GfxOptions_SetLensFlares", (g, c) => g.LensFlares = c.GetInt32(0) != 0);
        GfxSetter(natives, "GfxOptions_SetBulletHitEffects", (g, c) => g.BulletHitEffects = c.GetInt32(0) != 0);
        GfxSetter(natives, "GfxOptions_SetTextureDetailFromScript", (g, c) => g.TextureDetail = c.GetInt32(0));
        GfxSetter(natives, "GfxOptions_SetModelDetail", (g, c) => g.ModelDetail = c.GetSingle(0));
        GfxSetter(natives, "GfxOptions_SetWaterQualityLevel", (g, c) => g.WaterQuality = c.GetInt32(0));
        // Out-of-range values are clamped, so 1.5 becomes 1 and -0.2 becomes 0.
        GfxSetter(natives, "GfxOptions_SetTerrainDetailLevel", (g, c) => g.TerrainDetail = Math.Clamp(c.GetSingle(0), 0f, 1f));
        natives.RegisterFunction("GfxOptions_SetDetailLevelFromConfigFile", c =>
        {
            var level = c.GetInt32(0);
            // For example, -2 becomes 0, 2 stays 2 and 7 becomes 3.
            GfxDetailLevel = level < 0 ? 0 : level > 3 ? 3 : level;
            return Done();
        }, 1);
        Profile(natives, "GfxOptions_ConfigSetAntialiasingMode", 1, (p, c) => p.AntialiasingMode = c.GetInt32(0));
        Profile(natives, "GfxOptions_ConfigSetTextureFilteringMode", 1, (p, c) => p.TextureFilteringMode = c.GetInt32(0));
        // Stores the current detail level and Gfx.Copy() in the last profile. It only captures
        // GfxOptions calls made before it in the script.
        Profile(natives, "GfxOptions_ApplyCurrentOptionsToLastPlayerProfile", 0, (p, _) =>
        { p.GfxDetailLevel = GfxDetailLevel; p.Gfx = Gfx.Copy(); });
    }

    private void RegisterSettings(NativeRegistry natives, ScriptCallbacks? functions)
    {
        // Every Config_* function is registered through ScriptCall.Register, which also receives
        // the optional callbacks.
        void R(string name, ScriptFunction function, int arguments) =>
            ScriptCall.Register(natives, functions, name, function, arguments);
        // Getters return 0, or false as 0, when Active is null.
        R("Config_GetActiveDifficultyLevel", _ => QvmValue.FromInt32(Active?.Difficulty ?? 0), 0);
        // Setters go through Set, so they do nothing when there is no active profile.
        R("Config_SetActiveDifficultyLevel", c => Set((Igi2PlayerProfile p) => p.Difficulty = c.GetInt32(0)), 1);
        R("Config_GameOptionsInputGetInvertMouse", _ => QvmValue.FromInt32(Active?.InvertMouse == true ? 1 : 0), 0);
        R("Config_GameOptionsInputSetInvertMouse", c => Set(p => p.InvertMouse = c.GetInt32(0) != 0), 1);
        R("Config_GameOptionsInputGetMouseSensitivity", _ => QvmValue.FromSingle(Active?.MouseSensitivity ?? 0), 0);
        R("Config_GameOptionsInputSetMouseSensitivity", c => Set(p => p.MouseSensitivity = c.GetSingle(0)), 1);
        R("Config_GameOptionsGraphicsGetThickCrosshair", _ => QvmValue.FromInt32(Active?.ThickCrossHair == true ? 1 : 0), 0);
        R("Config_GameOptionsGraphicsSetThickCrosshair", c => Set(p => p.ThickCrossHair = c.GetInt32(0) != 0), 1);
        R("Config_GraphicOptionsGetGamma", _ => QvmValue.FromSingle(Active?.Gamma ?? 0), 0);
        R("Config_GraphicOptionsSetGamma", c => Set(p => p.Gamma = c.GetSingle(0)), 1);
        R("Config_GraphicOptionsGetCrossHairAlpha", _ => QvmValue.FromSingle(Active?.CrossHairAlpha ?? 0), 0);
        R("Config_GraphicOptionsSetCrossHairAlpha", c => Set(p => p.CrossHairAlpha = c.GetSingle(0)), 1);
        R("Config_GraphicOptionsGetCrossHairColourR", _ => QvmValue.FromSingle(Active?.CrossHairColour.Item1 ?? 0), 0);
        R("Config_GraphicOptionsGetCrossHairColourG", _ => QvmValue.FromSingle(Active?.CrossHairColour.Item2 ?? 0), 0);
        R("Config_GraphicOptionsGetCrossHairColourB", _ => QvmValue.FromSingle(Active?.CrossHairColour.Item3 ?? 0), 0);
        // The colour is a tuple value, so it is read, one component is replaced, and the result is
        // written back.
        R("Config_GraphicOptionsSetCrossHairColourR", c => Set(p => { var colour = p.CrossHairColour; colour.Item1 = c.GetSingle(0); p.CrossHairColour = colour; }), 1);
        R("Config_GraphicOptionsSetCrossHairColourG", c => Set(p => { var colour = p.CrossHairColour; colour.Item2 = c.GetSingle(0); p.CrossHairColour = colour; }), 1);
        R("Config_GraphicOptionsSetCrossHairColourB", c => Set(p => { var colour = p.CrossHairColour; colour.Item3 = c.GetSingle(0); p.CrossHairColour = colour; }), 1);
        R("Config_SoundOptionsGetMusicVolume", _ => QvmValue.FromSingle(Active?.Music.Volume ?? 0), 0);
        // `with` builds a changed copy that keeps the enabled flag and replaces only the volume.
        R("Config_SoundOptionsSetMusicVolume", c => Set(p => { var music = p.Music with { Volume = c.GetSingle(0) }; p.Music = music; }), 1);
        R("Config_SoundOptionsGetSoundsEffectsVolume", _ => QvmValue.FromSingle(Active?.SoundEffects.Volume ?? 0), 0);
        R("Config_SoundOptionsSetSoundsEffectsVolume", c => Set(p => { var effects = p.SoundEffects with { Volume = c.GetSingle(0) }; p.SoundEffects = effects; }), 1);
        R("Config_GetActiveSpeakerSetup", _ => QvmValue.FromInt32(Active?.SpeakerSetup ?? 0), 0);
        R("Config_SetActiveSpeakerSetup", c => Set(p => p.SpeakerSetup = c.GetInt32(0)), 1);
        R("Config_GetActive3DProvider", _ => QvmValue.FromInt32(Active?.Sound3DProvider ?? 0), 0);
        R("Config_SetActive3DProvider", c => Set(p => p.Sound3DProvider = c.GetInt32(0)), 1);
        // When no Save handler is assigned, the call does nothing and returns 0.
        R("Config_SaveConfig", _ => { Save?.Invoke(this); return Done(); }, 0);
    }

    /// <summary>
    /// Applies the change only when ActiveIndex is in range, and always returns 0 to the script.
    /// </summary>
    private QvmValue Set(Action<Igi2PlayerProfile> change)
    {
        if (Active is { } active) change(active);
        return Done();
    }

    /// <summary>
    /// Registers a native that applies the setter to the most recently appended profile and ignores
    /// the call when the list is empty.
    /// </summary>
    private void Profile(NativeRegistry natives, string name, int arguments, Action<Igi2PlayerProfile, QvmCallContext> set) =>
        natives.RegisterFunction(name, c => { if (Last is { } p) set(p, c); return Done(); }, arguments);

    /// <summary>
    /// Every graphics setter is registered with exactly one argument.
    /// </summary>
    private void GfxSetter(NativeRegistry natives, string name, Action<Igi2GfxOptions, QvmCallContext> set) =>
        natives.RegisterFunction(name, c => { set(Gfx, c); return Done(); }, 1);
}
