using FentaTec.Core.Numerics;
using FentaTec.Game.Igi1.Player;

namespace FentaTec.Game.Igi1.Ai;

/// <summary>
/// One actor an <see cref="ISoldierAgentView"/> can report: the live runtime actor, where it currently stands
/// and its gun-muzzle offsets. The agent's <see cref="Position"/> can differ from the runtime's own origin once
/// an entity has moved.
/// </summary>
[System.Diagnostics.CodeAnalysis.SuppressMessage("Maintainability", "MA0048:File name must match type name",
    Justification = "single type with requested file name")]
public sealed class SoldierAgent
{
    /// <summary>Creates an agent for a live actor standing at <paramref name="position"/>.</summary>
    public SoldierAgent(SoldierView view, Vector3d position)
    {
        // No null check is made here, so a null view is stored as given.
        View = view;
        // Position is fixed for the agent's life; a moved actor needs a new agent rather than an
        // update.
        Position = position;
    }

    /// <summary>The live runtime actor this agent reports on.</summary>
    public SoldierView View { get; }

    /// <summary>Where the actor stands for intent and sight decisions; it may differ from the runtime origin.</summary>
    public Vector3d Position { get; }

    /// <summary><see langword="true"/> when a sight query found the actor this render tick.</summary>
    public bool InView { get; set; }

    /// <summary><see langword="true"/> when the actor was both rendered and in sight this render tick.</summary>
    public bool DrawnLastRender { get; set; }

    /// <summary>
    /// The orientation this actor's eye and gun-muzzle offsets are given in, or <see langword="null"/>
    /// when none is known.
    /// </summary>
    public Matrix3f? EyeOrientation { get; set; }

    /// <summary>
    /// The eye position as a local offset from the actor's feet, or <see langword="null"/> when none was added.
    /// </summary>
    public Vector3d? EyeOffset { get; set; }

    /// <summary>The firing muzzle offset.</summary>
    public Vector3d GunOffset { get; set; }

    /// <summary>
    /// The alternative muzzle offset used for throws, or <see langword="null"/>.
    /// </summary>
    public Vector3d? ThrowOffset { get; set; }

    /// <summary>
    /// The agent's origin before this tick's decisions ran; the threat registration step reads it to tell a
    /// shot's direction.
    /// </summary>
    public Vector3d OriginBeforeTick { get; set; }

    /// <summary>
    /// Whether this actor is driven by a cutscene.
    /// </summary>
    public bool IsCutsceneActor { get; init; }

    /// <summary>
    /// Whether cutscene animation supplies the actor's travel step.
    /// </summary>
    public bool HasCutsceneRootMotion { get; set; }

    /// <summary>
    /// While a cutscene is rooting the actor, this allows gameplay steering to supply the facing
    /// without letting gameplay travel replace the root-motion step.
    /// </summary>
    public bool HasCutsceneGameplayMovement { get; set; }

    /// <summary>The class-selected fire-body weapon (<c>wUsedWeapon</c>), or <see langword="null"/>.</summary>
    public Game.Weapons.WeaponType? CarriedWeaponType { get; set; }

    /// <summary>Whether the fire update swung the fire body-state this tick.</summary>
    public bool FiredThisTick { get; set; }

    /// <summary>The body shot-sequence counter, incremented once per swing it reports.</summary>
    public int ShotSequence { get; set; }

    /// <summary>
    /// The weapon currently in hand, or <see langword="null"/>.
    /// </summary>
    public Game.Weapons.WeaponType? WeaponType { get; set; }

    /// <summary>Rounds left in the loaded clip.</summary>
    public int AmmoInClip { get; set; }

    /// <summary>Ticks before the body fires again.</summary>
    public int FireCooldown { get; set; }

    /// <summary>The simulation tick whose cooldown decrement has been applied.</summary>
    internal int CooldownCountedTick { get; set; } = -1;

    /// <summary>Rounds already released in the current automatic weapon pull.</summary>
    public int RoundsThisPull { get; set; }

    /// <summary>
    /// Ticks left in the current reload.
    /// </summary>
    public int ReloadTicks { get; set; }
}
