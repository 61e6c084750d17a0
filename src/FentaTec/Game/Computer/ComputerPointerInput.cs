namespace FentaTec.Game.Computer;

/// <summary>
///   <para>The pointer and button presses a computer screen reads for a tick, taken whether or not a screen is up.</para>
///   <para>The counts accumulate as mouse reports arrive and <see cref="FentaTec.Game.Interface.ComputerScreen.Run()"/> reads them in place, a tick with no report reading as none.</para>
/// </summary>
/// <seealso cref="ComputerMapNoise{TFpu}"/>
public readonly record struct ComputerPointerInput(float CountsX, float CountsY, int Buttons, bool MapKey = false);
