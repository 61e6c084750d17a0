/*
 * Provides the shared base for computer pages, which rebuild their word and rule lists from
 * scratch each time they run. Run lets the panel process its items first, then clears the lists
 * and calls the subclass's Layout. Layout builds the page through Wrap, which lays text out 400
 * pixels wide and records each word with its font and colour.
 */
using System;
using System.Collections.Generic;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi1.Computer;

public readonly record struct ComputerPageWord(string Text, string Font, int X, int Y, int Color);

public abstract class ComputerPage : IComputerScreen
{
    private readonly List<FentaTec.Game.Computer.ComputerWord> _wrapped = new();

    protected ComputerPage(Igi1Computer computer)
        => Computer = computer ?? throw new ArgumentNullException(nameof(computer));

    public abstract ComputerScreenKind Kind { get; }
    protected Igi1Computer Computer { get; }
    public List<ComputerPageWord> Words { get; } = new();
    public List<(int X, int Y)> Rules { get; } = new();

    public void Run()
    {
        Computer.Panel.Run();
        Words.Clear();
        Rules.Clear();
        Layout();
    }

    protected abstract void Layout();

    protected int Wrap(int x, int y, string text, string font, int color)
    {
        _wrapped.Clear();
        // Uses the world's font metrics when they are available and estimated metrics otherwise.
        // The returned value is used by callers as the next y position.
        int height = FentaTec.Game.Computer.ComputerTextWrap.Wrap(Computer.World.Fonts ?? FentaTec.Game.Computer.ComputerTextWrap.Estimated, x, y, text, font, 400, _wrapped);
        foreach (var word in _wrapped)
        {
            Words.Add(new ComputerPageWord(word.Text, font, word.X, word.Y, color));
        }

        return height;
    }

    /// <summary>
    /// The cast truncates toward zero rather than rounding, so 47.9 becomes 47.
    /// </summary>
    protected static int RoundInt(double value) => (int)value;
}
