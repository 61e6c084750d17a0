/*
 * Keeps a third-person camera on an orbit around the player's held root position, solved once per
 * frame. Run resets the orbit whenever the camera mode changes into 3 or 5, and FindRoom traces
 * lines out from the pivot to pick the first angles and distance. Each frame then caps the mouse
 * turn, places the camera with OnOrbit and pushes it out of nearby geometry with twelve probe
 * traces. ReadBack turns the pushed point back into angles and distance, and LookAt builds the
 * frame. _mode, _alpha, _gamma and _distance carry the orbit between frames, and both trace
 * buffers are reused on every call.
 */
using FentaTec.Core.Numerics;
using FentaTec.Game.Igi2.Collision;
using FentaTec.Game.Igi2.World;
using FentaTec.Game.Physics;

namespace FentaTec.Game.Igi2.Player;

/// <summary>
/// The movement camera's orbit solve, run once per frame the camera is live: the
/// ideal camera, its probes, and the orthonormal camera frame.
/// </summary>
internal sealed class Igi2MovementCamera
{
    /// <summary>The camera's position from the last frame's solve.</summary>
    public Vector3d Position { get; private set; }

    /// <summary>The camera's orientation from the last frame's solve.</summary>
    public Matrix3f Orientation { get; private set; } = Matrix3f.Identity;

    /// <summary>
    /// IdealDistance is both the distance the orbit eases back toward and the cap ReadBack applies;
    /// Probe is both the probe ray length and the margin Settle subtracts from a clear line.
    /// </summary>
    private const float IdealDistance = 10240f;
    private const float StartDistance = 1024f;                  // 0x44800000
    private const double Probe = 2048.0;
    private const double Recovery = 136.53334045410156;         // the distance recovery per frame
    private const double TurnLimit = 0.10471975803375244;       // a pi / 30 one-frame mouse turn cap
    private const double MouseTurn = 0.6981317400932312;        // the sensitivity the turn starts from

    /// <summary>
    /// _mode is the last orbit mode seen, zeroed on any other mode so that re-entering the orbit
    /// counts as a change; _alpha is the pitch, _gamma the heading in radians, and _distance the
    /// radius from the anchor.
    /// </summary>
    private int _mode;
    private float _alpha;
    private float _gamma;
    private float _distance;
    /// <summary>
    /// The probe buffer's twelve slots must match ProbeDirections.Length, since PushOut fills and
    /// reads one slot per direction.
    /// </summary>
    private readonly WorldLineTrace _search = new(1);
    private readonly WorldLineTrace _probes = new(12);

    /// <summary>
    /// FindRoom tries these pitches in this order, eight headings each, and stops at the first
    /// clear line, so the order sets which free direction wins.
    /// </summary>
    private static readonly float[] SearchPitches =
    {
        0.5825037f, 0.19416788f, 0f, 0.97083944f, 1.3591752f, -0.38833576f,
        -0.7766715f, -1.1650074f
    };
    private static readonly Vector3f[] ProbeDirections =
    {
        new(0f, 0.525731f, 0.850651f),
        new(0f, -0.525731f, 0.850651f),
        new(0.850651f, 5.45097e-11f, 0.525731f),
        new(0.525731f, 0.850651f, 3.60858e-10f),
        new(-0.525731f, 0.850651f, 3.11222e-10f),
        new(-0.850651f, 1.84459e-10f, 0.525731f),
        new(-0.525731f, -0.850651f, 3.11221e-10f),
        new(0.525731f, -0.850651f, 3.60856e-10f),
        new(0.850651f, -2.67778e-10f, -0.525731f),
        new(2.54738e-10f, -0.525731f, -0.850651f),
        new(6.4824e-10f, 0.525731f, -0.850651f),
        new(-0.850651f, -1.57707e-11f, -0.525731f)
    };

