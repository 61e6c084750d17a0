namespace FentaTec.Game.Igi2.Ai.Runtime;

/// <summary>
/// A team within an AI squad: up to 8 <see cref="Igi2HumanAi"/> members plus a firing mode.
/// </summary>
/// <remarks>
/// <see cref="Leader"/> is the first member.
/// </remarks>
public sealed class Igi2AiSquadTeam
{
    public const int Capacity = 8;

    public List<Igi2HumanAi> Members { get; } = new();
    public int FiringMode { get; set; } = 1;
    public Igi2HumanAi? Leader => Members.Count > 0 ? Members[0] : null;

    /// <summary>Swap the member at <paramref name="index"/> with the front one (make it the leader).</summary>
    public void MakeLeader(int index)
    {
        (Members[0], Members[index]) = (Members[index], Members[0]);
    }
}
