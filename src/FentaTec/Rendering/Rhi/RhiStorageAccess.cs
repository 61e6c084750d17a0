/*
 * Access a storage binding allows; WriteOnly is the 0 default.
 */
namespace FentaTec.Rendering.Rhi;

public enum RhiStorageAccess
{
    WriteOnly,
    ReadOnly,
    ReadWrite
}
