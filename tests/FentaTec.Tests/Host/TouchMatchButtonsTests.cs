/*
 * Arranges TouchControls on a 1920x1080 layout and inspects the resulting Layout entries and
 * StickRest.
 */
using FentaTec.Presentation.Hud.Remastered.Touch;
using FentaTec.UI.Layout;

namespace FentaTec.Tests.Host;

/// <summary>The chat button the host offers a versus match through the touch cap's match buttons.</summary>
public sealed class TouchMatchButtonsTests
{
    /// <summary>
    /// Chat is laid out for the Chat match button, or with Scoreboard when coop chat is shown, and
    /// not with None and no coop chat.
    /// </summary>
    [Theory]
    [InlineData(TouchMatchButtons.None, false, false)]
    [InlineData(TouchMatchButtons.Chat, false, true)]
    [InlineData(TouchMatchButtons.Scoreboard, true, true)]
    public void TheChatButtonIsLaidOutForAVersusMatchOrACoopRoom(TouchMatchButtons match, bool coopChat, bool laidOut)
    {
        var controls = new TouchControls { MatchButtons = match, ChatShown = coopChat };

        controls.Arrange(new LayoutContext(1920, 1080));

        Assert.Equal(laidOut, controls.Layout.Any(spot => spot.Button == TouchButton.Chat));
    }

    [Fact]
    public void PlayLaysOutTheFireButtonAndRestsTheStickOnItsOwnSlot()
    {
        var controls = new TouchControls();

        controls.Arrange(new LayoutContext(1920, 1080));

        Assert.Contains(controls.Layout, spot => spot.Id == TouchControlId.Fire);
        // 960 is half of the 1920 width, so the stick must rest on the left half.
        Assert.True(controls.StickRest.X < 960f);
    }
}
