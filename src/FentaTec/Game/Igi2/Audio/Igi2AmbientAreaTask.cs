namespace FentaTec.Game.Igi2.Audio;

using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Engine.Titles;
using FentaTec.Game.Igi2.Flow;
using FentaTec.Game.Igi2.World;
using FentaTec.Scripting.Expressions;

/// <summary>The Ambient Area (0x9D3A): a three dimensional sound volume.</summary>
public sealed class Igi2AmbientAreaTask : Igi2Task, IIgi2WorldMember
{
    /// <summary>The class name at <c>0x006757C0</c>.</summary>
    public const string TypeName = "AmbientArea";

    /// <summary>The most sounds the loader accepts at 0x49AC55 (<c>cmp ebx, 8</c>).</summary>
    public const int MaxSounds = 8;

    /// <summary>The centre of the box the listener is measured against.</summary>
    [ScriptParam(ScriptParamType.Real64x3, "Position")]
    public Vector3d Position { get; set; }

    /// <summary>The orientation, whose matrix fills the inverse transform.</summary>
    [ScriptParam(ScriptParamType.Real32x9, "Orientation")]
    public Vector3f Orientation { get; set; }

    /// <summary>The box edges, tested as half lengths.</summary>
    [ScriptParam(ScriptParamType.Real64x3, "Size")]
    public Vector3d Size { get; set; } = new(1, 1, 1);

    /// <summary>The border strip over which the volume ramps off.</summary>
    [ScriptParam(ScriptParamType.Real64, "Falloff")]
    public double Falloff { get; set; } = 10;

    /// <summary>The least seconds to wait between sounds.</summary>
    [ScriptParam(ScriptParamType.Real64, "Min delay")]
    public double MinDelay { get; set; }

    /// <summary>The spread of that wait.</summary>
    [ScriptParam(ScriptParamType.Real64, "Random wait")]
    public double RandomWait { get; set; }

    /// <summary>The sound list, split on spaces, commas and semicolons.</summary>
    [ScriptParam(ScriptParamType.String32, "SoundDef")]
    public string SoundDefs { get; set; } = string.Empty;

    /// <summary>Whether the room is heard from inside a building.</summary>
    [ScriptParam(ScriptParamType.Bool8, "Inside Buildings")]
    public bool InsideBuildings { get; set; } = true;

    /// <summary>Whether the room is heard from outside a building.</summary>
    [ScriptParam(ScriptParamType.Bool8, "Outside Buildings")]
    public bool OutsideBuildings { get; set; } = true;

    /// <summary>The expression that gates the room.</summary>
    [ScriptParam(ScriptParamType.LevelExpression, "On expression")]
    public string OnExpression { get; set; } = string.Empty;

    /// <summary>The seconds the fade spends at one step a tick.</summary>
    [ScriptParam(ScriptParamType.Real64, "Fade time")]
    public double FadeTime { get; set; } = 1.0 / 3.0;

    /// <summary>Whether the music volume scales the gain.</summary>
    [ScriptParam(ScriptParamType.Bool8, "Controlled By Music Volume Setting")]
    public bool IsMusic { get; set; }

    /// <summary>The level of the matching noise sense.</summary>
    [ScriptParam(ScriptParamType.Real32, "Noise level")]
    public float NoiseLevel { get; set; }

    private readonly List<string> _sounds = new();

    private float[] _frame = EngineEuler.Rotation(0, 0, 0);

    /// <summary>The surviving sound names, in script order.</summary>
    public IReadOnlyList<string> Sounds => _sounds;

    /// <summary>The instance volume between <c>0.0</c> and <c>1.0</c>.</summary>
    public double Volume => _volume;

    /// <summary>The frames left before the volume may sound again.</summary>
    public int Delay => _delay;

    /// <summary>The sound service, bound from the level's services.</summary>
    [LevelService]
    public Igi2Sounds? Audio { get; set; }

    /// <summary>Finds where the listener stands and whether it is inside.</summary>
    public IIgi2Listener? Listener { get; set; }

