/*
 * Base for disposable RHI objects, each carrying a string label.
 */
using System;
namespace FentaTec.Rendering.Rhi;

public interface IRhiResource : IDisposable
{
    string Label { get; }
}
