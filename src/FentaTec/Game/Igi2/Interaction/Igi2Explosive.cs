/*
 * Models a destructible explosive that goes from intact, through an optional countdown, to
 * exploded. Weapon and explosion hits add to a damage total. Crossing the damage limit sets a
 * delay that Run counts down once per call before setting off the blast. A level script expression
 * or Trigger can force the blast at once. Exploding swaps the collision mesh to the destroyed
 * model and, when fireballs are configured, spawns an explosion in the attached explosion world.
 * Reset loads the damage limits, so before it runs the limit is zero, and ExplosionHit does
 * nothing until Bind supplies at least one solid.
 */
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Formats.World;
using FentaTec.Game.Igi2.Collision;
using FentaTec.Game.Igi2.Flow;
using FentaTec.Game.Igi2.Humans;
using FentaTec.Game.Igi2.Saves;
using FentaTec.Game.Igi2.Weapons;
using FentaTec.Game.Saves;
using FentaTec.Scripting.Expressions;

namespace FentaTec.Game.Igi2.Interaction;

/// <summary>The behaviour engine of <c>ArgumentType.Explosive</c>.</summary>
public sealed class Igi2Explosive
{
    public const string FragmentModel = "1009_01_1";
    public const float BurnRange = 6144.0F;
    public const int AiEvent = 20;
    public const int AiEventFlags = 1026;
    public const float AiEventRange = 307200.0F;

    private readonly IIgi2ExplosiveParameters _parameters;
    private readonly GameTask _owner;
    private byte _isExploded;
    /// <summary>
    /// Set to 1 by Trigger or by a nonzero script result; while it is nonzero, Run explodes
    /// whatever the delay is.
    /// </summary>
    private byte _isExplode;
    private float _damage;
    private float _maxDamage;
    private float _explosionDamage;
    /// <summary>
    /// -1 means no countdown and 0 means explode on the next Run. A positive value drops by one per
    /// Run, and the blast comes on the first Run that finds it at zero.
    /// </summary>
    private int _delay = -1;
    private float[] _frame = EngineEuler.Rotation(0.0F, 0.0F, 0.0F);
    private LevelExpression? _expression;
    private IReadOnlyList<Igi2RigidObject> _solids = Array.Empty<Igi2RigidObject>();

    public string Model { get; private set; } = string.Empty;

    public Igi2Explosive(IIgi2ExplosiveParameters parameters, GameTask owner)
    {
        _parameters = parameters ?? throw new ArgumentNullException(nameof(parameters));
        _owner = owner ?? throw new ArgumentNullException(nameof(owner));
    }

    public bool IsExploded => _isExploded != 0;

    public float Damage => _damage;

    public int Delay => _delay;

    public IReadOnlyList<float> Frame => _frame;

    public Func<string, MefModel?>? Models { get; set; }

    public Igi2ExplosionWorld? Explosions { get; set; }

    /// <summary>
    /// The first solid is treated as the explosive's own body: its bounding radius sizes explosion
    /// hits, and SetExploded gives it the destroyed mesh.
    /// </summary>
    public void Bind(IReadOnlyList<Igi2RigidObject> solids)
    {
        _solids = solids ?? throw new ArgumentNullException(nameof(solids));
        if (solids.Count > 0 && solids[0].Owner is Igi2CollisionOwner { Depth: 0 }) // the level mesh.
            solids[0].Handler = _owner;
    }

    /// <summary>
    /// A supplied frame is copied with ToArray, so later changes to the caller's list do not move
    /// the explosive; without one, the frame is rebuilt from the Euler orientation parameters.
    /// </summary>
    public void Reset(IReadOnlyList<float>? frame = null)
    {
        Model = _parameters.Model;
        var orientation = _parameters.Orientation;
        _frame = frame is null
            ? EngineEuler.Rotation(orientation.X, orientation.Y, orientation.Z)
            : frame.ToArray();
        _isExplode = 0;
        _isExploded = 0;
        _damage = 0.0F;
        _delay = -1;
        _maxDamage = _parameters.DamageScale;
        _explosionDamage = _parameters.ExplosionDamageScale;
    }

    // SM_Explosive::Runtime: explode when intact; explode at once for expression one or delay zero.
    public void Run(Igi2LevelRun? level)
    {
        if (_isExploded != 0)
            return;
        // The script is compiled once and cached; a non-empty expression overwrites _isExplode on
        // every call, including a value set by Trigger.
        if (level is not null && _parameters.ExplosionScript.Length != 0)
        {
            _expression ??= Igi2LevelExpressions.Create(_parameters.ExplosionScript, _owner.Name, level.Natives);
            if (!_expression.IsEmpty)
                _isExplode = (byte)LevelExpression.Truncate(level.Evaluate(_expression));
        }
        // With no trigger, a negative delay is idle and a positive one ticks down; e.g. a delay of
        // 2 becomes 1, then 0, and the third call explodes.
        if (_isExplode == 0 && _delay != 0)
        {
            if (_delay > 0)
                _delay--;
            return;
        }
        Explode();
        if (Models?.Invoke(_parameters.DestroyedModel) is not null && _delay > 0)
            _delay--;
    }

