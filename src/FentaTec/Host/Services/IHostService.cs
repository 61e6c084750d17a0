namespace FentaTec.Host.Services;

/// <summary>
/// A long-lived, frame-driven service the host owns.
///
/// A service is a feature that <em>accumulates state over time and reacts each
/// frame</em> - probe-field bake, conductor, shatter FX - constructed once with the
/// host interface it consumes, then ticked and disposed by <see cref="AppServices"/>.
///
/// Distinct from a <c>RenderModule</c> (owns its own GPU resources + render path, e.g.
/// the skydome) and from a small <c>IEffect</c> impl with no dependencies (`FadeEffect`):
/// a <i>service</i> is the middle tier — a real accumulator that needs a host seam.
/// </summary>
internal interface IHostService : System.IDisposable
{
    /// <summary>Human-facing name, e.g. <c>"ProbeField"</c>.</summary>
    string Name { get; }
}
