namespace FentaTec.Scripting.Vocabulary;

public enum NativeEffect
{
    /// <summary>
    /// Pure natives return a value without level side effects; Action natives run only through
    /// Exec.
    /// </summary>
    Pure,   // returns a value, touches no level state
    Action  // executed via Exec; returns void
}