    /// <summary>One frame's solve; a camera mode other than 3 or 5 has none to run.</summary>
    /// <param name="human">The controlled human.</param>
    /// <param name="world">The loaded collision world.</param>
    /// <param name="mouseX">The mouse's horizontal input for the frame.</param>
    /// <param name="mouseY">The mouse's vertical input for the frame.</param>
    public void Run(Igi2HumanPlayer human, Igi2CollisionWorld world,
        double mouseX, double mouseY)
    {
        ArgumentNullException.ThrowIfNull(human);
        ArgumentNullException.ThrowIfNull(world);
        // Zeroing the mode here makes the next orbit frame run FindRoom again, even if it returns
        // to the same mode.
        if (human.CameraMode is not (3 or 5))
        {
            _mode = 0;
            return;
        }

        var anchor = human.HeldRootPosition();
        var frame = human.Orientation;

        // A new camera mode starts the orbit afresh and searches for room around the pivot.
        if (_mode != human.CameraMode)
        {
            _mode = human.CameraMode;
            _alpha = 0f;
            _gamma = 0f;
            _distance = StartDistance;
            FindRoom(human, world, anchor, frame);
        }

        // The mouse turns the two angles: its vertical movement the pitch, its horizontal
        // the heading, each capped per frame.
        Turn(((X87Single)mouseY * (X87Single)MouseTurn).F, ((X87Single)mouseX * (X87Single)MouseTurn).F);
        // The orbit point is pushed out of geometry, then read back into angles and distance, so
        // the next frame starts from where the camera actually ended up.
        var position = OnOrbit(anchor, frame);
        bool contact = PushOut(human, world, ref position);
        ReadBack(anchor, frame, position);
        Position = position;
        LookAt(anchor, position);

        // With no contact to ride, the distance eases back toward the ideal.
        if (!contact)
        {
            // With no contact, the distance moves one Recovery step toward the ideal and is
            // clamped there: 10000 becomes about 10136.53, and 10200 would pass 10240 and is held
            // at 10240.
            if (_distance < IdealDistance)
            {
                float eased = ((X87Single)_distance + (X87Single)Recovery).F;
                _distance = eased > IdealDistance ? IdealDistance : eased;
            }
            else if (_distance > IdealDistance)
            {
                float eased = ((X87Single)_distance - (X87Single)Recovery).F;
                _distance = eased < IdealDistance ? IdealDistance : eased;
            }
        }
    }

    /// <summary>
    /// Searches the directions around the pivot for the first frame's angles and
    /// distance — the clearest line less the probe's step.
    /// </summary>
    private void FindRoom(Igi2HumanPlayer human, Igi2CollisionWorld world,
        Vector3d anchor, Matrix3f frame)
    {
        // reach is 10240 + 2048 = 12288, so a clear line settles at exactly the ideal distance
        // once Settle takes off the probe step.
        float reach = IdealDistance + (float)Probe;
        double clear = 0.0;
        float pitch = 0f, heading = -MathF.PI;

        _search.Evaluator = human;
        // The search ignores the human's own colliders, so his body never blocks a direction.
        _search.Includes = owner => !ReferenceEquals(owner, human);

        foreach (float s in SearchPitches)
        {
            float gamma = -MathF.PI / 2f;
            float cs = (float)Math.Cos(s);
            float sn = (float)Math.Sin(s);
            // Headings start at -pi/2 and step by pi/4 eight times, covering the full circle up to
            // 5pi/4.
            for (int step = 0; step < 8; step++)
            {
                double hc = Math.Cos(gamma) * cs;
                double hs = Math.Sin(gamma) * cs;
                // The direction is built in the human's frame: the first column is scaled by cos
                // heading times cos pitch, the second by sin heading times cos pitch, and the
                // third by sin pitch.
                var dir = new Vector3f(
                    (float)(hc * frame.M11 + sn * frame.M13 + hs * frame.M12),
                    (float)(hc * frame.M21 + sn * frame.M23 + hs * frame.M22),
                    (float)(hc * frame.M31 + sn * frame.M33 + hs * frame.M32));
                _search.Starts[0] = anchor;
                _search.Ends[0] = new Vector3d((double)dir.X * reach + anchor.X,
                    (double)dir.Y * reach + anchor.Y, (float)(dir.Z * reach) + anchor.Z);
                world.TraceLines(_search, uint.MaxValue);
                var trace = _search.Intersections[0];

                // A clear line, or a rising one that only meets water, gives the camera
                // its full reach.
                if (!trace.IsHit || (trace.HitObject is Igi2WaterBody && s > 0f))
                {
                    Settle(reach, s, gamma);
                    return;
                }

                // Only a strictly longer hit replaces the best, so ties keep the earlier pitch and
                // heading; if no hit has any distance, the orbit settles at pitch 0, heading -pi
                // and distance 0.
                if (trace.Distance > clear)
                {
                    clear = trace.Distance;
                    pitch = s;
                    heading = gamma;
                }

                gamma += MathF.PI / 4f;
            }
        }

        Settle(clear, pitch, heading);
    }

