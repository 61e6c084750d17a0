using System;
using FentaTec.Rendering.Rhi;
using FentaTec.Rendering.WebGpu.Native;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace FentaTec.Rendering.WebGpu;

/// <summary>
/// A stage's specialization constants as wgpu-native wants them: entries keyed by the constant's
/// WGSL name.
/// <para>
/// An <c>override</c> the stage does not override keeps its initialiser.
/// </para>
/// </summary>
internal sealed class WebGpuConstants : IDisposable
{
    /// <summary>The native entries; unallocated when there are none.</summary>
    private readonly nint _entries;
    private readonly int _count;

    private readonly List<WebGpuString> _keys = [];
    private bool _disposed;

    /// <summary>
    /// A stage with no constants allocates nothing, and Entries then returns null with a Count of
    /// zero.
    /// </summary>
    public WebGpuConstants (RhiShaderStage? stage)
    {
        IReadOnlyDictionary<int, RhiConstant>? overrides = stage?.Constants;

        if (overrides is null || overrides.Count <= 0)
        {
            return;
        }

        var module = (WebGpuShaderModule) stage!.Module;

        _count = overrides.Count;

        unsafe
        {
            // Unmanaged memory, because the native descriptor holds a raw pointer to it for as
            // long as this object lives.
            _entries = Marshal.AllocHGlobal(sizeof (WGPUConstantEntry) * _count);
        }

        unsafe
        {
            var entries = (WGPUConstantEntry*) _entries;

            int i = 0;

            foreach ((int id, RhiConstant constant) in overrides)
            {
                // The constant is keyed by its WGSL name, the only key this backend can supply.
                // Keys must outlive the pipeline creation that reads them, so they are kept and
                // freed only on Dispose.
                var key = new WebGpuString(module.ConstantName(id));

                _keys.Add(key);

                entries[i] = new WGPUConstantEntry
                {
                    key = key.View,
                    value = constant.Number
                };

                i++;
            }
        }
    }

    public nuint Count => (nuint) _count;

    public unsafe WGPUConstantEntry* Entries => _count > 0 ? (WGPUConstantEntry*) _entries : null;

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        foreach (WebGpuString key in _keys)
        {
            key.Dispose();
        }

        _keys.Clear();

        // Free only when the constructor actually allocated.
        if (_count > 0)
        {
            Marshal.FreeHGlobal(_entries);
        }
    }
}
