namespace FentaTec.Host.Lighting;

/// <summary>
/// Holds a frame on screen until the lighting has caught up with the level, or until
/// patience runs out.
/// </summary>
public sealed class MissionWarmUpGate
{
    /// <summary>How long the lighting is waited for before the view opens without it.</summary>
    public const float PatienceSeconds = 30f;

    /// <summary>
    /// How long the distance field is expected to take, used only to fill its stage on the boot
    /// bars: a field still pending after this holds the stage at 95% until it is done.
    /// </summary>
    public const float EstimatedBakeSeconds = 10f;

    /// <summary>The share of the boot bars each stage fills.</summary>
    private const float LoadShare = 0.35f;

    /// <summary>
    /// The four shares add up to 1.0, so Progress reaches exactly 1 when every stage is full.
    /// </summary>
    private const float FieldShare = 0.25f;
    private const float ConvergeShare = 0.25f;
    private const float SettleShare = 0.15f;

    private readonly int _settleFrames;
    private int _settleRemaining;
    private float _loadProgress;
    private float _fieldProgress;
    private float _convergeProgress;
    private float _waitedSeconds;
    private bool _lightingReady;

    public MissionWarmUpGate(int settleFrames)
    {
        // Negative settle counts become zero, which means the view opens on the frame the lighting
        // is ready.
        _settleFrames = Math.Max(0, settleFrames);
    }

    public bool IsActive { get; private set; }

    /// <summary>True once the patience ran out with the lighting still behind.</summary>
    public bool GaveUp { get; private set; }

    /// <summary>True while the gate holds the view: the lighting is not ready yet or settle frames remain.</summary>
    public bool IsHolding => IsActive && (!_lightingReady || _settleRemaining > 0);

    /// <summary>How far along the warm-up is, 0 to 1: loading, then the distance field, then convergence, then the settle hold.</summary>
    public float Progress
    {
        get
        {
            if (!IsActive)
            {
                return 1f;
            }

            // With no settle frames the settle stage jumps straight from 0 to full when the
            // lighting becomes ready, avoiding a divide by zero.
            float settle = _settleFrames == 0 ? (_lightingReady ? 1f : 0f)
                : 1f - (float)_settleRemaining / _settleFrames;
            return Math.Clamp(
                LoadShare * _loadProgress + FieldShare * _fieldProgress
                + ConvergeShare * _convergeProgress + SettleShare * settle, 0f, 1f);
        }
    }

    /// <summary>What the boot bars are currently announcing.</summary>
    public string Stage
    {
        get
        {
            if (!IsActive)
            {
                return string.Empty;
            }

            if (_loadProgress < 1f)
            {
                return "Loading the level";
            }

            if (_fieldProgress < 1f)
            {
                return "Tracing the level's distance field";
            }

            return _convergeProgress < 1f ? "Lighting the level" : "Settling";
        }
    }

    /// <summary>Opens the gate and resets every stage.</summary>
    public void Begin()
    {
        IsActive = true;
        GaveUp = false;
        // Settle frames are only counted down after the lighting is ready.
        _settleRemaining = _settleFrames;
        _loadProgress = 0f;
        _fieldProgress = 0f;
        _convergeProgress = 0f;
        _waitedSeconds = 0f;
        _lightingReady = false;
    }

    public void Cancel()
    {
        IsActive = false;
        GaveUp = false;
    }

    /// <summary>
    /// Fills the loading stage from a load's progress; reports only ever move the stage forwards.
    /// </summary>
    public void ReportLoad(float progress)
    {
        _loadProgress = Math.Max(_loadProgress, Math.Clamp(progress, 0f, 1f));
    }

    /// <summary>
    /// Advances the gate by one frame: whether the lighting is ready, whether the distance
    /// field is still pending, how far convergence is along, and the frame's own time.
    /// </summary>
    public void Update(bool lightingReady, bool fieldPending, float convergeProgress, float elapsedSeconds)
    {
        if (!IsActive)
        {
            return;
        }

        // Any Update call marks loading complete, whatever ReportLoad last said.
        _loadProgress = 1f;
        _waitedSeconds += MathF.Max(0f, elapsedSeconds);
        // The field stage fills with waited time, e.g. 4 s of 10 gives 40%, capped at 95% and
        // never moving back; it only reaches 100% once the field is no longer pending.
        _fieldProgress = fieldPending
            ? Math.Max(_fieldProgress, MathF.Min(0.95f, _waitedSeconds / EstimatedBakeSeconds))
            : 1f;

        // Convergence reports are clamped and never move the stage backwards.
        _convergeProgress = lightingReady ? 1f : Math.Max(_convergeProgress, Math.Clamp(convergeProgress, 0f, 1f));

        // The timeout is checked against total waited time, so at 30 seconds the gate treats the
        // lighting as ready and records that it gave up.
        if (!_lightingReady && !lightingReady && _waitedSeconds >= PatienceSeconds)
        {
            // Patience ran out: open the view with the lighting as it is.
            lightingReady = true;
            GaveUp = true;
            _fieldProgress = 1f;
            _convergeProgress = 1f;
        }

        if (lightingReady)
        {
            _lightingReady = true;
        }

        // The settle countdown starts on the same frame the lighting becomes ready.
        if (_lightingReady && _settleRemaining > 0)
        {
            _settleRemaining--;
        }

        // Once not holding, the gate closes itself; Progress then reports 1 and Stage is empty.
        if (!IsHolding)
        {
            IsActive = false;
        }
    }
}
