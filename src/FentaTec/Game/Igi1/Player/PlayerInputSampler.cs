using FentaTec.Game.Config;
using FentaTec.Game.Player;
using FentaTec.Input;

namespace FentaTec.Game.Igi1.Player;

/// <summary>
/// Where bound input becomes the frame the simulation runs from, and the frame becomes a travel command. The
/// bindings are looked up in the player's profile each frame.
/// </summary>
internal static class PlayerInputSampler
{
    /// <summary>The bound input as the player holds it now; see <see cref="PlayerInputSlot"/>.</summary>
    internal static PlayerInputFrame SampleFrame(InputState input, PlayerProfile profile)
    {
        PlayerInputFrame frame = default;
        // Every slot starts at zero in the default frame; only held slots are written.
        foreach (var (slot, action) in PlayerInputBindings.All)
        {
            Set(ref frame, slot, PlayerProfileInputBindings.IsDown(profile, input, PlayerInputBindings.ConfigName(action)));
        }

        return frame;
    }

    /// <summary>A frame from the player actions currently held: how a body with no keyboard of its own is given a frame to run from.</summary>
    internal static PlayerInputFrame FromActions(PlayerAction held)
    {
        PlayerInputFrame frame = default;
        foreach (var (slot, action) in PlayerInputBindings.All)
        {
            // An action is held if its flag bit is set in the held mask.
            Set(ref frame, slot, (held & action) != 0);
        }

        return frame;
    }

    private static void Set(ref PlayerInputFrame frame, PlayerInputSlot slot, bool down)
    {
        if (down && PlayerInputBindings.TryGetAction(slot, out var action))
        {
            // The slot holds the action's flag value as a float, not 1; a slot without an action
            // mapping stays zero.
            frame[(int)slot] = (float)action;
        }
    }

    /// <summary>The travel intent from the latest held-input snapshot.</summary>
    internal static PlayerCommand Command(PlayerInputState input, bool running, Func<bool>? canJump) => new(
        Axis(input, PlayerInputSlot.MoveUp, PlayerInputSlot.MoveDown),
        Axis(input, PlayerInputSlot.MoveRight, PlayerInputSlot.MoveLeft),
        0f,
        0f,
        running,
        input.IsSet(PlayerInputSlot.Crouch),
        input.IsRisingEdge(PlayerInputSlot.Jump) && (canJump?.Invoke() ?? true));

    /// <summary>The held span of one opposed pair of inputs, -1 for the negative through +1 for the positive.</summary>
    internal static float Axis(PlayerInputState input, PlayerInputSlot positive, PlayerInputSlot negative)
    {
        float value = 0f;
        // Holding both keys of a pair cancels to 0.
        if (input.IsSet(positive)) value += 1f;
        if (input.IsSet(negative)) value -= 1f;
        return value;
    }
}
