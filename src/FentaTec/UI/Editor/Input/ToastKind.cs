namespace FentaTec.UI.Editor.Input;

/// <summary>How a <see cref="Toast"/> is coloured and how long it stays.</summary>
public enum ToastKind
{
    /// <summary>
    /// The order runs from least to most severe.
    /// </summary>
    Info,
    Success,
    Warning,
    Error,
}
