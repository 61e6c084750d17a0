/*
 * Gathers up to 8192 vertices of impact-particle geometry, four per particle, for a caller that
 * calls Reset, adds particles, then reads Vertices and Used. Glass shards become single triangles,
 * sparks become streaks along their velocity, and dust and sprite particles become camera-facing
 * squares through the shared AddBillboard. Positions are interpolated between the previous and
 * current tick with alpha, divided by 4096 and made relative to the eye. Each method adds nothing
 * when the buffer is full or a computed vertex is not finite, and NearFade dims particles between
 * 3.1 and 0.6 units from the eye.
 */
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;

namespace FentaTec.Presentation.Rendering;

internal sealed class ParticleQuadBuilder
{
    private const int MaximumVertices = 8192;
    private const float UnitsPerMetre = 4096f;
    private readonly Vertex3D[] _vertices = new Vertex3D[MaximumVertices];
    private int _used;

    /// <summary>
    /// Only the first Used entries belong to the current build; later entries may hold data from
    /// earlier builds.
    /// </summary>
    internal Vertex3D[] Vertices => _vertices;
    internal int Used => _used;

    internal void Reset() => _used = 0;

    internal void AddGlassShardQuad(ref ImpactParticle p, Vector3d eye, float alpha)
    {
        // Remaining life is 1 at spawn and 0 at LifeTicks: age 30 of 120 gives 0.75.
        float life = 1f - p.AgeTicks / (float)p.LifeTicks;
        if (_used + 4 > MaximumVertices) return;
        Vector3d position = Vector3d.Lerp(p.PreviousPosition, p.Position, alpha);
        Vector3d first = (position + p.GlassA) / UnitsPerMetre - eye;
        Vector3d second = (position + p.GlassB) / UnitsPerMetre - eye;
        Vector3d third = (position + p.GlassC) / UnitsPerMetre - eye;
        Vector3f normal = new((float)p.GlassNormal.X, (float)p.GlassNormal.Y, (float)p.GlassNormal.Z);
        // Alpha is capped at 0.9 and also scaled by the near fade of the shard's centre.
        float alphaValue = Math.Min(.9f, life * .9f) * NearFade(Vector3d.Distance(position / UnitsPerMetre, eye));
        // RGB is premultiplied by alpha, with a bluish tint of 0.72, 0.92 and 1.
        Bgra32 color = Tint(.72f * alphaValue, .92f * alphaValue, alphaValue, alphaValue);
        Vector3f p0 = new((float)first.X, (float)first.Y, (float)first.Z);
        Vector3f p1 = new((float)second.X, (float)second.Y, (float)second.Z);
        Vector3f p2 = new((float)third.X, (float)third.Y, (float)third.Z);
        if (!FiniteChecks.IsFinite(p0) || !FiniteChecks.IsFinite(p1) || !FiniteChecks.IsFinite(p2) || !FiniteChecks.IsFinite(normal)) return;
        _vertices[_used + 0] = new Vertex3D(p0, normal, 0, 0, color: color);
        _vertices[_used + 1] = new Vertex3D(p1, normal, 1, 0, color: color);
        _vertices[_used + 2] = new Vertex3D(p2, normal, .5f, 1, color: color);
        // The fourth vertex repeats the first, so the triangle keeps the four-vertex stride every
        // particle uses.
        _vertices[_used + 3] = new Vertex3D(p0, normal, 0, 0, color: color);
        _used += 4;
    }

    internal void AddDustQuad(ref ImpactParticle p, Vector3d eye, float alpha)
    {
        float life = 1f - p.AgeTicks / (float)p.LifeTicks;
        // Fades quadratically: life 0.5 gives 0.25 × 0.55 = 0.1375.
        float strength = life * life * .55f;
        AddBillboard(ref p, eye, alpha, p.Size, strength);
    }

    internal void AddRetailSpriteQuad(ref ImpactParticle p, Vector3d eye, float alpha)
    {
        float life = 1f - p.AgeTicks / (float)p.LifeTicks;
        // GetHitSmoke/GetHitDebris pass 1.0 and 0.75 alpha, not their quadratic env curves.
        float strength = p.IsRetailSmoke ? life * 0.75f : life;
        // Passes the particle's own texture rectangle instead of the full 0 to 1 range.
        AddBillboard(ref p, eye, alpha, p.Size, strength,
            p.RetailU0, p.RetailV0, p.RetailU1, p.RetailV1);
    }

