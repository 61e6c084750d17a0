/*
 * Drives low-latency frame pacing through the device's optional Streamline interface; when it is
 * absent, most members return early, report false or give the device's reason instead of failing.
 * A caller opens each frame with BeginLatencyFrame, which sleeps in the limiter and then marks
 * simulation start, reports later stages through MarkLatency, and configures the mode and frame
 * cap with SetLowLatency.
 */
namespace GarnoVik.Rendering.Pipeline;

using System;
using System.Runtime.InteropServices;
using GarnoVik.Core.Diagnostics;
using GarnoVik.Core.Graphics;
using GarnoVik.Core.Numerics;
using GarnoVik.Core.Resources;
using GarnoVik.Rendering.Lod;
using GarnoVik.Rendering.Masks;
using GarnoVik.Rendering.Pipeline.Deferred;
using GarnoVik.Rendering.Pipeline.Passes;
using GarnoVik.Rendering.Pipeline.RayTracing;
using GarnoVik.Rendering.Pipeline.Targets;
using GarnoVik.Rendering.Pipeline.Textures;
using GarnoVik.Rendering.Rhi;
using GarnoVik.Rendering.Rhi.D3D12;
using GarnoVik.Rendering.Scene;
using GarnoVik.Rendering.Temporal;
using GarnoVik.Shaders;


/// <summary>
/// Low-latency frame pacing and latency markers through Streamline.
/// </summary>
public sealed partial class GraphicsDevice
{
    /// <summary>
    /// Whether presentation is scheduled when the frame is recorded: true whenever Streamline is available.
    /// </summary>
    public bool PresentsOnRecord => _device.Streamline != null;

    /// <summary>
    /// Why low-latency is unavailable, or empty when it can run.
    /// </summary>
    public string LowLatencyUnavailable
    {
        get
        {
            IRhiStreamline? streamline = _device.Streamline;
            if (streamline == null)
            {
                return NvidiaUnavailable;
            }

            // Streamline being present is not enough: Reflex support is queried separately, and
            // its own reason is returned when it is unsupported.
            RhiStreamlineSupport support = streamline.Support(RhiStreamlineFeature.Reflex);
            return support.Supported ? string.Empty : support.Reason;
        }
    }

    public bool BeginLatencyFrame()
    {
        ThrowIfDisposed();
        IRhiStreamline? streamline = _device.Streamline;
        // When BeginFrame refuses the frame, neither the sleep nor the simulation-start mark
        // happens, and false tells the caller so.
        if (streamline == null || !streamline.BeginFrame())
        {
            return false;
        }

        // Sleeping before any work is recorded lets the limiter hold the frame back; the simulation
        // start is marked once it wakes.
        streamline.Sleep();
        streamline.Mark(RhiLatencyMarker.SimulationStart);
        return true;
    }

    public void MarkLatency(LatencyMarker marker)
    {
        IRhiStreamline? streamline = _device.Streamline;
        if (streamline == null)
        {
            return;
        }

        switch (marker)
        {
            case LatencyMarker.SimulationStart: streamline.Mark(RhiLatencyMarker.SimulationStart); break;
            case LatencyMarker.SimulationEnd: streamline.Mark(RhiLatencyMarker.SimulationEnd); break;
            case LatencyMarker.Present: streamline.Mark(RhiLatencyMarker.Present); break;
            case LatencyMarker.InputSample: streamline.Mark(RhiLatencyMarker.InputSample); break;
            // Unlisted marker values throw instead of being silently dropped.
            default: throw new ArgumentOutOfRangeException(nameof(marker), marker, null);
        }
    }

    private string NvidiaUnavailable => _device.StreamlineUnavailableReason;

    public void SetLowLatency(LowLatencyMode mode, int frameLimitFramesPerSecond)
    {
        IRhiStreamline? streamline = _device.Streamline;
        if (streamline == null)
        {
            return;
        }

        // The cap is turned into a frame interval by integer division, so 60 gives 16666
        // microseconds; zero or a negative limit is passed as 0.
        int microseconds = frameLimitFramesPerSecond > 0 ? 1_000_000 / frameLimitFramesPerSecond : 0;
        // Any mode other than the two boost settings, whatever its value, is sent as On.
        streamline.SetLatencyOptions(
            mode switch
            {
                LowLatencyMode.LowLatencyBoost => RhiLowLatencyMode.Boost,
                LowLatencyMode.UltraLowLatency => RhiLowLatencyMode.Ultra,
                _ => RhiLowLatencyMode.On,
            },
            microseconds);
    }
}
