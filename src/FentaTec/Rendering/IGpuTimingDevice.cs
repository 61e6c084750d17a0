namespace FentaTec.Rendering;

/// <summary>Optional stage timing support for graphics backends.</summary>
public interface IGpuTimingDevice
{
    /// <summary>Enables backend timestamp queries. Backends return empty data while disabled.</summary>
    void SetStageTiming(bool enabled);

    /// <summary>Starts a timing span around a contiguous group of device operations.</summary>
    void BeginStageTiming(RenderStage stage);

    /// <summary>Ends the active timing span.</summary>
    void EndStageTiming();

    /// <summary>Returns timings for spans closed during the previous completed timing frame.</summary>
    IReadOnlyList<RenderStageTiming> StageTimings();

    /// <summary>Returns absolute GPU timestamp calibration and busy interval for the previous completed timing frame.</summary>
    GpuFrameTiming GpuTiming();

    /// <summary>Returns passes measured on GPU queues separate from the graphics queue during the previous completed timing frame.</summary>
    GpuFrameTiming GpuMeasuredTiming();

    /// <summary>Returns named measured passes for the previous completed timing frame using the backend's native timestamp conversion.</summary>
    IReadOnlyList<RenderPassTiming> PassTimings() => [];

    /// <summary>Names the post-fork overlap interval hidden on the independent raw-trace queue while graphics record the bounce.</summary>
    void SetComputeTimingLabel(string label) { }

    /// <summary>Returns the longest recent measured work whose summed duration exists in at least the supplied fraction of timed frames, expressed in the original rate.</summary>
    IReadOnlyList<RenderPassTiming> WorstFramePassTimings(double fraction, out int frames, out double averageMilliseconds)
    {
        // Out parameters must be assigned before returning, so the default reports zero frames and
        // a zero average with an empty list.
        frames = 0;
        averageMilliseconds = 0;
        return [];
    }
}
