/*
 * Emits a smoke plume into a 2D particle system on every run, can drag existing particles along
 * when the smoke moves, and can damage nearby players. Prepare must be called first. It derives
 * the emission direction from Alpha and Gamma, may switch on default damage, and creates the
 * particle system. If Particles is unset, _system stays null and Run and Emit do nothing. Each Run
 * then shifts particles, runs child tasks, refreshes GenerateFactor from its expression, burns
 * players and emits. Script distances and sizes are multiplied by 4096 before they reach the
 * particle system or the damage test.
 */
using FentaTec.Core.Numerics;
using FentaTec.Game.Igi2.Flow;
using FentaTec.Game.Igi2.Interaction;
using FentaTec.Game.Igi2.Player;
using FentaTec.Game.Igi2.Humans;
using FentaTec.Game.Player;
using FentaTec.Game.World;
using FentaTec.Game.World.Particles;
using FentaTec.Engine.Tasks;
using FentaTec.Scripting.Expressions;
using FentaTec.Game.Igi2;

namespace FentaTec.Game.Igi2.World;

public sealed partial class Igi2SmokeTask : Igi2Task, IIgi2Carried, IIgi2Attached
{
    public const string TypeName = "Smoke";

	private readonly SmokePlumeEmitter<X87Single> _emitter = new();
	private readonly Igi2Attachment _attachment = new();
	private LevelExpression? _generate;
	private Particle2DSystem? _system;
	/// <summary>
	/// Position seen at the previous Run. The flag stops the first Run from moving particles by a
	/// delta measured from the zero vector.
	/// </summary>
	private Vector3d _previous;
	private bool _isPreviousValid;
	/// <summary>
	/// Countdown in Run calls while burning. Damage applies only at zero, then resets to 30, so
	/// players are hit once every 31 burning calls.
	/// </summary>
	private int _damageTimer;
	private Vector3f _direction;

	[ScriptParam(ScriptParamType.Real64x3, "Position")]
	public Vector3d Position { get; set; }
	[ScriptParam(ScriptParamType.Real32, "Alpha")]
	public float Alpha { get; set; }
	[ScriptParam(ScriptParamType.Real32, "Gamma")]
	public float Gamma { get; set; }
	[ScriptParam(ScriptParamType.Int32, "Number of Particles")]
	public int MaxParticles { get; set; } = 100;
	[ScriptParam(ScriptParamType.Real32, "Radius")]
	public float Radius { get; set; }
	[ScriptParam(ScriptParamType.Real32, "Maximum Random Angle")]
	public float MaxRandomAngle { get; set; } = MathF.PI / 4f;
	[ScriptParam(ScriptParamType.Real32, "Minimum Velocity")]
	public float MinVelocity { get; set; } = 4.5f;
	[ScriptParam(ScriptParamType.Real32, "Maximum Velocity")]
	public float MaxVelocity { get; set; } = 6f;
	[ScriptParam(ScriptParamType.Real32x3, "Colour")]
	public Vector3f Colour { get; set; } = new(2f, 2f, 2f);
	[ScriptParam(ScriptParamType.Real32, "Life Time")]
	public float LifeTime { get; set; } = .5f;
	[ScriptParam(ScriptParamType.Real32, "Fade Time")]
	public float FadeTime { get; set; } = 1f;
	[ScriptParam(ScriptParamType.Int32, "Fade Mode")]
	public int FadeMode { get; set; }
	[ScriptParam(ScriptParamType.Int32, "Sprite index")]
	public int Sprite { get; set; } = 3;
	[ScriptParam(ScriptParamType.Real32, "Particle Size")]
	public float Size { get; set; } = .5f;
	[ScriptParam(ScriptParamType.Real32, "Particle Size Delta")]
	public float SizeDelta { get; set; } = 8f / 3f;
	[ScriptParam(ScriptParamType.Real32, "Minimum Rotation Speed")]
	public float MinRotation { get; set; }
	[ScriptParam(ScriptParamType.Real32, "Maximum Rotation Speed")]
	public float MaxRotation { get; set; }
	[ScriptParam(ScriptParamType.Real32, "Intensity")]
	public float Intensity { get; set; } = 1f;
	[ScriptParam(ScriptParamType.Real32, "Gravity factor")]
	public float Gravity { get; set; }
	[ScriptParam(ScriptParamType.Real64, "Initial generate factor value")]
	public double GenerateFactor { get; set; } = 30d;
	[ScriptParam(ScriptParamType.VarString, "Generate factor")]
	public string GenerateExpression { get; set; } = string.Empty;
	[ScriptParam(ScriptParamType.Bool8, "Move Particles")]
	public bool MoveParticles { get; set; }
	[ScriptParam(ScriptParamType.Real32, "View cutoff")]
	public float ViewCutoff { get; set; } = 100f;
	[ScriptParam(ScriptParamType.Bool8, "Do Damage")]
	public bool DoDamage { get; set; }
	[ScriptParam(ScriptParamType.Real32, "Damage Per Sec")]
	public float DamagePerSecond { get; set; }
	[ScriptParam(ScriptParamType.Real32, "Damage Radius (m)")]
	public float DamageRadius { get; set; }
	public PlayerRoster<Igi2HumanPlayer> Players { get; } = new();

