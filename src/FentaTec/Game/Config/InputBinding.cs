/*
 * Immutable value that pairs an action with its device and key names.
 */
namespace FentaTec.Game.Config;

public readonly record struct InputBinding(string Action, string Device, string Key);
