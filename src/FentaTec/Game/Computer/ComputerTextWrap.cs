using System;
using System.Collections.Generic;

namespace FentaTec.Game.Computer;

/// <summary>Lays text out word by word across a computer screen in a proportional font: the width a word takes and the wrap that breaks it over a sequential block such as the mail text, the game doing both in the client.exe a machine's image came from.</summary>
/// <seealso cref="ComputerWord"/>
public static class ComputerTextWrap
{
    /// <summary>A fixed-width estimate of the fonts, so a screen still draws before a client.exe is read; the same estimate <see cref="FontTables.StringWidth(string?,string)" /> gives when the tables are never loaded.</summary>
    /// <seealso cref="EstimatedComputerFonts"/>
    public static IComputerFonts Estimated { get; } = new EstimatedComputerFonts();

    /// <summary>Wraps a block of text from a point, keeping the spaces of the text and carrying the words that do not fit down to the left edge of the block.</summary>
    /// <returns>The y of the line the block finished on plus the line height, so a block can carry on from there.</returns>
    /// <remarks>The words are kept in the order they run. The wrap counts the width left of the current line rather than testing the coming word against the block, the game's own choice, so a word as wide as the width left or wider always moves to the next line.</remarks>
    public static int Wrap(IComputerFonts fonts, int x, int y, string text, string font, int lineWidth, ICollection<ComputerWord> words)
    {
        // fonts, text and words are checked for null, but font is not. It goes straight to the
        // font calls.
        ArgumentNullException.ThrowIfNull(fonts);
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(words);
        int lineHeight = fonts.LineHeight(font);
        int penX = x;
        int widthLeft = lineWidth;
        int start = 0;
        bool last;
        do
        {
            // Each piece keeps its trailing space, so the pen advance includes the gap. The last
            // piece runs to the end of the text.
            int end = text.IndexOf(' ', start);
            // An empty text still runs the loop once, adding an empty word at the start point.
            last = end < 0;
            string piece = end < 0 ? text[start..] : text[start..(end + 1)];
            start = last ? text.Length : (end + 1);
            int width = fonts.StringWidth(font, piece);
            // A word as wide as the width left or wider moves to the next line.
            if (width >= widthLeft)
            {
                penX = x;
                y += lineHeight;
                widthLeft = lineWidth;
            }

            // A word wider than a whole line still goes on its line, and widthLeft goes negative.
            // The next word then always wraps.
            widthLeft -= width;
            words.Add(new ComputerWord(piece, penX, y));
            penX += width;
        }
        while (!last);
        // The line height is added so that a following block starts below the last line.
        return y + lineHeight;
    }
}

/// <summary>Estimates a fixed width for every character, so a screen still wraps before any client.exe is read.</summary>
/// <seealso cref="ComputerTextWrap"/>
public sealed class EstimatedComputerFonts : IComputerFonts
{
    /// <summary>Takes a text's length times a fixed character width.</summary>
    /// <param name="font">The font the screen draws with.</param>
    /// <param name="text">The text to estimate.</param>
    /// <returns>The length times eight.</returns>
    public int StringWidth(string font, string text) => (text ?? string.Empty).Length * 8;

    /// <summary>Takes the fixed box a line sits in.</summary>
    /// <param name="font">The font the screen draws with.</param>
    /// <returns>The box between two lines.</returns>
    public int LineHeight(string font) => 16;
}
