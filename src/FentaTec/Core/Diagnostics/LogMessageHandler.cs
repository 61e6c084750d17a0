using System.Runtime.CompilerServices;

namespace FentaTec.Core.Diagnostics;

/// <summary>
/// The interpolated-string argument of the leveled logger overloads: generic over the level tag so the
/// same composition binds whichever overload the call site selects.
///
/// When the logger is disabled the handler does not render, so the message text is never built.
/// </summary>
[InterpolatedStringHandler]
public ref struct LogMessageHandler<TLevel> where TLevel : ILogLevelTag
{
    /// <summary>
    /// Used only when IsEnabled; no constructor is shown setting either field, so a disabled
    /// handler leaves the builder at its default.
    /// </summary>
    private DefaultInterpolatedStringHandler _builder;

    /// <summary>
    /// Asks <paramref name="logger"/> whether <typeparamref name="TLevel"/> is on for
    /// <paramref name="category"/>; only then is a builder sized for the message.
    /// </summary>
    public LogMessageHandler(int literalLength, int formattedCount, IFentaTecLogger logger, string category, out bool isEnabled)
    {
        ArgumentNullException.ThrowIfNull(logger);
        isEnabled = logger.IsEnabled(TLevel.Level, category);
        IsEnabled = isEnabled;
        if (isEnabled)
        {
            _builder = new DefaultInterpolatedStringHandler(literalLength, formattedCount);
        }
    }

    public bool IsEnabled { get; }

    public void AppendLiteral(string value) => _builder.AppendLiteral(value);

    public void AppendFormatted<T>(T value) => _builder.AppendFormatted(value);
    public void AppendFormatted<T>(T value, string? format) => _builder.AppendFormatted(value, format);
    public void AppendFormatted<T>(T value, int alignment) => _builder.AppendFormatted(value, alignment);
    public void AppendFormatted<T>(T value, int alignment, string? format) => _builder.AppendFormatted(value, alignment, format);

    /// <summary>Renders a <c>ReadOnlySpan&lt;char&gt;</c> hole.</summary>
    public void AppendFormatted(scoped ReadOnlySpan<char> value) => _builder.AppendFormatted(value);
    /// <summary>
    /// Overloads with optional alignment and format let one method serve any combination of hole
    /// modifiers.
    /// </summary>
    public void AppendFormatted(scoped ReadOnlySpan<char> value, int alignment = 0, string? format = null) => _builder.AppendFormatted(value, alignment, format);

    /// <summary>Renders a <see cref="string"/> hole.</summary>
    public void AppendFormatted(string? value) => _builder.AppendFormatted(value);
    public void AppendFormatted(string? value, int alignment = 0, string? format = null) => _builder.AppendFormatted(value, alignment, format);

    /// <summary>Renders an arbitrary object hole.</summary>
    public void AppendFormatted(object? value, int alignment = 0, string? format = null) => _builder.AppendFormatted(value, alignment, format);

    /// <summary>
    /// A disabled handler yields an empty string, never a half-built message.
    /// </summary>
    internal string ToStringAndClear() => IsEnabled ? _builder.ToStringAndClear() : string.Empty;
}
