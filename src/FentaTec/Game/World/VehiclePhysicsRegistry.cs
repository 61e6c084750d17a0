/*
 * Builds lookup tables of vehicle physics definitions from a script run through
 * PhysicsObjectTypes. Load empties four case-insensitive dictionaries, registers the script
 * natives, runs the script, then passes each registered physics object, wrapped in Row, to Define.
 * Define picks a table by task type and argument count. The TryGet methods and CarModels only read
 * those tables, so they find nothing until Load has run. Types starts as a set built without a
 * logger and is replaced only when the script loads without throwing.
 */
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Resources;
using FentaTec.Game.Physics;
using FentaTec.Scripting.Runtime;
using PhysObject = FentaTec.Game.Physics.PhysicsObjectType;

namespace FentaTec.Game.World;

/// <summary>
/// Every physics vehicle definition the vehicle definition script registers: rotors, helicopters,
/// cars and planes, keyed by model name.
/// </summary>
public sealed class VehiclePhysicsRegistry
{
    private const string LogCategory = "World";

    private const string RotorType = "Rotor";
    private const string HeliType = "Heli";
    private const string CarType = "Car";
    private const string PlaneType = "Plane";

    /// <summary>
    /// Pi divided by 180, used to turn the rotor angle from degrees into radians.
    /// </summary>
    private const float DegreesToRadians = 0.017453292f;

    /// <summary>The physics task types the script may register.</summary>
    public static readonly IReadOnlyList<(string Name, string Type)> TaskTypes =
    [
        ("TASKTYPE_GENERICPHYSICSOBJ", "GenericPhysicsObj"),
        ("TASKTYPE_GENERICPHYSICSMAGICOBJ", "GenericPhysicsMagicObj"),
        ("TASKTYPE_GRENADE", "Grenade"),
        ("TASKTYPE_CAR", "Car"), ("TASKTYPE_WHEEL", "Wheel"),
        ("TASKTYPE_HELI", "Heli"), ("TASKTYPE_ROTOR", "Rotor"),
        ("TASKTYPE_MISSILE", "Missile"), ("TASKTYPE_PLANE", "Plane")
    ];

    /// <summary>
    /// Named integers handed to PhysicsObjectTypes along with TaskTypes; names in different groups
    /// share values such as 0.
    /// </summary>
    public static readonly IReadOnlyList<(string Name, int Value)> Constants =
    [
        ("GRENADE_EXPLOSIONTYPE_NORMAL", 0), ("GRENADE_EXPLOSIONTYPE_FLASHBANG", 1),
        ("MISSILE_SMOKE_NONE", 0), ("MISSILE_SMOKE_NORMAL", 1),
        ("MISSILE_TYPE_MISSILE_DIRECT", 0), ("MISSILE_TYPE_HIND_HELICOPTER", 1),
        ("MISSILE_TYPE_MISSILE_BALLISTIC", 2), ("MISSILE_TYPE_MISSILE_ANTITANK", 3),
        ("MISSILE_TYPE_MISSILE_KEYBOARD", 4), ("MISSILE_TYPE_BOMB", 5),
    ];

    private readonly IFentaTecLogger _logger;
    /// <summary>
    /// Keys compare ignoring case, so "Heli1" and "HELI1" name the same model.
    /// </summary>
    private readonly Dictionary<string, RotorPhysicsDefinition> _rotors = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, HelicopterPhysicsDefinition> _helicopters =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, CarPhysicsDefinition> _cars =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, PlanePhysicsDefinition> _planes =
        new(StringComparer.OrdinalIgnoreCase);

    public PhysicsObjectTypes Types { get; private set; } = new(TaskTypes, Constants, null);

    public VehiclePhysicsRegistry(IFentaTecLogger? logger = null) => _logger = logger ?? NullLogger.Instance;

    /// <summary>Registers the vehicle physics natives, runs the definition script, and catalogues every definition.</summary>
    /// <returns>The number of helicopter, rotor and plane definitions loaded.</returns>
    public int Load(ResourceRegistry resources)
    {
        ArgumentNullException.ThrowIfNull(resources);
        // Emptied first so a second Load keeps no definitions from the previous script; if the
        // script then fails, the tables stay empty.
        _rotors.Clear();
        _helicopters.Clear();
        _cars.Clear();
        _planes.Clear();

        PhysicsObjectTypes types = new(TaskTypes, Constants, _logger);
        NativeRegistry natives = new();
        types.Register(natives, null);
        try
        {
            types.Load(resources.FileSystem, resources, natives);
        }
        catch (EngineFatalException e)
        {
            // Adds context to the message and keeps the original as the inner exception; Types is
            // not replaced on this path.
            throw new EngineFatalException($"Couldn't load vehicle definition script: {e.Message}", e);
        }
        Types = types;

        // Each registered object is offered to Define in order, and definitions that match no
        // branch are skipped without a message.
        foreach (PhysObject call in types.Types)
        {
            Define(new Row(call));
        }

        _logger.Information(LogCategory,
            $"Vehicle physics: {_helicopters.Count} helicopter(s), {_cars.Count} car(s), {_planes.Count} plane(s), {_rotors.Count} rotor model(s).");
        // Cars are catalogued and logged but left out of the returned count.
        return _helicopters.Count + _rotors.Count + _planes.Count;
    }

