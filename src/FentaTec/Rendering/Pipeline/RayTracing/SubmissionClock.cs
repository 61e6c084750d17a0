using FentaTec.Rendering.Rhi;

namespace FentaTec.Rendering.Pipeline.RayTracing;

/// <summary>
/// Maps submission order onto queue completion, so a frame's resources are
/// retired once it can no longer be in flight rather than on a timer.
/// </summary>
/// <remarks>
/// Waiting for the device itself keeps lifetimes correct but stalls the GPU behind
/// the CPU on every update. A renderable is therefore detached and stays alive
/// until its own submission completes, measured through the work marker
/// <see cref="IRhiDevice.MarkSubmittedWork"/> returned rather than waited on.
///
/// <para>
/// Markers are held in submission order and drained from the front, which the
/// backend's monotonic fence values make safe: nothing behind a marker that is
/// not yet complete is treated as complete either.
/// </para>
/// </remarks>
internal sealed class SubmissionClock
{
    private readonly IRhiDevice _device;
    private readonly Queue<(ulong Frame, IRhiWorkMarker Marker)> _pending = [];

    public SubmissionClock(IRhiDevice device)
    {
        ArgumentNullException.ThrowIfNull(device);
        _device = device;
    }

    /// <summary>The frame currently being recorded; one ahead of the last submission.</summary>
    public ulong Frame { get; private set; }

    /// <summary>The newest frame whose submission has completed on the GPU, or 0.</summary>
    public ulong CompletedFrame
    {
        get
        {
            // Stops at the first incomplete marker, so later markers stay queued even if they have
            // already completed.
            while (_pending.TryPeek(out var next) && next.Marker.IsComplete)
            {
                _pending.Dequeue();
                // A marker queued by Advance carries the new frame number. It therefore proves
                // only the frame before it complete.
                Completed = next.Frame - 1;
            }

            return Completed;
        }
    }

    /// <remarks>
    /// Deliberately not the frame that carried the marker. Work between the marker being
    /// queued and the submission completing is recorded under the about-to-be-queued frame,
    /// and retiring that frame's resources against a marker that has not happened returns
    /// storage the GPU is writing — caught on Mesa software Vulkan as a GPU fault inside
    /// the scene finalize.
    /// </remarks>
    private ulong Completed { get; set; }

    /// <summary>Marks the current frame as submitted and starts the next one.</summary>
    public ulong Advance()
    {
        Frame += 1;
        // The marker is taken after the increment, so it is stored against the frame that starts
        // now.
        _pending.Enqueue((Frame, _device.MarkSubmittedWork()));
        return Frame;
    }

    /// <summary>Every submission is known to have finished. Legal only when the
    /// caller has waited on the device itself.</summary>
    public void Settle()
    {
        _pending.Clear();
        // Drops every marker and treats the current frame itself as completed.
        Completed = Frame;
    }
}
