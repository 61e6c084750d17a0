using FentaTec.Game.Config;
using FentaTec.Game.Multiplayer.Modes;
using FentaTec.Game.Player;
using FentaTec.Host.Multiplayer;
using FentaTec.Input;

namespace FentaTec.Host;

// The buy page of a versus match: the armoury's rows, asked for through the match's chat line the
// way "/buy" is typed, so the server's own rules decide what is sold.
public sealed partial class GameHost
{
    /// <summary>What the buy page offers: the running title's armoury, empty for a title without one.</summary>
    private IReadOnlyList<ArmouryItem> BuyItems => Armoury.For(_titleRuntime?.Title.Id ?? string.Empty);

    /// <summary>The buy key as the HUD names it, G when none is bound.</summary>
    private string BuyKeyName() =>
        PlayerProfileInputBindings.BoundKeyName(_configuration.Active, PlayerInputBindings.ConfigName(PlayerAction.BuyMenu)) ?? "G";

    /// <summary>
    /// The buy page of a running match: its key toggles it while buying is open, Escape closes
    /// it, and a number key or a click on one of its rows asks the server for that row.
    /// </summary>
    private void UpdateBuyMenu()
    {
        MatchHud? hud = TickObserver is ISessionScoreboard && !_menuFlow.MenuMode ? CurrentMatchHud() : null;
        // While the chat line is open the key is typing, not buying.
        bool keyDown = hud != null && _chatEntry is null
            && PlayerProfileInputBindings.IsDown(_configuration.Active, _window.Input,
                PlayerInputBindings.ConfigName(PlayerAction.BuyMenu));
        // A toggle fires only on the frame the key goes down, so holding it does not flip the page.
        bool toggle = keyDown && !_buyKeyWasDown;
        _buyKeyWasDown = keyDown;

        // Buying is open during a buy clock with money to spend, or while the loadout is free; the
        // page closes as soon as it is not.
        bool buying = hud is { } && ((hud.BuyClock is not null && hud.Money is not null) || hud.FreeLoadout);
        if (!buying || BuyItems.Count == 0 || TickObserver is not ISessionTalk talk)
        {
            CloseBuyMenu();
            return;
        }

        if (!_buyMenuUp)
        {
            if (toggle)
            {
                CloseTeamMenu();
                _buyMenuUp = true;
                _window.CursorLocked = false;
                _window.Input.Captured = true;
            }

            return;
        }

        if (toggle || _window.Input.Keyboard.WasPressed(KeyCode.Escape))
        {
            CloseBuyMenu();
            return;
        }

        IReadOnlyList<ArmouryItem> items = BuyItems;
        int? row = null;
        // With several number keys in one frame the highest wins, as on the team panel.
        for (int pick = 0; _chatEntry is null && pick < BuyNumberKeys.Length && pick < items.Count; pick++)
        {
            if (_window.Input.Keyboard.WasPressed(BuyNumberKeys[pick]))
                row = pick;
        }

        // And a click on one of the rows the page drew last frame.
        if (row == null && _window.Input.Mouse.WasPressed(MouseButton.Left) && _remasteredHud is { } panel)
        {
            float x = _window.Input.Mouse.X;
            float y = _window.Input.Mouse.Y;
            foreach ((int index, float left, float top, float width, float height) in panel.BuyMenuRows)
            {
                if (index < items.Count && x >= left && x <= left + width && y >= top && y <= top + height)
                {
                    row = index;
                    _window.Input.Mouse.TakePress(MouseButton.Left);
                }
            }
        }

        if (row is { } chosen)
        {
            ArmouryItem item = items[chosen];
            long now = _loop!.TimeSource.Milliseconds;
            // The same row asked again before the server can have answered is not sent twice.
            if (_buyAsked is not { } asked || asked.Status != item.Id || now - asked.Leg > BuyAnswerMilliseconds)
            {
                talk.Say("/buy " + item.Id, false);
                _buyAsked = (item.Id, now);
            }

            // A free loadout is one pick, kept for every spawn; a paid page stays up for the next buy.
            if (hud!.FreeLoadout)
            {
                CloseBuyMenu();
                return;
            }
        }

        // While the page stays up the cursor is freed and input captured each frame, in case
        // something else relocked it.
        _window.CursorLocked = false;
        _window.Input.Captured = true;
    }

    private void CloseBuyMenu()
    {
        if (_buyMenuUp)
        {
            _buyMenuUp = false;
            _window.CursorLocked = true;
        }
    }
}
