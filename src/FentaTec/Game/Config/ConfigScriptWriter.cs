using FentaTec.Scripting.Qsc;
using FentaTec.Scripting.Qvm;

namespace FentaTec.Game.Config;

/// <summary>
/// Compiles a <see cref="GameConfig"/> that this build wrote into a
/// .qvm script for <see cref="ConfigScript.FentaTecPath"/>, so it is
/// loaded by <see cref="ConfigScript.Load"/> like any other
/// qvm, not a separate serialization layer running next to it.
///
/// The file keeps retail's shape: each profile is delimited by
/// <c>GOPlayer</c>, which both names it and opens a fresh one, so the
/// loader rebuilds each profile exactly as it does from an original file.
/// </summary>
public static class ConfigScriptWriter
{
    private const int ScriptVersion = 5;
    private const int StackSizeBytes = 2048;
    private const int MaxLocals = 256;

    public static byte[] Write(GameConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);

        List<QscStatement> body = [];
        // The active index is written first because the loader only applies it after all profiles
        // exist, so its position does not matter on reload.
        Call("GOStart", Number(config.ActiveIndex));
        Call("GOContentControlPW", Text(config.ContentControlPassword));
        Call("GOControlsVersion", Number(config.ControlsVersion));

        foreach (PlayerProfile profile in config.Profiles)
        {
            // GOPlayer must come before the profile's other calls; the loader sends them to the
            // most recently opened profile.
            Call("GOPlayer", Text(profile.Name));
            Call("GOActiveMission", Number(profile.ActiveMission));
            // Booleans are written as 0/1, exactly as the retail loader reads them.
            Call("GOInMouInv", Number(profile.InvertMouse ? 1 : 0));
            Call("GOInMouSens", Real(profile.MouseSensitivity));
            foreach (InputBinding binding in profile.Bindings)
            {
                // Binding parts are written as symbols, not strings, so the loader turns them into
                // interned tokens that NameOf maps back to names.
                Call("GOInRemap", Symbol(binding.Action), Symbol(binding.Device), Symbol(binding.Key));
            }
            Call("GOGfxDisp", Number(profile.DisplayMode));
            Call("GOGfxDevice", Text(profile.DeviceGuid));
            Call("GOGfxGamma", Real(profile.Gamma));
            Call("GOGfxPerformance", Number(profile.PerformanceFlags));
            Call("GOGameLang", Number(profile.Language));
            Call("GOGameDiff", Number(profile.Difficulty));
            Call("GOIsBlood", Number(profile.BloodEnabled ? 1 : 0));
            Call("GOSoundSpeech", Real(profile.SpeechVolume));
            Call("GOSoundMusic", Real(profile.MusicVolume));
            Call("GOSoundFX", Real(profile.SoundEffectsVolume));
        }

        QscScript script = new(body, ScriptVersion)
        {
            RequestedStackSizeBytes = StackSizeBytes,
            RequestedMaxLocals = MaxLocals,
        };
        return QscCompiler.Compile(script);

        void Call(string function, params QscExpression[] arguments)
            => body.Add(new QscExpressionStatement(new QscCall(function, arguments)));
    }

    private static QscIntLiteral Number(int value) => new(value);
    private static QscRealLiteral Real(float value) => new(value);
    /// <summary>
    /// A null string is written as empty so the compiler never sees a null literal.
    /// </summary>
    private static QscStringLiteral Text(string value) => new(value ?? string.Empty);
    private static QscSymbol Symbol(string name) => new(name ?? string.Empty);
}
