namespace FentaTec.Game.Ai;

/// <summary>
/// AI event broadcasts to the level's human AIs.
/// </summary>
public static class HumanAiEvents
{
    /// <summary>
    /// Broadcasts <paramref name="aiEvent"/> to every human AI but one
    /// that is both the event's source and its subject.
    /// </summary>
    public static void Send(IEnumerable<IHumanAiEventTarget> humans,
        in HumanAiEvent aiEvent)
    {
        ArgumentNullException.ThrowIfNull(humans);
        // A human is skipped only when it is both source and subject. One that is only the source
        // still hears its own event.
        foreach (var human in humans)
            if (!ReferenceEquals(human, aiEvent.Source) || !ReferenceEquals(human, aiEvent.Subject))
                human.SendEvent(aiEvent);
    }
}
