using FentaTec.Game.Ai;
using FentaTec.Game.Level;
using FentaTec.Game.Weapons;

namespace FentaTec.Game.World;

/// <summary>
/// The level's joiners: lists of the objects that systems walk by kind rather than
/// through direct links. Each system keeps its own small list here, and all of them
/// are emptied together when the level is cleared.
/// </summary>
public sealed class LevelJoiners
{
    private readonly List<IExplosionHitTarget> _explosionTargets = new();
    private readonly List<IHumanAiEventTarget> _humans = new();
    private readonly List<IAiDetectable> _seen = new();

    /// <summary>Every target an explosion can damage.</summary>
    public IReadOnlyList<IExplosionHitTarget> ExplosionTargets => _explosionTargets;

    /// <summary>
    /// This holds the humans that receive AI events.
    /// </summary>
    public IReadOnlyList<IHumanAiEventTarget> Humans => _humans;

    /// <summary>Everything joined to be detectable by the AI.</summary>
    public IReadOnlyList<IAiDetectable> Seen => _seen;

    /// <summary>
    /// Scale applied to explosion damage against the joined targets. Back to 1 when
    /// the joiners are cleared.
    /// </summary>
    public float ExplosionDamageScale { get; set; } = 1.0f;

    /// <summary>
    /// A null entry throws here, so the lists never hold null. Joining the same object twice adds
    /// it twice.
    /// </summary>
    public void JoinSeen(IAiDetectable human) => _seen.Add(human ?? throw new ArgumentNullException(nameof(human)));

    public void JoinExplosions(IExplosionHitTarget target) =>
        _explosionTargets.Add(target ?? throw new ArgumentNullException(nameof(target)));

    public void JoinHumans(IHumanAiEventTarget human) =>
        _humans.Add(human ?? throw new ArgumentNullException(nameof(human)));

    public void Clear()
    {
        // The scale is reset along with the lists, so one level's damage tweak does not carry into
        // the next.
        ExplosionDamageScale = 1.0f;
        _explosionTargets.Clear();
        _humans.Clear();
        _seen.Clear();
    }
}