    public Particle2DSystem? System => _system;
    public Igi2Particles? Particles { get; set; }
    public Igi2SmokeRandom? Stream { get; set; }

    protected override void OnExportVars(ScriptVarRegistry variables)
    {
        ArgumentNullException.ThrowIfNull(variables);
        variables.BindReal(
            this,
            "vGenerateFactor",
            () => GenerateFactor,
            value => GenerateFactor = value);
    }

    public void Prepare()
    {
        Stream?.Reseed();
        var euler = EngineEuler.Rotation(Alpha, 0f, Gamma);
        // Elements 2, 5 and 8 of the rotation become the emission direction.
        _direction = new Vector3f(euler[2], euler[5], euler[8]);
        // Sprite 0 with damage off gets default damage: 0.5 per hit within a radius of 1.
        if (Sprite == 0 && !DoDamage)
        {
            DoDamage = true;
            DamagePerSecond = .5f;
            DamageRadius = 1f;
        }
        var particles = Particles;
        if (particles is null)
        {
            return;
        }
        // For example, the default Size of 0.5 becomes 2048.
        float size = Size * 4096f;
	    // Gravity is scaled by -204.8 onto Z. Colour is scaled by 63, so the default 2 becomes
	    // 126. SizeDelta is divided by 30, so the default 8/3 becomes about 0.089.
	    _system = particles.New(SmokePlume.SpriteFor(Sprite), true, 0,
			new Vector3f(0f, 0f, Gravity * -204.80000305175781f),
			new Vector3f(Colour.X * 63f, Colour.Y * 63f, Colour.Z * 63f),
            size,
            size,
            409600f,
	        SmokePlume.TransparencyFor(FadeMode),
			0,
            SizeDelta * .033333335f,
			0f,
			MaxParticles, null);
		// The default ViewCutoff of 100 gives a range of 409600.
		_system.Look = _system.Look with { Range = ViewCutoff * 4096f };
        _system.IsSelfDestruct = false;
    }

    public bool AttachTo(IAttachParent parent)
    {
        ArgumentNullException.ThrowIfNull(parent);
        // The current Position is stored as the offset with zero rotation. The method reports
        // success for any non-null parent.
        _attachment.Attach(parent, Position, EngineEuler.Rotation(0f, 0f, 0f));
        return true;
    }

    public void UpdateAttachment()
    {
        // If resolving fails, Position keeps its previous value.
        if (_attachment.TryResolve(out Vector3d position))
        {
            Position = position;
        }
    }

	public override void Run(Igi2LevelRun level)
	{
        ArgumentNullException.ThrowIfNull(level);
        if (_system is null)
        {
            return;
        }
		// Existing particles are shifted by how far Position moved since the previous Run.
		if (_isPreviousValid && MoveParticles)
		{
			_system.MoveParticles(new Vector3d(
				Position.X - _previous.X,
				Position.Y - _previous.Y,
				Position.Z - _previous.Z));
		}
		_previous = Position;
		_isPreviousValid = true;
		level.RunChildren(this);
        // The expression is built once, on the first Run. Later changes to GenerateExpression are
        // not picked up.
        _generate ??= Igi2LevelExpressions.Create(GenerateExpression, Name, level.Natives);
        // An empty expression leaves GenerateFactor as set by the script parameter or the
        // vGenerateFactor binding.
        if (!_generate.IsEmpty)
        {
            GenerateFactor = level.Evaluate(_generate);
        }
		// Damage is dealt only while smoke is being generated.
		if (GenerateFactor > 0d && DoDamage)
		{
			Burn();
		}
		Emit();
	}

	public void Emit()
	{
        if (_system is null)
        {
            return;
        }
		_emitter.Emit(
            _system,
            Stream?.Random ?? new IgiRandom(1u),
            GenerateFactor,
			Position,
			Radius,
			_direction,
			MaxRandomAngle,
			MinVelocity,
			MaxVelocity,
			Intensity,
			MinRotation,
			MaxRotation,
			X87Single.ToInt32((X87Single)LifeTime * (X87Single)30d),
			X87Single.ToInt32((X87Single)FadeTime / (X87Single)Intensity * (X87Single)30d));
	}

	private void Burn()
	{
		if (_damageTimer != 0)
		{
			_damageTimer--;
			return;
		}
		_damageTimer = 30;
        foreach (Igi2HumanPlayer player in Players)
        {
            Vector3d target = player.Position;
            // The distance is computed in X87Single. dx and dy are first narrowed to float, while
            // dz keeps its X87Single value.
            float dx = ((X87Single)target.X - (X87Single)Position.X).F;
            float dy = ((X87Single)target.Y - (X87Single)Position.Y).F;
            var dz = (X87Single)target.Z - (X87Single)Position.Z;
            var distance = X87Single.Sqrt((X87Single)dx * (X87Single)dx + (X87Single)dy * (X87Single)dy + dz * dz);
            // A DamageRadius of 1 allows a distance of up to 4096 units. Each player in range
            // takes DamagePerSecond as head damage on this pass.
            if (distance.Value <= ((X87Single)DamageRadius * (X87Single)4096d).F)
            {
                player.HandleDamage(Igi2DamagePart.Head, DamagePerSecond, default);
            }
        }
	}
}
