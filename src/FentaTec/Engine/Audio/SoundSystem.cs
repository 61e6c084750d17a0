using FentaTec.Audio;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Vfs;
using FentaTec.Formats.Sound;

namespace FentaTec.Engine.Audio;

/// <summary>
/// Plays sounds from the sound bank and from registered external sounds, in 2-D
/// or at a world position. Distances cross here: world space is in units at
/// 1/4096 metre, and the device measures in metres.
/// </summary>
public sealed partial class SoundSystem : IDisposable
{
	/// <summary>One metre in world-space units.</summary>
	public const double UnitsPerMetre = 4096d;

	private const string LogCategory = "Audio";

	private readonly IAudioDevice _device;
	private readonly SoundBank _bank;
	private readonly VirtualFileSystem _fileSystem;
	private readonly IFentaTecLogger _logger;
	/// <summary>
	/// Keyed by bank entry name; filled on first play of a resident sound.
	/// </summary>
	private readonly Dictionary<string, AudioBufferHandle> _buffers = new(StringComparer.Ordinal);
	// Engine-resident sounds (music, interface clicks, voice frames) the loaders
	// supply at runtime, stored verbatim by the caller.
	private readonly Dictionary<string, (AudioFormat Format, byte[] Pcm)> _external =
		new(StringComparer.OrdinalIgnoreCase);
	private readonly Dictionary<string, AudioBufferHandle> _externalBuffers =
		new(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// Holds uppercased sound names and raw definition names, so one set limits logging for both.
	/// </summary>
	private readonly HashSet<string> _reportedMissing = new(StringComparer.Ordinal);
	private bool _disposed;

	/// <param name="device">The audio device.</param>
	/// <param name="bank">The bank of resident sounds.</param>
	/// <param name="fileSystem">The virtual file system, used to stream resources too long to keep resident.</param>
	/// <param name="logger">Receives a diagnostic for the first miss of each sound name.</param>
	public SoundSystem(IAudioDevice device, SoundBank bank, VirtualFileSystem fileSystem,
		IFentaTecLogger? logger = null)
	{
		ArgumentNullException.ThrowIfNull(device);
		ArgumentNullException.ThrowIfNull(bank);
		ArgumentNullException.ThrowIfNull(fileSystem);
		_device = device;
		_bank = bank;
		_fileSystem = fileSystem;
		_logger = logger ?? NullLogger.Instance;
	}

	/// <summary>The audio device.</summary>
	public IAudioDevice Device => _device;

	/// <summary>The bank of resident sounds.</summary>
	public SoundBank Bank => _bank;

	/// <summary>The listener the sounds are heard from, with its position in metres.</summary>
	public AudioListenerState Listener
	{
		get => _device.Listener;
		set => _device.Listener = value;
	}

	/// <summary>Converts a world-space position to metres.</summary>
	public static Vector3d ToMetres(Vector3d units) => units / UnitsPerMetre;

	/// <summary>Plays the named sound with the given parameters, or none if the bank holds no sound with that name.</summary>
	public AudioVoiceHandle Play(string name, in VoiceParameters parameters)
	{
		if (string.IsNullOrEmpty(name)) return AudioVoiceHandle.None;
		if (!_bank.TryGet(name, out var entry))
		{
			// A missing sound is routine; the first miss per name is reported,
			// not a flood per call.
			if (_reportedMissing.Add(name.ToUpperInvariant()))
				_logger.Debug(LogCategory, $"No sound named '{name}'.");
			return AudioVoiceHandle.None;
		}

		// Streamed entries never get a cached buffer; resident ones are decoded once and reused.
		return entry.IsStreamed ? PlayStreamed(entry, in parameters) : PlayResident(entry, in parameters);
	}

	/// <summary>Plays the named sound as a 3-D voice at a world position in world units.</summary>
	public AudioVoiceHandle PlayAt(string name, Vector3d positionInUnits,
		float minimumDistanceInMetres, float maximumDistanceInMetres,
		SoundCategory category = SoundCategory.Effects, float gain = 1f, int priority = 0)
	{
		var parameters = (VoiceParameters.Default with { Category = category, Gain = gain, Priority = priority })
			.At(ToMetres(positionInUnits), minimumDistanceInMetres, maximumDistanceInMetres);
		return Play(name, in parameters);
	}

	/// <summary>
	/// Registers an engine-resident sound (music, interface cues, voice frames) under
	/// the name a later PlayExternal looks up. Re-registering a name drops the
	/// previously created device buffer so it can be built again.
	/// </summary>
	public void RegisterExternal(string name, AudioFormat format, byte[] pcm)
	{
		ArgumentException.ThrowIfNullOrEmpty(name);
		ArgumentNullException.ThrowIfNull(pcm);
		// Destroying the stale buffer first keeps PlayExternal from reusing audio built from the
		// old PCM.
		if (_externalBuffers.Remove(name, out var old)) _device.DestroyBuffer(old);
		_external[name] = (format, pcm);
	}

	/// <summary>True when an external sound is registered under the name.</summary>
	public bool HasExternal(string name) => _external.ContainsKey(name);

	/// <summary>
	/// Plays a registered external sound: 2-D when no position is given, 3-D at
	/// the position (in world units) otherwise. The device buffer is built on
	/// first play and reused afterwards.
	/// </summary>
	public AudioVoiceHandle PlayExternal(string name, Vector3d? positionInUnits = null,
		float gain = 1f, int priority = 0, float pitch = 1f,
		float minimumDistanceInMetres = 2f, float maximumDistanceInMetres = 60f)
	{
		if (string.IsNullOrEmpty(name) || !_external.TryGetValue(name, out var source))
			return AudioVoiceHandle.None;
		// An invalid buffer is cached too, so a failing format is not retried until
		// re-registration or unload.
		if (!_externalBuffers.TryGetValue(name, out var buffer))
		{
			buffer = _device.CreateBuffer(source.Format, source.Pcm);
			_externalBuffers[name] = buffer;
		}
		if (!buffer.IsValidHandle) return AudioVoiceHandle.None;
		var parameters = VoiceParameters.Default with { Gain = gain, Priority = priority, Pitch = pitch };
		if (positionInUnits is Vector3d position)
			parameters = parameters.At(ToMetres(position), minimumDistanceInMetres, maximumDistanceInMetres);
		return _device.Play(buffer, in parameters);
	}

	/// <summary>
	/// Resolves named cues to playback, assigned by the host. Named cues stay
	/// silent while no table is set.
	/// </summary>
	public ISoundDefinitionLookup? Definitions { get; set; }

	/// <summary>Called with each name passed to PlayDefinition, for cue traces.</summary>
	public Action<string>? DefinitionPlayed { get; set; }

	/// <summary>
	/// Plays a named cue from the definition table: its banked sound, authored
	/// volume, distance window at the definition's offset, and loop flag. An
	/// explicit looping value overrides the definition's loop flag. Returns none,
	/// logged once per name, when the table is missing or the name unknown, and
	/// none for a definition that is not playable.
	/// </summary>
	public AudioVoiceHandle PlayDefinition(string name,
		Vector3d? positionInUnits = null, float gain = 1f, int priority = 0,
		float pitch = 1f, bool? looping = null)
	{
		// The trace hears every request, including names that end up unresolved or unplayable.
		DefinitionPlayed?.Invoke(name);
		if (Definitions is null || !Definitions.TryResolve(name, out var definition) || definition is null)
		{
			// A null name is logged under the empty string so the set never takes null.
			if (_reportedMissing.Add(name ?? string.Empty))
				_logger.Debug(LogCategory, $"No sound definition named '{name}'.");
			return AudioVoiceHandle.None;
		}
		// Cues that cannot choose one sound here are played elsewhere; returning
		// silence keeps every child of a group from sounding at once.
		if (!definition.IsPlayable) return AudioVoiceHandle.None;
		return Play(definition.BankKey,
			DefinitionParameters(definition, positionInUnits, gain, priority, pitch, looping));
	}

	/// <summary>
	/// Applies a named definition to a sounding voice at a new position. Unlike
	/// PlayDefinition this does not report a played cue.
	/// </summary>
	public void SetDefinitionVoicePosition(string name, AudioVoiceHandle voice,
		Vector3d positionInUnits, float gain = 1f, int priority = 0, float pitch = 1f,
		bool? looping = null)
	{
		// Unknown or unplayable names leave the voice untouched rather than silencing it.
		if (Definitions is null || !Definitions.TryResolve(name, out var definition) ||
			definition is null || !definition.IsPlayable) return;
		SetVoiceParameters(voice,
			DefinitionParameters(definition, positionInUnits, gain, priority, pitch, looping));
	}

	/// <summary>
	/// Applies a named definition's gain to a sounding voice, without a position,
	/// at unit pitch and with the definition's loop flag. Unlike PlayDefinition
	/// this does not report a played cue.
	/// </summary>
	public void SetDefinitionVoiceGain(string name, AudioVoiceHandle voice, float gain,
		int priority = 0)
	{
		if (Definitions is null || !Definitions.TryResolve(name, out var definition) ||
			definition is null || !definition.IsPlayable) return;
		SetVoiceParameters(voice,
			DefinitionParameters(definition, null, gain, priority, 1f, null));
	}

	private static VoiceParameters DefinitionParameters(SoundDefinition definition,
		Vector3d? positionInUnits, float gain, int priority, float pitch, bool? looping)
	{
		var parameters = VoiceParameters.Default with
		{
			Gain = definition.Volume * gain,
			Looping = looping ?? definition.Loop,
			Priority = priority,
			Pitch = pitch
		};
		// The offset is added in world units before the conversion, so an offset of 4096 units
		// moves the sound one metre.
		return positionInUnits is not Vector3d position ? parameters :
			parameters.At(ToMetres(position + definition.Offset),
				definition.MinimumDistanceMetres, definition.MaximumDistanceMetres);
	}

	/// <summary>True while the voice still sounds.</summary>
	public bool IsPlaying(AudioVoiceHandle voice) => _device.IsPlaying(voice);

	/// <summary>Re-parameterises a sounding voice: it can move, change category/priority or loop.</summary>
	public void SetVoiceParameters(AudioVoiceHandle voice, in VoiceParameters parameters) =>
		_device.SetVoiceParameters(voice, in parameters);

	/// <summary>Stops the voice immediately.</summary>
	public void Stop(AudioVoiceHandle voice) => _device.StopVoice(voice);

	/// <summary>Stops every voice.</summary>
	public void StopAll() => _device.StopAll();

	/// <summary>Advances the device's streams.</summary>
	public void Update() => _device.Update();

	/// <summary>
	/// Stops every voice and frees the device buffers built so far, leaving the
	/// system ready to build them again.
	/// </summary>
	public void UnloadBuffers()
	{
		// Voices stop before their buffers are destroyed, so none keeps playing from a freed
		// buffer.
		_device.StopAll();
		foreach (var buffer in _buffers.Values) _device.DestroyBuffer(buffer);
		foreach (var buffer in _externalBuffers.Values) _device.DestroyBuffer(buffer);
		_buffers.Clear();
		_externalBuffers.Clear();
		// Sounds loaded later may cure an earlier miss.
		_reportedMissing.Clear();
	}

	/// <inheritdoc />
	public void Dispose()
	{
		if (_disposed) return;
		// Set before unloading so a second Dispose does nothing even if the unload throws.
		_disposed = true;
		UnloadBuffers();
	}

	private AudioVoiceHandle PlayResident(SoundEntry entry, in VoiceParameters parameters)
	{
		if (!_buffers.TryGetValue(entry.Name, out var buffer))
		{
			IlsfFile file;
			AudioFormat format;
			try
			{
				// Only format errors are caught and logged; any other exception reaches the
				// caller.
				file = IlsfFile.Read(entry.Data);
			}
			catch (IlsfFormatException exception)
			{
				_logger.Warning(LogCategory, $"Sound '{entry.Name}' would not decode: {exception.Message}");
				return AudioVoiceHandle.None;
			}

			format = new AudioFormat(file.SampleRate, file.Channels, file.BitsPerSample);
			buffer = _device.CreateBuffer(format, file.DecodePcm().Span);
			// Stored only after a successful decode, so a broken sound is decoded again on each
			// play.
			_buffers[entry.Name] = buffer;
		}

		return buffer.IsValidHandle ? _device.Play(buffer, in parameters) : AudioVoiceHandle.None;
	}

	// A streamed entry reads from its own bytes when it holds them, else from the
	// file at its origin.
	private Stream? OpenStreamed(SoundEntry entry)
	{
		if (entry.Data.IsEmpty) return _fileSystem.TryOpenRead(entry.Origin, out var opened) ? opened : null;
		// Wraps the backing array without copying when one exists; otherwise copies the bytes
		// once.
		return System.Runtime.InteropServices.MemoryMarshal.TryGetArray(entry.Data, out var segment) &&
			   segment.Array is not null
			? new MemoryStream(segment.Array, segment.Offset, segment.Count, writable: false)
			: new MemoryStream(entry.Data.ToArray(), writable: false);
	}
}
