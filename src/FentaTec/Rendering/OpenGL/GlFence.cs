namespace FentaTec.Rendering.OpenGL;

using System;
using System.Threading;

using Silk.NET.OpenGL;

/// <summary>A GPU fence backed by a GL sync object, signalled when the GPU has passed
/// the point it was inserted at.</summary>
/// <remarks>
/// Waiting on one from the GPU thread itself would reach into that same queue and sit
/// on the GPU's own work, so there <see cref="IsComplete"/> polls with a zero timeout and
/// <see cref="Wait"/> asks the sync object directly. The blocking path, taken on some
/// other thread, parks on the GPU thread's fence event;
/// see <see cref="GlRhiDevice.WaitingOnFences"/>.
/// </remarks>
internal class GlFence : Rhi.IRhiWorkMarker
{
    private readonly GlRhiDevice _device;
    /// <summary>The sync object, created on the GPU thread and zero once it has signalled.</summary>
    private nint _sync;
    /// <summary>
    /// Set from the GPU thread in Poll and read from others in Wait and IsComplete, so it is
    /// volatile; it only ever goes from false to true.
    /// </summary>
    private volatile bool _signalled;

    public GlFence(GlRhiDevice device)
    {
        _device = device;
        // Inserted in queue order so the fence covers every command submitted before it.
        device.Thread.Run(() =>
        {
            _sync = device.Gl.FenceSync(GLEnum.SyncGpuCommandsComplete, 0u);
            device.Track(this);
        });
    }

    /// <inheritdoc />
    public bool IsComplete
    {
        get
        {
            // Off the GPU thread nothing is polled here, so the answer stays false until the GPU
            // thread polls the fence itself.
            if (!_signalled && _device.Thread.IsOwner)
            {
                // Polling a sync object from the GPU thread only asks about it; it
                // never waits, and a fence that already passed costs almost nothing.
                Poll(0);
            }

            return _signalled;
        }
    }

    /// <inheritdoc />
    public bool Wait(TimeSpan timeout)
    {
        if (_signalled)
        {
            return true;
        }

        if (_device.Thread.IsOwner)
        {
            // The work preceding this fence is ahead of it in the same queue, so
            // waiting here would stay forever on the GPU's own commands.
            return Poll(timeout < TimeSpan.Zero || timeout.Ticks > (long)(ulong.MaxValue / 100)
                ? ulong.MaxValue
                : (ulong)timeout.Ticks * 100);
        }

        // A zero timeout off the GPU thread is only a check, so it answers at once without parking
        // on the fence event.
        if (timeout == TimeSpan.Zero)
        {
            return false;
        }

        // The waiter scope lets the GPU thread know someone is parked on fences; disposing it ends
        // that.
        using var waiter = _device.WaitingOnFences();
        return SpinWait.SpinUntil(() => _signalled, timeout < TimeSpan.Zero ? Timeout.InfiniteTimeSpan : timeout);
    }

    /// <summary>Checks the fence on the GPU thread, releasing the sync object once it signals.</summary>
    internal bool Poll(ulong nanoseconds)
    {
        if (_signalled)
        {
            return true;
        }

        // Zero before the construction job has run on the GPU thread, so an early poll reports not
        // signalled and never calls GL.
        if (_sync == 0)
        {
            return false;
        }

        // The flush bit makes sure the fence has reached the GPU, so a wait with a timeout can
        // end.
        var result = _device.Gl.ClientWaitSync(_sync, SyncObjectMask.SyncFlushCommandsBit, nanoseconds);
        if (result != GLEnum.AlreadySignaled && result != GLEnum.ConditionSatisfied)
        {
            return false;
        }

        _device.Gl.DeleteSync(_sync);
        _sync = 0;
        // OnSignalled runs before the flag is set, so a thread that sees _signalled also sees
        // whatever the override wrote.
        OnSignalled();
        _signalled = true;
        return true;
    }

    /// <summary>Runs once the fenced work has completed, on the GPU thread.</summary>
    protected virtual void OnSignalled()
    {
    }
}
