using FentaTec.Core.Numerics;
using FentaTec.Game.Weapons;

namespace FentaTec.Game.Ai;

/// <summary>
/// The runtime state of a mounted machine gun: who holds it, its aim, its recoil and its ammunition.
/// </summary>
public sealed class AiStationaryGun
{
    /// <summary>
    /// The travel of the sights back along the barrel from the gun's pivot.
    /// </summary>
    public const float SightSetBackUnits = 2048f;

    /// <summary>
    /// The height of the sights above the gun's pivot.
    /// </summary>
    public const float SightRiseUnits = 819.2f;

    /// <summary>
    /// How far the elevation drifts towards its stop each tick while no one is behind the gun (five degrees).
    /// </summary>
    public const float DroopPerTick = MathF.PI / 36f;

    /// <summary>
    /// The fraction of displayed kick that survives each tick, so the barrel settles rather than snapping home.
    /// </summary>
    public const float KickDecay = 0.9f;

    private const float DegreesToRadians = MathF.PI / 180f;

    /// <summary>
    /// This is the lift applied along the turned stand's second axis to place the mounted player's
    /// model.
    /// </summary>
    private const double MountedHeightOffset = 2867.2;

    private object? _occupant;

    /// <summary>
    /// Counts every round fired, bounded or not. It drives AmmunitionSample when the supply is
    /// unbounded.
    /// </summary>
    private int _roundSerial;

    /// <summary>
    /// Constructs a gun at its task's position and orientation.
    /// </summary>
    public AiStationaryGun(
        int taskId,
        Vector3d position,
        Matrix3f orientation,
        float maximumAlphaDegrees = 25f,
        float minimumAlphaDegrees = -25f,
        float maximumGammaDegrees = 90f,
        string weaponId = "WEAPON_ID_M2HB",
        int ammunition = -1)
    {
        TaskId = taskId;
        Position = position;
        Orientation = orientation;
        MaximumAlphaDegrees = maximumAlphaDegrees;
        MinimumAlphaDegrees = minimumAlphaDegrees;
        MaximumGammaDegrees = maximumGammaDegrees;
        WeaponId = weaponId;
        Ammunition = ammunition;
        // When ammunition is -1, RemainingAmmunition stays at -1 and ConsumeRound never decrements
        // it.
        RemainingAmmunition = ammunition;
    }

    /// <summary>
    /// Gets the identifier of the gun's task.
    /// </summary>
    public int TaskId { get; }

    /// <summary>
    /// Gets the position the gun stands at.
    /// </summary>
    public Vector3d Position { get; }

    /// <summary>
    /// Gets the orientation the gun's stand was placed with.
    /// </summary>
    public Matrix3f Orientation { get; }

    /// <summary>
    /// Gets the highest the gun's barrel may be raised, in degrees.
    /// </summary>
    public float MaximumAlphaDegrees { get; }

    /// <summary>
    /// Gets the lowest the gun's barrel may be dropped, in degrees.
    /// </summary>
    public float MinimumAlphaDegrees { get; }

    /// <summary>
    /// Gets how far either way the gun's barrel may swing, in degrees. A full turn or more leaves it unbounded.
    /// </summary>
    public float MaximumGammaDegrees { get; }

    /// <summary>
    /// Gets the weapon the gun carries.
    /// </summary>
    public string WeaponId { get; }

    /// <summary>
    /// Gets the rounds the gun starts with, or -1 where its supply is unbounded.
    /// </summary>
    public int Ammunition { get; }

    /// <summary>
    /// Gets the rounds left.
    /// </summary>
    public int RemainingAmmunition { get; private set; }

    /// <summary>
    /// Gets or sets the game ticks left before the gun answers a firing command again.
    /// </summary>
    public int FireCooldownTicks { get; set; }

    /// <summary>
    /// Gets the gun's weapon once bound, or null where none was.
    /// </summary>
    public WeaponType? Weapon { get; private set; }

    /// <summary>
    /// Gets a value indicating whether anyone currently mounts the gun.
    /// </summary>
    public bool IsOccupied => _occupant is not null;

