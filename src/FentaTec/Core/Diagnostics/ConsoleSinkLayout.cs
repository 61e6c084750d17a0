namespace FentaTec.Core.Diagnostics;

/// <summary>How <see cref="ConsoleLogSink"/> renders a record.</summary>
public enum ConsoleSinkLayout
{
    Text,

    Wire,

    Plain,
}
