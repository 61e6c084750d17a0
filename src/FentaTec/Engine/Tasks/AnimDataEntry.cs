namespace FentaTec.Engine.Tasks;

/// <summary>
/// A single line of an <c>AnimData</c> program: write a channel (register) to a value,
/// or wait some number of ticks. A channel number of <c>32</c> is the wait channel;
/// channel <c>33</c> is the program counter.
/// </summary>
public readonly record struct AnimDataEntry(int Code, float Value);
