using FentaTec.Core.Diagnostics;

namespace FentaTec.Game.Ai;

/// <summary>The AI's own log lines, worded once.</summary>
public static class AiLog
{
    private const string Category = "Ai";

    /// <summary>
    /// A vehicle's MAGIC attachment names a gun holder whose gun model the weapon roster does not
    /// know: the gun is left off the vehicle.
    /// </summary>
    public static void VehicleGunUnknownModel(IFentaTecLogger logger, string attachment, string model)
    {
        ArgumentNullException.ThrowIfNull(logger);
        logger.Warning(Category, $"Vehicle gun holder {attachment} names gun model {model}, which no weapon uses; the gun is left off.");
    }
}
