/*
 * Lets the console read a named text file through a Try-pattern lookup.
 */
namespace FentaTec.Core.Configuration;

public interface IConsoleFileSystem
{
    bool TryReadText(string name, out string text);
}