    /// <summary>
    /// Binds the weapon the gun's task resolved to.
    /// </summary>
    public void BindWeapon(WeaponType weapon) => Weapon = weapon;

    /// <summary>
    /// Gets a value indicating whether the given owner mounts this gun.
    /// </summary>
    public bool IsOccupiedBy(object owner) => ReferenceEquals(_occupant, owner);

    /// <summary>
    /// Gets the owner mounting this gun, or null where the gun is free.
    /// </summary>
    public object? Occupant => _occupant;

    /// <summary>
    /// Gets or sets a value indicating whether the script has handed this gun over. A handed-over gun refuses
    /// mountings.
    /// </summary>
    public bool IsHandedOver { get; set; }

    /// <summary>
    /// Gets or sets the mount vertex, in the mesh's own space.
    /// </summary>
    public Vector3f MountVertex { get; set; }

    /// <summary>
    /// Gets or sets the barrel-end vertex the muzzle sits at.
    /// </summary>
    public Vector3f MuzzleVertex { get; set; }

    /// <summary>
    /// Gets the commanded elevation, in radians.
    /// </summary>
    public float AimPitch { get; private set; }

    /// <summary>
    /// Gets the commanded traverse, in radians.
    /// </summary>
    public float AimYaw { get; private set; }

    /// <summary>
    /// Gets the displayed upward climb that is not part of the command: the recoil of the last round.
    /// </summary>
    public float KickPitch { get; private set; }

    /// <summary>
    /// Gets the displayed sideways throw of the barrel.
    /// </summary>
    public float KickYaw { get; private set; }

    /// <summary>
    /// Gets the elevation the drawn gun shows this tick.
    /// </summary>
    public float DisplayPitch { get; private set; }

    /// <summary>
    /// Gets the traverse the drawn gun shows this tick.
    /// </summary>
    public float DisplayYaw { get; private set; }

    /// <summary>
    /// Gets a value indicating whether a round was fired since the last tick.
    /// </summary>
    public bool FiredThisTick { get; private set; }

    /// <summary>
    /// Gets the count of rounds fired. It does not advance while the barrel settles, so a view that listens to it
    /// sees exactly one muzzle flash per kick.
    /// </summary>
    public int ShotSequence { get; private set; }

    /// <summary>
    /// Gets the stand's orientation as it swings: the placed orientation turned about the vertical by the
    /// displayed traverse.
    /// </summary>
    public Matrix3f TurnedOrientation => Orientation * Matrix3f.RotationZ(DisplayYaw);

    /// <summary>
    /// Gets the world orientation of the barrel as it lies now.
    /// </summary>
    public Matrix3f GunOrientation =>
        TurnedOrientation * Matrix3f.FromEngineEulerAngles(DisplayPitch, 0f, MathF.PI);

    /// <summary>
    /// Gets the world position of the barrel's pivot.
    /// </summary>
    public Vector3d GunPosition => Position + ToWorld(TurnedOrientation, MountVertex);

    /// <summary>
    /// Gets the world position of the muzzle.
    /// </summary>
    public Vector3d MuzzlePosition => GunPosition + ToWorld(GunOrientation, MuzzleVertex);

    /// <summary>
    /// Gets the world position of the sights.
    /// </summary>
    public Vector3d SightPosition
    {
        get
        {
            // The matrix columns give the barrel's local axes: column 3 is "up" and column 2 is
            // along the barrel. For example, with the identity matrix the sights sit at gun + (0,
            // -2048, 819.2).
            Matrix3f orientation = GunOrientation;
            Vector3d gun = GunPosition;
            // Raised SightRiseUnits up the local vertical axis and set back SightSetBackUnits along the barrel.
            return new Vector3d(
                gun.X + orientation.M13 * SightRiseUnits - orientation.M12 * SightSetBackUnits,
                gun.Y + orientation.M23 * SightRiseUnits - orientation.M22 * SightSetBackUnits,
                gun.Z + orientation.M33 * SightRiseUnits - orientation.M32 * SightSetBackUnits);
        }
    }

