using System.Globalization;
using System.Runtime.CompilerServices;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Engine.Titles;
using FentaTec.Game.Flow;
using FentaTec.Game.Igi2.Animation;
using FentaTec.Game.Igi2.Audio;
using FentaTec.Game.Igi2.Scripting;
using FentaTec.Game.Saves;
using FentaTec.Scripting.Expressions;

namespace FentaTec.Game.Igi2.Flow;

/// <summary>
/// Native <c>StatusMessage</c> task. Once its send script is true, or it is
/// forced, it plays an optional sound and shows its text piece by piece on the
/// level's status line, each piece held for its share of the duration.
/// </summary>
/// <remarks>
/// Pacing runs on the level flow's tick: a piece stays <c>30 *</c> duration
/// <c>* piece length / text length</c> ticks. The display state is saved and
/// exported to the scripts.
/// </remarks>
public sealed class Igi2StatusMessageTask : Igi2Task, ISavedState
{
    public const string TypeName = "StatusMessage";

    /// <summary><c>nTickSendt</c> of a message that has just been sent.</summary>
    public const int SentAtOnce = -10000000;

    /// <summary>Longest string-table key.</summary>
    public const int KeyLength = 255;

    /// <summary>Separators between the text's keys.</summary>
    private const string Separators = ",\t\n";

    /// <summary>"<c>//</c>": a line starting with it is skipped.</summary>
    private const string Comment = "//";

    /// <summary>The send script, compiled once against the level's natives.</summary>
    private LevelExpression? _send;

    /// <summary>
    /// The level flow, for its tick. <see langword="null"/> on a level without one.
    /// </summary>
    private Igi2LevelFlowTask? _flow;

    /// <summary>
    /// The playing sound. <see langword="null"/> when none plays.
    /// </summary>
    private Igi2Sound? _sound;

    /// <summary>
    /// The offset in <see cref="Text"/> the next piece starts at;
    /// <see langword="null"/> once the text is spent.
    /// </summary>
    private int? _next;

    /// <summary>
    /// Ticks the message has been displaying.
    /// </summary>
    private int _ticks;

    /// <summary>
    /// <c>nTickSendt</c>: the tick the current piece was shown at, or
    /// <see cref="SentAtOnce"/> right after the message was sent.
    /// </summary>
    private int _tickSent;

    /// <summary>Ticks since the display finished (<c>nTicksSinceFinishedDisplay</c>).</summary>
    private int _ticksSinceFinishedDisplay;

    /// <summary><c>isDisplay</c>: the message is displaying.</summary>
    private byte _isDisplay;

    /// <summary><c>isSendt</c>.</summary>
    private byte _isSent;

    /// <summary><c>isFinishedDisplay</c>.</summary>
    private byte _isFinishedDisplay;

    /// <summary>
    /// The level's status line the pieces are shown on.
    /// </summary>
    public Igi2StatusMessageScreen? Screen { get; set; }

    /// <summary>
    /// The level's sounds, for the message's sound and its lip-sync track.
    /// <see langword="null"/> on a level without them.
    /// </summary>
    [LevelService]
    public Igi2Sounds? Sounds { get; set; }

    /// <summary>
    /// The listener position, injected by the renderer: status sounds play at
    /// the view point.
    /// </summary>
    public Func<Vector3d>? Listener { get; set; }

    /// <summary>
    /// Resolves a task by its ID, for <see cref="MorphTaskIds"/>.
    /// </summary>
    public Func<int, object?>? TaskById { get; set; }

    /// <summary>
    /// Counts the text's pieces and their total length, then rewinds to the
    /// first piece.
    /// </summary>
    public void InitText()
    {
        // An empty text has no pieces: the count and length stay 0 and the task shows nothing.
        _next = Text.Length > 0 ? 0 : null;
        PieceCount = 0;
        TextLength = 0;
        if (_next is null) return;
        // Walks every piece once through UpdateText so the pacing in Wait can divide by the total
        // length; CurrentText is left on the last piece.
        while (_next is not null)
        {
            PieceCount++;
            UpdateText();
            TextLength += CurrentText?.Length ?? 0;
        }

        // Rewinds so the first display starts from the first piece again.
        _next = 0;
    }

