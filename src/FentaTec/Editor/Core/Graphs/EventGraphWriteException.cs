using System;

namespace FentaTec.Editor.Core.Graphs;

/// <summary>
/// Thrown when an edited event graph cannot be written back, carrying the
/// reason.
/// </summary>
public sealed class EventGraphWriteException(string message) : Exception(message);
