/*
 * Represents a placed, climbable ladder whose model name, position and orientation come from
 * script parameters or from an attach placement. Prepare turns the orientation into a rotation
 * frame and derives Steps from the model's magic points. EvaluateActivate tests the viewer against
 * two activation zones, one along the ladder's side and one past its top. Each zone is gated by a
 * line-of-sight probe in IsClear before the ladder is taken and the climber is told which end it
 * used. Prepare reads Models, so Steps stays 0 if no model lookup is set when it runs.
 */
using System;
using System.Collections.Generic;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Engine.Titles;
using FentaTec.Formats.World;
using FentaTec.Game.Igi2.Collision;
using FentaTec.Game.Igi2.Detection;
using FentaTec.Game.Igi2.World;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi2.Interaction
{
    /// <summary>
    /// A climbable ladder. Its step count comes from the span between magic
    /// points 2 and 3 of its model, and magic point 1 marks its top.
    /// </summary>
    public sealed class Igi2LadderTask : Igi2Task, IIgi2PlacedTask, IIgi2Ladder, IIgi2Activatable, IAttachParent
    {
        public const string TypeName = "Ladder";

        /// <summary>Steps per unit of the span between magic points 2 and 3.</summary>
        public const double StepsPerUnit = 0.0008138020833333334;

        /// <summary>The sight groups the clearance probe is tested against.</summary>
        public const uint SightGroups = (1u << 1) | (1u << 27);

        [ScriptParam(ScriptParamType.VarString, "Model")]
        public string Model { get; set; } = string.Empty;

        [ScriptParam(ScriptParamType.Real64x3, "Position")]
        public Vector3d Position { get; set; }

        [ScriptParam(ScriptParamType.Real32x9, "Orientation")]
        public Vector3f Orientation { get; set; }

        /// <summary>
        /// Set only by FromAttachPoint. While true, Prepare keeps the placement's frame instead of
        /// rebuilding it from Orientation.
        /// </summary>
        private bool _isFramed;
        /// <summary>
        /// Nine-float rotation. EvaluateActivate reads entries 0, 3, 6 as one axis and entries 1,
        /// 4, 7 as another, so it needs at least nine entries.
        /// </summary>
        private float[] _frame = EngineEuler.Rotation(0f, 0f, 0f);

        public int Steps { get; private set; }

        public IReadOnlyList<float> Frame { get { return _frame; } }

        /// <summary>
        /// The attach properties return the ladder's own Position and current frame array, so
        /// anything attached follows the ladder after each Prepare.
        /// </summary>
        public Vector3d AttachPosition { get { return Position; } }

        public IReadOnlyList<float> AttachOrientation { get { return _frame; } }

        /// <summary>The level's model store, injected by the level services
        /// call.</summary>
        [LevelService]
        public Func<string, MefModel> Models { get; set; }

        /// <summary>The level's sight table, for the activation clearance
        /// probe.</summary>
        public Igi2DetectionWorld Sight { get; set; }

        public Vector3d Centre
        {
            get { return Position; }
        }

        /// <summary>The model's marker bound, or 0 without one.</summary>
        public float Radius
        {
            get
            {
                MefModel model = Models == null ? null : Models(Model);
                return model == null ? 0f : model.NativeMarkerBound;
            }
        }

        public Igi2ActivateKind Kind
        {
            get { return Igi2ActivateKind.Ladder; }
        }

        public Func<object, bool> IsOwnSolid { get; set; }

        /// <summary>
        /// Builds a ladder from a magic placement and prepares it immediately with the given model
        /// lookup. The IsOwnSolid delegate compares against placement.Solid, so the clearance probe
        /// ignores the ladder's own collision.
        /// </summary>
        public static Igi2LadderTask FromAttachPoint(Igi2MagicPlacement placement,
            Func<string, MefModel> models)
        {
            if (placement == null)
            {
                throw new ArgumentNullException("placement");
            }

            Igi2LadderTask ladder = new Igi2LadderTask
            {
                Model = placement.Type.Model,
                Position = placement.Pose.Position,
                Models = models,
                IsOwnSolid = delegate(object owner)
                {
                    return owner.Equals(placement.Solid);
                },
                _isFramed = true,
                _frame = placement.Pose.ToArray()
            };
            ladder.Prepare();
            return ladder;
        }

        /// <summary>Orientation → frame and Steps from the model.</summary>
        public void Prepare()
        {
            if (!_isFramed)
            {
                _frame = EngineEuler.Rotation(Orientation.X, Orientation.Y, Orientation.Z);
            }
            MefModel model = Models == null ? null : Models(Model);
            Vector3f bottom = default(Vector3f);
            Vector3f top = default(Vector3f);
            if (model != null)
            {
                model.TryGetMagicVertex(2, out bottom);
                model.TryGetMagicVertex(3, out top);
            }
            float span = X87Single.Abs(bottom.Z - top.Z).F;
            Steps = (int)(span * (float)StepsPerUnit);
        }

        /// <summary>
        /// Maps the model's magic vertex through the current frame and Position into world space. A
        /// missing lookup passes a null model.
        /// </summary>
        public Vector3d MagicVertex(int index)
        {
            return Igi2MagicVertex.Position(Models == null ? null : Models(Model),
                index, _frame, Position);
        }

        /// <summary>
        /// Runs two independent checks, side then top, and both may call Take in one call. The top
        /// check runs even after the side branch has taken the ladder.
        /// </summary>
        public void EvaluateActivate(Igi2EvaluateActivate context)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }

            float[] frame = _frame;
            Vector3d view = context.ViewPosition;
            // The eye offset from the ladder base is projected onto frame axes 0/3/6 (right) and
            // 1/4/7 (forward).
            X87Single deltaX = (X87Single)view.X - (X87Single)Position.X;
            X87Single deltaY = (X87Single)view.Y - (X87Single)Position.Y;
            X87Single deltaZ = (X87Single)view.Z - (X87Single)Position.Z;
            X87Single right = (X87Single)frame[6] * deltaZ + (X87Single)frame[3] * deltaY + (X87Single)frame[0] * deltaX;
            X87Single forward = (X87Single)frame[4] * deltaY + (X87Single)frame[7] * deltaZ + (X87Single)frame[1] * deltaX;

            // The effective window is forward between -3072 and 6144 and right within ±2867.2. For
            // example, forward 5000 and right 1000 pass, while forward -4000 fails.
            if ((forward.Value >= 0d
                    ? forward.Value < 6144d && forward.Value < 8192d
                    : forward.Value > -3072d && -forward.Value < 8192d)
                && right.Value > -2867.2 && right.Value < 2867.2)
            {
                IReadOnlyList<float> forwardAxis = context.ViewOrientation;
                // The view axis (view orientation entries 1, 4, 7) is flipped when the eye is on
                // the negative forward side. It is then compared with the negated ladder axis
                // 1/4/7. The angle must be under the limit and the eye must be below magic point
                // 1.
                float sign = forward.Value < 0d ? -1f : 1f;
                Vector3f forwardWorld = new Vector3f(
                    forwardAxis[1] * sign, forwardAxis[4] * sign, forwardAxis[7] * sign);
                Vector3f upWorld = new Vector3f(-frame[1], -frame[4], -frame[7]);
                Vector3d magic1 = MagicVertex(1);
                if (Igi2Pose.Angle(forwardWorld, upWorld) < 0.7853982f &&
                    view.Z < magic1.Z)
                {
                    // The eye must also be above the base, and the probe targets the ladder's X
                    // and Y at eye height.
                    if (view.Z > Position.Z)
                    {
                        if (!IsClear(context, new Vector3d(Position.X, Position.Y, view.Z)))
                        {
                            return;
                        }
                        // The side branch marks the climber as entering from the bottom.
                        context.Take(this);
                        IIgi2LadderClimber climber = context.Activator as IIgi2LadderClimber;
                        if (climber != null)
                        {
                            climber.IsLadderActivateTop = false;
                        }
                    }
                }
            }

            // Projects the eye's offset from magic point 1 onto frame axis 1/4/7. A negative value
            // places the viewer on the negative side of that axis through the top, and
            // context.Resolve must also accept the top point.
            Vector3d top = MagicVertex(1);
            X87Single height = (X87Single)frame[4] * ((X87Single)view.Y - (X87Single)top.Y)
                + (X87Single)frame[7] * ((X87Single)view.Z - (X87Single)top.Z)
                + (X87Single)frame[1] * ((X87Single)view.X - (X87Single)top.X);
            if (height.Value < 0d && context.Resolve(top, this))
            {
                if (!IsClear(context, top))
                {
                    return;
                }
                context.Take(this);
                IIgi2LadderClimber climber = context.Activator as IIgi2LadderClimber;
                if (climber != null)
                {
                    // The top branch marks the climber as entering from the top.
                    climber.IsLadderActivateTop = true;
                }
            }
        }

        /// <summary>
        /// Probes from the eye to the target against SightGroups, skipping hits owned by the
        /// activator and by the ladder itself. The ladder's own hits are found through IsOwnSolid
        /// when it is set, otherwise by a collision owner whose LevelId equals Id. The path counts
        /// as clear only if LineOfSight returns true and the hit fraction is exactly 1. A null
        /// Sight counts as clear. A blocked probe calls context.Clear before returning false.
        /// </summary>
        private bool IsClear(Igi2EvaluateActivate context, Vector3d to)
        {
            object human = context.Activator;
            Igi2DetectionWorld sight = Sight;
            float fraction;
            bool clear = sight == null || (sight.LineOfSight(context.ViewPosition, to,
                        SightGroups, delegate(object owner)
                        {
                            if (owner == human)
                            {
                                return true;
                            }
                            if (IsOwnSolid != null)
                            {
                                return IsOwnSolid(owner);
                            }
                            Igi2CollisionOwner collisionOwner = owner as Igi2CollisionOwner;
                            return collisionOwner != null && collisionOwner.LevelId == Id;
                        }, out fraction) && fraction == 1f);
            if (!clear)
            {
                context.Clear();
            }
            return clear;
        }

        /// <summary>
        /// Position and Orientation box to non-null values, so those names return true, and Model
        /// returns true even when empty. Unknown names return false.
        /// </summary>
        public bool TryGetValue(string name, out object value)
        {
            switch (name)
            {
                case "Position": value = Position; break;
                case "Orientation": value = Orientation; break;
                case "Model": value = Model; break;
                default: value = null; break;
            }
            return value != null;
        }

        protected override void OnParsed()
        {
            Prepare();
        }

        /// <summary>
        /// Models is replaced only when the catalogue supplies a model lookup, so a lookup given to
        /// FromAttachPoint survives otherwise.
        /// </summary>
        protected override void BindLevelServices(IServiceCatalog services)
        {
            if (services == null)
            {
                throw new ArgumentNullException("services");
            }

            base.BindLevelServices(services);
            Func<string, MefModel> models;
            if (services.TryGet<Func<string, MefModel>>(out models))
            {
                Models = models;
            }
        }
        /// <summary>
        /// The table's order must match BindScriptParameters, which reads Model, Position, then
        /// Orientation in sequence.
        /// </summary>
        private static readonly TaskParameter[] GeneratedScriptParameters = new TaskParameter[] { new TaskParameter("Model", ScriptParamType.VarString), new TaskParameter("Position", ScriptParamType.Real64x3), new TaskParameter("Orientation", ScriptParamType.Real32x9), };
        protected override IReadOnlyList<TaskParameter> ScriptParameters { get { return GeneratedScriptParameters; } }
        protected override void BindScriptParameters(ScriptArgumentReader reader)
        {
            if (reader == null) throw new ArgumentNullException("reader");
            Model = reader.ReadString();
            Position = reader.ReadReal64x3();
            Orientation = reader.ReadReal32x9();
        }

        public override bool TryGetScriptValue(string name, out object value)
        {
            switch (name)
            {
                case "Model": value = Model; return true;
                case "Position": value = Position; return true;
                case "Orientation": value = Orientation; return true;
            }
            return base.TryGetScriptValue(name, out value);
        }

        /// <summary>
        /// Only exact value types are accepted, and anything else returns false. Setting
        /// Orientation does not rebuild the frame or Steps until Prepare runs again.
        /// </summary>
        public override bool TrySetScriptValue(string name, object value)
        {
            switch (name)
            {
                case "Model": { string typed = value as string; if (typed != null) { Model = typed; return true; } return false; }
                case "Position": if (value is Vector3d) { Vector3d typed = (Vector3d)value; Position = typed; return true; } return false;
                case "Orientation": if (value is Vector3f) { Vector3f typed = (Vector3f)value; Orientation = typed; return true; } return false;
            }
            return base.TrySetScriptValue(name, value);
        }
    }
}