    private void Settle(double clear, float pitch, float heading)
    {
        _alpha = pitch;
        _gamma = heading;
        // A best hit at 3000 gives a distance of 952; any hit under 2048 gives 0.
        double backed = clear - Probe;
        _distance = backed <= 0.0 ? 0f : (float)backed;
    }

    private void Turn(float deltaAlpha, float deltaGamma)
    {
        // Each delta is clamped to plus or minus TurnLimit, so a 0.3 input turns only about
        // 0.1047. Pitch is subtracted and held in its range, while heading accumulates without
        // wrapping.
        double a = deltaAlpha < -TurnLimit ? -TurnLimit : (deltaAlpha > TurnLimit ? TurnLimit : deltaAlpha);
        double g = deltaGamma < -TurnLimit ? -TurnLimit : (deltaGamma > TurnLimit ? TurnLimit : deltaGamma);
        double pitch = _alpha - (float)a;
        _alpha = pitch < -1.242674469947815 ? -1.2426745f :
            (pitch > 1.5533430576324463 ? 1.553343f : (float)pitch);
        _gamma = (float)(g + _gamma);
    }

    private Vector3d OnOrbit(Vector3d anchor, Matrix3f frame)
    {
        // Same frame mapping as the search in FindRoom, scaled by the current distance and offset
        // from the anchor.
        double h = Math.Cos(_alpha);
        float f1 = (float)(Math.Cos(_gamma) * h);
        double f2a = h * Math.Sin(_gamma);
        double f3 = Math.Sin(_alpha);
        float cx = (float)(f3 * frame.M13 + f2a * frame.M12 + (double)f1 * frame.M11);
        float cy = (float)(f3 * frame.M23 + f2a * frame.M22 + (double)f1 * frame.M21);
        float cz = (float)(f3 * frame.M33 + f2a * frame.M32 + (double)f1 * frame.M31);
        return new Vector3d((double)cx * _distance + anchor.X, (double)cy * _distance + anchor.Y,
            (float)(cz * _distance) + anchor.Z);
    }