    /// <summary>
    /// Gets or sets the seat vertex the mounted player's model sits at, in the mesh's own space.
    /// </summary>
    public Vector3f SeatVertex { get; set; }

    /// <summary>
    /// Gets the position the mounted player's model is drawn at: the seat vertex through the swung stand, lifted
    /// along the stand's local vertical.
    /// </summary>
    public Vector3d MountPosition
    {
        get
        {
            Vector3d seat = Position + ToWorld(TurnedOrientation, SeatVertex);
            // The transpose maps local to world here, as in ToWorld, so the lift follows the swung
            // stand rather than the world vertical.
            Matrix3f orientation = TurnedOrientation.Transposed();
            return seat + orientation.Transform(new Vector3d(0, MountedHeightOffset, 0));
        }
    }

    /// <summary>
    /// Gets the facing the mounted player's model is drawn at.
    /// </summary>
    public float MountFacing => MathF.Atan2(TurnedOrientation.M21, TurnedOrientation.M11) + MathF.PI;

    /// <summary>
    /// Tells whether a position lies inside the gun's arcs, measured from its placed orientation.
    /// </summary>
    public bool Contains(Vector3d target)
    {
        // The negation flips the local frame so the barrel's forward lies along positive Y. AimAt
        // uses the same convention, which keeps the arcs and the aim consistent.
        Vector3d local = -Orientation.Transform(target - Position);
        double horizontal = SignedAngleFromPositiveY(local.Y, local.X, negateWhenSecondNegative: false);
        double vertical = SignedAngleFromPositiveY(local.Y, local.Z, negateWhenSecondNegative: false);

        // The bounds are strict: a target exactly on an arc limit counts as outside. The test uses
        // the placed orientation, not the current swing.
        return Math.Abs(horizontal)
               < MaximumGammaDegrees * Math.PI / 180.0
               && MinimumAlphaDegrees * Math.PI / 180.0 < vertical
               && MaximumAlphaDegrees * Math.PI / 180.0 > vertical;
    }

    /// <summary>
    /// Mounts an owner on the gun, unless it is handed over or someone else already holds it.
    /// </summary>
    public bool TryMount(object owner)
    {
        ArgumentNullException.ThrowIfNull(owner);

        // Remounting by the same owner succeeds, so repeated mount calls are idempotent.
        if (IsHandedOver || (_occupant is not null && !ReferenceEquals(_occupant, owner)))
        {
            return false;
        }

        _occupant = owner;
        return true;
    }

    /// <summary>
    /// Frees the gun when the owner who mounted it leaves.
    /// </summary>
    public void Dismount(object owner)
    {
        if (ReferenceEquals(_occupant, owner))
        {
            _occupant = null;
        }
    }

    /// <summary>
    /// Gets the rounds left, or, where the supply is unbounded, a count that shrinks with each round fired.
    /// </summary>
    public int AmmunitionSample =>
        Ammunition >= 0 ? RemainingAmmunition : int.MaxValue - _roundSerial;

    /// <summary>
    /// Draws one round from the gun's ammunition, yielding false where none is left.
    /// </summary>
    public bool ConsumeRound()
    {
        // When the supply is unbounded (negative Ammunition), every call succeeds.
        if (Ammunition >= 0)
        {
            if (RemainingAmmunition <= 0)
            {
                return false;
            }

            RemainingAmmunition--;
        }

        _roundSerial++;
        return true;
    }

    /// <summary>
    /// Steers the commanded aim by a step, carrying the displayed aim along by what the command actually moved.
    /// </summary>
    public void Steer(float pitch, float yaw)
    {
        // The values are kept from before the clamp, so the display moves only by the clamped
        // change. A step pushed into a stop leaves the display still.
        float pitchTurned = AimPitch;
        float yawTurned = AimYaw;

        AimPitch += pitch;
        AimYaw += yaw;
        ClampAim();

        DisplayPitch += AimPitch - pitchTurned;
        DisplayYaw += AimYaw - yawTurned;
    }

