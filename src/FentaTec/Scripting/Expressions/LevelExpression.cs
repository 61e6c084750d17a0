/*
 * Turns a level script's expression text into a normalized string and then into a parsed tree that
 * can be evaluated as a real or an integer. Compile makes one pass over the text: it collapses
 * whitespace, reads words, numbers and quoted strings, rewrites "this." names, turns ".isExists"
 * probes into 1 and, when a task table is given, records which tasks the expression names. The
 * constructor runs Build once. IsEmpty and both Evaluate methods call Validate first, and Validate
 * rebuilds whenever a recorded task is no longer live in the table.
 */
namespace FentaTec.Scripting.Expressions;

public sealed class LevelExpression
{
    /// <summary>
    /// At most this many distinct tasks are recorded per expression, so a task named after the
    /// sixteenth is never checked by Validate.
    /// </summary>
    private const int MaxReferences = 16;
    private readonly Func<string, int?> _constants;
    private readonly ILevelTaskTable? _tasks;
    /// <summary>
    /// Only Compile fills this list, and only when a task table is present, which is why Validate
    /// can dereference _tasks without a null check.
    /// </summary>
    private readonly List<object> _references = [];
    private ScriptExpression? _tree;

    public LevelExpression(string? source, string? owner, Func<string, int?> constants,
        LevelExpressionDialect dialect, ILevelTaskTable? tasks = null)
    {
        ArgumentNullException.ThrowIfNull(constants);
        Source = source ?? string.Empty;
        Owner = owner;
        Dialect = dialect;
        _constants = constants;
        _tasks = tasks;
        Compiled = string.Empty;
        Build();
    }

    public string Source { get; }
    public string? Owner { get; }
    public LevelExpressionDialect Dialect { get; }
    public string Compiled { get; private set; }
    /// <summary>
    /// Reading this property can trigger a rebuild, so even a plain emptiness check reflects the
    /// current task table.
    /// </summary>
    public bool IsEmpty { get { Validate(); return _tree is null; } }

    public double Evaluate(IScriptExpressionContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        Validate();
        // A missing tree (empty text or a failed parse) evaluates to 0 rather than throwing.
        return _tree is null ? 0 : new ScriptExpressionEvaluator(context).EvaluateReal(_tree);
    }

    public int EvaluateInt32(IScriptExpressionContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        Validate();
        return _tree is null ? 0 : new ScriptExpressionEvaluator(context).Evaluate(_tree);
    }

    public static string Compile(string? source, string? owner) =>
        Compile(source, owner, LevelExpressionDialect.Igi2);

    public static string Compile(string? source, string? owner, LevelExpressionDialect dialect,
        ILevelTaskTable? tasks = null) => Compile(source, owner, dialect, tasks, null);

    /// <summary>
    /// Whitespace runs between tokens become one space, and leading or trailing whitespace is
    /// dropped, so "  a   +b " compiles to "a +b". A character that starts no word is copied
    /// unchanged, and the scan moves on by one.
    /// </summary>
    private static string Compile(string? source, string? owner, LevelExpressionDialect dialect,
        ILevelTaskTable? tasks, List<object>? references)
    {
        ArgumentNullException.ThrowIfNull(source);
        var igi1 = dialect == LevelExpressionDialect.Igi1;
        var output = new System.Text.StringBuilder(source.Length);
        int position = 0;
        while (position < source.Length)
        {
            int skipped = position;
            SkipWhitespace(source, ref position);
            if (position >= source.Length)
                break;
            // A space is written only if whitespace was actually skipped and something has already
            // been emitted.
            if (position > skipped && output.Length > 0)
                output.Append(' ');
            if (TryWord(source, ref position, igi1, out string word))
            {
                int targetId = TargetId(word);
                // Numeric literals such as "12.5" are excluded here; only names that carry digits
                // before their first dot, such as "task12.state", are looked up.
                if (tasks is not null && targetId >= 0 && !char.IsAsciiDigit(word[0]))
                {
                    object? task = tasks.FindTask(targetId);
                    if (task is null)
                    {
                        // In the Igi1 dialect a reference to a task that is not in the table
                        // compiles to the literal 0.
                        if (igi1)
                            word = "0";
                    }
                    else if (references is not null && references.Count < MaxReferences &&
                             !references.Contains(task))
                        references.Add(task);
                }

                // The "this." rewrite runs before the probe check, so "this.isExists" first
                // becomes "owner.isExists" and then compiles to 1.
                word = owner is null ? word : LevelExpressionNames.ResolveThis(word, owner);
                output.Append(LevelExpressionNames.IsExistsProbe(word) ? "1" : word);
            }
            else if (!igi1 && source[position] == '/' && position + 1 < source.Length &&
                     source[position + 1] == '/')
            {
                // Outside Igi1, a "//" comment is dropped up to the newline; the newline itself is
                // left for the next whitespace skip.
                while (position < source.Length && source[position] != '\n')
                    position++;
            }
            else
                output.Append(source[position++]);
        }

        return output.ToString();
    }

    /// <summary>
    /// Only the low 8 bits of the truncated value decide the result, so 1.9 gives true and 256.0
    /// gives false.
    /// </summary>
    public static bool Flag(double value) => (byte)Truncate(value) != 0;

    /// <summary>
    /// The value is rounded toward zero, so -2.7 becomes -2.
    /// </summary>
    public static long Truncate(double value) => (long)Math.Truncate(value);

    private static void SkipWhitespace(string text, ref int at)
    {
        while (at < text.Length && text[at] is '\t' or '\n' or '\v' or '\f' or '\r' or ' ')
            at++;
    }