    /// <summary>
    /// The twelve rays' one trace, averaging the push out of every hit.
    /// </summary>
    private bool PushOut(Igi2HumanPlayer human, Igi2CollisionWorld world, ref Vector3d position)
    {
        for (int j = 0; j < ProbeDirections.Length; j++)
        {
            var dir = ProbeDirections[j];
            _probes.Starts[j] = position;
            _probes.Ends[j] = new Vector3d(dir.X * Probe + position.X,
                dir.Y * Probe + position.Y, (float)(dir.Z * Probe) + position.Z);
        }

        world.TraceLines(_probes, uint.MaxValue);

        double sx = 0.0, sy = 0.0, sz = 0.0;
        int count = 0;
        bool touches = false;
        for (int j = 0; j < ProbeDirections.Length; j++)
        {
            var trace = _probes.Intersections[j];
            if (!trace.IsHit)
                continue;
            // k is how far the hit falls inside the probe length: a hit at 1548 gives a 500 push
            // along the surface normal. Pushes are averaged over the hits only, not over all
            // twelve rays.
            double k = Probe - trace.Distance;
            sx += (float)(trace.Normal.X * k);
            sy += (float)(trace.Normal.Y * k);
            sz += k * trace.Normal.Z;
            count++;
            // Only hits on objects the human does not own count as contact, and contact stops the
            // distance from easing.
            if (!ReferenceEquals(trace.HitObject?.Owner, human))
                touches = true;
        }

        // With no hits the position is left unchanged.
        if (count != 0)
        {
            double inv = 1.0 / count;
            float invF = (float)inv;
            float zOut = invF * (float)sz;
            position = new Vector3d(sx * inv + position.X, (double)invF * (float)sy + position.Y,
                zOut + position.Z);
        }

        return touches;
    }

    private void ReadBack(Vector3d anchor, Matrix3f frame, Vector3d position)
    {
        // The offset is projected onto each frame column, the transpose of the mapping OnOrbit
        // uses, to recover local coordinates.
        double dx = position.X - anchor.X, dy = position.Y - anchor.Y, dz = position.Z - anchor.Z;
        float cx = (float)(dz * frame.M31 + dy * frame.M21 + dx * frame.M11);
        float cy = (float)(dz * frame.M32 + dy * frame.M22 + dx * frame.M12);
        float cz = (float)(dz * frame.M33 + dy * frame.M23 + dx * frame.M13);
        // Heading comes from atan2 only when the local x is nonzero; a point straight along the
        // second axis reads as heading 0.
        float m = cx == 0f ? 0f : (float)Math.Atan2(cy, cx);
        double length = Math.Sqrt((double)cz * cz + (double)cy * cy + (double)cx * cx);
        float pitch = length == 0.0 ? 0f : (float)Math.Asin((float)(cz / length));
        // The measured length is capped at the ideal distance; a zero length gives pitch 0.
        _distance = (float)length > IdealDistance ? IdealDistance : (float)length;
        _alpha = pitch;
        _gamma = m;
    }

    private void LookAt(Vector3d anchor, Vector3d position)
    {
        X87Single lx = (X87Single)anchor.X - (X87Single)position.X;
        X87Single ly = (X87Single)anchor.Y - (X87Single)position.Y;
        X87Single lz = (X87Single)anchor.Z - (X87Single)position.Z;

        Vector3f forward;
        // Straight above or below the anchor the horizontal direction is undefined, so forward
        // falls back to the world's second axis.
        if (lx.Value == 0.0 && ly.Value == 0.0)
            forward = new Vector3f(0f, 1f, 0f);
        else
        {
            X87Single invLength = (X87Single)1.0 / X87Single.Sqrt(lx * lx + ly * ly + lz * lz);
            forward = new Vector3f((lx * invLength).F, (ly * invLength).F, (lz * invLength).F);
        }

        // right is forward turned level in the horizontal plane, and up is right crossed with
        // forward. In the fallback case these become (1,0,0) and (0,0,1).
        var right = RigidBodyKernels.Normalise<X87Single>(new Vector3f(forward.Y, -forward.X, 0f));
        var up = RigidBodyKernels.Normalise<X87Single>(new Vector3f(
            ((X87Single)right.Y * (X87Single)forward.Z - (X87Single)right.Z * (X87Single)forward.Y).F,
            ((X87Single)right.Z * (X87Single)forward.X - (X87Single)right.X * (X87Single)forward.Z).F,
            ((X87Single)right.X * (X87Single)forward.Y - (X87Single)right.Y * (X87Single)forward.X).F));

        // The columns are right, forward and up, in that order.
        Orientation = new Matrix3f(
            right.X, forward.X, up.X,
            right.Y, forward.Y, up.Y,
            right.Z, forward.Z, up.Z);
    }
}
