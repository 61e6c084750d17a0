using System.Collections.ObjectModel;
using FentaTec.Formats.World;

namespace FentaTec.Game.World;

/// <summary>A model's detail chain: itself and its progressively cheaper variants.
///
/// Each detail level is named after the highest-detail model with its last character
/// incremented once per level, and the chain is found by trying each candidate name in turn
/// until the resolver does not hold one.</summary>
public sealed class LodModelChain
{
  /// <summary>The search is bounded at five models, itself included.</summary>
  public const int MaxLevels = 5;

  private readonly MefModel[] _models;
  private readonly string[] _names;

  /// <summary>Initializes a new instance of the <see cref="LodModelChain"/> class from already-resolved
  /// models. Callers use <see cref="TryResolve"/>.</summary>
  private LodModelChain(string name, string[] names, MefModel[] models)
  {
    Name = name;
    _names = names;
    _models = models;
  }

  /// <summary>Gets the highest-detail member's name.</summary>
  public string Name { get; }

  /// <summary>Gets the number of levels in the chain, the name itself included.</summary>
  public int Count => _models.Length;

  /// <summary>Gets every level, the highest first. Exposed as a span so a renderer can iterate
  /// without the copy the list form would cost.</summary>
  public ReadOnlySpan<MefModel> Models => _models;

  /// <summary>Gets the resolved names, highest first, for logging.</summary>
  public IReadOnlyList<string> Names => new ReadOnlyCollection<string>(_names);

  /// <summary>Gets the highest-detail model in the chain.</summary>
  public MefModel Highest => _models[0];

  /// <summary>Walks the search: the name, then the name with its last character
  /// incremented, and so on, stopping at the first name the resolver does not hold.
  ///
  /// <para>The search is over names: the resolver takes the candidate name rather than a
  /// model, and a miss or a null model ends the chain.
  /// </para></summary>
  /// <returns>
  /// <see langword="true"/> when at least the name itself resolved. A chain of one is a
  /// model with no detail levels.
  /// </returns>
  public static bool TryResolve(string name, ModelResolver resolve, out LodModelChain? chain)
  {
    ArgumentNullException.ThrowIfNull(name);
    ArgumentNullException.ThrowIfNull(resolve);
    chain = null;

    if (name.Length == 0)
    {
      return false;
    }

    var models = new List<MefModel>();
    var names = new List<string>();
    var candidate = name.ToCharArray();

    // At most MaxLevels names are tried, so "tree" checks "tree", "tref", "treg", "treh", "trei"
    // and stops there even if more resolve.
    for (var level = 0; level < MaxLevels; level++)
    {
      var candidateName = new string(candidate);
      // A gap ends the chain: if "tref" is missing, "treg" is never tried even if it exists.
      if (!resolve(candidateName, out var found) || found is null)
      {
        break;
      }

      models.Add(found);
      names.Add(candidateName);
      // Only the last character moves, and a char overflowing past its maximum wraps to zero
      // without a check.
      candidate[^1]++;
    }

    // A chain exists only when the name itself resolved; a missing highest level never yields a
    // chain of cheaper variants alone.
    if (models.Count == 0)
    {
      return false;
    }

    // Arrays are copied out of the lists, so the chain never changes after it is built.
    chain = new LodModelChain(name, [.. names], [.. models]);
    return true;
  }

  /// <summary>Gets a model at a detail level, 0 the highest.</summary>
  public MefModel this[int level]
  {
    get
    {
      ArgumentOutOfRangeException.ThrowIfNegative(level);
      // Level must lie in 0..Count-1; a chain of one accepts only level 0.
      ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(level, _models.Length);
      return _models[level];
    }
  }

  /// <summary>Returns a short diagnostic summary of the model chain.</summary>
  public override string ToString() => $"{Name} ({Count} LOD)";
}
