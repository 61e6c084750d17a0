using FentaTec.Core.Configuration;

namespace FentaTec.Host.Configuration;

/// <summary>The host's default key binds.</summary>
public static class DefaultBinds
{
    /// <summary>The shipped default: the key name and the command line it runs.</summary>
    public static IReadOnlyList<(string Key, string Statement)> All { get; } =
    [
        ("f6", "toggle r_rt"),
        ("f7", "toggle r_rt_shadows"),
        ("f8", "toggle r_overrides"),
        ("f9", "toggle r_pbr"),
        ("f10", "r_switch_renderer"),
        ("l", "lamp_switch"),
        ("k", "lamp_break"),
        // Third-person view.
        ("v", "toggle g_thirdperson"),
        // Coop marks and chat, and four quick messages.
        ("t", "coop_mark"),
        ("y", "coop_chat"),
        ("u", "coop_chat team"),
        ("f1", "coop_say Go, go, go!"),
        ("f2", "coop_say Hold position."),
        ("f3", "coop_say Enemy spotted."),
        ("f4", "coop_say Need help here!"),
    ];

    /// <summary>Default statements paired with the action names they are listed under.</summary>
    public static IReadOnlyList<(string Key, string Statement)> Listed { get; } =
    [
        ("toggle g_thirdperson", "ThirdPersonView"),
        ("coop_mark", "CoopMark"),
        ("coop_chat", "CoopChat"),
        ("coop_chat team", "CoopTeamChat"),
    ];

    /// <summary>The first key, in ordinal order, a statement is bound to, or nothing.</summary>
    public static string? KeyOf(IReadOnlyDictionary<string, string> binds, string statement)
    {
        ArgumentNullException.ThrowIfNull(binds);
        ArgumentNullException.ThrowIfNull(statement);

        // Binds are matched on trimmed, case-folded statements; the keys are sorted so the same
        // key wins whatever order the dictionary yields them in.
        return binds.Where(bind => string.Equals(bind.Value.Trim(), statement, StringComparison.OrdinalIgnoreCase))
            .Select(bind => bind.Key)
            .Order(StringComparer.Ordinal)
            .FirstOrDefault();
    }

    /// <summary>Binds one statement to one key and clears every other key bound to it.</summary>
    public static void Rebind(ConsoleSystem console, string statement, string key)
    {
        ArgumentNullException.ThrowIfNull(console);
        ArgumentException.ThrowIfNullOrWhiteSpace(statement);
        ArgumentException.ThrowIfNullOrWhiteSpace(key);

        // The matching keys are copied to an array before SetBind changes the binds being
        // enumerated.
        foreach (string boundKey in console.Binds.Where(bind => string.Equals(bind.Value.Trim(), statement, StringComparison.OrdinalIgnoreCase))
            .Select(bind => bind.Key)
            .ToArray())
        {
            // An empty statement marks the key as bound to nothing, which keeps Apply from later
            // restoring its default there.
            console.SetBind(boundKey, string.Empty);
        }

        // Bound last, so the key that ends up with the statement is this one even if it was among
        // those just cleared.
        console.SetBind(key, statement);
    }

    /// <summary>Binds the defaults: a key that carries no bind takes its default unless the
    /// statement is already bound to another key; a key bound already keeps the user's choice.</summary>
    public static void Apply(ConsoleSystem console)
    {
        ArgumentNullException.ThrowIfNull(console);

        foreach ((string key, string statement) in All)
        {
            // A key present with an empty bind counts as the user's choice and is left alone.
            if (!console.Binds.ContainsKey(key) && KeyOf(console.Binds, statement) is null)
            {
                console.SetBind(key, statement);
            }
        }
    }

    /// <summary>The variable a `toggle` statement turns, or nothing for any other statement.</summary>
    public static string? ToggledVariable(string statement)
    {
        ArgumentNullException.ThrowIfNull(statement);

        string[] words = statement.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Only an exact two-word form counts: "toggle r_rt 1" yields nothing.
        return words.Length == 2 && words[0].Equals("toggle", StringComparison.OrdinalIgnoreCase) ? words[1] : null;
    }
}
