/*
 * Lists the four value types a configuration variable can hold.
 */
namespace GarnoVik.Engine.Configuration;

public enum ConfigVariableKind
{
    Boolean,

    Integer,

    Real,

    String
}
