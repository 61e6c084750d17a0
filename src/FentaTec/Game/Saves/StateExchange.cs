using System;
using System.Collections.Generic;

using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;

namespace FentaTec.Game.Saves;

/// <summary>
/// One place for a saved state's layout: the same calls write a save's state call and read one back.
/// </summary>
public abstract class StateExchange
{
    /// <summary><see langword="true"/> while loading a save's state call.</summary>
    public abstract bool IsReading { get; }

    /// <summary>A yes-or-no value saved as a <c>TRUE</c> or <c>FALSE</c> argument.</summary>
    public abstract bool Bool(bool value);

    /// <summary>A whole-number argument.</summary>
    public abstract int Int(int value);

    /// <summary>A number argument.</summary>
    public abstract float Real(float value);

    /// <summary>A number saved at full precision.</summary>
    public abstract double Real64(double value);

    /// <summary>A string argument.</summary>
    public abstract string Text(string value);

    /// <summary>A task by its index in the saved tree, <see langword="null"/> is none.</summary>
    public abstract GameTask? Task(GameTask? value);

    /// <summary>A three-number position saved at full precision.</summary>
    public Vector3d Position(Vector3d value) =>
        new(Real64(value.X), Real64(value.Y), Real64(value.Z));

    /// <summary>A three-number argument.</summary>
    public Vector3f Vector(Vector3f value) =>
        new(Real(value.X), Real(value.Y), Real(value.Z));

    /// <summary>A rotation saved as its nine numbers.</summary>
    public Matrix3f Frame(Matrix3f value) =>
        new(Real(value.M11), Real(value.M12), Real(value.M13),
            Real(value.M21), Real(value.M22), Real(value.M23),
            Real(value.M31), Real(value.M32), Real(value.M33));

    /// <summary>An optional number, saved as whether it is there and the number itself.</summary>
    public int? Int(int? value)
    {
        // Presence is always followed by the number, even a 0 placeholder, so reads and writes
        // keep the same argument count.
        bool present = Bool(value is not null);
        int number = Int(value ?? 0);
        return present ? number : null;
    }

    /// <summary>An optional answer, saved as whether it is there and whether it was yes.</summary>
    public bool? Bool(bool? value)
    {
        bool present = Bool(value is not null);
        // The value is written even when absent, keeping a fixed two-argument layout.
        bool yes = Bool(value ?? false);
        return present ? yes : null;
    }

    /// <summary>An optional position, saved as whether it is there and where it is.</summary>
    public Vector3d? Position(Vector3d? value)
    {
        bool present = Bool(value is not null);
        // An absent position still takes three arguments, written as zeros.
        Vector3d position = Position(value ?? default);
        return present ? position : null;
    }

    /// <summary>
    /// Saves or loads a counted list: the count, then each element through <paramref name="each"/>.
    /// Loading returns an array the count long, an element beyond the given values starts as its default.
    /// </summary>
    public T[] Run<T>(IReadOnlyList<T> values, Func<StateExchange, T, T> each)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(each);

        // On write this stores the real count; on read the value passed in is ignored and the
        // saved count comes back, with a negative count treated as zero.
        int count = Math.Max(Int(values.Count), 0);
        if (this is Read read)
        {
            // A read is limited to the arguments left, so a corrupt count cannot allocate a huge
            // array; each element needs at least one argument.
            count = Math.Min(count, read.Remaining);
        }
        var result = new T[count];
        for (int i = 0; i < count; i++)
        {
            // Elements past the list given are passed as default, which lets a reader pass an
            // empty list and still load every element.
            result[i] = each(this, i < values.Count ? values[i] : default!);
        }
        return result;
    }

    /// <summary>An exchange that saves what the state's reads offer.</summary>
    public static StateExchange Writing(StateWriter writer)
    {
        return new Write(writer ?? throw new ArgumentNullException(nameof(writer)));
    }

    /// <summary>An exchange that loads what the state's writes ask for.</summary>
    public static StateExchange Reading(StateReader reader)
    {
        return new Read(reader ?? throw new ArgumentNullException(nameof(reader)));
    }

    private sealed class Write : StateExchange
    {
        private readonly StateWriter _writer;
        public Write(StateWriter writer) => _writer = writer;
        public override bool IsReading => false;
        public override bool Bool(bool value) { _writer.Bool(value); return value; }
        public override int Int(int value) { _writer.Int(value); return value; }
        public override float Real(float value) { _writer.Real(value); return value; }
        public override double Real64(double value) { _writer.Real64(value); return value; }
        /// <summary>
        /// A null string is written and returned as empty, so a round trip never brings back null.
        /// </summary>
        public override string Text(string value) { _writer.Text(value ?? string.Empty); return value ?? string.Empty; }
        public override GameTask? Task(GameTask? value) { _writer.TaskReference(value); return value; }
    }

    private sealed class Read : StateExchange
    {
        private readonly StateReader _reader;
        public Read(StateReader reader) => _reader = reader;
        public int Remaining => _reader.Remaining;
        public override bool IsReading => true;
        /// <summary>
        /// Read overrides ignore their argument; the caller's value only matters when writing.
        /// </summary>
        public override bool Bool(bool value) => _reader.Bool();
        public override int Int(int value) => _reader.Int();
        public override float Real(float value) => _reader.Real();
        public override double Real64(double value) => _reader.Real64();
        public override string Text(string value) => _reader.Text();
        public override GameTask? Task(GameTask? value) => _reader.TaskReference();
    }
}

/// <summary>A saved state that writes and reads its call through one shared exchange.</summary>
public interface IExchangedState : ISavedState
{
    /// <summary>Saves this state into a write exchange, or loads it out of a read one.</summary>
    void Exchange(StateExchange exchange);

    /// <summary>
    /// One Exchange method serves both directions, so the write and read layouts can only drift
    /// apart if Exchange branches on IsReading.
    /// </summary>
    void ISavedState.WriteState(StateWriter writer) => Exchange(StateExchange.Writing(writer));

    void ISavedState.ReadState(StateReader reader) => Exchange(StateExchange.Reading(reader));
}
