using System.Diagnostics.CodeAnalysis;
using System.Text;
using FentaTec.Core.Configuration;

namespace FentaTec.Modding;

/// <summary>The settings one mod declares; every name comes out under the mod's own prefix.</summary>
/// <remarks>
/// <para>
/// The prefix is the whole point of going through this rather than <see cref="CVar"/> directly: settings are flat and case-insensitive, so a mod that declared <c>dof</c> would either fail the game's registration with a duplicate or silently re-configure a built-in. Everything this hands back is declared with the <see cref="CVarOptions.Archive"/> flag, which is what makes the engine save it between runs: a mod's toggles are exactly the kind of thing a player expects to remember.
/// </para>
/// <para>
/// Declaring the same setting twice is a mod asking twice, and hands back the first declaration rather than failing. That is what makes a configure callback safe to re-run.
/// </para>
/// </remarks>
public sealed class ModSettings
{
  private readonly string _prefix;
  private readonly CVarRegistry _registry;

  internal ModSettings(string modId, CVarRegistry registry)
  {
    // The prefix is computed once per mod, so every name this hands out shares it.
    _prefix = PrefixFor(modId);
    _registry = registry;
  }

  /// <summary>A BOOLEAN setting, saved between runs, under the mod's prefix.</summary>
  public BoolCVar Bool(string name, bool defaultValue, string description)
    => Declare(name, full => CVar.Bool(full, defaultValue,
      CVarOptions.Archive, description, _registry));

  /// <summary>A <see cref="int"/> setting over '<paramref name="minimum"/>'..'<paramref name="maximum"/>', saved between runs.</summary>
  public NumericCVar<int> Int(string name, int defaultValue, int minimum, int maximum, string description)
    => Declare(name, full => CVar.Int(full, defaultValue, minimum, maximum,
      CVarOptions.Archive, description, _registry));

  /// <summary>A <see cref="float"/> setting over '<paramref name="minimum"/>'..'<paramref name="maximum"/>', saved between runs.</summary>
  public NumericCVar<float> Float(string name, float defaultValue, float minimum, float maximum, string description)
    => Declare(name, full => CVar.Float(full, defaultValue, minimum, maximum,
      CVarOptions.Archive, description, _registry));

  /// <summary>The name a setting called '<paramref name="name"/>' is declared under.</summary>
  /// <remarks>
  /// <para>
  /// Lowercase and underscore-separated, and NEVER trimmed: the prefix is part of the name, so the same name declared by two mods is two settings and nothing is silently reconfigured.
  /// </para>
  /// </remarks>
  public string NameOf(string name)
  {
    ArgumentException.ThrowIfNullOrEmpty(name);

    // Only lowercase ASCII letters, digits and underscores are allowed; "Dof" or "dof-x" throws
    // rather than being changed.
    foreach (var c in name)
      if (!char.IsAsciiLetterLower(c) && !char.IsAsciiDigit(c) && c != '_')
        throw new ArgumentException(
          $"A setting's name is lowercase letters, digits and underscores; '{name}' is not.", nameof(name));

    return _prefix + name;
  }

  /// <summary>
  /// The prefix for a mod whose id is '<paramref name="modId"/>': <c>mod_ducops_</c>.
  /// </summary>
  private static string PrefixFor(string modId)
  {
    StringBuilder prefix = new("mod_");
    foreach (var c in modId)
      prefix.Append(char.IsAsciiLetterOrDigit(c) ? char.ToLowerInvariant(c) : '_');

    // The trailing underscore splits the prefix from the setting name: id "a", setting "b_c" gives
    // "mod_a_b_c".
    return prefix.Append('_').ToString();
  }

  /// <summary>
  /// Declares or hands back, under a lock.
  /// </summary>
  /// <remarks>
  /// One declaration at a time, so two declarations of one name cannot both create it.
  /// </remarks>
  private TVar Declare<TVar>(string name, Func<string, TVar> declare) where TVar : class, ICVar
  {
    var full = NameOf(name);
    // The lock is static, so declarations are serialized across every mod, not only inside one
    // mod.
    using (Declaring.EnterScope())
    {
      // When a setting with this name already exists, the existing one is returned, and its
      // default and range are not checked against the new call.
      if (_registry.TryGet(full, out var existing))
        return existing as TVar
          ?? throw new InvalidOperationException($"The setting '{full}' is already declared as another kind of setting.");

      return declare(full);
    }
  }

  /// <summary>
  /// A single lock for the whole process, so the lookup and the creation happen as one step for
  /// every registry.
  /// </summary>
  private static readonly Lock Declaring = new();
}
