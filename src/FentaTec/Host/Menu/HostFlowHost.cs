using FentaTec.Core.Diagnostics;
using FentaTec.Engine.Flow;

namespace FentaTec.Host.Menu;

/// <summary>The host's <see cref="IFlowHost"/>.</summary>
/// <remarks>
/// <para>
/// <see cref="ShowMainMenu"/> logs the event and raises <see cref="LoadMainMenu"/>, so a flow that
/// has finished has somewhere to go.
/// </para>
/// <para>
/// The other callbacks are not carried out yet. Each one logs and does nothing, and each log entry
/// names the step that is still missing.
/// </para>
/// </remarks>
internal sealed class HostFlowHost(IFentaTecLogger logger) : IFlowHost
{
    /// <summary>The log category of every event in this class.</summary>
    private const string LogCategory = "Menu";

    /// <summary>Invoked when the flow enters the main menu.</summary>
    public Action? LoadMainMenu { get; set; }

    /// <inheritdoc />
    public void ShowMainMenu()
    {
        // The event is logged before the handler runs, so it is recorded even if the handler
        // throws.
        logger.Information(LogCategory, "Flow entered the main menu.");
        // With no handler attached, entering the main menu is only logged.
        LoadMainMenu?.Invoke();
    }

    /// <inheritdoc />
    public void ShowIntroScreens() => NotYet(nameof(ShowIntroScreens));

    /// <inheritdoc />
    public void ShowOutroScreens() => NotYet(nameof(ShowOutroScreens));

    /// <inheritdoc />
    public void ShowAttractScreens() => NotYet(nameof(ShowAttractScreens));

    /// <inheritdoc />
    public void BeginGame(FlowTask flow) => NotYet(nameof(BeginGame));

    /// <inheritdoc />
    public void LoadLevel() => NotYet(nameof(LoadLevel));

    /// <inheritdoc />
    public void EndGame() => NotYet(nameof(EndGame));

    /// <summary>Logs a status callback the sequence raised that this host does not yet carry out.</summary>
    private void NotYet(string what) =>
        logger.Information(LogCategory, $"Flow asked for {what}, which is not implemented yet.");
}
