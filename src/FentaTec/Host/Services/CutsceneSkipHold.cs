namespace FentaTec.Host.Services;

/// <summary>
/// Hold-to-skip gesture for cutscenes: holding the skip key fills the
/// prompt and breaks the cutscene once it is full; any press shows the
/// prompt for a short while.
/// </summary>
internal sealed class CutsceneSkipHold
{
    public const float HoldSeconds = 0.9f;
    public const float ShownSeconds = 3f;
    private const float FadeSeconds = 0.25f;
    // Releasing drains the ring three times faster than holding fills it.
    private const float DrainRate = 3f;

    private bool _wasPlaying;
    private bool _mustRelease;
    // Time since any press; decides whether the prompt still shows.
    private float _sinceActive;

    // Fills while the key is held; stays full once the cutscene breaks.
    public float Progress { get; private set; }

    public float Opacity { get; private set; }

    public bool Breaking { get; private set; }

    /// <summary>
    /// Advances one frame; true on the frame the cutscene should break.
    /// </summary>
    public bool Update(bool playing, bool held, float seconds)
    {
        // A negative frame time would otherwise run the fill, fade and timer backwards.
        seconds = Math.Max(0f, seconds);
        if (!playing)
        {
            _wasPlaying = false;
            Breaking = false;
            Progress = 0f;
            Opacity = Math.Max(0f, Opacity - seconds / FadeSeconds);
            // A key released between cutscenes no longer blocks the next one, but one still held
            // does.
            _mustRelease &= held;
            return false;
        }

        if (!_wasPlaying)
        {
            _wasPlaying = true;
            _sinceActive = 0f;
            // A key still down when a cutscene starts is not a fresh
            // press, so it does not start filling the ring.
            _mustRelease = held;
        }

        _mustRelease &= held;

        bool pressed = held && !_mustRelease && !Breaking;
        // While breaking, the timer stays at zero so the prompt remains shown with a full ring.
        _sinceActive = pressed || Breaking ? 0f : _sinceActive + seconds;

        bool visible = _sinceActive < ShownSeconds;
        // Fades in or out over FadeSeconds; a 0.125 s frame moves opacity by half.
        Opacity = Math.Clamp(Opacity + (visible ? 1f : -1f) * seconds / FadeSeconds, 0f, 1f);

        if (Breaking)
        {
            return false;
        }

        // Filling takes HoldSeconds (0.9 s); releasing empties a full ring in 0.3 s.
        Progress = pressed
            ? Math.Min(1f, Progress + seconds / HoldSeconds)
            : Math.Max(0f, Progress - seconds * DrainRate / HoldSeconds);

        if (Progress < 1f)
        {
            return false;
        }

        Breaking = true;
        // The press that filled the ring has to be let go before any
        // press counts again.
        _mustRelease = true;
        return true;
    }
}
