using System;

namespace FentaTec.Game.Saves;

/// <summary>
/// An <see cref="ISaveSection"/> whose state lives in caller-owned fields. The saved value is the
/// member-function call a script replays to restore it.
/// </summary>
public sealed class ExchangedSection : ISaveSection
{
    private readonly Action<StateExchange> _exchange;
    private readonly Action? _done;

    public ExchangedSection(string callName, Action<StateExchange> exchange, Action? done = null)
    {
        _exchange = exchange ?? throw new ArgumentNullException(nameof(exchange));
        _done = done;
        CallName = callName ?? throw new ArgumentNullException(nameof(callName));
    }

    public string CallName { get; }

    public string Write()
    {
        StateWriter writer = new();
        _exchange(StateExchange.Writing(writer));

        string arguments = writer.Arguments;
        // The writer's argument text begins with a separator; dropping its first two characters
        // gives, for example, "Foo(1, 2);\r\n" instead of "Foo(, 1, 2);\r\n". With no arguments
        // the result is "Foo();\r\n".
        return CallName + "(" + (arguments.Length > 2 ? arguments[2..] : string.Empty) + ");\r\n";
    }

    /// <summary>
    /// The same exchange delegate serves writing and reading, so fields must be visited in the same
    /// order both ways.
    /// </summary>
    public void Read(ISaveArguments arguments) => _exchange(StateExchange.Reading(new StateReader(arguments, 0)));

    public void LoadDone() => _done?.Invoke();
}
