/*
 * Builds the argument text for a script call by appending each value as ", " plus its text. The
 * value layouts mirror Igi2StateReader, so the writer and the reader must use the same sequence of
 * calls. Numbers use the invariant culture. Floats and doubles go through Format, and task
 * references go through an optional callback.
 */
namespace FentaTec.Game.Igi2.Saves;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Igi2.World;
using System.Globalization;
using System.Text;

public sealed partial class Igi2StateWriter(Func<GameTask, string>? taskReference = null) {
  private readonly Func<GameTask, string>? _taskReference = taskReference;
  private readonly StringBuilder _text = new();

  public string Arguments => _text.ToString();

  /// <summary>
  /// Booleans are written as TRUE or FALSE, not as 1 or 0.
  /// </summary>
  public void Bool(bool value) => Add(value ? "TRUE" : "FALSE");
  public void Int(int value) => Add(value.ToString(CultureInfo.InvariantCulture));
  public void Real(float value) => Add(Format(value));
  public void Real64(double value) => Add(Format(value));

  public void Real3(Vector3f value) {
    Real(value.X);
    Real(value.Y);
    Real(value.Z);
  }

  public void Real64x3(Vector3d value) {
    Real64(value.X);
    Real64(value.Y);
    Real64(value.Z);
  }

  public void Real9(IReadOnlyList<float> value) {
    ArgumentNullException.ThrowIfNull(value);
    // The nine-float rotation is reduced to three angles; the reader's Real9 rebuilds it with
    // EngineEuler.
    var (x, y, z) = Igi2Pose.Angles(value);
    Real(x);
    Real(y);
    Real(z);
  }

  public void Quaternion(Quaternion32 value) {
    Real(value.X);
    Real(value.Y);
    Real(value.Z);
    Real(value.W);
    // Filler integer that the reader's Quaternion reads and discards.
    Int(0);
  }

  public void Text(string value) {
    ArgumentNullException.ThrowIfNull(value);
    // Wraps the text in double quotes and escapes backslash, quote, CR, LF and tab, so a"b becomes
    // "a\"b".
    var escaped = new StringBuilder("\"");
    foreach (var character in value) {
      escaped.Append(character switch {
        '\\' => @"\\",
        '"' => "\\\"",
        '\r' => "\\r",
        '\n' => "\\n",
        '\t' => "\\t",
        _ => character.ToString(),
      });
    }

    Add(escaped.Append('"').ToString());
  }

  public void Array(ReadOnlySpan<float> values) {
    var bytes = new byte[values.Length * sizeof(float)];
    for (var index = 0; index < values.Length; index++)
      _ = BitConverter.TryWriteBytes(bytes.AsSpan(index * sizeof(float)), values[index]);
    Array((ReadOnlySpan<byte>)bytes);
  }

  /// <summary>
  /// A count of words and a count of trailing bytes, then each word high byte first and each
  /// trailing byte, the layout <see cref="Igi2StateReader.Array"/> reads back.
  /// </summary>
  public void Array(ReadOnlySpan<byte> bytes) {
    // For example, 6 bytes give 1 word and 2 trailing bytes, written as 1, 2, the packed word, and
    // then each of the 2 bytes.
    var words = bytes.Length / 4;
    var rest = bytes.Length - words * 4;
    Int(words);
    Int(rest);
    for (var index = 0; index < words; index++)
      Int((bytes[index * 4] << 24) | (bytes[index * 4 + 1] << 16) | (bytes[index * 4 + 2] << 8) | bytes[index * 4 + 3]);
    for (var index = 0; index < rest; index++)
      Int(bytes[words * 4 + index]);
  }

  public void Array(ReadOnlySpan<int> values) {
    var bytes = new byte[values.Length * sizeof(int)];
    for (var index = 0; index < values.Length; index++)
      _ = BitConverter.TryWriteBytes(bytes.AsSpan(index * sizeof(int)), values[index]);
    Array((ReadOnlySpan<byte>)bytes);
  }

  /// <summary>
  /// A null task, or a writer with no callback, writes -1, which the reader's TaskReference reads
  /// as no task.
  /// </summary>
  public void TaskReference(GameTask? task) => Add(task is null || _taskReference is null ? "-1" : _taskReference(task));

  public void List<T>(
      IReadOnlyCollection<T> items,
      Action<Igi2StateWriter, T> write
  ) {
    ArgumentNullException.ThrowIfNull(items);
    ArgumentNullException.ThrowIfNull(write);
    // The count comes first so that the reader's List knows how many items to read.
    Int(items.Count);
    foreach (var item in items)
      write(this, item);
  }

  public static string Format(double value) {
    // G20 prints enough digits to round-trip the value, and a float passed in shows the digits of
    // its double value. The exponent then gets an explicit sign and at least three digits, so
    // 1E-05 becomes 1E-005.
    var text = value.ToString("G20", CultureInfo.InvariantCulture);
    var exponent = text.IndexOf('E', StringComparison.Ordinal);
    if (exponent < 0) return text;

    var mantissa = text[..exponent];
    var rawExponent = text[(exponent + 1)..];
    var sign = rawExponent[0] is '+' or '-' ? rawExponent[0] : '+';
    var digits = rawExponent.TrimStart('-', '+').PadLeft(3, '0');
    return $"{mantissa}E{sign}{digits}";
  }

  /// <summary>
  /// Because every argument gets a leading separator, Arguments begins with ", " whenever anything
  /// has been written.
  /// </summary>
  private void Add(string argument) => _text.Append(", ").Append(argument);
}
