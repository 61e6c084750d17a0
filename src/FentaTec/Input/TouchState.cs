using System.Collections.Generic;

namespace FentaTec.Input;

/// <summary>
/// One active touch. Coordinates are in the current presentation viewport.
/// Released points are removed at the next BeginFrame.
/// The start coordinates always identify the press location.
/// </summary>
public readonly record struct TouchPoint(
    int Id,
    float X,
    float Y,
    float StartX,
    float StartY,
    float DeltaX,
    float DeltaY,
    bool Began,
    bool Ended);

/// <summary>
/// Touch contacts supplied by a backend that has a touchscreen.
/// </summary>
public sealed class TouchState
{
    /// <summary>
    /// Touches are held in a list and found by a linear search on id, which is cheap for a few
    /// simultaneous contacts.
    /// </summary>
    readonly List<TouchPoint> _points = [];

    /// <summary>
    /// Touch contacts in backend-defined order.
    /// </summary>
    public IReadOnlyList<TouchPoint> Points => _points;

    /// <summary>
    /// True when a device with touchscreen support has been seen.
    /// Backends that do not have touchscreen support leave this false.
    /// </summary>
    public bool InUse { get; private set; }

    /// <summary>
    /// True when any touch is held.
    /// </summary>
    public bool AnyDown
    {
        get
        {
            foreach (TouchPoint point in _points)
            {
                // A touch that has ended on this frame is still listed but no longer counts as
                // held.
                if (!point.Ended)
                {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Removes finished touches, resets per-frame motion and begin flags,
    /// and keeps held touch identities intact for this frame.
    /// </summary>
    public void BeginFrame()
    {
        // Removal has to come before the delta reset so that touches ended last frame disappear,
        // while ones ended this frame stay visible until the next call.
        _points.RemoveAll(point => point.Ended);
        for (var index = 0; index < _points.Count; index++)
        {
            // Records are immutable, so each changed touch is written back as a copy.
            _points[index] = _points[index] with
            {
                DeltaX = 0f,
                DeltaY = 0f,
                Began = false
            };
        }
    }

    /// <summary>
    /// Records a touch start or replaces an unfinished touch with the same id.
    /// X and Y become the touch's initial location.
    /// </summary>
    public void Down(int id, float x, float y)
    {
        InUse = true;
        var index = IndexOf(id);
        // The start position equals the down position, and Began stays true until the next
        // BeginFrame.
        var point = new TouchPoint(id, x, y, x, y, 0f, 0f, true, false);
        if (index < 0)
        {
            _points.Add(point);
        }
        else
        {
            // Reusing an id, even one that has ended, restarts the touch and discards its earlier
            // start and movement.
            _points[index] = point;
        }
    }

    /// <summary>
    /// Updates a held touch, accumulating frame movement and replacing the
    /// current location while preserving the start. Unknown or already released
    /// touches are ignored.
    /// </summary>
    public void Move(int id, float x, float y)
    {
        // Deltas sum over the frame; moving from 10 to 15 and then to 12 gives DeltaX = 5 + (-3) =
        // 2.
        var index = IndexOf(id);
        if (index < 0 || _points[index].Ended)
        {
            return;
        }

        TouchPoint point = _points[index];
        _points[index] = point with
        {
            X = x,
            Y = y,
            DeltaX = point.DeltaX + (x - point.X),
            DeltaY = point.DeltaY + (y - point.Y)
        };
    }

    /// <summary>
    /// Moves a touch to its final position and keeps it for this frame with
    /// Ended set. It will be removed at the next BeginFrame.
    /// </summary>
    public void Up(int id, float x, float y)
    {
        // Moving first records the last stretch of motion in the delta before the touch is marked
        // ended; an Up for an unknown id has no effect.
        Move(id, x, y);
        var index = IndexOf(id);
        if (index >= 0)
        {
            // An Up for a touch that has already ended runs Move, which ignores it, and then sets
            // Ended again with no change.
            _points[index] = _points[index] with { Ended = true };
        }
    }

    /// <summary>
    /// Releases all touches.
    /// Call on cancellations and focus changes.
    /// The released touches remain for this frame and are removed at the next frame.
    /// </summary>
    public void Release()
    {
        for (var index = 0; index < _points.Count; index++)
        {
            // Positions stay where they were; only the Ended flag changes, so consumers see the
            // final location.
            _points[index] = _points[index] with { Ended = true };
        }
    }

    int IndexOf(int id)
    {
        for (var index = 0; index < _points.Count; index++)
        {
            if (_points[index].Id == id)
            {
                return index;
            }
        }
        return -1;
    }
}
