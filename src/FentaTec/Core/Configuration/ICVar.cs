namespace FentaTec.Core.Configuration;

/// <summary>
/// A registered console variable.
/// </summary>
/// <remarks>
/// The interface is non-generic so the console can hold, display and persist heterogeneous
/// variables without reflection. Everything an input, a graphics application or the settings
/// window needs is expressed as text, which keeps those surfaces independent of the value type.
/// </remarks>
public interface ICVar
{
    /// <summary>Raised after a value changes.</summary>
    event EventHandler<CVarChangedEventArgs>? Changed;

    string Name { get; }
    string Help { get; }
    CVarOptions Flags { get; }
    Type ValueType { get; }

    /// <summary>The current value rendered as text, e.g. for <c>name</c> queries and saving.</summary>
    string ValueText { get; }
    string DefaultText { get; }

    /// <summary>Human-readable constraint, e.g. <c>0..16</c> or <c>non-negative</c>, for console help.</summary>
    string RangeText { get; }
    bool IsDefault { get; }

    /// <summary>
    /// The value text a console should complete after the variable name. Enumerated variables
    /// narrow this to their defined members, so completion never offers a value that would
    /// be rejected. Unordered values, such as free-form strings, keep it empty.
    /// </summary>
    IReadOnlyList<string> ValueChoices
    {
        get
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Whether <paramref name="text"/> denotes the current value.
    /// </summary>
    bool MatchesText(string text)
    {
        // The default compares text without case; a typed variable may compare parsed values
        // instead.
        return string.Equals(text, ValueText, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The canonical text for <paramref name="text"/>.
    /// </summary>
    bool TryNormalizeText(string text, out string normalized)
    {
        // The default accepts any text unchanged and maps null to the empty string.
        normalized = text ?? string.Empty;
        return true;
    }

    /// <summary>Parses and validates before publishing, so invalid input leaves the value unchanged.</summary>
    bool TrySetText(string text, out string reason);

    /// <summary>Restores the default.</summary>
    void Reset();
}
