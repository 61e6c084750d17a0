using System.Collections.Generic;
using FentaTec.Core.Numerics;
using FentaTec.Formats.World;
using FentaTec.Game.Igi2.Audio;
using FentaTec.Game.Igi2.Detection;
using FentaTec.Game.Igi2.Humans;
using FentaTec.Game.Igi2.Interaction;
using FentaTec.Game.Igi2.World;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi2.Weapons;

/// <summary>Settings of a stationary AI gun: its barrel model and rotation sound, its
/// rotation limits and speeds in degrees, its accuracy and the weapon it fires.</summary>
public sealed record Igi2AiGunParameters(
    string BarrelModel,
    string RotationSound,
    float MinAlpha,
    float MaxAlpha,
    float MaxGamma,
    float AlphaSpeed,
    float GammaSpeed,
    float BetaSpeed,
    float Accuracy,
    string WeaponId)
    : IEquatable<Igi2AiGunParameters>
{
    public string BarrelModel { get; init; } = BarrelModel;

    public string RotationSound { get; init; } = RotationSound;

    public float MinAlpha { get; init; } = MinAlpha;

    public float MaxAlpha { get; init; } = MaxAlpha;

    public float MaxGamma { get; init; } = MaxGamma;

    public float AlphaSpeed { get; init; } = AlphaSpeed;

    public float GammaSpeed { get; init; } = GammaSpeed;

    public float BetaSpeed { get; init; } = BetaSpeed;

    public float Accuracy { get; init; } = Accuracy;

    public string WeaponId { get; init; } = WeaponId;
}

public sealed class Igi2AiStationaryGun : IIgi2WeaponOwner
{
    public const string TypeName = "AIStationaryGun";

    /// <summary>The detected target is remembered this many ticks.</summary>
    public const int RememberTicks = 90;

    /// <summary>On-target tolerance, 5 degrees in radians.</summary>
    public const double OnTarget = 0.0872664675116539;

    /// <summary>Turning tolerance, 2 degrees in radians.</summary>
    public const double Turning = 0.03490658476948738;

    /// <summary>Radians per degree.</summary>
    public const double DegreesToRadians = 0.01745329238474369;

    /// <summary>Seconds per tick (1/30).</summary>
    public const double TickSeconds = 0.03333333507180214;

    private readonly Igi2AiGunParameters _parameters;
    private readonly Func<string, MefModel?> _models;
    private readonly string? _headModel;
    private readonly float _minAlpha;
    private readonly float _maxAlpha;
    private readonly float _maxGamma;
    private readonly float _alphaSpeed;
    private readonly float _gammaSpeed;
    private readonly float _betaSpeed;
    private readonly Igi2WeaponFiring _firing;
    private Igi2Pose? _base;
    private float[] _headFrame;
    private float[] _barrelFrame;
    private Vector3d _barrelPosition;
    private float _tilt;
    private float _turn;
    private float _rememberedTilt;
    private float _rememberedTurn;
    private int _rememberTimer;
    private bool _wasFound;
    private bool _wasOnTarget;
    private Igi2Sound? _rotationSound;
    private int _ticks;
    private int _team;

    public Igi2AiStationaryGun(
        Igi2AiGunParameters parameters,
        string? headModel,
        Igi2HumanWeapons weapons,
        Func<string, MefModel?> models)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentNullException.ThrowIfNull(weapons);
        ArgumentNullException.ThrowIfNull(models);
        _parameters = parameters;
        _headModel = headModel;
        _models = models;
        // x87 single-precision conversion: degrees * (rad per degree).
        _minAlpha = ((X87Single)parameters.MinAlpha * (X87Single)DegreesToRadians).F;
        _maxAlpha = ((X87Single)parameters.MaxAlpha * (X87Single)DegreesToRadians).F;
        _maxGamma = ((X87Single)parameters.MaxGamma * (X87Single)DegreesToRadians).F;
        _alphaSpeed = ((X87Single)parameters.AlphaSpeed * (X87Single)DegreesToRadians * (X87Single)TickSeconds).F;
        _gammaSpeed = ((X87Single)parameters.GammaSpeed * (X87Single)DegreesToRadians * (X87Single)TickSeconds).F;
        _betaSpeed = ((X87Single)parameters.BetaSpeed * (X87Single)DegreesToRadians * (X87Single)TickSeconds).F;

