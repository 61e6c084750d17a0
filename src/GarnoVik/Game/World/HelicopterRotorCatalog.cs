using System;

namespace GarnoVik.Game.World;

/// <summary>
/// The rotor assets the non-human drive path may retire and replace from a patrol chopper.
/// </summary>
/// <remarks>
/// <c>SHeliInterface::Update</c> (8af89c) swaps render slots 1 and 2 only when
/// <c>SEngine::BeginModel</c> accepts the replacement slot-3 rotor — 8af8e4–8af938:
/// <c>BeginModel(slot3)</c> gates <c>EndModel(1)</c> + <c>BeginModel(3)</c>,
/// then the same pair for slot 2. The model-name pair is invariant: slot 3 is always the
/// replacement that pairs with rendered slots 1 AND 2 (molly does slot1+slot3-of-`711_02`,
/// weisz/kurenkov slot1+slot3-of-`711_01`, NA slot2+slot3-of-`700_02`). Locked by molly
/// (8a2994–8a2a08 opens `711_02`); weisz/kurenkov (d9b08–d9b78, d9c74–d9ce2 `711_01`);
/// NA (8a7cd0–8a7cf8 `700_02`); adnan/karimov/isha (42d24–42d68 `700_04`); linux
/// (cb148–cb158 `700_03`). All pairs are numeric-subfix siblings.
/// </remarks>
public static class HelicopterRotorCatalog
{
    /// <summary>
    /// <c>true</c> when the model name is one the retail binary can resolve to a rotor
    /// asset: a known base followed by an underscore and a numeric suffix.
    /// </summary>
    public static bool IsKnownRotorModel(string modelName)
    {
        // Null, empty and whitespace-only names are rejected before any indexing.
        if (string.IsNullOrWhiteSpace(modelName))
        {
            return false;
        }
        // Every retail pair is <prefix>_<digit><digit>; rotor table rows only form siblings
        // within the same numeric suffix and known base.
        var lastUnderscore = modelName.LastIndexOf('_');
        // Rejects a name with no underscore (-1), one starting with '_' (0) and one ending with
        // '_'. This guarantees both a non-empty base and a non-empty suffix.
        if (lastUnderscore <= 0 || lastUnderscore == modelName.Length - 1)
        {
            return false;
        }
        // The suffix may have any number of ASCII digits. Non-ASCII digits fail.
        var suffix = modelName.AsSpan(lastUnderscore + 1);
        foreach (var c in suffix)
        {
            if (!char.IsAsciiDigit(c))
            {
                return false;
            }
        }
        // The base is everything before the last underscore. So "711_01_03" has base "711_01" and
        // is known, while "711_01" alone has base "711" and is rejected.
        var baseName = modelName[..lastUnderscore];
        foreach (var known in KnownRotorBases)
        {
            // Case-insensitive, unlike the suffix check, which only accepts ASCII digits.
            if (string.Equals(baseName, known, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Base names that participate in a slot3-replacement pair (the retail-confirmed
    /// assets).
    /// </summary>
    private static readonly string[] KnownRotorBases =
    {
        "711_01",
        "711_02",
        "700_02",
        "700_03",
        "700_04",
    };
}
