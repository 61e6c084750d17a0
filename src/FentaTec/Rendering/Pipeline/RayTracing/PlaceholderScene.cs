using FentaTec.Core.Numerics;
using FentaTec.Rendering.Rhi;

namespace FentaTec.Rendering.Pipeline.RayTracing;

/// <summary>
/// The scene held in advance of the publishers: one instance whose only triangle is
/// moved out to infinity, so <em>every</em> ray misses and every shadow ray is
/// unoccluded. The acceleration structure is real; the scene contributes nothing
/// until it is replaced with the world's BLASes.
/// </summary>
internal sealed class PlaceholderScene : IDisposable
{
    // Far outside every traced scene, so the degenerate triangle is never hit.
    private const float Away = 1e9f;

    private readonly IRhiBuffer _vertices;
    private readonly IRhiBuffer _indices;
    private readonly RayTracingScene _scene;
    private bool _disposed;

    public PlaceholderScene(IRhiDevice device, IRhiAccelerationStructures structures, SubmissionClock clock)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(structures);
        ArgumentNullException.ThrowIfNull(clock);

        // 9 floats are three xyz vertices, 36 bytes in all. Every one is set to Away, so the
        // triangle collapses to a single point.
        _vertices = device.CreateBuffer(new RhiBufferDescriptor(
            9 * sizeof(float),
            RhiBufferUsage.RayTracingInput
            | RhiBufferUsage.Storage,
            "placeholder vertices"));
        RhiDeviceWrites.WriteBuffer<float>(
            device,
            _vertices,
            0,
            [
                Away, Away, Away, Away, Away, Away, Away, Away, Away
            ]);

        _indices = device.CreateBuffer(new RhiBufferDescriptor(
            12,
            RhiBufferUsage.RayTracingInput
            | RhiBufferUsage.Storage,
            "placeholder indices"));
        // The three indices are 2 bytes each and name the only three vertices.
        RhiDeviceWrites.WriteBuffer<ushort>(device, _indices, 0, [0, 1, 2]);

        _scene = new RayTracingScene(device, structures, instanceCapacity: 1);
        var geometry = _scene.AddGeometry([new RhiTriangleGeometry(
            _vertices,
            VertexStride: 3 * sizeof(float),
            VertexCount: 3,
            _indices,
            FirstIndex: 0,
            PrimitiveCount: 1,
            Opaque: true)]);

        // The identity transform leaves the triangle at Away. Mask 0xff makes the instance visible
        // under every ray mask, so traversal runs over a real instance that is never hit.
        var instance = RhiAccelerationInstance.Create(
            Matrix4f.Identity,
            instanceCustomIndex: 0,
            mask: 0xff,
            RhiAccelerationInstanceOptions.TriangleCullDisable,
            geometry.InstanceReference);
        // This single instance is what makes InstanceCount nonzero and IsReady true once the build
        // below has run.
        _scene.SetInstances([instance]);

        // BLAS and TLAS: the pipeline cannot be created over an empty structure.
        clock.Advance();
        using var encoder = device.CreateCommandEncoder("placeholder scene");
        // This records the one pending BLAS build and then the TLAS build.
        _scene.RecordUpdate(encoder, clock);
        // Submitted at once, so TopLevel is built before any pipeline is created over it.
        device.Submit([encoder.Finish()]);
    }

    public IRhiAccelerationStructure TopLevel => _scene.TopLevel;

    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        // The scene goes first because its structures were built from the two buffers disposed
        // after it.
        _scene.Dispose();
        _indices.Dispose();
        _vertices.Dispose();
    }
}
