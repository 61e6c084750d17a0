namespace FentaTec.Scripting.Runtime;

/// <summary>A native function the VM calls with the current call's context.</summary>
public delegate QvmValue QvmNativeFunction(QvmCallContext call);
