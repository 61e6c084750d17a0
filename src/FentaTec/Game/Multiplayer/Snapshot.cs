namespace FentaTec.Game.Multiplayer;

/// <summary>
/// The host's world as a remote peer may see it, frozen at one tick. Every peer is sent the same one.
/// </summary>
/// <param name="Tick">The host's tick when this was taken.</param>
/// <param name="Humans">Every Human, in ascending id order; <see cref="TryGet"/> binary-searches it rather than scanning.</param>
/// <param name="Doors">The state of each door, if any was sent.</param>
/// <param name="Impacts">Rounds that struck something recently (see <see cref="ReplicatedImpact"/>).</param>
/// <param name="Senses">Every Human's sensed position.</param>
/// <param name="Lifts">Every lift.</param>
/// <param name="Cameras">Every camera.</param>
/// <param name="Wrecks">Whether each Human's body is inert.</param>
/// <param name="Projectiles">Every projectile in flight (see <see cref="ReplicatedProjectile"/>).</param>
/// <param name="Tasks">Each Human's task.</param>
/// <param name="ImpactSequence">The host's count of rounds shipped in <see cref="Impacts"/> so far.</param>
/// <param name="SenseSequence">The sequence the window of senses starts from.</param>
public sealed record Snapshot(
    long Tick,
    ReplicatedHuman[] Humans,
    byte[] Doors = null,
    ReplicatedImpact[] Impacts = null,
    ReplicatedSense[] Senses = null,
    ReplicatedLift[] Lifts = null,
    ReplicatedCamera[] Cameras = null,
    byte[] Wrecks = null,
    ReplicatedProjectile[] Projectiles = null,
    byte[] Tasks = null,
    uint ImpactSequence = 0u,
    uint SenseSequence = 0u)
{
    /// <summary>Binary-searches for one Human by id, or returns false.</summary>
    public bool TryGet(int id, out ReplicatedHuman human)
    {
        // Humans must be sorted by ascending id or matches can be missed. With duplicate ids,
        // whichever copy the search lands on first is returned. For an empty array, high starts at
        // -1, so the loop never runs and the result is false.
        var low = 0;
        var high = Humans.Length - 1;

        while (low <= high)
        {
            // The unsigned shift keeps the midpoint right even if low + high passes int.MaxValue,
            // because the wrapped sum read as unsigned still halves to the true middle.
            var mid = (low + high) >>> 1;
            var candidate = Humans[mid].Id;

            if (candidate == id)
            {
                human = Humans[mid];
                return true;
            }

            if (candidate < id)
            {
                low = mid + 1;
            }
            else
            {
                high = mid - 1;
            }
        }

        // On a miss the out value is default, so callers must check the return value before using
        // it.
        human = default;
        return false;
    }
}
