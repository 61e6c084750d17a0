using FentaTec.Core.Graphics;
using FentaTec.Core.Input;
using FentaTec.Core.Numerics;

namespace FentaTec.Rendering;

/// <summary>Capability consumed by the optional temporal user interface.</summary>
public partial interface ITemporalDevice
{
    /// <summary>True when this backend participates in the shared motion-vector/history contract.</summary>
    bool TemporalInterfaceEnabled => false;

    /// <summary>Requests resources for the architecture-selected temporal state.</summary>
    void RequestTemporalPipeline(TemporalPipeline pipeline) { }

    /// <summary>Conventional lower-resolution render targets; null falls back to native size.</summary>
    void SetTemporalRenderSize(int width, int height) { }

    /// <summary>Per-frame rasteriser sample displacement for the converged conventional paths.</summary>
    void SetTemporalJitter(float pixelsX, float pixelsY) { }

    /// <summary>Sets coarse frame time for temporal effects; never itself a history reset.</summary>
    void SetTemporalTime(float seconds) { }

    /// <summary>Recent host input for the Live Context Memory path. Values are finite normalised values;
    /// null disables host-attention history updates and snapshots.</summary>
    void SetTemporalInput(in FrameInput? input) { }

    /// <summary>Partial lampshade clear. No backend empties all atlas slices.</summary>
    void ClearLocalLightRecord(ushort recordIndex) { }
}
