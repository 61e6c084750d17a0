using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.Igi2.Scripting;

/// <summary>A script-visible VM function backed by game code.</summary>
public delegate QvmValue Igi2ScriptFunction(Igi2ScriptCall call);