        Igi2Inventory inventory = weapons.CreateInventory(Array.Empty<Igi2AmmoLimit>());
        _firing = new Igi2WeaponFiring(
            inventory, inventory.Tables, weapons.FireTaskTypes, Igi2FireHandlers.Create(inventory.Tables))
        {
            Owner = this,
            IsUnlimitedAmmo = true,
            HitProbability = Math.Clamp(parameters.Accuracy, 0f, 1f),
        };
        // The gun's own inventory only enables the configured weapon. Ammo is unlimited, so only
        // the Empty and Locked statuses affect firing.
        inventory.EnableWeaponType(parameters.WeaponId, true);
    }

    public Igi2AiGunParameters Parameters => _parameters;

    public Igi2WeaponFiring Firing => _firing;

    public object? Holder
    {
        get => _firing.GunShot.Ignore;
        set => _firing.GunShot.Ignore = value;
    }

    public float Tilt => _tilt;

    public float Turn => _turn;

    public float Spin { get; private set; }

    public bool HasTarget => _wasFound;

    public bool IsOnTarget => _wasOnTarget;

    public string? HeadModel => _headModel;

    /// <summary>False while unmounted; PlaceGun and Run do nothing until the gun is
    /// mounted.</summary>
    public bool IsMounted => _base is not null;

    /// <summary>Rotation-loop sound hook: a non-empty rotation sound starts a handle at the
    /// gun base while the gun is turning (alpha or gamma past the turning tolerance) and
    /// stops once both are back within it.</summary>
    public Igi2Sounds? Sounds { get; set; }

    /// <summary>Head rotation: the mount pose rotated by the turn angle.</summary>
    public IReadOnlyList<float> HeadFrame => _headFrame;

    /// <summary>Barrel rotation: the mount pose rotated by the tilt and turn angles.</summary>
    public IReadOnlyList<float> BarrelFrame => _barrelFrame;

    /// <summary>The mount position, or zero while unmounted.</summary>
    public Vector3d HeadPosition => _base?.Position ?? default;

    public Vector3d BarrelPosition => _barrelPosition;

    /// <summary>The barrel model's vertex 2 in the barrel rotation, or the barrel position
    /// when there is no barrel model.</summary>
    public Vector3d Muzzle
    {
        get
        {
            // The barrel model is looked up again on every call, so the muzzle follows the current
            // frame and position.
            MefModel? barrel = _models(_parameters.BarrelModel);
            return barrel is null
                ? _barrelPosition
                : Igi2MagicVertex.Position(barrel, 2, _barrelFrame, _barrelPosition);
        }
    }

    /// <summary>The world tick passed to the last Run.</summary>
    public int Ticks => _ticks;

    /// <summary>A gun never zooms.</summary>
    public Igi2HumanView? ZoomView => null;

    /// <summary>This gun's random source, seeded with 1.</summary>
    public IgiRandom Random { get; set; } = new IgiRandom(1u);

    /// <summary>A gun serves an NPC.</summary>
    public bool IsPlayer => false;

    public int GrenadeHeldTime => 0;

    public Vector3f AccumulatedSpeed => default;

    public int Team => _team;

    /// <summary>A gun is never in zoom mode.</summary>
    public bool IsZoomMode => false;

    /// <summary>The gun always has a muzzle frame.</summary>
    public bool HasFireFrame => true;

    /// <summary>Mounts the gun on the attach pose and places it.</summary>
    public void Mount(Igi2Pose attachPoint)
    {
        ArgumentNullException.ThrowIfNull(attachPoint);
        // Mounting places the gun at once, so the frames and barrel position are valid before the
        // first Run.
        _base = attachPoint;
        PlaceGun();
    }

    /// <summary>One tick: picks the first visible enemy, computes the aim angles, applies the
    /// remembered aim after a lost target, turns the gun at its speed limits with the ±π wrap,
    /// places it and, on target, fires.</summary>
    public void Run(Igi2AiDetection detection, int ticks)
    {
        _ticks = ticks;
        // A null detection or an unmounted gun still records the tick but leaves aim, firing and
        // sound untouched.
        if (detection is null || _base is null)
        {
            return;
        }

        _team = detection.Team;
        // Pending gun-shot work runs before this tick's aiming and firing.
        _firing.RunGunShot();

        float targetTilt = 0f;
        float targetTurn = 0f;
        bool found = false;
        Vector3d from = _base.Position;
        float[] pose = _base.ToArray();
        foreach (Igi2DetectionItem item in detection.Enemies)
        {
            // Only enemies with at least one of the three visibility flags set are considered. The
            // first such enemy wins, even if a later one is closer.
            if (!item.FullVisible[0] && !item.FullVisible[1] && !item.FullVisible[2])
            {
                continue;
            }

            Vector3d shoulders = item.Target is Igi2Human human
                ? human.BonePosition("shoulders")
                : item.Target.DetectablePosition;
            double dx = shoulders.X - from.X;
            double dy = shoulders.Y - from.Y;
            double dz = shoulders.Z - from.Z;
            // The offset to the target is rotated by the transpose of the mount pose, which gives
            // the offset in the gun's local frame; the turn and tilt are then measured there.
            double ax = (pose[6] * dz) + (pose[3] * dy) + (pose[0] * dx);
            double ay = (pose[7] * dz) + (pose[4] * dy) + (pose[1] * dx);
            double az = (pose[8] * dz) + (pose[5] * dy) + (pose[2] * dx);
            targetTurn = Igi2Pose.CalcGamma(ax, ay);
            double magnitude = Math.Sqrt((ay * ay) + (az * az) + (ax * ax));
            // Targets within 0.1 units of the mount get zero tilt, which avoids dividing by a
            // near-zero length. The sine is clamped to ±1 so rounding cannot push Asin out of its
            // domain.
            targetTilt = magnitude <= 0.1f
                ? 0f
                : (float)Math.Asin(Math.Clamp((float)(az / magnitude), -1.0, 1.0));
            found = true;
            break;
        }

        // On the tick the target is lost, the timer starts at RememberTicks. Any tick with a
        // visible enemy clears it, so a fresh sighting always overrides the remembered aim.
        if (_wasFound && !found)
        {
            _rememberTimer = RememberTicks;
        }
        else if (found)
        {
            _rememberTimer = 0;
        }

        // While the timer runs, the gun keeps aiming at the last aim stored from a tick with the
        // timer at zero, and the timer counts down one per tick. After 90 ticks (3 s at 30 ticks
        // per second) the stored aim tracks the new target again, which is zero when nothing is
        // found.
        if (_rememberTimer != 0)
        {
            targetTilt = _rememberedTilt;
            targetTurn = _rememberedTurn;
            _rememberTimer--;
        }
        else
        {
            // The aim is only stored while no memory is pending, so the remembered angles never
            // get overwritten by the zeros of a lost tick.
            _rememberedTilt = targetTilt;
            _rememberedTurn = targetTurn;
        }

        // When the turn range exceeds a full circle, the target turn is moved by 2π toward the
        // current turn if it lies more than π from it, so the gun can keep turning past the ±π
        // seam instead of swinging back the long way.
        if (_maxGamma > 2f * MathF.PI && Math.Abs(targetTurn - _turn) > MathF.PI)
        {
            targetTurn = targetTurn > _turn
                ? ((X87Single)targetTurn - (X87Single)(2f * MathF.PI)).F
                : ((X87Single)targetTurn + (X87Single)(2f * MathF.PI)).F;
        }

        // Each tick the tilt moves toward the target by at most _alphaSpeed. For example, 90°/s
        // gives 90 × 0.01745 × 0.0333 ≈ 0.0524 rad per tick.
        _tilt = ((X87Single)Math.Clamp(((X87Single)targetTilt - (X87Single)_tilt).F, -_alphaSpeed, _alphaSpeed) + (X87Single)_tilt).F;
        float turn = ((X87Single)Math.Clamp(((X87Single)targetTurn - (X87Single)_turn).F, -_gammaSpeed, _gammaSpeed) + (X87Single)_turn).F;
        // A stepped turn beyond ±π is brought back by one full circle. For example, 3.2 becomes
        // about 3.2 − 6.283 = −3.083, so _turn stays in [−π, π] before LimitRotation.
        if (turn > MathF.PI)
        {
            turn = ((X87Single)turn - (X87Single)MathF.PI - (X87Single)MathF.PI).F;
        }
        else if (turn < -MathF.PI)
        {
            turn = ((X87Single)turn + (X87Single)MathF.PI + (X87Single)MathF.PI).F;
        }

        _turn = turn;
        LimitRotation();
        // The differences are taken after clamping, so a target beyond the rotation limits never
        // counts as on target.
        double tiltDiff = Math.Abs(_tilt - targetTilt);
        double turnDiff = Math.Abs(_turn - targetTurn);
        PlaceGun();

        bool onTarget = false;
        if (found)
        {
            onTarget = tiltDiff < OnTarget && turnDiff < OnTarget;
            // Reloading takes precedence over firing, so an empty gun only fires on a later tick.
            if (_firing.Inventory.Status == Igi2WeaponStatus.Empty)
            {
                _firing.Reload();
            }
            else if (onTarget)
            {
                _firing.Fire(0);
                // Spin only advances on ticks that fire, by _betaSpeed each time.
                Spin = ((X87Single)_betaSpeed + (X87Single)Spin).F;
            }
        }

        // When the aim leaves the target, or the weapon has locked, fire is released and the
        // status is forced back to Ready so the next on-target tick can fire again.
        if ((_wasOnTarget && !onTarget) || _firing.Inventory.Status == Igi2WeaponStatus.Locked)
        {
            _firing.FireTypeState(0).IsReleaseFire = true;
            _firing.Inventory.Status = Igi2WeaponStatus.Ready;
        }

        // Rotation sound: while either clamped target angle is farther than the turning
        // tolerance from _tilt / _turn, a non-empty rotation sound plays at the gun base;
        // once both are back inside the tolerance, the handle is freed.
        float clampedTilt = targetTilt < _minAlpha ? _minAlpha : targetTilt > _maxAlpha ? _maxAlpha : targetTilt;
        float clampedTurn = targetTurn < -_maxGamma ? -_maxGamma : targetTurn > _maxGamma ? _maxGamma : targetTurn;
        if (Math.Abs(_tilt - clampedTilt) > Turning || Math.Abs(_turn - clampedTurn) > Turning)
        {
            // Only one rotation-sound handle exists at a time. An empty sound name never creates
            // one, and without Sounds the handle stays null, so a new one is tried again next
            // tick.
            if (_rotationSound is null && _parameters.RotationSound.Length > 0)
            {
                // The sound follows the current mount position, falling back to this tick's start
                // position if the gun is unmounted.
                _rotationSound = Sounds?.New(_parameters.RotationSound, from, () => _base?.Position ?? from, null);
            }
        }
        else
        {
            StopSound();
        }

        // The status update comes after the fire and reload calls of this tick, and delayed firing
        // work runs last.
        _firing.UpdateStatus();
        _wasFound = found;
        _wasOnTarget = onTarget;
        _firing.RunDelayed();
    }

    /// <summary>Deletes the rotation sound handle, if any.</summary>
    public void StopSound()
    {
        _rotationSound?.Delete();
        _rotationSound = null;
    }

    /// <summary>The muzzle and a copy of the barrel rotation.</summary>
    public Igi2FireFrame GetFireFrame(bool addInaccuracy)
    {
        return new Igi2FireFrame(Muzzle, _barrelFrame.ToArray());
    }

    /// <summary>One when the barrel model loads, otherwise zero.</summary>
    public int WeaponObjectCount() => _models(_parameters.BarrelModel) is null ? 0 : 1;

    /// <summary>The gun does not use the holder's weapon-light slots.</summary>
    public void Flash(Vector3f flash)
    {
    }

    public void IgnoreLightOnVisibility(int ticks)
    {
    }

    public void CountShots(int shots)
    {
    }

    /// <summary>The head model on the head frame at the mount position, the barrel model on
    /// its frame at the barrel position; anything else has no part here.</summary>
    public bool TryMovePart(WorldPlacement placement, out Vector3d positionMetres, out Matrix3f orientation)
    {
        ArgumentNullException.ThrowIfNull(placement);
        orientation = placement.Orientation;
        positionMetres = default;
        // Before mounting, no part is moved and the placement's own orientation is passed back.
        if (_base is null)
        {
            return false;
        }

        // The head is matched before the barrel, so if both names are equal the head placement
        // wins.
        if (_headModel is not null
            && string.Equals(placement.Instance.Name, _headModel, StringComparison.Ordinal))
        {
            positionMetres = WorldScene.ToMetres(_base.Position);
            orientation = Rows(_headFrame);
            return true;
        }

        if (string.Equals(placement.Instance.Name, _parameters.BarrelModel, StringComparison.Ordinal))
        {
            positionMetres = WorldScene.ToMetres(_barrelPosition);
            orientation = Rows(_barrelFrame);
            return true;
        }

        return false;
    }

    private void LimitRotation()
    {
        if (_minAlpha > _tilt)
        {
            _tilt = _minAlpha;
        }
        else if (_maxAlpha < _tilt)
        {
            _tilt = _maxAlpha;
        }

        // The turn is only clamped to ±_maxGamma when the range is below a full circle. At or
        // above that, the gun may spin freely and the wrap in Run keeps _turn bounded.
        if (_maxGamma < 6.251769410604253)
        {
            if (-_maxGamma > _turn)
            {
                _turn = -_maxGamma;
            }
            else if (_maxGamma < _turn)
            {
                _turn = _maxGamma;
            }
        }
    }

    private void PlaceGun()
    {
        if (_base is null)
        {
            return;
        }

        float[] pose = _base.ToArray();
        // Head frame = pose × Euler(0, 0, turn), barrel frame = pose × Euler(tilt, 0, turn);
        // the barrel sits at the head model's vertex 0.
        _headFrame = Multiply(pose, EngineEuler.Rotation(0f, 0f, _turn));
        // The head only turns. The barrel also tilts, and both frames are rebuilt from the current
        // mount pose on every placement.
        _barrelFrame = Multiply(pose, EngineEuler.Rotation(_tilt, 0f, _turn));
        // Without a head model, the barrel position is worked out with no model from the mount
        // position.
        _barrelPosition = Igi2MagicVertex.Position(
            _headModel is null ? null : _models(_headModel), 0, _headFrame, _base.Position);
    }

    /// <summary>Pose × rotation in x87 single-precision arithmetic.</summary>
    private static float[] Multiply(float[] b, float[] r)
    {
        float[] a = new float[9];
        for (int i = 0; i < 3; i++)
        {
            for (int j = 0; j < 3; j++)
            {
                // The result is the row of b times r, a[i][j] = Σk b[i][k] · r[k][j], with each
                // product summed in single precision.
                a[3 * i + j] = ((X87Single)r[6 + j] * (X87Single)b[(3 * i) + 2] + (X87Single)r[j] * (X87Single)b[3 * i] + (X87Single)r[3 + j] * (X87Single)b[(3 * i) + 1]).F;
            }
        }

        return a;
    }

    private static Matrix3f Rows(float[] m) => new(
        m[0], m[1], m[2],
        m[3], m[4], m[5],
        m[6], m[7], m[8]);
}
