/*
 * Names two prompt choices, Leave and Keep; Leave is the zero default.
 */
namespace GarnoVik.Frontend.Screens;

internal enum SettingsPromptKind
{
    Leave,
    Keep,
}