    /// <summary>
    /// Turns the aim to bear on a world position.
    /// </summary>
    public void AimAt(Vector3d target)
    {
        Vector3d local = -Orientation.Transform(target - GunPosition);

        float yaw = (float)SignedAngleFromPositiveY(local.Y, local.X, negateWhenSecondNegative: false);
        float pitch = -(float)Math.Atan2(local.Z, Math.Sqrt(local.X * local.X + local.Y * local.Y));

        Steer(pitch - AimPitch, yaw - AimYaw);
    }

    /// <summary>
    /// Settles the displayed aim for one occupied tick: the command plus the decaying kick.
    /// </summary>
    public void TickOccupied()
    {
        // The clamp runs again here because TickEmpty may have lowered the pitch without limit
        // checks on the yaw.
        ClampAim();

        DisplayPitch = AimPitch + KickPitch;
        DisplayYaw = AimYaw + KickYaw;

        // With a decay of 0.9, a kick of 0.1 rad shows as 0.1, then 0.09, then 0.081, and so on.
        // RecordShot overwrites it on the next shot or clears it on a quiet tick.
        KickPitch *= KickDecay;
        KickYaw *= KickDecay;
        FiredThisTick = false;
    }

    /// <summary>
    /// Drifts the barrel to its lowest stop for one unmanned tick, upward when it lies below it.
    /// </summary>
    public void TickEmpty()
    {
        // The drift moves by at most 5° per tick and never overshoots the stop. From 0° with a
        // -25° minimum, it takes five ticks.
        float minimum = MinimumAlphaDegrees * DegreesToRadians;
        AimPitch = AimPitch < minimum
            ? MathF.Min(AimPitch + DroopPerTick, minimum)
            : MathF.Max(AimPitch - DroopPerTick, minimum);
        FiredThisTick = false;
    }

    /// <summary>
    /// Records what the gun did this tick. A round kicks the barrel; a tick without one clears the kick.
    /// </summary>
    public void RecordShot(bool fired, float kickPitch, float kickYaw)
    {
        // A tick without a round zeroes the kick outright, so the decay in TickOccupied only
        // matters between calls.
        KickPitch = fired ? kickPitch : 0f;
        KickYaw = fired ? kickYaw : 0f;
        FiredThisTick = fired;

        if (fired)
        {
            ShotSequence++;
        }
    }

    private void ClampAim()
    {
        AimPitch = Math.Clamp(AimPitch, MinimumAlphaDegrees * DegreesToRadians, MaximumAlphaDegrees * DegreesToRadians);

        float maximumGamma = MaximumGammaDegrees * DegreesToRadians;
        // A limit of 360° or more leaves the yaw unclamped, so the aim can wrap freely.
        if (maximumGamma < MathF.PI * 2f)
        {
            AimYaw = Math.Clamp(AimYaw, -maximumGamma, maximumGamma);
        }
    }

    private static Vector3d ToWorld(Matrix3f orientation, Vector3f local)
    {
        Vector3f world = orientation.Transposed().Transform(local);
        return new Vector3d(world.X, world.Y, world.Z);
    }

    /// <summary>
    /// The angle between the positive y axis and the vector (y, second), in [0, pi], negated when the sign test
    /// on <paramref name="second"/> holds.
    /// </summary>
    /// <param name="y">Displacement along the y axis.</param>
    /// <param name="second">The other component, the one the sign test is applied to.</param>
    /// <param name="negateWhenSecondNegative">Whether a negative component negates the angle rather than a positive one.</param>
    /// <returns>The signed angle, in radians.</returns>
    private static double SignedAngleFromPositiveY(double y, double second, bool negateWhenSecondNegative)
    {
        double magnitude = Math.Sqrt(y * y + second * second);
        // A zero-length vector, such as a target at the pivot, reads as dead ahead.
        if (magnitude == 0)
        {
            return 0;
        }

        double angle = Math.Acos(Math.Clamp(y / magnitude, -1, 1));
        return negateWhenSecondNegative ? second < 0 ? -angle : angle :
            second > 0 ? -angle : angle;
    }
}
