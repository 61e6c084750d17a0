using FentaTec.Scripting.Runtime;
using FentaTec.Game.Igi2.Scripting;

namespace FentaTec.Game.Igi2.Flow;

/// <summary>
/// Flow-layer state plus the small flow natives: the break-cutscene hotkey flag,
/// the menu gate, and the music switches. The menu and music have no playback
/// backend yet, so they latch their state for a backend later.
/// </summary>
public sealed class Igi2FlowState
{
    public const string GetBreakCutSceneKeyNative = "LevelFlow_GetBreakCutSceneKey";
    public const string SetMenuEnabledNative = "MenuManager_SetEnabled";
    public const string EnableMusicNative = "Game_EnableMusic";
    public const string DisableMusicNative = "Game_DisableMusic";

    public bool IsMenuEnabled { get; private set; } = true;
    public bool IsMusicEnabled { get; private set; } = true;

    /// <summary>
    /// Whether the cutscene-break hotkey is held this frame. The runtime host
    /// feeds it from the input system.
    /// </summary>
    public bool IsBreakKeyDown { get; set; }

    public void Register(NativeRegistry natives, Igi2ScriptFunctions functions)
    {
        ArgumentNullException.ThrowIfNull(natives);
        ArgumentNullException.ThrowIfNull(functions);

        // Reports the held key as 0x80 and not as 1. Scripts may test that bit, so it stays 0x80.
        functions.Register(natives, GetBreakCutSceneKeyNative, _ =>
            QvmValue.FromInt32(IsBreakKeyDown ? 0x80 : 0), 0);

        functions.Register(natives, SetMenuEnabledNative, call =>
        {
            // Only exactly 1 enables the menu. Any other integer, including 2 or -1, disables it.
            IsMenuEnabled = call.GetInt32(0) == 1;
            return QvmValue.FromInt32(1);
        }, 1);

        functions.Register(natives, EnableMusicNative, _ =>
        {
            IsMusicEnabled = true;
            return QvmValue.FromInt32(1);
        }, 0);

        functions.Register(natives, DisableMusicNative, _ =>
        {
            IsMusicEnabled = false;
            return QvmValue.FromInt32(1);
        }, 0);
    }

    /// <summary>
    /// Restores the same defaults as the property initialisers. The natives stay registered.
    /// </summary>
    public void Reset()
    {
        IsBreakKeyDown = false;
        IsMenuEnabled = true;
        IsMusicEnabled = true;
    }
}