    /// <summary>
    /// The piece of the text on screen now.
    /// </summary>
    public string? CurrentText { get; private set; }

    /// <summary>
    /// Number of text pieces, computed by <see cref="InitText"/>.
    /// </summary>
    public int PieceCount { get; private set; }

    /// <summary>Total length of the pieces, computed by <see cref="InitText"/>.</summary>
    public int TextLength { get; private set; }

    /// <summary>
    /// Whether the message has been sent (<c>isSendt</c>).
    /// </summary>
    public bool IsSent => _isSent != 0;

    /// <summary>
    /// Whether the message is displaying (<c>isDisplay</c>).
    /// </summary>
    public bool IsDisplay => _isDisplay != 0;

    /// <summary>
    /// Whether the message has been shown to the last piece
    /// (<c>isFinishedDisplay</c>).
    /// </summary>
    public bool IsFinishedDisplay => _isFinishedDisplay != 0;

    /// <summary>
    /// <c>nFinishedDisplay</c>: -1 until the first finished display, counted up
    /// at each.
    /// </summary>
    public int FinishedDisplayCount => _finishedDisplay;

    /// <summary><c>nTickSendt</c>: see <see cref="SentAtOnce"/>.</summary>
    public int TickSent => _tickSent;

    /// <summary>Ticks the message has been displaying.</summary>
    public int Ticks => _ticks;

    /// <summary>
    /// The screen slot of the piece on screen now, or -1.
    /// </summary>
    public int Slot => _slot;

    /// <summary>
    /// Whether the message is sent regardless of its send script.
    /// </summary>
    public bool IsForceSend { get; set; }

    /// <summary>
    /// The field order here must match ReadState exactly; saves depend on it.
    /// </summary>
    public void WriteState(StateWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        // nTickSendt, nFinishedDisplay, nTicksSinceFinishedDisplay.
        writer.Int(_tickSent);
        writer.Int(_finishedDisplay);
        writer.Int(_ticksSinceFinishedDisplay);
        writer.Bool(IsForceSend);
        writer.Bool(_isDisplay != 0);
        writer.Bool(_isSent != 0);
        writer.Bool(_isFinishedDisplay != 0);
        writer.Bool(IsFinishedPrinting);
        writer.Int(_ticks);
    }

    /// <summary>
    /// Reads in the same order WriteState writes; the current piece and slot are not saved.
    /// </summary>
    public void ReadState(StateReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        _tickSent = reader.Int();
        _finishedDisplay = reader.Int();
        _ticksSinceFinishedDisplay = reader.Int();
        IsForceSend = reader.Bool();
        _isDisplay = reader.Bool() ? (byte)1 : (byte)0;
        _isSent = reader.Bool() ? (byte)1 : (byte)0;
        _isFinishedDisplay = reader.Bool() ? (byte)1 : (byte)0;
        IsFinishedPrinting = reader.Bool();
        _ticks = reader.Int();
    }

    /// <summary>
    /// The message position, where its sound plays when there is no listener.
    /// </summary>
    [ScriptParam(ScriptParamType.Real64x3, "Position")]
    public Vector3d Position { get; set; }

    /// <summary>The message orientation.</summary>
    [ScriptParam(ScriptParamType.Real32x9, "Orientation")]
    public Vector3f Orientation { get; set; }

    /// <summary>
    /// The send script: a boolean expression; the message is sent when it is true.
    /// </summary>
    [ScriptParam(ScriptParamType.VarString, "Send")]
    public string SendScript { get; set; } = string.Empty;

    /// <summary>The text, as string-table keys when <see cref="IsLocalized"/>.</summary>
    [ScriptParam(ScriptParamType.VarString, "Text")]
    public string Text { get; set; } = string.Empty;

