namespace FentaTec.Game;

/// <summary>When turning the phone turns the view (<see cref="TouchCVars.Gyro"/>).</summary>
public enum GyroAim
{
    /// <summary>Never.</summary>
    Off,
    /// <summary>Only through a sight or the binoculars.</summary>
    Scope,
    /// <summary>Whenever the phone turns.</summary>
    Always,
}
