using FentaTec.Rendering.D3D12.Interop;
using FentaTec.Rendering.Rhi;
using FentaTec.Shaders;
using Silk.NET.Core.Native;
using Silk.NET.Direct3D12;

namespace FentaTec.Rendering.D3D12.Rhi;

/// <summary>
/// A root signature for one pipeline, built from the shader reflection it links together.
///
/// Direct3D 12 has no name for a binding: a shader addresses a resource as, say, <c>b1</c> in
/// <c>space0</c>, and the signature must say that the table handed in at root slot 4 is that
/// register. So the layout's groups are assigned root slots here, in group order, and every
/// binding is resolved through the shaders' reflection.
/// </summary>
internal sealed partial class D3D12RootSignature : IDisposable
{
	private unsafe ID3D12RootSignature* _signature;

	public unsafe D3D12RootSignature(ID3D12RootSignature* signature, byte[] fingerprint,
		int push, int pushWords, int constants, D3D12GroupParameters[] groups)
	{
		_signature = signature;
		Fingerprint = fingerprint;
		Push = push;
		PushWords = pushWords;
		Constants = constants;
		Groups = groups;
	}

	public unsafe ID3D12RootSignature* Native => _signature;

	public byte[] Fingerprint { get; }

	public int Push { get; }
	public int PushWords { get; }
	public int Constants { get; }
	public D3D12GroupParameters[] Groups { get; }

	/// <summary>
	/// Releases the native signature; Native is not to be used afterwards.
	/// </summary>
	public unsafe void Dispose() => D3D12Check.Release(ref _signature);

	public static unsafe D3D12RootSignature Build(D3D12RhiDevice device,
		D3D12RhiPipelineLayout layout, IReadOnlyList<ShaderReflection> reflections,
		bool graphics, string label)
	{
		var parameters = new List<RootParameter1>();
		var ranges = new List<DescriptorRange1[]>();
		var words = 0;

		// Push data becomes root constants, sized to the larger of the layout's push data and
		// the shader's push block.
		var push = -1;
		var pushWords = 0;
		// The first stage that reflects an HLSL push block decides the register and space. Push
		// data that no stage declares gets no root parameter.
		var pushBlock = reflections.Select(r => r.PushBlock).FirstOrDefault(b => b?.Hlsl is not null);
		if (layout.PushDataBytes > 0 && pushBlock?.Hlsl is { } block)
		{
			// Rounds bytes up to whole 32-bit values: 10 bytes of push data against an 8-byte
			// block gives (10 + 3) / 4 = 3 words.
			pushWords = (Math.Max(layout.PushDataBytes, pushBlock.Size) + 3) / 4;
			push = parameters.Count;
			parameters.Add(new RootParameter1
			{
				ParameterType = RootParameterType.Type32BitConstants,
				ShaderVisibility = ShaderVisibility.All,
				Constants = new RootConstants
				{
					ShaderRegister = (uint)block.Register,
					RegisterSpace = (uint)block.Space,
					Num32BitValues = (uint)pushWords,
				},
			});
			words += pushWords;
		}

		var constants = -1;
		var storageConstants = reflections.Select(r => r.HlslConstants).FirstOrDefault(c => c is not null);
		if (storageConstants is not null)
		{
			constants = parameters.Count;
			parameters.Add(RootDescriptor(RootParameterType.TypeCbv, storageConstants));
			// A root descriptor costs two of the 64 words.
			words += 2;
		}

		var groups = new D3D12GroupParameters[layout.Groups.Count];
		for (var g = 0; g < layout.Groups.Count; g += 1)
		{
			var group = layout.Groups[g];
			var resourceRanges = new List<DescriptorRange1>();
			var samplerRanges = new List<DescriptorRange1>();

			// Dynamic buffers become root descriptors of their own, added after the group's
			// tables; here only their kind is decided.
			var dynamic = new (int Slot, RootParameterType Type)[group.DynamicCount];
			foreach (var slot in group.Slots)
			{
				// The first stage whose reflection names this group and binding wins. A binding
				// that no stage uses has no register here.
				var register = Find(reflections, g, slot.Entry.Binding);
				if (slot.Dynamic >= 0)
				{
					// The slot stays -1 until the loop below places it. A dynamic binding without
					// a register defaults to a CBV.
					dynamic[slot.Dynamic] = (-1, register is null ? RootParameterType.TypeCbv
						: register.Class switch
						{
							ShaderHlslClass.Uav => RootParameterType.TypeUav,
							ShaderHlslClass.ConstantBuffer => RootParameterType.TypeCbv,
							_ => RootParameterType.TypeSrv,
						});
					continue;
				}

				if (register is null)
				{
					// Bindings that no shader reads get no range, which leaves a gap at their
					// table offset.
					continue;
				}

				var range = new DescriptorRange1
				{
					RangeType = register.Class switch
					{
						ShaderHlslClass.ConstantBuffer => DescriptorRangeType.Cbv,
						ShaderHlslClass.Srv => DescriptorRangeType.Srv,
						ShaderHlslClass.Uav => DescriptorRangeType.Uav,
						_ => DescriptorRangeType.Sampler,
					},
					NumDescriptors = 1,
					BaseShaderRegister = (uint)register.Register,
					RegisterSpace = (uint)register.Space,
					Flags = RangeFlags(register.Class),
					OffsetInDescriptorsFromTableStart = (uint)slot.Table,
				};
				(register.Class is ShaderHlslClass.Sampler ? samplerRanges : resourceRanges).Add(range);
			}

			// A table only where the group has ranges for it; samplers need a table of their own.
			var table = -1;
			if (resourceRanges.Count > 0)
			{
				table = parameters.Count;
				// Ranges are appended in the same order as their table parameters. The pinning
				// loop below relies on this to pair the n-th table with ranges[n].
				ranges.Add(resourceRanges.ToArray());
				parameters.Add(new RootParameter1 { ParameterType = RootParameterType.TypeDescriptorTable });
				// A descriptor table costs one word.
				words++;
			}

			var sampler = -1;
			if (samplerRanges.Count > 0)
			{
				sampler = parameters.Count;
				ranges.Add(samplerRanges.ToArray());
				parameters.Add(new RootParameter1 { ParameterType = RootParameterType.TypeDescriptorTable });
				words++;
			}

			for (var i = 0; i < dynamic.Length; i += 1)
			{
				// Every index below DynamicCount is expected to belong to exactly one slot; First
				// throws otherwise.
				var slot = group.Slots.First(s => s.Dynamic == i);
				var register = Find(reflections, g, slot.Entry.Binding);
				if (register is null)
				{
					// The entry keeps slot -1, so callers must skip it when binding.
					continue;
				}

				dynamic[i] = (parameters.Count, dynamic[i].Type);
				parameters.Add(RootDescriptor(dynamic[i].Type, register));
				words += 2;
			}

			groups[g] = new D3D12GroupParameters(table, sampler, dynamic);
		}

		// 64 is Direct3D's limit for a root signature, and it is spent in advance: a descriptor
		// table is one word, a root descriptor (which is what every dynamic buffer is) is two.
		if (words > 64)
		{
			throw new GraphicsDeviceException($"'{label}' needs {words} root signature words, and Direct3D 12 holds 64. " +
				"Move push data into a bound buffer or fold dynamic buffers into a table.");
		}

		var array = parameters.ToArray();
		// The range arrays stay pinned until Create returns, because the native descriptors point
		// straight into them. The finally block frees them even when Create throws.
		var handles = new System.Runtime.InteropServices.GCHandle[ranges.Count];
		try
		{
			var n = 0;
			for (var i = 0; i < array.Length; i += 1)
			{
				// Only table parameters consume an entry of ranges; push constants and root
				// descriptors are skipped without advancing n.
				if (array[i].ParameterType != RootParameterType.TypeDescriptorTable)
				{
					continue;
				}

				handles[n] = System.Runtime.InteropServices.GCHandle.Alloc(ranges[n],
					System.Runtime.InteropServices.GCHandleType.Pinned);
				array[i].DescriptorTable = new RootDescriptorTable1
				{
					NumDescriptorRanges = (uint)ranges[n].Length,
					PDescriptorRanges = (DescriptorRange1*)handles[n].AddrOfPinnedObject(),
				};
				n += 1;
			}

			return Create(device, array, graphics, label, push, pushWords, constants, groups);
		}
		finally
		{
			foreach (var handle in handles)
			{
				if (handle.IsAllocated)
				{
					handle.Free();
				}
			}
		}
	}

