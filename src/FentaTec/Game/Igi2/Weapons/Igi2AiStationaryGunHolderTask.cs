/*
 * Runs a scripted stationary gun holder. Prepare builds its detection state and view cone, and it
 * mounts at most one gun taken from the holder model's attachments. After that, each Run evaluates
 * the team and on expressions, points the view at the gun's muzzle and barrel while on, runs child
 * tasks and then drives the gun. Prepare has to run before Run: until then there is no detection
 * or gun, and Run only evaluates expressions and runs children. The rest maps the script parameter
 * table to properties, for binding from a reader and for getting and setting by parameter name.
 */
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Ai;
using FentaTec.Game.Igi2.Audio;
using FentaTec.Game.Igi2.Detection;
using FentaTec.Game.Igi2.Flow;
using FentaTec.Game.Igi2.Interaction;
using FentaTec.Game.Igi2.World;
using FentaTec.Formats.World;
using FentaTec.Game.World;
using FentaTec.Scripting.Expressions;

namespace FentaTec.Game.Igi2.Weapons;

/// <summary>Igi 2.Task: AIStationaryGunHolder.</summary>
public sealed class Igi2AiStationaryGunHolderTask : Igi2Task, IIgi2PlacedTask, IIgi2PartMover
{
    public const string TypeName = "AIStationaryGunHolder";

    /// <summary>
    /// Built on the first Run from the expression strings and kept after that, so changing
    /// OnExpression or TeamExpression later has no effect.
    /// </summary>
    private LevelExpression? _onExpression;
    private LevelExpression? _teamExpression;
    /// <summary>
    /// Starts at 1 and keeps its last value whenever the team expression is empty.
    /// </summary>
    private int _team = 1;
    /// <summary>
    /// Nonzero means on. It starts at 0, so the holder stays off while the on expression is empty.
    /// </summary>
    private byte _isOn;
    /// <summary>
    /// Replaced with a new instance each time the holder goes from on to off. It is null when
    /// Prepare got no detection world.
    /// </summary>
    private Igi2AiDetection? _detection;
    private Igi2DetectionWorld? _detectionWorld;

    [ScriptParam(ScriptParamType.Real64x3, "Position")]
    public Vector3d Position { get; set; }

    [ScriptParam(ScriptParamType.Real32x9, "Orientation")]
    public Vector3f Orientation { get; set; }

    [ScriptParam(ScriptParamType.VarString, "Holder model")]
    public string HolderModel { get; set; } = string.Empty;

    /// <summary>
    /// Kept in degrees as scripted; Prepare converts it to radians for the view cone.
    /// </summary>
    [ScriptParam(ScriptParamType.Angle, "Viewcone Alpha")]
    public float ViewconeAlpha { get; set; } = 30f;

    [ScriptParam(ScriptParamType.Angle, "Viewcone Gamma")]
    public float ViewconeGamma { get; set; } = 30f;

    /// <summary>
    /// Prepare multiplies this by 4096 to set the view cone length.
    /// </summary>
    [ScriptParam(ScriptParamType.Real32, "Viewcone Length")]
    public float ViewconeLength { get; set; } = 10f;

