using System;
using System.Collections.Generic;
using System.Linq;
using FentaTec.Rendering.D3D12.Interop;
using Silk.NET.Direct3D12;

namespace FentaTec.Rendering.D3D12.Descriptors;

/// <summary>
/// CPU-only render target or depth-stencil views, one index per view. The views live in
/// pages of a fixed size; a page is added when every existing one is full, and freed
/// slots are reused.
/// </summary>
internal sealed unsafe class D3D12AttachmentDescriptors : IDisposable
{
    private readonly ID3D12Device10* _device;
    private readonly DescriptorHeapType _type;
    private readonly int _pageSize;
    private readonly string _label;
    private readonly List<D3D12DescriptorHeap> _pages = [];

    public D3D12AttachmentDescriptors(ID3D12Device10* device, DescriptorHeapType type, int pageSize, string label)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(pageSize, 1);
        _device = device;
        _type = type;
        _pageSize = pageSize;
        _label = label;
        AddPage();
    }

    public int InUse => _pages.Sum(page => page.InUse);

    public int Capacity => _pages.Count * _pageSize;

    public int Allocate()
    {
        // First fit across the pages, so lower indices are filled again before a new page is
        // added.
        for (int i = 0; i < _pages.Count; i++)
        {
            if (_pages[i].InUse < _pageSize)
            {
                // A global index is page number times page size plus the slot, so with a page size
                // of 64, page 2 slot 5 is index 133.
                return i * _pageSize + _pages[i].Allocate(1);
            }
        }

        AddPage();
        return (_pages.Count - 1) * _pageSize + _pages[^1].Allocate(1);
    }

    /// <summary>
    /// The index must be one that Allocate returned; the same page size is used to split it back
    /// into page and slot.
    /// </summary>
    public void Free(int index) => _pages[index / _pageSize].Free(index % _pageSize, 1);

    public CpuDescriptorHandle Cpu(int index) => _pages[index / _pageSize].Cpu(index % _pageSize);

    public void Dispose()
    {
        foreach (D3D12DescriptorHeap page in _pages)
        {
            page.Dispose();
        }

        _pages.Clear();
    }

    /// <summary>
    /// Shader visibility is false because render-target and depth-stencil heaps can only be
    /// CPU-visible.
    /// </summary>
    private void AddPage() => _pages.Add(new D3D12DescriptorHeap(_device, _type, _pageSize, false, _label + " " + _pages.Count));
}
