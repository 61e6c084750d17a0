/*
 * Lists each mission objective with its state and text, and provides tabs for the map, log and
 * save screens. When the map is enabled, six buttons (ids 3 to 8, one per objective slot) are
 * created at construction. Layout moves each button beside its objective on every run. Selecting a
 * button with a linked task sets that task as the map's start task and switches to the map screen.
 */
using FentaTec.Game.World;

namespace FentaTec.Game.Igi1.Computer;

public sealed class ComputerObjectivesPage : ComputerPage
{
    private readonly ComputerButtonItem?[] _buttons = new ComputerButtonItem[6];

    public ComputerObjectivesPage(Igi1Computer computer) : base(computer)
    {
        float width = computer.Width;
        float height = computer.Height;
        if (computer.MapEnabled)
        {
            computer.AddTab(1, width * 0.1f, height * 0.80833334f, "MAP", OnTab);
        }

        computer.AddTab(2, width * 0.1f, height * 0.775f, "LOG", OnTab);
        computer.AddSaveTab(OnTab);

        if (computer.MapEnabled)
        {
            var sprites = new ComputerSprites("objective_1.spr", "objective_2.spr", "objective_2.spr");
            var size = computer.World.SpriteSize(sprites.Normal);
            for (int slot = 0; slot < _buttons.Length; slot++)
            {
                // Buttons start at negative coordinates and stay there until Layout places a
                // button for an objective in that slot.
                _buttons[slot] = computer.Panel.Add(new ComputerButtonItem(slot + 3, width * -0.125f, height * -0.16666667f, sprites, size, OnSelect));
            }
        }
    }

    public override ComputerScreenKind Kind => ComputerScreenKind.Objectives;

    protected override void Layout()
    {
        float width = Computer.Width;
        float height = Computer.Height;
        // The text is indented further when the map is enabled, leaving room for the selection
        // buttons on the left.
        int x = RoundInt(width * (Computer.MapEnabled ? 0.15 : 0.1));
        int y = RoundInt(height * 0.1);

        MissionObjectiveRuntime? objectives = Computer.Objectives;
        if (objectives is null)
        {
            return;
        }

        foreach (MissionObjective objective in objectives.Objectives)
        {
            if (Computer.MapEnabled)
            {
                // The objective's Slot indexes the six-entry array directly, so it must be in the
                // range 0 to 5.
                ComputerButtonItem? button = _buttons[objective.Slot];
                if (button is not null)
                {
                    // Each button sits 34 pixels left of the header and 2 pixels below its top.
                    button.X = x - 34;
                    button.Y = y + 2;
                }
            }

            string state = objective.State switch
            {
                MissionObjectiveState.Complete => "COMPLETE",
                MissionObjectiveState.Failed => "FAILED",
                _ => "INCOMPLETE"
            };
            // Slots are zero-based, so slot 0 is displayed as objective 1.
            string header = $"{Computer.Text("OBJECTIVE")} {objective.Slot + 1}: {Computer.Text(state)}";
            int next = Wrap(x, y, header, "font3.fnt", 2);
            // If the text resource cannot be found, the raw resource value is shown after "RM:".
            string body = Computer.World.FindText(objective.TextResource) ?? $"RM: {objective.TextResource}";
            // The body starts where the header ended, and each objective is followed by an 8-pixel
            // gap.
            y = Wrap(x, next, body, "font4.fnt", 1) + 8;
        }
    }

    private void OnTab(ComputerItem item, int id)
    {
        if ((Computer.Pressed & 16) == 0)
        {
            return;
        }

        switch (id)
        {
            case 1: Computer.SetScreen(ComputerScreenKind.Map); break;
            case 2: Computer.SetScreen(ComputerScreenKind.Log); break;
            case 20: Computer.SetScreen(ComputerScreenKind.Save); break;
        }
    }

    private void OnSelect(ComputerItem item, int id)
    {
        if (item.Id != id || item is not ComputerButtonItem button)
        {
            return;
        }

        bool down = (Computer.Buttons & 16) != 0;
        button.WasDown = button.IsDown;
        button.IsDown = down;
        // Unlike the log's scroll arrows, this acts on every call while the button bit is set, not
        // only when the button is first pressed.
        if (!down || id is < 3 or > 8)
        {
            return;
        }

        MissionObjectiveRuntime? objectives = Computer.Objectives;
        if (objectives is null)
        {
            return;
        }

        // Maps ids 3 to 8 back to slots 0 to 5. An objective with LinkTaskId -1 has no linked task
        // and is left alone.
        int slot = id - 3;
        foreach (MissionObjective objective in objectives.Objectives)
        {
            if (objective.Slot == slot && objective.LinkTaskId != -1)
            {
                Computer.MapStartTask = Computer.World.TaskById(objective.LinkTaskId);
                Computer.SetScreen(ComputerScreenKind.Map);
            }
        }
    }
}
