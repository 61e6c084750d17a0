using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Game.Ai;
using FentaTec.Game.Igi1.Player;
using FentaTec.Game.Player;
using FentaTec.Game.Weapons;
using FentaTec.Game.World;
using System;
using System.Collections.Generic;

namespace FentaTec.Game.Igi1.Ai;

/// <summary>The presentation side of one mission's soldiers — their render handle,
/// their bodies' arithmetic, and the drawing. What this interface exists for is
/// where the mission's <see cref="SoldierSimulation"/> may be drawn from
/// (<c>igi1-split-members.yml</c>, <c>present.per-mission-presenter</c>): a level's
/// presenter holds that level's handle, so a level-1 mission is handed the 77-model
/// base default's presenter (<see cref="Igi1SoldierSet.DefaultPresenter"/>) while
/// level 2's is the base specialization (<see cref="Igi1SoldierSet.Base"/>).
/// </summary>
public interface ISoldierPresenter : ISoldierBodies, IDisposable, IShootableBodies
{
    /// <summary>The mission's soldiers.</summary>
    SoldierSimulation Simulation { get; }

    /// <summary>Where the native head spray lands when a living body is shot.</summary>
    Action<object, Vector3d, Vector3f>? BloodSpray { get; set; }

    /// <summary>Whether a body currently stands where the player does.</summary>
    bool IsPlayerBodyActive { get; }

    /// <summary>How many soldiers the mission declared (0x5cec50).</summary>
    int Count { get; }

    /// <summary>Equips the practice targets with the rifles their tasks granted, and
    /// rebuilds the rendering against the equipment. They stand last in every
    /// native table (0x5cec50), so they are handed here rather than counted in.
    /// <paramref name="guns"/> draws them only once every guard's has, so a turret
    /// keeps its overhead order.</summary>
    void ArmVehicleGuns(LoadedMission mission, IEnumerable<string> weaponModels,
        Func<IEnumerable<VehicleGunVisual>> guns);

    /// <summary>0x5cec50's result-stage check made with 0x0d03f15e forced true.
    /// Live guards use the player as their enemy; once a delayed check has killed
    /// the player, every living guard has already been stood down this tick, so
    /// the native detector has nothing to give them. The character-update proc at
    /// 0x56e090 mirrors the ledge probe's exact player segment through that body.</summary>
    void KillPlayerBody(int deathAnimation, Vector3d feet, float gamma, int bone = -1,
        Vector3d travel = default, WeaponCategory category = default,
        Vector3d velocity = default);

    /// <summary>A player ragdoll uses 0x39fb in the original's camera view and 0x39fd
    /// in every movement-sound view. Once it has come to rest, the same player actor
    /// relapses to ordinary locomotion and gets a fresh standing gait timer; even
    /// while it still lies settled, the relapse restarts its recorded-animation
    /// clock (0x5c89e0 framing).</summary>
    void TickPlayerBody();

    /// <summary>Lets the player's model stand where the player does.
    /// 0x0251b0 raises its player-occupied flag for the whole locomotion
    /// tick (page 4: 0x5c9730 runs after it), and views 4 and 5 keep
    /// 0x5c9950's clock for the rest of the mission. Each carried soldier
    /// keeps his own clock on his body, whose 0x0d03d37f branch chooses one
    /// of his four foot channels by his ground-speed band; the single 0x0041
    /// idle is the fourth of them, and replays afterwards (0x5c80e3 / 0x5c8074 /
    /// 0x5c7fb3).</summary>
    void FollowPlayerBody(Vector3d feetUnits, float facing, int animation, bool loops,
        in PlayerBodyPose pose);

    /// <summary>Plays one retail player-side ladder clip on the same body that carries
    /// the player's transform and equipment. Ladder pages begin with 0x0e029d,
    /// 0x53bf40, 0x53c000 or 0x53c190 respectively.</summary>
    void StartPlayerLadderAnimation(int animation, bool loops,
        bool backwards = false, bool paused = false);

    /// <summary>Plays one player-side interaction clip through the retail ladder
    /// body-carrier. Body carriers are not blended like locomotion, so the event
    /// picker does not broadcast the player's 0x1058 fly-kick clip to the whole
    /// squad. The target-ignore page's 0.085 speed band at 0x5c7e6d drives its 4 fps
    /// schedule at 0x5c82c9 through TrackSeconds.</summary>
    void StartPlayerInteractionAnimation(int animation, bool loops);

    /// <summary>Advances the ladder carrier under the same facing used for
    /// presentation. The original's recorded-frame deltas are accumulated relative
    /// to that same yaw and then applied horizontally (0x500a80 / 0x50cb60 to 0x500c90).
    /// <paramref name="rungEventTime"/> is the page-0 mid-transition poll at
    /// 0x5bb0fc; <paramref name="ended"/> is its terminal transition at 0x5bb26b.</summary>
    void AdvancePlayerLadderAnimation(float facing, out Vector3d rootDelta,
        out float? rungEventTime, out bool ended);

    /// <summary>Settles the player's carrier on a rung while one of the native
    /// climbing pages owns its whole track set. That page's two controllers run at
    /// zero weight (0x5bb000 -> 0x4a9300) while its recorded six-frame context owns
    /// the actor (0x5bb0fc -> 0x5c8300), so neither locomotion nor the 0x0041
    /// idle embrace may advance or replace that track set.</summary>
    void PlacePlayerBodyClimbing(Vector3d taskPosition, float facing);

