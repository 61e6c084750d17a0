using System;
using System.Collections.Generic;
using System.Linq;
using FentaTec.Core.Numerics;
using FentaTec.Formats.World;
using FentaTec.Game.Player;

namespace FentaTec.Game.Igi2.Weapons;

/// <summary>One ejected bullet shell: flies off the magic vertex with gravity and a spin until its lifetime runs out.</summary>
public sealed class Igi2GunCasing
{
    /// <summary>
    /// Counted in Run calls: a casing returns true for exactly this many ticks, then false.
    /// </summary>
    public const int Lifetime = 19;

    /// <summary>Subtracted from the casing's vertical speed each tick.</summary>
    public const float Gravity = 44.600887f;

    private Matrix3f _orientation;
    private int _ticksLeft = Lifetime;

    public Igi2GunCasing(string model, Vector3d position, Vector3f speed,
        Matrix3f orientation, Matrix3f spin)
    {
        Model = model;
        Position = position;
        Speed = speed;
        _orientation = orientation;
        Spin = spin;
    }

    public string Model { get; }

    public Vector3d Position { get; private set; }

    public Vector3f Speed { get; private set; }

    /// <summary>Starts as the ejecting model's orientation and then accumulates the spin each tick.</summary>
    public Matrix3f Orientation => _orientation;

    public Matrix3f Spin { get; }

    /// <summary>
    /// Each tick the casing's vertical speed drops by <see cref="Gravity"/>, the casing advances by its
    /// new speed, and the orientation is post-multiplied by its spin rotation. A casing lives at most
    /// <see cref="Lifetime"/> ticks.
    /// </summary>
    /// <returns><see langword="false"/> once the casing's time is up.</returns>
    public bool Run()
    {
        // Checked before decrementing, so a spent casing keeps returning false and the counter
        // never goes negative.
        if (_ticksLeft == 0) return false;
        _ticksLeft--;

        // Only Z is affected, so world Z is the up axis for casings.
        var speedZ = ((X87Single)Speed.Z - (X87Single)Gravity).F;
        Speed = new Vector3f(Speed.X, Speed.Y, speedZ);
        // The velocity added to the position is the gravity-already-applied velocity.
        Position = new Vector3d(
            ((X87Single)Speed.X + (X87Single)Position.X).Value,
            ((X87Single)Speed.Y + (X87Single)Position.Y).Value,
            ((X87Single)speedZ + (X87Single)Position.Z).Value);

        // The spin is post-multiplied into the orientation: it becomes Orientation * Spin.
        _orientation *= Spin;
        return true;
    }
}

/// <summary>
/// Igi2 bullet casings: shells ejected from a firing weapon, flying with gravity and a spin until they expire.
/// </summary>
public sealed class Igi2GunCasings(Func<string, MefModel?> models)
{
    /// <summary>Magic vertex of the ejecting model where the casing appears.</summary>
    public const int EjectionMagicVertex = 3;

    /// <summary>Initial casing speed.</summary>
    public const float EjectionSpeed = 273.06668f;

    private readonly List<Igi2GunCasing> _casings = [];

    /// <summary>Casings still flying, oldest first.</summary>
    public IReadOnlyList<Igi2GunCasing> Flying => _casings;

    /// <summary>
    /// Ejects one bullet shell: it appears at the <c>magic</c> vertex #3 of the ejecting model's mesh,
    /// given a speed along the angle and spun by the angular velocity.
    /// </summary>
    /// <param name="ejection">Casing model, ejection angle and spin.</param>
    /// <param name="objectModel">Ejecting model name - the one whose mesh has the magic vertex.</param>
    /// <param name="objectPosition">Ejecting object's position.</param>
    /// <param name="objectOrientation">Ejecting object's orientation.</param>
    /// <param name="holderSpeed">Casing holder's speed, added to the ejection speed.</param>
    public void Eject(in Igi2CasingEjection ejection, string objectModel,
        Vector3d objectPosition, Matrix3f objectOrientation, Vector3f holderSpeed)
    {
        var modelVertex = default(Vector3f);
        // With no model, or no magic vertex 3, the casing starts at the object's origin.
        var vertex = models(objectModel)?.TryGetMagicVertex(EjectionMagicVertex, out modelVertex) == true
            ? modelVertex
            : new Vector3f();

        // The transpose of the orientation maps model-space offsets into world space. The same
        // mapping is applied to the ejection speed below.
        var local = objectOrientation.Transposed().Transform(vertex);
        var position = new Vector3d(objectPosition.X + local.X, objectPosition.Y + local.Y, objectPosition.Z + local.Z);

        var angle = ejection.Angle;
        // The angle is in radians and tilts the casing in the model's X-Z plane. Only guns add a
        // full EjectionSpeed along model Y, so the speed is not always EjectionSpeed in size.
        var sampleSpeed = new Vector3f(
            (float)(Math.Cos(angle) * EjectionSpeed),
            ejection.IsGun ? EjectionSpeed : 0f,
            (float)(Math.Sin(angle) * EjectionSpeed));

        var modelSpeed = objectOrientation.Transposed().Transform(sampleSpeed);
        var speed = new Vector3f(
            modelSpeed.X + holderSpeed.X,
            modelSpeed.Y + holderSpeed.Y,
            modelSpeed.Z + holderSpeed.Z);

        // The spin is the Euler rotation of the ejection's spin angles, given in degrees.
        var rotation = EngineEuler.Rotation(
            ejection.Spin.Item1 * (MathF.PI / 180f),
            ejection.Spin.Item2 * (MathF.PI / 180f),
            ejection.Spin.Item3 * (MathF.PI / 180f));
        // Copies the nine rotation values in row order.
        var spin = new Matrix3f(
            rotation[0], rotation[1], rotation[2],
            rotation[3], rotation[4], rotation[5],
            rotation[6], rotation[7], rotation[8]);

        // Appended last, which keeps Flying oldest first. The casing starts with the ejecting
        // object's orientation.
        _casings.Add(new Igi2GunCasing(ejection.Model, position, speed, objectOrientation, spin));
    }

    /// <summary>Steps every flying casing, dropping the ones whose lifetime ran out.</summary>
    public void Run() => _casings.RemoveAll(c => !c.Run());

    /// <summary>The visual set: one static model per flying casing at its tracked pose.</summary>
    public IEnumerable<TitleWorldModel> Models() => _casings.Select(c => new TitleWorldModel(
        c.Model, c.Position, c.Orientation, Pose: null, Instance: null, Tick: 0));
}