	/// <summary>
	/// Every table range is marked descriptors-volatile, so the table contents may be rewritten
	/// between bindings.
	/// </summary>
	private static DescriptorRangeFlags RangeFlags(ShaderHlslClass kind) => kind switch
	{
		// Descriptors may change between bindings; only writable data may change while it is
		// set, everything else stays fixed for the execution that uses it.
		ShaderHlslClass.Uav => DescriptorRangeFlags.DescriptorsVolatile | DescriptorRangeFlags.DataVolatile,
		ShaderHlslClass.Sampler => DescriptorRangeFlags.DescriptorsVolatile,
		_ => DescriptorRangeFlags.DescriptorsVolatile | DescriptorRangeFlags.DataStaticWhileSetAtExecute,
	};

	private static RootParameter1 RootDescriptor(RootParameterType type, ShaderHlslRegister register) => new()
	{
		ParameterType = type,
		ShaderVisibility = ShaderVisibility.All,
		Descriptor = new RootDescriptor1
		{
			ShaderRegister = (uint)register.Register,
			RegisterSpace = (uint)register.Space,
			Flags = type == RootParameterType.TypeUav
				? RootDescriptorFlags.DataVolatile : RootDescriptorFlags.DataStaticWhileSetAtExecute,
		},
	};

	/// <summary>
	/// Returns the HLSL register of a group and binding, searching the stages in order, or null if
	/// no stage reflects one.
	/// </summary>
	private static ShaderHlslRegister? Find(IReadOnlyList<ShaderReflection> reflections, int group, int binding)
	{
		foreach (var reflection in reflections)
		{
			foreach (var entry in reflection.Bindings)
			{
				if (entry.Group == group && entry.Binding == binding && entry.Hlsl is { } register)
				{
					return register;
				}
			}
		}

		return null;
	}
}