    /// <summary>The helicopter movement definition catalogued under this name.</summary>
    public bool TryGetHelicopter(string model, out HelicopterPhysicsDefinition definition)
        => _helicopters.TryGetValue(model, out definition);

    /// <summary>The rotor definition catalogued under this rotor model.</summary>
    public bool TryGetRotor(string model, out RotorPhysicsDefinition definition)
        => _rotors.TryGetValue(model, out definition);

    /// <summary>Every car model the physics script catalogued.</summary>
    public IReadOnlyCollection<string> CarModels => _cars.Keys;

    /// <summary>The car movement definition the physics script catalogued under this name.</summary>
    public bool TryGetCar(string model, out CarPhysicsDefinition definition)
        => _cars.TryGetValue(model, out definition);

    /// <summary>The plane movement definition the physics script catalogued under this name.</summary>
    public bool TryGetPlane(string model, out PlanePhysicsDefinition definition)
        => _planes.TryGetValue(model, out definition);

    private void Define(Row call)
    {
        // Index 8 holds the model name, so rows with fewer than nine arguments are dropped.
        if (call.ArgumentCount < 9)
        {
            return;
        }

        string type = call.TaskType;
        string name = call.GetString(8);
        // GetString returns empty for a non-string value, so a missing or non-text name also drops
        // the row.
        if (name.Length == 0)
        {
            return;
        }

        if (type == RotorType && call.ArgumentCount >= 15)
        {
            // Rotor fields are the last six arguments: with 15 arguments b is 9 and indices 9 to
            // 14 are read, giving two flags, an integer, an angle converted to radians, a float
            // and a string.
            int b = call.ArgumentCount - 6;
            // TryAdd keeps the first definition for a name and ignores later duplicates; every
            // branch follows this rule.
            _rotors.TryAdd(name, new RotorPhysicsDefinition(
                call.GetInt32(b) != 0, call.GetInt32(b + 1) != 0,
                call.GetInt32(b + 2),
                call.GetSingle(b + 3) * DegreesToRadians,
                call.GetSingle(b + 4), call.GetString(b + 5)));
            return;
        }
        if (type == HeliType && call.ArgumentCount >= 22)
        {
            int cursor = 0;
            // The cursor starts at the first parameter and is advanced by Parse as it reads.
            VehicleTypeDefinition engageable = VehicleTypeDefinition.Parse<X87>(call.Type.Parameters, ref cursor);

            _helicopters.TryAdd(name, new HelicopterPhysicsDefinition(call.Type.Mass, call.Type.Size,
                new Vector3f(engageable.MaxDeltaAlpha, engageable.MaxDeltaBeta, engageable.MaxDeltaGamma),
                new Vector3f(engageable.DeltaAlphaInertia, engageable.DeltaBetaInertia, engageable.DeltaGammaInertia),
                engageable.ThrustInertia, engageable.ThrustStartStopInertia,
                engageable.MaxSpeed, engageable.Wings)
            {
                MaximumThrust = engageable.MaxThrust,
                SleepSpeed = call.Type.RestSpeed, SleepSpin = call.Type.RestAngularVelocitySquared
            });
            return;
        }
        if (type == CarType && call.ArgumentCount >= 20)
        {
            // Car data comes from the object's parsed Parameters, while mass, size, contact points
            // and raw arguments come straight from the object.
            CarTypeDefinition car = CarTypeDefinition.Parse<X87>(call.Type.Parameters);
            _cars.TryAdd(name, new CarPhysicsDefinition(call.Type.Mass, call.Type.Size,
                    call.Type.ContactPoints.Count, call.Type.ContactPoints,
                    car.Vehicle.DeltaGammaInertia,
                    car.Vehicle.MaxThrust, car.Vehicle.ThrustInertia,
                    car.Vehicle.Wings.Count, car.Wheels, car.DestroyedModel,
                    call.Type.Arguments)
            {
                ExplosionPoints = car.ExplodeVertices, SkidSteer = car.IsCrawler, EngineSoundSet = car.EngineSound
            });
            return;
        }
        if (type == PlaneType && call.ArgumentCount >= 9)
        {
            // Planes keep every argument as a raw value, copied in order, and
            // PlanePhysicsDefinition interprets them.
            QvmValue[] arguments = new QvmValue[call.ArgumentCount];
            for (int i = 0; i < arguments.Length; i++) arguments[i] = call.GetValue(i);
            _planes.TryAdd(name, new PlanePhysicsDefinition(arguments));
        }
    }

    /// <summary>
    /// Gives Define index-based, typed reads over one physics object's argument list.
    /// </summary>
    private readonly struct Row
    {
        private readonly PhysObject _type;
        public Row(PhysObject type) => _type = type;
        public string TaskType => _type.TaskTypeName;
        public int ArgumentCount => _type.Arguments.Count;
        /// <summary>
        /// Indices past the end yield QvmValue.Zero instead of throwing, so GetInt32 and GetSingle
        /// return whatever Zero converts to.
        /// </summary>
        public QvmValue GetValue(int index) => index < _type.Arguments.Count ? _type.Arguments[index] : QvmValue.Zero;
        public int GetInt32(int index) => GetValue(index).ToInt32();
        public float GetSingle(int index) => GetValue(index).ToSingle();
        public string GetString(int index)
        {
            QvmValue value = GetValue(index);
            return value.Kind == QvmValueKind.String ? value.Text : string.Empty;
        }
        public PhysObject Type => _type;
    }
}
