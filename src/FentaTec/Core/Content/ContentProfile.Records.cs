/*
 * Immutable records for a content profile: a schema number and, per title key, a list of layer
 * specs.
 */
using System.Collections.Generic;

namespace FentaTec.Core.Content;

public sealed record ContentLayerSpec(string Id, string Name, ContentLayerKind Kind, string? Path, bool Enabled);

public sealed record ContentProfile(int Schema, IReadOnlyDictionary<string, IReadOnlyList<ContentLayerSpec>> Titles);