    /// <summary>Draws the delay and the sound, <see langword="null"/> drawing zero.</summary>
    public IgiRandom? Random { get; set; }

    /// <summary>
    /// Applies a placement, taking the frame from the six fields that trail a room:
    /// 0x49A7F3 and 0x49A849.
    /// </summary>
    public void SetParameters(Vector3d position, IReadOnlyList<float> frame, Vector3d size,
        double falloff, string soundDefs)
    {
        ArgumentNullException.ThrowIfNull(frame);
        ArgumentNullException.ThrowIfNull(soundDefs);

        Position = position;
        Size = size;
        Falloff = falloff;
        SoundDefs = soundDefs;
        // The frame is copied, so later changes to the caller's list do not move the box. The flag
        // then keeps Prepare from rebuilding the frame from Orientation.
        _frame = frame.ToArray();
        _isFramed = true;
    }

    /// <summary>
    /// Splits the sound list, capped at eight per 0x49AC55, and draws the first delay.
    /// </summary>
    public void Prepare()
    {
        _sounds.Clear();
        foreach (string sound in SoundDefs.Split([' ', ',', ';'], StringSplitOptions.RemoveEmptyEntries))
        {
            if (_sounds.Count < MaxSounds)
            {
                // Names are cut to 31 characters. Entries beyond the eighth are still split out
                // but are dropped.
                _sounds.Add(sound.Length > 31 ? sound[..31] : sound);
            }
        }

        // A frame given through SetParameters wins over Orientation.
        if (!_isFramed)
        {
            _frame = EngineEuler.Rotation(Orientation.X, Orientation.Y, Orientation.Z);
        }

        DrawDelay();
    }

    /// <summary>
    /// The noise a source anywhere at <paramref name="point"/> imprints, zero where the point sits
    /// outside the box grown by its falloff.
    /// </summary>
    public float NoiseAt(Vector3d point)
    {
        // Written as a negated "greater than" so that a zero, negative or NaN noise level all
        // report no noise.
        if (!(NoiseLevel > 0f)) return 0;

        (X87Single x, X87Single y, X87Single z) = Local(point);

        // Local coordinates are scaled by 1/4096 before they are compared with Size, so a local x
        // of 8192 counts as 2.
        float half = ((X87Single)System.Math.Abs(x.F) * (X87Single)0.000244140625).F;
        float latitudinal = ((X87Single)System.Math.Abs(y.F) * (X87Single)0.000244140625).F;
        float depth = ((X87Single)System.Math.Abs(z.F) * (X87Single)0.000244140625).F;

        // Each axis against its half-length plus the falloff.
        if (!(Size.X + Falloff > half) || !(Size.Y + Falloff > latitudinal) || !(Size.Z + Falloff > depth))
        {
            return 0;
        }

        return NoiseLevel;
    }

    /// <summary>Takes the instance out once its sound has gone or served its time at 0x49B7C4.</summary>
    public void RemoveFromWorld()
    {
        // The delay is redrawn first so that a later return to the world starts with a fresh wait.
        DrawDelay();
        Stop();
    }

    /// <summary>Steps the volume against the listener, then advances the task's script children.</summary>
    public override void Run(Igi2LevelRun level)
    {
        ArgumentNullException.ThrowIfNull(level);

        // Without a listener the volume and delay stay frozen, but the script children still run.
        if (Listener is { } listener) Step(level, listener);
        level.RunChildren(this);
    }

