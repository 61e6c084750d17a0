/*
 * Previews a sound. Show checks that the data is ILSF, decodes it to 16-bit PCM and reduces it to
 * a 512-column peak table for the waveform. The button plays from the start or stops, and a left
 * click on the waveform plays from that point. Each playback makes a new device buffer from the
 * PCM past the chosen frame, and the playhead is timed by this element's own clock. Release frees
 * the last buffer.
 */
using System.Buffers.Binary;
using FentaTec.Audio;
using FentaTec.Formats.Sound;
using FentaTec.UI;
using FentaTec.UI.Drawing;
using FentaTec.UI.Editor.Input;
using FentaTec.UI.Editor.Theme;
using FentaTec.UI.Editor.Widgets;
using FentaTec.UI.Kit;
using FentaTec.UI.Layout;

namespace FentaTec.Editor.Panels;

/// <summary>Decodes an ILSF sound and plays it through the engine's audio, with its waveform</summary>
internal sealed class SoundPreview : EditorElement
{
    private readonly IAudioDevice _device;
    private readonly Button _play;

    private AudioFormat _format;
    /// <summary>
    /// Made by each PlayFrom and kept after the voice stops; only the next PlayFrom or Release
    /// destroys it.
    /// </summary>
    private AudioBufferHandle? _buffer;
    private AudioVoiceHandle? _voice;
    private double _duration;

    /// <summary>
    /// The playhead sits at _from + (_clock - _started): _clock sums OnUpdate's elapsed time,
    /// _started is its value when playback began, and _from is the start offset in seconds.
    /// </summary>
    private double _started;
    private double _clock;
    private double _from;

    // one amplitude pair per column of the waveform, negative and positive peaks
    private (float Low, float High)[] _peaks = [];
    private byte[] _pcm = [];

    public string Facts { get; private set; } = string.Empty;

    public SoundPreview(EditorTheme theme, IAudioDevice device) : base(theme)
    {
        _device = device;
        _play = new Button(theme, "Play", KitIcon.Play);
        _play.Clicked += () =>
        {
            if (IsPlaying)
            {
                Stop();
            }
            else
            {
                PlayFrom(0d);
            }
        };
        AddChild(_play);
    }

    /// <summary>
    /// A voice handle outlives its sound, so the device is asked whether it is still playing.
    /// </summary>
    private bool IsPlaying => _voice is { } voice && _device.IsPlaying(voice);

    /// <returns>false when the data is not an ILSF sound</returns>
    public bool Show(ReadOnlyMemory<byte> data)
    {
        // Releasing first frees the previous voice and buffer even when the new data is rejected.
        // Clearing the peaks hides the button and makes clicks ignored.
        Release();
        _peaks = [];
        Facts = string.Empty;

        if (data.IsEmpty || !IlsfFile.IsIlsf(data.Span))
        {
            return false;
        }

        IlsfFile sound = IlsfFile.Read(data);
        _pcm = sound.DecodePcm().ToArray();
        _format = new AudioFormat(sound.SampleRate, sound.Channels, 16);
        _duration = sound.Duration.TotalSeconds;
        // The invariant culture fixes the decimal point, giving for example 1.25 s • 22050 Hz •
        // mono • ADPCM.
        Facts = string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"{sound.Duration.TotalSeconds:0.00} s  •  {sound.SampleRate} Hz  •  {(sound.Channels == 1 ? "mono" : $"{sound.Channels} channels")}  •  {(sound.IsAdpcm ? "ADPCM" : "PCM")}");

