using FentaTec.Formats.Animation;
using FentaTec.Game.Igi2.Animation;

namespace FentaTec.Game.Igi2.Humans;

/// <summary>
/// Port seam for the main+upper-body skeleton (Igi2HumanAnim.cpp). A shim can
/// back this with real clips; null/stub implementation elsewhere.
/// </summary>
public interface IIgi2HumanAnimation
{
    /// <summary>Current animation time on the main (full-body) skeleton.</summary>
    int MainTime { get; }

    /// <summary>Total duration of the currently playing main clip, in ticks.</summary>
    int MainTotalTime { get; }

    /// <summary>Playback rate of the main skeleton in ticks per update; may go negative.</summary>
    int MainTimeStep { get; set; }

    /// <summary>Whether the main (full-body) clip has finished playing.</summary>
    bool MainEnded { get; }

    /// <summary>
    /// Raises and clears bits on the main skeleton's animation controller.
    /// No-op by default.
    /// </summary>
    void SetMainFlags(FentaTec.Game.Igi2.Animation.Igi2AnimControllerBits raise,
        FentaTec.Game.Igi2.Animation.Igi2AnimControllerBits clear)
    {
    }

    /// <summary><c>LoopAnim</c> on the main skeleton.</summary>
    void LoopMain();

    /// <summary><c>StepAnim</c> on the main skeleton.</summary>
    void StepMain();

    /// <summary>Clears the upper-body clip.</summary>
    void ClearUpperBody(float blendSeconds);

    /// <summary>Plays a state on the main skeleton.</summary>
    void PlayState(int state, int time, float blendSeconds);

    /// <summary>The main+upper-body skeleton.</summary>
    Igi2BoneHierarchy? Rig { get; }

    /// <summary>Upper-body state recorded by <c>SetState(..., partial=false)</c>.</summary>
    int LastUpperBodyState { get; set; }

    /// <summary>
    /// Last full/partial main-state set requested by <c>SetState</c>.
    /// <c>-1</c> is Igi2's invalid marker.
    /// </summary>
    int LastState { get; }

    /// <summary>Plays a clip as a state on the main skeleton.</summary>
    void PlayClip(Igi2AnimationClip clip, int time, float blendSeconds, int state);

    /// <summary>Plays a clip by its designer name.</summary>
    /// <param name="name">The clip's designer name.</param>
    /// <param name="time">Start time in ticks.</param>
    /// <param name="blendSeconds">Blend-in time in seconds.</param>
    void PlayNamed(string name, int time, float blendSeconds);

    /// <summary>Plays a clip by its designer name on the upper body. No-op by default.</summary>
    void PlayUpperBodyNamed(string name, int time, float blendSeconds)
    {
    }

    /// <summary>
    /// <c>CHumanAnimation::PlayStateAtEnd(int, float)</c>. The default plays the
    /// state from time zero.
    /// </summary>
    void PlayStateAtEnd(int state, float blendSeconds) => PlayState(state, 0, blendSeconds);

    /// <summary>
    /// Total time of the state's clip, in ticks. Zero by default.
    /// </summary>
    int StateTotalTime(int state) => 0;

    /// <summary>
    /// Resolves a clip by designer name across the state-animation tables.
    /// Null when the name is unknown.
    /// </summary>
    Igi2AnimationClip? FindClip(string name) => null;

    /// <summary>
    /// Plays a pre-resolved clip on the main skeleton; by default as state zero.
    /// </summary>
    void SetClip(Igi2AnimationClip clip, int time, float blendSeconds) =>
        PlayClip(clip, time, blendSeconds, 0);

    /// <summary>Total duration of the currently playing upper-body clip, in ticks.</summary>
    int? UpperBodyTotalTime => null;

    /// <summary>Whether the upper-body blend has finished.</summary>
    bool IsBlendFinished => true;

    /// <summary>Whether the upper-body clip has finished playing.</summary>
    bool UpperBodyEnded { get; }

    /// <summary>Playback rate of the upper-body skeleton in ticks per update; may go negative.</summary>
    int UpperBodyTimeStep { get; set; }

    /// <summary>Plays a clip on the upper-body skeleton.</summary>
    void SetUpperBody(Igi2AnimationClip clip, int time, float blendSeconds);

    /// <summary>Plays a state on the upper-body skeleton only.</summary>
    void PlayUpperBodyState(int state, int time, float blendSeconds);

    /// <summary>
    /// Advances the stored per-frame time steps onto the two skeletons.
    /// </summary>
    void AutoStep();

    /// <summary>
    /// Whether an upper-body clip exists for <paramref name="state"/>. False by default.
    /// </summary>
    bool HasUpperBodyClipForState(int state) => false;
}