    /// <remarks>
    /// The volume moves by one over thirty times the fade time plus one each frame, rising toward
    /// the target while the room is heard and sinking toward zero otherwise, and is clamped to the
    /// target.
    /// </remarks>
    private void Step(Igi2LevelRun level, IIgi2Listener listener)
    {
        // The expression is built once, on the first step. An empty expression leaves the room
        // always on.
        _on ??= Igi2LevelExpressions.Create(OnExpression, Name, level.Natives);

        // The target is cleared every frame and is only set again by Measure. A frame where the
        // room is not heard therefore always has a target of zero.
        _target = 0;
        bool hearable = false;
        if (_on.IsEmpty || (byte)(long)level.Evaluate(_on) != 0)
        {
            hearable = Measure(listener.Position);
        }

        // The building flags override the measurement. The target Measure set still stands, but
        // the volume is treated as sinking.
        if (!(listener.IsInside ? InsideBuildings : OutsideBuildings))
        {
            hearable = false;
        }

        // With the default fade time of 1/3, the step is 1/(30·1/3+1) = 1/11 ≈ 0.091, so a full
        // rise takes eleven frames.
        X87Single step = (X87Single)1d / ((X87Single)30d * (X87Single)FadeTime + (X87Single)1d);
        double next = hearable ? (step + (X87Single)_volume).Value : ((X87Single)_volume - step).Value;
        // The volume is clamped to the target. When the room is not heard the target is zero, so
        // the volume goes straight to zero instead of stepping down. Moving toward the box edge
        // also lowers the volume at once to the new target.
        _volume = next >= 0 ? Math.Min(_target, next) : 0;

        // Every silent frame redraws the delay, so the countdown only starts running once the room
        // can be heard.
        if (_volume == 0)
        {
            DrawDelay();
            Stop();
        }
        else if (_playing is { } playing)
        {
            // A sound that has ended is dropped and a fresh delay is drawn before another sound is
            // chosen.
            if (playing.IsAlive)
            {
                playing.SetVolumes(-1f, (float)_volume);
            }
            else
            {
                DrawDelay();
                Stop();
            }
        }
        else if (hearable)
        {
            // The low 16 bits of the draw are scaled by 1/65536 and by the sound count, then
            // truncated. With 4 sounds, a raw value of 32768 picks index 2. With no Random the
            // index is always 0, and with no sounds the check below rejects it.
            int index = X87Single.ToInt32((X87Single)(double)(ushort)(Random?.NextRaw() ?? 0)
                * (X87Single)1.52587890625e-5 * (X87Single)(float)_sounds.Count);
            // Any previous handle is deleted before a new one is made, so at most one sound plays
            // at a time.
            Stop();

            // The index is drawn every frame, even while the delay is still counting down; a sound
            // only starts once the delay reaches zero.
            if (_delay == 0 && index < _sounds.Count)
            {
                _playing = Audio?.New(_sounds[index], listener.Position, () => listener.Position);
                _playing?.SetVolumes(-1f, (float)_volume);
            }
        }

        // The countdown happens after the play decision, so a delay of 1 plays on the following
        // frame.
        if (_delay > 0) _delay--;
    }

    /// <summary>
    /// The unit's gain from the distance inside the box, zero outside the clamped box taken by its
    /// falloff, otherwise one less the root of the summed tails over the falloff at 0x49BE02.
    /// </summary>
    private bool Measure(Vector3d listener)
    {
        (X87Single x, X87Single y, X87Single z) = Local(listener);

        X87Single half = (X87Single)System.Math.Abs(x.Value) * (X87Single)0.000244140625;
        X87Single latitudinal = (X87Single)System.Math.Abs(y.Value) * (X87Single)0.000244140625;
        X87Single depth = (X87Single)System.Math.Abs(z.Value) * (X87Single)0.000244140625;

        // A listener beyond half-length plus falloff on any single axis is not heard, and the
        // target stays at zero.
        if (((X87Single)Size.X + (X87Single)Falloff).Value < half.Value
            || ((X87Single)Falloff + (X87Single)Size.Y).Value < latitudinal.Value
            || ((X87Single)Size.Z + (X87Single)Falloff).Value < depth.Value)
        {
            return false;
        }

        // Inside the box itself the gain is full. The edges count as inside.
        if (half.Value <= Size.X && latitudinal.Value <= Size.Y && depth.Value <= Size.Z)
        {
            _target = 1;
            return true;
        }

        // Only the axes past their half-length add a tail. With Size.X 2, Falloff 10 and a scaled
        // x of 8, the tail is 6, giving a gain of 1 − 6/10 = 0.4.
        X87Single sum = (X87Single)0d;
        sum = Past(sum, half, Size.X);
        sum = Past(sum, latitudinal, Size.Y);
        sum = Past(sum, depth, Size.Z);

        double gain = ((X87Single)1d - X87Single.Sqrt(sum) / (X87Single)Falloff).Value;
        // Negative gains are floored to zero. This can happen at a corner, where the summed tails
        // exceed the falloff even though each axis passed the test above.
        _target = gain < 0 ? 0 : gain;
        return true;
    }

