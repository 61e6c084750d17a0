namespace FentaTec.Game.Igi2.Flow;

using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Engine.Titles;
using FentaTec.Game.Igi2.Audio;
using FentaTec.Game.Igi2.Scripting;
using FentaTec.Game.Saves;
using FentaTec.Game.World;
using FentaTec.Scripting.Runtime;

/// <summary>The script-triggered sound generator (<c>TScnSoundGenerator</c>): while it runs, its children's scripts
/// play a sound through a scripted <c>PlaySound</c> call and cut it short with a scripted <c>StopSound</c>.</summary>
public sealed class Igi2SoundGeneratorTask : Igi2Task, ISavedState
{
    public const string TypeName = "SoundGenerator";

    /// <summary>The native a script plays the generator's sound with.</summary>
    public const string PlaySoundNative = "SoundGenerator_PlaySound";

    public const string StopSoundNative = "SoundGenerator_StopSound";

    /// <summary>The sound a call names is clipped to this many characters (<c>TScnSoundGenerator</c>'s 31-byte sound member).</summary>
    public const int MaxSoundName = 31;

    [LevelService]
    public Igi2Sounds Sounds { get; set; }

    /// <summary>The sound the generator played — the level script's PlaySound argument, clipped.</summary>
    public string Sound { get; private set; } = string.Empty;

    /// <summary>The sound the generator plays, until it is stopped.</summary>
    private Igi2Sound _sound;

    /// <summary>
    /// Kept as a byte so the exported isPlaying variable can read and write it directly as an int.
    /// </summary>
    private byte _isPlaying;

    public void WriteState(StateWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);

        writer.Text(Sound);
        // Only the name and flag are saved; the live sound handle is not, so after a load
        // IsPlaying can be set with no sound playing.
        writer.Bool(_isPlaying != 0);
    }

    public void ReadState(StateReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);

        Sound = reader.Text();
        _isPlaying = reader.Bool() ? (byte)1 : (byte)0;
    }

    public bool IsPlaying => _isPlaying != 0;

    /// <summary>The script generator's sound hooks — the natives the scripted generator delegate is bound to.</summary>
    public static void Register(NativeRegistry natives, Igi2ScriptFunctions functions)
    {
        ArgumentNullException.ThrowIfNull(natives);
        ArgumentNullException.ThrowIfNull(functions);

        functions.Register(natives, PlaySoundNative, call =>
        {
            // A call with no argument is ignored rather than stopping the current sound.
            if (call.Count > 0 && call.Context is Igi2SoundGeneratorTask generator)
                generator.Play(call.GetText(0));

            return QvmValue.Zero;
        }, 1);
        functions.Register(natives, StopSoundNative, call =>
        {
            (call.Context as Igi2SoundGeneratorTask)?.Stop();
            return QvmValue.Zero;
        }, 0);
    }

    public override void Run(Igi2LevelRun level)
    {
        ArgumentNullException.ThrowIfNull(level);

        // Both natives point at this generator only while its children run; scripts outside it
        // reach no generator.
        level.Natives.SetSymbolContext(PlaySoundNative, this);
        level.Natives.SetSymbolContext(StopSoundNative, this);
        try
        {
            level.RunChildren(this);
        }
        finally
        {
            level.Natives.SetSymbolContext(PlaySoundNative, null);
            level.Natives.SetSymbolContext(StopSoundNative, null);
        }
    }

    /// <summary>The generator's PlaySound: stops any sound, then plays the named sound, clipped to <see cref="MaxSoundName"/>
    /// characters, where the generator stands; an empty name leaves the generator silent.</summary>
    public void Play(string name)
    {
        ArgumentNullException.ThrowIfNull(name);

        // Any earlier sound is cut off first, so a generator never holds two sounds at once.
        Stop();
        // A name of 40 characters keeps its first 31.
        Sound = name.Length <= MaxSoundName ? name : name[..MaxSoundName];
        if (Sound.Length <= 0)
            return;

        // Passes the position now and the Where method itself, so the sound can follow a moving
        // ancestor.
        if (Sounds?.New(Sound, Where(), Where) is { } sound)
        {
            _sound = sound;
            _isPlaying = 1;
        }
    }

    /// <summary>Cuts the sound off.</summary>
    public void Stop()
    {
        _sound?.Delete();
        _sound = null;
        _isPlaying = 0;
    }

    /// <summary><c>TScnSoundGenerator::ExportVars</c>: the level's running flag — how a script polls whether the tone still sounds.</summary>
    protected override void OnExportVars(ScriptVarRegistry variables)
    {
        ArgumentNullException.ThrowIfNull(variables);

        // A script writing isPlaying only changes the flag; it neither plays nor stops the sound.
        variables.BindInt(this, "isPlaying", () => _isPlaying, value => _isPlaying = (byte)value, 1);
    }

    private Vector3d Where()
    {
        // The generator sounds from its nearest ancestor that has a place: an attach parent's attach position, or a scripted Position.
        for (GameTask cursor = Parent; cursor is not null; cursor = cursor.Parent)
        {
            if (cursor is IAttachParent attach)
                return attach.AttachPosition;
            if (cursor.TryGetScriptValue("Position", out var value) && value is Vector3d at)
                return at;
        }

        // With no placed ancestor the sound is given the world origin.
        return default;
    }

    protected override void BindLevelServices(IServiceCatalog services)
    {
        ArgumentNullException.ThrowIfNull(services);

        base.BindLevelServices(services);
        if (services.TryGet(out Igi2Sounds sounds))
            Sounds = sounds;
    }
}
