/*
 * Holds fixed formation slot tables and the squad's patrol action. Igi2AiFormations builds one
 * offset-and-facing table per formation and member the first time the class is used, and serves
 * reads from it. Igi2AiSquadPatrol takes the path from the squad change in Init and orders the
 * first member onto it in a staggered column. Run sets that formation again while he patrols and
 * pops the squad to idle once he stops. The path id is the only word it saves and loads.
 */
using FentaTec.Core.Numerics;
using FentaTec.Game.Ai;

namespace FentaTec.Game.Igi2.Ai.Runtime;

// Squad formation slots: per formation and member, an offset and a facing.
public static class Igi2AiFormations
{
    public const int None = 0;
    public const int V = 1;
    public const int Diamond = 2;
    public const int StaggeredColumn = 3;
    public const int InvertedV = 4;

    /// <summary>
    /// Indexes the table directly, so formation must be 0..4 and member 0..7 or the array access
    /// throws; member 0 and the None row hold zero vectors.
    /// </summary>
    public static (Vector3f Where, Vector3f Whence) Of(int formation, int member) => Data[formation, member];

    private static (Vector3f, Vector3f)[,] Build()
    {
        var data = new (Vector3f, Vector3f)[5, 8];
        // The loop starts at 1, so member 0 keeps the default offset and facing in every
        // formation.
        for (int member = 1; member < 8; member++)
        {
            float side = (member & 1) != 0 ? -1f : 1f;
            // Integer division pairs members: 1 and 2 get depth 1, and 3 and 4 get depth 2. Odd
            // members go to side -1 and even members to side 1.
            float depth = (member + 1) / 2;
            data[V, member] = (new Vector3f(depth * side, -depth, 0f), new Vector3f(0f, 1f, 0f));
            // Members sit at multiples of 45 degrees on a unit circle shifted down by one, facing
            // outward. Member 2 (angle pi/2) gets an offset of about (-1, -1) and a facing of (-1,
            // 0); member 4 gets an offset of about (0, -2).
            double a = member * (double)(float)(Math.PI / 4.0);
            var cos = (float)Math.Cos(a); var sin = (float)-Math.Sin(a);
            data[Diamond, member] = (new Vector3f(sin, cos - 1f, 0f), new Vector3f(sin, cos, 0f));
            // Each member steps one unit further back on alternating sides: member 1 is at (-1,
            // -1) and member 2 at (1, -2).
            data[StaggeredColumn, member] = (new Vector3f(side, -member, 0f), new Vector3f(side, 1f, 0f));
            // The sideways spread matches V, but y grows forward by half a unit per member: member
            // 1 is at (-1, 1), member 2 at (1, 1.5) and member 3 at (-2, 2).
            data[InvertedV, member] = (new Vector3f(depth * side, (member + 1) * 0.5f, 0f), new Vector3f(0f, 1f, 0f));
        }
        return data;
    }

    private static readonly (Vector3f Where, Vector3f Whence)[,] Data = Build();
}

// Patrol: the first member is ordered to follow the path named by the native's
// argument while the squad keeps a staggered column; the squad returns to idle
// once he drops the patrol.
public sealed class Igi2AiSquadPatrol : Igi2AiSquadAction
{
    public override Igi2AiSquadActionKind Kind => Igi2AiSquadActionKind.Patrol;

    /// <summary>
    /// SaveState writes the path id as one word and LoadState reads it back from the same place, so
    /// the two must change together.
    /// </summary>
    public override void SaveState(Igi2AiSquadWords words, Igi2AiSquad squad)
    {
        ArgumentNullException.ThrowIfNull(words);
        words.Add(PatrolPathId);
    }

    public override void LoadState(Igi2AiSquadWords words, Igi2AiSquad squad)
    {
        ArgumentNullException.ThrowIfNull(words);
        PatrolPathId = words.Int();
    }

    public int PatrolPathId { get; private set; }

    /// <summary>
    /// Merges the squad into one team first; with no first member, it pops to idle and returns
    /// false.
    /// </summary>
    public override bool Init(Igi2AiSquad squad, Igi2AiSquadChange change)
    {
        ArgumentNullException.ThrowIfNull(squad);
        ArgumentNullException.ThrowIfNull(change);

        squad.MakeOneTeam();
        var member = squad.FirstMember;
        if (member is null)
        {
            squad.PopToIdle();
            return false;
        }

        PatrolPathId = change.PatrolPathId;
        int delay = squad.OrderDelay();
        member.ReceiveSquadOrder(new Igi2AiSquadOrder { Kind = Igi2AiSquadOrderKind.Patrol, Delay = delay, Node = change.PatrolPathId });
        squad.SetFormation(Igi2AiFormations.None, Igi2AiFormations.StaggeredColumn);
        return true;
    }

    public override bool Run(Igi2AiSquad squad)
    {
        ArgumentNullException.ThrowIfNull(squad);
        var member = squad.FirstMember;
        if (member is null)
        {
            squad.PopToIdle();
            return true;
        }

        // The patrol counts as dropped when the member's top action is not PatrolInit and its
        // priority differs from his rank for event 26. With no top action, -1 is compared. Run
        // returns true on every path.
        bool inPatrol = member.IsTop(Igi2AiContent.PatrolInit);
        bool dropped = !inPatrol && (member.Actions.Top?.Priority ?? -1) != member.Events.RankOf(26);
        if (squad.FormationTimer == 0 && inPatrol)
        {
            squad.SetFormation(Igi2AiFormations.None, Igi2AiFormations.StaggeredColumn);
        }
        if (dropped)
        {
            squad.PopToIdle();
        }
        return true;
    }
}
