namespace GarnoVik.Game.Igi1.Ai;

/// <summary>
/// Shared claims for mission variables that must have a single scripted owner.
/// </summary>
public sealed class AiActivationClaims
{
    public bool Contains(int taskId) => _claimed.Contains(taskId);

    /// <summary>
    /// Claiming an already claimed id is a no-op, and releasing an unclaimed one is harmless, so
    /// claims do not nest or count.
    /// </summary>
    public void Claim(int taskId) => _claimed.Add(taskId);

    public void Release(int taskId) => _claimed.Remove(taskId);

    private readonly HashSet<int> _claimed = new();
}
