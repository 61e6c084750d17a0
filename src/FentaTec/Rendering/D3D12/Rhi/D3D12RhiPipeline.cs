using FentaTec.Rendering.D3D12.Interop;
using FentaTec.Rendering.Rhi;
using FentaTec.Shaders;
using Silk.NET.Core.Native;
using Silk.NET.Direct3D12;

namespace FentaTec.Rendering.D3D12.Rhi;

/// <summary>
/// What a graphics or compute pipeline has in common in Direct3D 12: a root signature, and a
/// constant buffer holding its specialisation constants.
/// </summary>
internal abstract class D3D12RhiPipeline : IDisposable
{
	public D3D12RootSignature RootSignature { get; protected set; }

	/// <summary>The constants a specialisation declares, at their declared offsets.</summary>
	public D3D12RhiBuffer Constants { get; protected set; }

	public abstract void Dispose();

	/// <summary>
	/// Returns null when no stage has a constant with an HLSL offset, so Constants may be null.
	/// </summary>
	protected static unsafe D3D12RhiBuffer WriteConstants(D3D12RhiDevice device,
		IEnumerable<(ShaderReflection Reflection, IReadOnlyDictionary<int, RhiConstant>? Provided)> stages,
		string label)
	{
		// Keyed by offset, so a constant that several stages share is written once.
		var values = new Dictionary<int, uint>();
		var defaults = new Dictionary<int, uint>();
		foreach (var (stage, provided) in stages)
		{
			foreach (var constant in stage.SpecializationConstants)
			{
				if (constant.HlslOffset is not { } offset)
				{
					continue;
				}

				if (provided is null || !provided.TryGetValue(constant.Id, out var value))
				{
					// When several stages give different defaults for the same offset, the first
					// one seen is kept.
					defaults.TryAdd(offset, constant.Default);
					continue;
				}

				var bits = D3D12Translation.ConstantBits(value);
				// Values are compared by their translated bits, so two stages giving equal bits
				// agree.
				if (values.TryGetValue(offset, out var existing) && existing != bits)
				{
					throw new GraphicsDeviceException($"'{label}': two stages supply the specialisation constant at offset {offset} with different values.");
				}

				values[offset] = bits;
			}
		}

		// Defaults are merged only after all provided values, so a value supplied to any stage
		// overrides another stage's default at that offset.
		foreach (var (offset, bits) in defaults)
		{
			values.TryAdd(offset, bits);
		}

		if (values.Count == 0)
		{
			return null;
		}

		// Covers the last 4-byte value and rounds up to Direct3D's 256-byte constant buffer size:
		// a highest offset of 20 gives 24, which becomes 256.
		var bytes = ((values.Keys.Max() + 4) + 255) & ~255;
		var buffer = (D3D12RhiBuffer)device.CreateBuffer(new RhiBufferDescriptor((ulong)bytes,
			RhiBufferUsage.Uniform | RhiBufferUsage.CopyDestination | RhiBufferUsage.MapWrite, $"{label} constants"));
		foreach (var (offset, bits) in values)
		{
			*(uint*)(buffer.Mapped + offset) = bits;
		}

		return buffer;
	}
}
