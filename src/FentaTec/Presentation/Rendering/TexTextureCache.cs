using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Engine.Resources;
using FentaTec.Formats.Textures;
using FentaTec.Game.World;
using FentaTec.Rendering;

namespace FentaTec.Presentation.Rendering;

/// <summary>
/// Loads texture-format assets by name and caches their device handles.
/// The caller supplies the address mode the textures are sampled with.
/// </summary>
public sealed class TexTextureCache : IDisposable
{
	private readonly IGraphicsDevice _device;
	private readonly ResourceRegistry _resources;
	private readonly IFentaTecLogger _logger;
	private readonly string _logCategory;
	private readonly TextureAddressMode _addressMode;
	private readonly Func<string, IEnumerable<string>> _resourceNames;
	private readonly Dictionary<string, TextureHandle> _textures = new(StringComparer.OrdinalIgnoreCase);

	public TexTextureCache(
		IGraphicsDevice device,
		ResourceRegistry resources,
		IFentaTecLogger logger,
		string logCategory,
		TextureAddressMode addressMode = TextureAddressMode.Repeat,
		Func<string, IEnumerable<string>>? resourceNames = null)
	{
		ArgumentNullException.ThrowIfNull(device);
		ArgumentNullException.ThrowIfNull(resources);
		ArgumentNullException.ThrowIfNull(logger);
		_device = device;
		_resources = resources;
		_logger = logger;
		_logCategory = logCategory ?? string.Empty;
		_addressMode = addressMode;
		// By default a name maps to a single candidate, its texture resource name.
		_resourceNames = resourceNames ?? (static name => [LoadedPack.TextureResourceName(name)]);
	}

	/// <summary>
	/// Fired once per texture actually loaded, with the CPU copy it was uploaded from.
	/// </summary>
	public Action<string, TextureHandle, TextureImage>? Loaded { get; set; }

	/// <summary>When set, a name no resource resolves is logged.</summary>
	public bool ReportMissing { get; set; }

	public TextureHandle Get(string name)
	{
		// Cached under the requested name, a failed load included.
		if (_textures.TryGetValue(name, out TextureHandle cached))
		{
			return cached;
		}
		TextureHandle handle = TextureHandle.None;
		bool found = false;
		// Candidates are tried in order and the first one that both loads and uploads wins; later
		// candidates are not read.
		foreach (string candidate in _resourceNames(name))
		{
			ReadOnlyMemory<byte> data = default;
			if (!_resources.TryLoad(candidate, out data))
			{
				continue;
			}
			// Set as soon as any candidate's bytes exist, so a name whose data all failed to
			// decode is not also reported as missing.
			found = true;
			try
			{
				TextureImage image = TexFile.Load(data.Span);
				handle = _device.CreateTexture(
					new TextureDescription(image.Width, image.Height, image.MipLevels, TextureFilter.Linear,
						_addressMode),
					image.Pixels);
				// Raised only on a successful upload, never for a cached hit or a failed
				// candidate.
				Loaded?.Invoke(name, handle, image);
				break;
			}
			catch (Exception ex) when (ex is TextureFormatException or ArgumentException or GraphicsDeviceException)
			{
				// A tex the decoder or the device rejects is logged and the next candidate tried.
				_logger.Warning(_logCategory, $"Texture '{name}' did not load: {ex.Message}");
			}
		}
		// Only a name no candidate resolved is reported here.
		if (!found && ReportMissing)
		{
			_logger.Warning(_logCategory, $"Texture '{name}' is not registered.");
		}
		// A failed or missing load caches TextureHandle.None too, so later lookups of that name
		// return it without retrying or logging again until Clear.
		_textures[name] = handle;
		return handle;
	}

	/// <summary>Counts the calls to <see cref="Clear"/>.</summary>
	public int Generation { get; private set; }

	/// <summary>Drops every handle; the next lookup uploads the texture again.</summary>
	public void Clear()
	{
		// Bumped before the handles are destroyed, so a holder comparing generations can tell its
		// handles are gone.
		Generation++;
		foreach (TextureHandle handle in _textures.Values)
		{
			// Cached failures hold TextureHandle.None, which must not be passed to the device.
			if (handle.IsValid)
			{
				_device.DestroyTexture(handle);
			}
		}
		_textures.Clear();
	}

	public void Dispose() => Clear();
}
