/*
 * Shows the mission log with the newest entry at the top, 15 entries at a time. It also provides
 * tabs that switch to the map, objectives and save screens. Two arrow buttons (ids 3 and 4) move
 * Scroll, and Layout reads Scroll every time the page runs. The MAP tab is added only when the map
 * is enabled.
 */
using System;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi1.Computer;

public sealed class ComputerLogPage : ComputerPage
{
    public const int Shown = 15;

    public ComputerLogPage(Igi1Computer computer) : base(computer)
    {
        float width = computer.Width;
        float height = computer.Height;
        if (computer.MapEnabled)
        {
            computer.AddTab(1, width * 0.1f, height * 0.80833334f, "MAP", OnTab);
        }

        computer.AddTab(2, width * 0.1f, height * 0.775f, "OBJECTIVES", OnTab);
        computer.AddSaveTab(OnTab);

        float x = width * 0.090625f;
        float y = height * 0.1f;
        computer.Panel.Add(new ComputerButtonItem(3, x, y, new ComputerSprites("arrowup_1.spr", "arrowup_2.spr", "arrowup_3.spr"), computer.World.SpriteSize("arrowup_1.spr"), OnScroll));
        computer.Panel.Add(new ComputerButtonItem(4, x, y + 36f, new ComputerSprites("arrowdown_1.spr", "arrowdown_2.spr", "arrowdown_3.spr"), computer.World.SpriteSize("arrowdown_1.spr"), OnScroll));
    }

    public int Scroll { get; private set; }

    public override ComputerScreenKind Kind => ComputerScreenKind.Log;

    protected override void Layout()
    {
        var log = Computer.Objectives?.Log ?? Array.Empty<MissionComputerLogEntry>();
        int x = RoundInt(Computer.Width * 0.15);
        int y = RoundInt(Computer.Height * 0.1);
        for (int shown = 0; shown < log.Count && shown < Shown; shown++)
        {
            // Entries are counted back from the end of the log, skipped by Scroll. With 20 entries
            // and Scroll 0, indices 19 down to 5 are shown. With Scroll 5, indices 14 down to 0
            // are shown.
            int index = log.Count - Scroll - shown - 1;
            if (index < 0)
            {
                break;
            }

            var entry = log[index];
            // An entry with empty inline text falls back to its text resource.
            string text = entry.Text.Length > 0 ? entry.Text : Computer.Text(entry.TextResource);
            y = Wrap(x, y, text, "font1.fnt", 1) + 2;
            // A rule is placed 2 pixels below the wrapped entry, and a further 2 pixels separate
            // it from the next entry.
            Rules.Add((x, y));
            y += 2;
        }
    }

    private void OnTab(ComputerItem item, int id)
    {
        // Tab callbacks do nothing unless bit 16 of Pressed is set.
        if ((Computer.Pressed & 16) == 0)
        {
            return;
        }

        switch (id)
        {
            case 1: Computer.SetScreen(ComputerScreenKind.Map); break;
            case 2: Computer.SetScreen(ComputerScreenKind.Objectives); break;
            case 20: Computer.SetScreen(ComputerScreenKind.Save); break;
        }
    }

    private void OnScroll(ComputerItem item, int id)
    {
        // The callback is ignored unless the id passed in matches this button's own id.
        if (item.Id != id || item is not ComputerButtonItem button)
        {
            return;
        }

        bool wasDown = button.IsDown;
        button.WasDown = wasDown;
        // Storing the previous state lets a scroll step happen only on the call where the button
        // becomes pressed, so holding the button does not repeat the step.
        button.IsDown = (Computer.Buttons & 16) != 0;
        if (!button.IsDown)
        {
            return;
        }

        int count = Computer.Objectives?.Log.Count ?? 0;
        if (id == 3)
        {
            if (!wasDown && Scroll > 0)
            {
                Scroll--;
            }
        }
        else if (id == 4 && !wasDown && Scroll < count - Shown)
        {
            Scroll++;
        }
    }
}