        BuildPeaks(512);
        return true;
    }

    /// <summary>Give the sound device back</summary>
    public void Release()
    {
        Stop();
        if (_buffer is { } buffer)
        {
            _device.DestroyBuffer(buffer);
            _buffer = null;
        }
    }

    protected override UiVec2 MeasureContent(LayoutContext context, UiVec2 available) => available;

    protected override void ArrangeContent(LayoutContext context, UiRect contentRect)
    {
        _play.Measure(context, new UiVec2(float.PositiveInfinity, Theme.ControlHeight));
        _play.Arrange(new UiRect(contentRect.X + Theme.Px(8f), contentRect.Y + Theme.Px(8f), _play.DesiredSize.X, Theme.ControlHeight));
    }

    protected override void OnUpdate(float elapsedSeconds)
    {
        _clock += elapsedSeconds;
        _play.Text = IsPlaying ? "Stop" : "Play";
        _play.Icon = IsPlaying ? KitIcon.Stop : KitIcon.Play;
        _play.Visibility = _peaks.Length > 0 ? Visibility.Visible : Visibility.Hidden;
    }

    protected internal override bool OnPointerDown(in PointerEvent e)
    {
        UiRect wave = WaveRect;
        if (e.Button != FentaTec.Input.MouseButton.Left || _peaks.Length == 0 || !wave.Contains(e.Position))
        {
            return false;
        }

        // The click's share of the width becomes a time: 100 px into a 400 px wave of a 2 s sound
        // plays from 0.5 s.
        PlayFrom(Math.Clamp((e.Position.X - wave.X) / wave.Width, 0f, 1f) * _duration);
        return true;
    }

    protected override void OnDraw(UiPainter painter)
    {
        painter.FillRect(Bounds, Theme.Input);
        if (_peaks.Length == 0)
        {
            return;
        }

        UiRect wave = WaveRect;
        float middle = wave.Center.Y;
        float half = wave.Height * 0.5f;
        float column = wave.Width / _peaks.Length;

        for (int i = 0; i < _peaks.Length; i++)
        {
            (float low, float high) = _peaks[i];
            float x = wave.X + i * column;
            // A bar runs from high down to low around the middle: with high 0.5, low -0.25 and
            // half 40, it starts 20 px above the middle and is 30 px tall. The 1 px minimum keeps
            // silent columns visible.
            painter.FillRect(
                new UiRect(x, middle - high * half, MathF.Max(1f, column), MathF.Max(1f, (high - low) * half)),
                Theme.Accent.WithAlpha(0xC8));
        }

        painter.FillRect(new UiRect(wave.X, middle, wave.Width, Theme.Hairline), Theme.Border);

        if (IsPlaying && _duration > 0d)
        {
            // The clock keeps running after the sound ends, so the position is capped at the
            // duration.
            double position = Math.Min(_duration, _from + (_clock - _started));
            float x = wave.X + (float)(position / _duration * wave.Width);
            painter.FillRect(new UiRect(x, wave.Y, Theme.Px(2f), wave.Height), Theme.Text);
        }
    }

    /// <summary>
    /// Starts below the button, which sits 8 px in and is ControlHeight tall, leaving another 8 px
    /// gap.
    /// </summary>
    private UiRect WaveRect => UiRect.FromEdges(
        Bounds.X + Theme.Px(8f),
        Bounds.Y + Theme.ControlHeight + Theme.Px(16f),
        Bounds.Right - Theme.Px(8f),
        Bounds.Bottom - Theme.Px(8f));

    // one peak pair per column, from the first channel's sample of each frame the column covers
    private void BuildPeaks(int columns)
    {
        int frame = _format.BlockAlign;
        int frames = frame > 0 ? _pcm.Length / frame : 0;
        if (frames == 0)
        {
            return;
        }

        // Capping at the frame count gives each column at least one frame, and the long products
        // keep column * frames from overflowing. With 1000 frames, column 0 covers frame 0 and
        // column 1 covers frames 1 and 2.
        columns = Math.Min(columns, frames);
        _peaks = new (float, float)[columns];
        for (int column = 0; column < columns; column++)
        {
            int first = (int)((long)column * frames / columns);
            int last = (int)((long)(column + 1) * frames / columns);
            // Both peaks start at zero, so every bar touches the centre line.
            float low = 0f;
            float high = 0f;
            for (int i = first; i < last; i++)
            {
                float sample = BinaryPrimitives.ReadInt16LittleEndian(_pcm.AsSpan(i * frame, 2)) / 32768f;
                low = MathF.Min(low, sample);
                high = MathF.Max(high, sample);
            }

            _peaks[column] = (low, high);
        }
    }

    private void PlayFrom(double seconds)
    {
        // The voice is stopped before its buffer is destroyed below.
        Stop();
        int frame = _format.BlockAlign;
        // Seconds become a frame count and then a byte offset. The clamp leaves at least one frame
        // to play, or gives 0 when the data is shorter than a frame.
        int from = Math.Clamp((int)(seconds * _format.SampleRate) * frame, 0, Math.Max(0, _pcm.Length - frame));

        if (_buffer is { } previous)
        {
            _device.DestroyBuffer(previous);
        }

        _buffer = _device.CreateBuffer(_format, _pcm.AsSpan(from));
        VoiceParameters parameters = VoiceParameters.Default with { Category = SoundCategory.Interface };
        _voice = _device.Play(_buffer.Value, ref parameters);
        _from = seconds;
        _started = _clock;
    }

    private void Stop()
    {
        if (_voice is { } voice)
        {
            _device.StopVoice(voice);
            _voice = null;
        }
    }
}
