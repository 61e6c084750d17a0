/*
 * Packs render settings into flat, fixed-order value blocks for the graphics device. The HUD and
 * map-feed blocks each turn a settings value plus a target size into 28 floats, set up through a
 * static From that forwards to a private constructor. The glint block holds a four-float header
 * followed by a fixed run of seven glints. Zeroed filler floats keep the float blocks in groups of
 * four. The record structs bundle motion data, a three-part key and a prepared draw, with value
 * equality generated over their members.
 */
using System.Runtime.CompilerServices;

using FentaTec.Shaders;
using FentaTec.Core.Numerics;
using FentaTec.Rendering.Rhi;
using FentaTec.Rendering.Pipeline.Compute;
using FentaTec.Rendering.Pipeline.Draw2D;
using FentaTec.Rendering.Pipeline.Mesh3D;
using FentaTec.Rendering.Pipeline.Reconstruction;
using FentaTec.Rendering.Pipeline.Targets;

namespace FentaTec.Rendering.Pipeline;

public sealed partial class GraphicsDevice : IGraphicsDevice
{
    private readonly partial record struct ProbeField;

    /// <summary>
    /// Fields are laid out in the order declared, so field order is the block's layout: four floats
    /// for size, then effect values, shake, damage corners, and colour plus scene mode, then four
    /// zeroed floats to finish the last group.
    /// </summary>
    private readonly struct HudFxPush
    {
        private readonly float _width;
        private readonly float _height;
        private readonly float _inverseWidth;
        private readonly float _inverseHeight;
        private readonly float _intensity;
        private readonly float _curvature;
        private readonly float _fringe;
        private readonly float _glow;
        private readonly float _scanlines;
        private readonly float _scanlineStrength;
        private readonly float _appear;
        private readonly float _seconds;
        private readonly float _shakeX;
        private readonly float _shakeY;
        private readonly float _wheel;
        private readonly float _unused1;
        private readonly float _topLeft;
        private readonly float _topRight;
        private readonly float _bottomLeft;
        private readonly float _bottomRight;
        private readonly float _red;
        private readonly float _green;
        private readonly float _blue;
        private readonly float _scene;
        private readonly float _unused2;
        private readonly float _unused3;
        private readonly float _unused4;
        private readonly float _unused5;

        private HudFxPush(in HudFxSettings fx, int width, int height, bool scene, bool targetEncodes)
        {
            _width = width;
            _height = height;
            // Float division, so a zero width or height gives infinity rather than throwing.
            _inverseWidth = 1f / width;
            _inverseHeight = 1f / height;
            // Only intensity is clamped to 0..1; every other setting is copied unchanged.
            _intensity = Math.Clamp(fx.Intensity, 0f, 1f);
            _curvature = fx.Curvature;
            _fringe = fx.FringePixels;
            _glow = fx.Glow;
            _scanlines = fx.ScanlineDensity;
            _scanlineStrength = fx.ScanlineStrength;
            _appear = fx.Appear;
            _seconds = fx.Seconds;
            _shakeX = fx.Shake.Item1;
            _shakeY = fx.Shake.Item2;
            _wheel = fx.Wheel;
            _unused1 = 0f;
            var damage = fx.Damage;
            _topLeft = damage.Item1;
            _topRight = damage.Item2;
            _bottomLeft = damage.Item3;
            _bottomRight = damage.Item4;
            _red = fx.DamageColour.Item1;
            _green = fx.DamageColour.Item2;
            _blue = fx.DamageColour.Item3;
            // Encodes two flags in one float: no scene gives 0, a scene with an encoding target
            // gives 1, and a scene without one gives 2.
            _scene = !scene ? 0f : targetEncodes ? 1f : 2f;
            _unused2 = 0f;
            _unused3 = 0f;
            _unused4 = 0f;
            _unused5 = 0f;
        }

        /// <summary>
        /// Takes the settings by readonly reference and returns the finished block, so callers
        /// never fill fields one by one.
        /// </summary>
        public static HudFxPush From(in HudFxSettings fx, int width, int height,
            bool scene, bool targetEncodes) => new(in fx, width, height, scene, targetEncodes);
    }

