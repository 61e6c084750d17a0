/*
 * Runs a mountable stationary gun as a level task: Prepare builds the placed rotation from
 * Orientation, creates a weapon inventory and firing driver for WeaponId with its ammo, chooses a
 * barrel model and poses the gun once. Each Run, at most once per tick, advances the firing
 * driver, eases precision and kickback, and then either applies the operator's look input to
 * clamped tilt and turn angles and fires, or, while nobody holds it, lets the tilt sink toward a
 * rest angle. PositionWeapon then rebuilds the holder frame (turn only), the mount point and the
 * gun frame (tilt and turn), overrides the operator's view and re-poses bound solids. GetFireFrame
 * turns either the player's view or the gun frame into a shot origin and direction. Prepare must
 * come before Run, which does nothing while the firing driver is null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Formats.World;
using FentaTec.Game.Igi2.Collision;
using FentaTec.Game.Igi2.Flow;
using FentaTec.Game.Igi2.Humans;
using FentaTec.Game.Igi2.Interaction;
using FentaTec.Game.Igi2.Ai.Runtime;
using FentaTec.Game.Igi2.World;
using FentaTec.Game.Player;
using FentaTec.Game.Saves;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi2.Weapons
{
    /// <summary>A stationary gun: a turret task that can be manned, aimed and fired.</summary>
    /// <remarks>
    /// It is reached through the gun <em>operator</em> seat, conforming already to the
    /// activate contract (<see cref="IIgi2Activatable"/>), the mount anchor and the per-tick
    /// mover contract (<see cref="IIgi2Mover"/>). As a task it acts as the fire-task owner of a
    /// weapon inventory, so a manned gun raises the same <see cref="Igi2FireFrame"/> fire events
    /// a unit weapon does.
    /// </remarks>
    public sealed class Igi2StationaryGunTask : Igi2Task, IIgi2PlacedTask, IIgi2Activatable,
        IIgi2WeaponOwner, IIgi2AiMountedGun, IIgi2Mover, IAttachParent, ISavedState
    {
        /// <summary>
        /// Compared with a collision owner's TypeName in OperatorsOf, so only owners tagged with
        /// this name resolve to a gun.
        /// </summary>
        public const string TypeName = "StationaryGun";

        /// <summary>Degrees to radians, the script→engine conversion.</summary>
        public const double DegreesToRadians = 0.017453292384743691d;

        /// <summary>The per-tick relax step toward the maximum down angle once it is worn.</summary>
        public const double DroopStep = 0.0872664675116539;

        /// <summary>The <see cref="LimitFlags"/> bit for the tilt limit.</summary>
        public const int TiltLimited = 0x01;

        /// <summary>The <see cref="LimitFlags"/> bit for the sideways (turn) limit.</summary>
        public const int TurnLimited = 0x02;

        /// <summary>
        /// The placed rotation built from Orientation in Prepare; later poses multiply onto it and
        /// never change it.
        /// </summary>
        private float[] _paramFrame = EngineEuler.Rotation(0f, 0f, 0f);
        /// <summary>
        /// The holder pose: the placed rotation turned by _finalTurn only. PositionWeapon replaces
        /// this array instead of writing into it, so references handed out earlier keep their old
        /// values.
        /// </summary>
        private float[] _modelFrame = EngineEuler.Rotation(0f, 0f, 0f);
        /// <summary>
        /// A copy of _modelFrame taken at most once per tick, before that tick's first placement,
        /// so LastOrientation lags one placement behind.
        /// </summary>
        private float[] _lastModelFrame = EngineEuler.Rotation(0f, 0f, 0f);
        /// <summary>
        /// The placed rotation combined with both _finalTilt and _finalTurn; its second column
        /// (elements 1, 4, 7) is the firing heading.
        /// </summary>
        private float[] _gunFrame = EngineEuler.Rotation(0f, 0f, 0f);
        /// <summary>
        /// Refreshed on each placement from the holder model's magic vertex 1, or vertex 0 when the
        /// holder lacks it.
        /// </summary>
        private Vector3d _mount;
        /// <summary>
        /// _tilt and _turn accumulate operator look input and are clamped by LimitRotation; the
        /// final pair is what PositionWeapon poses with and may include kickback offsets.
        /// </summary>
        private float _tilt, _turn, _finalTilt, _finalTurn;
        /// <summary>
        /// Each shot adds to the kick angles, and each Run scales them by (1 - _kickDamping). With
        /// the starting damping of 1, the first Run zeroes any kick.
        /// </summary>
        private float _tiltOffset, _turnOffset, _kickTilt, _kickTurn, _kickDamping = 1f;
        /// <summary>
        /// Eased each Run 40% of the way toward the weapon's standing precision and raised by each
        /// shot; GetFireFrame scales a player's aim jitter by it.
        /// </summary>
        private float _precision;
        private bool _isActivated;
        /// <summary>
        /// Keeps Run to once per tick; -1 lets the first Run through, and a reset to -1 in Prepare
        /// lets Run proceed again.
        /// </summary>
        private int _runTick = -1;
        /// <summary>
        /// Starts equal to PositionWeapon's default argument, so the untimed placement in Prepare
        /// does not take a snapshot.
        /// </summary>
        private int _movedTick = int.MinValue;
        private Igi2WeaponFiring _firing;
        /// <summary>
        /// -1 while unmanned; Man copies the operator's team and Deactivate resets it.
        /// </summary>
        private int _team = -1;
        /// <summary>
        /// Empty until Bind, and PositionWeapon skips the collision re-pose while it stays empty.
        /// </summary>
        private IReadOnlyList<Igi2RigidObject> _solids = Array.Empty<Igi2RigidObject>();

        /// <summary>
        /// The eight script parameters declared from here match GeneratedScriptParameters and the
        /// read order in BindScriptParameters.
        /// </summary>
        [ScriptParam(ScriptParamType.Real64x3, "Position")]
        public Vector3d Position { get; set; }

        [ScriptParam(ScriptParamType.Real32x3, "Orientation")]
        public Vector3f Orientation { get; set; }

        [ScriptParam(ScriptParamType.VarString, "Holder model")]
        public string HolderModel { get; set; } = string.Empty;

        /// <summary>
        /// Looked up only in Prepare; when the inventory has no such weapon, nothing is enabled and
        /// no barrel is bound.
        /// </summary>
        [ScriptParam(ScriptParamType.VarString, "Weapon ID")]
        public string WeaponId { get; set; } = "WEAPON_ID_M2HB";

        /// <summary>
        /// Up, down and sideways limits are in degrees and are converted each time LimitRotation
        /// runs, so changing them takes effect on the next tick.
        /// </summary>
        [ScriptParam(ScriptParamType.Real32, "Max up angle")]
        public float MaxUpAngle { get; set; } = 25f;

        [ScriptParam(ScriptParamType.Real32, "Max down angle")]
        public float MaxDownAngle { get; set; } = -25f;

        [ScriptParam(ScriptParamType.Real32, "Max sideways angle")]
        public float MaxSidewaysAngle { get; set; } = 90f;

        /// <summary>
        /// -1 gives unlimited ammo; any other value, including 0, becomes the slot's limit and
        /// starting load in Prepare.
        /// </summary>
        [ScriptParam(ScriptParamType.Int32, "Ammo")]
        public int Ammo { get; set; } = -1;

        /// <summary>The randomness source.</summary>
        public IgiRandom Random { get; set; } = new IgiRandom(1);

        /// <summary>The current tilt angle in radians.</summary>
        public float Tilt => _tilt;

        /// <summary>The current turn (sideways) angle in radians.</summary>
        public float Turn => _turn;

        /// <summary>The clamped final tilt the gun is fired on, in radians.</summary>
        public float FinalTilt => _finalTilt;

        /// <summary>The clamped final turn the gun is fired on, in radians.</summary>
        public float FinalTurn => _finalTurn;

        /// <summary>The limit bits last applied by <see cref="LimitRotation"/>.</summary>
        public int LimitFlags { get; private set; }

        /// <summary>The current aim precision, in degrees.</summary>
        public float Precision => _precision;

        /// <summary>The world position of the mount anchor.</summary>
        public Vector3d Mount => _mount;

        /// <summary>The gun-orientation matrix read by the weapon model (row-major).</summary>
        public IReadOnlyList<float> GunFrame => _gunFrame;

        /// <summary>The holder-orientation matrix the holder model is posed with.</summary>
        public IReadOnlyList<float> ModelFrame => _modelFrame;

        /// <summary>The barrel model name, or <see langword="null"/> when none is bound.</summary>
        public string BarrelModel { get; private set; }

        /// <summary>The current operator, or <see langword="null"/> while idle.</summary>
        public IIgi2GunOperator Operator { get; private set; }

        /// <summary>Whether the gun is currently manned.</summary>
        public bool IsActivated => _isActivated;

        /// <summary>The firing driver, or <see langword="null"/> until prepared.</summary>
        public Igi2WeaponFiring Firing => _firing;

        /// <summary>The model lookup the gun was prepared with, or <see langword="null"/>.</summary>
        public Func<string, MefModel> Models { get; set; }

        /// <summary>The level magic table, or <see langword="null"/> for the zone fallback.</summary>
        public Igi2MagicObjTypes Magic { get; set; }

        /// <summary>The number of runs the gun has executed.</summary>
        public int Ticks { get; private set; }

        /// <inheritdoc cref="IGunAimControl.ZoomView" />
        public Igi2HumanView ZoomView => null;

        /// <inheritdoc cref="IGunAimControl.IsPlayer" />
        public bool IsPlayer => false;

        /// <inheritdoc cref="IGunAimControl.GrenadeHeldTime" />
        public int GrenadeHeldTime => 0;

        /// <inheritdoc cref="IGunAimControl.AccumulatedSpeed" />
        public Vector3f AccumulatedSpeed => default;

        /// <inheritdoc />
        public int Team => _team;

        /// <inheritdoc cref="IGunAimControl.IsZoomMode" />
        public bool IsZoomMode => false;

        /// <inheritdoc />
        public bool HasFireFrame => true;

        /// <inheritdoc cref="IIgi2GunHome.Centre" />
        public Vector3d Centre => Position;

        /// <inheritdoc cref="IIgi2GunHome.Radius" />
        public float Radius => Models?.Invoke(HolderModel)?.NativeMarkerBound ?? 0f;

        /// <inheritdoc />
        public Igi2ActivateKind Kind => Igi2ActivateKind.StationaryGun;

        int IIgi2AiMountedGun.TaskId => Id;

        /// <summary>
        /// The AI sees the mount point rather than the placed Position.
        /// </summary>
        Vector3d IIgi2AiMountedGun.Position => _mount;

        /// <summary>The gun's orientation matrix, reduced to the firing heading.</summary>
        public Vector3f Forward
            => new(_gunFrame[1], _gunFrame[4], _gunFrame[7]);

        /// <summary>Whether the gun is currently manned; <see cref="_isActivated"/>, exposed.</summary>
        public bool IsManned => _isActivated;

        /// <summary>Whether the gun has been wrecked; a stationary gun cannot be.</summary>
        public bool IsWrecked => false;

        /// <summary>The gun's seat pose, read off the live, mount-posed gun frame.</summary>
        public Igi2SeatView Seat
            => new(SeatPosition(), _gunFrame.ToArray());

        /// <summary>
        /// The mover and the task share one identifier.
        /// </summary>
        int IIgi2Mover.Id => Id;

        /// <summary>The placed build pose the gun was seated with: the build position and the
        /// built matrix (row-major rows).</summary>
        public Igi2Pose Built
            => Igi2Pose.FromMatrix(Position, Rows(_paramFrame));

        /// <summary>
        /// The gun never moves, so the current, attach and last positions are all Position; only
        /// the orientations differ.
        /// </summary>
        public Vector3d CurrentPosition => Position;

        public IReadOnlyList<float> CurrentOrientation => _modelFrame;

        public Vector3d AttachPosition => Position;

        public IReadOnlyList<float> AttachOrientation => _modelFrame;

        public Vector3d LastPosition => Position;

        /// <summary>
        /// The per-tick snapshot, unlike CurrentOrientation, which is the latest holder frame.
        /// </summary>
        public IReadOnlyList<float> LastOrientation => _lastModelFrame;

        /// <summary>
        /// Seats the gun: the orientation matrices, the aim-limit defaults, the firing driver
        /// with its ammo, the barrel decision, and the first placement.
        /// </summary>
        /// <param name="weapons">The resolved weapon service.</param>
        /// <param name="models">The level's model lookup.</param>
        public void Prepare(Igi2HumanWeapons weapons, Func<string, MefModel> models)
        {
            ArgumentNullException.ThrowIfNull(weapons);
            ArgumentNullException.ThrowIfNull(models);
            // Kept for Radius, EvaluateActivate, ActivatePosition and every placement, which all
            // look up the holder model through it.
            Models = models;
            // The model frame and last frame start as separate copies of the placed rotation, so
            // later replacements never share an array with _paramFrame.
            _paramFrame = EngineEuler.Rotation(Orientation.X, Orientation.Y, Orientation.Z);
            _modelFrame = _paramFrame.ToArray();
            _lastModelFrame = _paramFrame.ToArray();
            // Aim angles restart at zero so the first placement uses the plain placed rotation;
            // kickback fields are left as they are.
            _tilt = _turn = _finalTilt = _finalTurn = _tiltOffset = _turnOffset = 0f;
            _runTick = -1;
            _isActivated = false;

            // Created with no ammo limits; a limit is set on the slot below only when Ammo is not
            // -1.
            var inventory = weapons.CreateInventory(Array.Empty<Igi2AmmoLimit>());
            // Run returns early until this field is set, so Prepare must precede any Run.
            _firing = new Igi2WeaponFiring(
                inventory, inventory.Tables, weapons.FireTaskTypes, Igi2FireHandlers.Create(inventory.Tables))
                { Owner = this };
            // Stays null when the weapon is not found, so WeaponObjectCount gives 0, Barrel gives
            // null and the operator view is not overridden.
            BarrelModel = null;
            var weapon = inventory.FindWeapon(WeaponId);
            if (weapon != null)
            {
                inventory.EnableWeaponType(weapon.WeaponType.WeaponId, true);
                // Only the exact value -1 is unlimited.
                _firing.IsUnlimitedAmmo = Ammo == -1;
                if (Ammo != -1)
                {
                    // The ammo type comes from fire mode 0, the same mode Fire and LetGo drive.
                    var ammo = weapon.WeaponType.AmmoInfo(0, inventory.Tables).AmmoType;
                    if (ammo != null)
                    {
                        // The inventory is cleared and the weapon re-enabled before the ammo slot
                        // is filled.
                        inventory.ClearAll();
                        inventory.EnableWeaponType(weapon.WeaponType.WeaponId, false);
                        var slot = inventory.FindAmmo(ammo.AmmoId);
                        if (slot != null)
                        {
                            // For example, Ammo 200 gives a limit of 200 and a load of 200; if no
                            // slot matches, Reload still runs with nothing loaded.
                            slot.SetLimit(Ammo);
                            slot.Add(Ammo);
                        }
                        _firing.Reload();
                    }
                }
                // A barrel is bound only when FixedModel is non-empty and the model lookup
                // resolves it.
                BarrelModel = weapon.WeaponType.FixedModel.Length > 0
                              && models(weapon.WeaponType.FixedModel) != null
                    ? weapon.WeaponType.FixedModel : null;
            }

            // The first placement runs with the default tick, so no last-frame snapshot is taken.
            PositionWeapon();
        }

        /// <summary>A sink that resolves an owning collision body to the operator of the gun with that identifier.</summary>
        /// <param name="guns">The level's stationary guns.</param>
        /// <returns>The sink the player and projectile collision steps resolve an owner through.</returns>
        public static Func<object, object> OperatorsOf(IEnumerable<Igi2StationaryGunTask> guns)
        {
            ArgumentNullException.ThrowIfNull(guns);
            // Built on the first matching owner and kept, so the guns are enumerated once; guns
            // added to the sequence later are not seen.
            Dictionary<int, Igi2StationaryGunTask> byId = null;
            return owner =>
            {
                // Any owner that is not a collision owner tagged with TypeName resolves to null.
                if (owner is not Igi2CollisionOwner o || o.TypeName != TypeName)
                {
                    return null;
                }
                // ToDictionary throws if two guns share an Id.
                byId ??= guns.ToDictionary(gun => gun.Id);
                // Yields null both for an unknown id and for a gun nobody is manning.
                return byId.TryGetValue(o.LevelId, out var match) ? match.Operator : null;
            };
        }

        /// <summary>Binds the level's solid rigid bodies, so each placement re-poses their geometry.</summary>
        /// <param name="solids">The collides-with solid world objects.</param>
        public void Bind(IReadOnlyList<Igi2RigidObject> solids)
        {
            // An empty list is accepted and simply turns off the re-pose in PositionWeapon.
            _solids = solids ?? throw new ArgumentNullException(nameof(solids));
        }
 
        /// <inheritdoc />
        public void EvaluateActivate(Igi2EvaluateActivate context)
        {
            ArgumentNullException.ThrowIfNull(context);
            // A manned gun is not offered for activation.
            if (_isActivated)
            {
                return;
            }
            // Uses magic vertex 0 every time, unlike PositionWeapon, which prefers vertex 1.
            var mount = Igi2MagicVertex.Position(Models?.Invoke(HolderModel), 0, _modelFrame, Position);
            var view = context.ViewPosition;
            // Projects the viewer's offset from the mount onto the holder frame's second column.
            // For a column of (0,1,0) and a mount at the origin, a view at (0,-100,0) gives -100
            // and is offered; a view at (0,100,0) gives 100 and is not.
            var dot = _modelFrame[7] * (view.Z - mount.Z)
                      + _modelFrame[4] * (view.Y - mount.Y)
                      + _modelFrame[1] * (view.X - mount.X);
            if (dot <= 0)
            {
                context.Resolve(mount, this);
            }
        }

        /// <inheritdoc />
        public void Man(IIgi2GunOperator activator, int activateTime)
        {
            ArgumentNullException.ThrowIfNull(activator);
            // Only an activation time of 0 binds the operator and team; other times only set the
            // manned flag and keep any existing operator.
            if (activateTime == 0)
            {
                Operator = activator;
                _team = activator.Team;
            }
            _isActivated = true;
        }

        /// <inheritdoc />
        public void Deactivate()
        {
            var lastOperator = Operator;
            // The previous operator's view is restored before the link is dropped, and the
            // trigger, including auto-fire, is released only if that operator was holding fire.
            lastOperator?.View.ClearOverrideView();
            Operator = null;
            _isActivated = false;
            _team = -1;
            if (lastOperator != null && lastOperator.LastFireChannel != 0f)
            {
                LetGo(true);
            }
        }

        /// <summary>Pauses the gun: releases the operator and lets go of any held trigger.</summary>
        public void Pause()
        {
            // Unlike Deactivate, keeps the manned flag and team and leaves the view alone; Run
            // sees no operator and lets the gun droop.
            var lastOperator = Operator;
            Operator = null;
            if (lastOperator != null && lastOperator.LastFireChannel != 0f)
            {
                LetGo(true);
            }
        }

        /// <summary>Unpauses the gun with a new operator.</summary>
        /// <param name="activator">The new operator.</param>
        public void Unpause(IIgi2GunOperator activator)
        {
            // Only the operator changes; the team stays as Man set it.
            Operator = activator ?? throw new ArgumentNullException(nameof(activator));
        }

        /// <inheritdoc />
        public void ReleaseTrigger()
        {
            // Leaves auto-fire as it is, unlike the release in Deactivate and Pause.
            LetGo(false);
        }

        /// <inheritdoc />
        public Vector3d ActivatePosition(out IReadOnlyList<float> frame)
        {
            // Hands out the live holder frame array and uses vertex 0, as EvaluateActivate does.
            frame = _modelFrame;
            return Igi2MagicVertex.Position(Models?.Invoke(HolderModel), 0, _modelFrame, Position);
        }

        /// <inheritdoc />
        public override void Run(Igi2LevelRun level)
        {
            ArgumentNullException.ThrowIfNull(level);
            // Without level flow, each call uses the previous tick plus one, so repeated calls
            // keep advancing; the first such call gets tick 0.
            var tick = level.LevelFlow?.Tick ?? (_runTick + 1);
            var firing = _firing;
            if (firing == null || tick == _runTick)
            {
                return;
            }

            _runTick = tick;
            Ticks = tick;
            // Pending shots are run before this tick's aim changes.
            firing.RunGunShot();
            // Falls back to 0 when no weapon is current, so precision then eases toward zero.
            var standing = (float)(firing.Inventory.Current?.WeaponType.StandingPrecisionDegrees ?? 0.0);
            // p += (s - p) × 0.4: with a standing value of 2 and p at 0, successive ticks give
            // 0.8, 1.28, 1.568.
            _precision = ((((X87Single)standing - (X87Single)_precision) * (X87Single)0.4f) + (X87Single)_precision).F;
            // kick -= kick × damping: a damping of 0.25 takes 0.04 to 0.03, and a damping of 1
            // clears it.
            _kickTilt = ((-(X87Single)_kickTilt * (X87Single)_kickDamping) + (X87Single)_kickTilt).F;
            _kickTurn = ((-(X87Single)_kickTurn * (X87Single)_kickDamping) + (X87Single)_kickTurn).F;
            // The offsets start each tick from the decayed kickback.
            _tiltOffset = _kickTilt;
            _turnOffset = _kickTurn;

            var op = Operator;
            if (op != null)
            {
                var fire = false;
                // Look input is scaled by π and added to the running angles; a positive LookAcross
                // lowers the turn. For example, LookUp 0.01 adds about 0.0314 rad of tilt.
                _tilt = (((X87Single)op.LookUp * (X87Single)(float)Math.PI) + (X87Single)_tilt).F;
                _turn = (((X87Single)op.LookAcross * (X87Single)(-(float)Math.PI)) + (X87Single)_turn).F;
                // Clamped before the final angles are taken, so limits bind the pose and the fire
                // frame alike.
                LimitRotation();
                // A trigger that was held last tick and is now up releases fire mode 0 but keeps
                // auto-fire; a held trigger fires and is counted.
                if (op.FireChannel == 0f)
                {
                    if (op.LastFireChannel != 0f)
                    {
                        LetGo(false);
                    }
                }
                else
                {
                    fire = true;
                    op.CountShot();
                }

                _finalTilt = _tilt;
                _finalTurn = _turn;
                // When the operator supplies an aim frame, kickback offsets are left out of the
                // pose, and GetFireFrame fires along that aim frame instead.
                if (op.AimFrame == null)
                {
                    _finalTilt = ((X87Single)_tilt + (X87Single)_tiltOffset).F;
                    _finalTurn = ((X87Single)_turn + (X87Single)_turnOffset).F;
                }
                _tiltOffset = ((X87Single)_tiltOffset * (X87Single)0.9f).F;
                _turnOffset = ((X87Single)_turnOffset * (X87Single)0.9f).F;
                // Fire runs after the final angles are set, so this shot's kickback first appears
                // in the next tick's pose.
                Fire(fire);
            }
            else
            {
                // The rest target is 0.9 × MaxDownAngle in radians; _finalTurn is not touched
                // here, so an unmanned gun keeps its last heading.
                var droop = ((X87Single)MaxDownAngle * (X87Single)0.9f * (X87Single)DegreesToRadians).F;
                if (droop > _finalTilt)
                {
                    _finalTilt = ((X87Single)_finalTilt + (X87Single)DroopStep).F;
                    if (_finalTilt > droop)
                    {
                        _finalTilt = droop;
                    }
                }
                else if (droop < _finalTilt)
                {
                    _finalTilt = ((X87Single)_finalTilt - (X87Single)DroopStep).F;
                    if (_finalTilt < droop)
                    {
                        _finalTilt = droop;
                    }
                }

                // Clearing the raw angles means the next manned tick builds its final angles from
                // zero.
                _tilt = 0f;
                _turn = 0f;
            }

            // Passing the tick lets PositionWeapon snapshot the last frame only once per tick.
            PositionWeapon(tick);
            firing.UpdateStatus();
            // Child tasks run after this tick's placement and status update, and delayed firing
            // runs last.
            level.RunChildren(this);
            firing.RunDelayed();
        }

        /// <inheritdoc />
        /// <param name="addInaccuracy">Whether to perturb the aim by the operator's precision.</param>
        public Igi2FireFrame GetFireFrame(bool addInaccuracy)
        {
            var op = Operator;
            // A player operator fires from the overridden view rather than from the gun frame.
            if (op is { IsPlayer: true })
            {
                var m = op.View.OverrideOrientation;
                // Flattens the view orientation row by row, the same layout as the gun frame
                // arrays.
                var rot = new[] { m.M11, m.M12, m.M13, m.M21, m.M22, m.M23, m.M31, m.M32, m.M33 };
                var vp = op.View.OverridePosition;
                // The origin is the view position plus 8192 times the orientation's second column;
                // the terms multiplied by 0 add nothing for finite values.
                var origin = new Vector3d(
                    ((((X87Single)rot[0] + (X87Single)rot[2]) * (X87Single)0d) + ((X87Single)rot[1] * (X87Single)8192d) + (X87Single)vp.X).Value,
                    ((((X87Single)rot[3] + (X87Single)rot[5]) * (X87Single)0d) + ((X87Single)rot[4] * (X87Single)8192d) + (X87Single)vp.Y).Value,
                    ((((X87Single)rot[6] + (X87Single)rot[8]) * (X87Single)0d) + ((X87Single)rot[7] * (X87Single)8192d) + (X87Single)vp.Z).Value);
                // The deviation in [0,1) scales precision into a cone half-angle, and spin picks
                // the direction around it; precision 2 with deviation 0.5 tilts the shot by 1
                // degree.
                var deviation = (float)op.Random.NextDouble();
                var spin = ((X87Single)(float)op.Random.NextDouble() * (X87Single)(float)(2d * Math.PI)).F;
                var jitter = EngineEuler.Rotation(((X87Single)_precision * (X87Single)DegreesToRadians * (X87Single)deviation).F, spin, 0f);
                var direction = new float[9];
                // Computes direction = rot × jitter row by row, so the jitter is applied in the
                // view's own axes.
                for (var j = 0; j < 3; j++)
                {
                    direction[j] = (((X87Single)jitter[j] * (X87Single)rot[0]) + ((X87Single)jitter[3 + j] * (X87Single)rot[1]) + ((X87Single)jitter[6 + j] * (X87Single)rot[2])).F;
                    direction[3 + j] = (((X87Single)jitter[3 + j] * (X87Single)rot[4]) + ((X87Single)jitter[6 + j] * (X87Single)rot[5]) + ((X87Single)jitter[j] * (X87Single)rot[3])).F;
                    direction[6 + j] = (((X87Single)jitter[3 + j] * (X87Single)rot[7]) + ((X87Single)jitter[6 + j] * (X87Single)rot[8]) + ((X87Single)jitter[j] * (X87Single)rot[6])).F;
                }
                return new Igi2FireFrame(origin, direction);
            }

            // Non-player or absent operators fire from 4096 units along the gun frame's second
            // column from the mount, using a copy of the gun frame or of the operator's aim frame,
            // so later placements do not change an issued frame.
            var gun = _gunFrame;
            var gunOrigin = new Vector3d(
                ((((X87Single)gun[2] + (X87Single)gun[0]) * (X87Single)0d) + ((X87Single)gun[1] * (X87Single)4096d) + (X87Single)_mount.X).Value,
                ((((X87Single)gun[5] + (X87Single)gun[3]) * (X87Single)0d) + ((X87Single)gun[4] * (X87Single)4096d) + (X87Single)_mount.Y).Value,
                ((((X87Single)gun[8] + (X87Single)gun[6]) * (X87Single)0d) + ((X87Single)gun[7] * (X87Single)4096d) + (X87Single)_mount.Z).Value);
            var aim = op?.AimFrame;
            return aim == null ? new Igi2FireFrame(gunOrigin, gun.ToArray()) : new Igi2FireFrame(gunOrigin, aim.ToArray());
        }

        /// <inheritdoc />
        public int WeaponObjectCount()
        {
            // Counts the barrel model, present only when Prepare bound one.
            return BarrelModel != null ? 1 : 0;
        }

        /// <inheritdoc />
        public void Flash(Vector3f flash)
        {
        }

        /// <inheritdoc />
        public void IgnoreLightOnVisibility(int ticks)
        {
        }

        /// <inheritdoc />
        public void CountShots(int shots)
        {
        }

        /// <inheritdoc />
        public bool TryGetValue(string name, out object value)
        {
            // Answers only three names; Position and Orientation are boxed structs and always
            // succeed, and the holder model fails only if it has been set to null.
            value = name switch
            {
                "Holder model" => HolderModel,
                "Position" => Position,
                "Orientation" => Orientation,
                _ => null,
            };
            return value != null;
        }

        /// <inheritdoc />
        public TitleWorldModel Barrel()
        {
            var model = BarrelModel;
            // The barrel is posed at the mount with the gun frame, so it follows both tilt and
            // turn.
            return model == null ? null : new TitleWorldModel(model, _mount, Rows(_gunFrame));
        }

        private void Fire(bool isFire)
        {
            // Kickback is applied only when the inventory reports Fire after the attempt. With
            // alpha 1 and gamma 0.5, precision rises by 0.6 and the tilt kick by about 0.01745
            // rad.
            if (isFire && _firing is { } firing)
            {
                firing.Fire(0);
                if (firing.Inventory.Status == Igi2WeaponStatus.Fire)
                {
                    var alpha = firing.AlphaKickback;
                    var gamma = firing.GammaKickback;
                    _precision = ((((X87Single)alpha + (X87Single)gamma) * (X87Single)0.4f) + (X87Single)_precision).F;
                    _kickTilt = (((X87Single)alpha * (X87Single)DegreesToRadians) + (X87Single)_kickTilt).F;
                    _kickTurn = (((X87Single)gamma * (X87Single)DegreesToRadians) + (X87Single)_kickTurn).F;
                    // The firing driver's damping replaces the starting value of 1 and sets how
                    // fast Run decays the kick.
                    _kickDamping = firing.KickbackDamping;
                }
            }
        }

        private void LetGo(bool alsoAuto)
        {
            if (_firing is not { } firing)
            {
                return;
            }
            // Marks fire mode 0 as released and puts the weapon back to Ready; auto-fire is
            // cleared only when asked.
            firing.FireTypeState(0).IsReleaseFire = true;
            firing.Inventory.Status = Igi2WeaponStatus.Ready;
            if (alsoAuto)
            {
                firing.IsAutoFire = false;
            }
        }

        private void LimitRotation()
        {
            var flags = 0;
            // The down limit is tested first, so the up limit is checked only when the tilt is not
            // below it. With MaxDownAngle -25, a tilt of -0.5 becomes about -0.436 and sets
            // TiltLimited.
            var downLimit = ((X87Single)MaxDownAngle * (X87Single)DegreesToRadians).F;
            if (downLimit > _tilt)
            {
                _tilt = downLimit;
                flags |= TiltLimited;
            }
            else
            {
                var upLimit = ((X87Single)MaxUpAngle * (X87Single)DegreesToRadians).F;
                if (upLimit < _tilt)
                {
                    _tilt = upLimit;
                    flags |= TiltLimited;
                }
            }

            // Takes off at most one full turn per call, before the sideways clamp. With the 90°
            // default, 7.0 wraps to about 0.717 and passes, while 3.0 is not wrapped and is
            // clamped to about 1.571 with TurnLimited set.
            if (_turn < -2 * Math.PI)
            {
                _turn = ((X87Single)_turn + (X87Single)(float)(2 * Math.PI)).F;
            }
            else if (_turn > 2 * Math.PI)
            {
                _turn = ((X87Single)_turn - (X87Single)(float)(2 * Math.PI)).F;
            }

            var sidewaysLimit = ((X87Single)MaxSidewaysAngle * (X87Single)DegreesToRadians).F;
            if (-sidewaysLimit > _turn)
            {
                _turn = -sidewaysLimit;
                flags |= TurnLimited;
            }
            else if (_turn > sidewaysLimit)
            {
                _turn = sidewaysLimit;
                flags |= TurnLimited;
            }

            // Both bits can be set together, giving 3.
            LimitFlags = flags;
        }

        private void PositionWeapon(int tick = int.MinValue)
        {
            // Only the first placement with a given tick takes the snapshot, so LastOrientation
            // stays the frame from before that tick.
            if (tick != _movedTick)
            {
                _movedTick = tick;
                _lastModelFrame = _modelFrame.ToArray();
            }

            var p = _paramFrame;
            // Each Sum below is one entry of _paramFrame × d, a rotation by the final turn alone,
            // so the holder turns but never tilts.
            var d = EngineEuler.Rotation(0f, 0f, _finalTurn);
            _modelFrame = new[]
            {
                Sum(p[0], d[0], d[6], p[2], d[3], p[1]),
                Sum(p[1], d[4], p[0], d[1], d[7], p[2]),
                Sum(p[1], d[5], p[0], d[2], d[8], p[2]),
                Sum(p[5], d[6], p[3], d[0], d[3], p[4]),
                Sum(p[4], d[4], p[5], d[7], p[3], d[1]),
                Sum(p[4], d[5], p[5], d[8], p[3], d[2]),
                Sum(d[6], p[8], d[0], p[6], p[7], d[3]),
                Sum(d[7], p[8], d[1], p[6], p[7], d[4]),
                Sum(d[8], p[8], d[2], p[6], p[7], d[5]),
            };
            var holder = Models?.Invoke(HolderModel);
            // Uses magic vertex 1 when the holder has it and vertex 0 otherwise; a missing holder
            // model is passed through as null.
            _mount = Igi2MagicVertex.Position(
                holder,
                holder is { } mh && mh.TryGetMagicVertex(1, out _) ? 1 : 0,
                _modelFrame, Position);

            // Each Sum below is one entry of _paramFrame × g, where g combines the final tilt and
            // the final turn.
            var g = EngineEuler.Rotation(_finalTilt, 0f, _finalTurn);
            _gunFrame = new[]
            {
                Sum(g[6], p[2], p[0], g[0], g[3], p[1]),
                Sum(p[0], g[1], p[1], g[4], g[7], p[2]),
                Sum(p[0], g[2], p[1], g[5], g[8], p[2]),
                Sum(g[6], p[5], p[3], g[0], g[3], p[4]),
                Sum(p[4], g[4], p[5], g[7], p[3], g[1]),
                Sum(p[4], g[5], p[5], g[8], p[3], g[2]),
                Sum(g[6], p[8], p[7], g[3], g[0], p[6]),
                Sum(p[7], g[4], g[7], p[8], g[1], p[6]),
                Sum(p[7], g[5], g[8], p[8], g[2], p[6]),
            };

            // The operator's view is bound to the seat only when a barrel model is bound.
            if (Operator is { } op && BarrelModel != null)
            {
                op.View.OverrideView(SeatPosition(), Rows(_gunFrame));
            }

            // The solids are re-posed only when some are bound and a model lookup exists, using
            // the turn-only holder frame.
            if (_solids.Count > 0)
            {
                var models = Models;
                if (models != null)
                {
                    Igi2CollisionWorld.Repose(
                        _solids,
                        models,
                        HolderModel,
                        Igi2Pose.FromMatrix(Position, Rows(_modelFrame)),
                        Magic);
                }
            }
        }

        /// <summary>The world position of the operator seat: the off-axes displacement of the
        /// aimed gun frame from the mount.</summary>
        /// <returns>The seat's world position.</returns>
        private Vector3d SeatPosition()
        {
            // The seat is the mount plus 819.2 times the third column and minus 2048 times the
            // second; with an identity frame and the mount at the origin, that gives (0, -2048,
            // 819.2).
            var f = _gunFrame;
            return new Vector3d(
                (((X87Single)f[2] * (X87Single)819.2f) - ((X87Single)f[1] * (X87Single)2048d) + ((X87Single)f[0] * (X87Single)0d) + (X87Single)_mount.X).Value,
                (((X87Single)f[5] * (X87Single)819.2f) - ((X87Single)f[4] * (X87Single)2048d) + ((X87Single)f[3] * (X87Single)0d) + (X87Single)_mount.Y).Value,
                (((X87Single)f[8] * (X87Single)819.2f) - ((X87Single)f[7] * (X87Single)2048d) + ((X87Single)f[6] * (X87Single)0d) + (X87Single)_mount.Z).Value);
        }

        private static float Sum(float a, float b, float c, float d, float e, float f)
        {
            // Gives a·b + c·d + e·f, one entry of a 3×3 product.
            return (((X87Single)a * (X87Single)b) + ((X87Single)c * (X87Single)d) + ((X87Single)e * (X87Single)f)).F;
        }

        private static Matrix3f Rows(float[] m)
        {
            // Copies the nine entries in order, so the first three become the first row.
            return new Matrix3f(m[0], m[1], m[2], m[3], m[4], m[5], m[6], m[7], m[8]);
        }

        public bool IsSaved => false;

        /// <summary>
        /// Before Prepare nothing is saved; afterwards the inventory is the only part, under the
        /// name "WeaponHandler".
        /// </summary>
        public IReadOnlyList<SavedPart> SavedParts
        {
            get
            {
                if (_firing is not { } firing)
                {
                    return Array.Empty<SavedPart>();
                }
                return new[] { new SavedPart("WeaponHandler", firing.Inventory, -1) };
            }
        }

        public void WriteState(StateWriter writer)
        {
        }

        public void ReadState(StateReader reader)
        {
        }

        /// <summary>
        /// The order matters: BindScriptParameters reads the values in this same sequence.
        /// </summary>
        private static readonly TaskParameter[] GeneratedScriptParameters =
        {
            new("Position", ScriptParamType.Real64x3),
            new("Orientation", ScriptParamType.Real32x3),
            new("Holder model", ScriptParamType.VarString),
            new("Weapon ID", ScriptParamType.VarString),
            new("Max up angle", ScriptParamType.Real32),
            new("Max down angle", ScriptParamType.Real32),
            new("Max sideways angle", ScriptParamType.Real32),
            new("Ammo", ScriptParamType.Int32),
        };

        /// <inheritdoc />
        protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

        /// <inheritdoc />
        protected override void BindScriptParameters(ScriptArgumentReader reader)
        {
            ArgumentNullException.ThrowIfNull(reader);
            // Reads happen in the declared parameter order; reading them in any other order would
            // shift every later value.
            Position = reader.ReadReal64x3();
            Orientation = reader.ReadReal32x9();
            HolderModel = reader.ReadString();
            WeaponId = reader.ReadString();
            MaxUpAngle = reader.ReadReal32();
            MaxDownAngle = reader.ReadReal32();
            MaxSidewaysAngle = reader.ReadReal32();
            Ammo = reader.ReadInt32();
        }

        /// <inheritdoc />
        public override bool TryGetScriptValue(string name, out object value)
        {
            // Answers all eight script parameters and passes any other name to the base task.
            switch (name)
            {
                case "Position":
                    value = Position;
                    return true;
                case "Orientation":
                    value = Orientation;
                    return true;
                case "Holder model":
                    value = HolderModel;
                    return true;
                case "Weapon ID":
                    value = WeaponId;
                    return true;
                case "Max up angle":
                    value = MaxUpAngle;
                    return true;
                case "Max down angle":
                    value = MaxDownAngle;
                    return true;
                case "Max sideways angle":
                    value = MaxSidewaysAngle;
                    return true;
                case "Ammo":
                    value = Ammo;
                    return true;
                default:
                    return base.TryGetScriptValue(name, out value);
            }
        }

        /// <inheritdoc />
        public override bool TrySetScriptValue(string name, object value)
        {
            switch (name)
            {
                // A value is taken only if its boxed type matches exactly, so an Ammo given as a
                // long returns false. Position and the angle limits are read every tick, but
                // Orientation, WeaponId and Ammo take effect only at the next Prepare.
                case "Position" when value is Vector3d v:
                    Position = v;
                    return true;
                case "Orientation" when value is Vector3f v:
                    Orientation = v;
                    return true;
                case "Holder model" when value is string v:
                    HolderModel = v;
                    return true;
                case "Weapon ID" when value is string v:
                    WeaponId = v;
                    return true;
                case "Max up angle" when value is float v:
                    MaxUpAngle = v;
                    return true;
                case "Max down angle" when value is float v:
                    MaxDownAngle = v;
                    return true;
                case "Max sideways angle" when value is float v:
                    MaxSidewaysAngle = v;
                    return true;
                case "Ammo" when value is int v:
                    Ammo = v;
                    return true;
                // A known name with a value of the wrong type returns false here rather than
                // falling through to the base task.
                case "Position":
                case "Orientation":
                case "Holder model":
                case "Weapon ID":
                case "Max up angle":
                case "Max down angle":
                case "Max sideways angle":
                case "Ammo":
                    return false;
                default:
                    return base.TrySetScriptValue(name, value);
            }
        }
    }
}
