namespace FentaTec.Rendering.Rhi;

/// <summary>A range of a buffer bound to one slot.</summary>
/// <param name="Buffer">The buffer the range lies in.</param>
/// <param name="Offset">Byte offset of the range's first byte.</param>
/// <param name="Size">Length of the range in bytes; 0 means the rest of the buffer from Offset.</param>
public readonly record struct RhiBufferBinding(IRhiBuffer Buffer, ulong Offset = 0, ulong Size = 0);
