/*
 * Drives a two-team area search. Init splits the squad, records the search center and sets the
 * round count to Difficulty + 1. Each Run waits until the leaders stand on their assigned nodes,
 * then orders the next point: team 0 walks the five-point pattern forward and team 1 walks it
 * backward, with offsets multiplied by the current Scales entry. After five steps a round ends and
 * the scale grows; when the rounds run out, the squad pops to idle.
 */
namespace FentaTec.Game.Igi2.Ai.Runtime;
using FentaTec.Core.Numerics;

/// <summary>
/// SquadAction_SearchArea: dispatches both squads toward successive points of a predefined
/// pattern around a center position, cycling through scale levels proportional to difficulty.
/// </summary>
public sealed class Igi2AiSquadSearchArea : Igi2AiSquadAction
{
    /// <summary>
    /// Graph node id each team leader was last ordered to; -1 for team 1 when it has no leader.
    /// </summary>
    private readonly int[] _destination = new int[2];
    /// <summary>
    /// Next Pattern entry for each team: team 0 counts up from 0, and team 1 counts down from 4 and
    /// wraps around.
    /// </summary>
    private readonly int[] _patternIndex = new int[2];
    /// <summary>
    /// Pattern points issued in the current round; a round ends after five.
    /// </summary>
    private int _step;
    /// <summary>
    /// Rounds still to run; the last one ends in PopToIdle instead of a restart.
    /// </summary>
    private int _rounds;
    private int _scale;
    private Vector3d _center;

    public override Igi2AiSquadActionKind Kind => Igi2AiSquadActionKind.SearchArea;

    // Pattern: [offset from center, Z always 0]
    private static readonly Vector3f[] Pattern =
    {
        new(0.0f, 0.0f, 0.0f),
        new(-61440.0f, -61440.0f, 0.0f),
        new(61440.0f, -61440.0f, 0.0f),
        new(61440.0f, 61440.0f, 0.0f),
        new(-61440.0f, 61440.0f, 0.0f),
    };

    /// <summary>
    /// Offset multipliers, one per round; with three entries, _scale stays in range only while
    /// Difficulty is at most 2. For example, difficulty 1 gives two rounds, at ±61440 and then at
    /// ±122880 around the center.
    /// </summary>
    private static readonly float[] Scales = { 1.0f, 2.0f, 3.0f };

    /// <summary>
    /// Writes the eight values in the exact order LoadState reads them back; changing one side
    /// alone misaligns every later value.
    /// </summary>
    public override void SaveState(Igi2AiSquadWords words, Igi2AiSquad squad)
    {
        ArgumentNullException.ThrowIfNull(words);
        words.Add(_destination[0]);
        words.Add(_destination[1]);
        words.Add(_patternIndex[0]);
        words.Add(_patternIndex[1]);
        words.Add(_step);
        words.Add(_rounds);
        words.Add(_scale);
        words.Add(_center);
    }

    public override void LoadState(Igi2AiSquadWords words, Igi2AiSquad squad)
    {
        ArgumentNullException.ThrowIfNull(words);
        _destination[0] = words.Int();
        _destination[1] = words.Int();
        _patternIndex[0] = words.Int();
        _patternIndex[1] = words.Int();
        _step = words.Int();
        _rounds = words.Int();
        _scale = words.Int();
        _center = words.Double3();
    }

    public override bool Init(Igi2AiSquad squad, Igi2AiSquadChange change)
    {
        ArgumentNullException.ThrowIfNull(squad);
        ArgumentNullException.ThrowIfNull(change);

        squad.MakeTwoTeams();
        squad.ClearTargetLists();
        squad.ClearMembersPaths();
        squad.ClearMembersActionStacks();

        var firstLeader = squad.Teams[0].Leader;
        var secondLeader = squad.Teams[1].Leader;
        _center = change.Position;
        _destination[0] = firstLeader.CurrentNode;
        _destination[1] = secondLeader?.CurrentNode ?? -1;
        _rounds = squad.World.Difficulty + 1;

        _step = 0;
        _scale = 0;
        _patternIndex[0] = 0;
        // Team 1 starts at the last pattern point, so the two teams sweep the corners in opposite
        // directions.
        _patternIndex[1] = 4;

        squad.Teams[0].FiringMode = 0;
        squad.Teams[1].FiringMode = 0;
        squad.SetFormation(0, 3);
        squad.SetFormation(1, 3);
        return true;
    }

