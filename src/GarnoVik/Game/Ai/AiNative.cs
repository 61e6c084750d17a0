namespace GarnoVik.Game.Ai;

/// <summary>
/// The return shape of a native, as far as a script can observe it.
/// </summary>
public enum AiNativeReturn
{
    /// <summary>
    /// Void means the native pushes nothing back onto the Argument Space, so a script reading its
    /// result gets no value from it.
    /// </summary>
    Void,
    Int,
    Real,
}

/// <summary>
/// One entry of the native call table, reconstructed from the same dispatcher
/// that executes the opcodes. See <c>doc/analysis/SCRIPTED_AI.md</c> §7 for how each row was inferred.
/// </summary>
/// <param name="Name">The script name.</param>
/// <param name="ArgumentCount">The Argument Space slots a call pops.</param>
/// <param name="Return">Whether, and how, a result is pushed.</param>
/// <param name="Address">The address of the dispatcher branch that implements this native.</param>
public readonly record struct AiNative(string Name, int ArgumentCount, AiNativeReturn Return, uint Address)
{
    /// <summary>
    /// The AIActions set a task with (see <c>doc/analysis/SCRIPTED_AI.md</c> §14.1).
    /// </summary>
    public bool IsAction => this.Name.StartsWith("AIAction_", StringComparison.Ordinal);

    /// <summary>A one-line description: name, argument count, return shape and address.</summary>
    public override string ToString() => $"{this.Name}/{this.ArgumentCount} -> {this.Return} (0x{this.Address:X})";
}
