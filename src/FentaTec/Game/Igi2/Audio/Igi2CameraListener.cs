namespace FentaTec.Game.Igi2.Audio;

using FentaTec.Core.Numerics;
using FentaTec.Game.Igi2.World;

/// <summary>The loop's listener, in essence the camera at 0x6745F8.</summary>
public sealed class Igi2CameraListener : IIgi2Listener
{
    private readonly Func<Vector3d> _position;

    private readonly Igi2SectorLocator _locator;

    private readonly Func<int> _tick;

    private int _insideTick;

    private bool _inside;

    /// <summary>The camera position, the locator and the session tick.</summary>
    public Igi2CameraListener(Func<Vector3d> position, Igi2SectorLocator locator, Func<int> tick)
    {
        _position = position;
        _locator = locator;
        _tick = tick;
        // int.MinValue makes the first read always measure, unless the tick itself starts there.
        _insideTick = int.MinValue;
    }

    /// <inheritdoc/>
    public Vector3d Position => _position();

    /// <remarks>
    /// Measured once a tick: the listener is inside when the locator finds a sector at its
    /// position.
    /// </remarks>
    public bool IsInside
    {
        get
        {
            int tick = _tick();
            if (tick != _insideTick)
            {
                _insideTick = tick;
                // With no locator the listener always counts as outside. The result is cached for
                // the rest of the tick.
                _inside = _locator?.SectorAt(_position(), false) is not null;
            }

            return _inside;
        }
    }
}
