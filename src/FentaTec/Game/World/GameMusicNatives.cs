using FentaTec.Engine.Audio;
using FentaTec.Scripting.Expressions;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.World;

/// <summary>
/// The menu music's own switches, as the script natives that flip it.
/// </summary>
public sealed class GameMusicNatives
{
    /// <summary>The native that turns the music on.</summary>
    public const string EnableNative = "Game_EnableMusic";

    /// <summary>The native that turns the music off.</summary>
    public const string DisableNative = "Game_DisableMusic";

    /// <summary>The native that sets the music volume.</summary>
    public const string SetVolumeNative = "Game_SetMusicVolume";

    private readonly MusicPlayer _music;

    public GameMusicNatives(MusicPlayer music)
    {
        ArgumentNullException.ThrowIfNull(music);
        _music = music;
    }

    /// <returns>The return the native owes to <paramref name="name"/>, where it is its own.</returns>
    public QvmValue? TryInvokeFromMenu(string name, ScriptArguments arguments)
    {
        ArgumentNullException.ThrowIfNull(arguments);

        // Unmatched names, null included, fall to the default and return null so another handler
        // can take them.
        switch (name)
        {
            case EnableNative:
                _music.Enabled = true;
                return QvmValue.FromInt32(1);

            case DisableNative:
                _music.Enabled = false;
                return QvmValue.FromInt32(1);

            case SetVolumeNative:
                // The menu path reads the volume as a real and narrows it to float; the registered
                // native reads a single directly.
                _music.Volume = (float)arguments.GetReal(0);
                return QvmValue.FromInt32(1);

            default:
                return null;
        }
    }

    public void Register(NativeRegistry natives)
    {
        ArgumentNullException.ThrowIfNull(natives);

        // These three natives mirror TryInvokeFromMenu, each returning 1, so the result is the
        // same whichever path the script takes.
        natives.RegisterFunction(
            EnableNative,
            _ =>
            {
                _music.Enabled = true;
                return QvmValue.FromInt32(1);
            },
            argumentCount: 0,
            returnType: QvmValueKind.Integer);
        natives.RegisterFunction(
            DisableNative,
            _ =>
            {
                _music.Enabled = false;
                return QvmValue.FromInt32(1);
            },
            argumentCount: 0,
            returnType: QvmValueKind.Integer);
        natives.RegisterFunction(
            SetVolumeNative,
            call =>
            {
                _music.Volume = call.GetSingle(0);
                return QvmValue.FromInt32(1);
            },
            argumentCount: 1,
            returnType: QvmValueKind.Integer);
    }
}