    public override bool Run(Igi2AiSquad squad)
    {
        ArgumentNullException.ThrowIfNull(squad);

        var leaders = new[] { squad.Teams[0].Leader, squad.Teams[1].Leader };

        if (squad.FormationTimer == 0)
        {
            squad.SetFormation(0, 3);
            squad.SetFormation(1, 3);
        }

        // Reissue move orders if destination changed
        for (var i = 0; i < 2; i++)
        {
            var leader = leaders[i];
            // A leader heading anywhere other than its stored node gets both orders sent again,
            // and this tick ends there.
            if (leader != null && _destination[i] != leader.DestinationNode)
            {
                ResendMoves(squad, leaders);
                return true;
            }
        }

        // A missing team 1 leader never blocks progress; team 0's position alone then decides.
        bool reached = leaders[0].CurrentNode == _destination[0];
        var secondLeader = leaders[1];
        if (secondLeader != null)
        {
            reached = reached && secondLeader.CurrentNode == _destination[1];
        }

        if (!reached)
        {
            return true;
        }

        if (_step < 5)
        {
            for (var i = 0; i < 2; i++)
            {
                var leader = leaders[i];
                if (leader == null)
                {
                    continue;
                }

                // Target = pattern offset × scale + center for X and Y, in X87Single arithmetic;
                // every Pattern Z is zero, so Z ends as the center's Z.
                var pat = Pattern[_patternIndex[i]];
                var scale = Scales[_scale];
                var targetPos = new Vector3d(
                    (((X87Single)pat.X * (X87Single)scale) + (X87Single)_center.X).Value,
                    (((X87Single)pat.Y * (X87Single)scale) + (X87Single)_center.Y).Value,
                    ((X87Single)pat.Z * (X87Single)scale).F + _center.Z);

                var graph = leader.Graph;
                // When there is no graph or no nearest node, the old destination stays and no
                // order goes out, but the pattern index still advances.
                Igi2AiGraphNode? node = graph?.Nearest(targetPos, false);
                if (node != null)
                {
                    _destination[i] = node.Id;
                    leader.ReceiveSquadOrder(new Igi2AiSquadOrder
                    {
                        Kind = Igi2AiSquadOrderKind.MoveToNode,
                        Node = node.Id,
                        IsRun = RunsOn(squad),
                    });
                }

                // Over five steps, team 0 uses indices 0, 1, 2, 3, 4 and team 1 uses 4, 3, 2, 1,
                // 0, then wraps back to 4.
                if (i != 0)
                {
                    _patternIndex[1]--;
                    if (_patternIndex[1] < 0)
                    {
                        _patternIndex[1] += Pattern.Length;
                    }
                }
                else
                {
                    _patternIndex[0]++;
                }
            }

            _step++;
            return true;
        }

        // Each extra round plays voice sample 3 through the first member and restarts the pattern
        // one scale level wider.
        if (_rounds > 1)
        {
            var first = squad.FirstMember;
            if (first != null)
            {
                squad.SelectAndPlaySound(3, first);
            }

            _rounds--;
            _step = 0;
            _patternIndex[0] = 0;
            _scale++;
            _patternIndex[1] = 4;
            return true;
        }

        squad.PopToIdle();
        return true;
    }

    /// <summary>
    /// Re-sends the stored destinations unchanged, so a leader that was pulled elsewhere goes back
    /// to the current search point.
    /// </summary>
    private void ResendMoves(Igi2AiSquad squad, Igi2HumanAi[] leaders)
    {
        for (var i = 0; i < 2; i++)
        {
            if (leaders[i] != null)
            {
                leaders[i].ReceiveSquadOrder(new Igi2AiSquadOrder
                {
                    Kind = Igi2AiSquadOrderKind.MoveToNode,
                    Node = _destination[i],
                    IsRun = RunsOn(squad),
                });
            }
        }
    }
}
