namespace FentaTec.Rendering.Rhi;

/// <summary>
/// The opt-in, zero-cost-when-off gate for named GPU pass spans. Off, every marker resolves to a
/// no-op; on (<c>FENTATEC_GPU_MARKERS=1</c>), <see cref="RhiCommandEncoder.BeginPassTimed(string)"/>
/// lets the backend push a real triage span on top of its normal GPU-timing backstop.
/// </summary>
public static class RhiPassMarkers
{
  /// <summary>True when <c>FENTATEC_GPU_MARKERS</c> is set to a truthy value, read once at startup (<c>1</c>/<c>true</c>/<c>on</c>, case-insensitive; unset or anything else is off).</summary>
  public static bool Requested { get; } = ReadBool("FENTATEC_GPU_MARKERS");

  /// <summary>The span name to attach to a named pass — the supplied <paramref name="label"/>, or a neutral fallback when empty, so an unnamed BeginPassTimed never produces a nameless span.</summary>
  public static string NameOf(string label) => string.IsNullOrEmpty(label) ? "pass" : label;

  /// <summary>Reads an environment flag as a boolean — the truthy set (<c>1</c>/<c>true</c>/<c>on</c>, case-insensitive), unset or anything else off.</summary>
  private static bool ReadBool(string variable)
  {
    // Trim and upper-case first so " on ", "True" and "ON" all match the same three spellings; a
    // missing variable yields null, which matches none of them and reads as off.
    string? value = Environment.GetEnvironmentVariable(variable)?.Trim().ToUpperInvariant();
    // Any other value, including "yes", "0" or an empty string, is off.
    return value is "1" or "TRUE" or "ON";
  }
}
