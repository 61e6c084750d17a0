using System.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Engine.Flow;
using FentaTec.Host.Diagnostics;
using FentaTec.Rendering;
namespace FentaTec.Host;

//<summary>
// The render scheduler backed by the display the host opened. Flush
// presents the frame and, when the pacing probe is enabled, records how
// long the present blocked; Reset clears the screen to ClearColour.
//</summary>
public sealed class HostRenderScheduler(
    IGraphicsDevice device,
    PresentationPacingProbe? pacing = null) : IRenderScheduler
{
    private readonly IGraphicsDevice _device = device ?? throw new ArgumentNullException(nameof(device));

    public Bgra32 ClearColour { get; set; } = Bgra32.Black;

    public void Flush()
    {
        PresentationPacingProbe? sample = pacing;
        if (sample is not { IsEnabled: true })
        {
            _device.SwapBuffers();
            return;
        }

        long started = Stopwatch.GetTimestamp();
        _device.SwapBuffers();
        sample.RecordPresentBlock(
            (Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency);
    }

    public void Reset() => _device.Clear(ClearColour);

    public void SetFirstFrame(bool isFirstFrame)
    {
    }

    public void SetTickRate(int tickRate)
    {
    }
}
