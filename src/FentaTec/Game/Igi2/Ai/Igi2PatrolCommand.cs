/*
 * Numbers the patrol-script command tokens: None is -1, Animation is 0, and each later token is
 * one more.
 */
namespace FentaTec.Game.Igi2.Ai;

/// <summary>IGI-2's patrol-graph script command tokens.</summary>
public enum Igi2PatrolCommand
{
    None = -1,
    Animation = 0,
    Delay,
    WalkTo,
    RunTo,
    Crouch,
    LookAtNode,
    End,
    Quit,
    SetSpeed,
    WaitForPerson,
    WaitForExpression,
    SetUpperBodyAnim,
}
