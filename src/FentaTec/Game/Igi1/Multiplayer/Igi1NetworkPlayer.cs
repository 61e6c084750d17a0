using FentaTec.Core.Numerics;
using FentaTec.Game.Igi1.Player;
using FentaTec.Game.Igi1.World;
using FentaTec.Game.Multiplayer;
using FentaTec.Game.Player;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi1.Multiplayer;


/// <summary>
/// A remote IGI 1 human player: the avatar rig the engine's own controller produces, driven by
/// the commands its owner uploaded instead of by a local keyboard and mouse.
/// </summary>
/// <remarks>
/// Running it is the rig's own per-frame tick and nothing else — the same tick the local player
/// runs, fed the command's frame, the command's view angles, and a convergence ray
/// derived from where the owner's crosshair actually raycast to.
/// </remarks>
public sealed class Igi1NetworkPlayer : IHarmedPlayer
{
    private readonly float[] _channels = new float[Igi1Command.ChannelCount];
    private bool _down;
    private RemotePlayerSenses? _remote;

    /// <summary>A remote player driving <paramref name="player"/>, its vitality kept in
    /// <paramref name="health"/>; its commands are buffered one channel set a command.</summary>
    public Igi1NetworkPlayer(PlayerCamera player, HumanHealth health)
    {
        ArgumentNullException.ThrowIfNull(player);
        ArgumentNullException.ThrowIfNull(health);
        Player = player;
        Health = health;
        Commands = new UserCommandBuffer(Igi1Command.ChannelCount);
    }

    /// <summary>The avatar the owner drives — motion, weapons, aiming, vitality.</summary>
    public PlayerCamera Player { get; }

    /// <summary>The owner's name, for tabulation.</summary>
    public string Name { get; set; } = "";

    /// <summary>The skin the owner's avatar is dressed in.</summary>
    public string Skin { get; set; } = "";

    /// <summary>Flat entity id, set by the host when spawning.</summary>
    public int Entity { get; set; }

    /// <summary>Vitality — the shared quantity every per-title body tracks for itself.</summary>
    public HumanHealth Health { get; }

    /// <summary>The owner's buffered commands — the sole way an avatar changes.</summary>
    public UserCommandBuffer Commands { get; }

    /// <summary>
    /// Whether the avatar lies down — set from outside when harm brings it down, or true
    /// once its health is spent.
    /// </summary>
    public bool IsDead
    {
        // Either flag makes the avatar dead; setting false does not revive one whose health is
        // spent.
        get => _down || Health.IsDead;
        set => _down = value;
    }

    PlayerCamera IHarmedPlayer.Rig => Player;

    IPlayerSenses IHarmedPlayer.Senses => RemoteSenses;

    /// <summary>What the owner's crosshair is over, judged when the owner looked around.</summary>
    internal RemotePlayerSenses RemoteSenses => _remote ??= new(() => Entity,
        () => Commands.LastTakenTick);

    /// <summary>Runs the avatar without observing ladder rungs.</summary>
    public void Run(long tick, IGroundHeightField? ground)
    {
        Run(tick, ground, _ => { });
    }

    /// <summary>
    /// Runs the avatar against the host's clock: every command due, in order. A dead avatar
    /// still spends its commands, but only its projectiles move.
    /// </summary>
    public void Run(long tick, IGroundHeightField? ground, Action<PlayerCamera> rung)
    {
        // Taken before the loop so FiredThisTick compares the shot count across every command of
        // this run.
        var shots = Player.Weapons?.ShotSequence ?? 0;
        // Stops early when the buffer runs dry, even if more commands were counted as due.
        for (var due = Commands.Due(); due > 0 && Commands.TryTake(_channels); due--)
            if (IsDead)
            {
                // A dead avatar still uses up its commands so the buffer keeps pace with the
                // host's clock.
                Player.TickProjectilesAlone();
                CommandRan?.Invoke(this);
            }
            else
            {
                BeforeCommand?.Invoke(this, Commands.LastTakenTick,
                    Commands.LastViewTick, Commands.LastViewFraction);
                // AfterCommand runs even when the command throws, so whatever BeforeCommand set up
                // is always undone.
                try { RunCommand(ground, rung); }
                finally { AfterCommand?.Invoke(); }
                CommandRan?.Invoke(this);
            }
        FiredThisTick = (Player.Weapons?.ShotSequence ?? 0) != shots;
    }