    /// <summary>The sprite.</summary>
    [ScriptParam(ScriptParamType.VarString, "Sprite")]
    public string Sprite { get; set; } = string.Empty;

    /// <summary>The sound.</summary>
    [ScriptParam(ScriptParamType.VarString, "Sound")]
    public string Sound { get; set; } = string.Empty;

    /// <summary>Whether the message is sent only once.</summary>
    [ScriptParam(ScriptParamType.Bool8, "Is send once")]
    public bool IsSendOnce { get; set; }

    /// <summary>Whether the message belongs to a cutscene.</summary>
    [ScriptParam(ScriptParamType.Bool8, "Cutscene message")]
    public bool IsCutsceneMessage { get; set; }

    /// <summary>
    /// Hold time in seconds; the sound's length once a sound plays.
    /// </summary>
    [ScriptParam(ScriptParamType.Real32, "Duration")]
    public float Duration { get; set; } = 5.0f;

    /// <summary>
    /// Tokens split by comma, tab, newline and space; each token's leading
    /// digits are the ID of a morph task driven by the sound, see
    /// <see cref="UpdateMorph"/>.
    /// </summary>
    [ScriptParam(ScriptParamType.VarString, "Morph QTask IDs")]
    public string MorphTaskIds { get; set; } = string.Empty;

    /// <summary>
    /// Whether the text holds string-table keys split by separators; otherwise
    /// it is shown whole.
    /// </summary>
    public bool IsLocalized { get; set; } = true;

    /// <summary>
    /// Whether the screen has finished printing the text; the display does not
    /// finish before.
    /// </summary>
    public bool IsFinishedPrinting { get; set; }

    /// <summary>
    /// The string table resolving the text's keys. <see langword="null"/> before
    /// a language has been selected — the key shows in place.
    /// </summary>
    public Igi2Strings? Strings { get; set; }

    /// <summary>
    /// The screen slot of the piece on screen now, or -1.
    /// </summary>
    private int _slot = -1;

    /// <summary>
    /// How many displays finished; -1 until the first finishes
    /// (<c>nFinishedDisplay</c>).
    /// </summary>
    private int _finishedDisplay = -1;

    /// <summary><c>Run</c>.</summary>
    public override void Run(Igi2LevelRun level)
    {
        ArgumentNullException.ThrowIfNull(level);
        _flow = level.LevelFlow;
        // The send script is compiled lazily on first need, so an unsent forced message never
        // compiles it.
        var step = Step(_flow?.Tick ?? 0, () =>
        {
            _send ??= Igi2LevelExpressions.Create(SendScript, Name, level.Natives);
            // An empty send script never sends; the message can then only start when forced.
            return !_send.IsEmpty && level.Evaluate(_send) != 0;
        });
        switch (step)
        {
            // Done only comes back for a forced message that finished, so a forced message deletes
            // itself after one showing.
            case StatusMessageStep.Done:
                Tree.Delete(this);
                break;
            case StatusMessageStep.Running:
                level.RunChildren(this);
                break;
        }
    }

    public Igi2StatusMessageTask()
    {
    }

