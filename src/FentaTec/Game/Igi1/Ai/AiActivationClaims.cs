using System.Collections.Generic;

namespace FentaTec.Game.Igi1.Ai;

/// <summary>
/// One idle activation per moving enemy: a patroller already busy answering an
/// idle activation is not handed a second. Reference's `nTask1_bool_1` flag,
/// shared across the whole unit tree; released when the walker takes over.
/// </summary>
public sealed class AiActivationClaims
{
    /// <summary>
    /// Keyed by task id, so claiming an id twice is harmless and releasing an unclaimed id is a
    /// no-op.
    /// </summary>
    private readonly HashSet<int> _claimed = new();

    public bool Contains(int taskId) => _claimed.Contains(taskId);

    public void Claim(int taskId) => _claimed.Add(taskId);

    public void Release(int taskId) => _claimed.Remove(taskId);
}
