namespace FentaTec.Rendering;

/// <summary>
/// What a deferred pass needs to know about the lamps that is not a
/// light itself: which shadow path its stochastic lamps take, where
/// the frame is on that sequence, and how large a source is allowed
/// to be for a pixel to admit it.
/// </summary>
public readonly record struct DeferredLampState(
    ulong FrameCounter = 0,
    bool ScreenMarch = false,
    bool Traced = false,
    float MaxSourceRadius = 0.02f);
