using FentaTec.Core.Numerics;
using FentaTec.Core.Resources;

namespace FentaTec.Game.World;

/// <summary>
/// The pieces thrown when a unit blows up, and the rate at which they all fall.
/// </summary>
/// <remarks>Port of <c>CExplosionFragments</c>.</remarks>
public sealed class ExplosionFragments : IDynamicTask
{
    public const float AirResistance = 0.98f;

    public const float Gravity = 44.600887f;

    private readonly List<ExplosionFragment> _fragments;
    private Vector3f _spin;
    private float _gravityScale;

    public ExplosionFragments(string model, int lifetime, float gravityScale, Vector3f spin)
    {
        _gravityScale = gravityScale;
        _fragments = [];
        _spin = spin;
        Model = model;
        Lifetime = lifetime;
    }

    public string Model { get; }

    public int Lifetime { get; }

    public IReadOnlyList<ExplosionFragment> Flying => _fragments;

    /// <summary>Whether the thrown pieces have been attached, ending the clock.</summary>
    public bool IsStarted { get; set; }

    public void Add(ExplosionFragment fragment)
    {
        ArgumentNullException.ThrowIfNull(fragment);
        // Previous position is reset to the current one so the first tick's motion starts from
        // where the piece was added.
        fragment.Lifetime = Lifetime;
        fragment.PreviousPosition = fragment.Position;
        _fragments.Add(fragment);
    }

    /// <summary>
    /// Moves and turns every piece one tick and drops the pieces whose time is up.
    /// </summary>
    public bool Run()
    {
        if (_fragments.Count == 0)
        {
            // Keeps the task alive while waiting for pieces, and ends it once pieces were attached
            // and have all expired.
            return !IsStarted;
        }

        const float Air = AirResistance;

        // Gravity is applied after the air damping step, so each tick's fall equals gravityScale *
        // Gravity * 0.98.
        float accelerationZ = ((X87Single)_gravityScale * (X87Single)Gravity * (X87Single)Air).F;
        // The shared spin decays by 1% a tick, so every piece turns a little less each time.
        _spin = new Vector3f(
            ((X87Single)_spin.X * (X87Single)0.99f).F,
            ((X87Single)_spin.Y * (X87Single)0.99f).F,
            ((X87Single)_spin.Z * (X87Single)0.99f).F);

        float[] spinRotation = EngineEuler.Rotation(_spin.X, _spin.Y, _spin.Z);

        foreach (ExplosionFragment fragment in _fragments)
        {
            Vector3f velocity = fragment.Velocity;
            float xVelocity = ((X87Single)Air * (X87Single)velocity.X).F;
            float yVelocity = ((X87Single)Air * (X87Single)velocity.Y).F;
            // The velocity is damped first and gravity subtracted after, and the position moves by
            // the new velocity.
            float zVelocity = ((X87Single)Air * (X87Single)velocity.Z - (X87Single)accelerationZ).F;
            fragment.Velocity = new Vector3f(xVelocity, yVelocity, zVelocity);
            fragment.PreviousPosition = fragment.Position;
            fragment.Position = new Vector3d(
                ((X87Single)xVelocity + (X87Single)fragment.Position.X).Value,
                ((X87Single)yVelocity + (X87Single)fragment.Position.Y).Value,
                ((X87Single)zVelocity + (X87Single)fragment.Position.Z).Value);

            // The rotation accumulates per frame: each falling piece takes the
            // shared spin as its own increment, so every update builds the
            // next orientation from the last rather than from world identity.
            float[] orientation = fragment.Orientation;
            float[] next = new float[9];

            for (int row = 0; row < 3; row++)
            {
                for (int column = 0; column < 3; column++)
                {
                    next[3 * row + column] =
                        ((X87Single)spinRotation[3 * row] * (X87Single)orientation[column]
                         + (X87Single)spinRotation[3 * row + 2] * (X87Single)orientation[6 + column]
                         + (X87Single)spinRotation[3 * row + 1] * (X87Single)orientation[3 + column]).F;
                }
            }

            next.CopyTo(orientation, 0);
        }

        // Iterate backwards so removals do not shift unvisited indices.
        for (int index = _fragments.Count - 1; index >= 0; index--)
        {
            ExplosionFragment fragment = _fragments[index];
            // A piece lives Lifetime + 1 ticks: it is removed only on the tick after its count
            // reaches zero.
            if (fragment.Lifetime > 0)
            {
                fragment.Lifetime--;
            }
            else
            {
                _fragments.RemoveAt(index);
            }
        }

        return true;
    }
}
