using System;
using System.Collections.Generic;

namespace FentaTec.Input;

/// <summary>
/// Keyboard state for the current frame and the previous frame, indexed by
/// <see cref="KeyCode"/>. Backends fill it once per frame; consumers ask
/// "is it down" or "was it pressed this frame" rather than tracking events.
/// </summary>
public sealed class KeyboardState
{
    /// <summary>Number of distinct key codes; vectors are this long.</summary>
    public const int KeyCount = 256;

    /// <summary>A key-state value that means the key is currently held.</summary>
    public const byte DownValue = 128;

    /// <summary>
    /// Maximum number of recorded presses. Beyond this, new presses are dropped
    /// rather than stalling a frame.
    /// </summary>
    public const int PressQueueCapacity = 64;

    /// <summary>Current frame's key state; the <see cref="DownValue"/> bit means held.</summary>
    public ReadOnlySpan<byte> Current => _current;

    /// <summary>Previous frame's key state.</summary>
    public ReadOnlySpan<byte> Previous => _previous;

    /// <summary>
    /// Secondary single-line keyboard and text-entry capture mode.
    /// When captured, <see cref="IsDown"/> reports false and queued presses
    /// and characters are not handed out, but <see cref="Current"/> and
    /// <see cref="Previous"/> are unaffected.
    /// </summary>
    public bool Captured { get; set; }

    /// <summary>Key presses recorded so far this frame.</summary>
    public int PendingPressCount => Captured ? 0 : _presses.Count;

    /// <summary>
    /// Takes the oldest key press recorded this frame. Always false while
    /// <see cref="Captured"/>, so a consumer simply sees an empty queue
    /// rather than needing a separate check.
    /// </summary>
    public bool TryDequeuePress(out KeyCode key)
    {
        // A captured keyboard keeps its queued presses for when capture ends, instead of
        // discarding them.
        if (Captured || _presses.Count == 0)
        {
            key = KeyCode.None;
            return false;
        }

        key = _presses.Dequeue();
        return true;
    }

    /// <summary>
    /// Takes the first navigation press recorded this frame, keeping the other presses queued in order.
    /// </summary>
    public bool TryDequeueNavigationPress(out KeyCode key)
    {
        // Returns false with the queue untouched when there is nothing to hand out.
        if (Captured || _presses.Count == 0)
        {
            key = KeyCode.None;
            return false;
        }

        int count = _presses.Count;
        // A scratch copy sized to the current count; the queue is drained completely and then
        // refilled with everything except the one key taken.
        var deferred = new KeyCode[count];
        var deferredCount = 0;
        var found = false;
        key = KeyCode.None;
        for (var index = 0; index < count; index++)
        {
            KeyCode pressed = _presses.Dequeue();
            // Only the first matching key is taken, because once found is set, later navigation
            // keys stay queued as ordinary presses.
            var isNavigation = !found && pressed is
                KeyCode.Return or KeyCode.Space or
                KeyCode.Numpad8 or KeyCode.Numpad4 or KeyCode.Numpad6 or KeyCode.Numpad2 or KeyCode.NumpadEnter or
                KeyCode.Up or KeyCode.Left or KeyCode.Right or KeyCode.Down;
            if (isNavigation)
            {
                key = pressed;
                found = true;
            }
            else
            {
                deferred[deferredCount++] = pressed;
            }
        }

        for (var index = 0; index < deferredCount; index++)
        {
            // Re-enqueueing in drain order keeps the presses that are left in their original
            // order.
            _presses.Enqueue(deferred[index]);
        }

        return found;
    }

    /// <summary>Records one character received by the active backend.</summary>
    public void EnqueueCharacter(char character)
    {
        // Characters over the 64 limit are silently dropped; nothing signals the loss.
        if (_characters.Count < PressQueueCapacity)
        {
            _characters.Enqueue(character);
        }
    }

    /// <summary>Takes the oldest recorded character; false while captured.</summary>
    public bool TryDequeueCharacter(out char character)
    {
        if (Captured || _characters.Count == 0)
        {
            character = '\0';
            return false;
        }

        character = _characters.Dequeue();
        return true;
    }

    /// <summary>
    /// Keeps only the newest buffered line for a reader.
    /// </summary>
    public void ReplaceLine(string line)
    {
        // A null line is stored as empty, so TryTakeLine will still report that a line was found.
        _line = line ?? string.Empty;
    }

    /// <summary>Takes the newest buffered line and clears it.</summary>
    public bool TryTakeLine(out string line)
    {
        // Returns an empty line and false when no line has been stored since the last take.
        line = _line ?? string.Empty;
        var found = _line is not null;
        _line = null;
        return found;
    }