    [ScriptParam(ScriptParamType.LevelExpression, "On expression")]
    public string OnExpression { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.LevelExpression, "Team expression")]
    public string TeamExpression { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.VarString, "Barrel model")]
    public string BarrelModel { get; set; } = "700_02_1";

    [ScriptParam(ScriptParamType.VarString, "Rotationsound")]
    public string RotationSound { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.Real32, "Min Alpha (deg)")]
    public float MinAlpha { get; set; } = -90f;

    [ScriptParam(ScriptParamType.Real32, "Max Alpha (deg)")]
    public float MaxAlpha { get; set; } = -90f;

    [ScriptParam(ScriptParamType.Real32, "Max Gamma (deg)")]
    public float MaxGamma { get; set; } = 300f;

    [ScriptParam(ScriptParamType.Int32, "Ammo")]
    public int Ammo { get; set; } = 10000;

    [ScriptParam(ScriptParamType.Real32, "Alpha speed (deg/sec)")]
    public float AlphaSpeed { get; set; } = 300f;

    [ScriptParam(ScriptParamType.Real32, "Gamma speed (deg/sec)")]
    public float GammaSpeed { get; set; } = 300f;

    [ScriptParam(ScriptParamType.Real32, "Beta speed (deg/sec)")]
    public float BetaSpeed { get; set; } = 1000f;

    [ScriptParam(ScriptParamType.Real32, "Accuracy (0..1)")]
    public float Accuracy { get; set; } = 0.3f;

    [ScriptParam(ScriptParamType.VarString, "WeaponID")]
    public string WeaponId { get; set; } = "WEAPON_ID_M2HB";

    /// <summary>
    /// Prepare sets its cone. While the holder is on, each Run moves its position and orientation
    /// to the gun muzzle and barrel frame.
    /// </summary>
    public Igi2DetectionView View { get; } = new();

    public bool IsOn => _isOn != 0;

    public int Team => _team;

    public Igi2AiDetection? Detection => _detection;

    public Igi2AiStationaryGun? Gun { get; private set; }

    /// <summary>
    /// Exposes the task's base Id as the part mover id.
    /// </summary>
    int IIgi2PartMover.Id => base.Id;

    /// <summary>
    /// Builds a new parameter object on every access. The gun keeps the one built in Prepare, so
    /// later changes to these properties don't reach an existing gun.
    /// </summary>
    public Igi2AiGunParameters GunParameters => new(
        BarrelModel,
        RotationSound,
        MinAlpha,
        MaxAlpha,
        MaxGamma,
        AlphaSpeed,
        GammaSpeed,
        BetaSpeed,
        Accuracy,
        WeaponId);

    /// <summary>
    /// Resets detection, view cone and gun from the current properties, so calling it again
    /// rebuilds all of this state and drops any earlier gun.
    /// </summary>
    public void Prepare(
        Igi2HumanWeapons weapons,
        Func<string, MefModel?> models,
        Igi2MagicObjTypes? magic,
        Igi2DetectionWorld? detection,
        Igi2Sounds? sounds = null,
        IgiRandom? random = null)
    {
        ArgumentNullException.ThrowIfNull(weapons);
        ArgumentNullException.ThrowIfNull(models);
        _detectionWorld = detection;
        _detection = detection is null ? null : NewDetection(detection);
        // Multiplies degrees by pi/180 as a float constant, e.g. the default 30 gives about 0.5236
        // radians.
        View.ConeAlpha = ViewconeAlpha * 0.01745329238474369d;
        View.ConeGamma = ViewconeGamma * 0.01745329238474369d;
        // The default length 10 becomes 40960.
        View.ConeLength = ViewconeLength * 4096d;
        View.IsSecondaryViewUsed = false;
        Gun = null;
        // Without magic object types, or when the holder model is not found, no gun is built, but
        // detection and the view are still set.
        if (magic is null)
        {
            return;
        }

        var model = models(HolderModel);
        if (model is null)
        {
            return;
        }

        var pose = Igi2Pose.FromAngles(Position, Orientation);
        // Takes the first attachment whose magic type has task type AIStationaryGun. Other
        // attachments, and names with no type, are skipped; if none matches, Gun stays null.
        foreach (var attachment in model.Attachments)
        {
            var type = magic.Find(attachment.Name);
            if (type is null || type.TaskType != "AIStationaryGun")
            {
                continue;
            }

            // When no random generator is given, each gun gets its own generator seeded with 1.
            Gun = new Igi2AiStationaryGun(GunParameters, type.Model, weapons, models)
            {
                Sounds = sounds,
                Random = random ?? new IgiRandom(1),
                Holder = this,
            };
            // Mounts the gun at the holder pose combined with the attachment's placement.
            Gun.Mount(pose.Attach(attachment));
            return;
        }
    }

    public override void Run(Igi2LevelRun level)
    {
        ArgumentNullException.ThrowIfNull(level);
        // Captured before the on expression is evaluated, so a change from on to off during this
        // tick can be seen below.
        var wasOn = _isOn != 0;
        _teamExpression ??= Igi2LevelExpressions.Create(TeamExpression, Name, level.Natives);
        if (!_teamExpression.IsEmpty)
        {
            // Truncates the evaluated value, e.g. 2.9 gives team 2.
            _team = (int)LevelExpression.Truncate(level.Evaluate(_teamExpression));
        }

        _onExpression ??= Igi2LevelExpressions.Create(OnExpression, Name, level.Natives);
        if (!_onExpression.IsEmpty)
        {
            // A value that truncates to 0 turns the holder off; any other value turns it on.
            _isOn = (byte)LevelExpression.Truncate(level.Evaluate(_onExpression));
        }

        if (_isOn != 0)
        {
            var detection = _detection;
            // Sensing needs both a detection instance and a gun. Without either, nothing is sensed
            // even while the holder is on.
            if (detection is not null && Gun is { Muzzle: var muzzle, BarrelFrame: var barrelFrame })
            {
                View.Position = muzzle;
                // Copies the barrel frame's elements into a new orientation collection.
                View.Orientation = [.. barrelFrame];
                detection.Run(View, null, _team);
            }
        }
        else if (wasOn && _detectionWorld is not null)
        {
            // Runs only on the change from on to off: the old detection is cleared and swapped for
            // a new one, so nothing sensed while on carries over. Staying off does no work here.
            _detection?.Clear();
            _detection = NewDetection(_detectionWorld);
        }

        // Children run after detection and before the gun.
        level.RunChildren(this);
        // Without a level flow, the tick falls back to the gun's own count plus one, e.g. 41 after
        // 40. The gun runs whether or not the holder is on.
        Gun?.Run(_detection, level.LevelFlow?.Tick ?? Gun.Ticks + 1);
    }

    /// <summary>
    /// Delegates to the mounted gun when there is one. Otherwise it returns false with a zero
    /// position and the placement's own orientation.
    /// </summary>
    public bool TryMovePart(
        WorldPlacement placement,
        out Vector3d positionMetres,
        out Matrix3f orientation)
    {
        if (Gun is { } gun)
        {
            return gun.TryMovePart(placement, out positionMetres, out orientation);
        }

        ArgumentNullException.ThrowIfNull(placement);
        var current = placement.Orientation;
        positionMetres = default;
        orientation = current;
        return false;
    }

    /// <summary>
    /// Every detection this task creates, in Prepare or after switching off, uses the same fixed
    /// arguments.
    /// </summary>
    private static Igi2AiDetection NewDetection(Igi2DetectionWorld world) =>
        new(world, 1, 4, AiDetectableKind.Human, 4, 8);

    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;
    /// <summary>
    /// Lists the parameters in the order BindScriptParameters reads them. The reader is consumed in
    /// sequence, so the table and the reads must change together.
    /// </summary>
    private static readonly TaskParameter[] GeneratedScriptParameters = [new("Position", ScriptParamType.Real64x3), new("Orientation", ScriptParamType.Real32x9), new("Holder model", ScriptParamType.VarString), new("Viewcone Alpha", ScriptParamType.Angle), new("Viewcone Gamma", ScriptParamType.Angle), new("Viewcone Length", ScriptParamType.Real32), new("On expression", ScriptParamType.LevelExpression), new("Team expression", ScriptParamType.LevelExpression), new("Barrel model", ScriptParamType.VarString), new("Rotationsound", ScriptParamType.VarString), new("Min Alpha (deg)", ScriptParamType.Real32), new("Max Alpha (deg)", ScriptParamType.Real32), new("Max Gamma (deg)", ScriptParamType.Real32), new("Ammo", ScriptParamType.Int32), new("Alpha speed (deg/sec)", ScriptParamType.Real32), new("Gamma speed (deg/sec)", ScriptParamType.Real32), new("Beta speed (deg/sec)", ScriptParamType.Real32), new("Accuracy (0..1)", ScriptParamType.Real32), new("WeaponID", ScriptParamType.VarString)];

    /// <summary>
    /// Reads each value in table order and overwrites the defaults. It does not rebuild the gun or
    /// the detection; that needs Prepare.
    /// </summary>
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        Position = reader.ReadReal64x3();
        Orientation = reader.ReadReal32x9();
        HolderModel = reader.ReadString();
        ViewconeAlpha = reader.ReadReal32();
        ViewconeGamma = reader.ReadReal32();
        ViewconeLength = reader.ReadReal32();
        OnExpression = reader.ReadString();
        TeamExpression = reader.ReadString();
        BarrelModel = reader.ReadString();
        RotationSound = reader.ReadString();
        MinAlpha = reader.ReadReal32();
        MaxAlpha = reader.ReadReal32();
        MaxGamma = reader.ReadReal32();
        Ammo = reader.ReadInt32();
        AlphaSpeed = reader.ReadReal32();
        GammaSpeed = reader.ReadReal32();
        BetaSpeed = reader.ReadReal32();
        Accuracy = reader.ReadReal32();
        WeaponId = reader.ReadString();
    }

    /// <summary>
    /// Looks up by the script parameter display name, not the property name. Unknown names go to
    /// the base class.
    /// </summary>
    public override bool TryGetScriptValue(string name, out object? value)
    {
        switch(name)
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
            case "Viewcone Alpha":
                value = ViewconeAlpha;
                return true;
            case "Viewcone Gamma":
                value = ViewconeGamma;
                return true;
            case "Viewcone Length":
                value = ViewconeLength;
                return true;
            case "On expression":
                value = OnExpression;
                return true;
            case "Team expression":
                value = TeamExpression;
                return true;
            case "Barrel model":
                value = BarrelModel;
                return true;
            case "Rotationsound":
                value = RotationSound;
                return true;
            case "Min Alpha (deg)":
                value = MinAlpha;
                return true;
            case "Max Alpha (deg)":
                value = MaxAlpha;
                return true;
            case "Max Gamma (deg)":
                value = MaxGamma;
                return true;
            case "Ammo":
                value = Ammo;
                return true;
            case "Alpha speed (deg/sec)":
                value = AlphaSpeed;
                return true;
            case "Gamma speed (deg/sec)":
                value = GammaSpeed;
                return true;
            case "Beta speed (deg/sec)":
                value = BetaSpeed;
                return true;
            case "Accuracy (0..1)":
                value = Accuracy;
                return true;
            case "WeaponID":
                value = WeaponId;
                return true;
            default:
                return base.TryGetScriptValue(name, out value);
        }
    }

    /// <summary>
    /// A value must already have the exact type of the property: a double for Viewcone Alpha or a
    /// long for Ammo returns false and leaves the property unchanged. Unknown names go to the base
    /// class.
    /// </summary>
    public override bool TrySetScriptValue(string name, object? value)
    {
        switch(name)
        {
            case "Position":
                if (value is Vector3d position) { Position = position; return true; } return false;
            case "Orientation":
                if (value is Vector3f orientation) { Orientation = orientation; return true; } return false;
            case "Holder model":
                if (value is string holderModel) { HolderModel = holderModel; return true; } return false;
            case "Viewcone Alpha":
                if (value is float viewconealpha) { ViewconeAlpha = viewconealpha; return true; } return false;
            case "Viewcone Gamma":
                if (value is float viewconegamma) { ViewconeGamma = viewconegamma; return true; } return false;
            case "Viewcone Length":
                if (value is float viewconelength) { ViewconeLength = viewconelength; return true; } return false;
            case "On expression":
                if (value is string onexpression) { OnExpression = onexpression; return true; } return false;
            case "Team expression":
                if (value is string teamexpression) { TeamExpression = teamexpression; return true; } return false;
            case "Barrel model":
                if (value is string barrelmodel) { BarrelModel = barrelmodel; return true; } return false;
            case "Rotationsound":
                if (value is string rotationsound) { RotationSound = rotationsound; return true; } return false;
            case "Min Alpha (deg)":
                if (value is float minalpha) { MinAlpha = minalpha; return true; } return false;
            case "Max Alpha (deg)":
                if (value is float maxalpha) { MaxAlpha = maxalpha; return true; } return false;
            case "Max Gamma (deg)":
                if (value is float maxgamma) { MaxGamma = maxgamma; return true; } return false;
            case "Ammo":
                if (value is int ammo) { Ammo = ammo; return true; } return false;
            case "Alpha speed (deg/sec)":
                if (value is float alphaspeed) { AlphaSpeed = alphaspeed; return true; } return false;
            case "Gamma speed (deg/sec)":
                if (value is float gammaspeed) { GammaSpeed = gammaspeed; return true; } return false;
            case "Beta speed (deg/sec)":
                if (value is float betaspeed) { BetaSpeed = betaspeed; return true; } return false;
            case "Accuracy (0..1)":
                if (value is float accuracy) { Accuracy = accuracy; return true; } return false;
            case "WeaponID":
                if (value is string weaponid) { WeaponId = weaponid; return true; } return false;
            default:
                return base.TrySetScriptValue(name, value);
        }
    }
}
