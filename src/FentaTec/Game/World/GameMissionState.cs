using FentaTec.Scripting.Expressions;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.World;

/// <summary>
/// The menu's call that selects the mission to play.
/// </summary>
public sealed class GameMissionState
{
    /// <summary>The native the menu calls.</summary>
    public const string SetMissionNative = "Game_SetMission";

    /// <summary>The id of the mission the menu selected, or 0 where none has.</summary>
    public int PendingMissionId { get; private set; }

    /// <summary>
    /// Handles <see cref="SetMissionNative"/> from the menu, storing its first argument as
    /// the pending mission.
    /// </summary>
    /// <returns>The return the native owes to <paramref name="name"/>, where it is its own.</returns>
    public QvmValue? TryInvokeFromMenu(string name, ScriptArguments arguments)
    {
        ArgumentNullException.ThrowIfNull(arguments);

        // Any other native name returns null so another handler can claim it; the name comparison
        // is ordinal.
        if (!string.Equals(name, SetMissionNative, StringComparison.Ordinal))
        {
            return null;
        }

        // Only the first argument is read; an id of 0 cannot be told apart from no selection.
        PendingMissionId = arguments.GetInt32(0);
        return QvmValue.FromInt32(1);
    }

    /// <summary>Registers <see cref="SetMissionNative"/>.</summary>
    public void Register(NativeRegistry natives)
    {
        ArgumentNullException.ThrowIfNull(natives);

        // The registered native sets the same state as TryInvokeFromMenu, so either path leaves
        // PendingMissionId in the same place.
        natives.RegisterFunction(
            SetMissionNative,
            args =>
            {
                PendingMissionId = args.GetInt32(0);
                return QvmValue.FromInt32(1);
            },
            argumentCount: 1,
            returnType: QvmValueKind.Integer);
    }

    /// <inheritdoc />
    public override string ToString() => $"pending mission {PendingMissionId}";
}
