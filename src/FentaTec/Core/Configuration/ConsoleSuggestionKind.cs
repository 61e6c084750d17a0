/*
 * The kinds of entry that a console completion suggestion can stand for.
 */
namespace FentaTec.Core.Configuration;

public enum ConsoleSuggestionKind
{
    Command,
    Variable,
    Alias,
    Value,
    History,
}