    /// <summary>
    /// One timing step at the level's <paramref name="now"/>.
    /// <paramref name="sent"/> is asked only while the message is not displaying
    /// and not forced.
    /// </summary>
    public StatusMessageStep Step(int now, Func<bool> sent)
    {
        ArgumentNullException.ThrowIfNull(sent);
        // A send-once message that has finished only counts ticks since finishing and never shows
        // again.
        if (_isFinishedDisplay != 0)
        {
            _ticksSinceFinishedDisplay++;
            if (IsSendOnce) return StatusMessageStep.Finished;
        }

        if (_isDisplay == 0)
        {
            // Forcing short-circuits the script: sent() is not evaluated while forced.
            if (IsForceSend || sent())
            {
                // SentAtOnce makes now > _tickSent + Wait() hold on the very next check, so the
                // first piece shows in the same step.
                _tickSent = SentAtOnce;
                _isDisplay = 1;
                _isFinishedDisplay = 0;
                PlaySound();
                _isSent = 1;
            }
            else
            {
                _isDisplay = 0;
            }
        }

        if (_isDisplay != 0)
        {
            // Morphs are driven before _ticks advances, so the first displayed tick reads envelope
            // entry 0.
            UpdateMorph();
            _ticks++;
            // Example: Duration 5 s, piece 10 of 40 characters gives 30*5*10/40 = 37 ticks before
            // the next piece.
            if (now > _tickSent + Wait())
            {
                if (_next is not null)
                {
                    UpdateText();
                    // The old piece's slot is freed before the new one is registered, so only one
                    // slot is held at a time.
                    if (_slot != -1) Screen?.Remove(_slot);
                    _slot = Screen?.Register(this) ?? -1;
                    _tickSent = now;
                }
                else
                {
                    // Last piece shown.
                    if (_tickSent != SentAtOnce && IsFinishedPrinting)
                    {
                        if (_slot != -1)
                        {
                            Screen?.Remove(_slot);
                            _slot = -1;
                        }

                        KillSound();
                        if (IsForceSend)
                        {
                            return StatusMessageStep.Done;
                        }

                        // Resets for a repeat showing: the text rewinds and the script is asked
                        // again on a later step.
                        _ticks = 0;
                        _isDisplay = 0;
                        _isFinishedDisplay = 1;
                        _finishedDisplay++;
                        _next = Text.Length > 0 ? 0 : null;
                    }

                    // Restarting the wait here keeps the last piece on screen for another full
                    // wait before the end is checked again.
                    _tickSent = now;
                }
            }
        }

        return StatusMessageStep.Running;
    }

    /// <summary>
    /// Exports the display state to the script variables.
    /// </summary>
    protected override void OnExportVars(ScriptVarRegistry variables)
    {
        ArgumentNullException.ThrowIfNull(variables);
        variables.BindInt(this, "isSendt",
            () => _isSent,
            value => _isSent = (byte)value, sizeof(byte));
        variables.BindInt(this, "nTickSendt",
            () => _tickSent,
            value => _tickSent = value, sizeof(int));
        variables.BindInt(this, "isFinishedDisplay",
            () => _isFinishedDisplay,
            value => _isFinishedDisplay = (byte)value,
            sizeof(byte));
        variables.BindInt(this, "nFinishedDisplay",
            () => _finishedDisplay,
            value => _finishedDisplay = value, sizeof(int));
        variables.BindInt(this, "nTicksSinceFinishedDisplay",
            () => _ticksSinceFinishedDisplay,
            value => _ticksSinceFinishedDisplay = value,
            sizeof(int));
    }

    /// <summary>
    /// A float as <c>__ftol</c>: truncate toward zero, <see cref="int.MinValue"/> on NaN or out of
    /// range. Used for the pacing ticks.
    /// </summary>
    private static int Store(X87Single value)
    {
        // Truncation toward zero matches the float-to-int store; NaN or out-of-range gives
        // int.MinValue, which makes the wait check pass at once.
        var truncated = Math.Truncate(value.Value);
        return double.IsNaN(truncated) || truncated < int.MinValue || truncated > int.MaxValue
            ? int.MinValue
            : (int)truncated;
    }

    /// <summary>
    /// <c>strcspn</c>: the length of the leading run of characters not in
    /// <paramref name="set"/>.
    /// </summary>
    private static int Cspn(string s, int at, string set)
    {
        var n = at;
        while (n < s.Length && set.IndexOf(s[n], StringComparison.Ordinal) < 0) n++;
        return n - at;
    }

    /// <summary>
    /// <c>strpbrk</c>: the position of the next character of
    /// <paramref name="set"/> at or after <paramref name="at"/>, if any.
    /// </summary>
    private static int? Pbrk(string s, int at, string set)
    {
        var n = at + Cspn(s, at, set);
        return n < s.Length ? n : null;
    }

