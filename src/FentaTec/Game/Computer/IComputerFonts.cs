/*
 * Measures text in a font named by string, giving the width of a string and the height of a line.
 */
namespace FentaTec.Game.Computer;

public interface IComputerFonts
{
    int StringWidth(string font, string text);

    int LineHeight(string font);
}
