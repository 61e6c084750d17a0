/*
 * Reads saved values in order from the arguments of an Igi2ScriptCall, starting at the index given
 * and moving Next forward by one argument for each scalar. The read order must match the order the
 * writer used. Composite values are built from scalar reads. Reads past the end return a default
 * value and still advance, so a short call yields defaults instead of throwing.
 */
namespace FentaTec.Game.Igi2.Saves;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Igi2.Scripting;
using FentaTec.Game.Igi2.World;

public sealed class Igi2StateReader(
    Igi2ScriptCall call,
    int next,
    Func<Igi2StateReader, GameTask>? taskReference = null
) {
  private readonly Igi2ScriptCall _call = call ?? throw new ArgumentNullException(nameof(call));
  private readonly Func<Igi2StateReader, GameTask>? _taskReference = taskReference;

  public int Next { get; private set; } = next;
  public bool IsAtEnd => Next >= _call.Count;

  public bool Bool() => Int() != 0;
  /// <summary>
  /// Past the end, Skip still increments Next, so IsAtEnd stays true and every later read also
  /// yields its default.
  /// </summary>
  public int Int() => IsAtEnd ? Skip(0) : _call.GetInt32(Next++);
  public float Real() => IsAtEnd ? Skip(0f) : _call.GetSingle(Next++);
  public double Real64() => IsAtEnd ? Skip(0d) : _call.GetReal(Next++);
  public Vector3f Real3() => new(Real(), Real(), Real());
  public Vector3d Real64x3() => new(Real64(), Real64(), Real64());
  /// <summary>
  /// Three angles are read and turned by EngineEuler into the nine-float form; the writer's Real9
  /// writes the matching three angles.
  /// </summary>
  public float[] Real9() => EngineEuler.Rotation(Real(), Real(), Real());

  public Quaternion32 Quaternion() {
    var value = new Quaternion32(Real(), Real(), Real(), Real());
    // Discards the extra integer that the writer's Quaternion always writes as 0.
    _ = Int();
    return value;
  }

  public string Text() => IsAtEnd ? Skip(string.Empty) : _call.GetText(Next++);

  public byte[] Array() {
    // Both counts are clamped to the arguments left, so a word count of 100 with 10 arguments left
    // becomes 10, and the trailing byte count is limited to what remains after the words.
    var count = Math.Clamp(Int(), 0, Remaining);
    var elementSize = Math.Clamp(Int(), 0, Math.Max(Remaining - count, 0));
    var bytes = new byte[count * 4 + elementSize];
    for (var index = 0; index < count; index++) {
      // Each word is unpacked high byte first, so 0x01020304 becomes bytes 01 02 03 04.
      var value = unchecked((uint)Int());
      bytes[index * 4] = (byte)(value >> 24);
      bytes[index * 4 + 1] = (byte)(value >> 16);
      bytes[index * 4 + 2] = (byte)(value >> 8);
      bytes[index * 4 + 3] = (byte)value;
    }

    for (var index = 0; index < elementSize; index++)
      bytes[count * 4 + index] = unchecked((byte)Int());

    return bytes;
  }

  public float[] FloatArray() {
    var bytes = Array();
    // Bytes are decoded in the machine's byte order, as the writer's float and int Array overloads
    // encode them; bytes after the last whole group of four are ignored.
    var values = new float[bytes.Length / 4];
    for (var index = 0; index < values.Length; index++)
      values[index] = BitConverter.ToSingle(bytes, index * 4);
    return values;
  }

  public int[] IntArray() {
    var bytes = Array();
    var values = new int[bytes.Length / 4];
    for (var index = 0; index < values.Length; index++)
      values[index] = BitConverter.ToInt32(bytes, index * 4);
    return values;
  }

  public GameTask? TaskReference() {
    if (IsAtEnd) return null;
    // A -1 marker, as text or as an integer, means there is no task and is consumed. Any other
    // value is passed to the callback with this reader. Without a callback the result is null and
    // Next is not moved.
    if (_call.GetText(Next) == "-1" || _call.GetInt32(Next) == -1) {
      Next++;
      return null;
    }

    return _taskReference?.Invoke(this);
  }

  public List<T> List<T>(Func<Igi2StateReader, T> read) {
    ArgumentNullException.ThrowIfNull(read);
    var count = Int();
    // A negative count gives an empty list, and reading also stops early at the end of the
    // arguments.
    var values = new List<T>(Math.Clamp(count, 0, Remaining));
    for (var index = 0; index < count && !IsAtEnd; index++)
      values.Add(read(this));
    return values;
  }

  private int Remaining => Math.Max(_call.Count - Next, 0);

  private T Skip<T>(T value) {
    Next++;
    return value;
  }
}
