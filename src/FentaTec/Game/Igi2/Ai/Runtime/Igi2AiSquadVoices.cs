namespace FentaTec.Game.Igi2.Ai.Runtime;

/// <summary>
/// The squad voice-sample pick table: for each of the 20 squad voice samples, four candidate take
/// wavs the engine chooses among (so a squad doesn't repeat the same take); a few aren't used for
/// a lone trooper.
/// </summary>
public static class Igi2AiSquadVoices
{
    // 20 samples x 4 takes each (flat, row-major).
    private static readonly string[] Table =
    {
        "GV_01", "GV_02", "GV_01", "GV_02",
        "GV_05", "GV_06", "GV_07", "GV_05",
        "GV_11", "GV_11", "GV_11", "GV_11",
        "GV_13", "GV_13", "GV_13", "GV_13",
        "GV_15", "GV_16", "GV_17", "GV_15",
        "GV_19", "GV_19", "GV_19", "GV_19",
        "GV_26", "GV_27", "GV_26", "GV_27",
        "GV_30", "GV_31", "GV_30", "GV_31",
        "GV_34", "GV_35", "GV_36", "GV_34",
        "GV_40", "GV_41", "GV_40", "GV_41",
        "GV_47", "GV_48", "GV_47", "GV_48",
        "GV_62", "GV_63", "GV_64", "GV_66",
        "GV_75", "GV_76", "GV_75", "GV_76",
        "GV_80", "GV_81", "GV_82", "GV_80",
        "GV_84", "GV_84", "GV_84", "GV_84",
        "GV_49", "GV_49", "GV_49", "GV_49",
        "GV_87", "GV_88", "GV_89", "GV_90",
        "GV_91", "GV_92", "GV_93", "GV_94",
        "GV_60", "GV_60", "GV_60", "GV_60",
        string.Empty, string.Empty, string.Empty, string.Empty,
    };

    // Per voice sample: samples not used for a lone trooper.
    private static readonly bool[] Lone =
    {
        true, true, true, true, false, true, false, false,
        false, false, false, true, true, false, true, false,
        false, false, false, false,
    };

    /// <summary>The take wav of <paramref name="sample"/> (0-19) at <paramref name="take"/> (0-3).</summary>
    public static string Take(int sample, int take) => Table[(4 * sample) + take];

    /// <summary>True if <paramref name="sample"/> shouldn't be said by a lone trooper.</summary>
    public static bool NotForLoneSoldier(int sample) => Lone[sample];
}
