/*
 * Fields is a read-only dictionary built once, at type initialization, by handing the static
 * declaration table to DeclaredTaskFields.Build.
 */
namespace FentaTec.Game.Igi2.Flow;

using System.Collections.Concurrent;
using FentaTec.Game.World;
using FentaTec.Scripting.Vocabulary;

/// <summary>The nodes' scripted fields. An unexported node declares none.</summary>
public static class Igi2TaskFields
{
    /// <summary>
    /// Each declaration names a node and the script-visible fields it exports, such as isInside,
    /// isExploded and isDisarmed for C4BombArea.
    /// </summary>
    private static readonly TaskFieldDeclaration[] Table =
    [
        new TaskFieldDeclaration("C4BombArea", null, ["isInside", "isExploded", "isDisarmed"], 0x4F4540u),

        new TaskFieldDeclaration("Network_Objective", null, ["isObjectiveComplete", "isObjectiveFailed"], 0x4D12D0u),

        new TaskFieldDeclaration("Network_Mission", null, ["isMissionComplete", "isMissionFailed"], 0x4D13F0u),
    ];

    /// <summary>
    /// Table must stay declared above this property, because static initializers run in textual
    /// order and Build would otherwise receive null.
    /// </summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<NativeParameter>> Fields { get; } = DeclaredTaskFields.Build(Table);
}
