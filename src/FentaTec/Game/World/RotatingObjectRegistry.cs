using System.Collections.Generic;
using FentaTec.Game.Level;
using FentaTec.Scripting.Expressions;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.World
{
    /// <summary>
    /// Registry of placed rotating-object set pieces (<c>RotatingObjectTask</c>) plus the
    /// known radar dishes, indexed by placement, owning task and model name so a weapon
    /// hit on a dish can stop its rotation.
    /// </summary>
    public sealed class RotatingObjectRegistry : ILevelReset, Saves.ISavedStateSource
    {
        private const string RadarDishTaskType = "TASKTYPE_RADARDISH";

        // Fired each time a walked rotating-object set piece ticks, with the ticked set piece.
        // Null = no per-update observer.
        private System.Action<PlacedRotatingObject>? _ticked;

        private readonly List<PlacedRotatingObject> _objects = new List<PlacedRotatingObject>();

        // Set-pieces a live task already drives through the per-update walker.
        // Tick() must not double-drive them.
        private readonly HashSet<PlacedRotatingObject> _walked = new HashSet<PlacedRotatingObject>();
        /// <summary>
        /// Keyed by reference, so two equal-looking placements stay distinct set pieces.
        /// </summary>
        private readonly Dictionary<WorldPlacement, PlacedRotatingObject> _byPlacement =
            new Dictionary<WorldPlacement, PlacedRotatingObject>(ReferenceEqualityComparer.Instance);
        /// <summary>
        /// Later adds with the same owner and model overwrite earlier ones; draw lookups by owner
        /// and model see only the last one added.
        /// </summary>
        private readonly Dictionary<(Engine.Tasks.GameTask Owner, string ModelName), PlacedRotatingObject> _byOwnerAndModel =
            new Dictionary<(Engine.Tasks.GameTask, string), PlacedRotatingObject>();
        private readonly Dictionary<Engine.Tasks.GameTask, PlacedRotatingObject> _byTask =
            new Dictionary<Engine.Tasks.GameTask, PlacedRotatingObject>();
        private readonly LevelExpressionRuntime? _expressions;

        public RotatingObjectRegistry(LevelExpressionRuntime? expressions = null)
        {
            _expressions = expressions;
        }

        /// <summary>How many rotating-object set pieces this level carries.</summary>
        public int Count => _objects.Count;

        /// <summary>The placed rotating-object set pieces, in placement order.</summary>
        public IReadOnlyList<PlacedRotatingObject> Objects => _objects;

        /// <summary>
        /// Positional sources for rotating objects carrying a rotation sound, each gated
        /// on its owning task being active.
        /// </summary>
        public IEnumerable<VehicleSoundSource> SoundSources()
        {
            foreach (PlacedRotatingObject obj in _objects)
            {
                // An empty sound name means the set piece is silent and yields no source.
                if (obj.Sound.Length == 0) continue;
                if (!ConditionalContainerGate.IsTaskActive(obj.Placement.Owner)) continue;
                // Position is scaled by 4096 to match the world units used elsewhere, e.g. 1.5
                // becomes 6144.
                yield return new VehicleSoundSource(obj.Placement.Owner, obj.Sound,
                    obj.Placement.Position * 4096d, obj.SoundLevel,
                    0f, 0f, true, obj);
            }
        }

        /// <summary>
        /// Whether <paramref name="modelName"/> is the name of a known radar dish model.
        /// </summary>
        public static bool IsKnownRadarDishModel(string modelName)
            => !string.IsNullOrEmpty(modelName) && KnownRadarDishes.ContainsKey(modelName);

        // Known radar dish models with their rotation speed (deg/s) and the acceleration
        // that ramps it, used when the MAGIC data has no entry for the model.
        private static readonly Dictionary<string, (float Speed, float Acceleration)> KnownRadarDishes =
            new Dictionary<string, (float, float)>(StringComparer.OrdinalIgnoreCase)
            {
                ["436_02_1"] = (90f, 15f),
                ["241_02_1"] = (35f, 15f),
                ["433_03_1"] = (320f, 15f),
                ["451_03_1"] = (520f, 12f),
                ["243_02_1"] = (999f, 900f),
            };

        /// <summary>
        /// Populates a registry from <paramref name="placements"/>, promoting each
        /// rotating-object set piece (a level-owned roto) and each placement whose
        /// MAGIC <c>TaskType</c> is <c>TASKTYPE_RADARDISH</c>, else a placement of a
        /// known radar-dish model (fallback when the MAGIC block doesn't carry the type).
        /// <paramref name="variables"/> backs an expression runtime when none is given.
        /// </summary>
        public static RotatingObjectRegistry Build(
            Engine.Tasks.GameTask root,
            IEnumerable<WorldPlacement> placements,
            Engine.Tasks.ScriptVarRegistry? variables = null,
            MagicObjectRegistry? magic = null,
            LevelExpressionRuntime? expressions = null)
        {
            ArgumentNullException.ThrowIfNull(root);
            ArgumentNullException.ThrowIfNull(placements);
            // A given runtime wins; otherwise one is built only when variables exist, and null
            // leaves every OnExpression unevaluated.
            expressions ??= variables is not null ? new LevelExpressionRuntime(variables) : null;

            var registry = new RotatingObjectRegistry(expressions);
            foreach (WorldPlacement placement in placements)
            {
                // Live rotating-object task — promote it directly.
                if (!placement.IsAttached && placement.Owner is RotatingObjectTask rot)
                {
                    registry.Add(new PlacedRotatingObject(placement,
                        rot.DegreesPerSecondX, rot.DegreesPerSecondY, rot.DegreesPerSecondZ,
                        rot.AccelerationX, rot.AccelerationY, rot.AccelerationZ,
                        rot.OnExpression, isActive: true, sound: rot.RotateSound)
                        { IsRotatingObjectTask = true, IsDestructable = rot.IsDestructable });
                    continue;
                }

                // Radar-dish detection tries the placement's own task type, then the MAGIC
                // definition, then the known-model table, stopping at the first match.
                bool isRadarDish = string.Equals(placement.MagicTaskTypeName, RadarDishTaskType, StringComparison.Ordinal);
                if (!isRadarDish && magic is not null &&
                    magic.TryGet(placement.Instance.Name, out MagicObjectDefinition def))
                    isRadarDish = string.Equals(magic.TaskTypeName(def.TaskType), RadarDishTaskType, StringComparison.Ordinal);
                if (!isRadarDish && IsKnownRadarDishModel(placement.Instance.Name))
                    isRadarDish = true;
                // Promote radar dishes into the registry as well.
                if (isRadarDish)
                {
                    // Defaults used when MAGIC has the model but leaves speed or acceleration at
                    // zero or below.
                    float speed = 90f, acceleration = 15f;
                    // MAGIC properties drive speed, acceleration and sound; the known-dish
                    // table is used only when the model has no MAGIC entry.
                    string? leafSound = null;
                    if (magic is not null && magic.TryGet(placement.Instance.Name, out MagicObjectDefinition dishDef))
                    {
                        if (dishDef.Speed > 0) speed = dishDef.Speed;
                        if (dishDef.Acceleration > 0) acceleration = dishDef.Acceleration;
                        if (!string.IsNullOrEmpty(dishDef.Sound)) leafSound = dishDef.Sound;
                    }
                    else if (KnownRadarDishes.TryGetValue(placement.Instance.Name, out (float s, float a) known))
                    { speed = known.s; acceleration = known.a; }
                    // A dish with no MAGIC sound falls back to the shared dish sound, so every
                    // dish loops a sound.
                    var defSound = leafSound ?? "radardishsounds";
                    // Dishes spin only about Z, with no OnExpression, so Tick drives them from
                    // IsActive alone.
                    var dishObj = new PlacedRotatingObject(placement, 0f, 0f, speed, 0f, 0f, acceleration,
                        string.Empty, isActive: true, sound: defSound);
                    registry.Add(dishObj);
                }
            }
            return registry;
        }

        public void Add(PlacedRotatingObject obj)
        {
            ArgumentNullException.ThrowIfNull(obj);
            _objects.Add(obj);
            _byPlacement[obj.Placement] = obj;
            _byOwnerAndModel[(obj.Owner, obj.Placement.Instance.Name)] = obj;
            // TryAdd keeps the first set piece per owner, so an owner with several promoted
            // placements resolves to its first one in weapon hits, saves and task draw lookups.
            _byTask.TryAdd(obj.Owner, obj);
            // Tells the owning task its placements changed once the set piece is indexed under
            // every key.
            obj.Owner.PlacementsChanged();
        }

        /// <summary>Whether a level-owned rotating-object task already feeds this placement.</summary>
        public bool Claims(WorldPlacement placement)
            => _byPlacement.ContainsKey(placement)
                || (_byTask.TryGetValue(placement.Owner, out PlacedRotatingObject? lifted) && lifted.IsRotatingObjectTask);

        /// <summary>
        /// Weapon hit on a set piece: the one registered for <paramref name="placement"/>,
        /// else the rotating-object task registered for <paramref name="owner"/>, stops
        /// its rotation.
        /// </summary>
        public void WeaponHit(Engine.Tasks.GameTask owner, WorldPlacement? placement)
        {
            // A registered placement takes priority; the owner lookup only applies to task-driven
            // set pieces, so a hit on an unregistered part of a plain dish does nothing.
            if (placement is not null && _byPlacement.TryGetValue(placement, out PlacedRotatingObject? obj))
            {
                obj.WeaponHit();
                return;
            }
            if (owner is not null && _byTask.TryGetValue(owner, out PlacedRotatingObject? lifted) &&
                lifted.IsRotatingObjectTask)
                lifted.WeaponHit();
        }

        /// <summary>Binds the live rotating-object tasks of the walker to their set-pieces.</summary>
        public void AttachTo(LevelUpdateWalker walker, Action<PlacedRotatingObject>? ticked = null)
        {
            ArgumentNullException.ThrowIfNull(walker);
            foreach (PlacedRotatingObject obj in _objects)
            {
                // Only bind rotating-object tasks actually run by this walker.
                if (obj.IsRotatingObjectTask && LevelTaskClass.TryAs<RotatingObjectTask>(obj.Owner, walker, out RotatingObjectTask? roto))
                {
                    _walked.Add(obj);
                    roto.Rotators = this;
                    roto.Rotator = obj;
                }
            }
            // The observer is replaced on every attach, including with null.
            _ticked = ticked;
        }

        /// <summary>Called by <see cref="RotatingObjectTask"/> per live tick: steps the set-piece
        /// and notifies the observer.</summary>
        internal void RunFromWalk(PlacedRotatingObject obj)
        {
            StepRotatingObject(obj);
            _ticked?.Invoke(obj);
        }

        public void Tick()
        {
            foreach (PlacedRotatingObject obj in _objects)
                // A walked set-piece was already driven through the per-update walker —
                // it must not advance a second time.
                if (!_walked.Contains(obj))
                {
                    // Task-driven set pieces go through the same step as the walker path, so both
                    // honour OnExpression identically.
                    if (obj.IsRotatingObjectTask)
                    {
                        StepRotatingObject(obj);
                    }
                    else
                    {
                        bool isActive = true;
                        // Without a runtime the expression is ignored and the stored IsActive
                        // decides.
                        if (!string.IsNullOrEmpty(obj.OnExpression) && _expressions is not null)
                        {
                            isActive = _expressions.EvaluateCondition(obj.OnExpression, true, obj.Owner);
                        }
                        else
                        {
                            isActive = obj.IsActive;
                        }
                        obj.Tick(isActive);
                    }
                }
        }

        /// <summary>
        /// Draw pose for a registered placement this frame: its position and its
        /// presented orientation. False when the placement is not a registered set-piece.
        /// </summary>
        public bool TryGetDrawTransform(WorldPlacement placement, float tickFraction, bool smooth,
            out FentaTec.Core.Numerics.Vector3d position,
            out FentaTec.Core.Numerics.Matrix3f orientation)
        {
            ArgumentNullException.ThrowIfNull(placement);
            if (_byPlacement.TryGetValue(placement, out PlacedRotatingObject? obj)
                || (_byTask.ContainsKey(placement.Owner)
                    && _byOwnerAndModel.TryGetValue((placement.Owner, placement.Instance.Name), out obj)))
            {
                position = obj.Position;
                orientation = obj.PresentedOrientation(tickFraction, smooth);
                return true;
            }
            position = default;
            orientation = default;
            return false;
        }

        public bool TryGetDrawTransform(
            Engine.Tasks.GameTask task,
            float tickFraction,
            bool smooth,
            out FentaTec.Core.Numerics.Vector3d position,
            out FentaTec.Core.Numerics.Matrix3f orientation)
        {
            ArgumentNullException.ThrowIfNull(task);
            if (_byTask.TryGetValue(task, out PlacedRotatingObject? obj))
            {
                position = obj.Position;
                orientation = obj.PresentedOrientation(tickFraction, smooth);
                return true;
            }
            position = default;
            orientation = default;
            return false;
        }

        private void StepRotatingObject(PlacedRotatingObject obj)
        {
            // True means the OnExpression evaluated false, so the set piece loses power; with no
            // runtime or a blank expression it stays powered.
            bool powerShared = _expressions != null
                && !string.IsNullOrWhiteSpace(obj.OnExpression)
                && !_expressions.EvaluateCondition(obj.OnExpression!, true, obj.Owner);
            obj.TickRotatingObject(powerShared);
        }

        public void MarkLevelStart()
        {
            foreach (PlacedRotatingObject obj in _objects)
                obj.MarkLevelStart();
        }

        public void ResetToLevelStart(ObjectCollisionIndex? solids)
        {
            foreach (PlacedRotatingObject obj in _objects)
                obj.ResetToLevelStart();
            // Collision is re-seated only after every set piece has its level-start bearing back.
            if (solids is not null)
                ApplyCollision(solids);
        }

        /// <summary>
        /// Saved rotation/hit state per set-piece task. When <paramref name="solids"/> is
        /// given, restoring also re-seats the set-piece's collision at its restored bearing.
        /// </summary>
        public System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<Engine.Tasks.GameTask, Saves.ISavedState>> SavedStates(
            ObjectCollisionIndex? solids)
            => _byTask.Select(pair => new System.Collections.Generic.KeyValuePair<
                Engine.Tasks.GameTask, Saves.ISavedState>(
                pair.Key,
                solids is null ? pair.Value : new Saves.SavedStateThen(pair.Value,
                    () => ApplyCollision(solids, pair.Value))));

        /// <summary>
        /// Returns whether the collision index actually moved the placement.
        /// </summary>
        public static bool ApplyCollision(ObjectCollisionIndex solids, PlacedRotatingObject obj)
        {
            ArgumentNullException.ThrowIfNull(solids);
            ArgumentNullException.ThrowIfNull(obj);
            // The shared transform authority owns both placement collision and the
            // authored CSG brush wrappers of rotating set-pieces.
            return solids.UpdateTransform(obj.Placement, obj.Position, obj.CurrentOrientation);
        }

        /// <summary>
        /// Re-syncs placement collision for every registered set-piece. Returns the count
        /// whose collision moved.
        /// </summary>
        public int ApplyCollision(ObjectCollisionIndex solids)
        {
            ArgumentNullException.ThrowIfNull(solids);
            int moved = 0;
            foreach (PlacedRotatingObject obj in _objects)
                if (solids.UpdateTransform(obj.Placement, obj.Position, obj.CurrentOrientation))
                    moved++;
            return moved;
        }
    }
}