    /// <summary>
    /// Ticks the current piece stays: 30 ticks per second times the duration,
    /// times the current piece's share of the whole text.
    /// </summary>
    private int Wait()
    {
        // With no piece yet the whole duration is used: 30 * 5 s = 150 ticks.
        var perSecond = (X87Single)30.0 * (X87Single)Duration;
        return CurrentText is { } current
            ? Store(perSecond * (X87Single)(uint)current.Length / (X87Single)TextLength)
            : Store(perSecond);
    }

    /// <summary>
    /// Cuts out the current piece, resolves it in <see cref="Strings"/> and
    /// advances <see cref="_next"/> past the separators, skipping lines that
    /// start with <c>//</c>.
    /// </summary>
    private void UpdateText()
    {
        if (_next is not { } start) return;
        var text = Text;
        if (!IsLocalized)
        {
            // An unlocalized text is one piece holding the rest of the text, and the text is then
            // spent.
            CurrentText = text[start..];
            _next = null;
            return;
        }

        var length = Cspn(text, start, Separators);
        var comment = text.IndexOf(Comment, start, StringComparison.Ordinal);
        // A "//" inside the key cuts it short, so a trailing comment is not part of the key.
        if (comment >= 0 && comment - start < length) length = comment - start;
        // Keys are capped at KeyLength characters.
        if (length > KeyLength) length = KeyLength;
        var key = text.Substring(start, Math.Min(length, text.Length - start));
        // A key missing from the table, or no table at all, shows the key itself.
        CurrentText = Strings?.Get(key) ?? key;

        var candidate = Pbrk(text, start, Separators);
        while (candidate is { } i)
        {
            var p = i;
            // Runs of separators and spaces between keys count as one break.
            while (p < text.Length
                   && (Separators.Contains(text[p], StringComparison.Ordinal) || text[p] == ' ')) p++;
            // A following "//" line is skipped to its newline and the search resumes from there;
            // with no newline after it the text is spent.
            if (string.CompareOrdinal(text, p, Comment, 0, Comment.Length) != 0)
            {
                // Separators running to the end of the text leave nothing, so the text is spent.
                candidate = p < text.Length ? p : null;
                break;
            }

            var next = Pbrk(text, p, "\n");
            candidate = next is { } line ? Pbrk(text, line, Separators) : null;
        }

        _next = candidate;
    }

    /// <summary>
    /// Starts the sound at the listener, or at <see cref="Position"/> without
    /// one, and takes its length as the duration.
    /// </summary>
    private void PlaySound()
    {
        // At most one sound per message: a repeat send while a sound still plays does not start
        // another.
        if (Sound.Length == 0 || _sound is not null || Sounds is not { } sounds) return;
        var listener = Listener?.Invoke() ?? Position;
        if (sounds.New(Sound, listener, Listener) is { } sound)
        {
            _sound = sound;
            // The sound's length replaces Duration for good, so later showings keep the sound's
            // pacing. Example: 90 ticks gives 3 s.
            Duration = ((X87Single)(float)sounds.LengthTicks(Sound) / (X87Single)30.0).F;
        }
    }

    /// <summary>
    /// Drives the morph tasks named in <see cref="MorphTaskIds"/> from the
    /// sound's lip-sync track at the current display tick; past its end, or
    /// without a track, the weight is 0.
    /// </summary>
    private void UpdateMorph()
    {
        if (MorphTaskIds.Length == 0 || TaskById is null) return;

        var lipSync = Sounds?.LipSync;
        // Without lip-sync data the envelope is empty and every weight is set to 0.
        ReadOnlySpan<float> envelope = lipSync is null ? default : lipSync.Track(Sound);
        foreach (var token in MorphTaskIds.Split([',', '\t', '\n', ' '], StringSplitOptions.RemoveEmptyEntries))
        {
            // Only the leading digits count: "12a" names task 12 and a token without leading
            // digits is skipped.
            var digits = 0;
            while (digits < token.Length && char.IsAsciiDigit(token[digits])) digits++;
            if (digits == 0
                || !int.TryParse(token.AsSpan(0, digits), NumberStyles.None,
                    CultureInfo.InvariantCulture, out var id) || id >= 4096)
                continue;
            // IDs that resolve to anything other than morph targets are left alone.
            if (TaskById(id) is IIgi2MorphTargets morph)
            {
                // Only the first morph weight is driven.
                morph.MorphWeights[0] = _ticks < envelope.Length ? envelope[_ticks] : 0f;
            }
        }
    }

