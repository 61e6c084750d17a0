/*
 * Describes a query set by its query type and count, with an optional label.
 */
namespace FentaTec.Rendering.Rhi;

public readonly record struct RhiQuerySetDescriptor(
    RhiQueryType Type,
    int Count,
    string Label = ""
);
