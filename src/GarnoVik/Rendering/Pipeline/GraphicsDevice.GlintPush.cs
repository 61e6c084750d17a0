/*
 * Gives the motion key a tuple-style deconstruction, declares the record that carries a rig
 * guide's draw, and builds a glint block from a span of glints. GlintPush.From sets four float
 * fields first, then copies each glint in order into a fixed seven-slot inline array, and slots
 * past the count keep their default value.
 */
using System.Buffers;
using System.Numerics;
using System.Runtime.CompilerServices;
using GarnoVik.Core.Math;
using GarnoVik.Rendering.Geometry;
using GarnoVik.Rendering.Geometry.Culling;
using GarnoVik.Rendering.Geometry.Payload;
using GarnoVik.Rendering.Geometry.Skeleton;
using GarnoVik.Rendering.Scope;
using GarnoVik.Rendering.Lighting;
using GarnoVik.Rendering.Post;
using GarnoVik.Rendering.Pipeline.Display;
using GarnoVik.Rendering.Pipeline.Draw;
using GarnoVik.Rendering.Pipeline.Frames;
using GarnoVik.Rendering.Pipeline.Graph;
using GarnoVik.Rendering.Pipeline.Materials;
using GarnoVik.Rendering.Pipeline.Mesh3D;
using GarnoVik.Rendering.Pipeline.Resources;
using GarnoVik.Rendering.Pipeline.Routing;
using GarnoVik.Rendering.Pipeline.Shading;
using GarnoVik.Rendering.Pipeline.Targets;
using RhiLoadOp = GarnoVik.Rendering.Rhi.RhiLoadOp;
using GarnoVik.Rendering.SpatialUpscale;
using GarnoVik.Rendering.Pipeline.Profiling;
using GarnoVik.Rendering.Pipeline.Text;
using GarnoVik.Rendering.Shadows;
using GarnoVik.Rendering.Rhi;
using GarnoVik.Shaders;
using Sky = GarnoVik.Rendering.Pipeline.Sky;
using Text = GarnoVik.Rendering.Pipeline.Text;

namespace GarnoVik.Rendering.Pipeline;

public sealed partial class GraphicsDevice : IGraphicsDevice, IDisplayDevice, ITextureDevice, IDraw2DDevice, IMeshDevice, IDrawStateDevice, ISceneEnvironmentDevice, ISceneLightingDevice, ITracedWorldDevice, ICardCaptureDevice, IScenePassDevice, IMeshDrawDevice, IComputeDevice, IGpuTimingDevice, IOcclusionQueryDevice, ITemporalDevice, ILatencyDevice, IFrameGenerationDevice, IShadowDevice, IPostPassDevice, IDisposable, ISdfTextDevice
{
    /// <summary>
    /// A model's identity within the scene, valid for one frame of motion.
    /// </summary>
    private readonly partial struct MotionKey : IEquatable<MotionKey>
    {
        /// <summary>
        /// Lets a key be taken apart by tuple assignment or a positional pattern, such as var
        /// (identity, mesh, occurrence) = key, with the values in that order.
        /// </summary>
        public void Deconstruct(out long Identity, out uint Mesh, out int Occurrence)
        {
            Identity = this.Identity;
            Mesh = this.Mesh;
            Occurrence = this.Occurrence;
        }
    }

    /// <summary>A rig guide's draw: the mesh call, its ranges, the push bytes and the environment group.</summary>
    private readonly record struct RigGuideDraw(Mesh3D.MeshDrawCall Call, MeshDrawRange[] Ranges, byte[] Push, IRhiBindGroup Environment);

    /// <summary>The glint push: the resolution, the clock in seconds, and up to seven glints with their count.</summary>
    private struct GlintPush
    {
        /// <summary>
        /// All four leading fields are floats, so the pixel size and the glint count are stored as
        /// floats rather than integers; a width of 1920 becomes 1920f.
        /// </summary>
        private float _width;
        private float _height;
        private float _seconds;
        private float _count;
        private Glints _glints;
        /// <summary>
        /// The seven slots sit one after another after the four floats, so the struct has the same
        /// size whatever the count.
        /// </summary>
        [InlineArray(7)]
        private struct Glints
        {
            private ScopeGlint _first;
        }
        /// <summary>
        /// The span may hold at most seven glints, because the inline array's indexer is
        /// range-checked and an eighth throws during the copy. An empty span gives a count of zero
        /// and leaves every slot at its default.
        /// </summary>
        public static GlintPush From(ReadOnlySpan<ScopeGlint> glints, int width, int height, float seconds)
        {
            GlintPush push = new GlintPush { _width = width, _height = height, _seconds = seconds, _count = glints.Length };
            for (int index = 0; index < glints.Length; index++)
                push._glints[index] = glints[index];
            return push;
        }
    }
}
