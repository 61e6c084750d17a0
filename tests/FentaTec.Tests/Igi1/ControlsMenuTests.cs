/*
 * Checks that a key taken over by a Controls menu row is moved off the action that held it, and
 * that this reaches the configuration when the menu saves. The menu system is compiled from a
 * one-line script that creates a MenuManager. A faked host reports no events or typed text, and
 * only scan code 17 as held. The configuration starts from the defaults with Jump bound to no key.
 * A click on Jump's row followed by two updates captures W.
 */
using FentaTec.Engine.Tasks;
using FentaTec.Game.Config;
using FentaTec.Game.Igi1.Config;
using FentaTec.Game.Menus;
using FentaTec.Scripting.Qsc;
using FentaTec.Scripting.Qvm;

namespace FentaTec.Tests.Igi1;

/// <summary>The Controls menu's key capture, saved into the configuration's active profile.</summary>
public sealed class ControlsMenuTests
{
    [Fact]
    public void A_key_taken_by_a_row_with_no_key_is_saved_unbound_on_the_action_it_left()
    {
        var (host, fake) = MissionWeaponsTests.Fake.Of<IMenuHost>();
        fake.Answers["DrainEvents"] = () => Array.Empty<MenuInputEvent>();
        fake.Answers["DrainTypedText"] = () => Array.Empty<char>();
        // Only W, scan code 17, is down.
        fake.Answers["IsKeyDown"] = () => (int)fake.Calls[^1].Args[0]! == 17;
        var natives = new ConfigNatives(GameConfig.CreateDefault(), MissionWeaponsTests.Fake.Of<IConfigHost>().Face);
        natives.Bind(new InputBinding("Jump", InputBindingKeyNames.KeyboardDevice, PlayerProfile.UnboundKey));
        var system = MenuSystem.Load(QscCompiler.Compile(QscParser.ParseScript(
            """Task_New(1, "MenuManager", "menu");""", QvmProgram.IgiVersion)));
        var manager = system.Manager;
        manager.Configuration = natives;
        manager.Initialize(system, host);
        var controls = (ControlsMenuTask)system.Tree.New(manager, system.Tree.Types.Get("ControlsMenu"));
        controls.LoadData();

        // A click on Jump's row arms its capture; the next update takes W from MoveUp.
        var pointer = new MenuPointer();
        // X 400 sits inside the rows; Y is nine row heights below the layout's top, which the
        // comment above takes to be Jump's row.
        pointer.Set(400, controls.LayoutY + 9 * ControlsMenuTask.RowHeight, false);
        controls.HitTest(pointer);
        controls.SetClickedForTest(true);
        // The first update handles the click and arms the capture; the second reads the held W.
        controls.Receive(TaskMessage.Update);
        controls.Receive(TaskMessage.Update);
        controls.SaveData();

        Assert.Equal("KEY_W", natives.Find("Jump")!.Value.Key);
        // MoveUp ends with the unbound key value, not with W, so one key is never saved on two
        // actions.
        Assert.Equal(PlayerProfile.UnboundKey, natives.Find("MoveUp")!.Value.Key);
    }
}
