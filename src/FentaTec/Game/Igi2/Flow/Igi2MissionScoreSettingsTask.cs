using System.Globalization;
using FentaTec.Engine.Tasks;

namespace FentaTec.Game.Igi2.Flow;

/// <summary>
/// Sets the rank cut-offs on the debrief screen.
/// </summary>
/// <remarks>
/// Three difficulties of five readings each. A reading whose first-row value is negative is
/// not compared, and the loads are never compared. Ranks are tried from the best down, and the
/// first whose every compared reading is met is the rank.
/// </remarks>
public sealed class Igi2MissionScoreSettingsTask : Igi2Task
{
    /// <summary>The name the script calls this task type by.</summary>
    public const string TypeName = "MissionScoreSettings";

    /// <summary>Reading One: the time taken, in seconds.</summary>
    public const int Time = 0;

    /// <summary>Reading Two: the times the player was spotted.</summary>
    public const int Spotted = 1;

    /// <summary>Reading Three: the loads.</summary>
    public const int Loads = 2;

    /// <summary>Reading Four: the health taken.</summary>
    public const int Health = 3;

    /// <summary>Reading Five: the accuracy, as a whole percentage.</summary>
    public const int Accuracy = 4;

    /// <summary>The limits, by rank and reading.</summary>
    public float[,] Required { get; } = new float[3, 5];

    /// <summary>The time limit for Bodyguard.</summary>
    [ScriptParam(ScriptParamType.Real32, "Time Required (secs) (Bodyguard)")]
    public float TimeBodyguard { get => Required[0, Time]; set => Required[0, Time] = value; }

    /// <summary>The time limit for Secret Agent.</summary>
    [ScriptParam(ScriptParamType.Real32, "Time Required (secs) (Secret Agent)")]
    public float TimeSecretAgent { get => Required[1, Time]; set => Required[1, Time] = value; }

    /// <summary>The time limit for IGI Operative.</summary>
    [ScriptParam(ScriptParamType.Real32, "Time Required (secs) (IGI Operative)")]
    public float TimeOperative { get => Required[2, Time]; set => Required[2, Time] = value; }

    /// <summary>The times spotted limit for Bodyguard.</summary>
    [ScriptParam(ScriptParamType.Real32, "Times Spotted Limit (Bodyguard)")]
    public float SpottedBodyguard { get => Required[0, Spotted]; set => Required[0, Spotted] = value; }

    /// <summary>The times spotted limit for Secret Agent.</summary>
    [ScriptParam(ScriptParamType.Real32, "Times Spotted Limit (Secret Agent)")]
    public float SpottedSecretAgent { get => Required[1, Spotted]; set => Required[1, Spotted] = value; }

    /// <summary>The times spotted limit for IGI Operative.</summary>
    [ScriptParam(ScriptParamType.Real32, "Times Spotted Limit (IGI Operative)")]
    public float SpottedOperative { get => Required[2, Spotted]; set => Required[2, Spotted] = value; }

    /// <summary>The loads limit for Bodyguard.</summary>
    [ScriptParam(ScriptParamType.Real32, "Number of Loads Allowed (Bodyguard)")]
    public float LoadsBodyguard { get => Required[0, Loads]; set => Required[0, Loads] = value; }

    /// <summary>The loads limit for Secret Agent.</summary>
    [ScriptParam(ScriptParamType.Real32, "Number of Loads Allowed (Secret Agent)")]
    public float LoadsSecretAgent { get => Required[1, Loads]; set => Required[1, Loads] = value; }

    /// <summary>The loads limit for IGI Operative.</summary>
    [ScriptParam(ScriptParamType.Real32, "Number of Loads Allowed (IGI Operative)")]
    public float LoadsOperative { get => Required[2, Loads]; set => Required[2, Loads] = value; }

    /// <summary>The health limit for Bodyguard.</summary>
    [ScriptParam(ScriptParamType.Real32, "Health Required (%) (Bodyguard)")]
    public float HealthBodyguard { get => Required[0, Health]; set => Required[0, Health] = value; }