    internal void AddSparkQuad(ref ImpactParticle p, Vector3d eye, float alpha)
    {
        float life = 1f - p.AgeTicks / (float)p.LifeTicks;
        if (_used + 4 > MaximumVertices) return;
        Vector3d position = Vector3d.Lerp(p.PreviousPosition, p.Position, alpha) / UnitsPerMetre - eye;
        double distanceUnits = position.Length;
        float nearFade = NearFade(distanceUnits);
        if (nearFade <= 0f) return;
        // The tail lies 0.35 of the particle's velocity behind the head, in the same eye-relative
        // units.
        Vector3d previous = new(position.X - p.Velocity.X * .35 / UnitsPerMetre,
            position.Y - p.Velocity.Y * .35 / UnitsPerMetre, position.Z - p.Velocity.Z * .35 / UnitsPerMetre);
        Vector3d heading = previous - position;
        // The cross product of the streak direction and the view ray gives a width axis that faces
        // the eye.
        Vector3d side = new(heading.Y * position.Z - heading.Z * position.Y,
            heading.Z * position.X - heading.X * position.Z,
            heading.X * position.Y - heading.Y * position.X);
        double sideLength = side.Length;
        float strength = life * nearFade;
        Bgra32 bright = Tint(p.Red * strength, p.Green * strength, p.Blue * strength, strength);
        // The tail keeps the head's alpha but only 40% of its colour.
        Bgra32 faded = Tint(p.Red * strength * .4f, p.Green * strength * .4f, p.Blue * strength * .4f, strength);
        // A spark moving along the view ray, or not moving, has no width axis, so it is drawn as a
        // billboard 1.5 times its size.
        if (sideLength <= 1e-9)
        {
            AddBillboard(ref p, eye, alpha, p.Size * 1.5f, strength);
            return;
        }
        side /= sideLength;
        // Width grows with distance: size 0.2 at 10 units gives 0.1 + 0.022 = 0.122.
        float half = p.Size * .5f + (float)distanceUnits * .0022f;
        Vector3f halfSide = new((float)(side.X * half), (float)(side.Y * half), (float)(side.Z * half));
        Vector3f origin = new((float)position.X, (float)position.Y, (float)position.Z);
        Vector3f previousOffset = new((float)previous.X, (float)previous.Y, (float)previous.Z);
        // The normal points from the spark back toward the eye.
        Vector3f normal = new((float)(-position.X / distanceUnits), (float)(-position.Y / distanceUnits), (float)(-position.Z / distanceUnits));
        if (!FiniteChecks.IsFinite(origin) || !FiniteChecks.IsFinite(previousOffset) || !FiniteChecks.IsFinite(halfSide) || !FiniteChecks.IsFinite(normal)) return;
        // Streaks sample only the right half of the texture, from u 0.5 to 1.
        _vertices[_used + 0] = new Vertex3D(origin + halfSide, normal, .5f, 0f, color: bright);
        _vertices[_used + 1] = new Vertex3D(origin - halfSide, normal, .5f, 1f, color: bright);
        _vertices[_used + 2] = new Vertex3D(previousOffset - halfSide, normal, 1f, 1f, color: faded);
        _vertices[_used + 3] = new Vertex3D(previousOffset + halfSide, normal, 1f, 0f, color: faded);
        _used += 4;
    }

    private void AddBillboard(ref ImpactParticle p, Vector3d eye, float alpha, float sizeMetres, float strength,
        float u0 = 0f, float v0 = 0f, float u1 = 1f, float v1 = 1f)
    {
        if (_used + 4 > MaximumVertices) return;
        Vector3d position = Vector3d.Lerp(p.PreviousPosition, p.Position, alpha) / UnitsPerMetre - eye;
        double distanceUnits = position.Length;  // eye-space post-conversion, same basis as exact Debris.cpp using camera offsets
        float nearFade = NearFade(distanceUnits);
        // A particle at the eye would divide by zero when its forward vector is normalised, so it
        // is skipped.
        if (distanceUnits <= 1e-6 || nearFade <= 0f) return;
        strength *= nearFade;
        Vector3d forward = position / -distanceUnits;
        // Near-vertical view rays switch to the X axis so the cross product stays usable.
        Vector3d reference = Math.Abs(forward.Z) < .9 ? new Vector3d(0, 0, 1) : new Vector3d(1, 0, 0);
        Vector3d right = new(reference.Y * forward.Z - reference.Z * forward.Y,
            reference.Z * forward.X - reference.X * forward.Z,
            reference.X * forward.Y - reference.Y * forward.X);
        double rightLength = right.Length;
        if (rightLength <= 1e-9) return;
        right /= rightLength;
        Vector3d up = new(forward.Y * right.Z - forward.Z * right.Y,
            forward.Z * right.X - forward.X * right.Z,
            forward.X * right.Y - forward.Y * right.X);
        // Size 0.4 at 20 units gives a half-extent of 0.2 + 0.044 = 0.244.
        float half = sizeMetres * .5f + (float)distanceUnits * .0022f;
        Vector3f halfRight = new((float)(right.X * half), (float)(right.Y * half), (float)(right.Z * half));
        Vector3f halfUp = new((float)(up.X * half), (float)(up.Y * half), (float)(up.Z * half));
        Vector3f origin = new((float)position.X, (float)position.Y, (float)position.Z);
        Vector3f normal = new((float)forward.X, (float)forward.Y, (float)forward.Z);
        if (!FiniteChecks.IsFinite(origin) || !FiniteChecks.IsFinite(halfRight) || !FiniteChecks.IsFinite(halfUp) || !FiniteChecks.IsFinite(normal)) return;
        Bgra32 color = Tint(p.Red * strength, p.Green * strength, p.Blue * strength, strength);
        _vertices[_used + 0] = new Vertex3D(origin - halfRight - halfUp, normal, u0, v0, color: color);
        _vertices[_used + 1] = new Vertex3D(origin + halfRight - halfUp, normal, u1, v0, color: color);
        _vertices[_used + 2] = new Vertex3D(origin + halfRight + halfUp, normal, u1, v1, color: color);
        _vertices[_used + 3] = new Vertex3D(origin - halfRight + halfUp, normal, u0, v1, color: color);
        _used += 4;
    }

    /// <summary>
    /// Zero up to 0.6 units and full from 3.1: a distance of 1.85 gives 0.5.
    /// </summary>
    private static float NearFade(double distanceMetres) => Math.Clamp(((float)distanceMetres - .6f) / 2.5f, 0f, 1f);

    /// <summary>
    /// Bytes are packed in blue, green, red, alpha order, and alpha never drops below 1.
    /// </summary>
    private static Bgra32 Tint(float r, float g, float b, float a)
    {
        static byte Channel(float value) => (byte)Math.Clamp((int)(value * 255f), 0, 255);
        return new Bgra32(Channel(b), Channel(g), Channel(r), Math.Max((byte)1, Channel(a)));
    }
}
