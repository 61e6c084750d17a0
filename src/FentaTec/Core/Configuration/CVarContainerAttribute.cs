using System;

namespace FentaTec.Core.Configuration;

/// <summary>
/// Marks a class that declares config variables.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class CVarContainerAttribute : Attribute;