    /// <summary>The health limit for Secret Agent.</summary>
    [ScriptParam(ScriptParamType.Real32, "Health Required (%) (Secret Agent)")]
    public float HealthSecretAgent { get => Required[1, Health]; set => Required[1, Health] = value; }

    /// <summary>The health limit for IGI Operative.</summary>
    [ScriptParam(ScriptParamType.Real32, "Health Required (%) (IGI Operative)")]
    public float HealthOperative { get => Required[2, Health]; set => Required[2, Health] = value; }

    /// <summary>The accuracy limit for Bodyguard, a whole percentage.</summary>
    [ScriptParam(ScriptParamType.Real32, "Accuracy Required (%) (Bodyguard)")]
    public float AccuracyBodyguard { get => Required[0, Accuracy]; set => Required[0, Accuracy] = value; }

    /// <summary>The accuracy limit for Secret Agent.</summary>
    [ScriptParam(ScriptParamType.Real32, "Accuracy Required (%) (Secret Agent)")]
    public float AccuracySecretAgent { get => Required[1, Accuracy]; set => Required[1, Accuracy] = value; }

    /// <summary>The accuracy limit for IGI Operative.</summary>
    [ScriptParam(ScriptParamType.Real32, "Accuracy Required (%) (IGI Operative)")]
    public float AccuracyOperative { get => Required[2, Accuracy]; set => Required[2, Accuracy] = value; }

    /// <summary>The name of a rank that <c>GetRank</c> returned, at a difficulty.</summary>
    public static string RankName(int rank, int difficulty) =>
        rank >= 0 ? string.Create(CultureInfo.InvariantCulture, $"Rank{3 * difficulty + 1 + rank}") : "Unranked";

    /// <summary>Which rank a score earns, and which limits it fails to meet.</summary>
    /// <param name="score">The score submitted.</param>
    /// <param name="met">
    /// Optional. Receives which readings the last rank that failed met. Any caller that does not
    /// need them leaves it <c>null</c>.
    /// </param>
    public int GetRank(in Igi2MissionScore score, bool[]? met = null)
    {
        // One flag per reading, indexed by the reading constants. These are what is reported
        // through met, so a reading that is skipped or never compared reads false.
        bool[] items = new bool[5];

        // A score without ticks is not scored at all.
        if (score.Ticks == 0) { Report(items, met); return -1; }

        // A rank that passes returns without reporting, so met keeps these true values when the
        // score earns a rank. Slots past the fifth stay true on every path except the zero-ticks
        // one.
        if (met != null) { Array.Fill(met, true); }

        // Rank 2 is the best and is tried first, so the first rank that passes is the highest one
        // the score earns.
        for (int rank = 2; rank >= 0; rank--)
        {
            // Clearing each pass keeps one rank's results from carrying into the next rank's
            // report.
            Array.Clear(items);

            // Set once any compared reading fails. It is never reset inside a rank, so one miss
            // sinks the whole rank.
            bool failed = false;

            // Loads has no case below, so it never fails a rank and its slot always stays false.
            for (int item = 0; item < 5; item++)
            {
                // A negative first-row limit leaves the reading out.
                if (Required[0, item] < 0) { continue; }

                switch (item)
                {
                    case Time:
                        // The score is Ticks / 30, using whole-number division, and the limit is
                        // truncated toward zero. For example, with 3659 ticks the score is 121. A
                        // limit of 120.9 becomes 120, so the rank fails.
                        failed |= !Check(ref items[item], (long)Required[rank, Time] >= score.Ticks / 30);
                        break;
                    case Spotted:
                        // This is an upper bound. A score equal to the truncated limit still
                        // passes.
                        failed |= !Check(ref items[item], (long)Required[rank, Spotted] >= score.TimesSpotted);
                        break;
                    case Health:
                        // Health is a lower bound, unlike time and spotted. A limit of 49.9 is
                        // truncated to 49, so a Health of 49 passes.
                        failed |= !Check(ref items[item], (long)Required[rank, Health] <= score.Health);
                        break;
                    // Accuracy is 100 * Hits / Shots, cast to int. For example, 2 hits from 3
                    // shots gives 66, which meets a limit of 66.9 because that limit is truncated
                    // to 66.
                    case Accuracy:
                        // No shots fired counts as the limit met.
                        bool meets = score.Shots == 0 || (long)Required[rank, Accuracy] <= (int)(100 * score.Hits / score.Shots);
                        // The shots-zero test comes first in the expression above, so the division
                        // never runs with zero shots.
                        failed |= !Check(ref items[item], meets);
                        break;
                }
            }

            // The met array is left as it was filled, all true, when a rank passes.
            if (!failed) { return rank; }

            // Each failed rank overwrites met, so after the loop it holds rank 0's results.
            Report(items, met);
        }

        Report(items, met);
        // Reached only when even rank 0 fails; -1 is the value RankName turns into "Unranked".
        return -1;
    }