    private void EnqueuePress(KeyCode key)
    {
        // Presses over the capacity are dropped, so a consumer sees at most 64 per frame.
        if (_presses.Count < PressQueueCapacity)
        {
            _presses.Enqueue(key);
        }
    }

    /// <summary>Starts a frame by making the current state previous.</summary>
    public void BeginFrame()
    {
        // Capture resets every frame; the press and character queues are not cleared here, so any
        // unread entries carry over to the next frame.
        Captured = false;
        // Previous becomes a copy of current while current stays held, so a key that is still held
        // produces no new press edge.
        _current.CopyTo(_previous);
    }

    /// <summary>True while a key is held.</summary>
    public bool IsDown(KeyCode key) => !Captured && (_current[(byte)key] & DownValue) != 0;

    /// <summary>True while a key is not held; always true while captured.</summary>
    public bool IsUp(KeyCode key) => Captured || (_current[(byte)key] & DownValue) == 0;

    /// <summary>True on the first frame a key is held.</summary>
    public bool WasPressed(KeyCode key)
    {
        if (Captured)
        {
            return false;
        }

        byte mask = DownValue;
        return (_current[(byte)key] & mask) != 0 && (_previous[(byte)key] & mask) == 0;
    }

    /// <summary>True on the first frame a key is no longer held.</summary>
    public bool WasReleased(KeyCode key)
    {
        if (Captured)
        {
            return false;
        }

        byte mask = DownValue;
        return (_current[(byte)key] & mask) == 0 && (_previous[(byte)key] & mask) != 0;
    }

    /// <summary>Clears all key state, recorded presses, and characters.</summary>
    public void Reset()
    {
        _presses.Clear();
        _characters.Clear();
        _current.AsSpan().Clear();
        _previous.AsSpan().Clear();
    }

    /// <summary>
    /// Copies the current frame into the previous one and replaces the current
    /// frame with the key-state bytes (<see cref="DownValue"/> while key down,
    /// 0 otherwise) the backend polled. Keys present in a previously down
    /// state but absent from <paramref name="keys"/> are treated as released.
    /// Each newly pressed key is also queued in press order for discrete
    /// consumers.
    /// </summary>
    /// <param name="keys">Key-state bytes; must not exceed <see cref="KeyCount"/>.</param>
    public void Update(ReadOnlySpan<byte> keys)
    {
        if (keys.Length > KeyCount)
        {
            throw new ArgumentException(
                $"A keyboard state has at most {KeyCount} keys, got {keys.Length}.",
                nameof(keys));
        }

        // Update also moves the frame on by itself, so calling BeginFrame first makes previous
        // equal current, and a key pressed before the earlier BeginFrame gives no edge.
        _current.AsSpan().CopyTo(_previous);
        // Clearing before the copy means that when keys is shorter than 256, every key beyond its
        // length reads as released.
        _current.AsSpan().Clear();
        keys.CopyTo(_current);

        for (int index = 0; index < keys.Length; index++)
        {
            if ((_current[index] & DownValue) != 0
                && (_previous[index] & DownValue) == 0)
            {
                // Index 0 to 255 maps directly onto the KeyCode value; presses are queued in
                // ascending code order, not in arrival order.
                EnqueuePress((KeyCode)(byte)index);
            }
        }
    }

    /// <summary>
    /// Clears current and queued presses while recording current pressures as
    /// the previous frame, so later releases remain distinguishable.
    /// </summary>
    public void Release()
    {
        Captured = false;
        _current.AsSpan().CopyTo(_previous);
        // After this, every key that was held reports WasReleased for one frame.
        _current.AsSpan().Clear();
        _presses.Clear();
        _characters.Clear();
    }

    /// <summary>
    /// Sets one key's down byte directly: maintains the current frame only,
    /// and queues a press if the key was not already down.
    /// </summary>
    public void SetKey(KeyCode key, bool down)
    {
        // Checks current only, so a key that is down and gets set down again queues no second
        // press.
        bool wasUp = (_current[(byte)key] & DownValue) == 0;
        // Writes exactly 128 or 0, which drops any other bits the backend may have stored for this
        // key.
        _current[(byte)key] = down ? DownValue : (byte)0;
        if (down && wasUp)
        {
            EnqueuePress(key);
        }
    }

    private readonly byte[] _current = new byte[KeyCount];
    private readonly byte[] _previous = new byte[KeyCount];
    private readonly Queue<KeyCode> _presses = new();
    private readonly Queue<char> _characters = new();
    private string? _line;
}
