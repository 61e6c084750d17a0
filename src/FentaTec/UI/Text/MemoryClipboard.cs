namespace FentaTec.UI.Text;

/// <summary>
/// A <see cref="IUiClipboard"/> that keeps to itself.
///
/// For widgets that run headlessly, where touching the operating system's clipboard would be
/// a side effect nobody asked for.
/// </summary>
public sealed class MemoryClipboard : IUiClipboard
{
  /// <summary>
  /// Starts empty rather than null, so paste finds nothing to insert.
  /// </summary>
  public string Text { get; set; } = string.Empty;
}
