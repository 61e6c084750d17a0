/*
 * Tells whether a model name is a helicopter rotor mesh: its text after the last underscore must
 * be only ASCII digits, and the text before it must match a listed base name, ignoring case.
 */
using System;

namespace FentaTec.Game.World;

/// <summary>Classifies the helicopter rig's own rotor meshes by name.</summary>
public static class HelicopterRotorCatalog {
    private static readonly string[] KnownRotorBases = ["711_01", "711_02", "700_02", "700_03", "700_04"];

    public static bool IsKnownRotorModel(string modelName) {
        if (string.IsNullOrWhiteSpace(modelName)) return false;
        int separator = modelName.LastIndexOf('_');
        // Rejects names with no underscore, or with one at the start or end, so the base and digit
        // suffix are never empty.
        if (separator <= 0 || separator == modelName.Length - 1) return false;
        ReadOnlySpan<char> suffix = modelName.AsSpan(separator + 1);
        foreach (char character in suffix)
            if (!char.IsAsciiDigit(character)) return false;
        string baseName = modelName[..separator];
        foreach (string knownRotorBase in KnownRotorBases)
            if (string.Equals(baseName, knownRotorBase, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }
}