    /// <summary>Copies the items to the caller's array, if one was given.</summary>
    private static void Report(bool[] items, bool[]? met)
    {
        // met may be null; in that case nothing is reported.
        if (met != null)
        {
            // Copying the shorter length means a met array of any size works without throwing. A
            // shorter array gets only the leading readings, and a longer one keeps its extra
            // slots.
            Array.Copy(items, met, Math.Min(items.Length, met.Length));
        }
    }

    /// <summary>Records a result in its slot and returns it.</summary>
    private static bool Check(ref bool slot, bool ok)
    {
        // Writing the slot before returning lets the caller use the result both to set failed and
        // to record it in items.
        slot = ok;
        return ok;
    }

    /// <inheritdoc />
    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    /// <summary>
    /// This order must match the order of the reads in BindScriptParameters. A name here must also
    /// match the ScriptParam attribute text and the switch cases in TryGetScriptValue and
    /// TrySetScriptValue.
    /// </summary>
    private static readonly TaskParameter[] GeneratedScriptParameters =
    [
        new("Time Required (secs) (Bodyguard)", ScriptParamType.Real32),
        new("Time Required (secs) (Secret Agent)", ScriptParamType.Real32),
        new("Time Required (secs) (IGI Operative)", ScriptParamType.Real32),
        new("Times Spotted Limit (Bodyguard)", ScriptParamType.Real32),
        new("Times Spotted Limit (Secret Agent)", ScriptParamType.Real32),
        new("Times Spotted Limit (IGI Operative)", ScriptParamType.Real32),
        new("Number of Loads Allowed (Bodyguard)", ScriptParamType.Real32),
        new("Number of Loads Allowed (Secret Agent)", ScriptParamType.Real32),
        new("Number of Loads Allowed (IGI Operative)", ScriptParamType.Real32),
        new("Health Required (%) (Bodyguard)", ScriptParamType.Real32),
        new("Health Required (%) (Secret Agent)", ScriptParamType.Real32),
        new("Health Required (%) (IGI Operative)", ScriptParamType.Real32),
        new("Accuracy Required (%) (Bodyguard)", ScriptParamType.Real32),
        new("Accuracy Required (%) (Secret Agent)", ScriptParamType.Real32),
        new("Accuracy Required (%) (IGI Operative)", ScriptParamType.Real32)
    ];

