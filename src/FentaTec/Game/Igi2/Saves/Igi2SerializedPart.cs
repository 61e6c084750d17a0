/*
 * Defines what an object must do to write its state through Igi2StateWriter and read it back
 * through Igi2StateReader. By default an object is not saved with its parent and has no named
 * sub-parts.
 */
namespace FentaTec.Game.Igi2.Saves;

public interface IIgi2Serialized {
  public bool IsSavedWithParent => false;
  public IReadOnlyList<Igi2SerializedPart> SerializedParts => [];

  void WriteState(Igi2StateWriter writer);
  void ReadState(Igi2StateReader reader);
}

/// <summary>
/// Pairs a type name with the object whose state is saved under it.
/// </summary>
public sealed record Igi2SerializedPart(
  string TypeName,
  IIgi2Serialized State
);