    // ONSCRIPT FireExplosiveIn1(void) { isExplode = 1; }.
    public void Trigger() => _isExplode = 1;

    public void WeaponHit(in Igi2WeaponHit hit, object? target)
    {
        // A negative damage limit makes hits do nothing, though Trigger, the script or a restored
        // delay can still set it off.
        if (_isExploded != 0 || _maxDamage < 0.0F)
            return;
        // Only ammo flagged for accuracy scoring credits the shooter with a hit on the target.
        if (hit.Shooter is Igi2Human human && hit.AmmoType is { UsedForAccuracyScore: true })
            human.HitByYou(target);
        WeaponHit(hit.Damage);
    }

    public void WeaponHit(float damage)
    {
        if (_isExploded != 0 || _maxDamage < 0.0F)
            return;
        // Damage is summed in x87 single precision; reaching the limit sets delay 0, so the blast
        // happens on the next Run, not here.
        _damage = ((X87Single)damage + (X87Single)_damage).F;
        if (_damage >= _maxDamage)
            _delay = 0;
    }

    public void ExplosionHit(in Igi2ExplosionHit hit)
    {
        if (_isExploded != 0 || _solids.Count == 0 || _maxDamage < 0.0F)
            return;
        // Reaching the limit starts a countdown of ExplosionDelay times 30 Run calls, e.g. a delay
        // of 0.5 gives 15.
        _damage = (hit.Resolve(_parameters.Position, _solids[0].BoundingRadius, _owner) + (X87Single)_damage).F;
        if (_damage >= _maxDamage)
            _delay = X87Single.ToInt32((X87Single)_parameters.ExplosionDelay * (X87Single)30.0D);
    }

    public void ExportVars(ScriptVarRegistry variables)
    {
        ArgumentNullException.ThrowIfNull(variables);
        // A script write keeps only the low byte; a nonzero write marks the explosive exploded
        // without swapping its model.
        variables.BindInt(_owner, "isExploded", () => _isExploded, value => _isExploded = (byte)value, 1);
    }

    private void Explode()
    {
        // SetExploded runs first, so the Model read for the anchor below is already the destroyed
        // model whenever that model loads.
        SetExploded();
        var fragments = _parameters.ExplosionFireballs;
        // With zero or negative fireballs or no explosion world, nothing is spawned, but the
        // explosive still counts as exploded.
        if (fragments <= 0 || Explosions is not { } explosions)
            return;
        // the fragment anchor: the vertex with index 0 in the current model.
        var anchor = Igi2MagicVertex.Position(Models?.Invoke(Model), 0, _frame, _parameters.Position);
        // e.g. an ExplosionRadius of 2.5 becomes 10240.
        explosions.New(anchor, 1, 0, _explosionDamage,
            ((X87Single)_parameters.ExplosionRadius * (X87Single)4096.0D).F, // metres to IGI 2 units, on x87 floats.
            ((X87Single)_parameters.ExplosionFalloffRadius * (X87Single)4096.0D).F, BurnRange,
            _parameters.ExplosionFragments, fragments, null, FragmentModel, _parameters.ExplosionSound,
            AiEvent, AiEventFlags, AiEventRange, null, null, Igi2ExplosionFalloff.Linear);
    }

    public void SetExploded()
    {
        // The mesh is swapped only when the destroyed model loads, differs from the current model
        // and a solid is bound, so repeated calls do not rebuild it; _isExploded is set even if
        // the model cannot be loaded.
        if (Models?.Invoke(_parameters.DestroyedModel) is { } destroyed)
        {
            if (!string.Equals(Model, _parameters.DestroyedModel, StringComparison.Ordinal) && _solids.Count > 0)
            {
                var meshes = Igi2CollisionWorld.Meshes(destroyed);
                if (meshes is not null)
                    _solids[0].ChangeModel(meshes, destroyed.NativeMarkerBound);
            }
            Model = _parameters.DestroyedModel;
        }
        _isExploded = 1;
    }

    public void WriteState(StateWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        Igi2ModelObjState.Write(writer, _parameters.Position, _frame, isInWorld: true);
        writer.Bool(_isExploded != 0);
        writer.Bool(_isExplode != 0);
        writer.Real(_damage);
        writer.Int(_delay);
    }

    public void ReadState(StateReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        // Fields are read in the order WriteState writes them; the result of this read is not
        // used.
        Igi2ModelObjState.Read(reader);
        var exploded = reader.Bool();
        var explode = reader.Bool();
        var damage = reader.Real();
        Restore(exploded, explode, damage, reader.Int());
    }

    public void Restore(bool exploded, bool explode, float damage, int delay)
    {
        // An exploded state goes through SetExploded so Model and the collision mesh match it; the
        // damage limits and frame are not restored here.
        _isExplode = (byte)(explode ? 1 : 0);
        _damage = damage;
        _delay = delay;
        if (exploded)
            SetExploded();
        else
            _isExploded = 0;
    }
}
