/*
 * Models a placed mine that explodes when the damage it has taken reaches 1 or when its proximity
 * fuse says to explode. Arm and countdown times are rounded to ticks at 30 per second and passed
 * to a ProximityMineFuse with Igi1 rules. Sense passes proximity tests to the fuse, using the
 * mine's position and face axis. Hit and Blast add damage, and Run is called every tick to advance
 * the timer and fuse. Exchange reads or writes the full state through a StateExchange in one fixed
 * order.
 */
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Player;
using FentaTec.Game.Saves;

namespace FentaTec.Game.Weapons;

/// <summary>Placed mine state and proximity trigger.</summary>
public sealed class PlacedMine
{
    public const string BlastSound = "explo_proxy";
    public const string TriggerSound = "proxy_arm";
    public const int Fragments = 5;
    public const int Fireballs = 1;
    public const float DefaultArmSeconds = 2f;
    public const float DefaultCountdownSeconds = .5f;
    public const float DefaultActivateRadiusMetres = 1.5f;
    public const float DefaultExplosionRadiusMetres = 3f;
    readonly ProximityMineFuse<X87> _fuse;
    /// <summary>
    /// Summed in X87 precision and stored back as float.
    /// </summary>
    float _damage;
    /// <summary>
    /// Set from the fuse at the end of Run and acted on at the next Run, so a fuse explosion goes
    /// off one call later.
    /// </summary>
    bool _explodeFlag;
    /// <summary>
    /// −1 is idle and 0 means explode on the next Run; only Exchange can load a positive value,
    /// which Run then counts down.
    /// </summary>
    int _timer = -1;
    public GameTask Task { get; } = new MineTask();
    public PlacedMine(Vector3d position, Matrix3f orientation, string model,
        float armSeconds = DefaultArmSeconds, float countdownSeconds = DefaultCountdownSeconds,
        float activateRadiusMetres = DefaultActivateRadiusMetres,
        float explosionRadiusMetres = DefaultExplosionRadiusMetres, bool remote = false,
        float contactRadiusUnits = 0f, Vector3f blastPointOffset = default)
    {
        Position = position;
        Orientation = orientation;
        Model = model ?? string.Empty;
        // Given in metres, stored in units.
        ExplosionRadiusUnits = explosionRadiusMetres * Constants.IntegerUnitsPerMetre;
        ContactRadiusUnits = contactRadiusUnits;
        BlastPointOffset = blastPointOffset;
        _fuse = new ProximityMineFuse<X87>(ProximityMineRules.Igi1, RoundTicks(armSeconds),
            RoundTicks(countdownSeconds), activateRadiusMetres, remote);
    }
    public Vector3d Position { get; }
    public Matrix3f Orientation { get; }
    /// <summary>
    /// The orientation's second column.
    /// </summary>
    public Vector3f Face => new(Orientation.M12, Orientation.M22, Orientation.M32);
    public string Model { get; }
    public float ExplosionRadiusUnits { get; }
    public float ContactRadiusUnits { get; }
    public Vector3f BlastPointOffset { get; }
    public World.RetailRayModel? Solid { get; set; }
    public ProximityMineFuse<X87> Fuse => _fuse;
    public bool IsRemote => _fuse.IsRemote;
    public bool IsExploded { get; private set; }
    public Vector3d BlastPoint
    {
        get
        {
            // The offset is rotated by the transposed orientation, then added to Position.
            Vector3f offset = Orientation.Transposed().Transform(BlastPointOffset);
            return new(Position.X + offset.X, Position.Y + offset.Y, Position.Z + offset.Z);
        }
    }
    /// <summary>
    /// Both reading and writing must go through fields in this exact order. When reading, or when
    /// no mine is given, a new mine is built from the exchanged values, and then the fuse's own
    /// Exchange and the private fields follow.
    /// </summary>
    public static PlacedMine? Exchange(StateExchange exchange, PlacedMine? mine)
    {
        ArgumentNullException.ThrowIfNull(exchange);
        Vector3d position = exchange.Position(mine?.Position ?? default);
        Matrix3f orientation = exchange.Frame(mine?.Orientation ?? Matrix3f.Identity);
        string model = exchange.Text(mine?.Model ?? string.Empty);
        int arm = exchange.Int(mine?._fuse.ArmTicks ?? 0);
        int countdown = exchange.Int(mine?._fuse.CountdownTicks ?? 0);
        float activationRadius = exchange.Real(mine?._fuse.ActivateRadiusMetres ?? DefaultActivateRadiusMetres);
        // Exchanged in metres, with a default of 3 metres.
        float radius = exchange.Real((mine?.ExplosionRadiusUnits ?? 3f * Constants.IntegerUnitsPerMetre)
            / Constants.IntegerUnitsPerMetre);
        bool remote = exchange.Bool(mine?.IsRemote ?? false);
        float contactRadius = exchange.Real(mine?.ContactRadiusUnits ?? 0f);
        Vector3f blastOffset = exchange.Vector(mine?.BlastPointOffset ?? default);
        PlacedMine result = exchange.IsReading || mine is null
            ? new(position, orientation, model, arm / Constants.IntegerTicksPerSecond,
                countdown / Constants.IntegerTicksPerSecond, activationRadius, radius, remote,
                contactRadius, blastOffset)
            : mine;
        result._fuse.Exchange(exchange);
        result._damage = exchange.Real(result._damage);
        result._timer = exchange.Int(result._timer);
        result._explodeFlag = exchange.Bool(result._explodeFlag);
        return result;
    }
    /// <summary>
    /// An exploded mine no longer senses anything.
    /// </summary>
    public bool Sense(Vector3d origin, float radius) =>
        !IsExploded && _fuse.Sense(Position, Face, origin, radius);
    public void Hit(float damage)
    {
        if (IsExploded)
            return;
        // Example: stored 0.6 plus 0.5 gives 1.1, so the timer is set to 0 and the next Run sets
        // off the mine.
        X87 sum = (X87)damage + (X87)_damage;
        _damage = sum.F;
        if (sum.Value >= 1d)
            _timer = 0;
    }
    /// <summary>
    /// Accumulates damage exactly as Hit does.
    /// </summary>
    public void Blast(float dose)
    {
        if (IsExploded)
            return;
        X87 sum = (X87)dose + (X87)_damage;
        _damage = sum.F;
        if (sum.Value >= 1d)
            _timer = 0;
    }
    /// <summary>
    /// Returns true only on the call where IsExploded turns true. The fuse keeps running after
    /// that.
    /// </summary>
    public bool Run()
    {
        bool blast = false;
        if (!IsExploded)
        {
            if (_explodeFlag || _timer == 0) { IsExploded = true; blast = true; }
            else if (_timer > 0) _timer--;
        }
        if (_fuse.Run().Explode) _explodeFlag = true;
        return blast;
    }
    /// <summary>
    /// Uses banker's rounding at 30 ticks per second. Example: 2 s gives 60 ticks, and 0.25 s gives
    /// 7.5, which rounds to 8.
    /// </summary>
    static int RoundTicks(float seconds) => (int)Math.Round(seconds * 30d, MidpointRounding.ToEven);
    /// <summary>
    /// Private empty GameTask subclass that backs Task.
    /// </summary>
    sealed class MineTask : GameTask;
}
