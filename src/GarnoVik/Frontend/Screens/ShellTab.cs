/*
 * Lists five shell tabs in order; Home is the zero default.
 */
namespace GarnoVik.Frontend.Screens;

public enum ShellTab
{
    Home,
    Campaign,
    Settings,
    Profile,
    Extras,
}