    /// <summary>
    /// The host's hook before each command, with the command's tick and the view tick and
    /// fraction it was captured at.
    /// </summary>
    public Action<Igi1NetworkPlayer, long, long, float>? BeforeCommand { get; set; }

    /// <summary>The host's hook after each command that <see cref="BeforeCommand"/> preceded.</summary>
    public Action? AfterCommand { get; set; }

    /// <summary>The host's hook after each command the avatar spent.</summary>
    public Action<Igi1NetworkPlayer>? CommandRan { get; set; }

    /// <summary>
    /// Whether the last run fired the rifle for real — a round loosed, not a trigger held on a
    /// dry weapon.
    /// </summary>
    public bool FiredThisTick { get; private set; }

    /// <summary>
    /// Keeps the weapon the client chose at capture time. Nothing when it is already chosen,
    /// not carried, or binoculars are involved; a weapon already in hand is kept there
    /// rather than requested again.
    /// </summary>
    private void KeepChosenWeapon(int? chosen)
    {
        // A command without a chosen weapon, or an avatar without weapons, leaves the selection
        // alone.
        if (chosen is not { } weapon || Player.Weapons is not { } weapons) return;
        if (weapons.ChosenWeaponId == weapon || !weapons.HasWeapon(weapon)
            || weapons.IsBinoculars(weapon) || weapons.IsBinoculars(weapons.ChosenWeaponId)) return;
        // Keeping the weapon already in hand avoids requesting it again while it is held.
        if (weapons.InHand?.Weapon.WeaponId == weapon) weapons.KeepInHand();
        else weapons.RequestWeapon(weapon);
    }

    private void RunCommand(IGroundHeightField? ground, Action<PlayerCamera> rung)
    {
        var frame = Igi1Command.Unpack(_channels, out var yaw, out var pitch);
        Player.Body.Yaw = yaw;
        // Pitch is clamped to about ±89 degrees, just short of straight up or down.
        Player.Body.Pitch = Math.Clamp(pitch, -1.553343f, 1.553343f);
        // The eye's ray to where the owner's crosshair converged, when the command carries one.
        Player.AimConvergenceRay = Igi1Command.UnpackAim(_channels) is var (point, direction)
            ? (Player.Body.Eye + point, direction) : null;

        // The frame ticks before the weapon choice, so the command's own movement and firing use
        // the weapon held before it.
        Player.TickFrame(frame, ground);
        KeepChosenWeapon(Igi1Command.UnpackChosen(_channels));

        // A ladder climb needs the ground's heights; without a height field the climb waits.
        _ladderBody ??= Player.BodyAnimations is { } set ? new(set) : null;
        // Leaving an interaction resets its motion so the next one starts from the beginning.
        if (Player.IsInWorldInteraction)
            Interaction.Tick(Player, _ladderBody, null, null);
        else
            Interaction.Reset();
        // Ladder controls come from frame slots 4, 5 and 9, each treated as pressed above 0.5.
        if (!Player.IsOnLadder) Climb.Reset();
        else if (ground is not null) Climb.Tick(Player, _ladderBody,
            frame[4] > 0.5f, frame[5] > 0.5f,
            frame[9] > 0.5f, ground, rung);
    }

    /// <summary>The interaction a world interaction plays, driven by the commands.</summary>
    public InteractionMotion Interaction { get; } = new();

    /// <inheritdoc/>
    public float? ClipTime => Player.ModeClipTimeShown
        ?? (Player.BodyClip is not null ? _ladderBody?.ClipTime : null);

    /// <summary>
    /// Made once on first need from the body animation set and reused by interactions and climbs
    /// after that; null while there is no set.
    /// </summary>
    private SimulatedLadderBody? _ladderBody;

    /// <summary>The climb a ladder volume plays, driven by the commands.</summary>
    public LadderClimb Climb { get; } = new();
}