    /// <summary>A squared tail past one half-length.</summary>
    private static X87Single Past(X87Single sum, X87Single along, double size)
    {
        if (!(along.Value > size)) return sum;
        return sum + ((along - (X87Single)size) * (along - (X87Single)size));
    }

    private (X87Single X, X87Single Y, X87Single Z) Local(Vector3d point)
    {
        float[] frame = _frame;
        X87Single dx = (X87Single)point.X - (X87Single)Position.X;
        X87Single dy = (X87Single)point.Y - (X87Single)Position.Y;
        X87Single dz = (X87Single)point.Z - (X87Single)Position.Z;

        // The offset is multiplied by the transpose of the nine-value frame, which gives
        // coordinates along the box's own axes.
        return ((X87Single)frame[6] * dz + (X87Single)frame[3] * dy + (X87Single)frame[0] * dx,
                (X87Single)frame[7] * dz + (X87Single)frame[4] * dy + (X87Single)frame[1] * dx,
                (X87Single)frame[8] * dz + (X87Single)frame[5] * dy + (X87Single)frame[2] * dx);
    }

    private void DrawDelay()
    {
        uint raw = Random?.NextRaw() ?? 0;
        // The delay in frames is (u·RandomWait + MinDelay)·30, where u is in [0, 1). For example,
        // MinDelay 2, RandomWait 4 and u 0.5 give 120 frames. With no Random the delay is
        // MinDelay·30.
        _delay = X87Single.ToInt32(((X87Single)(double)(ushort)raw * (X87Single)1.52587890625e-5
            * (X87Single)RandomWait + (X87Single)MinDelay) * (X87Single)30d);
    }

    private void Stop()
    {
        _playing?.Delete();
        _playing = null;
    }

    /// <inheritdoc/>
    protected override void BindLevelServices(IServiceCatalog services)
    {
        ArgumentNullException.ThrowIfNull(services);

        base.BindLevelServices(services);
        // Audio keeps any earlier value when the catalog has no sound service.
        if (services.TryGet(out Igi2Sounds found)) Audio = found;
    }

    /// <inheritdoc/>
    protected override IReadOnlyList<FentaTec.Engine.Tasks.TaskParameter> ScriptParameters =>
        GeneratedScriptParameters;

    /// <summary>
    /// The order must match BindScriptParameters and the script layout.
    /// </summary>
    private static readonly FentaTec.Engine.Tasks.TaskParameter[] GeneratedScriptParameters =
    [
        new("Position", FentaTec.Engine.Tasks.ScriptParamType.Real64x3),
        new("Orientation", FentaTec.Engine.Tasks.ScriptParamType.Real32x9),
        new("Size", FentaTec.Engine.Tasks.ScriptParamType.Real64x3),
        new("Falloff", FentaTec.Engine.Tasks.ScriptParamType.Real64),
        new("Min delay", FentaTec.Engine.Tasks.ScriptParamType.Real64),
        new("Random wait", FentaTec.Engine.Tasks.ScriptParamType.Real64),
        new("SoundDef", FentaTec.Engine.Tasks.ScriptParamType.String32),
        new("Inside Buildings", FentaTec.Engine.Tasks.ScriptParamType.Bool8),
        new("Outside Buildings", FentaTec.Engine.Tasks.ScriptParamType.Bool8),
        new("On expression", FentaTec.Engine.Tasks.ScriptParamType.LevelExpression),
        new("Fade time", FentaTec.Engine.Tasks.ScriptParamType.Real64),
        new("Controlled By Music Volume Setting", FentaTec.Engine.Tasks.ScriptParamType.Bool8),
        new("Noise level", FentaTec.Engine.Tasks.ScriptParamType.Real32),
    ];