    /// <summary>
    /// On failure "at" is left unchanged, so the caller copies the current character instead.
    /// Without unquoting, a quoted string is kept verbatim with its quotes, and a backslash makes
    /// the next character unable to end it.
    /// </summary>
    private static bool TryWord(string text, ref int at, bool unquote, out string word)
    {
        int start = at;
        char ch = text[at];
        if (ch == '"' && unquote)
            return TryUnquote(text, ref at, out word);
        if (ch == '"')
        {
            int scan = at + 1;
            while (scan < text.Length && text[scan] != '"')
                scan += text[scan] == '\\' && scan + 1 < text.Length ? 2 : 1;

            if (scan >= text.Length)
            {
                word = string.Empty;
                return false;
            }

            at = scan + 1;
            word = text[start..at];
            return true;
        }

        int end = at;
        if (char.IsAsciiDigit(ch))
        {
            // A hex literal takes "0x" plus any hex digits that follow, so a bare "0x" is still
            // one word.
            if (ch == '0' && end + 1 < text.Length && (text[end + 1] is 'X' or 'x'))
            {
                end += 2;
                while (end < text.Length && char.IsAsciiHexDigit(text[end]))
                    end++;
            }
            else
            {
                // Digits, dots and a single exponent with an optional sign are consumed. "1.5e-3"
                // is read whole, while "1e5e6" stops before the second 'e'.
                bool exponent = false;
                while (end < text.Length)
                {
                    if (text[end] == '.')
                        end++;
                    if (end < text.Length && text[end] is 'E' or 'e')
                    {
                        if (exponent)
                            break;
                        exponent = true;
                        end++;
                        if (end < text.Length && text[end] is '+' or '-')
                            end++;
                    }

                    if (!(end < text.Length && char.IsAsciiDigit(text[end])))
                        break;
                    end++;
                }
            }
        }
        else if (ch == '$')
        {
            // The leading '$' stays part of the word.
            end++;
            while (end < text.Length &&
                   (char.IsAsciiLetterOrDigit(text[end]) || text[end] is '.' or '_'))
                end++;
        }
        else
        {
            while (end < text.Length &&
                   (char.IsAsciiLetterOrDigit(text[end]) || text[end] is '.' or '_'))
                end++;
        }

        if (end == start)
        {
            word = string.Empty;
            return false;
        }

        at = end;
        word = text[start..end];
        return true;
    }

    /// <summary>
    /// Escapes \b, \n, \r and \t are translated, \x takes the next two characters as hex, and any
    /// other escaped character is kept as itself, so \" yields a quote. An unterminated string
    /// fails and leaves "at" unchanged.
    /// </summary>
    private static bool TryUnquote(string text, ref int at, out string word)
    {
        var output = new System.Text.StringBuilder();
        int position = at + 1;
        while (position < text.Length && text[position] != '"')
        {
            char ch = text[position++];
            if (ch == '\\' && position < text.Length)
            {
                ch = text[position++];
                switch (ch)
                {
                    case 'b': ch = '\b'; break;
                    case 'n': ch = '\n'; break;
                    case 'r': ch = '\r'; break;
                    case 't': ch = '\t'; break;
                    case 'X':
                    case 'x':
                        if (position + 1 < text.Length)
                        {
                            // The escape needs two more characters before the end of the text;
                            // with fewer, the 'x' itself is kept.
                            ch = (char)(byte)((HexNibble(text[position]) << 4) |
                                              HexNibble(text[position + 1]));
                            position += 2;
                        }

                        break;
                }
            }

            output.Append(ch);
        }

        if (position >= text.Length)
        {
            word = string.Empty;
            return false;
        }

        at = position + 1;
        word = output.ToString();
        return true;
    }

    /// <summary>
    /// Only the low four bits are used, plus 9 for letters: '7' gives 7, and both 'a' and 'A' give
    /// 1 + 9 = 10. Input is not checked for hex validity.
    /// </summary>
    private static int HexNibble(char ch) => (ch & 15) + (ch <= '9' ? 0 : 9);

    /// <summary>
    /// Reads the digits just before the first dot, back to the first non-digit. "task12.state"
    /// gives 12, "ab3" gives 3, and ".x" or "abc" give -1.
    /// </summary>
    private static int TargetId(string word)
    {
        int dot = word.IndexOf('.');
        if (dot == 0)
            return -1;
        if (dot < 0)
            dot = word.Length;
        int id = 0;
        int scale = 1;
        bool digit = false;
        for (int i = dot - 1; i >= 0 && char.IsAsciiDigit(word[i]); i--)
        {
            digit = true;
            id += scale * (word[i] - '0');
            scale *= 10;
        }

        return digit ? id : -1;
    }

    /// <summary>
    /// Stops at the first dead task, because Build clears and refills the reference list.
    /// </summary>
    private void Validate()
    {
        foreach (object reference in _references)
        {
            if (!_tasks!.IsLive(reference))
            {
                Build();
                return;
            }
        }
    }

    /// <summary>
    /// References are cleared first so that Compile records only tasks named by the current
    /// compile. A parse error leaves the tree null instead of propagating.
    /// </summary>
    private void Build()
    {
        _references.Clear();
        Compiled = Compile(Source, Owner, Dialect, _tasks, _references);
        _tree = null;
        if (Compiled.Length == 0) return;
        try { _tree = ScriptExpressionParser.Parse(Compiled, name => _constants(name)); }
        catch (ScriptExpressionException) { _tree = null; }
    }
}