    /// <summary>Traces one round from <paramref name="origin"/> to
    /// <paramref name="rayEnd"/> against the soldiers' bodies.</summary>
    bool TryShoot(Vector3d origin, Vector3d rayEnd, float damageFactor, WeaponCategory category,
        out HumanHit hit);

    /// <summary>The shooter the soldiers' own rounds are fired through.</summary>
    HumanShot Shooter();

    /// <summary>Advances the soldiers one tick against the enemy's position.</summary>
    void Tick(Vector3d enemy = default, bool enemyAlive = true, Vector3d? enemyFeet = default,
        bool enemyCrouching = false);

    /// <summary>Closes the tick opened by <see cref="Tick"/>.</summary>
    void EndTick();

    /// <summary>A succeeding target check revives slot 0, whose per-mission state
    /// persists (0x5c9580), and restores its visibility (0x579a80).</summary>
    void RevivePlayerBody() { }

    /// <summary>The empty list ends the followers' hiding (0x56e650). The place
    /// this order came from is thirteen bytes short and unnamed, and it still
    /// ended the body's hiding — so the order is NOT gated on the place
    /// resolving, only its sender. The carried soldiers' bodies trail the
    /// player's (0x56db40).</summary>
    void FollowPartnerBodies(IReadOnlyList<PartnerBody> partners) { }

    /// <summary>Points the original body root's visibility actuator at the confirmed
    /// occupied-body sites; production remains slot-zero-only. The behaviour primitive
    /// is <c>0x0b151c80 / 0x0b151ce0</c>, and
    /// <c>0x5804f0</c> sets those private page facts when the hide verb completes. For
    /// an active goal started at rank 0 and with no hidden ancestor, <c>0x580c40</c>'s
    /// zero record fans out to every body child at <c>0x580d30</c> before the block
    /// evaluator's message/block loop at <c>0x0b1514b0</c>. The behaviour-private
    /// message-26 slot aliases, so ordinary far alerts remain separate transport.
    /// Visible children are accepted only through that message-11/block path.</summary>
    void HidePartnerBodies(bool hidden) { }

    /// <summary>The retail corpse's own 24-bone actor space for the player-death camera.
    /// This is not the generic pooling marker: the SUB_0 selector is
    /// <c>0x5809c0</c>, its corpse treatment is <c>0x580a30</c>, and the camera's
    /// tick-50 branch calls <c>0x0c08f260 -> 0x0ba3a200 -> 0x5bcb80</c> before
    /// averaging the selected four child origins (<c>0x0c08f398</c>).</summary>
    bool TryCorpseCentre(SoldierView view, out Vector3d centre)
    {
        // The default declines: a presenter without a corpse space reports no centre, and callers
        // must treat the zeroed centre as unusable.
        centre = default;
        return false;
    }

    /// <summary>
    /// The body queries below are explicit ISoldierBodies implementations that forward straight to
    /// the simulation, so a presenter only supplies the simulation and inherits the rest.
    /// </summary>
    IEnumerable<HumanOccupant> ISoldierBodies.LiveOccupants() => Simulation.LiveOccupants();

    /// <summary>
    /// The caller owns the list; the simulation appends into it, so reusing one list across ticks
    /// avoids a fresh allocation each call.
    /// </summary>
    void ISoldierBodies.Snapshot(List<SoldierSnapshot> into) => Simulation.Snapshot(into);

    /// <summary>
    /// Hiding goes through the simulation rather than the render handle, so the hidden state
    /// survives whichever presenter draws the mission.
    /// </summary>
    void ISoldierBodies.HidePlayerBody() => Simulation.HidePlayerBody();

    /// <summary>
    /// Map contacts come from the simulation's live state, so they reflect the last completed tick.
    /// </summary>
    IReadOnlyList<Vector3d> ISoldierBodies.MapContacts() => Simulation.MapContacts();

    /// <summary>
    /// Logging reads simulation state only and changes nothing.
    /// </summary>
    void ISoldierBodies.LogAiSummary() => Simulation.LogAiSummary();

    /// <summary>
    /// Every argument passes through unchanged; the camera, screen size and detection range are the
    /// simulation's to interpret.
    /// </summary>
    IReadOnlyList<EnemyOverlayBox> ISoldierBodies.BinocularTargets(Camera3D camera, float horizontalTangent,
        int screenWidth, int screenHeight, int tick, float maxDetectionMetres,
        int simulationTick) => Simulation.BinocularTargets(camera, horizontalTangent,
        screenWidth, screenHeight, tick, maxDetectionMetres, simulationTick);

    /// <summary>
    /// Reach and eye positions are in the original's units, not metres, as the parameter names say;
    /// info is only meaningful when this returns true.
    /// </summary>
    bool ISoldierBodies.TryDetectionInfo(Vector3d originUnits, Vector3d direction,
        double reachUnits, Vector3d enemyEyeUnits, out string info)
        => Simulation.TryDetectionInfo(originUnits, direction, reachUnits, enemyEyeUnits, out info);
}
