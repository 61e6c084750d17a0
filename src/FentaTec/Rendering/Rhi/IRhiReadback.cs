/*
 * A pending result that can be polled, waited on with a timeout, and then read as a byte span.
 */
using System;
namespace FentaTec.Rendering.Rhi;

public interface IRhiReadback : IDisposable
{
    bool IsComplete { get; }

    ulong SizeInBytes { get; }

    bool Wait(TimeSpan timeout);

    ReadOnlySpan<byte> GetData();
}