    /// <inheritdoc />
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        // Values arrive positionally, so each read has to stay in this order: times, then spotted,
        // loads, health and accuracy, with Bodyguard, Secret Agent and IGI Operative for each.
        ArgumentNullException.ThrowIfNull(reader);
        TimeBodyguard = reader.ReadReal32();
        TimeSecretAgent = reader.ReadReal32();
        TimeOperative = reader.ReadReal32();
        SpottedBodyguard = reader.ReadReal32();
        SpottedSecretAgent = reader.ReadReal32();
        SpottedOperative = reader.ReadReal32();
        LoadsBodyguard = reader.ReadReal32();
        LoadsSecretAgent = reader.ReadReal32();
        LoadsOperative = reader.ReadReal32();
        HealthBodyguard = reader.ReadReal32();
        HealthSecretAgent = reader.ReadReal32();
        HealthOperative = reader.ReadReal32();
        AccuracyBodyguard = reader.ReadReal32();
        AccuracySecretAgent = reader.ReadReal32();
        AccuracyOperative = reader.ReadReal32();
    }

    /// <inheritdoc />
    public override bool TryGetScriptValue(string name, out object? value)
    {
        // Names are matched exactly and with case. Anything not matched here goes to the base
        // task.
        switch (name)
        {
            case "Time Required (secs) (Bodyguard)":
                value = TimeBodyguard;
                return true;
            case "Time Required (secs) (Secret Agent)":
                value = TimeSecretAgent;
                return true;
            case "Time Required (secs) (IGI Operative)":
                value = TimeOperative;
                return true;
            case "Times Spotted Limit (Bodyguard)":
                value = SpottedBodyguard;
                return true;
            case "Times Spotted Limit (Secret Agent)":
                value = SpottedSecretAgent;
                return true;
            case "Times Spotted Limit (IGI Operative)":
                value = SpottedOperative;
                return true;
            case "Number of Loads Allowed (Bodyguard)":
                value = LoadsBodyguard;
                return true;
            case "Number of Loads Allowed (Secret Agent)":
                value = LoadsSecretAgent;
                return true;
            case "Number of Loads Allowed (IGI Operative)":
                value = LoadsOperative;
                return true;
            case "Health Required (%) (Bodyguard)":
                value = HealthBodyguard;
                return true;
            case "Health Required (%) (Secret Agent)":
                value = HealthSecretAgent;
                return true;
            case "Health Required (%) (IGI Operative)":
                value = HealthOperative;
                return true;
            case "Accuracy Required (%) (Bodyguard)":
                value = AccuracyBodyguard;
                return true;
            case "Accuracy Required (%) (Secret Agent)":
                value = AccuracySecretAgent;
                return true;
            case "Accuracy Required (%) (IGI Operative)":
                value = AccuracyOperative;
                return true;
            default:
                return base.TryGetScriptValue(name, out value);
        }
    }

    /// <inheritdoc />
    public override bool TrySetScriptValue(string name, object? value)
    {
        switch (name)
        {
            // Only a boxed float is accepted. A double or int in value returns false and leaves
            // the limit unchanged.
            case "Time Required (secs) (Bodyguard)":
                if (value is float o0) { TimeBodyguard = o0; return true; }
                return false;
            case "Time Required (secs) (Secret Agent)":
                if (value is float o1) { TimeSecretAgent = o1; return true; }
                return false;
            case "Time Required (secs) (IGI Operative)":
                if (value is float o2) { TimeOperative = o2; return true; }
                return false;
            case "Times Spotted Limit (Bodyguard)":
                if (value is float o3) { SpottedBodyguard = o3; return true; }
                return false;
            case "Times Spotted Limit (Secret Agent)":
                if (value is float o4) { SpottedSecretAgent = o4; return true; }
                return false;
            case "Times Spotted Limit (IGI Operative)":
                if (value is float o5) { SpottedOperative = o5; return true; }
                return false;
            case "Number of Loads Allowed (Bodyguard)":
                if (value is float o6) { LoadsBodyguard = o6; return true; }
                return false;
            case "Number of Loads Allowed (Secret Agent)":
                if (value is float o7) { LoadsSecretAgent = o7; return true; }
                return false;
            case "Number of Loads Allowed (IGI Operative)":
                if (value is float o8) { LoadsOperative = o8; return true; }
                return false;
            case "Health Required (%) (Bodyguard)":
                if (value is float o9) { HealthBodyguard = o9; return true; }
                return false;
            case "Health Required (%) (Secret Agent)":
                if (value is float o10) { HealthSecretAgent = o10; return true; }
                return false;
            case "Health Required (%) (IGI Operative)":
                if (value is float o11) { HealthOperative = o11; return true; }
                return false;
            case "Accuracy Required (%) (Bodyguard)":
                if (value is float o12) { AccuracyBodyguard = o12; return true; }
                return false;
            case "Accuracy Required (%) (Secret Agent)":
                if (value is float o13) { AccuracySecretAgent = o13; return true; }
                return false;
            case "Accuracy Required (%) (IGI Operative)":
                if (value is float o14) { AccuracyOperative = o14; return true; }
                return false;
            default:
                // Names not matched here are passed to the base task, which decides whether they
                // can be set.
                return base.TrySetScriptValue(name, value);
        }
    }
}
