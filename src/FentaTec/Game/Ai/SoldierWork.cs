/*
 * Names the kinds an AI can detect as combinable bits, and a security camera's beep and lamp
 * states.
 */
using FentaTec.Core.Numerics;
using FentaTec.Formats.World;
using FentaTec.Game.World;

namespace FentaTec.Game.Ai;

[Flags]
public enum AiDetectableKind
{
    None = 0,
    Human = 1 << 0,
    SecurityCamera = 1 << 1
}

public enum SecurityCameraBeep
{
    None = 0,
    Suspicious = 1,
    Detected = 2,
    BodyDetected = 3
}

public enum SecurityCameraLamp
{
    Off = 0,
    Green = 1,
    Red = 2
}
