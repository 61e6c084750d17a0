namespace FentaTec.Core.Logging;

/// <summary>
/// The diagnostic identifiers the engine reports under, one place for every attribute that
/// names one.
/// </summary>
public static class DiagnosticCodes
{
    /// <summary>
    /// Reported where code uses an API marked experimental: its shape may still change.
    /// </summary>
    public const string ExperimentalApi = "FENTA0001";
}