    /// <summary>
    /// Stops the playing sound, if any.
    /// </summary>
    private void KillSound()
    {
        _sound?.Delete();
        _sound = null;
    }

    protected override void BindLevelServices(IServiceCatalog services)
    {
        ArgumentNullException.ThrowIfNull(services);
        base.BindLevelServices(services);
        // Sounds stay as they were when the catalog has none.
        if (services.TryGet<Igi2Sounds>(out var sounds)) Sounds = sounds;
    }

    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        Position = reader.ReadReal64x3();
        Orientation = reader.ReadReal32x9();
        SendScript = reader.ReadString();
        Text = reader.ReadString();
        Sprite = reader.ReadString();
        Sound = reader.ReadString();
        IsSendOnce = reader.ReadBool8();
        IsCutsceneMessage = reader.ReadBool8();
        Duration = reader.ReadReal32();
        MorphTaskIds = reader.ReadString();
    }

    public override bool TryGetScriptValue(string name, out object? value)
    {
        switch (name)
        {
            case "Position": value = Position; return true;
            case "Orientation": value = Orientation; return true;
            case "Send": value = SendScript; return true;
            case "Text": value = Text; return true;
            case "Sprite": value = Sprite; return true;
            case "Sound": value = Sound; return true;
            case "Is send once": value = IsSendOnce; return true;
            case "Cutscene message": value = IsCutsceneMessage; return true;
            case "Duration": value = Duration; return true;
            case "Morph QTask IDs": value = MorphTaskIds; return true;
            default: return base.TryGetScriptValue(name, out value);
        }
    }

    public override bool TrySetScriptValue(string name, object? value)
    {
        switch (name)
        {
            // A value of the wrong type is refused and leaves the parameter unchanged.
            case "Position": if (value is not Vector3d position) return false; Position = position; return true;
            case "Orientation": if (value is not Vector3f orientation) return false; Orientation = orientation; return true;
            case "Send": if (value is not string send) return false; SendScript = send; return true;
            case "Text": if (value is not string text) return false; Text = text; return true;
            case "Sprite": if (value is not string sprite) return false; Sprite = sprite; return true;
            case "Sound": if (value is not string sound) return false; Sound = sound; return true;
            case "Is send once": if (value is not bool sendOnce) return false; IsSendOnce = sendOnce; return true;
            case "Cutscene message": if (value is not bool cutscene) return false; IsCutsceneMessage = cutscene; return true;
            case "Duration": if (value is not float duration) return false; Duration = duration; return true;
            case "Morph QTask IDs": if (value is not string morph) return false; MorphTaskIds = morph; return true;
            default: return base.TrySetScriptValue(name, value);
        }
    }

    /// <summary>
    /// The order matches BindScriptParameters' reads.
    /// </summary>
    private static readonly TaskParameter[] GeneratedScriptParameters =
    [
        new("Position", ScriptParamType.Real64x3),
        new("Orientation", ScriptParamType.Real32x9),
        new("Send", ScriptParamType.VarString),
        new("Text", ScriptParamType.VarString),
        new("Sprite", ScriptParamType.VarString),
        new("Sound", ScriptParamType.VarString),
        new("Is send once", ScriptParamType.Bool8),
        new("Cutscene message", ScriptParamType.Bool8),
        new("Duration", ScriptParamType.Real32),
        new("Morph QTask IDs", ScriptParamType.VarString),
    ];
}
