using FentaTec.Core.Numerics;
using FentaTec.Formats.Ai;
using FentaTec.Game.Ai;
using FentaTec.Game.Player;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi1.Ai;

public sealed partial class Igi1HumanAi
{
    public const double MinimumSightVisibility = 0.79000002;

    /// <summary>How far the character origin sits above the feet when standing.</summary>
    public const double HumanOriginStandingInUnits = 3973.12;

    /// <summary>How far the character origin sits above the feet when crouched.</summary>
    public const double HumanOriginCrouchedInUnits = 1884.16;

    /// <summary>
    /// How far the character origin sits above the feet in its standing / crouched state.
    /// </summary>
    public static double HumanOriginAboveFeet(bool crouching) =>
        crouching ? HumanOriginCrouchedInUnits : HumanOriginStandingInUnits;

    /// <summary>The standing detection mark's lift over the standing origin.</summary>
    public static readonly double DetectionRaiseStandingInUnits = 0.055 * WorldUnits.MetreSize;

    /// <summary>The crouched detection mark's lift over the crouched origin.</summary>
    public static readonly double DetectionRaiseCrouchedInUnits = 0.1 * WorldUnits.MetreSize;

    /// <summary>How far the detection mark sits above the feet.</summary>
    public static double DetectionMarkAboveFeet(bool crouching) =>
        crouching
            ? HumanOriginCrouchedInUnits + DetectionRaiseCrouchedInUnits
            : HumanOriginStandingInUnits + DetectionRaiseStandingInUnits;

    /// <summary>Whether a world blocker at the given distance leaves the target in sight.</summary>
    public static bool WorldBlockerAllowsSight(double targetDistance, double blockerDistance) =>
        targetDistance <= 0 || blockerDistance >= targetDistance;

    /// <summary>The range at which a human's noise reaches the man.</summary>
    public const double HumanNoiseRadiusInUnits = 20480;

    /// <summary>The range at which a ground impact reaches the man.</summary>
    public const double GroundImpactRadiusInUnits = 20480;

    /// <summary>How close a missed round must pass the man's eye to alert him.</summary>
    public const double GunshotMissRadiusInUnits = 8192;

    /// <summary>The range of a grenade landing.</summary>
    public const double GrenadeLandRadiusInUnits = 20480;

    /// <summary>The range of a flashbang.</summary>
    public const double FlashbangEventRadiusInUnits = 40960;

    /// <summary>The range of a grenade explosion.</summary>
    public const double GrenadeExplosionEventRadiusInUnits = 40960;

    /// <summary>The range of a large explosion.</summary>
    public const double LargeExplosionEventRadiusInUnits = 102400;

    /// <summary>The range at which an alert reaches the man.</summary>
    public const double AlertPingRadiusInUnits = 28672;

    /// <summary>The ticks between alert pings while the target stays registered.</summary>
    public const int AlertPingPeriodTicks = 20;

    /// <summary>The eye's height above the body position.</summary>
    public const double HumanSeparationEyeHeight = 7372.8;

    /// <summary>The tolerance of the node box tests.</summary>
    private const double NodeDevianceMetres = 0.3;

    /// <summary>Height of the free-position sight probe above a node; also the units per metre in diagnostics.</summary>
    public const double FreePositionRayHeightInUnits = 4096;

    /// <summary>The source id of the player.</summary>
    private const int PlayerSource = -1;

    private AiNodeOccupancy? _occupancy;

    /// <summary>
    /// The position the man claimed for his fight.
    /// </summary>
    private Vector3d? _combatFreePosition;

    /// <summary>
    /// A line-of-sight probe between two points; a guard with none wired always sees.
    /// </summary>
    public delegate bool LineOfSight(Vector3d from, Vector3d to, int? seen);

    /// <summary>
    /// The floor query: the height of the surface under the horizontal position. False when
    /// no surface sits under the position.
    /// </summary>
    public delegate bool GroundQuery(double x, double y, double z, out double groundZ);

    /// <summary>The door near a point, or null when there is none.</summary>
    public delegate DoorState? DoorQuery(Vector3d near);

    /// <summary>A task's current location, or false for an identity that resolves to nothing.</summary>
    public delegate bool TaskLocator(int taskId, out Vector3d position);

    /// <summary>Performs a task.</summary>
    public delegate void TaskActivator(int taskId);

    /// <summary>The man's weapon state this tick.</summary>
    public delegate AiCombatWeaponState WeaponQuery();

    /// <summary>
    /// The activation in progress: walk to a task's node, then do the task.
    /// </summary>
    private readonly record struct ActivateTask(int TaskId, bool Run, int Node);
}
