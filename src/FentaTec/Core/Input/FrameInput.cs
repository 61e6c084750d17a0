namespace FentaTec.Core.Input;

/// <summary>
/// Recent host input for one frame, as <see cref="FentaTec.Rendering.ITemporalDevice.SetTemporalInput"/>
/// receives it; a null value disables the host-attention history.
/// </summary>
public readonly record struct FrameInput;