    /// <inheritdoc/>
    protected override void BindScriptParameters(FentaTec.Engine.Tasks.ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);

        // The reads must follow the order of GeneratedScriptParameters, because the reader is
        // positional.
        Position = reader.ReadReal64x3();
        Orientation = reader.ReadReal32x9();
        Size = reader.ReadReal64x3();
        Falloff = reader.ReadReal64();
        MinDelay = reader.ReadReal64();
        RandomWait = reader.ReadReal64();
        SoundDefs = reader.ReadString();
        InsideBuildings = reader.ReadBool8();
        OutsideBuildings = reader.ReadBool8();
        OnExpression = reader.ReadString();
        FadeTime = reader.ReadReal64();
        IsMusic = reader.ReadBool8();
        NoiseLevel = reader.ReadReal32();
    }

    /// <inheritdoc/>
    public override bool TryGetScriptValue(string name, out object? value)
    {
        switch (name)
        {
            case "Position":
                value = Position;
                return true;
            case "Orientation":
                value = Orientation;
                return true;
            case "Size":
                value = Size;
                return true;
            case "Falloff":
                value = Falloff;
                return true;
            case "Min delay":
                value = MinDelay;
                return true;
            case "Random wait":
                value = RandomWait;
                return true;
            case "SoundDef":
                value = SoundDefs;
                return true;
            case "Inside Buildings":
                value = InsideBuildings;
                return true;
            case "Outside Buildings":
                value = OutsideBuildings;
                return true;
            case "On expression":
                value = OnExpression;
                return true;
            case "Fade time":
                value = FadeTime;
                return true;
            case "Controlled By Music Volume Setting":
                value = IsMusic;
                return true;
            case "Noise level":
                value = NoiseLevel;
                return true;
        }

        return base.TryGetScriptValue(name, out value);
    }

    /// <inheritdoc/>
    public override bool TrySetScriptValue(string name, object? value)
    {
        switch (name)
        {
            case "Position":
                if (value is not Vector3d cPosition) return false;
                Position = cPosition;
                return true;
            case "Orientation":
                if (value is not Vector3f cOrientation) return false;
                Orientation = cOrientation;
                return true;
            case "Size":
                if (value is not Vector3d cSize) return false;
                Size = cSize;
                return true;
            case "Falloff":
                if (value is not double cFalloff) return false;
                Falloff = cFalloff;
                return true;
            case "Min delay":
                if (value is not double cMindelay) return false;
                MinDelay = cMindelay;
                return true;
            case "Random wait":
                if (value is not double cRandomwait) return false;
                RandomWait = cRandomwait;
                return true;
            case "SoundDef":
                if (value is not string cSounddef) return false;
                SoundDefs = cSounddef;
                return true;
            case "Inside Buildings":
                if (value is not bool cInsidebuildings) return false;
                InsideBuildings = cInsidebuildings;
                return true;
            case "Outside Buildings":
                if (value is not bool cOutsidebuildings) return false;
                OutsideBuildings = cOutsidebuildings;
                return true;
            case "On expression":
                if (value is not string cOnexpression) return false;
                OnExpression = cOnexpression;
                return true;
            case "Fade time":
                if (value is not double cFadetime) return false;
                FadeTime = cFadetime;
                return true;
            case "Controlled By Music Volume Setting":
                if (value is not bool cVolumesetting) return false;
                IsMusic = cVolumesetting;
                return true;
            case "Noise level":
                // Only a boxed float is accepted here; a double is refused.
                if (value is not float cNoiselevel) return false;
                NoiseLevel = cNoiselevel;
                return true;
        }

        return base.TrySetScriptValue(name, value);
    }

    // The gain and target carry between frames; _frame, set from Orientation, is overwritten by
    // SetParameters when the placement supplies one.
    private FentaTec.Scripting.Expressions.LevelExpression? _on;

    private bool _isFramed;

    private double _volume;

    private double _target;

    private int _delay;

    private Igi2Sound? _playing;
}