    /// <summary>
    /// The same 28-float pattern as the HUD block, but each of the three colours gets its own
    /// four-float group, with a zero in the fourth slot.
    /// </summary>
    private readonly struct MapFeedPush
    {
        private readonly float _width;
        private readonly float _height;
        private readonly float _inverseWidth;
        private readonly float _inverseHeight;
        private readonly float _amount;
        private readonly float _boot;
        private readonly float _sweep;
        private readonly float _sweepPosition;
        private readonly float _seconds;
        private readonly float _curvature;
        private readonly float _scanlines;
        private readonly float _scanlineStrength;
        private readonly float _dim;
        private readonly float _burst;
        private readonly float _target;
        private readonly float _grain;
        private readonly float _shadowR;
        private readonly float _shadowG;
        private readonly float _shadowB;
        private readonly float _unused1;
        private readonly float _bodyR;
        private readonly float _bodyG;
        private readonly float _bodyB;
        private readonly float _unused2;
        private readonly float _highlightR;
        private readonly float _highlightG;
        private readonly float _highlightB;
        private readonly float _unused3;

        private MapFeedPush(in MapFeedSettings feed, int width, int height, bool targetEncodes)
        {
            _width = width;
            _height = height;
            _inverseWidth = 1f / width;
            _inverseHeight = 1f / height;
            _amount = Math.Clamp(feed.Amount, 0f, 1f);
            _boot = feed.Boot;
            _sweep = feed.Sweep;
            _sweepPosition = feed.SweepPosition;
            _seconds = feed.Seconds;
            _curvature = feed.Curvature;
            _scanlines = feed.ScanlineDensity;
            _scanlineStrength = feed.ScanlineStrength;
            _dim = feed.Dim;
            _burst = feed.Burst;
            // Unlike the HUD block, there is no "off" value here: an encoding target gives 1, and
            // anything else gives 2.
            _target = targetEncodes ? 1f : 2f;
            _grain = feed.Grain;
            // Colours arrive as display values and are stored linearised, so the block always
            // carries linear components.
            _shadowR = Linear(feed.Shadow.Item1);
            _shadowG = Linear(feed.Shadow.Item2);
            _shadowB = Linear(feed.Shadow.Item3);
            _unused1 = 0f;
            _bodyR = Linear(feed.Body.Item1);
            _bodyG = Linear(feed.Body.Item2);
            _bodyB = Linear(feed.Body.Item3);
            _unused2 = 0f;
            _highlightR = Linear(feed.Highlight.Item1);
            _highlightG = Linear(feed.Highlight.Item2);
            _highlightB = Linear(feed.Highlight.Item3);
            _unused3 = 0f;
        }

        public static MapFeedPush From(in MapFeedSettings feed, int width, int height,
            bool targetEncodes) => new(in feed, width, height, targetEncodes);

        /// <summary>
        /// Applies the sRGB decoding curve after clamping to 0..1. For example, 0.02 falls in the
        /// linear part and gives about 0.00155, while 0.5 gives ((0.555/1.055)^2.4), about 0.214.
        /// </summary>
        private static float Linear(float display)
        {
            var x = Math.Clamp(display, 0f, 1f);
            return x <= 0.04045f ? x / 12.92f : MathF.Pow((x + 0.055f) / 1.055f, 2.4f);
        }
    }

    private readonly record struct ObjectMotion(Matrix4f MotionTransform,
        Vector3f GuardPosition);

    private readonly record struct MotionKey(long Identity, uint Mesh, int Occurrence);

    /// <summary>
    /// Record equality compares the two arrays by reference, not by their contents.
    /// </summary>
    private readonly record struct RigGuideDraw(MeshDrawCall Call, MeshDrawRange[] Ranges,
        byte[] Push, IRhiBindGroup Environment);

    private struct GlintPush
    {
        private float _width;
        private float _height;
        private float _seconds;
        private float _count;

        /// <summary>
        /// Seven glints are stored inline after the header, so the block always has the same size
        /// whatever count is passed.
        /// </summary>
        [InlineArray(7)]
        private struct Glints
        {
            private ScopeGlint _first;
        }

        private Glints _glints;

        public static GlintPush From(ReadOnlySpan<ScopeGlint> glints, int width,
            int height, float seconds)
        {
            // The count is stored as a float beside the size and time, and slots past the count
            // stay at their default value.
            var push = new GlintPush
            {
                _width = width,
                _height = height,
                _seconds = seconds,
                _count = glints.Length,
            };
            // The glint span must hold at most seven items, since the inline array's indexer
            // throws at index 7.
            for (var i = 0; i < glints.Length; i++)
            {
                push._glints[i] = glints[i];
            }
            return push;
        }
    }
}
